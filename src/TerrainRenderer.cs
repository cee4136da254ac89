/*
 * Builds and draws a level-of-detail terrain from a TerrainData heightmap, using a quadtree of
 * square patches. Each frame the caller runs three steps in order. RenderStep1 picks which nodes
 * draw themselves by comparing camera distance with each node's precomputed height error.
 * RenderStep2 forces splits where a drawn patch borders a much coarser one, following neighbor
 * links into adjacent renderers. RenderStep3 compares each node's visibility with oldVisibility to
 * build, re-index or destroy patch meshes, then issues Graphics.DrawMesh calls. Camera position
 * and splat distance cached in step 1 are also read by steps 2 and 3.
 */
using System;
using UnityEngine;

namespace UnityEngineInternal
{
	// Summary:
	//   TerrainRenderer takes in a terrain data object and generates a LOD-mesh.
	internal class QuadTreeNode
	{
		/// <summary>
		/// Patch mesh, created when the node starts drawing itself and destroyed through RemoveMesh
		/// when it stops.
		/// </summary>
		public Mesh mesh;
		/// <summary>
		/// This frame's decision, set by RenderStep1 and RenderStep2; RenderStep3 compares it with
		/// oldVisibility to tell which meshes to build or destroy.
		/// </summary>
		public Visibility visibility;

		/// <summary>
		/// Visibility as of the last RenderStep3 pass, which is what the current meshes reflect;
		/// CleanupMeshes resets it to LoddedAway.
		/// </summary>
		public Visibility oldVisibility;

		/// <summary>
		/// Patch coordinates within the grid of this node's level; a child has doubled coordinates
		/// one level lower.
		/// </summary>
		public int x;

		public int y;

		/// <summary>
		/// Level 0 is the finest grid; level m_Levels is the single root patch.
		/// </summary>
		public int level;

		/// <summary>
		/// World-space bounds: TerrainData gives them in terrain space and the terrain position is
		/// added to the center.
		/// </summary>
		public Bounds bounds;

		/// <summary>
		/// Chosen when the node becomes DrawSelf: true draws one pass per splat material, false
		/// draws only the base material.
		/// </summary>
		public bool useSplatmap;

		// some pre-computed values
		public int edgeMask = -1; // LOD edge mask
		/// <summary>
		/// Precomputed by TerrainData; multiplied by kC it gives the camera distance within which
		/// the node splits. PositiveInfinity makes RecursiveRenderMeshes re-upload the patch
		/// vertices on every frame it is drawn.
		/// </summary>
		public float maxHeightError = 1f;
	}

	/// What is Rendered
	public class TerrainRenderer
	{
		private bool m_CastShadows;

		private const bool kUseStrips = true;

		/// <summary>
		/// Adjacent terrain renderers, so lookups one step past this grid's edge land in the
		/// neighbor's grid; null leaves that edge unlinked.
		/// </summary>
		private TerrainRenderer m_TopNeighbor;
		private TerrainRenderer m_RightNeighbor;
		private TerrainRenderer m_BottomNeighbor;
		private TerrainRenderer m_LeftNeighbor;

		private Vector3 m_Scale;
		/// <summary>
		/// Every node of every level in one flat array, finest level first and the root last; see
		/// GetIndex.
		/// </summary>
		private QuadTreeNode[] m_Quadtree;
		/// <summary>
		/// Heightmap samples per patch side; patches are spaced m_PatchSize - 1 samples apart, so
		/// neighbors share an edge row.
		/// </summary>
		private int m_PatchSize;
		private TerrainIndexGenerator m_IndexGenerator;

		private int m_Levels;
		private SplatMaterials m_SplatMaterials;

		private TerrainData m_TerrainData;

		private Vector3 m_Position;

		private Vector3 m_CachedCameraPosition;

		private int m_CachedMaxLodLevel;

		private float m_CachedkC;

		private float m_CachedSqrSplatDistance;

		private int m_CurrentLayer;

		private Camera m_CurrentCamera;

		private Material m_CurrentBaseMaterial;

		private int m_CurrentMaterialCount;

		/// <summary>
		/// Indexed by render mode, then by splat pass; m_CurrentMaterialCount passes are used.
		/// </summary>
		private Material[,] m_CurrentMaterials;

		/// <summary>
		/// Changing mode in RenderStep1 destroys every mesh, since UpdatePatchMesh takes a flag
		/// derived from the mode.
		/// </summary>
		private TerrainLighting m_RenderMode = TerrainLighting.Lightmap;

		/// <summary>
		/// Fields must be set before RebuildNodes, which reads m_Levels, m_TerrainData and
		/// m_Position.
		/// </summary>
		public TerrainRenderer(TerrainData terrainData, Vector3 position)
		{
			m_Scale = terrainData.heightmapScale;
			m_PatchSize = terrainData.heightmapPatchSize;
			m_Levels = terrainData.mipLevels;
			m_TerrainData = terrainData;
			m_Position = position;
			m_IndexGenerator = new TerrainIndexGenerator(m_PatchSize);
			m_SplatMaterials = new SplatMaterials(m_TerrainData);
			RebuildNodes();
		}

		public TerrainData terrainData
		{
			get
			{
				return m_TerrainData;
			}
		}

		/// <summary>
		/// Neighbor lookups pass coordinates computed from this renderer's m_Levels, so linked
		/// renderers are expected to share that level count.
		/// </summary>
		internal void SetNeighbors(TerrainRenderer left, TerrainRenderer top, TerrainRenderer right, TerrainRenderer bottom)
		{
			m_TopNeighbor = top;
			m_RightNeighbor = right;
			m_BottomNeighbor = bottom;
			m_LeftNeighbor = left;
		}

		/// <summary>
		/// Sums the node counts of all finer levels, then adds the row-major offset. Note 1
		/// &lt;&lt; m_Levels - i shifts by (m_Levels - i). With m_Levels = 2: level 0 holds 16
		/// nodes and level 1 holds 4, so node (1,1,1) is 16 + 2 + 1 = 19 and the root is 20, the
		/// last of 21.
		/// </summary>
		private int GetIndex(int x, int y, int level)
		{
			int index = 0;
			for (int i = 0; i < level; i++)
			{
				int levelPatchCount = 1 << m_Levels - i;
				index += levelPatchCount * levelPatchCount;
			}
			int patchCount = 1 << m_Levels - level;
			index += patchCount * y;
			index += x;
			return index;
		}

		/// <summary>
		/// Returns null for an out-of-range level. A coordinate exactly one step past an edge is
		/// forwarded to that neighbor, wrapped to its opposite edge; otherwise an outside
		/// coordinate returns null.
		/// </summary>
		private QuadTreeNode GetNode(int x, int y, int level)
		{
			if (level < 0 || level > m_Levels)
			{
				return null;
			}
			int patchCount = 1 << m_Levels - level;
			if (x < 0 || x >= patchCount || y < 0 || y >= patchCount)
			{
				if (x == -1 && m_LeftNeighbor != null)
				{
					return m_LeftNeighbor.GetNode(patchCount - 1, y, level);
				}
				if (x == patchCount && m_RightNeighbor != null)
				{
					return m_RightNeighbor.GetNode(0, y, level);
				}
				if (y == patchCount && m_TopNeighbor != null)
				{
					return m_TopNeighbor.GetNode(x, 0, level);
				}
				if (y == -1 && m_BottomNeighbor != null)
				{
					return m_BottomNeighbor.GetNode(x, patchCount - 1, level);
				}
				return null;
			}
			return m_Quadtree[GetIndex(x, y, level)];
		}

		/// <summary>
		/// Same lookup as GetNode, but also reports the renderer asked first, so the caller can run
		/// FindParent or ForceSplit on that renderer's own tree.
		/// </summary>
		private QuadTreeNode GetNodeAndRenderer(int x, int y, int level, out TerrainRenderer renderer)
		{
			if (level < 0 || level > m_Levels)
			{
				renderer = null;
				return null;
			}
			int patchCount = 1 << m_Levels - level;
			if (x < 0 || x >= patchCount || y < 0 || y >= patchCount)
			{
				if (x == -1 && m_LeftNeighbor != null)
				{
					renderer = m_LeftNeighbor;
					return m_LeftNeighbor.GetNode(patchCount - 1, y, level);
				}
				if (x == patchCount && m_RightNeighbor != null)
				{
					renderer = m_RightNeighbor;
					return m_RightNeighbor.GetNode(0, y, level);
				}
				if (y == patchCount && m_TopNeighbor != null)
				{
					renderer = m_TopNeighbor;
					return m_TopNeighbor.GetNode(x, 0, level);
				}
				if (y == -1 && m_BottomNeighbor != null)
				{
					renderer = m_BottomNeighbor;
					return m_BottomNeighbor.GetNode(x, patchCount - 1, level);
				}
				renderer = null;
				return null;
			}
			renderer = this;
			return m_Quadtree[GetIndex(x, y, level)];
		}

		/// <summary>
		/// Patches per side at a level; X and Y agree because every level's grid is square.
		/// </summary>
		private int GetPatchCountX(int level)
		{
			return 1 << m_Levels - level;
		}

		private int GetPatchCountY(int level)
		{
			return 1 << m_Levels - level;
		}

		/// <summary>
		/// The array size comes from TerrainData's total and must match what GetIndex lays out, or
		/// indexing overruns.
		/// </summary>
		private void RebuildNodes()
		{
			int totalPatchCount = m_TerrainData.GetTotalPatchCount();
			m_Quadtree = new QuadTreeNode[totalPatchCount];
			for (int i = 0; i <= m_Levels; i++)
			{
				for (int j = 0; j < GetPatchCountY(i); j++)
				{
					for (int k = 0; k < GetPatchCountX(i); k++)
					{
						QuadTreeNode node = new QuadTreeNode();
						node.x = k;
						node.y = j;
						node.level = i;
						node.maxHeightError = m_TerrainData.GetMaximumHeightError(node.x, node.y, node.level);
						node.bounds = m_TerrainData.GetBounds(node.x, node.y, node.level);
						node.bounds.center += m_Position;
						m_Quadtree[GetIndex(k, j, i)] = node;
					}
				}
			}
		}

		/// <summary>
		/// Example: patch size 33, scale.x 2, node x = 3 at level 1 gives 3 * 2 * 32 * 2 = 384. The
		/// y component is taken only from the terrain position.
		/// </summary>
		private Vector3 GetNodePosition(QuadTreeNode node)
		{
			Vector3 position = Vector3.zero;
			position.x = node.x * (1 << node.level) * (m_PatchSize - 1) * m_Scale.x;
			position.z = node.y * (1 << node.level) * (m_PatchSize - 1) * m_Scale.z;
			position += m_Position;
			return position;
		}

		/// <summary>
		/// Bit i stands for Direction i. It is set when the same-level neighbor is drawn, by itself
		/// or by its children, or when no neighbor exists. It is clear when the neighbor is
		/// LoddedAway, meaning an ancestor covers that side. The mask selects the index strip from
		/// the index generator.
		/// </summary>
		private int CalculateEdgeMask(QuadTreeNode node)
		{
			int edgeMask = 0;
			for (int i = 0; i < 4; i++)
			{
				QuadTreeNode neighbor = FindNeighbor(node, (Direction)i);
				if (neighbor != null)
				{
					if (neighbor.visibility == Visibility.DrawChild || neighbor.visibility == Visibility.DrawSelf)
					{
						edgeMask |= 1 << i;
					}
				}
				else
				{
					edgeMask |= 1 << i;
				}
			}
			return edgeMask;
		}

		/// <summary>
		/// Up is +y and Down is -y; any direction other than Up, Down or Left is treated as Right.
		/// </summary>
		private QuadTreeNode FindNeighbor(QuadTreeNode node, Direction direction)
		{
			switch (direction)
			{
			case Direction.Up:
				return GetNode(node.x, node.y + 1, node.level);
			case Direction.Down:
				return GetNode(node.x, node.y - 1, node.level);
			case Direction.Left:
				return GetNode(node.x - 1, node.y, node.level);
			default:
				return GetNode(node.x + 1, node.y, node.level);
			}
		}

		private QuadTreeNode FindNeighborAndRenderer(QuadTreeNode node, Direction direction, out TerrainRenderer renderer)
		{
			switch (direction)
			{
			case Direction.Up:
				return GetNodeAndRenderer(node.x, node.y + 1, node.level, out renderer);
			case Direction.Down:
				return GetNodeAndRenderer(node.x, node.y - 1, node.level, out renderer);
			case Direction.Left:
				return GetNodeAndRenderer(node.x - 1, node.y, node.level, out renderer);
			default:
				return GetNodeAndRenderer(node.x + 1, node.y, node.level, out renderer);
			}
		}

		/// <summary>
		/// Reuses Direction only to pick a quadrant: Left (2x,2y), Right (2x+1,2y), Up (2x,2y+1),
		/// otherwise (2x+1,2y+1). At level 0 the level check in GetNode yields null.
		/// </summary>
		private QuadTreeNode FindChild(QuadTreeNode node, Direction direction)
		{
			switch (direction)
			{
			case Direction.Left:
				return GetNode(node.x * 2, node.y * 2, node.level - 1);
			case Direction.Right:
				return GetNode(node.x * 2 + 1, node.y * 2, node.level - 1);
			case Direction.Up:
				return GetNode(node.x * 2, node.y * 2 + 1, node.level - 1);
			default:
				return GetNode(node.x * 2 + 1, node.y * 2 + 1, node.level - 1);
			}
		}

		/// <summary>
		/// Integer division maps all four children to one parent; the root gets null because level
		/// m_Levels + 1 is rejected.
		/// </summary>
		private QuadTreeNode FindParent(QuadTreeNode node)
		{
			return GetNode(node.x / 2, node.y / 2, node.level + 1);
		}

		/// <summary>
		/// GetIndex places the single highest-level node at the end of the array.
		/// </summary>
		private QuadTreeNode rootNode
		{
			get
			{
				return m_Quadtree[m_Quadtree.Length - 1];
			}
		}

		public Material GetSplatBaseMaterial(TerrainLighting renderMode)
		{
			return m_SplatMaterials.GetSplatBaseMaterial(renderMode);
		}

		/// <summary>
		/// kC equals (pixel height / 2) / tan(fov / 2) / tau. Example: fov 60, height 600, tau 5
		/// gives 1.732 / (10 / 600) ≈ 103.9, so a node with height error 2 splits within about 208
		/// units.
		/// </summary>
		public void RenderStep1(Camera camera, TerrainLighting renderMode, int maxLodLevel, float tau, float splatDistance, int layer)
		{
			float nearClipPlane = camera.nearClipPlane;
			float nearPlaneTop = nearClipPlane * Mathf.Tan(camera.fov / 2f * ((float)Math.PI / 180f));
			float height = camera.pixelRect.height;
			float nearOverTop = nearClipPlane / Mathf.Abs(nearPlaneTop);
			float tolerance = 2f * tau / height;
			float kC = nearOverTop / tolerance;
			if (renderMode != m_RenderMode)
			{
				m_RenderMode = renderMode;
				CleanupMeshes();
			}
			m_CachedCameraPosition = camera.transform.position;
			m_CachedMaxLodLevel = maxLodLevel;
			m_CachedkC = kC;
			m_CachedSqrSplatDistance = splatDistance * splatDistance;
			RecursiveCalculateLod(rootNode);
		}

		/// <summary>
		/// Must follow RenderStep1, since it only repairs the visibility chosen there.
		/// </summary>
		public void RenderStep2()
		{
			EnforceLodTransitions(rootNode);
		}

		/// <summary>
		/// Rebuilds or re-indexes meshes from the visibility left by the first two steps, so it
		/// must run after them.
		/// </summary>
		public void RenderStep3(Camera camera, int layer, float realtimeLightDistance, bool castShadows)
		{
			m_CurrentLayer = layer;
			m_CurrentCamera = camera;
			m_CastShadows = castShadows;
			m_CurrentMaterials = m_SplatMaterials.GetMaterials(m_RenderMode, realtimeLightDistance, out m_CurrentMaterialCount);
			m_CurrentBaseMaterial = m_SplatMaterials.GetSplatBaseMaterial(m_RenderMode);
			RecursiveRenderMeshes(rootNode);
		}

		/// <summary>
		/// Resetting both visibility fields makes the next RenderStep3 rebuild every drawn mesh
		/// from scratch.
		/// </summary>
		private void CleanupMeshes()
		{
			foreach (QuadTreeNode node in m_Quadtree)
			{
				if (node.visibility == Visibility.DrawSelf)
				{
					RemoveMesh(node);
				}
				node.visibility = Visibility.LoddedAway;
				node.oldVisibility = Visibility.LoddedAway;
			}
		}

		public void ReloadAll()
		{
			Cleanup();
			m_Scale = m_TerrainData.heightmapScale;
			m_Levels = terrainData.mipLevels;
			m_PatchSize = terrainData.heightmapPatchSize;
			m_IndexGenerator = new TerrainIndexGenerator(m_PatchSize);
			m_SplatMaterials = new SplatMaterials(m_TerrainData);
			RebuildNodes();
		}

		public void Cleanup()
		{
			CleanupMeshes();
			m_SplatMaterials.Cleanup();
		}

		/// <summary>
		/// Adds the squared overshoot on each axis past the box extents; a point inside the box
		/// gives 0. Example: point (10,0,0) with a box centered at the origin and extents 4 gives 6
		/// * 6 = 36.
		/// </summary>
		private static float CalculateSqrDistance(Vector3 rkPoint, Bounds rkBox)
		{
			Vector3 diff = rkPoint - rkBox.center;
			float sqrDistance = 0f;
			Vector3 extents = rkBox.extents;
			for (int i = 0; i < 3; i++)
			{
				if (diff[i] < -extents[i])
				{
					float delta = diff[i] + extents[i];
					sqrDistance += delta * delta;
					diff[i] = -extents[i];
				}
				else if (diff[i] > extents[i])
				{
					float delta = diff[i] - extents[i];
					sqrDistance += delta * delta;
					diff[i] = extents[i];
				}
			}
			return sqrDistance;
		}

		/// <summary>
		/// Stops at a child that already has the value, treating its subtree as already marked.
		/// </summary>
		private void MarkChildVisibilityRecurse(QuadTreeNode node, Visibility newVisibility)
		{
			if (node.level == 0)
			{
				return;
			}
			for (int i = 0; i < 4; i++)
			{
				QuadTreeNode child = FindChild(node, (Direction)i);
				if (child.visibility != newVisibility)
				{
					child.visibility = newVisibility;
					MarkChildVisibilityRecurse(child, newVisibility);
				}
			}
		}

		public void ReloadPrecomputedError()
		{
			foreach (QuadTreeNode node in m_Quadtree)
			{
				node.maxHeightError = m_TerrainData.GetMaximumHeightError(node.x, node.y, node.level);
			}
		}

		public void ReloadBounds()
		{
			foreach (QuadTreeNode node in m_Quadtree)
			{
				node.bounds = m_TerrainData.GetBounds(node.x, node.y, node.level);
				node.bounds.center += m_Position;
			}
		}

		/// <summary>
		/// The node splits when the squared distance is within (kC * maxHeightError)^2, and
		/// splitting stops at m_CachedMaxLodLevel. Otherwise the node draws itself and all its
		/// descendants are marked LoddedAway.
		/// </summary>
		private void RecursiveCalculateLod(QuadTreeNode node)
		{
			float sqrDistance = CalculateSqrDistance(m_CachedCameraPosition, node.bounds);
			float splitDistance = m_CachedkC * node.maxHeightError;
			splitDistance *= splitDistance;
			if (sqrDistance <= splitDistance && node.level != m_CachedMaxLodLevel)
			{
				node.visibility = Visibility.DrawChild;
				for (int i = 0; i < 4; i++)
				{
					QuadTreeNode child = FindChild(node, (Direction)i);
					RecursiveCalculateLod(child);
				}
			}
			else
			{
				node.visibility = Visibility.DrawSelf;
				node.useSplatmap = sqrDistance < m_CachedSqrSplatDistance;
				MarkChildVisibilityRecurse(node, Visibility.LoddedAway);
			}
		}

		/// <summary>
		/// Makes the parent draw its four children instead of itself, first splitting any
		/// LoddedAway ancestors. The new children are then checked again, so splits can cascade
		/// into neighboring patches and tiles.
		/// </summary>
		private void ForceSplit(QuadTreeNode node)
		{
			QuadTreeNode parent = FindParent(node);
			if (parent.visibility == Visibility.LoddedAway)
			{
				ForceSplit(parent);
			}
			if (parent.visibility == Visibility.DrawSelf)
			{
				for (int i = 0; i < 4; i++)
				{
					QuadTreeNode child = FindChild(parent, (Direction)i);
					child.visibility = Visibility.DrawSelf;
					child.useSplatmap = CalculateSqrDistance(m_CachedCameraPosition, child.bounds) < m_CachedSqrSplatDistance;
					MarkChildVisibilityRecurse(child, Visibility.LoddedAway);
				}
				for (int j = 0; j < 4; j++)
				{
					QuadTreeNode child = FindChild(parent, (Direction)j);
					EnforceLodTransitions(child);
				}
				parent.visibility = Visibility.DrawChild;
			}
		}

		/// <summary>
		/// Walks down to drawn patches. A neighbor that is LoddedAway and has a LoddedAway parent
		/// is at least two levels coarser, so its grandparent chain is split in the neighbor's own
		/// renderer.
		/// </summary>
		private void EnforceLodTransitions(QuadTreeNode node)
		{
			if (node.visibility == Visibility.LoddedAway)
			{
				return;
			}
			if (node.visibility == Visibility.DrawSelf)
			{
				for (int i = 0; i < 4; i++)
				{
					TerrainRenderer renderer;
					QuadTreeNode neighbor = FindNeighborAndRenderer(node, (Direction)i, out renderer);
					if (neighbor != null && neighbor.visibility == Visibility.LoddedAway)
					{
						QuadTreeNode neighborParent = renderer.FindParent(neighbor);
						if (neighborParent.visibility == Visibility.LoddedAway)
						{
							renderer.ForceSplit(neighborParent);
						}
					}
				}
				return;
			}
			for (int j = 0; j < 4; j++)
			{
				QuadTreeNode child = FindChild(node, (Direction)j);
				EnforceLodTransitions(child);
			}
		}

		private void RemoveMesh(QuadTreeNode node)
		{
			// DestroyImmediate frees the mesh at once rather than at the end of the frame.
			UnityEngine.Object.DestroyImmediate(node.mesh);
			node.mesh = null;
		}

		/// <summary>
		/// Walks the tree as it was last drawn, following oldVisibility, and resets it so those
		/// meshes count as gone.
		/// </summary>
		private void RecursiveRemoveMeshes(QuadTreeNode node)
		{
			if (node.oldVisibility == Visibility.LoddedAway)
			{
				return;
			}
			if (node.oldVisibility == Visibility.DrawSelf)
			{
				RemoveMesh(node);
			}
			else if (node.oldVisibility == Visibility.DrawChild)
			{
				for (int i = 0; i < 4; i++)
				{
					QuadTreeNode child = FindChild(node, (Direction)i);
					RecursiveRemoveMeshes(child);
				}
			}
			node.oldVisibility = Visibility.LoddedAway;
		}

		/// <summary>
		/// With a splatmap, the same mesh is submitted once per splat material pass.
		/// </summary>
		private void RenderNode(QuadTreeNode node)
		{
			Vector3 nodePosition = GetNodePosition(node);
			if (node.useSplatmap)
			{
				for (int i = 0; i < m_CurrentMaterialCount; i++)
				{
					Material material = m_CurrentMaterials[(int)m_RenderMode, i];
					Graphics.DrawMesh(node.mesh, nodePosition, Quaternion.identity, material, m_CurrentLayer, m_CurrentCamera, 0, null, m_CastShadows, true);
				}
			}
			else
			{
				Graphics.DrawMesh(node.mesh, nodePosition, Quaternion.identity, m_CurrentBaseMaterial, m_CurrentLayer, m_CurrentCamera, 0, null, m_CastShadows, true);
			}
		}

		/// <summary>
		/// DontSave keeps the generated mesh out of saved scenes. The bool passed to
		/// UpdatePatchMesh is true whenever the mode is not Lightmap.
		/// </summary>
		private void BuildRenderer(QuadTreeNode node, int edgeMask)
		{
			node.mesh = new Mesh();
			node.mesh.hideFlags = HideFlags.DontSave;
			m_TerrainData.UpdatePatchMesh(node.mesh, node.x, node.y, node.level, m_RenderMode != TerrainLighting.Lightmap, m_IndexGenerator.GetIndexStrip(edgeMask));
			node.mesh.RecalculateBounds();
		}

		/// <summary>
		/// A newly drawn node gets a fresh mesh. An existing mesh is re-indexed only when the edge
		/// mask changed, except that nodes with infinite error also re-upload vertices. A node that
		/// stops drawing itself has its mesh destroyed, and a subtree that stopped drawing has its
		/// meshes freed.
		/// </summary>
		private void RecursiveRenderMeshes(QuadTreeNode node)
		{
			if (node.visibility == Visibility.DrawSelf)
			{
				int edgeMask = CalculateEdgeMask(node);
				if (node.oldVisibility != Visibility.DrawSelf)
				{
					BuildRenderer(node, edgeMask);
					node.edgeMask = edgeMask;
					RenderNode(node);
				}
				else if (node.maxHeightError == float.PositiveInfinity)
				{
					if (edgeMask != node.edgeMask)
					{
						TerrainData.UpdatePatchIndicesFast(node.mesh, m_IndexGenerator.GetIndexStrip(edgeMask));
						node.edgeMask = edgeMask;
					}
					m_TerrainData.UpdatePatchMesh(node.mesh, node.x, node.y, node.level, m_RenderMode != TerrainLighting.Lightmap, null);
					RenderNode(node);
				}
				else if (edgeMask != node.edgeMask)
				{
					TerrainData.UpdatePatchIndicesFast(node.mesh, m_IndexGenerator.GetIndexStrip(edgeMask));
					node.edgeMask = edgeMask;
					RenderNode(node);
				}
				else
				{
					RenderNode(node);
				}
				// The node used to draw children, so their meshes are destroyed now that it covers
				// their area.
				if (node.oldVisibility == Visibility.DrawChild)
				{
					for (int i = 0; i < 4; i++)
					{
						QuadTreeNode child = FindChild(node, (Direction)i);
						RecursiveRemoveMeshes(child);
					}
				}
			}
			else if (node.visibility == Visibility.DrawChild)
			{
				if (node.oldVisibility == Visibility.DrawSelf)
				{
					RemoveMesh(node);
				}
				for (int j = 0; j < 4; j++)
				{
					QuadTreeNode child = FindChild(node, (Direction)j);
					RecursiveRenderMeshes(child);
				}
			}
			else if (node.oldVisibility == Visibility.DrawChild)
			{
				for (int k = 0; k < 4; k++)
				{
					QuadTreeNode child = FindChild(node, (Direction)k);
					RecursiveRemoveMeshes(child);
				}
			}
			else if (node.oldVisibility == Visibility.DrawSelf)
			{
				RemoveMesh(node);
			}
			// Recorded last so the next frame compares against what was actually drawn.
			node.oldVisibility = node.visibility;
		}
	}
}
