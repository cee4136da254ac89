using UnityEngine;
using System;
using System.Collections;

namespace UnityEngineInternal {
    internal partial class TreeBinaryTreeBuilder {
        /// <summary>
        /// Cuts the node's instances in two at the median of their terrain-scaled positions along
        /// the wider horizontal extent, and splits each half again until the halves are small
        /// enough to be leaves. Instances on the plane's positive side go left. Instances that all
        /// stand at the same x and z cannot be divided and stay one leaf.
        /// </summary>
        private static void Split(TreeBinaryTree binTree, TreeDatabase.Prototype[] prototypes, Vector3 position, Vector3 scale, int minimumInstances) {
            TreeInstance[] instances = binTree.instances;
            if (instances.Length < minimumInstances * 2 || !SetSplittingPlane(binTree, scale)) {
                binTree.bounds = CalculateBounds(instances, prototypes, position, scale);
                binTree.usedPrototypes = CalculateUsedPrototypes(instances, prototypes);
                return;
            }

            ArrayList left = new ArrayList();
            ArrayList right = new ArrayList();
            foreach (TreeInstance instance in instances) {
                if (binTree.splittingPlane.GetSide(Vector3.Scale(instance.position, scale)))
                    left.Add(instance);
                else
                    right.Add(instance);
            }

            binTree.instances = null;
            binTree.left = new TreeBinaryTree();
            binTree.left.instances = left.ToArray(typeof(TreeInstance)) as TreeInstance[];
            Split(binTree.left, prototypes, position, scale, minimumInstances);
            binTree.right = new TreeBinaryTree();
            binTree.right.instances = right.ToArray(typeof(TreeInstance)) as TreeInstance[];
            Split(binTree.right, prototypes, position, scale, minimumInstances);

            binTree.bounds = binTree.left.bounds;
            binTree.bounds.Encapsulate(binTree.right.bounds.min);
            binTree.bounds.Encapsulate(binTree.right.bounds.max);
        }

        /// <summary>
        /// Places the plane past the median, so that the positions above it are on its positive
        /// side. When no position lies above the median, the plane moves below it instead. Returns
        /// false when all positions are equal along the axis.
        /// </summary>
        private static bool SetSplittingPlane(TreeBinaryTree binTree, Vector3 scale) {
            TreeInstance[] instances = binTree.instances;
            float[] xs = new float[instances.Length];
            float[] zs = new float[instances.Length];
            Bounds extent = new Bounds(Vector3.Scale(instances[0].position, scale), Vector3.zero);
            for (int i = 0; i < instances.Length; i++) {
                Vector3 scaledPosition = Vector3.Scale(instances[i].position, scale);
                xs[i] = scaledPosition.x;
                zs[i] = scaledPosition.z;
                extent.Encapsulate(scaledPosition);
            }

            // Only the axis that is cut needs sorting.
            bool alongX = extent.size.x >= extent.size.z;
            float[] values = alongX ? xs : zs;
            Array.Sort(values);
            int last = instances.Length - 1;
            if (values[last] == values[0])
                return false;

            int median = instances.Length / 2;
            float cut = values[median];
            if (values[last] == cut) {
                while (values[median] == cut)
                    median--;
                cut = values[median];
            }

            Vector3 point = Vector3.zero;
            point[alongX ? 0 : 2] = cut;
            binTree.splittingPlane = new Plane(alongX ? new Vector3(1, 0, 0) : new Vector3(0, 0, 1), point);
            return true;
        }
    }
}
