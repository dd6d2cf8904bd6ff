// Stand-in for Unity physics (Physics, Collider, Rigidbody, LayerMask): no simulation; overlap queries by distance.
using System.Linq;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public partial struct LayerMask
    {
        /// <summary>No named layers in the stand-in.</summary>
        public static int NameToLayer(string layerName) => -1;
    }

    public static partial class Physics
    {
        /// <summary>Enabled colliders of active objects whose position lies within the radius.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1) =>
            Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && (layerMask == -1 || (layerMask & (1 << c.gameObject.layer)) != 0)
                            && Vector3.Distance(c.transform.position, position) <= radius)
                .ToArray();
    }
}
