// Stand-in for the engine: vectors, quaternion, matrix, colour and rectangle types.
using SN = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public static readonly Vector2 zero = new Vector2(0f, 0f);

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public static readonly Vector3 zero = new Vector3(0f, 0f, 0f);
        public static readonly Vector3 one = new Vector3(1f, 1f, 1f);
        public static readonly Vector3 up = new Vector3(0f, 1f, 0f);

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float this[int index]
        {
            get
            {
                // Any index other than 0 or 1 reads z, and the setter below writes z, whereas
                // Unity throws IndexOutOfRangeException for an index outside 0..2.
                return index == 0 ? x : (index == 1 ? y : z);
            }
            set
            {
                if (index == 0)
                {
                    x = value;
                }
                else if (index == 1)
                {
                    y = value;
                }
                else
                {
                    z = value;
                }
            }
        }

        public float sqrMagnitude
        {
            get { return x * x + y * y + z * z; }
        }

        // Vectors shorter than 1e-5 count as zero and give the zero vector.
        public Vector3 normalized
        {
            get
            {
                float length = Mathf.Sqrt(sqrMagnitude);
                return length > 1e-5f ? this / length : zero;
            }
        }

        public static Vector3 Scale(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp(t, 0f, 1f);
            return a + (b - a) * t;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator -(Vector3 a)
        {
            return new Vector3(-a.x, -a.y, -a.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public static Vector3 operator *(float d, Vector3 a)
        {
            return a * d;
        }

        public static Vector3 operator /(Vector3 a, float d)
        {
            return new Vector3(a.x / d, a.y / d, a.z / d);
        }

        public static implicit operator Vector4(Vector3 v)
        {
            return new Vector4(v.x, v.y, v.z, 0f);
        }
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public struct Quaternion
    {
        /// <summary>
        /// The components are private here, while Unity's Quaternion exposes public x, y, z and w
        /// fields.
        /// </summary>
        private SN.Quaternion q;

        public static readonly Quaternion identity = new Quaternion(SN.Quaternion.Identity);

        private Quaternion(SN.Quaternion q)
        {
            this.q = q;
        }

        // Degrees; z is applied first, then x, then y.
        public static Quaternion Euler(float x, float y, float z)
        {
            float r = System.MathF.PI / 180f;
            return new Quaternion(SN.Quaternion.CreateFromYawPitchRoll(y * r, x * r, z * r));
        }

        public static Quaternion Inverse(Quaternion rotation)
        {
            return new Quaternion(SN.Quaternion.Inverse(rotation.q));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(a.q * b.q);
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 v)
        {
            SN.Vector3 r = SN.Vector3.Transform(new SN.Vector3(v.x, v.y, v.z), rotation.q);
            return new Vector3(r.X, r.Y, r.Z);
        }
    }

    public struct Matrix4x4
    {
        // Row-vector form: a point p maps to p * m.
        private SN.Matrix4x4 m;

        private Matrix4x4(SN.Matrix4x4 m)
        {
            this.m = m;
        }

        // The rows are the rotated, scaled axes and then the translation.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 a = q * new Vector3(s.x, 0f, 0f);
            Vector3 b = q * new Vector3(0f, s.y, 0f);
            Vector3 c = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4(new SN.Matrix4x4(a.x, a.y, a.z, 0f, b.x, b.y, b.z, 0f, c.x, c.y, c.z, 0f, pos.x, pos.y, pos.z, 1f));
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            return new Matrix4x4(b.m * a.m);
        }

        public Vector3 MultiplyPoint(Vector3 p)
        {
            SN.Vector4 r = SN.Vector4.Transform(new SN.Vector4(p.x, p.y, p.z, 1f), m);
            return new Vector3(r.X / r.W, r.Y / r.W, r.Z / r.W);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public static readonly Color white = new Color(1f, 1f, 1f, 1f);

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color operator *(Color x, Color y)
        {
            return new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }
}
