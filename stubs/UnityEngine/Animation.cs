// Stand-in for Unity's Animator: values only, nothing is animated.
namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public partial class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.CullUpdateTransforms;
        /// <summary>Frames stepped by hand.</summary>
        public int ManualUpdates { get; private set; }
        public void Update(float deltaTime) => ManualUpdates++;
    }
}
