// Stand-in for UnityEngine.Transform.GetParent (the method form of Transform.parent).
namespace UnityEngine
{
    public partial class Transform
    {
        public Transform GetParent() => ParentRef;
    }
}
