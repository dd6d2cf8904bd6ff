/*
 * Builds and animates three transient UI pieces on one overlay layer: a bottom modal sheet, a
 * dropdown list pinned to an anchor, and a single reusable toast. The toast is built once in the
 * constructor and shown or hidden as needed. Sheets and dropdowns are created on each open and
 * destroyed on close, and opening either one first closes any open dropdown. Every open, and every
 * toast, moves the toast to the last sibling so it draws above the rest. Sheet content comes from
 * an IAppSheet whose Build, Refresh and OnClose run through the shell's RunGuarded, and Tick must
 * be called every frame for a toast to expire.
 */
using System;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace TheRegulars.Phone;

// Dropdowns, the modal sheet and toasts. Never touches game state.
internal sealed class Overlay
{
    /// <summary>
    /// The panel is this much taller than the sheet height, and the content is inset from the top
    /// by the same amount, so the rounded top band holds only the grab handle.
    /// </summary>
    private const float SheetTopOverhang = 16f;
    /// <summary>
    /// Dropdown height is options × 40 + 8, capped at 320: seven options give 288, while eight give
    /// 328 and are capped, so the list scrolls.
    /// </summary>
    private const float DropdownRowHeight = 40f;
    private const float DropdownMaxHeight = 320f;

    /// <summary>
    /// Supplies the height used for sheet sizing and the RunGuarded wrapper, and is passed to each
    /// sheet's Build.
    /// </summary>
    private readonly AppShell _shell;

    internal RectTransform Layer { get; }

    // ---- sheet --------------------------------------------------------------------------
    private RectTransform _sheetRoot;
    private CanvasGroup _backdrop;
    private RectTransform _sheetPanel;
    private Il2CppTMPro.TextMeshProUGUI _sheetTitle;
    private ScrollRect _sheetScroll;
    /// <summary>
    /// A non-null value means a sheet is logically open; the close paths clear it before calling
    /// OnClose, so a nested close call returns early.
    /// </summary>
    private IAppSheet _sheet;
    /// <summary>
    /// Set on every open and read by ClosedY, so the closed offset always matches the panel that is
    /// currently built.
    /// </summary>
    private float _sheetHeight;

    internal IAppSheet Sheet => _sheet;
    internal bool HasSheet => _sheet != null;

    // ---- dropdown -----------------------------------------------------------------------
    private RectTransform _dropdownRoot;

    // ---- toast --------------------------------------------------------------------------
    private RectTransform _toast;
    private CanvasGroup _toastGroup;
    private Image _toastIcon;
    private Il2CppTMPro.TextMeshProUGUI _toastText;
    private LayoutElement _toastTextSize;
    /// <summary>
    /// Seconds left before the fade-out starts; Tick counts it down only while _toastShowing is
    /// set.
    /// </summary>
    private float _toastHoldLeft;
    private bool _toastShowing;

    internal Overlay(AppShell shell, RectTransform parent)
    {
        _shell = shell;
        Layer = Ui.Node("Overlay", parent);
        Ui.Stretch(Layer);
        BuildToast();
    }

    // ---- sheet open/close ---------------------------------------------------------------

    internal void OpenSheet(IAppSheet sheet)
    {
        // A null sheet is ignored, and any sheet already open stays as it is.
        if (sheet == null) return;
        CloseDropdown();
        // A second open replaces the current sheet with no close animation, but the old sheet's
        // OnClose still runs.
        if (_sheet != null || !Ui.Dead(_sheetRoot)) CloseSheetImmediate();
        _sheet = sheet;
        // Examples: a shell height of 600 gives 492, a height of 300 gives 246 (raised to 280),
        // and a height of 1000 gives 820 (capped at 720).
        _sheetHeight = Mathf.Clamp(0.82f * _shell.Height, 280f, 720f);

        _sheetRoot = Ui.Node("Sheet", Layer);
        Ui.Stretch(_sheetRoot);

        var backdrop = Ui.Node("Backdrop", _sheetRoot);
        Ui.Stretch(backdrop);
        Ui.Img(backdrop, Color.black, raycast: true);
        // The backdrop starts fully transparent and fades to 0.55 alpha at the end of this method.
        _backdrop = backdrop.gameObject.AddComponent<CanvasGroup>();
        _backdrop.alpha = 0f;
        // The full-screen backdrop button closes the sheet when tapped outside the panel; with no
        // transition, it never tints.
        var backBtn = backdrop.gameObject.AddComponent<Button>();
        backBtn.transition = Selectable.Transition.None;
        // Navigation is a struct, so it is copied, changed and assigned back. Mode None keeps
        // keyboard and gamepad navigation from selecting the backdrop.
        var backNav = backBtn.navigation;
        backNav.mode = Navigation.Mode.None;
        backBtn.navigation = backNav;
        Ui.OnClick(backBtn, () => CloseSheet(), "sheet.backdrop");

        _sheetPanel = Ui.Node("Panel", _sheetRoot);
        _sheetPanel.anchorMin = new Vector2(0, 0);
        _sheetPanel.anchorMax = new Vector2(1, 0);
        _sheetPanel.pivot = new Vector2(0.5f, 0f);
        // The panel is anchored to the bottom edge with a bottom pivot and starts at ClosedY,
        // below the screen; the closing tween slides it up to y = 0.
        _sheetPanel.sizeDelta = new Vector2(0, _sheetHeight + SheetTopOverhang);
        _sheetPanel.anchoredPosition = new Vector2(0, ClosedY());
        Ui.AddShadow(_sheetPanel, 16f, -6f);
        var surfaceNode = Ui.Node("Surface", _sheetPanel);
        Ui.Stretch(surfaceNode);
        Ui.Img(surfaceNode, Theme.Card, Sprites.Rounded(16), raycast: true);

        // Grab handle + the 16px band it covers stay clear of interactive content.
        var content = Ui.Node("Content", _sheetPanel);
        Ui.Stretch(content, top: SheetTopOverhang);
        var handle = Ui.Node("Handle", content);
        handle.anchorMin = new Vector2(0.5f, 1f);
        handle.anchorMax = new Vector2(0.5f, 1f);
        handle.pivot = new Vector2(0.5f, 1f);
        handle.sizeDelta = new Vector2(36f, 4f);
        handle.anchoredPosition = new Vector2(0, -10f);
        Ui.Img(handle, Theme.Border, Sprites.Pill());

        // Header: title + close X.
        var header = Ui.HStack(content, 12f);
        header.name = "Header";
        header.anchorMin = new Vector2(0, 1);
        header.anchorMax = new Vector2(1, 1);
        header.pivot = new Vector2(0.5f, 1);
        header.sizeDelta = new Vector2(0, 56f);
        // The header spans 18 to 74 units below the content top, the 1-unit divider sits at 74,
        // and the scroll area starts at 75.
        header.anchoredPosition = new Vector2(0, -18f);
        Ui.Pad(header, 20, 14);
        _sheetTitle = Ui.Text(header, SafeTitle(sheet), 18f, Theme.Text, true,
            Il2CppTMPro.TextAlignmentOptions.Left);
        // Rich text is off so tag-like characters in titles appear literally.
        _sheetTitle.richText = false;
        Ui.Fill(_sheetTitle);
        Ui.IconButton(header, "x", () => CloseSheet(), Theme.Text2);

        var divider = Ui.Node("Divider", content);
        divider.anchorMin = new Vector2(0, 1);
        divider.anchorMax = new Vector2(1, 1);
        divider.pivot = new Vector2(0.5f, 1);
        divider.sizeDelta = new Vector2(0, 1f);
        divider.anchoredPosition = new Vector2(0, -74f);
        Ui.Img(divider, Theme.Border);

        var scrollArea = Ui.Node("Scroll", content);
        Ui.Stretch(scrollArea, top: 75f);
        var body = Ui.ScrollPage(scrollArea, out _sheetScroll, 20, 20, 16, 24, 12f);
        body.name = "SheetBody";
        // Refresh runs right after Build, so the sheet fills its new content once; failures in
        // either call go through RunGuarded.
        _shell.RunGuarded("sheet.build", () => sheet.Build(body, _shell));
        _shell.RunGuarded("sheet.refresh", sheet.Refresh);

        // Draws the new sheet above earlier layer children; RaiseToast then puts the toast above
        // the sheet.
        _sheetRoot.SetAsLastSibling();
        RaiseToast();

        Tween.Alpha(_backdrop, 0.55f, 0.18f, Ease.OutCubic);
        Tween.Position(_sheetPanel, Vector2.zero, 0.18f, Ease.OutCubic);
    }

    internal void CloseSheet()
    {
        if (_sheet == null) return;
        CloseDropdown();
        TextField.ReleaseTyping();
        // The sheet reference is captured and the field cleared before OnClose, so OpenSheet may
        // be called again from OnClose.
        var current = _sheet;
        _sheet = null;
        _shell.RunGuarded("sheet.close", () => current.OnClose());

        var root = _sheetRoot;
        _sheetRoot = null;
        if (Ui.Dead(root)) return;
        // The root is detached from _sheetRoot at once; this group stops it from taking input
        // while it slides out, and the tween callback destroys it.
        var hold = root.gameObject.AddComponent<CanvasGroup>();
        hold.interactable = false;
        hold.blocksRaycasts = false;

        Tween.Alpha(_backdrop, 0f, 0.16f, Ease.InCubic);
        Tween.Position(_sheetPanel, new Vector2(0, ClosedY()), 0.16f, Ease.InCubic, () =>
        {
            if (!Ui.Dead(root)) UnityEngine.Object.Destroy(root.gameObject);
        });
    }

    // Only touches the text when the title actually changed.
    internal void RefreshSheetTitle()
    {
        if (_sheet == null || Ui.Dead(_sheetTitle)) return;
        string t = SafeTitle(_sheet);
        // An ordinal comparison skips reassigning unchanged text, which would otherwise cause a
        // text rebuild on every refresh.
        if (!string.Equals(t, _sheetTitle.text, StringComparison.Ordinal)) _sheetTitle.text = t;
    }

    internal void RefreshSheet()
    {
        if (_sheet == null) return;
        _shell.RunGuarded("sheet.refresh", _sheet.Refresh);
        RefreshSheetTitle();
    }

    // Immediate teardown — never plays the close animation.
    internal void CloseSheetImmediate()
    {
        // OnClose runs only if a sheet is still set; the root is destroyed either way.
        if (_sheet != null)
        {
            var current = _sheet;
            _sheet = null;
            TextField.ReleaseTyping();
            _shell.RunGuarded("sheet.close", () => current.OnClose());
        }
        if (!Ui.Dead(_sheetRoot)) UnityEngine.Object.Destroy(_sheetRoot.gameObject);
        _sheetRoot = null;
    }

    internal void OpenConfirm(string title, string body, string confirmLabel, Action onConfirm,
        string cancelLabel = "Cancel", bool danger = false)
    {
        // By default the cancel button reads "Cancel" and the confirm button uses the primary
        // style rather than the danger style.
        OpenSheet(new ConfirmSheet(title, body, confirmLabel, cancelLabel, danger, onConfirm));
    }

    // Offscreen by exactly (height + overhang + padding) so the shadow/radius halo never shows.
    private float ClosedY() => -(_sheetHeight + SheetTopOverhang + 40f);

    private static string SafeTitle(IAppSheet sheet)
    {
        // A Title getter that throws or returns null yields an empty title instead of breaking the
        // open or refresh.
        try { return sheet.Title ?? string.Empty; } catch { return string.Empty; }
    }

    // ---- dropdown -----------------------------------------------------------------------

    // Opens under (or above when there is no room below) the anchor, clamped to the screen.
    internal void OpenDropdown(RectTransform anchor, string[] options, int selected, Action<int> onPick)
    {
        CloseDropdown();
        if (Ui.Dead(anchor) || options == null || options.Length == 0) return;

        // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so index 0 is
        // the anchor's minimum corner and index 2 its maximum. Both are converted into Layer
        // space.
        var corners = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
        anchor.GetWorldCorners(corners);
        Vector3 min = Layer.InverseTransformPoint(corners[0]);
        Vector3 max = Layer.InverseTransformPoint(corners[2]);
        Rect r = Layer.rect;
        // The menu is at least 160 units wide, even when the anchor is narrower.
        float width = Mathf.Max(max.x - min.x, 160f);
        float height = Mathf.Min(options.Length * DropdownRowHeight + 8f, DropdownMaxHeight);
        // Example: in a layer from y −400 to 400, with the anchor from −300 to −260 and 10 options
        // (height 320), the space below is 88 and the space above is 648, so the menu opens above.
        // Its top is then at −260 + 6 + 320 = 66.
        float spaceBelow = min.y - r.yMin - 12f;
        float spaceAbove = r.yMax - max.y - 12f;
        bool above = spaceBelow < height && spaceAbove > spaceBelow;
        // The height shrinks to the chosen side's space, but never below 88 units. Lists already
        // shorter than that keep their own height.
        height = Mathf.Min(height, Mathf.Max(above ? spaceAbove : spaceBelow, 88f));
        // Keeps an 8-unit margin on both sides; the menu starts at the anchor's left edge when
        // that fits.
        float left = Mathf.Clamp(min.x, r.xMin + 8f, r.xMax - width - 8f);
        float topLocalY = above ? max.y + 6f + height : min.y - 6f;

        _dropdownRoot = Ui.Node("Dropdown", Layer);
        Ui.Stretch(_dropdownRoot);
        var blocker = Ui.Node("Blocker", _dropdownRoot);
        Ui.Stretch(blocker);
        // Invisible but raycast-eating: taps outside the menu just dismiss it.
        Ui.Img(blocker, new Color(0, 0, 0, 0.01f), raycast: true);
        var blockBtn = blocker.gameObject.AddComponent<Button>();
        blockBtn.transition = Selectable.Transition.None;
        var blockNav = blockBtn.navigation;
        blockNav.mode = Navigation.Mode.None;
        blockBtn.navigation = blockNav;
        Ui.OnClick(blockBtn, CloseDropdown, "dropdown.blocker");

        var panel = Ui.Node("List", _dropdownRoot);
        panel.anchorMin = new Vector2(0.5f, 0.5f);
        panel.anchorMax = new Vector2(0.5f, 0.5f);
        panel.pivot = new Vector2(0f, 1f);
        panel.sizeDelta = new Vector2(width, height);
        // With a centre anchor and a top-left pivot, the Layer-space top-left corner is converted
        // by subtracting the layer rect's centre.
        panel.anchoredPosition = new Vector2(left - r.center.x, topLocalY - r.center.y);
        Ui.AddShadow(panel, 16f, 4f, 0.45f);
        var panelSurface = Ui.Node("Surface", panel);
        Ui.Stretch(panelSurface);
        Ui.Img(panelSurface, Theme.Popover, Sprites.Rounded(12), raycast: true);
        Ui.AddOutline(panelSurface, 12, Theme.Border);

        var list = Ui.ScrollPage(panel, out var scroll, 4, 4, 4, 4, 0f);
        RectTransform selectedRow = null;
        for (int i = 0; i < options.Length; i++)
        {
            var row = Ui.HStack(list, 10f);
            row.name = "Option" + i;
            Ui.Pad(row, 12, 12);
            Ui.Size(row, preferredHeight: DropdownRowHeight);
            var rowImg = Ui.Img(row, Color.white, Sprites.Rounded(8), raycast: true);
            bool chosen = i == selected;
            var label = Ui.Text(row, options[i], 15f, chosen ? Theme.Text : Theme.Text2, chosen,
                Il2CppTMPro.TextAlignmentOptions.Left);
            label.richText = false;
            Ui.Fill(label);
            var check = Ui.Icon(row, "check", 16f, Theme.Gold);
            // The check shows only on the selected row, and only if the icon sprite exists.
            check.enabled = chosen && check.sprite != null;
            var btn = row.gameObject.AddComponent<Button>();
            btn.targetGraphic = rowImg;
            Ui.Tint(btn, chosen ? Theme.DefaultAccent.Item2 : Theme.Clear, Theme.HoverWash, Theme.PressWash);
            // The index is copied because a for-loop variable is shared across iterations; each
            // closure would otherwise see options.Length.
            int index = i;
            // The dropdown closes before onPick runs, so the callback may open another dropdown or
            // a sheet.
            Ui.OnClick(btn, () => { CloseDropdown(); onPick?.Invoke(index); }, "dropdown.pick");
            if (chosen) selectedRow = row;
        }

        var g = panel.gameObject.AddComponent<CanvasGroup>();
        g.alpha = 0f;
        Tween.Alpha(g, 1f, 0.12f, Ease.OutCubic);
        var target = panel.anchoredPosition;
        // The menu fades in and moves 4 units away from the anchor: it starts lower when it opens
        // above, and higher when it opens below.
        panel.anchoredPosition = target + new Vector2(0, above ? -4f : 4f);
        Tween.Position(panel, target, 0.12f, Ease.OutCubic);
        // The list scrolls only when the rows overflow, leaving one row above the selected one in
        // view. For example, selected 5 scrolls to 160, and selected 0 scrolls to 0.
        if (selectedRow != null && options.Length * DropdownRowHeight + 8f > height)
            Ui.RestoreScroll(scroll, Mathf.Max(0f, (selected - 1) * DropdownRowHeight));
        RaiseToast();
    }

    internal void CloseDropdown()
    {
        if (!Ui.Dead(_dropdownRoot)) UnityEngine.Object.Destroy(_dropdownRoot.gameObject);
        _dropdownRoot = null;
    }

    internal bool HasDropdown => !Ui.Dead(_dropdownRoot);

    // ---- toast --------------------------------------------------------------------------

    private void BuildToast()
    {
        // The toast is a pill anchored bottom-centre, 24 units up; the fitter sizes its width to
        // its content, and its height stays fixed at 44.
        _toast = Ui.HStack(Layer, 10f, TextAnchor.MiddleCenter);
        _toast.name = "Toast";
        _toast.anchorMin = new Vector2(0.5f, 0f);
        _toast.anchorMax = new Vector2(0.5f, 0f);
        _toast.pivot = new Vector2(0.5f, 0f);
        _toast.anchoredPosition = new Vector2(0, 24f);
        Ui.Pad(_toast, 16, 20);
        var fit = _toast.gameObject.AddComponent<ContentSizeFitter>();
        fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fit.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
        _toast.sizeDelta = new Vector2(0, 44f);

        var surface = Ui.Node("Surface", _toast);
        Ui.Stretch(surface);
        // ignoreLayout keeps the horizontal stack from placing the background as a row item, so it
        // stays stretched behind the icon and the text.
        var childIgnore = surface.gameObject.AddComponent<LayoutElement>();
        childIgnore.ignoreLayout = true;
        Ui.Img(surface, Theme.Popover, Sprites.Pill());
        Ui.AddOutline(surface, 22, Theme.Border);
        Ui.AddShadow(_toast, 16f, 4f, 0.4f);

        _toastIcon = Ui.Icon(_toast, "check", 16f, Theme.Gold);
        _toastText = Ui.Text(_toast, string.Empty, 15f, Theme.Text, false,
            Il2CppTMPro.TextAlignmentOptions.Left);
        _toastText.richText = false;
        // The preferred width is set again by each Toast call. A min width of 0 lets short
        // messages shrink the pill.
        _toastTextSize = Ui.Size(_toastText, preferredWidth: -1, preferredHeight: -1);
        _toastTextSize.minWidth = 0f;
        // The hidden toast never blocks taps, even while it is visible.
        _toastGroup = _toast.gameObject.AddComponent<CanvasGroup>();
        _toastGroup.alpha = 0f;
        _toastGroup.blocksRaycasts = false;
        _toastGroup.interactable = false;
        _toast.gameObject.SetActive(false);
    }

    internal void Toast(string text, ToastKind kind)
    {
        if (string.IsNullOrWhiteSpace(text) || Ui.Dead(_toast)) return;
        var color = Theme.ToastColor(kind);
        _toastText.text = text;
        // The text width is capped at the layer width minus 80, but never below 180. A 400-wide
        // layer allows 320 units, and a 200-wide layer still allows 180, so longer text wraps.
        float maxTextWidth = Mathf.Max(180f, Layer.rect.width - 80f);
        float preferredWidth = _toastText.GetPreferredValues(text).x;
        _toastTextSize.preferredWidth = Mathf.Min(Mathf.Max(preferredWidth, 1f), maxTextWidth);
        _toastIcon.sprite = Sprites.Icon(Theme.ToastIcon(kind));
        _toastIcon.enabled = _toastIcon.sprite != null;
        _toastIcon.color = color;
        _toast.gameObject.SetActive(true);
        RaiseToast();

        _toastHoldLeft = 2.5600002f;
        // Only the first showing resets the toast to transparent at y = 16. Calls while it is
        // showing replace the text and restart the hold timer in place.
        if (!_toastShowing)
        {
            _toastShowing = true;
            _toastGroup.alpha = 0f;
            _toast.anchoredPosition = new Vector2(0, 16f);
        }
        // Polite re-announce: owners replace the message, this never stacks a second toast.
        Tween.Alpha(_toastGroup, 1f, 0.16f, Ease.OutCubic);
        Tween.Position(_toast, new Vector2(0, 24f), 0.16f, Ease.OutCubic);
    }

    internal void Tick(float dt)
    {
        // Nothing runs while the toast is hidden. After the timer passes zero, later ticks do
        // nothing until the next Toast call.
        if (!_toastShowing) return;
        if (_toastHoldLeft > 0f)
        {
            _toastHoldLeft -= dt;
            if (_toastHoldLeft <= 0f)
            {
                // The fade-out takes 0.2 s while the toast drifts up to y = 28; HideToast then
                // deactivates it.
                Tween.Alpha(_toastGroup, 0f, 0.2f, Ease.InCubic, HideToast);
                Tween.Position(_toast, new Vector2(0, 28f), 0.2f, Ease.InCubic);
            }
        }
    }

    internal void OnAppClosed()
    {
        // Leaves any open sheet in place; only the dropdown and the toast are cleared.
        CloseDropdown();
        HideToast();
    }

    internal void Destroy()
    {
        // Both teardowns skip animation, so no tween callback runs after the overlay is gone.
        CloseDropdown();
        CloseSheetImmediate();
        _toast = null; // parented under Layer, destroyed with it
    }

    private void HideToast()
    {
        _toastShowing = false;
        _toastHoldLeft = 0f;
        // Ends any running fade or slide so a stale tween cannot re-show the toast or hide it a
        // second time. This also resets the toast so the next Toast call starts from y = 16.
        if (!Ui.Dead(_toast))
        {
            Tween.Kill(Tween.Key(_toastGroup, Tween.Slot.Alpha));
            Tween.Kill(Tween.Key(_toast, Tween.Slot.Move));
            _toastGroup.alpha = 0f;
            _toast.gameObject.SetActive(false);
        }
    }

    private void RaiseToast()
    {
        if (!Ui.Dead(_toast)) _toast.SetAsLastSibling();
    }
}

// A small confirm/cancel sheet.
internal sealed class ConfirmSheet : IAppSheet
{
    private readonly string _body;
    private readonly string _confirmLabel;
    private readonly string _cancelLabel;
    private readonly bool _danger;
    private readonly Action _onConfirm;

    public string Title { get; }

    internal ConfirmSheet(string title, string body, string confirmLabel, string cancelLabel,
        bool danger, Action onConfirm)
    {
        Title = title;
        _body = body;
        _confirmLabel = confirmLabel;
        _cancelLabel = cancelLabel;
        _danger = danger;
        _onConfirm = onConfirm;
    }

    public void Build(RectTransform body, AppShell shell)
    {
        if (!string.IsNullOrEmpty(_body))
            Ui.Wrap(Ui.Text(body, _body, 15f, Theme.Text2));
        Ui.Spacer(body, 4f);

        var row = Ui.HStack(body, 10f);
        // A null cancel label falls back to "Cancel", including when null is passed explicitly;
        // the two buttons share the row width equally.
        var cancel = Ui.Button(row, _cancelLabel ?? "Cancel", ButtonStyle.Secondary, shell.CloseSheet);
        Ui.Size(cancel, flexibleWidth: 1f);
        // The sheet is closed through the shell before the callback runs, so onConfirm can open
        // another sheet.
        var confirm = Ui.Button(row, _confirmLabel, _danger ? ButtonStyle.Danger : ButtonStyle.Primary,
            () => { shell.CloseSheet(); _onConfirm?.Invoke(); });
        Ui.Size(confirm, flexibleWidth: 1f);
    }

    /// <summary>
    /// Both are no-ops because the confirm content is fixed once built.
    /// </summary>
    public void Refresh() { }
    public void OnClose() { }
}
