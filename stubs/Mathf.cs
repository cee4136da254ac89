// Stand-in for the engine: float helpers and 2-D gradient noise.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float Infinity = float.PositiveInfinity;

        // Permutation of 0..255 from a fixed-seed shuffle, stored twice so lookups need no wrap.
        private static readonly int[] perm = MakePermutation();

        public static float Tan(float f)
        {
            return MathF.Tan(f);
        }

        public static float Abs(float f)
        {
            return MathF.Abs(f);
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        public static float Sqrt(float f)
        {
            return MathF.Sqrt(f);
        }

        public static bool Approximately(float a, float b)
        {
            // Near zero the tolerance bottoms out at 1e-5, whereas Unity uses eight times
            // Mathf.Epsilon. So 0 and 5e-6 count as equal here, while Unity tells them apart.
            float epsilon = MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), 1e-5f);
            return MathF.Abs(b - a) < epsilon;
        }

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp(t, 0f, 1f);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }

        // Gradient noise on the integer lattice; 0.5 at lattice points, within 0..1.
        public static float PerlinNoise(float x, float y)
        {
            float fx = MathF.Floor(x);
            float fy = MathF.Floor(y);
            int xi = (int)fx & 255;
            int yi = (int)fy & 255;
            fx = x - fx;
            fy = y - fy;
            float u = Fade(fx);
            float v = Fade(fy);
            float n00 = Grad(perm[perm[xi] + yi], fx, fy);
            float n10 = Grad(perm[perm[xi + 1] + yi], fx - 1f, fy);
            float n01 = Grad(perm[perm[xi] + yi + 1], fx, fy - 1f);
            float n11 = Grad(perm[perm[xi + 1] + yi + 1], fx - 1f, fy - 1f);
            float n0 = n00 + (n10 - n00) * u;
            float n1 = n01 + (n11 - n01) * u;
            return 0.5f + 0.5f * (n0 + (n1 - n0) * v);
        }

        private static float Fade(float t)
        {
            return t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        // One of the four diagonal gradients (+-1, +-1) dotted with the offset.
        private static float Grad(int hash, float x, float y)
        {
            return ((hash & 1) == 0 ? x : -x) + ((hash & 2) == 0 ? y : -y);
        }

        private static int[] MakePermutation()
        {
            int[] p = new int[512];
            for (int i = 0; i < 256; i++)
            {
                p[i] = i;
            }
            uint seed = 20240611u;
            for (int i = 255; i > 0; i--)
            {
                seed = seed * 1664525u + 1013904223u;
                int j = (int)((seed >> 8) % (uint)(i + 1));
                int t = p[i];
                p[i] = p[j];
                p[j] = t;
            }
            Array.Copy(p, 0, p, 256, 256);
            return p;
        }
    }
}
