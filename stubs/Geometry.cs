// Stand-in for the engine: bounding box, plane and frustum tests.
namespace UnityEngine
{
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }

        public Vector3 extents { get; set; }

        public Vector3 size
        {
            get { return extents * 2f; }
            set { extents = value * 0.5f; }
        }

        public Vector3 min
        {
            get { return center - extents; }
        }

        public Vector3 max
        {
            get { return center + extents; }
        }

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            for (int i = 0; i < 3; i++)
            {
                lo[i] = System.MathF.Min(lo[i], point[i]);
                hi[i] = System.MathF.Max(hi[i], point[i]);
            }
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }

        public float SqrDistance(Vector3 point)
        {
            float sum = 0f;
            for (int i = 0; i < 3; i++)
            {
                float d = Mathf.Abs(point[i] - center[i]) - extents[i];
                if (d > 0f)
                {
                    sum += d * d;
                }
            }
            return sum;
        }
    }

    public struct Plane
    {
        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            normal = inNormal.normalized;
            distance = -Vector3.Dot(normal, inPoint);
        }

        /// <summary>
        /// normal and distance are read-only in this stub, while Unity's Plane lets both be set.
        /// </summary>
        public Vector3 normal { get; }

        public float distance { get; }

        public bool GetSide(Vector3 p)
        {
            return Vector3.Dot(normal, p) + distance > 0f;
        }
    }

    public static class GeometryUtility
    {
        // Left, right, bottom, top, near, far; every normal points into the frustum.
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            Transform t = camera.transform;
            Vector3 pos = t.position;
            Vector3 forward = t.rotation * new Vector3(0f, 0f, 1f);
            Vector3 up = t.rotation * new Vector3(0f, 1f, 0f);
            Vector3 right = t.rotation * new Vector3(1f, 0f, 0f);
            float tanV = Mathf.Tan(camera.fov * System.MathF.PI / 360f);
            float tanH = tanV * camera.pixelRect.width / camera.pixelRect.height;
            Plane[] planes = new Plane[6];
            planes[0] = new Plane(right + forward * tanH, pos);
            planes[1] = new Plane(-right + forward * tanH, pos);
            planes[2] = new Plane(up + forward * tanV, pos);
            planes[3] = new Plane(-up + forward * tanV, pos);
            planes[4] = new Plane(forward, pos + forward * camera.nearClipPlane);
            planes[5] = new Plane(-forward, pos + forward * camera.farClipPlane);
            return planes;
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center;
            Vector3 e = bounds.extents;
            for (int i = 0; i < planes.Length; i++)
            {
                Vector3 n = planes[i].normal;
                float reach = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (Vector3.Dot(n, c) + planes[i].distance + reach < 0f)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
