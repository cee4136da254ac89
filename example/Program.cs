// The example does the engine's part: it makes the terrains, the trees, a camera and a light,
// calls the renderers as the engine does each frame and prints what each frame drew.
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngineInternal;

namespace Example
{
    class Program
    {
        static TerrainData s_TerrainData;
        static TerrainRenderer[] s_Terrains;
        static TreeDatabase s_Database;
        static TreeRenderer s_Trees;
        static Camera s_Camera = new Camera();
        static Light[] s_Lights = new Light[] { new Light() };
        /// <summary>
        /// Lighting mode passed to every terrain's RenderStep1; tree Render is told to use lightmap
        /// colours only while this is Lightmap.
        /// </summary>
        static TerrainLighting s_Mode = TerrainLighting.Lightmap;

        /// <summary>
        /// Returns 1 unless given exactly two paths; otherwise it builds the scene, renders a fixed
        /// series of frames, each after one change to the camera, heights or trees, and returns 0.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Example <heightmap.raw> <trees.txt>");
                return 1;
            }

            byte[] raw = File.ReadAllBytes(args[0]);
            // The file is read as a square of 16-bit samples: a 513 x 513 map is 526338 bytes, or
            // 263169 samples, so side is 513, and bytes beyond side * side samples are ignored.
            int side = (int)Math.Sqrt(raw.Length / 2);
            float[,] heights = new float[side, side];
            for (int i = 0; i < side * side; i++)
                heights[i / side, i % side] = BitConverter.ToUInt16(raw, i * 2) / 65535f;

            s_TerrainData = new TerrainData();
            s_TerrainData.heightmapResolution = side;
            s_TerrainData.size = new Vector3(1000, 100, 1000);
            // Six layers at four a pass make (6 + 3) / 4 = 2 passes in SplatMaterials, and pass i
            // reads alphamapTextures[i], so two control maps are set below.
            s_TerrainData.splatTextures = new Texture2D[6];
            for (int i = 0; i < s_TerrainData.splatTextures.Length; i++)
                s_TerrainData.splatTextures[i] = new Texture2D(256, 256);
            s_TerrainData.alphamapTextures = new Texture2D[] { new Texture2D(128, 128), new Texture2D(128, 128) };
            s_TerrainData.SetHeights(0, 0, heights);
            s_TerrainData.UpdatePrecomputedError();

            // Both renderers draw the same data; the second is moved by the terrain's 1000 x-size
            // so they meet edge to edge, and any height change shows on both.
            s_Terrains = new TerrainRenderer[] { new TerrainRenderer(s_TerrainData, Vector3.zero), new TerrainRenderer(s_TerrainData, new Vector3(1000, 0, 0)) };
            s_Terrains[0].SetNeighbors(null, null, s_Terrains[1], null);
            s_Terrains[1].SetNeighbors(s_Terrains[0], null, null, null);

            s_Database = new TreeDatabase();
            s_Database.terrainData = s_TerrainData;
            s_Database.prototypes = new TreeDatabase.Prototype[] { MakePrototype("Oak", 1), MakePrototype("Pine", 2) };
            ArrayList trees = new ArrayList();
            foreach (string line in File.ReadAllLines(args[1]))
            {
                string[] fields = line.Split(',');
                // Each line is x, z and a prototype index; lines without exactly three comma
                // fields are skipped, while a field that fails to parse throws.
                if (fields.Length == 3)
                    trees.Add(MakeTree(float.Parse(fields[0]), float.Parse(fields[1]), int.Parse(fields[2]), heights));
            }
            s_Database.m_Instances = trees.ToArray(typeof(TreeInstance)) as TreeInstance[];
            s_Trees = new TreeRenderer(s_Database, Vector3.zero);

            s_Lights[0].transform.eulerAngles = new Vector3(50, 30, 0);
            // The pitch of 20 is used again in every later frame and the light never turns, so
            // after the first update ImposterRenderTexture finds nothing changed and renders no
            // cells.
            s_Camera.transform.eulerAngles = new Vector3(20, 45, 0);
            Vector3[] path = new Vector3[] { new Vector3(50, 80, 50), new Vector3(500, 80, 500), new Vector3(950, 80, 500) };
            foreach (Vector3 position in path)
            {
                s_Camera.transform.position = position;
                Frame("camera at " + position.x + ", " + position.z);
            }
            // x = 1300 is over the second terrain, which spans 1000 to 2000, and a yaw of 270
            // turns the camera back toward the first.
            s_Camera.transform.position = new Vector3(1300, 150, 500);
            s_Camera.transform.eulerAngles = new Vector3(20, 270, 0);
            Frame("camera at 1300, 500 looking back");
            s_Camera.transform.position = path[1];
            s_Camera.transform.eulerAngles = new Vector3(20, 45, 0);

            // An 8 x 8 block from the heightmap's centre, raised by 0.3 of full height and clamped
            // to 1; heights itself keeps the old values.
            float[,] raised = new float[8, 8];
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    raised[y, x] = Math.Min(1f, heights[side / 2 + y, side / 2 + x] + 0.3f);
            s_TerrainData.SetHeights(side / 2, side / 2, raised);
            // The renderers reread errors and bounds here before UpdatePrecomputedError has run
            // again, so this frame shows the new heights with errors not yet recomputed.
            Reload();
            Frame("after SetHeights, errors not computed yet");
            s_TerrainData.UpdatePrecomputedError();
            Reload();
            Frame("after the errors are computed again");

            // A prototype 1 tree at 0.52, 0.52; with side 513 its height comes from sample [266,
            // 266], just outside the raised rows and columns 256 to 263.
            TreeInstance added = MakeTree(0.52f, 0.52f, 1, heights);
            TreeInstance[] more = new TreeInstance[s_Database.m_Instances.Length + 1];
            Array.Copy(s_Database.m_Instances, more, s_Database.m_Instances.Length);
            more[more.Length - 1] = added;
            s_Database.m_Instances = more;
            s_Trees.InjectTree(added);
            Frame("after InjectTree");

            // Keeps the first half of the instances, rounded down, so 7 trees leave 3; the
            // renderer is then asked to remove trees within 100 of the camera.
            TreeInstance[] fewer = new TreeInstance[s_Database.m_Instances.Length / 2];
            Array.Copy(s_Database.m_Instances, fewer, fewer.Length);
            s_Database.m_Instances = fewer;
            s_Trees.RemoveTrees(s_Camera.transform.position, 100, -1);
            Frame("after RemoveTrees");

            // SplatMaterials keeps each mode's materials apart, so the first Vertex frame creates
            // new ones, and tree Render now gets false for its lightmap flag.
            s_Mode = TerrainLighting.Vertex;
            Frame("in Vertex lighting");

            s_Terrains[0].Cleanup();
            s_Terrains[1].Cleanup();
            s_Trees.Cleanup();
            Console.WriteLine("cleaned up");
            return 0;
        }

        /// <summary>
        /// Bounds centred at y = 6 with size 12 span heights 0 to 12, matching treeHeight; at scale
        /// 1 a billboard of this prototype is 12 tall and reaches 2.5 either side.
        /// </summary>
        static TreeDatabase.Prototype MakePrototype(string name, int materialCount)
        {
            TreeDatabase.Prototype prototype = new TreeDatabase.Prototype();
            prototype.mesh = new Mesh();
            prototype.mesh.name = name;
            prototype.materials = new Material[materialCount];
            prototype.originalMaterialColors = new Color[materialCount];
            for (int i = 0; i < materialCount; i++)
            {
                prototype.materials[i] = new Material(Shader.Find("Nature/Tree " + name + " " + i));
                prototype.originalMaterialColors[i] = Color.white;
            }
            prototype.bounds = new Bounds(new Vector3(0, 6, 0), new Vector3(5, 12, 5));
            prototype.treeHeight = 12;
            prototype.bendFactor = 0.5f;
            return prototype;
        }

        /// <summary>
        /// x and z are fractions 0..1 of the terrain and stay so in the position, with y the 0..1
        /// sample at row z * last, column x * last; with side 513, x = 0.52 gives column 266.
        /// </summary>
        static TreeInstance MakeTree(float x, float z, int prototypeIndex, float[,] heights)
        {
            int last = heights.GetLength(0) - 1;
            TreeInstance tree = new TreeInstance();
            tree.position = new Vector3(x, heights[(int)(z * last), (int)(x * last)], z);
            tree.widthScale = 1;
            tree.heightScale = 1;
            tree.color = Color.white;
            tree.lightmapColor = Color.white;
            tree.prototypeIndex = prototypeIndex;
            return tree;
        }

        static void Reload()
        {
            foreach (TerrainRenderer terrain in s_Terrains)
            {
                terrain.ReloadPrecomputedError();
                terrain.ReloadBounds();
            }
        }

        /// <summary>
        /// One frame in the engine's order, then what it drew.
        /// </summary>
        static void Frame(string title)
        {
            Time.time += 0.1f;
            // Draws recorded earlier are dropped, so every count below belongs to this frame.
            Graphics.draws.Clear();
            foreach (TerrainRenderer terrain in s_Terrains)
                terrain.RenderStep1(s_Camera, s_Mode, 0, 5, 300, 0);
            foreach (TerrainRenderer terrain in s_Terrains)
                terrain.RenderStep2();
            Console.WriteLine("frame: " + title);
            for (int i = 0; i < s_Terrains.Length; i++)
            {
                int start = Graphics.draws.Count;
                s_Terrains[i].RenderStep3(s_Camera, 0, 200, true);
                PrintTerrain(i, start);
            }

            int treeStart = Graphics.draws.Count;
            s_Trees.Render(s_Camera, s_Lights, 60, 400, 15, 40, s_Mode == TerrainLighting.Lightmap, 0);
            int shadowStart = Graphics.draws.Count;
            s_Trees.RenderShadowCasters(s_Camera, 60, 40, 0);
            int batches = 0, closeBillboards = 0, meshTrees = 0, imposters = 0;
            // Draws for another camera come from the imposter texture's own camera; a mesh named
            // tree billboard is a batch; a draw textured with the imposter texture is the close-up
            // mesh, four vertices a tree; only submesh 0 is counted, so a tree drawn with several
            // submeshes counts once.
            for (int i = treeStart; i < shadowStart; i++)
            {
                DrawCall draw = (DrawCall)Graphics.draws[i];
                if (draw.camera != s_Camera)
                    imposters++;
                else if (draw.mesh.name == "tree billboard")
                    batches++;
                else if (draw.material.mainTexture == s_Trees.GetImposterRenderTexture())
                    closeBillboards += draw.mesh.vertices.Length / 4;
                else if (draw.submeshIndex == 0)
                    meshTrees++;
            }
            Console.WriteLine("  trees: " + batches + " batches, " + closeBillboards + " close billboards, " + meshTrees + " mesh trees, " + (Graphics.draws.Count - shadowStart) + " shadow caster draws, " + imposters + " imposter draws");
        }

        /// <summary>
        /// Counts patches by level and draws by shader name from start on; consecutive draws of one
        /// mesh, such as the passes of one patch, count as one patch.
        /// </summary>
        static void PrintTerrain(int index, int start)
        {
            int[] levels = new int[s_TerrainData.mipLevels + 1];
            Hashtable materials = new Hashtable();
            Mesh last = null;
            for (int i = start; i < Graphics.draws.Count; i++)
            {
                DrawCall draw = (DrawCall)Graphics.draws[i];
                if (draw.mesh != last)
                {
                    // Vertices 0 and 1 are neighbours along x, so their gap over the heightmap's x
                    // scale is the samples a vertex spans: a gap of 4 samples gives log2 4 = level
                    // 2.
                    float step = (draw.mesh.vertices[1].x - draw.mesh.vertices[0].x) / s_TerrainData.heightmapScale.x;
                    levels[(int)Math.Round(Math.Log(step, 2))]++;
                    last = draw.mesh;
                }
                string name = draw.material.shader.name;
                materials[name] = materials.ContainsKey(name) ? (int)materials[name] + 1 : 1;
            }
            Console.Write("  terrain " + index + ": patches by level");
            foreach (int count in levels)
                Console.Write(" " + count);
            Console.WriteLine();
            ArrayList names = new ArrayList(materials.Keys);
            names.Sort();
            foreach (string name in names)
                Console.WriteLine("    " + materials[name] + " draws with " + name);
        }
    }
}
