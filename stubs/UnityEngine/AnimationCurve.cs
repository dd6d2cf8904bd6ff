// Stand-in for UnityEngine.AnimationCurve and Keyframe: keys with linear evaluation between them.
using System.Linq;

namespace UnityEngine
{
    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    public partial class AnimationCurve
    {
        private Keyframe[] _keys;
        public AnimationCurve(params Keyframe[] keys) { _keys = keys.OrderBy(k => k.time).ToArray(); }
        /// <summary>A copy of the keys, as in Unity.</summary>
        public Keyframe[] keys { get => (Keyframe[])_keys.Clone(); set => _keys = value.OrderBy(k => k.time).ToArray(); }
        public int length => _keys.Length;

        /// <summary>
        /// Interpolates linearly between neighbouring keys and ignores inTangent and outTangent,
        /// unlike Unity, which follows the tangents on a cubic Hermite curve.
        /// </summary>
        public float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Length; i++)
                if (time <= _keys[i].time)
                    return Mathf.Lerp(_keys[i - 1].value, _keys[i].value, Mathf.InverseLerp(_keys[i - 1].time, _keys[i].time, time));
            return _keys[^1].value;
        }
    }
}
