using UnityEngine;

namespace UnityEngineInternal
{
	/// <summary>
	/// The materials a terrain is drawn with. Each pass draws four splat layers through one
	/// control map; the base material draws the patches beyond the splat distance. Materials are
	/// made the first time a lighting mode asks for them.
	/// </summary>
	internal class SplatMaterials
	{
		private const int kLayersPerPass = 4;

		private TerrainData m_TerrainData;

		private int m_PassCount;

		// Indexed [(int)mode, pass], as TerrainRenderer reads them.
		private Material[,] m_Materials;

		private Material[] m_BaseMaterials;

		public SplatMaterials(TerrainData terrainData)
		{
			m_TerrainData = terrainData;
			m_PassCount = (terrainData.splatTextures.Length + kLayersPerPass - 1) / kLayersPerPass;
			m_Materials = new Material[2, m_PassCount];
			m_BaseMaterials = new Material[2];
		}

		public Material[,] GetMaterials(TerrainLighting mode, float realtimeLightDistance, out int count)
		{
			int modeIndex = (int)mode;
			for (int i = 0; i < m_PassCount; i++)
			{
				if (m_Materials[modeIndex, i] == null)
				{
					m_Materials[modeIndex, i] = CreateMaterial(mode, i == 0 ? "-FirstPass" : "-AddPass");
					m_Materials[modeIndex, i].SetTexture("_Control", m_TerrainData.alphamapTextures[i]);
					for (int j = 0; j < kLayersPerPass && i * kLayersPerPass + j < m_TerrainData.splatTextures.Length; j++)
					{
						m_Materials[modeIndex, i].SetTexture("_Splat" + j, m_TerrainData.splatTextures[i * kLayersPerPass + j]);
					}
				}
				m_Materials[modeIndex, i].SetFloat("_RealtimeLightDistance", realtimeLightDistance);
			}
			count = m_PassCount;
			return m_Materials;
		}

		public Material GetSplatBaseMaterial(TerrainLighting mode)
		{
			if (m_BaseMaterials[(int)mode] == null)
			{
				m_BaseMaterials[(int)mode] = CreateMaterial(mode, "-BaseMap");
				if (m_TerrainData.splatTextures.Length > 0)
				{
					m_BaseMaterials[(int)mode].mainTexture = m_TerrainData.splatTextures[0];
				}
			}
			return m_BaseMaterials[(int)mode];
		}

		private static Material CreateMaterial(TerrainLighting mode, string pass)
		{
			Material material = new Material(Shader.Find("Hidden/TerrainEngine/Splatmap/" + mode + pass));
			material.hideFlags = HideFlags.DontSave;
			return material;
		}

		public void Cleanup()
		{
			foreach (Material material in m_Materials)
			{
				UnityEngine.Object.DestroyImmediate(material);
			}
			foreach (Material material in m_BaseMaterials)
			{
				UnityEngine.Object.DestroyImmediate(material);
			}
			m_Materials = new Material[2, m_PassCount];
			m_BaseMaterials = new Material[2];
		}
	}
}
