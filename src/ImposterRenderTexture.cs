using UnityEngine;

namespace UnityEngineInternal
{
    /// <summary>
    /// The texture the billboards are drawn from. It holds one cell a prototype, side by side,
    /// each showing the prototype as seen at the camera's pitch.
    /// </summary>
    internal class ImposterRenderTexture
    {
        const int kCellSize = 128;

        TreeDatabase m_Database;
        Camera m_Camera;

        // What the imposters were last rendered for; NaN renders them on the first update.
        float m_Pitch = float.NaN;
        Vector3[] m_LightDirections = new Vector3[0];

        public bool m_Supported;
        public RenderTexture texture;

        public ImposterRenderTexture(TreeDatabase database)
        {
            m_Database = database;
            m_Supported = SystemInfo.supportsRenderTextures && SystemInfo.supportsVertexPrograms;
            if (!m_Supported)
                return;

            texture = new RenderTexture(kCellSize * database.prototypes.Length, kCellSize, 16);
            texture.hideFlags = HideFlags.HideAndDontSave;
            m_Camera = new Camera();
            m_Camera.targetTexture = texture;
        }

        /// <summary>
        /// The prototype's cell in texture coordinates.
        /// </summary>
        public Rect GetCell(int prototypeIndex)
        {
            float width = 1.0f / m_Database.prototypes.Length;
            return new Rect(prototypeIndex * width, 0, width, 1);
        }

        /// <summary>
        /// Renders every prototype with materials into its cell, framed by its bounds. Nothing is
        /// rendered while the camera's pitch and the lights' directions stay as they were.
        /// </summary>
        public void UpdateImposters(Camera camera, Light[] lights)
        {
            float pitch = camera.transform.eulerAngles.x;
            bool lightsChanged = LightsChanged(lights);
            if (pitch == m_Pitch && !lightsChanged)
                return;

            m_Pitch = pitch;
            m_Camera.transform.rotation = Quaternion.Euler(pitch, 0, 0);
            TreeDatabase.Prototype[] prototypes = m_Database.prototypes;
            for (int i = 0; i < prototypes.Length; i++)
            {
                Material[] mats = prototypes[i].materials;
                if (mats == null)
                    continue;

                Bounds bounds = prototypes[i].bounds;
                float distance = Mathf.Sqrt(bounds.extents.sqrMagnitude) / Mathf.Tan(m_Camera.fov * 0.5f * ((float)System.Math.PI / 180f));
                m_Camera.transform.position = bounds.center - m_Camera.transform.forward * distance;
                m_Camera.pixelRect = new Rect(i * kCellSize, 0, kCellSize, kCellSize);
                for (int pass = 0; pass < mats.Length; pass++)
                    Graphics.DrawMesh(prototypes[i].mesh, Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one), mats[pass], 0, m_Camera, pass, null, false, false);
            }
        }

        /// <summary>
        /// Compares each light's direction with the one the imposters were rendered for, and
        /// keeps the new directions.
        /// </summary>
        bool LightsChanged(Light[] lights)
        {
            bool changed = lights.Length != m_LightDirections.Length;
            Vector3[] directions = new Vector3[lights.Length];
            for (int i = 0; i < lights.Length; i++)
            {
                directions[i] = lights[i].transform.forward;
                if (!changed && (directions[i] - m_LightDirections[i]).sqrMagnitude != 0)
                    changed = true;
            }
            m_LightDirections = directions;
            return changed;
        }

        public void Cleanup()
        {
            UnityEngine.Object.DestroyImmediate(texture);
            texture = null;
        }
    }
}
