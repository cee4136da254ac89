/*
 * Checks a terrain tree renderer and its binary tree builder against recorded draw calls. Helpers
 * build a 1000 by 1000 database of tree instances at chosen world spots, a camera at (100, 10,
 * 100) turned to yaw 60, and one light. Render clears the shared Graphics.draws list, runs the
 * renderer and copies what it recorded, and Draws sorts that copy into mesh, batch, close and
 * imposter draws. The light array and SystemInfo.supportsRenderTextures are static state shared by
 * all tests: one test rotates the light, and another switches the flag off and back on.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngineInternal;
using Xunit;

namespace TerrainModule.Tests
{
    public class TreeRendererTests
    {
        /// <summary>
        /// Passed to every Render call. The mesh trees sit about 20 to 22 units from the camera,
        /// inside 50. The close trees at about 139 and the far trees at roughly 700 to 930 fall
        /// within the billboard distance of 1500.
        /// </summary>
        const float kMeshDistance = 50;
        const float kBillboardDistance = 1500;

        /// <summary>
        /// The camera stands at (100, 100) looking along yaw 60 over a 1000 x 1000 terrain.
        /// </summary>
        static Vector3[] s_MeshTrees = new Vector3[] { new Vector3(120, 0, 110), new Vector3(110, 0, 118) };
        /// <summary>
        /// About 139 units from the camera, past kMeshDistance, so the render test finds these two
        /// as close billboards.
        /// </summary>
        static Vector3[] s_CloseTrees = new Vector3[] { new Vector3(220, 0, 170), new Vector3(170, 0, 220) };

        static Light[] s_Lights = new Light[] { new Light() };

        /// <summary>
        /// Stores the position as a fraction of the 1000-unit terrain, so world (120, 110) becomes
        /// (0.12, 0, 0.11); CheckLeaves scales it back to test plane sides.
        /// </summary>
        static TreeInstance MakeTree(float x, float z, int prototypeIndex)
        {
            TreeInstance tree = new TreeInstance();
            tree.position = new Vector3(x / 1000, 0, z / 1000);
            tree.widthScale = 1;
            tree.heightScale = 1;
            tree.color = Color.white;
            tree.lightmapColor = Color.white;
            tree.prototypeIndex = prototypeIndex;
            return tree;
        }

        /// <summary>
        /// The bounds span x and z from -2.5 to 2.5 and y from 0 to 12, matching the close
        /// billboard corner offsets (-2.5, 0) and (2.5, 12) checked later. A materialCount of 0
        /// leaves materials and originalMaterialColors null, which the first test uses for a
        /// renderer with nothing to draw.
        /// </summary>
        static TreeDatabase.Prototype MakePrototype(int materialCount)
        {
            TreeDatabase.Prototype prototype = new TreeDatabase.Prototype();
            prototype.mesh = new Mesh();
            prototype.bounds = new Bounds(new Vector3(0, 6, 0), new Vector3(5, 12, 5));
            prototype.treeHeight = 12;
            if (materialCount > 0)
            {
                prototype.materials = new Material[materialCount];
                prototype.originalMaterialColors = new Color[materialCount];
                for (int i = 0; i < materialCount; i++)
                {
                    prototype.materials[i] = new Material(Shader.Find("Tree"));
                    prototype.originalMaterialColors[i] = Color.white;
                }
            }
            return prototype;
        }

        /// <summary>
        /// Two mesh trees (prototype 0 with one material, prototype 1 with two) and two close
        /// billboards in view, the given number of trees behind the camera, and the given number
        /// of far trees. With 497 behind and 500 far the builder puts the far ones in a leaf of
        /// their own.
        /// </summary>
        static TreeDatabase MakeDatabase(int behind, int far, int materialCount)
        {
            // Instance order is fixed: mesh trees at indices 0 and 1, close trees at 2 and 3, then
            // the behind trees, then the far trees; the injection test relies on index 2 being a
            // close tree.
            TreeDatabase database = new TreeDatabase();
            database.terrainData = new TerrainData();
            database.terrainData.size = new Vector3(1000, 100, 1000);
            database.prototypes = new TreeDatabase.Prototype[] { MakePrototype(materialCount), MakePrototype(materialCount * 2) };
            ArrayList trees = new ArrayList();
            trees.Add(MakeTree(s_MeshTrees[0].x, s_MeshTrees[0].z, 0));
            trees.Add(MakeTree(s_MeshTrees[1].x, s_MeshTrees[1].z, 1));
            foreach (Vector3 position in s_CloseTrees)
                trees.Add(MakeTree(position.x, position.z, 0));
            for (int i = 0; i < behind; i++)
                trees.Add(MakeTree(20 + i % 40, 20 + i / 40 * 3, 0));
            for (int i = 0; i < far; i++)
                trees.Add(MakeTree(800 + i % 20 * 7.5f, 300 + i / 20 * 8, i % 2));
            database.m_Instances = trees.ToArray(typeof(TreeInstance)) as TreeInstance[];
            return database;
        }

        static Camera MakeCamera()
        {
            Camera camera = new Camera();
            camera.farClipPlane = 2000;
            camera.transform.position = new Vector3(100, 10, 100);
            camera.transform.eulerAngles = new Vector3(0, 60, 0);
            return camera;
        }

        /// <summary>
        /// Clearing first leaves only this call's draws in the result, and the copy survives the
        /// next Render clearing the shared list.
        /// </summary>
        static ArrayList Render(TreeRenderer renderer, Camera camera, int maximumMeshTrees)
        {
            Graphics.draws.Clear();
            renderer.Render(camera, s_Lights, kMeshDistance, kBillboardDistance, 10, maximumMeshTrees, false, 0);
            return new ArrayList(Graphics.draws);
        }

        /// <summary>
        /// The draws of the given kind: "mesh" for prototype meshes, "batch" for batch meshes,
        /// "close" for the close-up billboard mesh and "imposter" for draws into the imposter
        /// texture.
        /// </summary>
        static ArrayList Draws(ArrayList draws, string kind)
        {
            ArrayList found = new ArrayList();
            foreach (DrawCall draw in draws)
            {
                // The checks run in order: a draw into a target texture is an imposter whatever
                // its material, then the Tree shader marks a mesh, then a mesh named "tree
                // billboard" marks a batch, and anything left is a close billboard.
                string drawKind = draw.camera.targetTexture != null ? "imposter" : draw.material.shader.name == "Tree" ? "mesh" : draw.mesh.name == "tree billboard" ? "batch" : "close";
                if (drawKind == kind)
                    found.Add(draw);
            }
            return found;
        }

        /// <summary>
        /// Compares squared distance, so positions match within 0.01 units.
        /// </summary>
        static bool Near(Vector3 a, Vector3 b)
        {
            return (a - b).sqrMagnitude < 1e-4f;
        }

        /// <summary>
        /// Walks the tree depth first with a stack of ancestor splitting planes and the side taken
        /// at each, true going left. A leaf must hold fewer than 1000 instances, no instance may
        /// sit in two leaves, and each instance in world units must lie on the recorded side of
        /// every ancestor plane.
        /// </summary>
        static void CheckLeaves(TreeBinaryTree node, ArrayList planes, ArrayList sides, Hashtable leafOf)
        {
            if (node.instances == null)
            {
                planes.Add(node.splittingPlane);
                sides.Add(true);
                CheckLeaves(node.left, planes, sides, leafOf);
                // Flipping the same stack slot to false checks the right subtree against the other
                // side of the plane.
                sides[sides.Count - 1] = false;
                CheckLeaves(node.right, planes, sides, leafOf);
                // Popping both stacks restores the caller's entries for its own right child.
                planes.RemoveAt(planes.Count - 1);
                sides.RemoveAt(sides.Count - 1);
                return;
            }
            Assert.True(node.instances.Length < 1000);
            foreach (TreeInstance instance in node.instances)
            {
                Assert.False(leafOf.ContainsKey(instance));
                leafOf[instance] = node;
                for (int i = 0; i < planes.Count; i++)
                    Assert.Equal((bool)sides[i], ((Plane)planes[i]).GetSide(Vector3.Scale(instance.position, new Vector3(1000, 100, 1000))));
            }
        }

        [Fact]
        public void BuildPutsEachInstanceInOneLeafOnItsSideOfEveryPlaneAndNoMaterialsLeaveTheRendererUnset()
        {
            // 1497 behind, 1500 far and the four view trees give 3001 instances, with 500 as the
            // last Build argument.
            TreeDatabase database = MakeDatabase(1497, 1500, 1);
            TreeBinaryTree root = TreeBinaryTreeBuilder.Build(database.m_Instances, database.prototypes, Vector3.zero, database.terrainData.size, 500);
            Hashtable leafOf = new Hashtable();
            CheckLeaves(root, new ArrayList(), new ArrayList(), leafOf);
            // Equal counts plus the duplicate check in CheckLeaves mean each instance was reached
            // in exactly one leaf.
            Assert.Equal(database.m_Instances.Length, leafOf.Count);
            Assert.NotNull(root.left.left);

            // With no materials on either prototype, neither Render nor RenderShadowCasters
            // records a draw, and injecting a tree and calling SetupMaterials changes nothing.
            TreeRenderer unset = new TreeRenderer(MakeDatabase(497, 500, 0), Vector3.zero);
            Assert.Empty(Render(unset, MakeCamera(), 100));
            unset.RenderShadowCasters(MakeCamera(), kMeshDistance, 100, 0);
            Assert.Empty(Graphics.draws);
            unset.InjectTree(MakeTree(115, 130, 0));
            unset.SetupMaterials();
            Assert.Empty(Render(unset, MakeCamera(), 100));
        }

        [Fact]
        public void RenderDrawsMeshTreesCloseBillboardsAndFarBatchesFarthestFirst()
        {
            TreeRenderer renderer = new TreeRenderer(MakeDatabase(497, 500, 1), Vector3.zero);
            ArrayList draws = Render(renderer, MakeCamera(), 100);
            ArrayList meshes = Draws(draws, "mesh");
            // Prototype 0 has one material and prototype 1 two, so the two mesh trees make three
            // draws.
            Assert.Equal(3, meshes.Count);
            foreach (DrawCall draw in meshes)
                Assert.True(Near(draw.position, s_MeshTrees[0]) || Near(draw.position, s_MeshTrees[1]));
            Mesh closeMesh = ((DrawCall)Draws(draws, "close")[0]).mesh;
            Assert.Equal(8, closeMesh.vertices.Length);
            // Corner offsets for the shader, and prototype 0's imposter cell, the left half.
            Assert.Equal(new Vector2(-2.5f, 0), closeMesh.uv2[0]);
            Assert.Equal(new Vector2(2.5f, 12), closeMesh.uv2[3]);
            Assert.Equal(new Vector2(0.5f, 1), closeMesh.uv[3]);
            // One batch for the 500 far trees at four vertices each gives 2000.
            Mesh batch = ((DrawCall)Assert.Single(Draws(draws, "batch"))).mesh;
            Assert.Equal(2000, batch.vertices.Length);
            // The camera lies toward -x of the batch, so the trees with the largest x come first.
            for (int i = 6; i < batch.triangles.Length; i += 6)
                Assert.True(batch.vertices[batch.triangles[i]].x <= batch.vertices[batch.triangles[i - 6]].x);

            // Past maximumMeshTrees the farther mesh tree joins the close billboards, farthest first.
            draws = Render(renderer, MakeCamera(), 1);
            // Tree 1 at (110, 118) is about 20.6 units away and tree 0 at (120, 110) about 22.4,
            // so tree 1 stays a mesh and its two materials give submeshes 0 and 1.
            Assert.Equal(new int[] { 0, 1 }, new int[] { ((DrawCall)Draws(draws, "mesh")[0]).submeshIndex, ((DrawCall)Draws(draws, "mesh")[1]).submeshIndex });
            Vector3[] close = ((DrawCall)Draws(draws, "close")[0]).mesh.vertices;
            // The two close trees plus tree 0 make three quads; tree 0 is nearest, so its quad
            // comes last and its first vertex, index 8, sits at its position.
            Assert.Equal(12, close.Length);
            Assert.True(Near(s_MeshTrees[0], close[8]));
        }

        [Fact]
        public void WithoutRenderTexturesOnlyMeshTreesAreDrawn()
        {
            TreeRenderer renderer = new TreeRenderer(MakeDatabase(497, 500, 1), Vector3.zero);
            SystemInfo.supportsRenderTextures = false;
            try
            {
                // With render textures off only the three mesh draws remain; no close, batch or
                // imposter draw is recorded.
                ArrayList draws = Render(renderer, MakeCamera(), 100);
                Assert.Equal(3, draws.Count);
                Assert.Equal(3, Draws(draws, "mesh").Count);
            }
            finally
            {
                // Restored in finally because the flag is static and the other tests expect
                // billboards.
                SystemInfo.supportsRenderTextures = true;
            }
        }

        [Fact]
        public void ImpostersAreRenderedAgainOnlyWhenThePitchOrALightChanges()
        {
            TreeRenderer renderer = new TreeRenderer(MakeDatabase(497, 500, 1), Vector3.zero);
            Camera camera = MakeCamera();
            // The first render draws three imposter passes; turning only the yaw from 60 to 70
            // draws none, rotating the shared light draws them again, and raising the pitch to 10
            // does too.
            Assert.Equal(3, Draws(Render(renderer, camera, 100), "imposter").Count);
            camera.transform.eulerAngles = new Vector3(0, 70, 0);
            Assert.Empty(Draws(Render(renderer, camera, 100), "imposter"));
            s_Lights[0].transform.eulerAngles = new Vector3(40, 10, 0);
            Assert.Equal(3, Draws(Render(renderer, camera, 100), "imposter").Count);
            camera.transform.eulerAngles = new Vector3(10, 70, 0);
            Assert.Equal(3, Draws(Render(renderer, camera, 100), "imposter").Count);
        }

        [Fact]
        public void ShadowCastersAreTheNearTreesOutsideTheView()
        {
            TreeRenderer renderer = new TreeRenderer(MakeDatabase(497, 500, 1), Vector3.zero);
            // This Render's draws are dropped, so only shadow caster draws are counted.
            Render(renderer, MakeCamera(), 100);
            Graphics.draws.Clear();
            renderer.RenderShadowCasters(MakeCamera(), kMeshDistance, 1000, 0);
            // Exactly the 497 behind trees are drawn, each with castShadows set; the four trees in
            // view and the 500 far trees are not.
            Assert.Equal(497, Graphics.draws.Count);
            foreach (DrawCall draw in Graphics.draws)
            {
                Assert.True(draw.position.x < 100 && draw.position.z < 100);
                Assert.True(draw.castShadows);
            }
        }

        [Fact]
        public void InjectedTreesAreDrawnAndRemovedTreesAreNot()
        {
            // 995 behind trees plus the four view trees make 999.
            TreeDatabase database = MakeDatabase(995, 0, 1);
            TreeRenderer renderer = new TreeRenderer(database, Vector3.zero);
            // The leaf holds 999 trees: the first fits in it, the second makes the tree rebuild.
            TreeInstance[] injected = new TreeInstance[] { MakeTree(115, 130, 0), MakeTree(125, 125, 0) };
            foreach (TreeInstance tree in injected)
            {
                // Appending each tree before InjectTree keeps the database array in step with what
                // the renderer was given.
                TreeInstance[] instances = new TreeInstance[database.m_Instances.Length + 1];
                Array.Copy(database.m_Instances, instances, database.m_Instances.Length);
                instances[instances.Length - 1] = tree;
                database.m_Instances = instances;
                renderer.InjectTree(tree);
                bool drawn = false;
                foreach (DrawCall draw in Draws(Render(renderer, MakeCamera(), 100), "mesh"))
                    drawn |= Near(draw.position, renderer.GetPosition(tree));
                Assert.True(drawn);
            }

            // Add widens the bounds by the scaled prototype box, as Build does.
            TreeBinaryTree leaf = TreeBinaryTreeBuilder.Build(injected, database.prototypes, Vector3.zero, database.terrainData.size, 500);
            TreeInstance tall = MakeTree(120, 120, 0);
            tall.heightScale = 3;
            Assert.True(TreeBinaryTreeBuilder.Add(leaf, tall, database.prototypes, Vector3.zero, database.terrainData.size, 500));
            // The prototype bounds top at y 12 times heightScale 3 gives 36.
            Assert.Equal(36, leaf.bounds.max.y, 3);

            // Index 2 is the first close tree at (220, 170); after RemoveTrees it is the only tree
            // left, drawn as one batch quad of four vertices and no mesh.
            database.m_Instances = new TreeInstance[] { database.m_Instances[2] };
            renderer.RemoveTrees(Vector3.zero, 0, -1);
            ArrayList draws = Render(renderer, MakeCamera(), 100);
            Assert.Empty(Draws(draws, "mesh"));
            Assert.Equal(4, ((DrawCall)Draws(draws, "batch")[0]).mesh.vertices.Length);

            database.m_Instances = new TreeInstance[0];
            renderer.RemoveTrees(Vector3.zero, 0, -1);
            Assert.Empty(Render(renderer, MakeCamera(), 100));
        }

        [Fact]
        public void SetupMaterialsKeepsTheBillboardMaterialAndCleanupDestroysWhatRenderMade()
        {
            TreeRenderer renderer = new TreeRenderer(MakeDatabase(497, 500, 1), Vector3.zero);
            ArrayList draws = Render(renderer, MakeCamera(), 100);
            DrawCall batch = (DrawCall)Draws(draws, "batch")[0];
            DrawCall close = (DrawCall)Draws(draws, "close")[0];
            RenderTexture texture = renderer.GetImposterRenderTexture();

            // After SetupMaterials the next close draw uses the same material object, still
            // textured with the imposter render texture.
            renderer.SetupMaterials();
            DrawCall again = (DrawCall)Draws(Render(renderer, MakeCamera(), 100), "close")[0];
            Assert.Same(close.material, again.material);
            Assert.Same(texture, again.material.mainTexture);

            // A destroyed Unity object converts to false, so these asserts check that Cleanup
            // destroyed the batch and close meshes, the imposter texture and the billboard
            // material.
            renderer.Cleanup();
            Assert.False(batch.mesh);
            Assert.False(close.mesh);
            Assert.False(texture);
            Assert.False(close.material);
        }

        [Fact]
        public void SortIndexFollowsTheWayToTheCameraAndKeepsOrderWhenTheCameraIsOverTheBatch()
        {
            // The box spans x and z from 450 to 550. A camera above it inside that range gives 4,
            // one far along +x with z in range gives 0, and one at x 450 far along -z gives 3.
            Bounds bounds = new Bounds(new Vector3(500, 0, 500), new Vector3(100, 10, 100));
            Assert.Equal(4, SortUtility.CalculateTargetSortIndex(bounds, new Vector3(520, 200, 480)));
            Assert.Equal(0, SortUtility.CalculateTargetSortIndex(bounds, new Vector3(900, 0, 600)));
            Assert.Equal(3, SortUtility.CalculateTargetSortIndex(bounds, new Vector3(450, 0, 0)));
        }

        [Fact]
        public void SplitDividesAtEqualMedianPositionsAndKeepsIdenticalPositionsInOneLeaf()
        {
            TreeDatabase database = MakeDatabase(0, 0, 1);
            TreeInstance[] same = new TreeInstance[1200];
            for (int i = 0; i < same.Length; i++)
                same[i] = MakeTree(i < 800 ? 900 : i - 800, 500, 0);
            TreeBinaryTree root = TreeBinaryTreeBuilder.Build(same, database.prototypes, Vector3.zero, database.terrainData.size, 500);
            // The split puts all 800 identical trees in one leaf and the other 400 in the other,
            // leaving the identical group whole though it exceeds 500.
            Assert.Equal(800, root.left.instances.Length);
            Assert.Equal(400, root.right.instances.Length);

            Array.Resize(ref same, 800);
            // With only the 800 identical trees and 300 as the argument, no split is made and the
            // root stays a leaf.
            root = TreeBinaryTreeBuilder.Build(same, database.prototypes, Vector3.zero, database.terrainData.size, 300);
            Assert.Equal(800, root.instances.Length);
            Assert.Null(root.left);
        }
    }
}
