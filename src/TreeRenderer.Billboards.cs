using UnityEngine;

namespace UnityEngineInternal
{
    internal partial class TreeRenderer
    {
        /// <summary>
        /// Fills the mesh with one quad an instance, at vertices 4i..4i+3. All four vertices stand
        /// at the tree's position; uv2 holds each corner's offset, which the billboard shader
        /// spreads along the camera's right and up. The shared close-up mesh is cleared first, as
        /// it is refilled every frame.
        /// </summary>
        void GenerateBillboardMesh(Mesh mesh, TreeInstance[] instances, bool closeup)
        {
            if (closeup)
                mesh.Clear();

            Vector3[] vertices = new Vector3[instances.Length * 4];
            Vector2[] uv = new Vector2[instances.Length * 4];
            Vector2[] offsets = new Vector2[instances.Length * 4];
            Color[] colors = new Color[instances.Length * 4];
            int[] triangles = new int[instances.Length * 6];
            for (int i = 0; i < instances.Length; i++)
            {
                TreeInstance instance = instances[i];
                TreeDatabase.Prototype prototype = m_Database.prototypes[instance.prototypeIndex];
                float halfWidth = prototype.bounds.size.x * 0.5f * instance.widthScale;
                float height = prototype.treeHeight * instance.heightScale;
                Rect cell = m_ImposterRenderTexture.GetCell(instance.prototypeIndex);
                Color color = instance.color;
                if (m_UseLightmap)
                    color *= instance.lightmapColor;

                Vector3 pos = GetPosition(instance);
                for (int corner = 0; corner < 4; corner++)
                {
                    int index = i * 4 + corner;
                    bool right = (corner & 1) == 1;
                    bool top = (corner & 2) == 2;
                    vertices[index] = pos;
                    offsets[index] = new Vector2(right ? halfWidth : -halfWidth, top ? height : 0);
                    uv[index] = new Vector2(right ? cell.x + cell.width : cell.x, top ? cell.y + cell.height : cell.y);
                    colors[index] = color;
                }

                triangles[i * 6 + 0] = i * 4 + 0;
                triangles[i * 6 + 1] = i * 4 + 1;
                triangles[i * 6 + 2] = i * 4 + 2;
                triangles[i * 6 + 3] = i * 4 + 2;
                triangles[i * 6 + 4] = i * 4 + 1;
                triangles[i * 6 + 5] = i * 4 + 3;
            }

            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.uv2 = offsets;
            mesh.colors = colors;
            mesh.triangles = triangles;
        }
    }
}
