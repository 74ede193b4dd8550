// Stand-in for Unity's physics (not Unity): colliders and rigidbodies hold their settings and bounds; queries find no hits.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1
    }

    public struct RaycastHit
    {
        internal Collider hitCollider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hitCollider;
        public Transform transform => hitCollider != null ? hitCollider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // World-space box around the collider; empty (at the origin) while it is disabled or its object inactive.
        public Bounds bounds => enabled && gameObject.activeInHierarchy
            ? Renderer.TransformBounds(transform.localToWorldMatrix, LocalBounds)
            : default(Bounds);

        internal virtual Bounds LocalBounds => default(Bounds);

        /// <summary>
        /// Uses the world bounding box here, so for a sphere or mesh collider the point can lie off
        /// the real surface; Unity measures against the collider's actual shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            return bounds.ClosestPoint(position);
        }

        /// <summary>
        /// Always misses in this stub; Unity tests the ray against this collider.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : default(Bounds);
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    /// <summary>
    /// Every query here finds nothing and SyncTransforms does nothing; Unity checks the colliders
    /// in the scene.
    /// </summary>
    public static class Physics
    {
        public const int AllLayers = -1;

        public static void SyncTransforms()
        {
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return new RaycastHit[0];
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return new Collider[0];
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return 0;
        }
    }
}
