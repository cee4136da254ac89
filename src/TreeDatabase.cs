using UnityEngine;

namespace UnityEngineInternal
{
    /// <summary>
    /// The trees of one terrain, filled by the host: the prototypes they are drawn with and the
    /// instances placed on the terrain.
    /// </summary>
    internal class TreeDatabase
    {
        internal class Prototype
        {
            public Mesh mesh;
            /// <summary>
            /// One material a pass; null when the prototype has none.
            /// </summary>
            public Material[] materials;
            /// <summary>
            /// One colour a material, multiplied with each instance's colour.
            /// </summary>
            public Color[] originalMaterialColors;
            /// <summary>
            /// The mesh's bounds in its own space, before an instance's width and height scale.
            /// </summary>
            public Bounds bounds;
            public float treeHeight;
            public float bendFactor;
        }

        public TerrainData terrainData;
        public Prototype[] prototypes;
        public TreeInstance[] m_Instances;
    }
}
