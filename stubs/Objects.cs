// Stand-in for the engine: objects, meshes, shaders, textures, materials, transforms, cameras, lights.
using System;
using System.Collections;

namespace UnityEngine
{
    public enum HideFlags
    {
        DontSave,
        HideAndDontSave
    }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;
        private bool m_Destroyed;

        /// <summary>
        /// Only sets a flag that the bool conversion reads. Unity also overloads == so that a
        /// destroyed object equals null; this stub has no such overload, so obj == null stays false
        /// after destruction.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is not null)
            {
                obj.m_Destroyed = true;
            }
        }

        public static implicit operator bool(Object o)
        {
            return o is not null && !o.m_Destroyed;
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices;
        /// <summary>
        /// A null assignment stays null here, whereas Unity's normals getter gives an empty array
        /// for a mesh without normals.
        /// </summary>
        public Vector3[] normals;
        public Vector2[] uv;
        public Vector2[] uv2;
        public Color[] colors;
        public int[] triangles;
        public Bounds bounds;

        public Mesh()
        {
            Clear();
        }

        public void RecalculateBounds()
        {
            bounds = new Bounds();
            if (vertices == null || vertices.Length == 0)
            {
                return;
            }
            bounds = new Bounds(vertices[0], Vector3.zero);
            for (int i = 1; i < vertices.Length; i++)
            {
                bounds.Encapsulate(vertices[i]);
            }
        }

        public void Clear()
        {
            vertices = new Vector3[0];
            normals = new Vector3[0];
            uv = new Vector2[0];
            uv2 = new Vector2[0];
            colors = new Color[0];
            triangles = new int[0];
            bounds = new Bounds();
        }
    }

    public class Shader : Object
    {
        public static Hashtable globals = new Hashtable();

        /// <summary>
        /// Always returns a new shader carrying the given name, where Unity returns null for a
        /// shader name it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader shader = new Shader();
            shader.name = name;
            return shader;
        }

        public static void SetGlobalVector(string name, Vector4 value)
        {
            globals[name] = value;
        }
    }

    public class Texture : Object
    {
        public int width;
        public int height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class RenderTexture : Texture
    {
        public int depth;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        private Hashtable m_Textures = new Hashtable();
        private Hashtable m_Floats = new Hashtable();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public void SetTexture(string name, Texture t)
        {
            m_Textures[name] = t;
        }

        public Texture GetTexture(string name)
        {
            return (Texture)m_Textures[name];
        }

        public void SetFloat(string name, float v)
        {
            m_Floats[name] = v;
        }
    }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Vector3 forward
        {
            get { return rotation * new Vector3(0f, 0f, 1f); }
        }

        // Degrees in [0, 360) for the order z, then x, then y.
        public Vector3 eulerAngles
        {
            get
            {
                Vector3 f = forward;
                Vector3 r = rotation * new Vector3(1f, 0f, 0f);
                Vector3 u = rotation * new Vector3(0f, 1f, 0f);
                float x = MathF.Asin(Mathf.Clamp(-f.y, -1f, 1f));
                float y = MathF.Atan2(f.x, f.z);
                float z = MathF.Atan2(r.y, u.y);
                return new Vector3(Wrap(x), Wrap(y), Wrap(z));
            }
            set
            {
                rotation = Quaternion.Euler(value.x, value.y, value.z);
            }
        }

        public Vector3 TransformDirection(Vector3 v)
        {
            return rotation * v;
        }

        public Vector3 InverseTransformDirection(Vector3 v)
        {
            return Quaternion.Inverse(rotation) * v;
        }

        // Radians to degrees in [0, 360).
        private static float Wrap(float radians)
        {
            float d = radians * 180f / MathF.PI % 360f;
            if (d <= 0f)
            {
                d += 360f;
            }
            return d >= 360f ? 0f : d;
        }
    }

    public class Camera
    {
        public Transform transform = new Transform();
        public float fov = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public Rect pixelRect = new Rect(0f, 0f, 1024f, 768f);
        public RenderTexture targetTexture;
    }

    public class Light
    {
        public Transform transform = new Transform();
    }
}
