// Stand-in for the engine: property blocks, recorded draw calls and global settings.
using System;
using System.Collections;

namespace UnityEngine
{
    public class MaterialPropertyBlock
    {
        public Hashtable values = new Hashtable();

        public void Clear()
        {
            values.Clear();
        }

        public void AddFloat(string name, float value)
        {
            values[name] = value;
        }

        public void AddVector(string name, Vector4 value)
        {
            values[name] = value;
        }

        public void AddColor(string name, Color value)
        {
            values[name] = value;
        }

        public void AddMatrix(string name, Matrix4x4 value)
        {
            values[name] = value;
        }
    }

    public class DrawCall
    {
        public Mesh mesh;
        public Matrix4x4 matrix;
        public Vector3 position;
        public Material material;
        public int layer;
        public Camera camera;
        public int submeshIndex;
        public MaterialPropertyBlock properties;
        public bool castShadows;
        public bool receiveShadows;
    }

    public static class Graphics
    {
        public static ArrayList draws = new ArrayList();
        public static Light[] vertexLights;

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties)
        {
            DrawMesh(mesh, position, rotation, material, layer, camera, submeshIndex, properties, true, true);
        }

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows)
        {
            DrawMesh(mesh, Matrix4x4.TRS(position, rotation, Vector3.one), material, layer, camera, submeshIndex, properties, castShadows, receiveShadows);
        }

        /// <summary>
        /// Unity queues the mesh to be rendered; this stub renders nothing and only appends a
        /// DrawCall to draws, with a copy of the property block's values.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows)
        {
            DrawCall call = new DrawCall();
            call.mesh = mesh;
            call.matrix = matrix;
            call.position = matrix.MultiplyPoint(Vector3.zero);
            call.material = material;
            call.layer = layer;
            call.camera = camera;
            call.submeshIndex = submeshIndex;
            if (properties != null)
            {
                call.properties = new MaterialPropertyBlock();
                call.properties.values = (Hashtable)properties.values.Clone();
            }
            call.castShadows = castShadows;
            call.receiveShadows = receiveShadows;
            draws.Add(call);
        }

        public static void SetupVertexLights(Light[] lights)
        {
            vertexLights = lights;
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Settable fields fixed to true here, where Unity reports the device's support.
        /// </summary>
        public static bool supportsRenderTextures = true;
        public static bool supportsVertexPrograms = true;
    }

    public static class QualitySettings
    {
        public static bool softVegetation;
    }

    public static class Time
    {
        /// <summary>
        /// A settable field here, advanced by the caller; Unity's Time.time is read-only and set by
        /// the engine.
        /// </summary>
        public static float time;
    }

    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
