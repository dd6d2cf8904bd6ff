// Stand-in for the Transform matrices (localToWorldMatrix, worldToLocalMatrix) on top of Matrix4x4.
namespace UnityEngine
{
    public partial class Transform
    {
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }
}
