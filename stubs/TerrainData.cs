// Stand-in for the engine: tree instances and the terrain heightmap with its patch levels.
using System;

namespace UnityEngine
{
    public enum TerrainLighting
    {
        Vertex = 0,
        Lightmap = 1
    }

    /// <summary>
    /// A class here, so assignment shares one instance, while Unity's TreeInstance is a struct that
    /// is copied on assignment.
    /// </summary>
    public class TreeInstance : IComparable
    {
        public Vector3 position;
        public float widthScale;
        public float heightScale;
        public Color color;
        public Color lightmapColor;
        public int prototypeIndex;
        public float temporaryDistance;

        public TreeInstance Clone()
        {
            return (TreeInstance)MemberwiseClone();
        }

        // Farthest first.
        public int CompareTo(object other)
        {
            return ((TreeInstance)other).temporaryDistance.CompareTo(temporaryDistance);
        }
    }

    // Heights are float[res, res] indexed [y, x] with res = 2^k * 16 + 1. Level l has
    // 2^(k-l) x 2^(k-l) patches of 17 x 17 vertices, one every 2^l samples.
    public class TerrainData : Object
    {
        public Texture2D[] splatTextures = new Texture2D[0];
        public Texture2D[] alphamapTextures = new Texture2D[0];

        private Vector3 m_Size;
        private int m_Resolution;
        private int m_Levels;
        private float[,] m_Heights;
        // Per patch, finest level first, row by row; in heightmap units, +Infinity while dirty.
        private float[] m_Errors;

        public TerrainData()
        {
            heightmapResolution = 17;
        }

        public Vector3 size
        {
            get { return m_Size; }
            set { m_Size = value; }
        }

        public int heightmapResolution
        {
            get { return m_Resolution; }
            // Any value is taken as given, where Unity clamps the resolution and rounds it to a
            // power of two plus one.
            set
            {
                m_Resolution = value;
                m_Levels = 0;
                while ((16 << m_Levels) < value - 1)
                {
                    m_Levels++;
                }
                m_Heights = new float[value, value];
                m_Errors = new float[GetTotalPatchCount()];
                for (int i = 0; i < m_Errors.Length; i++)
                {
                    m_Errors[i] = float.PositiveInfinity;
                }
            }
        }

        public int heightmapPatchSize
        {
            get { return 17; }
        }

        public Vector3 heightmapScale
        {
            get { return new Vector3(m_Size.x / (m_Resolution - 1), m_Size.y, m_Size.z / (m_Resolution - 1)); }
        }

        public int mipLevels
        {
            get { return m_Levels; }
        }

        public int GetTotalPatchCount()
        {
            return PatchIndex(0, 0, m_Levels) + 1;
        }

        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            int h = heights.GetLength(0);
            int w = heights.GetLength(1);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    m_Heights[yBase + y, xBase + x] = heights[y, x];
                }
            }
            if (w == 0 || h == 0)
            {
                return;
            }
            for (int level = 0; level <= m_Levels; level++)
            {
                int span = 16 << level;
                int count = 1 << (m_Levels - level);
                for (int py = 0; py < count; py++)
                {
                    for (int px = 0; px < count; px++)
                    {
                        if (px * span <= xBase + w - 1 && (px + 1) * span >= xBase && py * span <= yBase + h - 1 && (py + 1) * span >= yBase)
                        {
                            m_Errors[PatchIndex(px, py, level)] = float.PositiveInfinity;
                        }
                    }
                }
            }
        }

        // Error of each patch against the bilinear surface through its level's vertices.
        public void UpdatePrecomputedError()
        {
            for (int level = 0; level <= m_Levels; level++)
            {
                int step = 1 << level;
                int span = 16 * step;
                int count = 1 << (m_Levels - level);
                for (int py = 0; py < count; py++)
                {
                    for (int px = 0; px < count; px++)
                    {
                        float error = 0f;
                        for (int sy = 0; level > 0 && sy <= span; sy++)
                        {
                            int j = Math.Min(sy / step, 15);
                            float ty = (float)(sy - j * step) / step;
                            int y0 = py * span + j * step;
                            for (int sx = 0; sx <= span; sx++)
                            {
                                int i = Math.Min(sx / step, 15);
                                float tx = (float)(sx - i * step) / step;
                                int x0 = px * span + i * step;
                                float h0 = m_Heights[y0, x0] + (m_Heights[y0, x0 + step] - m_Heights[y0, x0]) * tx;
                                float h1 = m_Heights[y0 + step, x0] + (m_Heights[y0 + step, x0 + step] - m_Heights[y0 + step, x0]) * tx;
                                float d = MathF.Abs(m_Heights[py * span + sy, px * span + sx] - (h0 + (h1 - h0) * ty));
                                error = MathF.Max(error, d);
                            }
                        }
                        m_Errors[PatchIndex(px, py, level)] = error;
                    }
                }
            }
        }

        // Local bounds: the patch's x-z square, y from its lowest to its highest sample.
        public Bounds GetBounds(int x, int y, int level)
        {
            int span = 16 << level;
            float lo = float.PositiveInfinity;
            float hi = float.NegativeInfinity;
            for (int sy = y * span; sy <= (y + 1) * span; sy++)
            {
                for (int sx = x * span; sx <= (x + 1) * span; sx++)
                {
                    lo = MathF.Min(lo, m_Heights[sy, sx]);
                    hi = MathF.Max(hi, m_Heights[sy, sx]);
                }
            }
            Vector3 scale = heightmapScale;
            Vector3 min = new Vector3(x * span * scale.x, lo * m_Size.y, y * span * scale.z);
            Vector3 max = new Vector3((x + 1) * span * scale.x, hi * m_Size.y, (y + 1) * span * scale.z);
            return new Bounds((min + max) * 0.5f, max - min);
        }

        public float GetMaximumHeightError(int x, int y, int level)
        {
            float error = m_Errors[PatchIndex(x, y, level)];
            return float.IsPositiveInfinity(error) ? error : error * m_Size.y;
        }

        public void UpdatePatchMesh(Mesh mesh, int x, int y, int level, bool withNormals, int[] strip)
        {
            int step = 1 << level;
            int last = m_Resolution - 1;
            Vector3 scale = heightmapScale;
            Vector3[] vertices = new Vector3[17 * 17];
            Vector3[] normals = withNormals ? new Vector3[17 * 17] : null;
            Vector2[] uv = new Vector2[17 * 17];
            for (int j = 0; j < 17; j++)
            {
                for (int i = 0; i < 17; i++)
                {
                    int sx = (x * 16 + i) * step;
                    int sy = (y * 16 + j) * step;
                    int n = j * 17 + i;
                    vertices[n] = new Vector3(i * step * scale.x, m_Heights[sy, sx] * m_Size.y, j * step * scale.z);
                    uv[n] = new Vector2((float)sx / last, (float)sy / last);
                    if (withNormals)
                    {
                        int x0 = Math.Max(sx - 1, 0);
                        int x1 = Math.Min(sx + 1, last);
                        int y0 = Math.Max(sy - 1, 0);
                        int y1 = Math.Min(sy + 1, last);
                        float dx = (m_Heights[sy, x1] - m_Heights[sy, x0]) * m_Size.y / ((x1 - x0) * scale.x);
                        float dz = (m_Heights[y1, sx] - m_Heights[y0, sx]) * m_Size.y / ((y1 - y0) * scale.z);
                        normals[n] = new Vector3(-dx, 1f, -dz).normalized;
                    }
                }
            }
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uv;
            if (strip != null)
            {
                mesh.triangles = StripToTriangles(strip);
            }
        }

        public static void UpdatePatchIndicesFast(Mesh mesh, int[] strip)
        {
            mesh.triangles = StripToTriangles(strip);
        }

        // Odd triangles are flipped to keep the winding; triangles with a repeated index are dropped.
        private static int[] StripToTriangles(int[] strip)
        {
            int[] list = new int[Math.Max(strip.Length - 2, 0) * 3];
            int count = 0;
            for (int k = 0; k + 2 < strip.Length; k++)
            {
                int a = strip[k + (k & 1)];
                int b = strip[k + 1 - (k & 1)];
                int c = strip[k + 2];
                if (a != b && b != c && a != c)
                {
                    list[count++] = a;
                    list[count++] = b;
                    list[count++] = c;
                }
            }
            Array.Resize(ref list, count);
            return list;
        }

        private int PatchIndex(int x, int y, int level)
        {
            int index = 0;
            for (int l = 0; l < level; l++)
            {
                int count = 1 << (m_Levels - l);
                index += count * count;
            }
            return index + (y << (m_Levels - level)) + x;
        }
    }
}
