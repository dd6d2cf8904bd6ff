// Stand-in for Unity's colliders: a box volume in world space (no physics simulation).
namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }
}
