/*
 * Checks a terrain renderer frame by frame. Each test builds a seeded, noisy heightmap with
 * MakeData and renders through Frame, which runs the three render steps in order on every terrain
 * and returns a copy of the recorded draws. LevelGrid reads each draw mesh's vertex spacing to get
 * its detail level, and maps those levels onto the finest-patch cells. It asserts that every cell
 * is drawn exactly once, and the level tests compare neighbouring cells of that map.
 * CheckPatchTriangles checks one patch's index list against a four-bit edge mask by total area, by
 * single coverage of every grid cell and by which odd edge vertices are used.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngineInternal;
using Xunit;

// The renderers and the engine's draw list are static state shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TerrainModule.Tests
{
    public class TerrainRendererTests
    {
        /// <summary>
        /// Vertices per patch side; vertex n of a patch sits at column n % 17 and row n / 17, which
        /// Cross and Contains rely on.
        /// </summary>
        const int kPatch = 17;
        const float kSplatDistance = 150;

        /// <summary>
        /// An 800 x 100 x 800 terrain of 2^levels patches a side, with noise of the given height
        /// and five splat layers, so two passes.
        /// </summary>
        static TerrainData MakeData(int levels, float roughness)
        {
            TerrainData data = new TerrainData();
            // With levels 3 this is 129 samples: 8 x 8 finest patches and mipLevels 3, since 16 <<
            // 3 is not below 128.
            data.heightmapResolution = (16 << levels) + 1;
            // The heightmapScale.x is 800 / 128 = 6.25, so a finest patch spans 16 * 6.25 = 100
            // units. This is why the tests divide draw positions by 100.
            data.size = new Vector3(800, 100, 800);
            data.splatTextures = new Texture2D[5];
            data.alphamapTextures = new Texture2D[] { new Texture2D(64, 64), new Texture2D(64, 64) };
            for (int i = 0; i < data.splatTextures.Length; i++)
                data.splatTextures[i] = new Texture2D(64, 64);
            // Seeded by levels, so two calls with the same levels draw the same sequence and
            // differ only by roughness.
            Random random = new Random(levels);
            float[,] heights = new float[data.heightmapResolution, data.heightmapResolution];
            for (int y = 0; y < data.heightmapResolution; y++)
                for (int x = 0; x < data.heightmapResolution; x++)
                    heights[y, x] = 0.5f + roughness * (float)random.NextDouble();
            data.SetHeights(0, 0, heights);
            // SetHeights leaves every patch error at +Infinity. Without this call the errors would
            // stay infinite, which the edit test shows forces finest drawing.
            data.UpdatePrecomputedError();
            return data;
        }

        static Camera MakeCamera(float x, float z)
        {
            Camera camera = new Camera();
            // Terrain heights lie between 50 and about 53 units, so the camera sits a few units
            // above the ground near the origin corner.
            camera.transform.position = new Vector3(x, 60, z);
            // Forward works out to about (0.61, -0.5, 0.61), tilted down 30 degrees and looking
            // diagonally across the terrain towards +x and +z.
            camera.transform.eulerAngles = new Vector3(30, 45, 0);
            return camera;
        }

        /// <summary>
        /// One frame as the engine draws it: RenderStep1 on every terrain, then RenderStep2 on
        /// every terrain, then RenderStep3. Returns the draws.
        /// </summary>
        static ArrayList Frame(Camera camera, TerrainLighting mode, int maxLodLevel, params TerrainRenderer[] terrains)
        {
            // The draw list is static and accumulates, so it is emptied first to keep only this
            // frame's draws.
            Graphics.draws.Clear();
            foreach (TerrainRenderer terrain in terrains)
                terrain.RenderStep1(camera, mode, maxLodLevel, 5, kSplatDistance, 0);
            foreach (TerrainRenderer terrain in terrains)
                terrain.RenderStep2();
            foreach (TerrainRenderer terrain in terrains)
                terrain.RenderStep3(camera, 0, 100, true);
            // A copy, so the next Frame's Clear does not empty a list a test is still holding.
            return new ArrayList(Graphics.draws);
        }

        static int Level(DrawCall draw, TerrainData data)
        {
            // Vertices 0 and 1 are neighbours in a patch's first row, spaced by the sample step
            // times heightmapScale.x. For level 2 that is 4 * 6.25 = 25, and 25 / 6.25 = 4 gives
            // log2 = 2. Rounding absorbs float error.
            float step = (draw.mesh.vertices[1].x - draw.mesh.vertices[0].x) / data.heightmapScale.x;
            return (int)Math.Round(Math.Log(step, 2));
        }

        /// <summary>
        /// The level drawn over each finest cell of a grid width x height cells; every cell must be
        /// drawn exactly once.
        /// </summary>
        static int[,] LevelGrid(ArrayList draws, TerrainData data, int width, int height)
        {
            int[,] grid = new int[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    grid[y, x] = -1;
            Hashtable seen = new Hashtable();
            // The world width of one finest patch, 100 units for MakeData terrains.
            float cell = 16 * data.heightmapScale.x;
            foreach (DrawCall draw in draws)
            {
                // A mesh drawn in several passes appears once per pass; only its first draw
                // counts, so extra passes are not taken as overlap.
                if (seen.ContainsKey(draw.mesh))
                    continue;
                seen[draw.mesh] = true;
                int level = Level(draw, data);
                // The draw position is taken as the patch's lower corner. A position of 600 gives
                // column 6, and the second terrain at 800 starts at column 8.
                int x0 = (int)Math.Round(draw.position.x / cell);
                int y0 = (int)Math.Round(draw.position.z / cell);
                // A level-l patch covers 2^l finest cells each way; for example, level 2 at column
                // 4, row 0 fills columns 4..7 and rows 0..3.
                for (int y = y0; y < y0 + (1 << level); y++)
                    for (int x = x0; x < x0 + (1 << level); x++)
                    {
                        Assert.Equal(-1, grid[y, x]);
                        grid[y, x] = level;
                    }
            }
            // A cell still at -1 was never drawn.
            foreach (int level in grid)
                Assert.NotEqual(-1, level);
            return grid;
        }

        /// <summary>
        /// The triangles must cover the patch's grid once, and the odd vertices of an edge are used
        /// exactly when that edge's bit (Up, Down, Left, Right) is set.
        /// </summary>
        static void CheckPatchTriangles(int[] triangles, int edgeMask)
        {
            float area = 0;
            bool[] used = new bool[kPatch * kPatch];
            foreach (int index in triangles)
                used[index] = true;
            for (int t = 0; t < triangles.Length; t += 3)
                area += Math.Abs(Cross(triangles[t], triangles[t + 1], triangles[t + 2]));
            // Cross gives twice a triangle's area in grid units, so covering the 16 x 16 grid sums
            // to 2 * 256 = 512, checked to three decimals.
            Assert.Equal(2 * 16 * 16, area, 3);
            for (int y = 0; y < kPatch - 1; y++)
                for (int x = 0; x < kPatch - 1; x++)
                {
                    int covering = 0;
                    for (int t = 0; t < triangles.Length; t += 3)
                        if (Contains(triangles, t, x + 0.3f, y + 0.6f))
                            covering++;
                    Assert.Equal(1, covering);
                }
            // Odd positions along an edge are the midpoints a coarser neighbour lacks. Row 16 is
            // the Up bit (1), row 0 is Down (2), column 0 is Left (4) and column 16 is Right (8).
            // For i = 1 the checked indices are 273, 1, 17 and 33.
            for (int i = 1; i < kPatch; i += 2)
            {
                Assert.Equal((edgeMask & 1) != 0, used[16 * kPatch + i]);
                Assert.Equal((edgeMask & 2) != 0, used[i]);
                Assert.Equal((edgeMask & 4) != 0, used[i * kPatch]);
                Assert.Equal((edgeMask & 8) != 0, used[i * kPatch + 16]);
            }
        }

        static float Cross(int a, int b, int c)
        {
            // This is the z component of (b - a) x (c - a) in column and row coordinates. For
            // indices 0, 1 and 17 it gives 1 * 1 - 0 * 0 = 1.
            return (b % kPatch - a % kPatch) * (c / kPatch - a / kPatch) - (b / kPatch - a / kPatch) * (c % kPatch - a % kPatch);
        }

        static bool Contains(int[] triangles, int t, float x, float y)
        {
            float[] side = new float[3];
            for (int k = 0; k < 3; k++)
            {
                int a = triangles[t + k], b = triangles[t + (k + 1) % 3];
                // Each side value is the cross product of an edge with the point. Equal nonzero
                // signs on all three mean the point is inside, for either winding; a zero means
                // the point is on an edge and is not counted.
                side[k] = (b % kPatch - a % kPatch) * (y - a / kPatch) - (b / kPatch - a / kPatch) * (x - a % kPatch);
            }
            return (side[0] > 0 && side[1] > 0 && side[2] > 0) || (side[0] < 0 && side[1] < 0 && side[2] < 0);
        }

        [Fact]
        public void Step1CoversTheTerrainOnceFinerNearTheCameraAndNotBelowMaxLodLevel()
        {
            TerrainData data = MakeData(3, 0.03f);
            TerrainRenderer terrain = new TerrainRenderer(data, Vector3.zero);

            // The grid is indexed [row by z, column by x]; the camera stands over cell [0, 0], and
            // the far corner is [7, 7].
            int[,] grid = LevelGrid(Frame(MakeCamera(10, 10), TerrainLighting.Lightmap, 0, terrain), data, 8, 8);
            Assert.Equal(0, grid[0, 0]);
            Assert.True(grid[7, 7] > 1);

            // A maxLodLevel of 2 must keep every patch at level 2 or coarser, including the one
            // under the camera.
            grid = LevelGrid(Frame(MakeCamera(10, 10), TerrainLighting.Lightmap, 2, terrain), data, 8, 8);
            foreach (int level in grid)
                Assert.True(level >= 2);
        }

        [Fact]
        public void Step2KeepsDrawnNeighboursWithinOneLevelAcrossTheSeam()
        {
            TerrainData rough = MakeData(3, 0.03f);
            // It uses the same seed with roughness 0, so this terrain is flat at 0.5 and every
            // patch error is 0.
            TerrainData flat = MakeData(3, 0);
            TerrainRenderer left = new TerrainRenderer(rough, Vector3.zero);
            // Placed at x 800, so its patches fill columns 8..15 of the 16 x 8 grid.
            TerrainRenderer right = new TerrainRenderer(flat, new Vector3(800, 0, 0));
            // Each terrain names the other; the right terrain goes in the third slot and the left
            // one in the first, and the other slots stay null.
            left.SetNeighbors(null, null, right, null);
            right.SetNeighbors(left, null, null, null);

            // The camera at x 790, z 400 stands in column 7, row 4, just left of the seam between
            // the two terrains.
            int[,] grid = LevelGrid(Frame(MakeCamera(790, 400), TerrainLighting.Lightmap, 0, left, right), rough, 16, 8);
            Assert.Equal(0, grid[4, 7]);
            // Every horizontal and vertical pair of cells may differ by at most one level,
            // including the pair at columns 7 and 8 across the seam.
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 16; x++)
                {
                    if (x < 15)
                        Assert.InRange(grid[y, x] - grid[y, x + 1], -1, 1);
                    if (y < 7)
                        Assert.InRange(grid[y, x] - grid[y + 1, x], -1, 1);
                }
        }

        [Fact]
        public void Step3StitchesCoarserEdgesAndDrawsSplatPassesNearAndTheBaseMaterialFar()
        {
            TerrainData data = MakeData(3, 0.03f);
            TerrainRenderer terrain = new TerrainRenderer(data, Vector3.zero);
            ArrayList draws = Frame(MakeCamera(10, 10), TerrainLighting.Lightmap, 0, terrain);
            int[,] grid = LevelGrid(draws, data, 8, 8);

            Hashtable passes = new Hashtable();
            foreach (DrawCall draw in draws)
                passes[draw.mesh] = (passes.ContainsKey(draw.mesh) ? passes[draw.mesh] + " " : "") + draw.material.shader.name;
            int stitched = 0;
            foreach (DrawCall draw in draws)
            {
                int level = Level(draw, data);
                int n = 1 << level;
                // Here 100 is the finest patch width, so x0 and y0 are the patch's lower-left
                // cell.
                int x0 = (int)Math.Round(draw.position.x / 100), y0 = (int)Math.Round(draw.position.z / 100);
                int mask = 0;
                // A bit is set when the cell just beyond that side is outside the terrain or no
                // coarser. For example, a level-0 patch with a level-1 patch to its right gets
                // mask 7, and its right edge must skip its odd vertices.
                mask |= y0 + n > 7 || grid[y0 + n, x0] <= level ? 1 : 0;
                mask |= y0 == 0 || grid[y0 - 1, x0] <= level ? 2 : 0;
                mask |= x0 == 0 || grid[y0, x0 - 1] <= level ? 4 : 0;
                mask |= x0 + n > 7 || grid[y0, x0 + n] <= level ? 8 : 0;
                CheckPatchTriangles(draw.mesh.triangles, mask);
                // This counts patches with at least one edge stitched to a coarser neighbour.
                stitched += mask == 15 ? 0 : 1;
            }
            Assert.True(stitched > 0);
            DrawCall near = (DrawCall)draws[0];
            // This finds the patch at the origin, which lies under the camera.
            foreach (DrawCall draw in draws)
                if (draw.position.x == 0 && draw.position.z == 0)
                    near = draw;
            // A near patch gets a first pass and then an add pass, as five splat layers need two
            // passes.
            Assert.Equal("Hidden/TerrainEngine/Splatmap/Lightmap-FirstPass Hidden/TerrainEngine/Splatmap/Lightmap-AddPass", passes[near.mesh]);
            // The last draw is taken as a far patch, which must get only the base-map shader.
            DrawCall far = (DrawCall)draws[draws.Count - 1];
            Assert.Equal("Hidden/TerrainEngine/Splatmap/Lightmap-BaseMap", passes[far.mesh]);
        }

        [Fact]
        public void Step3DestroysMeshesNoLongerDrawnAndRebuildsThemWhenTheLightingChanges()
        {
            TerrainData data = MakeData(3, 0.03f);
            TerrainRenderer terrain = new TerrainRenderer(data, Vector3.zero);
            ArrayList first = Frame(MakeCamera(10, 10), TerrainLighting.Lightmap, 0, terrain);
            // The camera moves to the opposite corner, so many first-frame patches drop out of
            // view or change level.
            ArrayList second = Frame(MakeCamera(790, 790), TerrainLighting.Lightmap, 0, terrain);
            Hashtable drawn = new Hashtable();
            foreach (DrawCall draw in second)
            {
                drawn[draw.mesh] = true;
                // Lightmap mode builds meshes without normals.
                Assert.Null(draw.mesh.normals);
            }
            int destroyed = 0;
            foreach (DrawCall draw in first)
            {
                // A first-frame mesh must be alive exactly when the second frame still draws it;
                // every other mesh must have been destroyed.
                Assert.Equal(drawn.ContainsKey(draw.mesh), (bool)draw.mesh);
                destroyed += draw.mesh ? 0 : 1;
            }
            Assert.True(destroyed > 0);

            // The same view with Vertex lighting: the same number of draws, but every old mesh is
            // destroyed and replaced by one that carries 17 * 17 normals.
            ArrayList vertexLit = Frame(MakeCamera(790, 790), TerrainLighting.Vertex, 0, terrain);
            Assert.Equal(second.Count, vertexLit.Count);
            foreach (DrawCall draw in second)
                Assert.False(draw.mesh);
            foreach (DrawCall draw in vertexLit)
                Assert.Equal(kPatch * kPatch, draw.mesh.normals.Length);
        }

        [Fact]
        public void EditedPatchesAreDrawnFinestWithTheirNewHeightsUntilTheErrorsAreComputedAgain()
        {
            TerrainData data = MakeData(3, 0.03f);
            TerrainRenderer terrain = new TerrainRenderer(data, Vector3.zero);
            Camera camera = MakeCamera(10, 10);
            // Before the edit, the far corner is drawn coarser than level 0.
            Assert.True(LevelGrid(Frame(camera, TerrainLighting.Lightmap, 0, terrain), data, 8, 8)[7, 7] > 0);

            Mesh edited = null;
            for (int edit = 1; edit <= 2; edit++)
            {
                // Samples 104..112 fall in patches 6 (96..112) and 7 (112..128) on each axis,
                // sample 112 being shared. So the edit marks four finest patches, and every
                // coarser patch over them, as dirty.
                float[,] raised = new float[9, 9];
                for (int y = 0; y < 9; y++)
                    for (int x = 0; x < 9; x++)
                        raised[y, x] = 0.3f * edit;
                data.SetHeights(104, 104, raised);
                terrain.ReloadPrecomputedError();
                terrain.ReloadBounds();
                ArrayList draws = Frame(camera, TerrainLighting.Lightmap, 0, terrain);
                int[,] grid = LevelGrid(draws, data, 8, 8);
                // Levels are never negative, so a sum of 0 means all four edited cells are drawn
                // at level 0.
                Assert.Equal(0, grid[6, 6] + grid[6, 7] + grid[7, 6] + grid[7, 7]);
                foreach (DrawCall draw in draws)
                    if (draw.position.x == 600 && draw.position.z == 600)
                    {
                        // Vertex 10 * 17 + 10 sits at sample 106 on both axes, inside the raised
                        // block: 0.3 * edit * 100 = 30 * edit units.
                        Assert.Equal(30f * edit, draw.mesh.vertices[10 * kPatch + 10].y, 3);
                        // The second edit refreshes the mesh that the first one built.
                        Assert.True(edit == 1 || draw.mesh == edited);
                        edited = draw.mesh;
                    }
            }

            // Real errors replace the infinite ones. The reloaded renderer must then pick the same
            // levels as a new renderer over the same data, and the far corner is no longer forced
            // to level 0.
            data.UpdatePrecomputedError();
            terrain.ReloadPrecomputedError();
            terrain.ReloadBounds();
            int[,] reloaded = LevelGrid(Frame(camera, TerrainLighting.Lightmap, 0, terrain), data, 8, 8);
            int[,] fresh = LevelGrid(Frame(camera, TerrainLighting.Lightmap, 0, new TerrainRenderer(data, Vector3.zero)), data, 8, 8);
            Assert.Equal(fresh, reloaded);
            Assert.True(reloaded[7, 7] > 0);
        }

        [Fact]
        public void CleanupDestroysMeshesAndMaterialsAndReloadAllDrawsTheNewHeightmap()
        {
            TerrainData data = MakeData(3, 0.03f);
            TerrainRenderer terrain = new TerrainRenderer(data, Vector3.zero);
            ArrayList draws = Frame(MakeCamera(10, 10), TerrainLighting.Lightmap, 0, terrain);
            // Every mesh and material that the frame drew must test false afterwards.
            terrain.Cleanup();
            foreach (DrawCall draw in draws)
            {
                Assert.False(draw.mesh);
                Assert.False(draw.material);
            }

            // A resolution of 65 gives 4 x 4 finest patches of 200 units each, as the size stays
            // 800; a height of 0.25 times 100 makes every vertex 25 high.
            data.heightmapResolution = 65;
            float[,] heights = new float[65, 65];
            for (int y = 0; y < 65; y++)
                for (int x = 0; x < 65; x++)
                    heights[y, x] = 0.25f;
            data.SetHeights(0, 0, heights);
            data.UpdatePrecomputedError();
            terrain.ReloadAll();
            draws = Frame(MakeCamera(10, 10), TerrainLighting.Lightmap, 0, terrain);
            // This is called only for its coverage asserts over the new 4 x 4 grid.
            LevelGrid(draws, data, 4, 4);
            foreach (DrawCall draw in draws)
                foreach (Vector3 vertex in draw.mesh.vertices)
                    Assert.Equal(25f, vertex.y, 3);
        }

        [Fact]
        public void EachEdgeMaskGivesOneStripThatCoversThePatchAndSkipsTheOddVerticesOfClearEdges()
        {
            TerrainIndexGenerator generator = new TerrainIndexGenerator(kPatch);
            Mesh mesh = new Mesh();
            // The 16 masks are every combination of the Up, Down, Left and Right bits.
            for (int mask = 0; mask < 16; mask++)
            {
                // Repeated calls for a mask must return the same array instance.
                Assert.Same(generator.GetIndexStrip(mask), generator.GetIndexStrip(mask));
                TerrainData.UpdatePatchIndicesFast(mesh, generator.GetIndexStrip(mask));
                CheckPatchTriangles(mesh.triangles, mask);
            }
        }
    }
}
