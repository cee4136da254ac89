/*
 * Draws a terrain's trees each frame from a binary tree of instance batches. Leaves whose box lies
 * beyond the mesh distance are drawn as one cached billboard mesh each. Nearer instances become
 * either full prototype meshes with a cross-fade or close-up billboards rebuilt every frame. The
 * constructor and ReloadTrees build the tree through TreeBinaryTreeBuilder, and InjectTree grows
 * it in place, rebuilding when a leaf is full. Render sets the cached squared distances, walks the
 * tree with RenderRecurse, frees batch meshes that left the view, then issues the draw calls;
 * RenderShadowCasters does a similar walk using the billboard distance left by the latest Render.
 */
using UnityEngine;
using System;                                                                                                                                                                            
using System.Collections;

namespace UnityEngineInternal
{
    internal partial class TreeRenderer
    {
        /// <summary>
        /// Passed to TreeBinaryTreeBuilder as minimumInstances, so a leaf accepts up to 1000
        /// instances before InjectTree has to rebuild.
        /// </summary>
        const int kTreesPerBatch = 500;

        /// <summary>
        /// Null means the renderer is unset; it is only assigned once some prototype has materials.
        /// </summary>
        TreeDatabase m_Database;
        Material m_BillboardMaterial;

        // Size of the terrain that we work with.
        Vector3 m_TerrainSize;
        /// <summary>
        /// World offset of the terrain, added after scaling normalized instance positions by
        /// m_TerrainSize (see GetPosition).
        /// </summary>
        Vector3 m_Position;
        /// <summary>
        /// Null when there are no instances; Render and RenderShadowCasters then draw nothing.
        /// </summary>
        TreeBinaryTree m_TreeBinaryTree;

        // Squared distances used a lot in culling, so cached here
        float m_SqrBillboardTreeDistance;
        float m_SqrMeshTreeDistance;
        /// <summary>
        /// Stored after Render clamps it to at most the billboard distance minus the mesh distance.
        /// </summary>
        float m_CrossFadeLength;
        /// <summary>
        /// Square of the mesh distance plus the cross-fade length; instances nearer than this are
        /// drawn as full meshes, so full meshes keep fading out past the mesh distance.
        /// </summary>
        float m_SqrCrossFadeEndDistance;

        // One extra close-up billboard mesh, which is swapped around to the front of the list each frame
        Mesh m_CloseBillboardMesh;

        // The batches currently being rendered this frame
        ArrayList m_FullTrees;
        /// <summary>
        /// Leaf batches whose billboard mesh is drawn this frame, in the order visited. Render
        /// swaps in a new list each frame so it can find batches that dropped out.
        /// </summary>
        ArrayList m_RenderedBatches;

        /// <summary>
        /// Recreated in Render whenever render-texture support changes; its m_Supported flag
        /// decides whether billboards are drawn at all.
        /// </summary>
        internal ImposterRenderTexture m_ImposterRenderTexture;


        /// <summary>
        /// The last lightmap setting seen by Render; a change drops all billboard meshes so they
        /// are rebuilt.
        /// </summary>
        bool m_UseLightmap;

        /// <summary>
        /// If no prototype has materials the renderer stays unset (no database, no tree), so Render,
        /// RenderShadowCasters, InjectTree and SetupMaterials return at once.
        /// </summary>
        public TreeRenderer(TreeDatabase database, Vector3 position)
        {
            m_FullTrees = new ArrayList();
            m_RenderedBatches = new ArrayList();
            m_TreeBinaryTree = null;

            TreeDatabase.Prototype[] prototypes = database.prototypes;
            bool hasMaterial = false;

            for (int i = 0; i < prototypes.Length; i++)
            {
                // A single prototype with a non-null material array is enough to enable the
                // renderer.
                if (prototypes[i].materials != null)
                    hasMaterial = true;
            }

            if (!hasMaterial)
                return;

            m_Database = database;
            m_TerrainSize = database.terrainData.size;
            m_Position = position;

            m_ImposterRenderTexture = new ImposterRenderTexture(database);

            Shader billboardShader = Shader.Find("Hidden/TerrainEngine/BillboardTree");
            // A missing shader is only logged; the material is still created with whatever
            // Shader.Find returned.
            if (!billboardShader)
                Debug.LogError("Unable to find Hidden/TerrainEngine/BillboardTree shader");
            m_BillboardMaterial = new Material(billboardShader);
            m_BillboardMaterial.hideFlags = HideFlags.HideAndDontSave;
            m_BillboardMaterial.mainTexture = m_ImposterRenderTexture.texture;

            // Without instances, the tree stays null until ReloadTrees or InjectTree builds it.
            if (database.m_Instances == null || m_Database.prototypes.Length == 0)
                return;

            m_TreeBinaryTree = TreeBinaryTreeBuilder.Build(database.m_Instances, database.prototypes, m_Position, m_TerrainSize, TreeRenderer.kTreesPerBatch);
        }

        public void SetupMaterials()
        {
            if (m_Database == null)
                return;
            // Re-fetches the billboard shader. Unity's null test on the material also catches a
            // destroyed material, which is then rebuilt with the imposter texture.
            Shader billboardShader = Shader.Find("Hidden/TerrainEngine/BillboardTree");
            if (!m_BillboardMaterial)
            {
                m_BillboardMaterial = new Material(billboardShader);
                m_BillboardMaterial.hideFlags = HideFlags.HideAndDontSave;
                m_BillboardMaterial.mainTexture = m_ImposterRenderTexture.texture;
            }
            else
            {
                m_BillboardMaterial.shader = billboardShader;
            }
        }

        public void InjectTree(TreeInstance newTree)
        {
            if (m_Database == null)
                return;
            // Tries the in-place insert first. A null tree, or a full leaf (Add returns false),
            // falls back to rebuilding from the database's whole instance array, so after a
            // rebuild the tree holds only what m_Instances holds.
            if (m_TreeBinaryTree == null || !TreeBinaryTreeBuilder.Add(m_TreeBinaryTree, newTree, m_Database.prototypes, m_Position, m_TerrainSize, kTreesPerBatch))
            {
                m_TreeBinaryTree = TreeBinaryTreeBuilder.Build(m_Database.m_Instances, m_Database.prototypes, m_Position, m_TerrainSize, TreeRenderer.kTreesPerBatch);
            }
        }

        public void RemoveTrees(Vector3 pos, float radius, int prototypeIndex)
        {
            // Rebuilds the whole tree from the database; the position, radius and prototype
            // arguments do not narrow it.
            ReloadTrees();
        }

        public void ReloadTrees()
        {
            ReloadTrees(TreeRenderer.kTreesPerBatch);
        }
        private void ReloadTrees(int treesPerBatch)
        {
            if (m_Database != null)
            {
                // An empty array gets a null tree rather than an empty root, so Render skips all
                // work.
                if (m_Database.m_Instances == null || m_Database.m_Instances.Length == 0)
                {
                    m_TreeBinaryTree = null;
                }
                else
                {
                    m_TreeBinaryTree = TreeBinaryTreeBuilder.Build(m_Database.m_Instances, m_Database.prototypes, m_Position, m_TerrainSize, treesPerBatch);
                }
            }
        }

        /// <summary>
        /// Wind sway as a rotation-only matrix. Two slow Perlin fields give a base weight per axis,
        /// faster fields scale it into a local flutter, and the sum becomes degrees about X and Z,
        /// multiplied by bendFactor.
        /// </summary>
        void CalculateTreeBend(Vector3 pos, float bendFactor, float time, out Matrix4x4 matrix)
        {
            Vector2 totalWeight = Vector2.zero;
            Vector2 localWeight = Vector2.zero;

            // PerlinNoise is mapped from 0..1 to -1..1. The x weight, taken from pos.x, bends
            // about X, and the y weight, taken from pos.z, bends about Z; both drift with time.
            totalWeight.x = 2 * Mathf.PerlinNoise(pos.x * 0.02f - time * 0.3f, pos.x * 0.005f) - 1.0f;
            totalWeight.y = 2 * Mathf.PerlinNoise(pos.z * 0.005f, pos.z * 0.02f - time * 0.23f) - 1.0f;

            localWeight.x = totalWeight.x * Mathf.PerlinNoise(pos.x * 0.22f - time * 0.7f, pos.x * 9.005f);
            localWeight.y = totalWeight.y * Mathf.PerlinNoise(pos.z * 0.22f - time * 0.8f, pos.z * 9.005f);

            // SmoothStep clamps the base weight to 0..1, so negative noise gives no base bend. For
            // example, 0.5 stays 0.5 and becomes 11.5 degrees about X before the flutter and
            // bendFactor are applied.
            totalWeight.x = Mathf.SmoothStep(0f, 1f, totalWeight.x);
            totalWeight.y = Mathf.SmoothStep(0f, 1f, totalWeight.y);

            totalWeight.x = totalWeight.x * 23 + localWeight.x * 5.0f;
            totalWeight.y = totalWeight.y * 22 + localWeight.y * 4.3f;

            matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(totalWeight.x * bendFactor, 0, totalWeight.y * bendFactor), Vector3.one);
        }

        public void Render(Camera camera, Light[] lights, float meshTreeDistance, float billboardTreeDistance, float crossFadeLength, int maximumMeshTrees, bool useLightMap, int layer)
        {
            if (m_TreeBinaryTree == null || m_Database == null)
                return;

            // Imposters need both render textures and vertex programs; when that support changes,
            // the imposter texture is recreated and rebound to the billboard material.
            bool renderTexturesSupported = (SystemInfo.supportsRenderTextures && SystemInfo.supportsVertexPrograms);
            if (renderTexturesSupported != m_ImposterRenderTexture.m_Supported)
            {
                m_ImposterRenderTexture.Cleanup();
                m_ImposterRenderTexture = new ImposterRenderTexture(m_Database);
                m_BillboardMaterial.mainTexture = m_ImposterRenderTexture.texture;
            }

            if (!m_ImposterRenderTexture.m_Supported)
            {
                // Without imposters, billboards are switched off: the billboard range shrinks to
                // the mesh range and fading is disabled.
                billboardTreeDistance = meshTreeDistance;
                crossFadeLength = 0;
            }

            // Clamp distances at the same values as TerrainData.SetDetailScatterMode
            meshTreeDistance = Mathf.Min(billboardTreeDistance, meshTreeDistance);
            // Example: with mesh 50, billboard 200 and fade 30, the fade stays 30 (limit 150). A
            // mesh distance of 250 is cut to 200, and the fade then to 0.
            crossFadeLength = Mathf.Clamp(crossFadeLength, 0, billboardTreeDistance - meshTreeDistance);

            // Calculate several useful distances
            m_CrossFadeLength = crossFadeLength;
            m_SqrMeshTreeDistance = meshTreeDistance * meshTreeDistance;
            m_SqrBillboardTreeDistance = billboardTreeDistance * billboardTreeDistance;
            // With mesh 50 and fade 30 this is 80 squared, 6400: full meshes out to 80 units, and
            // billboards from 80 to 200.
            m_SqrCrossFadeEndDistance = (meshTreeDistance + m_CrossFadeLength) * (meshTreeDistance + m_CrossFadeLength);

            // Get some camera parameters early, needed during recursion
            Vector3 cameraPos = camera.transform.position;
            Plane[] planes = GeometryUtility.CalculateFrustumPlanes(camera);

            // Reset mesh buffers when changing lightmap
            if (useLightMap != m_UseLightmap)
            {
                m_UseLightmap = useLightMap;
                // Destroys every listed batch mesh and the close-up mesh so they are regenerated
                // with the new setting; because this runs first, the old list taken below is then
                // empty.
                CleanupBillboardMeshes();
            }

            // Prepare temporary storage for everything that is rendered
            ArrayList closeupBillboards = new ArrayList();

            // Flag all rendered batches
            ArrayList oldRenderedBatches = m_RenderedBatches;
            // Marking -1 lets RenderBatch set 1 on batches seen again; anything still at -1 after
            // the walk is freed below.
            foreach (TreeBinaryTree batch in oldRenderedBatches)
            {
                if (batch.visible == 1)
                    batch.visible = -1;    // was visible last frame, invisible until rendered again this frame
            }

            m_RenderedBatches = new ArrayList();

            m_FullTrees.Clear();

            // Start with an impossibly high number, indicating nothing will be culled
            float[] closestPrototypes = new float[m_Database.prototypes.Length];
            for (int i = 0; i < closestPrototypes.Length; i++)
                closestPrototypes[i] = Mathf.Infinity;

            // Recurse the tree, adding all full trees to m_FullTrees, nearby trees to closeupBillboards, and
            // batches to m_RenderedBatches
            RenderRecurse(m_TreeBinaryTree, planes, closeupBillboards, cameraPos);

            // Deallocate meshes for batches that are no longer being rendered
            foreach (TreeBinaryTree batch in oldRenderedBatches)
            {
                // Resetting to 0 makes RenderBatch regenerate the mesh if the batch comes back
                // into view.
                if (batch.visible == -1)
                {
                    UnityEngine.Object.DestroyImmediate(batch.mesh);
                    batch.visible = 0;
                }
            }

            // Throw away detail meshes, as needed to maintain performance
            m_FullTrees.Sort();

            // Move any trees that need to be thrown away into the billboard category
            if (m_FullTrees.Count > maximumMeshTrees)
            {
                // The first deleteCount entries in sorted order become close-up billboards,
                // leaving exactly maximumMeshTrees full meshes. For example, 130 candidates with a
                // limit of 100 moves 30.
                int deleteCount = m_FullTrees.Count - maximumMeshTrees;

                for (int i = 0; i < deleteCount; i++)
                {
                    closeupBillboards.Add(m_FullTrees[i]);
                }

                m_FullTrees.RemoveRange(0, deleteCount);
            }

            // Convert closeBillboards ArrayList to array
            TreeInstance[] closeupBillboardArray = closeupBillboards.ToArray(typeof(TreeInstance)) as TreeInstance[];

            // Sort close billboards by depth to avoid overdraw
            Array.Sort(closeupBillboardArray);

            // Setup light globals from light array
            Graphics.SetupVertexLights(lights);
            // Only the first four lights get a direction global, _TerrainTreeLightDirections0 to
            // 3, holding the negated forward axis that points back toward the light.
            for (int i = 0; i < Mathf.Min(lights.Length, 4); i++)
                Shader.SetGlobalVector("_TerrainTreeLightDirections" + i, (Vector4)(-lights[i].transform.forward));

            // Update all the imposter textures needed this frame
            if (m_ImposterRenderTexture.m_Supported)
                m_ImposterRenderTexture.UpdateImposters(camera, lights);

            // Camera-dependent things for rendering
            MaterialPropertyBlock props = UpdateShaderProps(camera);

            // Draw billboards for batches cached from previous calls
            foreach (TreeBinaryTree batch in m_RenderedBatches)
            {
                // Batch meshes are drawn at the origin with no rotation, so their placement comes
                // from the mesh vertices themselves.
                Graphics.DrawMesh(batch.mesh, Vector3.zero, Quaternion.identity, m_BillboardMaterial, layer, camera, 0, props);
            }

            // Draw close-up billboards from current call if imposters are supported
            if (m_ImposterRenderTexture.m_Supported)
            {
                // One shared mesh is created once, then refilled and redrawn every frame with the
                // sorted close-up billboards.
                if (m_CloseBillboardMesh == null)
                {
                    m_CloseBillboardMesh = new Mesh();
                    m_CloseBillboardMesh.hideFlags = HideFlags.DontSave;
                }
                GenerateBillboardMesh(m_CloseBillboardMesh, closeupBillboardArray, true);
                Graphics.DrawMesh(m_CloseBillboardMesh, Vector3.zero, Quaternion.identity, m_BillboardMaterial, layer, camera, 0, props);
            }

            // Draw full meshes
            Vector3 camEuler = camera.transform.eulerAngles;
            // Camera rotation without roll, used below to scale each tree along the camera's view
            // axis.
            Quaternion flattenedTreeRotation = Quaternion.Euler(camEuler.x, camEuler.y, 0);

            // Pass n draws material n of each prototype. Only two passes run, so a prototype with
            // a single material skips pass 1.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (TreeInstance tree in m_FullTrees)
                {
                    Vector3 pos = GetPosition(tree);
                    TreeDatabase.Prototype prototype = m_Database.prototypes[tree.prototypeIndex];

                    // weight gets scaled down when approaching end of allowed tree-range
                    float targetDist = Mathf.Sqrt(tree.temporaryDistance);
                    float weight = 1.0f;
                    if (!Mathf.Approximately(crossFadeLength, 0.0f))
                        weight = Mathf.SmoothStep(0.0f, 1.0f, (meshTreeDistance + crossFadeLength - targetDist) / crossFadeLength);

                    Matrix4x4 m;
                    // The fade weight also damps the wind bend of fading trees.
                    CalculateTreeBend(pos, weight * prototype.bendFactor, Time.time, out m);

                    Material[] mats = prototype.materials;
                    // Prototypes with no material array, or with too few materials for this pass,
                    // are skipped after the bend is computed.
                    if (mats == null || pass >= mats.Length)
                        continue;

                    // The block from UpdateShaderProps is cleared per tree, so each full mesh gets
                    // only the values added after this point.
                    props.Clear();
                    props.AddMatrix("_TerrainEngineBendTree", m);

                    // originalMaterialColors is indexed by pass, so it needs an entry for every
                    // drawn material.
                    Color setColor = prototype.originalMaterialColors[pass] * tree.color;
                    if (m_UseLightmap)
                        setColor *= tree.lightmapColor;
                    props.AddColor("_Color", setColor);

                    // The alpha cutoff depends on the soft vegetation quality setting.
                    props.AddFloat("_Cutoff", UnityEngine.QualitySettings.softVegetation ? 0.7f : 0.525f);

                    props.AddVector("_Scale", new Vector4(tree.widthScale, tree.heightScale, tree.widthScale, 1.0f));

                    float halfTreeHeight = prototype.treeHeight * tree.heightScale * 0.5f;
                    Matrix4x4 fadeInScale = Matrix4x4.TRS(new Vector3(0, -halfTreeHeight, 0), Quaternion.identity, Vector3.one);
                    Vector3 fadeScaleFactor = Vector3.Lerp(new Vector3(1f, 1f, 0.02f), Vector3.one, weight);
                    // Read from right to left: the tree's center (half its height up) is moved to
                    // the origin and the camera rotation undone. It is then scaled so depth
                    // shrinks to 2% at weight 0, rotated back, and placed at pos raised by half
                    // the height. At weight 1 the chain reduces to a plain translation to pos.
                    Matrix4x4 matrix = Matrix4x4.TRS(pos + new Vector3(0, halfTreeHeight, 0), flattenedTreeRotation, fadeScaleFactor) * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(flattenedTreeRotation), Vector3.one) * fadeInScale;
                    // Shadows are cast and received only once the tree has fully faded in.
                    bool treeCutOff = weight >= 1.0f;
                    Graphics.DrawMesh(prototype.mesh, matrix, mats[pass], layer, camera, pass, props, treeCutOff, treeCutOff);
                }
            }
        }

        internal void RenderShadowCasters(Camera camera, float meshTreeDistance, int maximumMeshTrees, int layer)
        {
            if (m_TreeBinaryTree == null || m_Database == null)
                return;

            // Only the mesh distance is refreshed; the billboard distance is the one stored by the
            // latest Render call.
            m_SqrMeshTreeDistance = meshTreeDistance * meshTreeDistance;

            // Get some camera parameters early, needed during recursion
            Vector3 cameraPos = camera.transform.position;
            Plane[] planes = GeometryUtility.CalculateFrustumPlanes(camera);


            // Recurse the tree, adding the shadow-casting full trees to m_FullTrees
            m_FullTrees.Clear();
            RenderRecurseShadowCasters(m_TreeBinaryTree, planes, cameraPos);

            // Kill off any trees still beyond the limit
            if (m_FullTrees.Count > maximumMeshTrees)
            {
                // Sorting happens only when over the limit, and the first entries after sorting
                // are dropped instead of becoming billboards.
                m_FullTrees.Sort();
                int deleteCount = m_FullTrees.Count - maximumMeshTrees;
                m_FullTrees.RemoveRange(0, deleteCount);
            }

            // Camera-dependent things for rendering
            MaterialPropertyBlock props = UpdateShaderProps(camera);

            // Draw full meshes
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (TreeInstance tree in m_FullTrees)
                {
                    Vector3 pos = GetPosition(tree);
                    TreeDatabase.Prototype prototype = m_Database.prototypes[tree.prototypeIndex];

                    Matrix4x4 m;
                    // Shadow casters use the full bend, with no fade weight.
                    CalculateTreeBend(pos, prototype.bendFactor, Time.time, out m);

                    Material[] mats = prototype.materials;
                    if (mats == null || pass >= mats.Length)
                        continue;

                    props.Clear();
                    props.AddMatrix("_TerrainEngineBendTree", m);
                    props.AddFloat("_Cutoff", UnityEngine.QualitySettings.softVegetation ? 0.7f : 0.525f);
                    props.AddVector("_Scale", new Vector4(tree.widthScale, tree.heightScale, tree.widthScale, 1.0f));

                    float halfTreeHeight = prototype.treeHeight * tree.heightScale * 0.5f;
                    Matrix4x4 fadeInScale = Matrix4x4.TRS(new Vector3(0, -halfTreeHeight, 0), Quaternion.identity, Vector3.one);
                    // There is no camera-space flattening, so shadow casters keep their full
                    // shape; the two translations cancel to pos.
                    Matrix4x4 matrix = Matrix4x4.TRS(pos + new Vector3(0, halfTreeHeight, 0), Quaternion.identity, Vector3.one) * fadeInScale;

                    Graphics.DrawMesh(prototype.mesh, matrix, mats[pass], layer, camera, pass, props, true /*cast shadow*/, true /*receive shadow*/);
                }
            }
        }

        /// <summary>
        /// Squared distance from the point to the box, measured only in the XZ plane. The z
        /// components are copied into slot y so the loop covers x and z, and height is ignored.
        /// </summary>
        static float Calculate2DSqrDistance(Bounds rkBox, Vector3 rkPoint)
        {
            Vector3 kDiff = rkPoint - rkBox.center;
            kDiff.y = kDiff.z;
            Vector3 halfSize = rkBox.extents;
            halfSize.y = halfSize.z;

            float fSqrDistance = 0.0f;
            // Example: with center (0,0,0), extents (10,5,10) and point (13,100,-14), x is 3 past
            // the edge and z is 4 past, so the result is 9 + 16 = 25.
            for (int i = 0; i < 2; ++i)
            {
                if (kDiff[i] < -halfSize[i])
                {
                    float fDelta = kDiff[i] + halfSize[i];
                    fSqrDistance += fDelta * fDelta;
                    kDiff[i] = -halfSize[i];
                }
                else if (kDiff[i] > halfSize[i])
                {
                    float fDelta = kDiff[i] - halfSize[i];
                    fSqrDistance += fDelta * fDelta;
                    kDiff[i] = halfSize[i];
                }
            }
            return fSqrDistance;
        }

        public void RenderRecurse(TreeBinaryTree binTree, Plane[] planes, ArrayList closeupBillboards, Vector3 cameraPos)
        {
            // Early out
            if (binTree == null)
                return;

            float sqrDistance = binTree.bounds.SqrDistance(cameraPos);
            float sqrDistance2D = Calculate2DSqrDistance(binTree.bounds, cameraPos); // must do this too, despite not rendering out of range terrain - othwerwise we see flickering 
            // since the binary tree's box has grown
            // Can early-out if past the maximum distance 
            if (sqrDistance > m_SqrBillboardTreeDistance)
                return;

            // Frustum cull this node
            if (!GeometryUtility.TestPlanesAABB(planes, binTree.bounds))
                return;

            // Inner node without instances of its own
            if (binTree.instances == null)
            {
                // Recurse into children
                if (binTree.splittingPlane.GetSide(cameraPos))
                {
                    // When the camera is on the plane's positive side, the right child is walked
                    // first, otherwise the left; Add files positive-side instances under left.
                    // This order decides the order in which batches enter m_RenderedBatches and
                    // are drawn. An empty root from Build also lands here, and both null children
                    // return at once.
                    RenderRecurse(binTree.right, planes, closeupBillboards, cameraPos);
                    RenderRecurse(binTree.left, planes, closeupBillboards, cameraPos);
                }
                else
                {
                    RenderRecurse(binTree.left, planes, closeupBillboards, cameraPos);
                    RenderRecurse(binTree.right, planes, closeupBillboards, cameraPos);
                }
            }
            else if (sqrDistance2D > m_SqrMeshTreeDistance)
            {
                // Distance is far off, only make a batch
                binTree.targetSortIndex = SortUtility.CalculateTargetSortIndex(binTree.bounds, cameraPos);
                // RenderBatch resets sortIndex to -1 for a freshly built mesh, which forces the
                // SortBatch below. Otherwise triangles are re-sorted only when SortUtility gives
                // an index different from the one applied last.
                RenderBatch(binTree, sqrDistance);

                if (binTree.targetSortIndex != binTree.sortIndex)
                {
                    binTree.sortIndex = binTree.targetSortIndex;
                    SortBatch(binTree, binTree.sortIndex);
                }
            }
            else
            {
                // Draw all full meshes or billboard meshes
                for (int j = 0; j < binTree.instances.Length; j++)
                {
                    TreeInstance instance = binTree.instances[j];

                    Vector3 pos = GetPosition(instance);
                    Bounds bounds = m_Database.prototypes[instance.prototypeIndex].bounds;
                    bounds.center += pos;

                    // Instance frustum cull
                    if (!GeometryUtility.TestPlanesAABB(planes, bounds))
                        continue;

                    // Per-instance distances ignore height, matching the 2D test on nodes.
                    Vector3 dist2D = pos - cameraPos;
                    dist2D.y = 0;
                    float sqrDist = dist2D.sqrMagnitude;

                    // Stick it into one of the detail caches
                    instance.temporaryDistance = sqrDist;
                    // Instances beyond the billboard distance fall into neither list and are not
                    // drawn.
                    if (sqrDist < m_SqrCrossFadeEndDistance)
                        m_FullTrees.Add(instance);

                    else if (sqrDist < m_SqrBillboardTreeDistance)
                        closeupBillboards.Add(instance);
                }
            }
        }

        /// <summary>
        /// Collects full-mesh shadow casters. A node is pruned when it lies beyond the mesh
        /// distance in 2D or the billboard distance in 3D. Nodes get no frustum test, and leaves
        /// are never turned into batches.
        /// </summary>
        void RenderRecurseShadowCasters(TreeBinaryTree binTree, Plane[] planes, Vector3 cameraPos)
        {
            // Early out
            if (binTree == null)
                return;

            float sqrDistance = binTree.bounds.SqrDistance(cameraPos);
            float sqrDistance2D = Calculate2DSqrDistance(binTree.bounds, cameraPos);

            if (sqrDistance2D > m_SqrMeshTreeDistance)
                return;

            // Can early-out if past the maximum distance 
            if (sqrDistance > m_SqrBillboardTreeDistance)
                return;

            if (binTree.instances == null)
            {
                // Recurse into children
                if (binTree.splittingPlane.GetSide(cameraPos))
                {
                    RenderRecurseShadowCasters(binTree.right, planes, cameraPos);
                    RenderRecurseShadowCasters(binTree.left, planes, cameraPos);
                }
                else
                {
                    RenderRecurseShadowCasters(binTree.left, planes, cameraPos);
                    RenderRecurseShadowCasters(binTree.right, planes, cameraPos);
                }
            }
            else
            {
                // Extract full meshes that need to be drawn for shadows
                for (int j = 0; j < binTree.instances.Length; j++)
                {
                    TreeInstance instance = binTree.instances[j];

                    Vector3 pos = GetPosition(instance);
                    Vector3 dist2D = pos - cameraPos;
                    dist2D.y = 0;
                    float sqrDist = dist2D.sqrMagnitude;
                    instance.temporaryDistance = sqrDist;

                    // Stick it into one of the detail caches
                    if (sqrDist < m_SqrBillboardTreeDistance)
                    {
                        // Shadow frustum cull
                        Bounds bounds = m_Database.prototypes[instance.prototypeIndex].bounds;
                        bounds.center += pos;
                        if (GeometryUtility.TestPlanesAABB(planes, bounds))
                            continue;

                        m_FullTrees.Add(instance);
                    }
                }
            }
        }

        private void CleanupBillboardMeshes()
        {
            foreach (TreeBinaryTree batch in m_RenderedBatches)
            {
                if (batch.visible != 0)  // Not already deleted
                {
                    UnityEngine.Object.DestroyImmediate(batch.mesh);
                    batch.visible = 0;
                }
            }
            // Clearing the list leaves the batches at visible 0, so RenderBatch rebuilds them on
            // demand.
            m_RenderedBatches.Clear();

            UnityEngine.Object.DestroyImmediate(m_CloseBillboardMesh);
            m_CloseBillboardMesh = null;
        }

        public void Cleanup()
        {
            // Clean up per-billboard meshes
            CleanupBillboardMeshes();


            if (m_ImposterRenderTexture != null)
            {
                m_ImposterRenderTexture.Cleanup();
            }

            // Unity's null test skips a material that was already destroyed.
            if (m_BillboardMaterial != null)
                UnityEngine.Object.DestroyImmediate(m_BillboardMaterial);
        }

        /// <summary>
        /// A batch at visible 0 has no mesh and gets one built from all its instances. Setting
        /// visible to 1 marks it as drawn this frame, which saves it from the release at the end of
        /// Render.
        /// </summary>
        private void RenderBatch(TreeBinaryTree binTree, float sqrDistance)
        {
            // Check whether this batch needs to be generated
            if (binTree.visible == 0)
            {
                // Generate new
                binTree.mesh = new Mesh();
                binTree.mesh.hideFlags = HideFlags.DontSave;
                binTree.mesh.name = "tree billboard";
                GenerateBillboardMesh(binTree.mesh, binTree.instances, false);
                binTree.sortIndex = -1; // force resort
            }
            binTree.visible = 1;

            // Stick it into the list of everything that was drawn this frame
            m_RenderedBatches.Add(binTree);
        }

        private MaterialPropertyBlock UpdateShaderProps(Camera cam)
        {
            // Camera-facing but flattened, always-upwards camera-aligned axes for replacement tree knot billboarding
            Transform t = cam.transform;
            // World up is taken into camera space, its forward component is dropped, and it is
            // turned back, giving the up direction within the image plane. Looking straight down
            // leaves a zero vector, which normalized keeps as zero.
            Vector3 cameraUp = t.InverseTransformDirection(Vector3.up);
            cameraUp.z = 0;
            cameraUp = t.TransformDirection(cameraUp);
            cameraUp = cameraUp.normalized; // careful with degenerate input
            Vector3 cameraRight = Vector3.Cross(-t.forward, cameraUp);
            cameraRight = cameraRight.normalized;

            // Camera pos should be in terrain space
            Vector3 terrainInvCamPos = t.position;

            MaterialPropertyBlock props = new MaterialPropertyBlock();
            props.AddVector("_TreeBillboardCameraRight", new Vector4(cameraRight.x, cameraRight.y, cameraRight.z, 0));
            props.AddVector("_TreeBillboardCameraUp", new Vector4(cameraUp.x, cameraUp.y, cameraUp.z, 0));
            props.AddVector("_TreeBillboardCameraPos", new Vector4(terrainInvCamPos.x, terrainInvCamPos.y, terrainInvCamPos.z, 1));
            // Only x is used, and it carries the squared billboard distance.
            props.AddVector("_TreeBillboardDistances", new Vector4(m_SqrBillboardTreeDistance, 0, 0, 0));
            return props;
        }

        public Vector3 GetPosition(TreeInstance instance)
        {
            // Instance positions are normalized to the terrain: (0.25,0.1,0.75) on a 2000x600x2000
            // terrain at the origin maps to (500,60,1500).
            return Vector3.Scale(instance.position, m_TerrainSize) + m_Position;
        }

        /// <summary>
        /// Rewrites a batch mesh's index buffer so its quads are listed by ascending projection of
        /// the instances on one of SortUtility's directions; index 4 keeps instance order. Each
        /// instance owns four consecutive vertices starting at 4*i, and two triangles (0,1,2) and
        /// (2,1,3).
        /// </summary>
        static private void SortBatch(TreeBinaryTree tree, int sortIndex)
        {
            // Sort triangle indices
            TreeInstance[] instances = tree.instances;
            int[] instanceIndexReordering = new int[instances.Length];
            for (int i = 0; i < instanceIndexReordering.Length; i++)
            {
                instanceIndexReordering[i] = i;
            }

            if (sortIndex != 4)
            {
                Vector3 direction = SortUtility.sortDirections[sortIndex];
                float[] projectedDistances = new float[instances.Length];
                for (int i = 0; i < projectedDistances.Length; i++)
                {
                    // The projection uses the normalized positions, without terrain size or
                    // offset.
                    projectedDistances[i] = Vector3.Dot(instances[i].position, direction);
                }
                // Sorting the keys carries the index array along, which puts the instances in
                // order of ascending projection.
                Array.Sort(projectedDistances, instanceIndexReordering);
            }

            // Sort triangle indices in order of closeness to the camera direction vector
            int[] sortedIndices = new int[instances.Length * 6];
            for (int i = 0; i < instances.Length; ++i)
            {
                int targetIndex = i * 6;
                // Example: if the reordering starts with 2, the first six indices are 8, 9, 10,
                // 10, 9, 11.
                int oldIndex = instanceIndexReordering[i] * 4;
                sortedIndices[targetIndex + 0] = oldIndex + 0;
                sortedIndices[targetIndex + 1] = oldIndex + 1;
                sortedIndices[targetIndex + 2] = oldIndex + 2;
                sortedIndices[targetIndex + 3] = oldIndex + 2;
                sortedIndices[targetIndex + 4] = oldIndex + 1;
                sortedIndices[targetIndex + 5] = oldIndex + 3;
            }
            // Only the triangle order changes; the vertices stay as GenerateBillboardMesh built
            // them.
            tree.mesh.triangles = sortedIndices;
        }

        public RenderTexture GetImposterRenderTexture()
        {
            // Null when the constructor returned early because no prototype had materials.
            if (m_ImposterRenderTexture != null)
                return m_ImposterRenderTexture.texture;

            return null;
        }
    }
}
