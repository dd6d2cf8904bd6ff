// Stand-in for UnityEngine.Matrix4x4 (TRS, products, point transforms) and the Transform matrices.
using System;

namespace UnityEngine
{
    public struct Matrix4x4
    {
        private readonly float[] _m; // row-major, null = zero

        private Matrix4x4(float[] m) { _m = m; }
        public float this[int row, int column]
        {
            get => _m == null ? 0f : _m[row * 4 + column];
            set { if (_m == null) this = new Matrix4x4(new float[16]); _m[row * 4 + column] = value; }
        }

        public static Matrix4x4 identity { get { var m = new Matrix4x4(new float[16]); for (int i = 0; i < 4; i++) m[i, i] = 1f; return m; } }

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var m = identity;
            var x = q * new Vector3(s.x, 0, 0); var y = q * new Vector3(0, s.y, 0); var z = q * new Vector3(0, 0, s.z);
            for (int r = 0; r < 3; r++) { m[r, 0] = x[r]; m[r, 1] = y[r]; m[r, 2] = z[r]; m[r, 3] = pos[r]; }
            return m;
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = new Matrix4x4(new float[16]);
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) { float s = 0; for (int k = 0; k < 4; k++) s += a[r, k] * b[k, c]; m[r, c] = s; }
            return m;
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new(
            this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z + this[0, 3],
            this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z + this[1, 3],
            this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z + this[2, 3]);
        public Vector3 MultiplyPoint(Vector3 p) => MultiplyPoint3x4(p);
        public Vector3 GetPosition() => new(this[0, 3], this[1, 3], this[2, 3]);

        /// <summary>Inverse of an affine matrix (rotation, scale, translation).</summary>
        public Matrix4x4 inverse
        {
            get
            {
                float a = this[0, 0], b = this[0, 1], c = this[0, 2], d = this[1, 0], e = this[1, 1], f = this[1, 2], g = this[2, 0], h = this[2, 1], i = this[2, 2];
                float det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
                if (MathF.Abs(det) < 1e-12f) return new Matrix4x4(new float[16]);
                float k = 1f / det;
                var m = identity;
                m[0, 0] = (e * i - f * h) * k; m[0, 1] = (c * h - b * i) * k; m[0, 2] = (b * f - c * e) * k;
                m[1, 0] = (f * g - d * i) * k; m[1, 1] = (a * i - c * g) * k; m[1, 2] = (c * d - a * f) * k;
                m[2, 0] = (d * h - e * g) * k; m[2, 1] = (b * g - a * h) * k; m[2, 2] = (a * e - b * d) * k;
                var t = GetPosition();
                for (int r = 0; r < 3; r++) m[r, 3] = -(m[r, 0] * t.x + m[r, 1] * t.y + m[r, 2] * t.z);
                return m;
            }
        }
    }

    public partial class Transform
    {
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }
}
