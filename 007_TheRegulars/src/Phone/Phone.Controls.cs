/*
 * Builds reusable phone UI controls that are created once and then updated by value. The
 * interactive ones are a stepper, a segmented selector, a dropdown and a text field; the display
 * pieces are a progress bar, an avatar, a banner and a confirm button. Most Set methods compare
 * against cached state, so a screen can push the same values on every render without redundant UI
 * writes. ControlLoop is a static per-frame driver: its Tick reads the mouse button once and uses
 * that reading to gate press-scale feedback and stepper hold-repeat. The same Tick retries
 * segmented thumbs still waiting for layout, fades scrollbar handles, and periodically drops
 * entries whose targets Ui.Dead reports. Controls join the loop through RegisterPress,
 * RegisterStepper, WatchSegmented and RegisterScroll; OnAppClosed releases held presses but keeps
 * registrations, and Reset empties every list.
 */
using System;
using System.Collections.Generic;
using Il2CppFishNet.Managing;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.UI;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TheRegulars.Phone
{
    // =====================================================================
    // Interactive sub-controls: stepper, segmented control, dropdown, text field.
    // Each one is built once and then lives out its life updating by value, with no
    // rebuilding, so screens can hold on to them between renders.
    // =====================================================================

    /// <summary>Minus/value/plus stepper with press-and-hold auto-repeat.</summary>
    internal sealed class Stepper : IControl
    {
        /// <summary>
        /// Bounds are stored in order, because the constructor swaps a reversed pair; passing min
        /// 10 and max 2 gives the range 2..10.
        /// </summary>
        private readonly float _min;
        private readonly float _max;
        /// <summary>
        /// Step function that receives the current value and the direction (+1 or -1); its result
        /// is always clamped, and when it is null a step is a plain ±1.
        /// </summary>
        private readonly Func<float, int, float> _next;
        /// <summary>
        /// Label formatter; if it is null or throws, Render falls back to the "0.##" format.
        /// </summary>
        private readonly Func<float, string> _format;
        /// <summary>
        /// Raised only by user steps (a click or a hold-repeat), never by Set.
        /// </summary>
        private readonly Action<float> _onChanged;
        private readonly Image _minusIcon;
        private readonly Image _plusIcon;

        /// <summary>
        /// Last label text written by Render; while it is null, Set treats the stepper as
        /// unrendered and always renders.
        /// </summary>
        private string _shown;
        /// <summary>
        /// Whether a button was held on the previous tick, used to detect the start of a fresh
        /// press.
        /// </summary>
        private bool _wasDown;
        /// <summary>
        /// Direction of the current repeat run, or 0 when paused; a change of direction restarts
        /// the hold timing.
        /// </summary>
        private int _holdDir;
        /// <summary>
        /// Seconds accumulated in the current repeat run, compared against _nextRepeat.
        /// </summary>
        private float _held;
        private float _nextRepeat;
        /// <summary>
        /// Steps fired in the current run; reaching StepperAccelerateAfter switches to the fast
        /// interval.
        /// </summary>
        private int _repeats;
        /// <summary>
        /// Set once a hold has stepped, so the OnClick that arrives on release does not add one
        /// extra step.
        /// </summary>
        private bool _consumeClick;
        /// <summary>
        /// False until the first Render, which forces the button states to be written even though
        /// _canDecrease and _canIncrease start out true.
        /// </summary>
        private bool _boundsRendered;

        /// <summary>
        /// Tick reads isPointerDown and isPointerInside on these buttons directly to drive
        /// hold-repeat.
        /// </summary>
        internal readonly Button Minus;
        internal readonly Button Plus;
        internal readonly TextMeshProUGUI ValueLabel;

        public RectTransform Root { get; }

        /// <summary>
        /// Every write goes through Clamp, so the value always stays inside [_min, _max] and is
        /// never NaN.
        /// </summary>
        internal float Value { get; private set; }
        internal float Min => _min;
        internal float Max => _max;

        internal Stepper(RectTransform root, Button minus, Button plus, Image minusIcon, Image plusIcon,
            TextMeshProUGUI valueLabel, float value, float min, float max, Func<float, int, float> next,
            Func<float, string> format, Action<float> onChanged)
        {
            Root = root;
            Minus = minus;
            Plus = plus;
            _minusIcon = minusIcon;
            _plusIcon = plusIcon;
            ValueLabel = valueLabel;
            _min = Mathf.Min(min, max);
            _max = Mathf.Max(min, max);
            _next = next;
            _format = format;
            _onChanged = onChanged;
            // Clamping first and then rendering means the label and the interactable state of both
            // ends are correct from construction.
            Value = Clamp(value);
            Render();
        }

        /// <summary>
        /// ControlLoop.Tick uses this to drop the stepper from its list.
        /// </summary>
        internal bool IsDead => Ui.Dead(Root);

        /// <summary>Set the value without raising the change callback. Re-setting the unchanged
        /// value is a no-op, so a screen that pushes the stepper state on every render does not
        /// re-render it.</summary>
        internal void Set(float value)
        {
            float clamped = Clamp(value);
            // Mathf.Approximately absorbs float noise: if a screen re-pushes 12.5f while the
            // stepper holds 12.5f, nothing is redrawn.
            if (_shown != null && Mathf.Approximately(clamped, Value))
            {
                return;
            }
            Value = clamped;
            Render();
        }

        /// <summary>Called from the host shim's OnClick: one step, unless the press that
        /// just ended was a hold that already stepped.</summary>
        internal void Click(int dir)
        {
            // The press that just ended already stepped during the hold, so this click is
            // swallowed once and the flag is cleared.
            if (_consumeClick)
            {
                _consumeClick = false;
                return;
            }
            Step(dir);
        }

        /// <summary>Drives press-and-hold repeat.
        /// <paramref name="pointerMaybeDown"/> is the cheap gate from ControlLoop.</summary>
        internal void Tick(float dt, bool pointerMaybeDown)
        {
            // With no button held anywhere, the hold state is cleared so the next press starts
            // fresh.
            if (!pointerMaybeDown)
            {
                _wasDown = false;
                _holdDir = 0;
                return;
            }

            bool plusDown = Plus.isPointerDown;
            // If both buttons report a press, plus wins and minus is ignored.
            bool minusDown = !plusDown && Minus.isPointerDown;
            if (!plusDown && !minusDown)
            {
                _wasDown = false;
                _holdDir = 0;
                return;
            }
            if (!_wasDown)
            {
                // A fresh press starts with a clean slate.
                _wasDown = true;
                _consumeClick = false;
                _holdDir = 0;
            }

            int dir = 0;
            // A direction counts only when that end can still move and the pointer is still over
            // the button it pressed.
            if (plusDown && _canIncrease && Plus.isPointerInside)
            {
                dir = 1;
            }
            else if (minusDown && _canDecrease && Minus.isPointerInside)
            {
                dir = -1;
            }
            if (dir == 0)
            {
                // Held on a disabled end, or slid off the button: pause until it is usable again.
                _holdDir = 0;
                return;
            }

            // A new or changed direction restarts the timing, so the first repeat always waits the
            // full 380 ms hold delay.
            if (dir != _holdDir)
            {
                _holdDir = dir;
                _held = 0f;
                _repeats = 0;
                _nextRepeat = StepperHoldDelay;
            }
            _held += dt;

            // Worked cadence from the start of a hold: steps fire at 0.38, 0.46 and so on up to
            // 1.26 s (12 steps at 0.08 s), then every 0.04 s. At most 4 steps fire in one frame; a
            // longer backlog leaves _held ahead of _nextRepeat, so it keeps firing on later
            // frames.
            int fired = 0;
            while (_held >= _nextRepeat && fired++ < StepperMaxRepeatsPerFrame)
            {
                // Stops at a limit or when the step function throws; _held keeps its value, so the
                // run pauses instead of spinning.
                if (!Step(dir))
                {
                    break;
                }
                _consumeClick = true;
                _repeats++;
                // The interval is added to the threshold rather than measured from now, so a frame
                // that overshoots does not drift the cadence.
                _nextRepeat += _repeats >= StepperAccelerateAfter ? StepperRepeatFast : StepperRepeatInterval;
            }
        }

        // Repeat cadence for a held minus/plus: a 380 ms hold arms it, then it steps every
        // 80 ms (40 ms once it has accelerated).
        private const float StepperHoldDelay = 0.38f;
        private const float StepperRepeatInterval = 0.08f;
        private const float StepperRepeatFast = 0.04f;
        private const int StepperAccelerateAfter = 12;
        private const int StepperMaxRepeatsPerFrame = 4;

        /// <summary>
        /// Tolerance for end detection: a value within 0.0001 of a bound counts as being at that
        /// bound.
        /// </summary>
        private const float MoneyEpsilon = 0.0001f;

        /// <returns>False if it cannot move (at a limit, or the step function threw).</returns>
        private bool Step(int dir)
        {
            float next;
            try
            {
                // The callback result is clamped too, so a step function can overshoot and still
                // land exactly on the bound.
                next = Clamp(_next != null ? _next(Value, dir) : Value + dir);
            }
            catch (Exception e)
            {
                AppLog.Error("stepper.next", e);
                return false;
            }
            // A step that leaves the value unchanged (for example, already clamped at the maximum)
            // reports false, which ends the hold loop.
            if (Mathf.Approximately(next, Value))
            {
                return false;
            }
            Value = next;
            // Value and label are updated before the callback runs; if the callback throws, the
            // error is logged and the step still counts as made.
            Render();
            if (_onChanged != null)
            {
                try { _onChanged(Value); }
                catch (Exception e) { AppLog.Error("stepper.changed", e); }
            }
            return true;
        }

        private float Clamp(float value)
        {
            // Mathf.Clamp passes NaN through because both of its comparisons are false, so NaN is
            // mapped to the minimum explicitly.
            if (float.IsNaN(value))
            {
                return _min;
            }
            return Mathf.Clamp(value, _min, _max);
        }

        /// <summary>Updates the value label (only when the text actually changed) and the
        /// end-of-range state of the buttons (only when it flips).</summary>
        private void Render()
        {
            string text;
            try
            {
                text = _format != null ? _format(Value) : Value.ToString("0.##");
            }
            catch
            {
                text = Value.ToString("0.##");
            }
            // Ordinal comparison, so the TMP text is written only when the formatted string
            // actually differs.
            if (!string.Equals(text, _shown, StringComparison.Ordinal))
            {
                _shown = text;
                if (!Ui.Dead(ValueLabel))
                {
                    ValueLabel.text = text;
                }
            }

            // Example with min 0: a value of 0.00005 is within the epsilon, so minus is disabled.
            bool canDecrease = Value > _min + MoneyEpsilon;
            bool canIncrease = Value < _max - MoneyEpsilon;
            if (!_boundsRendered || canDecrease != _canDecrease)
            {
                _canDecrease = canDecrease;
                if (!Ui.Dead(Minus))
                {
                    Minus.interactable = canDecrease;
                    // An end that cannot move gets a dimmed icon at half the alpha of Text3; a
                    // movable end gets Text2.
                    _minusIcon.color = canDecrease ? Theme.Text2 : Theme.WithAlpha(Theme.Text3, 0.5f);
                }
            }
            if (!_boundsRendered || canIncrease != _canIncrease)
            {
                _canIncrease = canIncrease;
                if (!Ui.Dead(Plus))
                {
                    Plus.interactable = canIncrease;
                    _plusIcon.color = canIncrease ? Theme.Text2 : Theme.WithAlpha(Theme.Text3, 0.5f);
                }
            }
            _boundsRendered = true;
        }

        /// <summary>
        /// Both start true, but the first Render writes them regardless because _boundsRendered is
        /// false.
        /// </summary>
        private bool _canDecrease = true;
        private bool _canIncrease = true;
    }

    /// <summary>Two-to-three segment selector with a sliding selection thumb.</summary>
    internal sealed class Segmented : IControl
    {
        /// <summary>
        /// Duration of the thumb slide between segments.
        /// </summary>
        private const float SegmentedSlideSeconds = 0.16f;

        private readonly RectTransform _thumb;
        private readonly RectTransform[] _segments;
        /// <summary>
        /// Labels are matched to segments by index; the label whose index equals Selected gets
        /// _selectedText and the others get Theme.Text2.
        /// </summary>
        private readonly TextMeshProUGUI[] _labels;
        private readonly Color _selectedText;
        private readonly Action<int> _onChanged;

        // False until the thumb has been parked on a real laid-out segment; the loop keeps
        // retrying via NeedsSync until then.
        private bool _thumbPlaced;

        public RectTransform Root { get; }

        internal int Selected { get; private set; }
        internal int Count => _segments.Length;

        internal Segmented(RectTransform root, RectTransform thumb, RectTransform[] segments,
            TextMeshProUGUI[] labels, int selected, Color selectedText, Action<int> onChanged)
        {
            Root = root;
            _thumb = thumb;
            _segments = segments;
            _labels = labels;
            _selectedText = selectedText;
            _onChanged = onChanged;
            // Clamped into range; with zero segments, Selected is 0 and SyncThumb returns early.
            Selected = Mathf.Clamp(selected, 0, Math.Max(0, segments.Length - 1));
            ApplyLabels();
            // The constructor always snaps the thumb; segments that are not laid out yet are
            // queued for a retry.
            SyncThumb(animate: false);
        }

        /// <summary>Select without raising <see cref="_onChanged"/>.</summary>
        internal void Set(int index, bool animate = true)
        {
            index = Mathf.Clamp(index, 0, Math.Max(0, _segments.Length - 1));
            // The early return applies only when the thumb is already placed, so setting the same
            // index again still retries a pending placement.
            if (index == Selected && _thumbPlaced)
            {
                return;
            }
            Selected = index;
            ApplyLabels();
            SyncThumb(animate);
        }

        /// <summary>A user tap: select and report.</summary>
        internal void Choose(int index)
        {
            // Tapping the selected segment again does nothing and raises no callback.
            if (index == Selected)
            {
                return;
            }
            // Set animates by default, so a tap slides the thumb.
            Set(index);
            if (_onChanged != null)
            {
                try { _onChanged(index); }
                catch (Exception e) { AppLog.Error("segmented", e); }
            }
        }

        internal bool SyncThumb(bool animate)
        {
            // True means "done", so ControlLoop stops watching a control that has no segments or a
            // thumb that Ui.Dead reports.
            if (_segments.Length == 0 || Ui.Dead(_thumb))
            {
                return true;
            }
            RectTransform target = _segments[Selected];
            float width = target.rect.width;
            // A width under one unit means layout has not run yet; the control is queued and
            // retried each tick.
            if (width < 1f)
            {
                // Not laid out yet (segments under a just-created tree).
                _thumbPlaced = false;
                ControlLoop.WatchSegmented(this);
                return false;
            }

            // Left edge of the selected segment in the container's space.
            float containerLocalX = target.anchoredPosition.x - width * target.pivot.x;
            Vector2 targetPos = new Vector2(containerLocalX, 0f);
            // The thumb keeps its own height and takes only the segment's width.
            Vector2 targetSize = new Vector2(width, _thumb.sizeDelta.y);

            // The first placement always snaps, even when animate is requested, because there is
            // no valid start position to slide from.
            if (!animate || !_thumbPlaced)
            {
                // Killing the keyed tween first stops an in-flight slide from overwriting the
                // snapped position on later frames.
                Tween.Kill(Tween.Key(_thumb, 2));
                _thumb.anchoredPosition = targetPos;
                _thumb.sizeDelta = targetSize;
                _thumbPlaced = true;
                return true;
            }

            Vector2 fromPos = _thumb.anchoredPosition;
            Vector2 fromSize = _thumb.sizeDelta;
            // The slide starts from wherever the thumb is now, so a slide interrupted mid-way
            // continues smoothly; the final lambda keeps the tween running only while the thumb is
            // not dead.
            RectTransform thumb = _thumb;
            Tween.Start(Tween.Key(thumb, 2), SegmentedSlideSeconds, Ease.OutCubic, t =>
            {
                thumb.anchoredPosition = Vector2.LerpUnclamped(fromPos, targetPos, t);
                thumb.sizeDelta = Vector2.LerpUnclamped(fromSize, targetSize, t);
            }, () => !Ui.Dead(thumb));
            return true;
        }

        /// <summary>
        /// ControlLoop removes the control from its pending list once this is false.
        /// </summary>
        internal bool NeedsSync => !_thumbPlaced && !Ui.Dead(Root);

        /// <summary>Forget the thumb placement and re-park it once the segments are laid out.</summary>
        internal void Resync()
        {
            _thumbPlaced = false;
            ControlLoop.WatchSegmented(this);
        }

        private void ApplyLabels()
        {
            for (int i = 0; i < _labels.Length; i++)
            {
                if (Ui.Dead(_labels[i]))
                {
                    continue;
                }
                _labels[i].color = i == Selected ? _selectedText : Theme.Text2;
            }
        }
    }

    /// <summary>A field that opens an in-phone option list instead of a native dropdown.</summary>
    internal sealed class Dropdown : IControl
    {
        private readonly TextMeshProUGUI _label;
        /// <summary>
        /// Called again on every refresh and open, so the list can change between renders; a null
        /// delegate, a null result or a throw gives an empty list.
        /// </summary>
        private readonly Func<string[]> _options;
        private readonly Action<int> _onChanged;
        private readonly string _placeholder;

        internal readonly Button Button;

        public RectTransform Root { get; }
        internal int Selected { get; private set; }

        internal Dropdown(RectTransform root, Button button, TextMeshProUGUI label,
            Func<string[]> options, int selected, Action<int> onChanged, string placeholder)
        {
            Root = root;
            Button = button;
            _label = label;
            _options = options;
            _onChanged = onChanged;
            // The placeholder shows whenever Selected falls outside the current options.
            _placeholder = placeholder ?? "Choose…";
            // Not clamped: -1, or an index past the end of a list that has shrunk, simply shows
            // the placeholder.
            Selected = selected;
            RefreshLabel();
        }

        /// <summary>
        /// Sets the index without raising _onChanged and without range checks.
        /// </summary>
        internal void Set(int index)
        {
            Selected = index;
            RefreshLabel();
        }

        internal void RefreshLabel()
        {
            if (Ui.Dead(_label))
            {
                return;
            }
            string[] options = Options();
            // Example: with 3 options, Selected 3 has no value, so the placeholder is shown in
            // Text3.
            bool hasValue = Selected >= 0 && Selected < options.Length;
            _label.text = hasValue ? options[Selected] : _placeholder;
            _label.color = hasValue ? Theme.Text : Theme.Text3;
        }

        internal void Open()
        {
            // With no current AppShell, opening is a silent no-op.
            AppShell app = AppShell.Current;
            if (app == null)
            {
                return;
            }
            string[] options = Options();
            // An empty list shows a toast instead of an empty overlay.
            if (options.Length == 0)
            {
                app.Toast("Nothing to choose from yet", ToastKind.Info);
                return;
            }
            // The overlay's pick callback goes through Set and then raises _onChanged, unlike a
            // direct Set.
            app.OverlayHost.OpenDropdown(Root, options, Selected, index =>
            {
                Set(index);
                _onChanged?.Invoke(index);
            });
        }

        private string[] Options()
        {
            try { return _options?.Invoke() ?? Array.Empty<string>(); }
            catch (Exception e)
            {
                AppLog.Error("dropdown.options", e);
                return Array.Empty<string>();
            }
        }
    }

    /// <summary>TMP input with focus bookkeeping that keeps game input locked exactly while a
    /// field is being edited.</summary>
    internal sealed class TextField : IControl
    {
        /// <summary>Whether the game's typing lock was set by one of our fields, so only that
        /// lock is released again.</summary>
        private static bool _ownsTyping;

        private readonly Image _outline;
        internal readonly TMP_InputField Input;

        public RectTransform Root { get; }

        /// <summary>
        /// Reads as empty when the input is dead.
        /// </summary>
        internal string Value => Ui.Dead(Input) ? string.Empty : Input.text;

        internal TextField(RectTransform root, TMP_InputField input, Image outline)
        {
            Root = root;
            Input = input;
            _outline = outline;
        }

        internal void Set(string value)
        {
            if (!Ui.Dead(Input))
            {
                // Null becomes an empty string.
                Input.text = value ?? string.Empty;
            }
        }

        internal void Focus()
        {
            if (Ui.Dead(Input))
            {
                return;
            }
            // Selecting the object and then activating the field puts the caret into it.
            Input.Select();
            Input.ActivateInputField();
        }

        /// <summary>
        /// Focus gain takes the typing lock and focus loss releases it; the outline turns 60% gold
        /// while focused and returns to the border colour otherwise.
        /// </summary>
        internal void OnFocusChanged(bool focused)
        {
            if (focused)
            {
                BeginTyping();
            }
            else
            {
                EndTyping();
            }
            if (!Ui.Dead(_outline))
            {
                _outline.color = focused ? Theme.WithAlpha(Theme.Gold, 0.60f) : Theme.Border;
            }
        }

        internal static void BeginTyping()
        {
            try
            {
                // Ownership is recorded only after the setter succeeds, so a failed set is never
                // treated as our lock.
                GameInput.IsTyping = true;
                _ownsTyping = true;
            }
            catch (Exception e) { AppLog.Error("typing.begin", e); }
        }

        internal static void EndTyping()
        {
            // When the lock was not taken by BeginTyping, it is left untouched.
            if (!_ownsTyping)
            {
                return;
            }
            // The flag is cleared before the write, so even when the setter throws, ownership is
            // not kept.
            _ownsTyping = false;
            try { GameInput.IsTyping = false; }
            catch (Exception e) { AppLog.Error("typing.end", e); }
        }

        /// <summary>Defocus whatever field has focus and drop the typing lock. Called on close.</summary>
        internal static void ReleaseTyping()
        {
            // With no owned lock, the current selection is left alone as well.
            if (!_ownsTyping)
            {
                return;
            }
            try
            {
                EventSystem es = EventSystem.current;
                if (!Ui.Dead(es))
                {
                    GameObject selected = es.currentSelectedGameObject;
                    // Only a selected TMP input field is deselected; any other selection stays.
                    if (!Ui.Dead(selected) && !Ui.Dead(selected.GetComponent<TMP_InputField>()))
                    {
                        es.SetSelectedGameObject(null);
                    }
                }
            }
            catch (Exception e) { AppLog.Error("typing.release", e); }
            // Runs after the deselect attempt, so the lock is dropped even when the EventSystem
            // access threw.
            EndTyping();
        }
    }

    // =====================================================================
    // Display-only pieces.
    // =====================================================================

    /// <summary>A bar filled left to right that animates from its previous value instead of
    /// jumping.</summary>
    internal sealed class ProgressBar : IControl
    {
        /// <summary>
        /// Changes smaller than 0.0005 are ignored entirely, colour aside.
        /// </summary>
        private const float BarEpsilon = 0.0005f;
        private const float BarAnimSeconds = 0.3f;

        private readonly RectTransform _fill;
        private readonly Image _fillImage;
        /// <summary>
        /// -1 means nothing has been shown yet, so the first Set snaps to its value instead of
        /// animating from zero.
        /// </summary>
        private float _value = -1f;
        private Color _color;

        public RectTransform Root { get; }

        internal float Value => _value;

        internal ProgressBar(RectTransform root, RectTransform fill, Image fillImage, Color color)
        {
            Root = root;
            _fill = fill;
            _fillImage = fillImage;
            _color = color;
        }

        internal void Set(float value01, Color? color = null, bool animate = true)
        {
            if (Ui.Dead(Root))
            {
                return;
            }
            // The colour is updated before the value check, so a colour-only change still applies.
            if (color.HasValue && color.Value != _color)
            {
                _color = color.Value;
                _fillImage.color = _color;
            }
            // NaN counts as 0, and the value is clamped into [0, 1].
            value01 = Mathf.Clamp01(float.IsNaN(value01) ? 0f : value01);
            if (Mathf.Abs(value01 - _value) < BarEpsilon)
            {
                return;
            }
            // On the first Set, from equals the target, which makes the Approximately check below
            // take the snap path.
            float from = _value < 0f ? value01 : _value;
            _value = value01;

            RectTransform fill = _fill;
            if (!animate || Mathf.Approximately(from, value01))
            {
                Tween.Kill(Tween.Key(fill, 5));
                // The fill width comes from the right anchor: 0.25 puts the fill's right edge a
                // quarter of the way across.
                fill.anchorMax = new Vector2(value01, 1f);
                // Below 0.001 the fill is hidden, so an empty bar shows no sliver.
                fill.gameObject.SetActive(value01 > 0.001f);
                return;
            }

            // The fill is hidden at rest when empty; show it while it animates.
            fill.gameObject.SetActive(true);
            float to = value01;
            // The end value is captured in to; the completion callback hides the fill if the bar
            // animated down to empty.
            Tween.Start(Tween.Key(fill, 5), BarAnimSeconds, Ease.OutCubic, t =>
            {
                fill.anchorMax = new Vector2(Mathf.LerpUnclamped(from, to, t), 1f);
            }, () => !Ui.Dead(fill), () => fill.gameObject.SetActive(to > 0.001f));
        }
    }

    /// <summary>Tinted circle with initials: a customer avatar.</summary>
    internal sealed class Avatar : IControl
    {
        private readonly Image _background;
        private readonly TextMeshProUGUI _initials;
        private string _text;
        private Color _color;

        public RectTransform Root { get; }

        internal Avatar(RectTransform root, Image background, TextMeshProUGUI initials)
        {
            Root = root;
            _background = background;
            _initials = initials;
        }

        internal void Set(string initials, Color color)
        {
            if (Ui.Dead(Root))
            {
                return;
            }
            // Initials are rewritten only on change; null shows "?".
            if (!string.Equals(initials, _text, StringComparison.Ordinal))
            {
                _text = initials;
                _initials.text = initials ?? "?";
            }
            if (color != _color)
            {
                _color = color;
                // The background is the same colour at 18% alpha, while the initials use it at
                // full strength.
                _background.color = Theme.WithAlpha(color, 0.18f);
                _initials.color = color;
            }
        }
    }

    /// <summary>Small coloured notice strip (offline, needs attention, ...).</summary>
    internal sealed class Banner : IControl
    {
        private readonly Image _background;
        private readonly Image _outline;
        private readonly Image _icon;
        private readonly TextMeshProUGUI _text;
        private string _value;
        /// <summary>
        /// Starts at -1 cast to BannerKind, so the first Set with a kind other than that value
        /// applies the colours and icon.
        /// </summary>
        private BannerKind _kind = (BannerKind)(-1);

        public RectTransform Root { get; }

        internal Banner(RectTransform root, Image background, Image outline, Image icon, TextMeshProUGUI text)
        {
            Root = root;
            _background = background;
            _outline = outline;
            _icon = icon;
            _text = text;
        }

        internal void Set(string text, BannerKind kind)
        {
            if (Ui.Dead(Root))
            {
                return;
            }
            // The text is written only when it changes; null shows as empty.
            if (!string.Equals(text, _value, StringComparison.Ordinal))
            {
                _value = text;
                _text.text = text ?? string.Empty;
            }
            // Restyling (colours and icon) happens only when the kind changes.
            if (kind == _kind)
            {
                return;
            }
            _kind = kind;
            Color color = Theme.BannerColor(kind);
            _background.color = Theme.WithAlpha(color, 0.12f);
            _outline.color = Theme.WithAlpha(color, 0.30f);
            _icon.sprite = Sprites.Icon(Theme.BannerIcon(kind));
            // The icon hides when Sprites.Icon returns no sprite.
            _icon.enabled = _icon.sprite != null;
            _icon.color = color;
        }

        internal void SetVisible(bool visible)
        {
            // SetActive is called only when the state actually differs.
            if (!Ui.Dead(Root) && Root.gameObject.activeSelf != visible)
            {
                Root.gameObject.SetActive(visible);
            }
        }
    }

    /// <summary>Destructive button that asks for a second press before acting.</summary>
    internal sealed class ConfirmButton : IControl
    {
        /// <summary>
        /// How long the armed state lasts before it reverts on its own.
        /// </summary>
        private const float ConfirmArmSeconds = 3f;

        private readonly TextMeshProUGUI _label;
        private readonly string _text;
        private readonly string _confirmText;
        private readonly Action _onConfirmed;

        internal readonly Button Button;

        public RectTransform Root { get; }
        internal bool Armed { get; private set; }

        internal ConfirmButton(RectTransform root, Button button, TextMeshProUGUI label,
            string text, string confirmText, Action onConfirmed)
        {
            Root = root;
            Button = button;
            _label = label;
            _text = text;
            _confirmText = confirmText;
            _onConfirmed = onConfirmed;
            ApplyLook();
        }

        internal void Press()
        {
            // The first press only arms the button and schedules Disarm in 3 s, keyed on Root so
            // that Disarm can cancel it.
            if (!Armed)
            {
                Armed = true;
                ApplyLook();
                Tween.Delay(Tween.Key(Root, 7), ConfirmArmSeconds, Disarm, () => !Ui.Dead(Root));
                return;
            }

            // The second press disarms first, which cancels the timer and restores the look, and
            // then runs the action.
            Disarm();
            try { _onConfirmed?.Invoke(); }
            catch (Exception e) { AppLog.Error("confirm", e); }
        }

        internal void Disarm()
        {
            if (Ui.Dead(Root))
            {
                return;
            }
            // The pending timer is killed even when the button is not armed.
            Tween.Kill(Tween.Key(Root, 7));
            if (!Armed)
            {
                return;
            }
            Armed = false;
            ApplyLook();
        }

        private void ApplyLook()
        {
            if (Ui.Dead(Root))
            {
                return;
            }
            if (Armed)
            {
                // Armed look: solid danger colour with lighter and darker tint states and white
                // confirm text.
                Ui.Tint(Button, Theme.Danger, Theme.Lighten(Theme.Danger, 0.06f), Theme.Darken(Theme.Danger, 0.10f));
                _label.text = _confirmText;
                _label.color = Color.white;
                return;
            }
            // Idle look: danger colour at 12/18/24% alpha for the tint states, with
            // danger-coloured text.
            Color bg = Theme.WithAlpha(Theme.Danger, 0.12f);
            Ui.Tint(Button, bg, Theme.WithAlpha(Theme.Danger, 0.18f), Theme.WithAlpha(Theme.Danger, 0.24f));
            _label.text = _text;
            _label.color = Theme.Danger;
        }
    }

    // =====================================================================
    // The shared animation / press / state loop.
    // One Update drives every live control, so the cost is proportional to what is actually
    // on screen, never to lifetime object count.
    // =====================================================================

    internal static class ControlLoop
    {
        /// <summary>
        /// Handle alpha values: 0.1 at rest and 0.32 within 0.9 s of the last scroll, fading at 1.6
        /// alpha per second, so 0.32 to 0.1 takes about 0.14 s.
        /// </summary>
        private const float ScrollbarRest = 0.1f;
        private const float ScrollbarActive = 0.32f;
        private const float ScrollbarHideDelay = 0.9f;
        private const float ScrollbarFadeSpeed = 1.6f;
        /// <summary>
        /// Seconds between sweeps for dead presses and scrollbars.
        /// </summary>
        private const float DeadSweepInterval = 5f;
        private const float ControlPressScale = 0.97f;
        private const float ControlPressSeconds = 0.09f;

        /// <summary>Press feedback: scale to 0.97 while held and back to 1, each over 0.09 s.</summary>
        private static readonly List<PressFx> Presses = new List<PressFx>(128);

        /// <summary>
        /// Steppers get hold-repeat only if they are added through RegisterStepper.
        /// </summary>
        private static readonly List<Stepper> Steppers = new List<Stepper>(16);
        /// <summary>
        /// Segmented controls whose thumb is still waiting for layout; WatchSegmented keeps out
        /// duplicates.
        /// </summary>
        private static readonly List<Segmented> PendingSegmented = new List<Segmented>(8);
        private static readonly List<ScrollFx> Scrolls = new List<ScrollFx>(8);

        /// <summary>
        /// Target supplies the pointer state and Scaled is the transform that shrinks; Down is the
        /// state last applied.
        /// </summary>
        private sealed class PressFx
        {
            internal Selectable Target;
            internal Transform Scaled;
            internal bool Down;
        }

        private sealed class ScrollFx
        {
            internal ScrollRect Scroll;
            internal Image Handle;
            // Both start far enough back that the first tick renders the correct idle alpha.
            internal float LastMove = -10f;
            internal float Alpha = -1f;
        }
        /// <summary>
        /// Number of presses held at the last TickPresses; while it is non-zero, presses keep
        /// ticking after release so they can scale back to 1.
        /// </summary>
        private static int _pressedCount;
        /// <summary>
        /// Counts RegisterPress calls; every 64th call also sweeps, which bounds growth between
        /// timed sweeps.
        /// </summary>
        private static int _registrations;
        /// <summary>
        /// Latched after the first failed mouse read; from then on every frame polls the controls.
        /// </summary>
        private static bool _pointerApiBroken;

        // Next periodic sweep of destroyed targets.
        private static float _nextSweep;

        internal static void RegisterPress(Selectable target, Transform scaled)
        {
            if (Ui.Dead(target) || Ui.Dead(scaled))
            {
                return;
            }
            // No duplicate check: registering the same target twice gives two entries.
            Presses.Add(new PressFx { Target = target, Scaled = scaled });
            if (++_registrations % 64 == 0)
            {
                Sweep();
            }
        }

        internal static void RegisterStepper(Stepper stepper)
        {
            // No duplicate or dead check here; Tick drops a stepper once IsDead is true.
            Steppers.Add(stepper);
        }

        internal static void WatchSegmented(Segmented segmented)
        {
            if (!PendingSegmented.Contains(segmented))
            {
                PendingSegmented.Add(segmented);
            }
        }

        /// <summary>Wires a scrollbar handle to the scroll position: brighter while the
        /// view moves, a faint ghost at rest.</summary>
        internal static void RegisterScroll(ScrollRect scroll, Image handle)
        {
            ScrollFx fx = new ScrollFx { Scroll = scroll, Handle = handle };
            Scrolls.Add(fx);
            // The listener stamps real time, which TickScrollbars compares against
            // ScrollbarHideDelay.
            scroll.onValueChanged.AddListener(new Action<UnityEngine.Vector2>(_ =>
            {
                fx.LastMove = Time.realtimeSinceStartup;
            }));
        }

        internal static void Tick(float dt)
        {
            // One input read gates all press tracking.
            bool pointer = PointerMaybeDown();
            // When the button is up and nothing is pressed, press tracking is skipped entirely.
            if (pointer || _pressedCount > 0)
            {
                TickPresses(pointer);
            }

            // Reverse iteration lets entries be removed in place.
            for (int i = Steppers.Count - 1; i >= 0; i--)
            {
                Stepper stepper = Steppers[i];
                if (stepper.IsDead)
                {
                    Steppers.RemoveAt(i);
                    continue;
                }
                // Inactive steppers are kept but not ticked, so their hold state is untouched
                // while they are hidden.
                if (!stepper.Root.gameObject.activeInHierarchy)
                {
                    continue;
                }
                try { stepper.Tick(dt, pointer); }
                catch (Exception e) { AppLog.Error("stepper.tick", e); }
            }

            for (int i = PendingSegmented.Count - 1; i >= 0; i--)
            {
                Segmented segmented = PendingSegmented[i];
                // Leaves the list once it no longer needs syncing or once a snap succeeds.
                if (!segmented.NeedsSync || segmented.SyncThumb(animate: false))
                {
                    PendingSegmented.RemoveAt(i);
                }
            }

            TickScrollbars(dt);

            float now = Time.realtimeSinceStartup;
            // _nextSweep starts at 0, so the first Tick sweeps; real time keeps the 5 s cadence
            // independent of the time scale.
            if (now >= _nextSweep)
            {
                _nextSweep = now + DeadSweepInterval;
                Sweep();
            }
        }

        /// <summary>Resets every held press scale when the phone closes. Registrations
        /// survive: the screens live on for the next open.</summary>
        internal static void OnAppClosed()
        {
            // Held presses snap back to scale 1 directly rather than through a tween.
            for (int i = 0; i < Presses.Count; i++)
            {
                PressFx fx = Presses[i];
                if (fx.Down && !Ui.Dead(fx.Scaled))
                {
                    fx.Scaled.localScale = Vector3.one;
                }
                fx.Down = false;
            }
            _pressedCount = 0;
        }

        /// <summary>
        /// _pointerApiBroken and _nextSweep keep their values, and listeners already added to
        /// ScrollRects stay attached.
        /// </summary>
        internal static void Reset()
        {
            Presses.Clear();
            Steppers.Clear();
            PendingSegmented.Clear();
            Scrolls.Clear();
            _pressedCount = 0;
            _registrations = 0;
        }

        /// <summary>Whether the primary mouse button is held; always true once reading the
        /// mouse state has failed.</summary>
        internal static bool PointerMaybeDown()
        {
            if (_pointerApiBroken)
            {
                return true;
            }
            try
            {
                // Button 0 is the primary mouse button.
                return Input.GetMouseButton(0);
            }
            catch (Exception e)
            {
                // The latch means the warning is logged at most once.
                _pointerApiBroken = true;
                AppLog.Warn("Mouse state is unavailable (" + e.GetType().Name + "); polling controls every frame instead.");
                return true;
            }
        }

        private static void TickPresses(bool pointer)
        {
            // Recounted on every pass, so _pressedCount always matches the entries that are down.
            int pressed = 0;
            for (int i = Presses.Count - 1; i >= 0; i--)
            {
                PressFx fx = Presses[i];
                // A press counts only while the pointer is held, started on this target, is still
                // inside it, and the target is interactable.
                bool down = pointer && fx.Target.isPointerDown && fx.Target.isPointerInside
                    && fx.Target.IsInteractable();
                // Scale tweens start only on a state change; dead entries are removed here on a
                // transition, and otherwise by Sweep.
                if (down != fx.Down)
                {
                    if (Ui.Dead(fx.Target) || Ui.Dead(fx.Scaled))
                    {
                        Presses.RemoveAt(i);
                        continue;
                    }
                    fx.Down = down;
                    Tween.Scale(fx.Scaled, down ? ControlPressScale : 1f, ControlPressSeconds, Ease.OutCubic, null);
                }
                if (fx.Down)
                {
                    pressed++;
                }
            }
            _pressedCount = pressed;
        }

        private static void TickScrollbars(float dt)
        {
            if (Scrolls.Count == 0)
            {
                return;
            }
            float now = Time.realtimeSinceStartup;
            for (int i = Scrolls.Count - 1; i >= 0; i--)
            {
                ScrollFx fx = Scrolls[i];
                // Example: 0.5 s after a scroll the target is 0.32; 1.0 s after, it is 0.1.
                float target = now - fx.LastMove < ScrollbarHideDelay ? ScrollbarActive : ScrollbarRest;
                // Entries already at their target are skipped before the dead check, so the idle
                // cost stays small.
                if (Mathf.Approximately(fx.Alpha, target))
                {
                    continue;
                }
                if (Ui.Dead(fx.Scroll) || Ui.Dead(fx.Handle))
                {
                    Scrolls.RemoveAt(i);
                    continue;
                }
                // First sighting snaps; afterwards it fades.
                fx.Alpha = fx.Alpha < 0f ? target : Mathf.MoveTowards(fx.Alpha, target, dt * ScrollbarFadeSpeed);
                // The handle stays white; only its alpha changes.
                fx.Handle.color = new Color(1f, 1f, 1f, fx.Alpha);
            }
        }

        /// <summary>
        /// Removes every press and scroll entry where Ui.Dead reports either of its objects;
        /// steppers are not swept here because Tick drops them directly.
        /// </summary>
        private static void Sweep()
        {
            for (int i = Presses.Count - 1; i >= 0; i--)
            {
                if (Ui.Dead(Presses[i].Target) || Ui.Dead(Presses[i].Scaled))
                {
                    Presses.RemoveAt(i);
                }
            }
            for (int i = Scrolls.Count - 1; i >= 0; i--)
            {
                if (Ui.Dead(Scrolls[i].Scroll) || Ui.Dead(Scrolls[i].Handle))
                {
                    Scrolls.RemoveAt(i);
                }
            }
        }
    }
}
