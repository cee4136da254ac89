/*
 * Node of the renderer's binary tree: inner nodes carry a splitting plane and two children, and
 * leaves carry instances plus a cached billboard mesh and its state.
 */
using UnityEngine;

namespace UnityEngineInternal
{
    internal class TreeBinaryTree
    {
        public TreeInstance[] instances;
        public Bounds bounds;
        public Mesh mesh;
        public int sortIndex;
        public int targetSortIndex;
        public int visible;
        public Plane splittingPlane;
        public int[] usedPrototypes;
        public TreeBinaryTree left;
        public TreeBinaryTree right;
    }
}
