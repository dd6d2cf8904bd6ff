using System;
using Il2CppTMPro;
using Object = UnityEngine.Object;
using UnityEngine;
using Graphic = UnityEngine.UI.Graphic;
using Image = UnityEngine.UI.Image;
using Button = UnityEngine.UI.Button;

namespace TheRegulars.Phone;

/// <summary>
/// A text label whose state is compared before it is written. Every write marks the canvas dirty, so a countdown or
/// a timestamp that wrote unconditionally rebuilt the UI every second it was on screen.
/// </summary>
internal sealed class LiveText
{
    internal readonly TextMeshProUGUI Label;

    private string _text;
    private Color _color;

    internal LiveText(TextMeshProUGUI label)
    {
        Label = label;
        _color = label.color;
        _text = label.text;
    }

    internal string Text => _text;

    /// <returns>True when the label was written.</returns>
    /// <param name="isBig">Names the big countdown at the call; its size is set when the label is built.</param>
    /// <param name="bold">Names a bold line at the call; the weight is set when the label is built.</param>
    internal bool Set(string text, bool flash = false, bool isBig = false, bool bold = false)
    {
        // Null is treated as empty, so null and "" count as the same text.
        text ??= string.Empty;
        if (string.Equals(text, _text, StringComparison.Ordinal)) return false;

        // The flash marks a change, so it fires only when existing text is replaced, not on the
        // first fill.
        bool hadText = !string.IsNullOrEmpty(_text);
        _text = text;
        // The cached text is updated even for a destroyed label, and the call still reports a
        // write.
        if (Ui.Dead(Label)) return true;

        Label.text = text;
        if (flash && hadText) Tween.Flash(Label, Theme.Gold, _color);
        return true;
    }

    internal void SetColor(Color color)
    {
        if (color == _color) return;
        _color = color;
        // A fade in flight on this label would only add its own colour back at its next tick.
        if (!Ui.Dead(Label)) { Tween.Kill(Tween.Key(Label, TweenChannel.Color)); Label.color = color; }
    }
}

/// <summary>A counter. The first value is written as it is, later ones count up or down to the new value.</summary>
internal sealed class LiveNumber
{
    internal readonly TextMeshProUGUI Label;
    private readonly Func<int, string> _format;

    private int _value;
    private bool _has;

    internal LiveNumber(TextMeshProUGUI label, Func<int, string> format)
    {
        Label = label;
        _format = format ?? (v => v.ToString());
    }

    internal int Value => _value;

    internal void Set(int value)
    {
        // _has makes the first call write even when the value equals the default 0.
        if (_has && value == _value) return;

        // On the first call the count starts at the new value, so it never counts up from 0.
        int from = _has ? _value : value;
        _has = true;
        _value = value;

        if (Ui.Dead(Label)) return;
        if (from == value) { Label.text = Format(value); return; }

        var label = Label;
        // For example, 10 to 20 shows rounded values in between over 0.25 s. The tween stops once
        // the label is destroyed.
        Tween.Start(Tween.Key(Label, TweenChannel.Value), 0.25f, Ease.OutCubic, t =>
            label.text = Format(Mathf.RoundToInt(Mathf.LerpUnclamped(from, value, t))), () => !Ui.Dead(label));
    }

    private string Format(int v)
    {
        // If the formatter throws, the plain number is shown and the error is logged.
        try { return _format(v); }
        catch (Exception e) { AppLog.Error("livenumber.format", e); return v.ToString(); }
    }
}

/// <summary>
/// An outlined or filled chip. The same chip can be a filter tab (selection repaints the pill, its label and its
/// count) or a status badge (the fill is part of its meaning, including which ink sits on it), so the one type covers
/// both.
/// </summary>
internal sealed class Chip : IControl
{
    public RectTransform Root { get; }

    internal readonly Image Background;
    internal readonly TextMeshProUGUI Label;
    internal readonly TextMeshProUGUI CountLabel;
    internal readonly Image Outline;
    internal readonly Button Button;
    private readonly bool _isFilter;

    private string _text;
    private Color _color;
    private bool _filled;
    private bool _selected;
    private bool _selectionApplied;
    /// <summary>
    /// int.MinValue marks "no count shown yet", so the first count is written without a flash.
    /// </summary>
    private int _count = -2147483648;
    private Color _countColor = Theme.Text3;

    internal bool Selected => _selected;

    internal Chip(RectTransform root, Image background, TextMeshProUGUI label, TextMeshProUGUI countLabel, Image outline, Button button, bool isFilter)
    {
        Root = root;
        Background = background;
        Label = label;
        CountLabel = countLabel;
        Outline = outline;
        Button = button;
        _isFilter = isFilter;
    }

    internal void Set(string text, Color color) => Set(text, color, _filled);

    internal void Set(string text, Color color, bool filled)
    {
        bool textChanged = !string.Equals(text, _text, StringComparison.Ordinal);
        // While _text is null nothing has been applied yet, so the first call always paints, even
        // with null text.
        if (!textChanged && color == _color && filled == _filled && _text != null) return;

        _text = text;
        _color = color;
        _filled = filled;
        if (Ui.Dead(Root)) return;

        // Null text is written as empty.
        if (textChanged) Label.text = text ?? string.Empty;

        if (_isFilter)
        {
            ApplySelection();
        }
        else
        {
            // Filled chips take the colour as their fill with accent ink on it; outlined ones a faint tint and coloured text.
            Background.color = filled ? color : Theme.WithAlpha(color, 0.16f);
            Label.color = filled ? Theme.OnAccent : color;
        }
    }

    internal void SetText(string text) => Set(text, _color, _filled);

    internal void SetSelected(bool selected)
    {
        // _selectionApplied makes the first call paint, even when it sets the default "not
        // selected".
        if (_selectionApplied && selected == _selected) return;
        _selected = selected;
        ApplySelection();
    }

    internal void SetCount(int count, Color? restingColor = null)
    {
        // Chips without a count label ignore counts.
        if (CountLabel == null || Ui.Dead(CountLabel)) return;

        var resting = restingColor ?? Theme.Text3;
        bool changedColor = resting != _countColor;
        _countColor = resting;
        if (count == _count && !changedColor) return;

        // A flash only marks a real change, never the first count and never a change of colour
        // alone.
        bool changed = _count != int.MinValue && count != _count;
        _count = count;

        CountLabel.gameObject.SetActive(true);
        CountLabel.text = count.ToString();

        var color = _selected ? Theme.DefaultAccent.Item1 : _countColor;
        if (changed) Tween.Flash(CountLabel, Theme.Gold, color);
        else CountLabel.color = color;
    }

    private void ApplySelection()
    {
        _selectionApplied = true;
        if (Ui.Dead(Root) || Button == null) return;

        var selectedText = Theme.DefaultAccent.Item1;
        var normal = _selected ? Theme.DefaultAccent.Item2 : Theme.Raised;
        var highlighted = _selected ? Theme.WithAlpha(Theme.Gold, 0.20f) : Theme.Lighten(Theme.Raised, 0.06f);
        var pressed = _selected ? Theme.WithAlpha(Theme.Gold, 0.26f) : Theme.Darken(Theme.Raised, 0.10f);

        Ui.Tint(Button, normal, highlighted, pressed);
        Label.color = _selected ? selectedText : Theme.Text2;
        if (Outline != null) Outline.color = _selected ? Theme.WithAlpha(Theme.Gold, 0.35f) : Theme.Border;
        if (CountLabel != null && _count != int.MinValue)
        {
            // Stops an in-flight count flash so it does not fade back to the old colour.
            Tween.Kill(Tween.Key(CountLabel, TweenChannel.Color));
            CountLabel.color = _selected ? selectedText : _countColor;
        }
    }
}

/// <summary>A circle holding a portrait, or a tint where no portrait resolves.</summary>
internal sealed class FaceCircleControl : IControl
{
    public RectTransform Root { get; }

    private readonly Image _background;
    private readonly Image _photo;
    private readonly Image _ring;

    internal FaceCircleControl(RectTransform root, Image background, Image photo, Image ring)
    {
        Root = root;
        _background = background;
        _photo = photo;
        _ring = ring;
    }

    internal void SetFace(Sprite sprite)
    {
        if (Ui.Dead(_photo)) return;
        _photo.sprite = sprite;
        // The photo is hidden when no sprite resolves, so the background tint shows instead.
        _photo.enabled = sprite != null;
    }

    internal void SetRing(Color color)
    {
        if (!Ui.Dead(_ring)) _ring.color = color;
    }
}

/// <summary>
/// A 40x24 pill switch. The knob slides; the track eases between the neutral off colour and the app's yellow.
/// </summary>
internal sealed class SwitchControl : IControl
{
    internal const float Width = 40f;
    internal const float Height = 24f;
    private const float KnobSize = 18f;
    private const float Inset = 3f;

    public RectTransform Root { get; }

    private readonly Image _track;
    private readonly RectTransform _knob;
    private readonly Image _knobImage;
    private readonly Action<bool> _onChanged;
    private bool _applied;

    internal readonly Button Button;

    internal bool Value { get; private set; }

    internal SwitchControl(RectTransform root, Button button, Image track, RectTransform knob, Image knobImage, Action<bool> onChanged)
    {
        Root = root;
        Button = button;
        _track = track;
        _knob = knob;
        _knobImage = knobImage;
        _onChanged = onChanged;
    }

    internal void Set(bool value, bool animate = true)
    {
        // The first call always applies, even when the value equals the default false.
        if (_applied && value == Value) return;
        _applied = true;
        Value = value;
        if (Ui.Dead(Root)) return;

        // The knob's centre, measured from the track's left edge and inset from either end.
        float knobX = value ? Width - Inset - KnobSize / 2f : Inset + KnobSize / 2f;
        // With a width of 40, an inset of 3 and a knob of 18, the knob centre is 28 when on and 12
        // when off.
        var pos = new Vector2(knobX, 0f);
        var track = value ? Theme.Gold : Theme.SwitchOff;
        var knob = value ? Color.white : Theme.KnobOff;

        if (animate)
        {
            Tween.Position(_knob, pos, 0.14f, Ease.OutCubic);
            Tween.Color(_track, track, 0.14f, Ease.OutCubic);
            Tween.Color(_knobImage, knob, 0.14f, Ease.OutCubic);
        }
        else
        {
            // Running tweens are stopped so they cannot overwrite the values set directly below.
            Tween.Kill(Tween.Key(_knob, TweenChannel.Position));
            Tween.Kill(Tween.Key(_track, TweenChannel.Color));
            Tween.Kill(Tween.Key(_knobImage, TweenChannel.Color));
            _knob.anchoredPosition = pos;
            _track.color = track;
            _knobImage.color = knob;
        }
    }

    internal void Toggle()
    {
        // Value changes before the callback, so the callback sees the new value. If the callback
        // throws, the error is logged and the switch keeps its new value.
        Set(!Value);
        if (_onChanged == null) return;
        try { _onChanged(Value); }
        catch (Exception e) { AppLog.Error("switch", e); }
    }
}
