using UnityEngine;

namespace UnityEngineInternal
{
    /// <summary>
    /// The directions a billboard batch is sorted along. Index 4 keeps the instance order.
    /// </summary>
    internal class SortUtility
    {
        public static Vector3[] sortDirections = new Vector3[] { new Vector3(1, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 0, 1), new Vector3(0, 0, -1) };

        /// <summary>
        /// Picks the direction nearest to the way from the batch toward the camera, so that the
        /// billboards farthest from the camera come first. A camera over the batch's x-z extent
        /// gives 4.
        /// </summary>
        public static int CalculateTargetSortIndex(Bounds bounds, Vector3 cameraPos)
        {
            Vector3 toCamera = cameraPos - bounds.center;
            if (Mathf.Abs(toCamera.x) <= bounds.extents.x && Mathf.Abs(toCamera.z) <= bounds.extents.z)
                return 4;

            int best = 0;
            for (int i = 1; i < sortDirections.Length; i++)
            {
                if (Vector3.Dot(toCamera, sortDirections[i]) > Vector3.Dot(toCamera, sortDirections[best]))
                    best = i;
            }
            return best;
        }
    }
}
