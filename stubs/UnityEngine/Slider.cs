// Stand-in for UnityEngine.UI.Slider: a value kept within its range, with its change event.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public partial class Slider : Selectable
    {
        public partial class SliderEvent : UnityEvent<float> { }

        private float _value;
        /// <summary>
        /// Unlike Unity, changing this range leaves the current value unclamped.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value
        {
            get => _value;
            set { var before = _value; SetValueWithoutNotify(value); if (_value != before) onValueChanged.Invoke(_value); }
        }

        public void SetValueWithoutNotify(float input)
        {
            var v = Mathf.Clamp(input, minValue, maxValue);
            _value = wholeNumbers ? Mathf.Round(v) : v;
        }
    }
}
