/*
 * Builds the phone interface out of Unity UI objects in code, with one static helper per widget:
 * rows, cards, buttons, chips, switches, steppers, segmented pickers, dropdowns, text fields,
 * progress bars, avatars, banners and scroll pages. Every widget starts from Node, which makes a
 * child RectTransform. Layout is then set through LayoutElement (Size, Fill) and
 * Horizontal/VerticalLayoutGroup stacks (HStack, VStack), and visuals through Img and AddOutline.
 * Clicks go through OnClick, which logs exceptions instead of letting them escape, and most
 * pressable widgets are also passed to ControlLoop. The only shared state is the DisabledReasons
 * map used by SetInteractable, which Reset empties.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Injection;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TheRegulars.Phone;

internal static class Ui
{
    /// <summary>
    /// Treats both a null reference and a Unity object that has been destroyed as dead, because
    /// Unity's overloaded equality and bool conversion report a destroyed object as false even
    /// while the C# reference still exists.
    /// </summary>
    internal static bool Dead(UnityEngine.Object obj) => obj == null || !obj;

    /// <summary>
    /// Name of the invisible child that SetInteractable adds to catch clicks on a disabled control;
    /// the same name is used to find that child again on later calls.
    /// </summary>
    private const string DisabledCatcherName = "DisabledReason";
    /// <summary>
    /// Maps a GameObject's instance ID to the holder of its current disabled reason, so repeated
    /// SetInteractable calls on the same object share one holder.
    /// </summary>
    private static readonly Dictionary<int, ReasonHolder> DisabledReasons = new();

    /// <summary>
    /// Mutable box for the reason text. The catcher's click handler captures the holder rather than
    /// the string, so later SetInteractable calls can change the message without adding another
    /// listener.
    /// </summary>
    private sealed class ReasonHolder
    {
        internal string Text;
    }

    /// <summary>
    /// Creates a named GameObject with a RectTransform under parent. A null or destroyed parent
    /// leaves it at the scene root with the default layer.
    /// </summary>
    internal static RectTransform Node(string name, Transform parent)
    {
        var go = new GameObject(name);
        // Copies the parent's layer so the new object is drawn and raycast on the same layer as
        // its parent.
        if (!Dead(parent))
            go.layer = parent.gameObject.layer;
        var rt = go.AddComponent<RectTransform>();
        // worldPositionStays is false so the new node keeps its local values instead of being
        // offset to keep a world position.
        if (!Dead(parent))
            rt.SetParent(parent, false);
        rt.localScale = Vector3.one;
        return rt;
    }

    /// <summary>
    /// Anchors rt to all four edges of its parent, with inward insets; positive values shrink the
    /// rect and negative values grow it.
    /// </summary>
    internal static void Stretch(RectTransform rt, float left = 0, float right = 0, float top = 0, float bottom = 0)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        // offsetMax is negated so every argument means inward distance; for example Stretch(rt,
        // 12, 12, 2, 2) gives offsetMin (12, 2) and offsetMax (-12, -2).
        rt.offsetMin = new Vector2(left, bottom);
        rt.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>
    /// Gets or adds a LayoutElement and sets only the arguments that are 0 or more; -1 means leave
    /// unchanged, so a call with no values just makes sure the component exists.
    /// </summary>
    internal static LayoutElement Size(Component target, float width = -1, float height = -1, float flexibleWidth = -1, float flexibleHeight = -1,
        float preferredWidth = -1, float preferredHeight = -1, float flex = -1)
    {
        var le = target.gameObject.GetComponent<LayoutElement>();
        if (Dead(le))
            le = target.gameObject.AddComponent<LayoutElement>();
        // A fixed width sets both minimum and preferred width so the layout can neither shrink it
        // nor prefer another size.
        if (width >= 0) { le.minWidth = width; le.preferredWidth = width; }
        if (height >= 0) { le.minHeight = height; le.preferredHeight = height; }
        // flexibleWidth wins over flex when both are given; flex is only an alternative spelling
        // of the same setting.
        if (flexibleWidth >= 0 || flex >= 0) le.flexibleWidth = flexibleWidth >= 0 ? flexibleWidth : flex;
        // Applied after width, so Size(x, width: 40, preferredWidth: 60) ends with min 40 and
        // preferred 60.
        if (preferredWidth >= 0) le.preferredWidth = preferredWidth;
        if (preferredHeight >= 0) le.preferredHeight = preferredHeight;
        if (flexibleHeight >= 0) le.flexibleHeight = flexibleHeight;
        return le;
    }

    /// <summary>
    /// Makes the target take only leftover width in a horizontal layout: flexible weight 1, with
    /// min and preferred 0 so its content does not claim space first.
    /// </summary>
    internal static void Fill(Component target)
    {
        var le = Size(target, flexibleWidth: 1f);
        le.minWidth = 0f;
        le.preferredWidth = 0f;
    }

    /// <summary>
    /// Adds an empty node that soaks up spare horizontal space and pushes its later siblings to the
    /// far end of an HStack.
    /// </summary>
    internal static RectTransform FlexSpace(Transform parent)
    {
        var spacer = Node("Flex", parent);
        var le = spacer.gameObject.AddComponent<LayoutElement>();
        le.flexibleWidth = 1f;
        le.minWidth = 0f;
        return spacer;
    }

    /// <summary>
    /// Adds an Image to the target. Raycasting is off unless asked for, so decorative images do not
    /// block clicks.
    /// </summary>
    internal static Image Img(Component target, Color color, Sprite sprite = null, bool raycast = false)
    {
        var img = target.gameObject.AddComponent<Image>();
        img.sprite = sprite;
        // Sprites with nine-slice borders (any non-zero border) are drawn Sliced so rounded
        // corners keep their size when stretched; borderless or null sprites are drawn Simple.
        img.type = sprite != null && sprite.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
        img.color = color;
        img.raycastTarget = raycast;
        return img;
    }

    /// <summary>
    /// Turns rt into a Mask that clips its children. A Mask needs a Graphic on the same object, so
    /// an Image is added when none exists.
    /// </summary>
    internal static void ClipChildren(RectTransform rt, bool showGraphic)
    {
        var graphic = rt.GetComponent<Graphic>();
        if (Dead(graphic))
        {
            var image = rt.gameObject.AddComponent<Image>();
            image.raycastTarget = true;
            graphic = image;
        }
        // When the mask graphic is hidden its colour is only used for masking, so it is reset to
        // opaque white; the transparent viewport image from ScrollPage ends up white here.
        if (!showGraphic)
            graphic.color = Color.white;
        var mask = rt.gameObject.AddComponent<Mask>();
        mask.showMaskGraphic = showGraphic;
    }

    /// <summary>
    /// Sets the colour-tint transition of a Selectable. Selected and disabled use the normal colour
    /// so a clicked button does not stay highlighted; dimming for the disabled state comes from the
    /// CanvasGroup alpha in SetInteractable.
    /// </summary>
    internal static void Tint(Selectable selectable, Color normal, Color hover, Color pressed)
    {
        if (Dead(selectable))
            return;
        var colors = selectable.colors;
        colors.normalColor = normal;
        colors.highlightedColor = hover;
        colors.pressedColor = pressed;
        colors.selectedColor = normal;
        colors.disabledColor = normal;
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.08f;
        selectable.colors = colors;
        selectable.transition = Selectable.Transition.ColorTint;
        var navigation = selectable.navigation;
        // Navigation is turned off so keyboard or gamepad input cannot move the selection between
        // phone controls.
        navigation.mode = Navigation.Mode.None;
        selectable.navigation = navigation;
    }

    /// <summary>
    /// Adds a click listener that runs action inside try/catch, logging failures with the where tag
    /// instead of letting them escape the UI event. A dead button or null action adds nothing.
    /// </summary>
    internal static void OnClick(Button button, Action action, string where = "click")
    {
        if (Dead(button) || action == null)
            return;
        button.onClick.AddListener((Action)(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                AppLog.Error(where, ex);
            }
        }));
    }

    /// <summary>
    /// Creates a single-line TextMeshPro label under parent. A null text becomes empty. Long text
    /// is cut with an ellipsis, and raycasting is off so the label never takes clicks meant for an
    /// enclosing button.
    /// </summary>
    internal static TextMeshProUGUI Text(Transform parent, string text, float size, Color color,
        bool bold = false, TextAlignmentOptions align = TextAlignmentOptions.Left)
    {
        var textRt = Node("Text", parent);
        var tmp = textRt.gameObject.AddComponent<TextMeshProUGUI>();
        // Rich text is off so characters such as angle brackets in user or game strings show as
        // typed instead of being read as markup.
        tmp.richText = false;
        tmp.text = text ?? string.Empty;
        tmp.fontSize = size;
        tmp.color = color;
        tmp.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
        tmp.alignment = align;
        tmp.enableWordWrapping = false;
        tmp.overflowMode = TextOverflowModes.Ellipsis;
        tmp.raycastTarget = false;
        return tmp;
    }

    /// <summary>
    /// Switches a label from Text's single-line ellipsis mode to word wrapping with overflow, so it
    /// grows to as many lines as it needs. Returns the same label so calls can be chained.
    /// </summary>
    internal static TextMeshProUGUI Wrap(TextMeshProUGUI text)
    {
        text.enableWordWrapping = true;
        text.overflowMode = TextOverflowModes.Overflow;
        return text;
    }

    /// <summary>
    /// Creates a square icon node. Size is set both as sizeDelta and as a LayoutElement, so it
    /// holds whether or not the parent runs a layout group.
    /// </summary>
    internal static Image Icon(Transform parent, string iconName, float size, Color color)
    {
        var rt = Node("Icon", parent);
        rt.sizeDelta = new Vector2(size, size);
        Size(rt, size, size);
        var image = rt.gameObject.AddComponent<Image>();
        image.raycastTarget = false;
        image.preserveAspect = true;
        image.color = color;
        SetIcon(image, iconName);
        return image;
    }

    /// <summary>
    /// Looks up the named sprite and hides the Image when the lookup gives null, since an enabled
    /// Image with no sprite would draw a solid coloured rectangle.
    /// </summary>
    internal static void SetIcon(Image image, string iconName)
    {
        if (Dead(image))
            return;
        var sprite = Sprites.Icon(iconName);
        image.sprite = sprite;
        image.enabled = sprite != null;
    }

    /// <summary>
    /// Vertical stack that sizes its children, stretches them to full width and leaves each child
    /// at its preferred height.
    /// </summary>
    internal static RectTransform VStack(Transform parent, float spacing, int padL = 0, int padR = 0,
        int padT = 0, int padB = 0)
    {
        var rt = Node("VStack", parent);
        var layout = rt.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = spacing;
        layout.padding = new RectOffset(padL, padR, padT, padB);
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        return rt;
    }

    /// <summary>
    /// Horizontal stack that sizes children to their preferred widths without forcing expansion, so
    /// only children with flexible width (Fill, FlexSpace) take extra room.
    /// </summary>
    internal static RectTransform HStack(Transform parent, float spacing, TextAnchor align = TextAnchor.MiddleLeft)
    {
        var rt = Node("HStack", parent);
        var layout = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = spacing;
        layout.childAlignment = align;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        return rt;
    }

    /// <summary>
    /// Replaces the padding of an existing horizontal or vertical layout group; does nothing if the
    /// node has neither.
    /// </summary>
    internal static void Pad(RectTransform stack, int left, int right, int top = 0, int bottom = 0)
    {
        var layout = stack.gameObject.GetComponent<HorizontalOrVerticalLayoutGroup>();
        if (!Dead(layout))
            layout.padding = new RectOffset(left, right, top, bottom);
    }

    /// <summary>
    /// Changes child alignment of an existing stack, for example to vertically centre a label
    /// column inside a taller row.
    /// </summary>
    internal static void Align(RectTransform stack, TextAnchor align)
    {
        var layout = stack.gameObject.GetComponent<HorizontalOrVerticalLayoutGroup>();
        if (!Dead(layout))
            layout.childAlignment = align;
    }

    /// <summary>
    /// Builds a vertical scroll view: a stretched wrapper with a ScrollRect, a clipping Viewport, a
    /// Content VStack and an auto-hiding scrollbar on the right. It returns Content for callers to
    /// fill and gives the ScrollRect through scroll.
    /// </summary>
    internal static RectTransform ScrollPage(Transform parent, out ScrollRect scroll, int padL = 16, int padR = 16, int padT = 4, int padB = 24, float spacing = 12f)
    {
        var wrap = Node("ScrollPage", parent);
        Stretch(wrap, 0, 0, 0, 0);
        scroll = wrap.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        // Clamped movement stops the content at its ends with no elastic overshoot, which keeps
        // the offsets read by ScrollOffset inside range.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = true;
        scroll.decelerationRate = 0.12f;
        scroll.scrollSensitivity = 30f;
        var viewport = Node("Viewport", wrap);
        Stretch(viewport, 0, 0, 0, 0);
        // A transparent image with raycasting on gives the viewport a surface that receives drags
        // in empty areas; ClipChildren then uses it as the mask graphic.
        Img(viewport, new Color(0f, 0f, 0f, 0f), null, true);
        ClipChildren(viewport, false);
        var content = VStack(viewport, spacing, padL, padR, padT, padB);
        content.name = "Content";
        // Content is pinned to the top edge with a top pivot, so anchoredPosition.y is 0 at the
        // top and grows as the user scrolls down.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = Vector2.zero;
        // The fitter sets Content's height to the preferred height of its children, which is what
        // gives the ScrollRect something to scroll.
        var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scroll.viewport = viewport;
        scroll.content = content;
        var bar = Node("Scrollbar", wrap);
        bar.anchorMin = new Vector2(1f, 0f);
        bar.anchorMax = new Vector2(1f, 1f);
        bar.pivot = new Vector2(1f, 0.5f);
        // Width 10 and height -16 make the bar 10 units wide and 8 units shorter at each end than
        // the page; the -2 x offset keeps it just off the right edge.
        bar.sizeDelta = new Vector2(10f, -16f);
        bar.anchoredPosition = new Vector2(-2f, 0f);
        var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
        var area = Node("Area", bar);
        Stretch(area, 0, 0, 0, 0);
        var handle = Node("Handle", area);
        // The handle is inset 2 units on each side so the 10-wide bar shows a 6-wide pill.
        Stretch(handle, 2, 2, 0, 0);
        var handleImage = Img(handle, new Color(1f, 1f, 1f, 0.10f), Sprites.Pill(), true);
        scrollbar.handleRect = handle;
        scrollbar.targetGraphic = handleImage;
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.transition = Selectable.Transition.None;
        var nav = scrollbar.navigation;
        nav.mode = Navigation.Mode.None;
        scrollbar.navigation = nav;
        scroll.verticalScrollbar = scrollbar;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        scroll.verticalScrollbarSpacing = 0f;
        // The scroll view and handle image are passed to ControlLoop only after the scrollbar is
        // fully wired.
        ControlLoop.RegisterScroll(scroll, handleImage);
        return content;
    }

    /// <summary>
    /// Moves the content back to a saved offset, such as one read by ScrollOffset before a page
    /// rebuild, clamped to the range the new content allows.
    /// </summary>
    internal static void RestoreScroll(ScrollRect scroll, float offset)
    {
        if (Dead(scroll) || Dead(scroll.content))
            return;
        var content = scroll.content;
        // Layout is forced first so content.rect.height matches the children just added; the clamp
        // below would use a stale height otherwise.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        Canvas.ForceUpdateCanvases();
        // The furthest offset is content height minus viewport height, never below 0. With content
        // 1200 and viewport 800, an offset of 500 is clamped to 400; content shorter than the
        // viewport always gives 0.
        var max = Mathf.Max(0f, content.rect.height - scroll.viewport.rect.height);
        content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Clamp(offset, 0f, max));
    }

    /// <summary>
    /// Reads the current scroll distance from the top for later RestoreScroll; a dead scroll view
    /// or content gives 0, and negative positions are reported as 0.
    /// </summary>
    internal static float ScrollOffset(ScrollRect scroll)
    {
        if (Dead(scroll) || Dead(scroll.content))
            return 0f;
        return Mathf.Max(0f, scroll.content.anchoredPosition.y);
    }

    /// <summary>
    /// Rounded card background built on a VStack with equal padding on all sides; the outline is
    /// drawn under the card's children and is left out of its layout.
    /// </summary>
    internal static RectTransform CardFrame(Transform parent, int padding = 16, float spacing = 12f)
    {
        var card = VStack(parent, spacing, padding, padding, padding, padding);
        card.name = "Card";
        Img(card, Theme.Card, Sprites.Rounded(16), raycast: true);
        AddOutline(card, 16, Theme.Border);
        return card;
    }

    /// <summary>
    /// Builds a card and returns its Body stack, not the card, so callers add content under the
    /// optional header.
    /// </summary>
    internal static RectTransform Card(Transform parent, string title = null, string subtitle = null)
    {
        var card = CardFrame(parent);
        // Only null skips the header; an empty title or subtitle string still creates a header and
        // an empty label.
        if (title != null || subtitle != null)
        {
            var header = VStack(card, 2f);
            header.name = "Header";
            if (title != null)
                Text(header, title, 16f, Theme.Text, true);
            if (subtitle != null)
                Wrap(Text(header, subtitle, 13f, Theme.Text2));
        }
        var body = VStack(card, 8f);
        body.name = "Body";
        return body;
    }

    /// <summary>
    /// Adds a stretched outline child. ignoreLayout keeps the parent's layout group from placing
    /// it, and moving it to first sibling draws it before, and so beneath, the parent's other
    /// children.
    /// </summary>
    internal static Image AddOutline(RectTransform target, int radius, Color color)
    {
        var outline = Node("Outline", target);
        Stretch(outline, 0, 0, 0, 0);
        outline.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        var image = Img(outline, color, Sprites.RoundedOutline(radius, 1), raycast: false);
        outline.SetAsFirstSibling();
        return image;
    }

    /// <summary>
    /// Adds a soft shadow behind target, grown by spread and moved down by dropY. With the defaults
    /// 16 and 4 it reaches 16 past each side, 12 above and 20 below.
    /// </summary>
    internal static Image AddShadow(RectTransform target, float spread = 16f, float dropY = 4f, float alpha = 0.45f)
    {
        var shadow = Node("Shadow", target);
        Stretch(shadow, -spread, -spread, -spread + dropY, -spread - dropY);
        shadow.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        var image = Img(shadow, new Color(0f, 0f, 0f, alpha), Sprites.Shadow(), raycast: false);
        shadow.SetAsFirstSibling();
        return image;
    }

    /// <summary>
    /// Small bold uppercase heading with wide letter spacing. The text is upper-cased with the
    /// invariant culture so the result does not depend on the player's locale; null becomes empty.
    /// </summary>
    internal static RectTransform SectionLabel(Transform parent, string text)
    {
        var tmp = Text(parent, (text ?? string.Empty).ToUpperInvariant(), 13f, Theme.Text2, true);
        tmp.characterSpacing = 4f;
        tmp.name = "SectionLabel";
        return tmp.rectTransform;
    }

    /// <summary>
    /// Builds a settings line with a label column on the left and returns the right-aligned Slot,
    /// where the caller places the control. The label column fills the free width, which pushes the
    /// slot to the right edge.
    /// </summary>
    internal static RectTransform SettingRow(Transform parent, string label, string hint = null)
    {
        var row = HStack(parent, 16f);
        row.name = "SettingRow";
        row.gameObject.AddComponent<LayoutElement>().minHeight = 48f;
        var left = VStack(row, 2f);
        left.name = "Label";
        Align(left, TextAnchor.MiddleLeft);
        Fill(left);
        Text(left, label, 15f, Theme.Text);
        // The hint line is wrapped and only created when a hint is given, so a row without one
        // keeps a single line of text.
        if (!string.IsNullOrEmpty(hint))
            Wrap(Text(left, hint, 12f, Theme.Text3));
        var slot = HStack(row, 8f, TextAnchor.MiddleRight);
        slot.name = "Slot";
        return slot;
    }

    /// <summary>
    /// Builds a full-width tappable card row and returns its inner Content stack for the caller to
    /// fill. The chevron is added after Content, so it sits at the right edge.
    /// </summary>
    internal static RectTransform Row(
        Transform parent,
        Action onClick,
        float minHeight = 56f,
        bool chevron = true,
        string where = "row")
    {
        var row = HStack(parent, 12f);
        row.name = "Row";
        Pad(row, 16, 16, 0, 0);
        row.gameObject.AddComponent<LayoutElement>().minHeight = minHeight;

        var image = Img(row, Theme.Card, Sprites.Rounded(16), raycast: true);
        AddOutline(row, 16, Theme.Border);
        var left = HStack(row, 12f);
        left.name = "Content";
        Fill(left);

        if (chevron)
        {
            var icon = Icon(row, "chevron-right", 16f, Theme.Text3);
            icon.name = "Chevron";
        }

        // The Button sits on the row itself and tints the card image, so a tap anywhere on the
        // row, including the chevron, triggers onClick.
        var button = row.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        Tint(button, Theme.Card, Theme.Lighten(Theme.Card, 0.04f), Theme.Lighten(Theme.Card, 0.08f));
        OnClick(button, onClick, where);
        ControlLoop.RegisterPress(button, row);
        return left;
    }

    /// <summary>
    /// Builds a circular face picture: a circle-masked fallback fill, a photo layer that starts
    /// hidden, and a ring drawn on top. FaceCircleControl.SetFace then applies the given sprite.
    /// </summary>
    internal static FaceCircleControl FaceCircle(Transform parent, Sprite face, Color ringColor, float size)
    {
        var root = Node("FaceCircle", parent);
        root.sizeDelta = new Vector2(size, size);
        Size(root, size, size);
        var maskRt = Node("Mask", root);
        Stretch(maskRt, 0, 0, 0, 0);
        var fallback = Img(maskRt, Theme.Card2, Sprites.Circle());
        // The mask graphic stays visible so the Card2 circle shows through wherever the photo does
        // not cover it.
        maskRt.gameObject.AddComponent<Mask>().showMaskGraphic = true;
        var photoRt = Node("Photo", maskRt);
        Stretch(photoRt, 0, 0, 0, 0);
        var photo = Img(photoRt, Color.white);
        photo.preserveAspect = false;
        photo.enabled = false;
        // Half the size is used as the outline's corner radius so the rounded outline becomes a
        // full circle; size 48 gives 24, and the minimum is 1. The ring stroke is 3.
        var ringPad = Mathf.Max(1, Mathf.RoundToInt(size / 2f));
        var ringRt = Node("Ring", root);
        Stretch(ringRt, 0, 0, 0, 0);
        var ring = Img(ringRt, ringColor, Sprites.RoundedOutline(ringPad, Mathf.RoundToInt(3f)), raycast: false);
        ring.raycastTarget = false;
        var control = new FaceCircleControl(root, fallback, photo, ring);
        control.SetFace(face);
        return control;
    }

    /// <summary>
    /// Builds a 44-high labelled button in one of the ButtonStyle colour schemes, with an optional
    /// icon before the label. The children are named Icon and Label so SetButtonText, SetButtonIcon
    /// and SetButtonTint can find them later.
    /// </summary>
    internal static Button Button(Transform parent, string label, ButtonStyle style, Action onClick, string icon = null, float minWidth = 0f)
    {
        var root = HStack(parent, 8f, TextAnchor.MiddleCenter);
        root.name = "Button";
        Pad(root, 16, 16, 0, 0);
        var le = root.gameObject.AddComponent<LayoutElement>();
        le.minHeight = 44f;
        le.preferredHeight = 44f;
        if (minWidth > 0f)
            le.minWidth = minWidth;
        // The base image is white so its colour comes entirely from the Tint transition set below.
        var graphic = Img(root, Color.white, Sprites.Rounded(12), raycast: true);
        ButtonColors(style, out var normal, out var hover, out var pressed, out var foreground);
        // Only Secondary gets an outline; the other styles rely on their fill colour.
        if (style == ButtonStyle.Secondary)
            AddOutline(root, 12, Theme.Border);
        if (!string.IsNullOrEmpty(icon))
        {
            var iconImage = Icon(root, icon, 16f, foreground);
            iconImage.name = "Icon";
        }
        var text = Text(root, label, 15f, foreground, true, TextAlignmentOptions.Center);
        text.name = "Label";
        var button = root.gameObject.AddComponent<Button>();
        button.targetGraphic = graphic;
        Tint(button, normal, hover, pressed);
        // Exceptions from the click are logged under "button." plus the label, which shows which
        // button failed.
        OnClick(button, onClick, "button." + label);
        ControlLoop.RegisterPress(button, root);
        return button;
    }

    /// <summary>
    /// Replaces the text of a button made by Button or DangerConfirm. It looks only at the direct
    /// child named Label and does nothing if that child or its text component is missing.
    /// </summary>
    internal static void SetButtonText(Button button, string label)
    {
        if (Dead(button))
            return;
        var labelRt = button.transform.Find("Label");
        var tmp = Dead(labelRt) ? null : labelRt.GetComponent<TextMeshProUGUI>();
        if (!Dead(tmp))
            tmp.text = label ?? string.Empty;
    }

    /// <summary>
    /// Swaps the icon sprite on a button's direct child named Icon. A button made without an icon
    /// has no such child and is left unchanged.
    /// </summary>
    internal static void SetButtonIcon(Button button, string icon)
    {
        if (Dead(button))
            return;
        var iconRt = button.transform.Find("Icon");
        if (!Dead(iconRt))
            SetIcon(iconRt.GetComponent<Image>(), icon);
    }

    /// <summary>
    /// Recolours only the Icon child; the label colour stays as set at creation.
    /// </summary>
    internal static void SetButtonTint(Button button, Color color)
    {
        if (Dead(button))
            return;
        var iconRt = button.transform.Find("Icon");
        if (!Dead(iconRt))
            iconRt.GetComponent<Image>().color = color;
    }

    /// <summary>
    /// Square button holding only a centred glyph, transparent until hovered or pressed.
    /// </summary>
    internal static Button IconButton(Transform parent, string icon, Action onClick, Color? tint = null, float size = 32f)
    {
        var root = Node("IconButton", parent);
        root.sizeDelta = new Vector2(size, size);
        Size(root, size, size);
        var graphic = Img(root, Color.white, Sprites.Rounded(12), raycast: true);
        // The glyph is 56% of the button size, rounded; the default 32 gives 17.92, rounded to 18.
        var glyph = Mathf.Round(size * 0.56f);
        var image = Icon(root, icon, glyph, tint ?? Theme.Text2);
        image.name = "Icon";
        var iconRt = image.rectTransform;
        // The icon is centred by its anchors because the root has no layout group to position it.
        iconRt.anchorMin = new Vector2(0.5f, 0.5f);
        iconRt.anchorMax = new Vector2(0.5f, 0.5f);
        iconRt.pivot = new Vector2(0.5f, 0.5f);
        iconRt.anchoredPosition = Vector2.zero;
        var button = root.gameObject.AddComponent<Button>();
        button.targetGraphic = graphic;
        Tint(button, Theme.Clear, Theme.HoverWash, Theme.PressWash);
        OnClick(button, onClick, "iconbutton." + icon);
        ControlLoop.RegisterPress(button, root);
        return button;
    }

    /// <summary>
    /// Builds a danger-coloured button whose presses go to ConfirmButton.Press; the control gets
    /// both the normal and the confirm label. No Tint is applied here, so the control itself
    /// handles the button's look.
    /// </summary>
    internal static ConfirmButton DangerConfirm(Transform parent, string label, string confirmLabel, Action onConfirmed)
    {
        var root = HStack(parent, 8f, TextAnchor.MiddleCenter);
        root.name = "DangerConfirm";
        Pad(root, 16, 16, 0, 0);
        Size(root, height: 44f);
        var graphic = Img(root, Color.white, Sprites.Rounded(12), raycast: true);
        var text = Text(root, label, 15f, Theme.Danger, true, TextAlignmentOptions.Center);
        text.name = "Label";
        var button = root.gameObject.AddComponent<Button>();
        button.targetGraphic = graphic;
        var control = new ConfirmButton(root, button, text, label, confirmLabel, onConfirmed);
        OnClick(button, control.Press, "confirm." + label);
        ControlLoop.RegisterPress(button, root);
        return control;
    }

    /// <summary>
    /// Picks the fill colours and the foreground colour for a style. Hover lightens by 0.06 and
    /// press darkens by 0.10, except Ghost, which uses fixed wash colours; Secondary and any other
    /// value take the default Raised scheme.
    /// </summary>
    private static void ButtonColors(ButtonStyle style, out Color normal, out Color hover, out Color pressed, out Color foreground)
    {
        switch (style)
        {
            case ButtonStyle.Primary:
                normal = Theme.Gold;
                hover = Theme.Lighten(Theme.Gold, 0.06f);
                pressed = Theme.Darken(Theme.Gold, 0.10f);
                foreground = Theme.OnAccent;
                break;
            case ButtonStyle.Danger:
                normal = Theme.Danger;
                hover = Theme.Lighten(Theme.Danger, 0.06f);
                pressed = Theme.Darken(Theme.Danger, 0.10f);
                foreground = Color.white;
                break;
            case ButtonStyle.Ghost:
                normal = Theme.Clear;
                hover = Theme.HoverWash;
                pressed = Theme.PressWash;
                foreground = Theme.Text2;
                break;
            default:
                normal = Theme.Raised;
                hover = Theme.Lighten(Theme.Raised, 0.06f);
                pressed = Theme.Darken(Theme.Raised, 0.10f);
                foreground = Theme.Text;
                break;
        }
    }

    /// <summary>
    /// Builds a small non-interactive pill tag with a 16% alpha tint of the colour behind the text.
    /// Chip.Set applies the text, colour and fill state after the control is built.
    /// </summary>
    internal static Chip Chip(Transform parent, string text, Color color, bool filled = false)
    {
        var root = HStack(parent, 4f, TextAnchor.MiddleCenter);
        root.name = "Chip";
        Pad(root, 10, 10, 0, 0);
        Size(root, height: 26f);
        var background = Img(root, Theme.WithAlpha(color, 0.16f), Sprites.Pill(), raycast: false);
        var label = Text(root, text, 12f, color, true, TextAlignmentOptions.Center);
        label.name = "Label";
        var chip = new Chip(root, background, label, null, null, null, false);
        chip.Set(text, color, filled);
        return chip;
    }

    /// <summary>
    /// Builds a selectable pill with a separate outline and a hidden Count label. Chip.SetSelected
    /// applies the initial selection before the click listener is attached.
    /// </summary>
    internal static Chip FilterChip(Transform parent, string text, bool selected, Action onClick)
    {
        var root = HStack(parent, 6f, TextAnchor.MiddleCenter);
        root.name = "FilterChip";
        Pad(root, 14, 14, 0, 0);
        Size(root, height: 32f);
        var background = Img(root, Color.white, Sprites.Pill(), raycast: true);
        // The outline is created before the label and then moved to first sibling with
        // ignoreLayout, so it is drawn beneath the label and does not take part in the stack
        // layout.
        var outlineRt = Node("Outline", root);
        var outline = Img(outlineRt, Theme.Border, Sprites.RoundedOutline(16, 1), raycast: false);
        Stretch(outlineRt, 0, 0, 0, 0);
        outlineRt.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        outlineRt.SetAsFirstSibling();
        var label = Text(root, text, 13f, Theme.Text2, true, TextAlignmentOptions.Center);
        label.name = "Label";
        var count = Text(root, string.Empty, 13f, Theme.Text3, true, TextAlignmentOptions.Center);
        count.name = "Count";
        count.gameObject.SetActive(false);
        var button = root.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        var chip = new Chip(root, background, label, count, outline, button, true);
        chip.Set(text, Theme.Gold, false);
        chip.SetSelected(selected);
        OnClick(button, onClick, "filterchip." + text);
        ControlLoop.RegisterPress(button, root);
        return chip;
    }

    /// <summary>
    /// Builds a 40 by 24 pill switch with an 18-unit knob anchored at the left middle.
    /// SwitchControl moves the knob and colours the track. Clicks call Toggle.
    /// </summary>
    internal static SwitchControl Switch(Transform parent, bool value, Action<bool> onChanged)
    {
        var root = Node("Switch", parent);
        root.sizeDelta = new Vector2(40f, 24f);
        Size(root, 40f, 24f);
        var track = Img(root, Theme.SwitchOff, Sprites.Pill(), raycast: true);
        var knobRt = Node("Knob", root);
        knobRt.anchorMin = new Vector2(0f, 0.5f);
        knobRt.anchorMax = new Vector2(0f, 0.5f);
        knobRt.pivot = new Vector2(0.5f, 0.5f);
        knobRt.sizeDelta = new Vector2(18f, 18f);
        var knob = Img(knobRt, Theme.KnobOff, Sprites.Circle(), raycast: false);
        var button = root.gameObject.AddComponent<Button>();
        button.targetGraphic = track;
        // The button's own transition is off so it cannot override the track colour that
        // SwitchControl sets.
        button.transition = Selectable.Transition.None;
        var nav = button.navigation;
        nav.mode = Navigation.Mode.None;
        button.navigation = nav;
        var control = new SwitchControl(root, button, track, knobRt, knob, onChanged);
        // The starting value is applied without animation and before the click listener exists, so
        // the switch appears already in its state.
        control.Set(value, animate: false);
        OnClick(button, control.Toggle, "switch");
        ControlLoop.RegisterPress(button, root);
        return control;
    }

    /// <summary>
    /// Builds a minus / value / plus control. The value label autosizes between 11 and 15 points to
    /// fit within 64 to 84 units of width. The buttons call Stepper.Click with -1 or +1, and next,
    /// format, min and max are handed to the Stepper.
    /// </summary>
    internal static Stepper Stepper(Transform parent, float value, float min, float max, Func<float, int, float> next, Func<float, string> format, Action<float> onChanged)
    {
        var row = HStack(parent, 0f, TextAnchor.MiddleCenter);
        row.name = "Stepper";
        Pad(row, 2, 2, 2, 2);
        Size(row, height: 40f);
        Img(row, Theme.Raised, Sprites.Rounded(12), raycast: true);
        var minus = StepperButton(row, "minus", out var minusIcon);
        var valueText = Text(row, string.Empty, 15f, Theme.Text, true, TextAlignmentOptions.Center);
        valueText.name = "Value";
        // Called with only -1 values, so it only gets or adds the LayoutElement, whose widths are
        // set on the next lines.
        var valueLayout = Size(valueText, flexibleWidth: -1f);
        valueLayout.minWidth = 64f;
        valueLayout.preferredWidth = 84f;
        valueText.enableAutoSizing = true;
        valueText.fontSizeMin = 11f;
        valueText.fontSizeMax = 15f;
        var plus = StepperButton(row, "plus", out var plusIcon);
        var stepper = new Stepper(row, minus, plus, minusIcon, plusIcon, valueText, value, min, max, next, format, onChanged);
        // The click handlers are attached here, not in StepperButton, because they need the
        // Stepper, which can only be built once both buttons exist.
        OnClick(minus, () => stepper.Click(-1), "stepper.minus");
        OnClick(plus, () => stepper.Click(1), "stepper.plus");
        ControlLoop.RegisterStepper(stepper);
        return stepper;
    }

    /// <summary>
    /// Makes one 32 by 32 stepper button with a centred icon. The node is named Minus only when
    /// icon is exactly "minus" and Plus otherwise.
    /// </summary>
    private static Button StepperButton(Transform parent, string icon, out Image iconImage)
    {
        var root = Node(icon == "minus" ? "Minus" : "Plus", parent);
        Size(root, 32f, 32f);
        var graphic = Img(root, Theme.Card2, Sprites.Rounded(8), raycast: true);
        iconImage = Icon(root, icon, 16f, Theme.Text2);
        var iconRt = iconImage.rectTransform;
        iconRt.anchorMin = new Vector2(0.5f, 0.5f);
        iconRt.anchorMax = new Vector2(0.5f, 0.5f);
        iconRt.anchoredPosition = Vector2.zero;
        var button = root.gameObject.AddComponent<Button>();
        button.targetGraphic = graphic;
        Tint(button, Theme.Card2, Theme.Lighten(Theme.Card2, 0.06f), Theme.Lighten(Theme.Card2, 0.10f));
        ControlLoop.RegisterPress(button, root);
        return button;
    }

    /// <summary>
    /// Builds a segmented picker: one button per option plus a sliding Thumb that Segmented
    /// positions. A null options array gives a picker with no segments.
    /// </summary>
    internal static Segmented Segmented(Transform parent, string[] options, int selected, Action<int> onChanged, Color? accent = null)
    {
        if (options == null)
            options = Array.Empty<string>();
        var root = HStack(parent, 0f, TextAnchor.MiddleLeft);
        root.name = "Segmented";
        Pad(root, 3, 3, 3, 3);
        Size(root, height: 32f);
        Img(root, Theme.Raised, Sprites.Rounded(12), raycast: true);
        var thumb = Node("Thumb", root);
        // The thumb ignores layout and is anchored to the left, full height minus 6, which matches
        // the 3-unit top and bottom padding. It starts with zero width until Segmented sizes it.
        thumb.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        thumb.anchorMin = new Vector2(0f, 0f);
        thumb.anchorMax = new Vector2(0f, 1f);
        thumb.pivot = new Vector2(0f, 0.5f);
        thumb.sizeDelta = new Vector2(0f, -6f);
        thumb.anchoredPosition = Vector2.zero;
        var thumbColor = accent.HasValue ? Theme.WithAlpha(accent.Value, 0.18f) : Theme.Lighten(Theme.Raised, 0.10f);
        Img(thumb, thumbColor, Sprites.Rounded(8), raycast: false);
        var segments = new RectTransform[options.Length];
        var labels = new TextMeshProUGUI[options.Length];
        // Declared before the loop so the click closures can capture it. It is assigned after the
        // loop, and control?. makes any click before then do nothing.
        Segmented control = null;
        for (var i = 0; i < options.Length; i++)
        {
            var segment = HStack(root, 0f, TextAnchor.MiddleCenter);
            segment.name = "Segment" + i;
            Pad(segment, 14, 14, 0, 0);
            Size(segment, height: 26f);
            var background = Img(segment, Color.white, Sprites.Rounded(8), raycast: true);
            labels[i] = Text(segment, options[i], 13f, Theme.Text2, true, TextAlignmentOptions.Center);
            var button = segment.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            Tint(button, Theme.Clear, new Color(1f, 1f, 1f, 0.04f), new Color(1f, 1f, 1f, 0.07f));
            // Copies the loop variable so each closure reports its own segment index rather than
            // the final loop value.
            var index = i;
            OnClick(button, () => control?.Choose(index), "segmented");
            segments[i] = segment;
        }
        control = new Segmented(root, thumb, segments, labels, selected, accent ?? Theme.Text, onChanged);
        return control;
    }

    /// <summary>
    /// Builds a closed dropdown field showing the placeholder and a chevron. Options are passed as
    /// a function rather than an array, and clicks call Dropdown.Open.
    /// </summary>
    internal static Dropdown Dropdown(Transform parent, Func<string[]> options, int selected, Action<int> onChanged, string placeholder = "Choose…")
    {
        var root = HStack(parent, 8f, TextAnchor.MiddleLeft);
        root.name = "Dropdown";
        Pad(root, 14, 10, 0, 0);
        var le = Size(root, height: 40f);
        le.minWidth = 160f;
        var background = Img(root, Color.white, Sprites.Rounded(12), raycast: true);
        AddOutline(root, 12, Theme.Border);
        var label = Text(root, placeholder, 15f, Theme.Text3);
        label.name = "Label";
        label.richText = false;
        // The label takes the free width so the chevron stays at the right edge.
        Fill(label);
        var icon = Icon(root, "chevron-right", 16f, Theme.Text2);
        icon.name = "Chevron";
        var button = root.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        Tint(button, Theme.Raised, Theme.Lighten(Theme.Raised, 0.06f), Theme.Darken(Theme.Raised, 0.10f));
        var dropdown = new Dropdown(root, button, label, options, selected, onChanged, placeholder);
        OnClick(button, dropdown.Open, "dropdown");
        return dropdown;
    }

    /// <summary>
    /// Builds a single-line TMP input field inside a rounded, outlined box. Focus changes go to
    /// TextField.OnFocusChanged, and submit calls onSubmit with exceptions logged.
    /// </summary>
    internal static TextField TextField(Transform parent, string value, string placeholder, int maxLength, Action<string> onSubmit)
    {
        var root = Node("TextField", parent);
        var le = Size(root, height: 40f, flexibleWidth: 1f);
        le.minWidth = 160f;
        Img(root, Theme.Raised, Sprites.Rounded(12), raycast: true);
        var outline = AddOutline(root, 12, Theme.Border);

        var viewport = Node("Viewport", root);
        // The viewport is inset 12 units horizontally and 2 vertically and clips the text, so long
        // input scrolls inside the box instead of spilling out.
        Stretch(viewport, 12f, 12f, 2f, 2f);
        ClipChildren(viewport, false);

        var text = Text(viewport, string.Empty, 15f, Theme.Text);
        text.name = "Text";
        // Overflow replaces Text's ellipsis default, since an ellipsis in an editable field would
        // hide typed characters.
        text.overflowMode = TextOverflowModes.Overflow;
        Stretch(text.rectTransform, 0, 0, 0, 0);

        var placeholderText = Text(viewport, placeholder ?? string.Empty, 15f, Theme.Text3);
        placeholderText.name = "Placeholder";
        Stretch(placeholderText.rectTransform, 0, 0, 0, 0);

        var input = root.gameObject.AddComponent<TMP_InputField>();
        input.textViewport = viewport;
        input.textComponent = text;
        input.placeholder = placeholderText;
        input.fontAsset = text.font;
        input.pointSize = 15f;
        input.lineType = TMP_InputField.LineType.SingleLine;
        input.contentType = TMP_InputField.ContentType.Standard;
        // TMP treats a character limit of 0 as no limit, so a negative maxLength is clamped to 0
        // and allows any length.
        input.characterLimit = Mathf.Max(0, maxLength);
        input.richText = false;
        input.caretColor = Theme.Gold;
        input.selectionColor = Theme.WithAlpha(Theme.Gold, 0.35f);
        input.customCaretColor = true;
        input.transition = Selectable.Transition.None;
        var nav = input.navigation;
        nav.mode = Navigation.Mode.None;
        input.navigation = nav;
        // The initial text is assigned only after the component, placeholder and limits are set
        // up.
        input.text = value ?? string.Empty;

        var field = new TextField(root, input, outline);
        input.onSelect.AddListener((Action<string>)((_) => field.OnFocusChanged(true)));
        input.onDeselect.AddListener((Action<string>)((_) => field.OnFocusChanged(false)));
        // Ending an edit also reports lost focus, in addition to deselection.
        input.onEndEdit.AddListener((Action<string>)((_) => field.OnFocusChanged(false)));
        // Submitting clears focus first, then hands over the text with null turned into empty; a
        // null onSubmit only clears focus.
        input.onSubmit.AddListener((Action<string>)((submitted) =>
        {
            field.OnFocusChanged(false);
            if (onSubmit == null)
                return;
            try
            {
                onSubmit(submitted ?? string.Empty);
            }
            catch (Exception ex)
            {
                AppLog.Error("textfield.submit", ex);
            }
        }));
        return field;
    }

    /// <summary>
    /// Builds a thin track with a fill anchored at the left edge that starts at zero width.
    /// ProgressBar.Set applies the initial value without animation.
    /// </summary>
    internal static ProgressBar Progress(Transform parent, float value01, Color color, float height = 4f)
    {
        var root = Node("Progress", parent);
        Size(root, height: height);
        Img(root, Theme.Track, Sprites.Pill());
        var fillRt = Node("Fill", root);
        fillRt.anchorMin = Vector2.zero;
        fillRt.anchorMax = new Vector2(0f, 1f);
        fillRt.offsetMin = Vector2.zero;
        fillRt.offsetMax = Vector2.zero;
        var fill = Img(fillRt, color, Sprites.Pill());
        var bar = new ProgressBar(root, fillRt, fill, color);
        bar.Set(value01, color, animate: false);
        return bar;
    }

    /// <summary>
    /// Builds a round badge with coloured initials on an 18% alpha tint of the role colour.
    /// Avatar.Set applies both afterwards.
    /// </summary>
    internal static Avatar Avatar(Transform parent, string initials, Color roleColor, float size = 36f)
    {
        var root = Node("Avatar", parent);
        root.sizeDelta = new Vector2(size, size);
        Size(root, size, size);
        var background = Img(root, Theme.WithAlpha(roleColor, 0.18f), Sprites.Circle());
        // The font size is 36% of the badge size, rounded; the default 36 gives 12.96, rounded to
        // 13. Overflow stops short initials being cut to an ellipsis.
        var text = Text(root, initials, Mathf.Round(size * 0.36f), roleColor, true, TextAlignmentOptions.Center);
        text.overflowMode = TextOverflowModes.Overflow;
        Stretch(text.rectTransform, 0, 0, 0, 0);
        var avatar = new Avatar(root, background, text);
        avatar.Set(initials, roleColor);
        return avatar;
    }

    /// <summary>
    /// Builds a full-width notice row with an icon and wrapped text. The background starts clear,
    /// and Banner.Set applies the text and the colours for the kind.
    /// </summary>
    internal static Banner Banner(Transform parent, string text, BannerKind kind)
    {
        var row = HStack(parent, 10f, TextAnchor.MiddleLeft);
        row.name = "Banner";
        Pad(row, 14, 14, 10, 10);
        row.gameObject.AddComponent<LayoutElement>().minHeight = 40f;
        var background = Img(row, Color.clear, Sprites.Rounded(12), raycast: false);
        var edge = AddOutline(row, 12, Theme.Border);
        var icon = Icon(row, Theme.BannerIcon(kind), 16f, Theme.BannerColor(kind));
        var label = Wrap(Text(row, text, 13f, Theme.Text));
        Fill(label);
        var banner = new Banner(row, background, edge, icon, label);
        banner.Set(text, kind);
        return banner;
    }

    /// <summary>
    /// Builds a centred placeholder for an empty list: a 64-unit circular badge with a 28-unit
    /// icon, a title, an optional wrapped body, and an optional primary button.
    /// </summary>
    internal static RectTransform EmptyState(Transform parent, string icon, string title, string body,
        string actionLabel = null, Action action = null)
    {
        var root = VStack(parent, 10f, 24, 24, 40, 40);
        root.name = "EmptyState";
        var layout = root.gameObject.GetComponent<VerticalLayoutGroup>();
        layout.childAlignment = TextAnchor.MiddleCenter;
        // Children keep their own preferred widths instead of stretching across the stack, so the
        // badge and button stay compact and centred.
        layout.childForceExpandWidth = false;
        var badge = Node("Badge", root);
        badge.sizeDelta = new Vector2(64f, 64f);
        Size(badge, 64f, 64f);
        Img(badge, Theme.Raised, Sprites.Circle());
        var glyph = Icon(badge, icon, 28f, Theme.Text2);
        var glyphRt = glyph.rectTransform;
        glyphRt.anchorMin = new Vector2(0.5f, 0.5f);
        glyphRt.anchorMax = new Vector2(0.5f, 0.5f);
        glyphRt.anchoredPosition = Vector2.zero;
        Spacer(root, 4f);
        var titleText = Text(root, title, 16f, Theme.Text, true, TextAlignmentOptions.Center);
        titleText.name = "Title";
        if (!string.IsNullOrEmpty(body))
        {
            var bodyText = Wrap(Text(root, body, 13f, Theme.Text2, false, TextAlignmentOptions.Center));
            bodyText.name = "Body";
            // A preferred width of 300 gives the wrapped body text a line length to wrap at.
            Size(bodyText).preferredWidth = 300f;
        }
        // The action button is added only when both a label and an action are given.
        if (!string.IsNullOrEmpty(actionLabel) && action != null)
        {
            Spacer(root, 6f);
            Button(root, actionLabel, ButtonStyle.Primary, action, minWidth: 120f);
        }
        return root;
    }

    /// <summary>
    /// A 1-unit-high line in the border colour, sized by its LayoutElement.
    /// </summary>
    internal static RectTransform Divider(Transform parent)
    {
        var rt = Node("Divider", parent);
        Size(rt, height: 1f);
        Img(rt, Theme.Border);
        return rt;
    }

    /// <summary>
    /// Empty node whose only effect is a fixed height inside a layout group.
    /// </summary>
    internal static RectTransform Spacer(Transform parent, float height)
    {
        var rt = Node("Spacer", parent);
        Size(rt, height: height);
        return rt;
    }

    /// <summary>
    /// Dims and disables a control through a CanvasGroup. When a reason is given, it also lays an
    /// invisible click catcher over the control, and tapping it shows the reason as a warning
    /// toast.
    /// </summary>
    internal static void SetInteractable(Component control, bool interactable, string reasonIfDisabled = null)
    {
        if (Dead(control))
            return;
        var go = control.gameObject;
        var group = go.GetComponent<CanvasGroup>();
        if (Dead(group))
        {
            // A control that never had a CanvasGroup was never disabled here, so making it
            // interactable needs no change.
            if (interactable)
                return;
            group = go.AddComponent<CanvasGroup>();
        }
        group.alpha = interactable ? 1f : 0.45f;
        group.interactable = interactable;
        // Raycasts stay blocked even when disabled so taps reach the catcher instead of whatever
        // lies behind the control.
        group.blocksRaycasts = true;
        var catcher = go.transform.Find(DisabledCatcherName);
        // Enabling, or disabling without a reason, hides any existing catcher, so an old message
        // cannot reappear.
        if (interactable || string.IsNullOrEmpty(reasonIfDisabled))
        {
            if (!Dead(catcher))
                catcher.gameObject.SetActive(false);
            return;
        }

        var instanceId = go.GetInstanceID();
        if (!DisabledReasons.TryGetValue(instanceId, out var holder))
        {
            holder = new ReasonHolder();
            DisabledReasons[instanceId] = holder;
        }
        // Updating the shared holder also changes the message of a catcher made on an earlier
        // call.
        holder.Text = reasonIfDisabled;
        if (!Dead(catcher))
        {
            catcher.gameObject.SetActive(true);
            // Moving the catcher to last sibling keeps it drawn above, and hit before, children
            // added since it was made.
            catcher.SetAsLastSibling();
            return;
        }
        var hit = Node(DisabledCatcherName, go.transform);
        Stretch(hit, 0, 0, 0, 0);
        hit.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        // The catcher image is fully transparent but raycast-enabled, so it receives taps without
        // being seen.
        Img(hit, new Color(0f, 0f, 0f, 0f), null, raycast: true);
        var hitGroup = hit.gameObject.AddComponent<CanvasGroup>();
        // ignoreParentGroups lets the catcher's button stay interactable even though the parent
        // CanvasGroup just turned interactable off.
        hitGroup.ignoreParentGroups = true;
        hitGroup.interactable = true;
        hitGroup.blocksRaycasts = true;
        var button = hit.gameObject.AddComponent<Button>();
        button.transition = Selectable.Transition.None;
        var navigation = button.navigation;
        navigation.mode = Navigation.Mode.None;
        button.navigation = navigation;
        var captured = holder;
        OnClick(button, () => AppShell.Current?.Toast(captured.Text, ToastKind.Warn), "disabled.reason");
    }

    /// <summary>
    /// Same as the Component overload, applied to the control's Root; a null control is ignored.
    /// </summary>
    internal static void SetInteractable(IControl control, bool interactable, string reasonIfDisabled = null)
    {
        if (control != null)
            SetInteractable(control.Root, interactable, reasonIfDisabled);
    }

    /// <summary>
    /// Calls SetActive only when the requested state differs from the current activeSelf; a dead
    /// target is skipped.
    /// </summary>
    internal static void SetActive(Component target, bool active)
    {
        if (!Dead(target) && target.gameObject.activeSelf != active)
            target.gameObject.SetActive(active);
    }

    /// <summary>
    /// Same as the Component overload, applied to the control's Root; a null control is ignored.
    /// </summary>
    internal static void SetActive(IControl control, bool active)
    {
        if (control != null)
            SetActive(control.Root, active);
    }

    /// <summary>
    /// Empties the disabled-reason map; existing catchers keep the holder they captured.
    /// </summary>
    internal static void Reset() => DisabledReasons.Clear();
}
