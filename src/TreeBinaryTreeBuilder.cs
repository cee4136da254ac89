/*
 * Builds and grows the spatial binary tree that groups tree instances into batches for rendering.
 * Build wraps the instance array in a root node and hands it to Split. Add walks an existing tree
 * down by each inner node's splitting plane, widening every box on the path, and appends to the
 * leaf it reaches. A leaf holds up to twice minimumInstances; when it is full, Add returns false
 * and leaves the caller to rebuild. Whenever Add reaches a leaf, it drops that leaf's billboard
 * mesh and resets its sort index, so the renderer regenerates both.
 */
using UnityEngine;
using System;
using System.Collections;

namespace UnityEngineInternal {
    internal partial class TreeBinaryTreeBuilder {
        /// <summary>
        /// Grows the array by one slot per call, copying every element, and stores a Clone of the
        /// new instance; Add uses it to append to a leaf.
        /// </summary>
        private static TreeInstance[] AddToArray(TreeInstance[] arr, TreeInstance instance) {
            TreeInstance[] newArr = new TreeInstance[arr.Length + 1];
            Array.Copy(arr, 0, newArr, 0, arr.Length);
            newArr[arr.Length] = instance.Clone();
            return newArr;
        }

        /// <summary>
        /// Returns true when the instance was stored in a leaf, and false when the leaf it reaches
        /// already holds 2 * minimumInstances; the boxes along the path have been widened either
        /// way.
        /// </summary>
        public static bool Add(TreeBinaryTree binTree, TreeInstance instance, TreeDatabase.Prototype[] prototypes, Vector3 position, Vector3 scale, int minimumInstances) {
            EncapsulateBounds(ref binTree.bounds, instance, prototypes, position, scale);

            // If we are a leaf node
            if (binTree.left == null) {
                // Reaching a leaf resets its sort index to -1 and destroys a built billboard mesh,
                // even when the leaf turns out to be full.
                binTree.sortIndex = -1;
                if (binTree.visible != 0) {
                    binTree.visible = 0;
                    UnityEngine.Object.DestroyImmediate(binTree.mesh);
                    binTree.mesh = null;
                }
                // This is the first instance of an empty leaf, such as the root of a Build over an
                // empty array. The box is recomputed from scratch, discarding the widening above,
                // which started from the node's default zero box at the origin.
                if (binTree.instances == null) {
                    binTree.instances = new TreeInstance[1];
                    binTree.instances[0] = instance;
                    binTree.bounds = CalculateBounds(binTree.instances, prototypes, position, scale);

                    binTree.usedPrototypes = CalculateUsedPrototypes(binTree.instances, prototypes);

                    return true;
                }
                // With minimumInstances 500, a leaf accepts its 1000th instance here and refuses
                // the 1001st.
                if (binTree.instances.Length < minimumInstances * 2) {
                    binTree.instances = AddToArray(binTree.instances, instance);
                    EncapsulateBounds(ref binTree.bounds, instance, prototypes, position, scale);

                    // The list is recomputed over the whole leaf, so it stays ascending and free
                    // of duplicates.
                    binTree.usedPrototypes = CalculateUsedPrototypes(binTree.instances, prototypes);

                    return true;
                }
                // We are no longer a leaf because we have too many instances
                return false;
            }

            // Not a leaf node, find out where we should add the instance
            Vector3 scaledPosition = Vector3.Scale(instance.position, scale);
            // The test uses the instance position scaled by terrain size, without the position
            // offset; the positive side goes to left and the other side to right.
            if (binTree.splittingPlane.GetSide(scaledPosition))
                return Add(binTree.left, instance, prototypes, position, scale, minimumInstances);
            else
                return Add(binTree.right, instance, prototypes, position, scale, minimumInstances);
        }

        /// <summary>
        /// The root keeps a reference to the caller's array rather than a copy. An empty array
        /// yields a bare node with no instances, children or box, which Add fills later.
        /// </summary>
        public static TreeBinaryTree Build(TreeInstance[] instances, TreeDatabase.Prototype[] prototypes, Vector3 position, Vector3 scale, int minimumInstances) {
            TreeBinaryTree binTree = new TreeBinaryTree();
            if (instances.Length == 0)
                return binTree;
            binTree.instances = instances;
            Split(binTree, prototypes, position, scale, minimumInstances);
            return binTree;
        }

        private static Bounds CalculateBounds(TreeInstance[] instances, TreeDatabase.Prototype[] prototypes, Vector3 position, Vector3 scale) {
            // The box starts with zero size at the first instance, so instances must not be empty.
            Bounds bounds = new Bounds(Vector3.Scale(instances[0].position, scale) + position, Vector3.zero);
            foreach (TreeInstance instance in instances) {
                Vector3 pos = Vector3.Scale(instance.position, scale);
                Vector3 widthScale = new Vector3(instance.widthScale, instance.heightScale, instance.widthScale);
                // Example: a normalized position of (0.5,0,0.5), scale (1000,600,1000) and offset
                // (100,0,100) give (600,0,600). With prototype bounds (-2,0,-2)..(2,10,2), width
                // 1.5 and height 2, the corners are (597,0,597) and (603,20,603).
                bounds.Encapsulate(pos + Vector3.Scale(widthScale, prototypes[instance.prototypeIndex].bounds.min) + position);
                bounds.Encapsulate(pos + Vector3.Scale(widthScale, prototypes[instance.prototypeIndex].bounds.max) + position);
            }
            return bounds;
        }

        /// <summary>
        /// Like CalculateBounds, the prototype box is scaled by the instance's width and height.
        /// </summary>
        private static void EncapsulateBounds(ref Bounds bounds, TreeInstance instance, TreeDatabase.Prototype[] prototypes, Vector3 position, Vector3 scale) {
            Vector3 pos = Vector3.Scale(instance.position, scale);
            Vector3 widthScale = new Vector3(instance.widthScale, instance.heightScale, instance.widthScale);
            bounds.Encapsulate(pos + Vector3.Scale(widthScale, prototypes[instance.prototypeIndex].bounds.min) + position);
            bounds.Encapsulate(pos + Vector3.Scale(widthScale, prototypes[instance.prototypeIndex].bounds.max) + position);
        }

        /// <summary>
        /// Flags each used index, then collects the flags in order: indices 2, 0, 2 with four
        /// prototypes give [0, 2]. An index outside the prototype array throws.
        /// </summary>
        private static int[] CalculateUsedPrototypes(TreeInstance[] instances, TreeDatabase.Prototype[] prototypes) {
            bool[] usedPrototypes = new bool[prototypes.Length];
            foreach (TreeInstance instance in instances) {
                usedPrototypes[instance.prototypeIndex] = true;
            }
            ArrayList prototypeInstances = new ArrayList();
            for (int i = 0; i < usedPrototypes.Length; i++) {
                if (usedPrototypes[i])
                    prototypeInstances.Add(i);
            }
            return prototypeInstances.ToArray(typeof(int)) as int[];
        }
    }
}
