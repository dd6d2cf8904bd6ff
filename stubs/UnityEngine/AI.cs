// Stand-in for Unity navigation (UnityEngine.AI): the whole world counts as walkable; agents move by warping.
namespace UnityEngine.AI
{
    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public bool hit { get; set; }
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>Every point is on the mesh: the sample is the source position.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = true };
            return true;
        }
    }

    public partial class NavMeshAgent : Behaviour
    {
        public bool isStopped { get; set; }
        public bool isOnNavMesh => enabled;
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; return true; }
    }
}
