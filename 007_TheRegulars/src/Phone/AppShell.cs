/*
 * Builds a tabbed phone app inside a container, then runs a per-frame coroutine that polls an open
 * predicate and drives animations, overlays and page refreshes while the app is open. Build must
 * run first: it tears down any earlier shell, lays out the UI, picks the first tab and starts the
 * loop. Each tab keeps its own stack of pages, and a page's UI is created only when it is first
 * shown. Hidden pages are deactivated and kept, while popped pages are destroyed. The static
 * Current points at the live shell until Shutdown clears it, or until the loop notices its root
 * has been destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TheRegulars.Phone;

/// <summary>
/// The Regulars' phone app, rendered inside the phone's app container. It has a top bar, a
/// tab bar, a small page stack per tab with canvas-group transitions, a shell-owned modal
/// overlay and a toast layer. The root is laid out at a fixed design width and scaled
/// uniformly to fit the container. It is built once per app instance.
/// </summary>
internal sealed class AppShell
{
    /// <summary>
    /// Used whenever the container measures 1 unit or less on either axis.
    /// </summary>
    private const float FallbackWidth = 360f;
    private const float FallbackHeight = 640f;
    // The designed width: one layout unit is one point on a phone this wide. The root is laid
    // out at this width and scaled uniformly by container-width ÷ design-width.
    private const float ReferenceWidth = 360f;

    internal static AppShell Current { get; private set; }

    internal RectTransform OverlayLayer => _overlay?.Layer;
    internal Overlay OverlayHost => _overlay;
    internal bool IsOpen => _wasOpen;
    /// <summary>
    /// True only when the stack is deeper than one, so the root page of a tab is never popped.
    /// </summary>
    internal bool CanGoBack => _currentTab != null && _currentTab.Stack.Count > 1;
    /// <summary>
    /// Reports Overview when no tab has been selected yet.
    /// </summary>
    internal TabId CurrentTab => _currentTab?.Id ?? TabId.Overview;
    // The design-space size, derived from the container size and kept non-zero.
    internal float Width { get; private set; } = FallbackWidth;
    /// <summary>
    /// Worked example: a 720x1280 container gives 360 * 1280 / 720 = 640.
    /// </summary>
    internal float Height { get; private set; } = FallbackHeight;

    // The container size the shell laid out for, in its own units.
    private float ContainerWidth { get; set; } = FallbackWidth;
    private float ContainerHeight { get; set; } = FallbackHeight;

    /// <summary>
    /// One page on a tab's stack. Root, Group, Scroll and Content stay null until BuildPage runs,
    /// and Built marks that it has run, so lifecycle hooks are skipped for pages that have no UI
    /// yet.
    /// </summary>
    private sealed class PageSlot
    {
        internal IAppPage Page;
        internal RectTransform Root;
        internal CanvasGroup Group;
        internal ScrollRect Scroll;
        internal RectTransform Content;
        internal bool Built;
    }

    /// <summary>
    /// The top of Stack is its last element. RootFactory creates the root page the first time the
    /// tab is shown, and the stack is kept across tab switches.
    /// </summary>
    private sealed class TabSlot
    {
        internal TabId Id;
        internal string Label;
        internal string IconName;
        internal Func<IAppPage> RootFactory;
        internal readonly List<PageSlot> Stack = new List<PageSlot>(4);
        internal Button NavButton;
        internal Image NavIcon;
        internal TextMeshProUGUI NavLabel;
    }

    /// <summary>
    /// Chooses the slide direction, or the fade for a tab switch, in ShowTopOfStack.
    /// </summary>
    private enum NavAnim { TabSwitch, Push, Pop }

    /// <summary>
    /// Polled once per frame by Loop. If it throws, the app is treated as closed for that frame.
    /// </summary>
    private readonly Func<bool> _isOpen;
    private readonly List<TabSlot> _tabs = new List<TabSlot>(4);

    private RectTransform _root;
    private RectTransform _topBarRow;
    private Button _backButton;
    private TextMeshProUGUI _title;
    private Chip _infoChip;
    private RectTransform _contentHost;
    private RectTransform _tabBarRow;
    private Overlay _overlay;

    private TabSlot _currentTab;
    /// <summary>
    /// Handle from MelonCoroutines.Start, kept so that Dispose can stop the loop.
    /// </summary>
    private object _loopToken;
    private bool _alive;
    /// <summary>
    /// The open state seen on the last frame. It drives the OnOpened and OnClosed edges, and it
    /// gates page OnShow and OnHide calls and toasts.
    /// </summary>
    private bool _wasOpen;
    /// <summary>
    /// Set by RefreshNow and consumed by the next open tick. The timer forces a refresh at least
    /// once per second while open.
    /// </summary>
    private bool _refreshRequested;
    private float _refreshTimer;

    private AppShell(Func<bool> isOpen)
    {
        _isOpen = isOpen;
    }

    /// <summary>
    /// Builds the app once for an app instance. Tears down any previous instance first.
    /// </summary>
    internal static void Build(GameObject container, Func<bool> isOpen)
    {
        // Only one shell lives at a time, so the previous one's UI and loop are torn down before
        // the new one is built.
        Shutdown();
        AppShell shell = new AppShell(isOpen);
        // Set before BuildUi, so any code reached during the build that reads Current already sees
        // this shell.
        Current = shell;
        try
        {
            shell.BuildUi(container);
            shell.StartLoop();
        }
        catch
        {
            // A failed build leaves no half-built shell behind: Current is cleared, the partial UI
            // is disposed and the exception still reaches the caller.
            Current = null;
            shell.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Destroys the current shell and every UI object it owns. Safe to call repeatedly and on
    /// an already-dead shell. The only path that clears <see cref="Current"/>.
    /// </summary>
    internal static void Shutdown()
    {
        AppShell shell = Current;
        Current = null;
        if (shell == null)
        {
            return;
        }
        shell.Dispose();
    }

    private void Dispose()
    {
        // Stopping the coroutine runs no cleanup, so Dispose clears its own state and runs
        // OnHide / destroys the overlay itself.
        _alive = false;
        if (_loopToken != null)
        {
            try
            {
                MelonCoroutines.Stop(_loopToken);
            }
            catch (Exception ex)
            {
                AppLog.Error("loop.stop", ex);
            }
            _loopToken = null;
        }
        // OnHide runs only when the app was open and the page was built, which pairs it with the
        // OnShow that was run earlier.
        PageSlot slot = CurrentSlot();
        if (_wasOpen && slot != null && slot.Built)
        {
            AppLog.Guard("page.hide", slot.Page.OnHide);
        }
        if (_overlay != null)
        {
            AppLog.Guard("shutdown.overlay", _overlay.Destroy);
        }
        // These helpers are called statically rather than per shell, so the teardown resets them
        // for whichever shell is built next.
        Tween.Clear();
        ControlLoop.Reset();
        Ui.Reset();
        if (!Ui.Dead(_root))
        {
            // Errors from Destroy are swallowed so the fields below are still cleared.
            try { UnityEngine.Object.Destroy(_root.gameObject); } catch { }
        }
        _tabs.Clear();
        _currentTab = null;
        _root = null;
        _topBarRow = null;
        _backButton = null;
        _title = null;
        _infoChip = null;
        _contentHost = null;
        _tabBarRow = null;
        _overlay = null;
        _wasOpen = false;
    }

    private void StartLoop()
    {
        _alive = true;
        _loopToken = MelonCoroutines.Start(Loop());
    }

    /// <summary>
    /// The loop yields before its first check, then re-checks _alive after every yield, because
    /// Dispose may have run during the frame.
    /// </summary>
    private IEnumerator Loop()
    {
        while (_alive)
        {
            yield return null;
            if (!_alive)
            {
                yield break;
            }
            // The root was destroyed from outside this class. _loopToken is cleared first so that
            // Dispose does not try to stop the coroutine it is running inside. Shutdown is used
            // only when this shell is still Current, so that a newer shell is left untouched.
            if (Ui.Dead(_root))
            {
                _loopToken = null;
                if (ReferenceEquals(Current, this))
                {
                    Shutdown();
                }
                else
                {
                    Dispose();
                }
                yield break;
            }
            bool open;
            try { open = _isOpen(); } catch { open = false; }
            try
            {
                // Edge detection. For the frames closed, open, open, closed, OnOpened runs once,
                // TickOpen runs twice and OnClosed runs once.
                if (open)
                {
                    if (!_wasOpen)
                    {
                        _wasOpen = true;
                        OnOpened();
                    }
                    // Unscaled time keeps animations and the refresh timer moving regardless of
                    // Time.timeScale.
                    TickOpen(Time.unscaledDeltaTime);
                }
                else if (_wasOpen)
                {
                    _wasOpen = false;
                    OnClosed();
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and the loop carries on, so the next frame tries again.
                AppLog.Error("loop", ex);
            }
        }
    }

    private void OnOpened()
    {
        // Resetting the timer means the first periodic refresh comes a full second after opening.
        _refreshTimer = 0f;
        _refreshRequested = false;
        // The container's size is first read at build time, possibly while it is still
        // settling. Re-measure here, and only rescale if it actually changed.
        Remeasure();
        PageSlot slot = CurrentSlot();
        if (slot != null && slot.Built)
        {
            AppLog.Guard("page.show", slot.Page.OnShow);
        }
        if (_overlay != null)
        {
            _overlay.RefreshSheet();
        }
    }

    /// <summary>
    /// Called once, on the frame the predicate turns false. The visible page's OnHide comes last,
    /// after the overlay, typing, tweens and control loop have been notified.
    /// </summary>
    private void OnClosed()
    {
        if (_overlay != null)
        {
            _overlay.OnAppClosed();
        }
        TextField.ReleaseTyping();
        Tween.CompleteAll();
        ControlLoop.OnAppClosed();
        PageSlot slot = CurrentSlot();
        if (slot != null && slot.Built)
        {
            AppLog.Guard("page.hide", slot.Page.OnHide);
        }
    }

    /// <summary>
    /// Worked example: with dt = 0.016 the timer passes 1 after about 63 ticks and triggers
    /// RefreshVisible. A call to RefreshNow triggers it on the very next tick instead.
    /// </summary>
    private void TickOpen(float dt)
    {
        Tween.Tick(dt);
        ControlLoop.Tick(dt);
        if (_overlay != null)
        {
            _overlay.Tick(dt);
        }
        _refreshTimer += dt;
        if (_refreshTimer >= 1f || _refreshRequested)
        {
            _refreshTimer = 0f;
            _refreshRequested = false;
            RefreshVisible();
        }
    }

    /// <summary>
    /// Only the top page of the current tab and the overlay sheet are refreshed. Hidden pages and
    /// pages lower in the stack are not.
    /// </summary>
    private void RefreshVisible()
    {
        PageSlot slot = CurrentSlot();
        if (slot != null && slot.Built)
        {
            AppLog.Guard("page.refresh", slot.Page.Refresh);
        }
        if (_overlay != null)
        {
            _overlay.RefreshSheet();
        }
    }

    /// <summary>
    /// Pushes a detail page onto the current tab's stack.
    /// </summary>
    internal void Push(IAppPage page)
    {
        // A null page, or no selected tab, makes the call do nothing.
        if (_currentTab == null || page == null)
        {
            return;
        }
        if (_overlay != null)
        {
            _overlay.CloseDropdown();
            _overlay.CloseSheet();
        }
        // The old top is hidden before Add, because after Add CurrentSlot would return the new
        // page.
        HideCurrentSlot();
        // The new slot is unbuilt, so ShowTopOfStack builds it on the spot.
        _currentTab.Stack.Add(new PageSlot { Page = page });
        ShowTopOfStack(NavAnim.Push);
    }

    /// <summary>
    /// Pops the current tab's stack one level. No-op at the root.
    /// </summary>
    internal void Pop()
    {
        if (!CanGoBack)
        {
            return;
        }
        if (_overlay != null)
        {
            _overlay.CloseDropdown();
            _overlay.CloseSheet();
        }
        HideCurrentSlot();
        PageSlot removed = _currentTab.Stack[_currentTab.Stack.Count - 1];
        _currentTab.Stack.RemoveAt(_currentTab.Stack.Count - 1);
        // Popped pages are destroyed rather than kept, so pushing the same page again builds fresh
        // UI.
        DestroySlot(removed);
        ShowTopOfStack(NavAnim.Pop);
    }

    internal void SelectTab(TabId id)
    {
        // An id that was never registered is ignored.
        TabSlot target = _tabs.Find(tab => tab.Id == id);
        if (target == null)
        {
            return;
        }
        if (_overlay != null)
        {
            _overlay.CloseDropdown();
            _overlay.CloseSheet();
        }
        // Tapping the tab that is already active pops it to its root when it is deep, or otherwise
        // scrolls its root page back to the top.
        if (ReferenceEquals(target, _currentTab))
        {
            if (target.Stack.Count > 1)
            {
                PopToRoot(target);
            }
            else
            {
                ScrollToTop(target.Stack.Count > 0 ? target.Stack[0] : null);
            }
            return;
        }
        HideCurrentSlot();
        _currentTab = target;
        // Only the first visit to a tab builds its root page. Later visits reuse the stored stack,
        // so each tab returns at the depth it was left.
        if (target.Stack.Count == 0)
        {
            target.Stack.Add(new PageSlot { Page = target.RootFactory() });
        }
        ShowTopOfStack(NavAnim.TabSwitch);
    }

    /// <summary>
    /// Back / Esc from the controller layer: dismiss sheet and dropdown first, then pop.
    /// Returns whether the shell consumed the press.
    /// </summary>
    internal bool HandleBack()
    {
        if (_overlay == null)
        {
            return false;
        }
        if (_overlay.HasDropdown)
        {
            _overlay.CloseDropdown();
            return true;
        }
        if (_overlay.HasSheet)
        {
            _overlay.CloseSheet();
            return true;
        }
        if (CanGoBack)
        {
            Pop();
            return true;
        }
        return false;
    }

    internal void OpenSheet(IAppSheet sheet)
    {
        if (_overlay != null)
        {
            _overlay.OpenSheet(sheet);
        }
    }

    internal void CloseSheet()
    {
        if (_overlay != null)
        {
            _overlay.CloseSheet();
        }
    }

    internal void OpenConfirm(string title, string body, string confirmLabel, Action onConfirm,
        string cancelLabel = "Cancel", bool danger = false)
    {
        if (_overlay != null)
        {
            _overlay.OpenConfirm(title, body, confirmLabel, onConfirm, cancelLabel, danger);
        }
    }

    internal void Toast(string text, ToastKind kind = ToastKind.Info)
    {
        // Toasts raised while the app is closed are dropped rather than queued.
        if (_wasOpen && _overlay != null)
        {
            _overlay.Toast(text, kind);
        }
    }

    /// <summary>
    /// Marks the visible page stale; the refresh loop refreshes it on its next open tick.
    /// </summary>
    internal void RefreshNow()
    {
        _refreshRequested = true;
    }

    internal void SetInfoChip(string text)
    {
        if (_infoChip != null)
        {
            _infoChip.SetText(text ?? string.Empty);
        }
    }

    internal void RunGuarded(string key, Action action)
    {
        AppLog.Guard(key, action);
    }

    /// <summary>
    /// The order of steps matters. The container is measured before the root is scaled. The tab bar
    /// row must exist before tabs are registered, because their buttons are parented to it. The
    /// content host must exist before the first tab is selected, because BuildPage parents pages to
    /// it.
    /// </summary>
    private void BuildUi(GameObject container)
    {
        RectTransform host = container.GetComponent<RectTransform>();
        if (Ui.Dead(host))
        {
            throw new InvalidOperationException("The phone kit's app container has no RectTransform.");
        }
        // Text resolution tracks the phone UI scale the container renders under.
        Canvas parentCanvas = FindRootCanvas(host);
        if (!Ui.Dead(parentCanvas))
        {
            Sprites.Configure(parentCanvas.referencePixelsPerUnit);
        }
        // Forcing a canvas update lets the host's rect reflect any pending layout before it is
        // measured.
        Canvas.ForceUpdateCanvases();
        Measure(host);
        AppLog.Info($"container {ContainerWidth:0}x{ContainerHeight:0}");

        _root = Ui.Node("TheRegularsApp", host);
        // A centred anchor and pivot keep the root centred in the container when ApplyRootScale
        // changes its scale.
        _root.anchorMin = new Vector2(0.5f, 0.5f);
        _root.anchorMax = new Vector2(0.5f, 0.5f);
        _root.pivot = new Vector2(0.5f, 0.5f);
        _root.anchoredPosition = Vector2.zero;
        ApplyRootScale();
        Ui.Img(_root, Theme.Bg, null, true);
        // Clipping hides pages while they start a full design width to either side during push and
        // pop slides.
        Ui.ClipChildren(_root, true);

        BuildTopBar();
        BuildTabBar();
        BuildContentHost();
        _overlay = new Overlay(this, _root);

        RegisterTabs();
        SelectInitialTab();
    }

    /// <summary>
    /// Lays the design canvas out at its fixed 360 designed width, with a height that keeps the
    /// container's aspect ratio, then scales it UNIFORMLY by container-width ÷ designed-width.
    /// Because the scale is a pure uniform scale of the whole canvas — not a per-axis stretch —
    /// every element keeps its native proportions and nothing reflows.
    /// </summary>
    private void ApplyRootScale()
    {
        // Worked example: a 540x960 container gives Height = 360 * 960 / 540 = 640 and scale = 540
        // / 360 = 1.5, so the 360x640 root fills exactly 540x960.
        Width = ReferenceWidth;
        Height = ContainerWidth > 1f
            ? ReferenceWidth * (ContainerHeight / ContainerWidth)
            : FallbackHeight;
        Theme.SetContainerWidth(ContainerWidth);
        if (!Ui.Dead(_root))
        {
            _root.sizeDelta = new Vector2(Width, Height);
            float scale = ContainerWidth > 1f ? ContainerWidth / ReferenceWidth : 1f;
            _root.localScale = new Vector3(scale, scale, 1f);
        }
    }

    private void BuildTopBar()
    {
        RectTransform bar = Ui.Node("TopBar", _root);
        bar.anchorMin = new Vector2(0f, 1f);
        bar.anchorMax = new Vector2(1f, 1f);
        bar.pivot = new Vector2(0.5f, 1f);
        // This 56-unit height must match the top inset given to the content host in
        // BuildContentHost.
        bar.sizeDelta = new Vector2(0f, 56f);
        bar.anchoredPosition = Vector2.zero;
        Ui.Img(bar, Theme.Bg, null, false);
        RectTransform divider = Ui.Node("Divider", bar);
        divider.anchorMin = new Vector2(0f, 0f);
        divider.anchorMax = new Vector2(1f, 0f);
        divider.pivot = new Vector2(0.5f, 0f);
        divider.sizeDelta = new Vector2(0f, 1f);
        Ui.Img(divider, Theme.Border, null, false);

        _topBarRow = Ui.HStack(bar, 8f, TextAnchor.MiddleLeft);
        Ui.Stretch(_topBarRow);
        Ui.Pad(_topBarRow, 16, 16, 0, 0);
        // The back button starts hidden, and UpdateChrome shows it whenever CanGoBack is true. Pop
        // closes any dropdown or sheet itself.
        _backButton = Ui.IconButton(
            _topBarRow, "chevron-left", Pop, Theme.Text2, 32f);
        Ui.SetActive(_backButton, false);
        _title = Ui.Text(_topBarRow, string.Empty, 22f, Theme.Text, true, TextAlignmentOptions.Left);
        Ui.Fill(_title);
        _infoChip = Ui.Chip(_topBarRow, "—", Theme.Text2, false);
    }

    private void BuildTabBar()
    {
        RectTransform bar = Ui.Node("TabBar", _root);
        bar.anchorMin = new Vector2(0f, 0f);
        bar.anchorMax = new Vector2(1f, 0f);
        bar.pivot = new Vector2(0.5f, 0f);
        // This 64-unit height must match the bottom inset given to the content host.
        bar.sizeDelta = new Vector2(0f, 64f);
        bar.anchoredPosition = Vector2.zero;
        Ui.Img(bar, Theme.Card, null, false);
        RectTransform divider = Ui.Node("Divider", bar);
        divider.anchorMin = new Vector2(0f, 1f);
        divider.anchorMax = new Vector2(1f, 1f);
        divider.pivot = new Vector2(0.5f, 1f);
        divider.sizeDelta = new Vector2(0f, 1f);
        Ui.Img(divider, Theme.Border, null, false);

        _tabBarRow = Ui.Node("Buttons", bar);
        Ui.Stretch(_tabBarRow);
        HorizontalLayoutGroup layout = _tabBarRow.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        // Forcing children to expand gives every tab button an equal share of the bar's width.
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = true;
        layout.padding = new RectOffset(0, 0, 6, 8);
    }

    private void BuildContentHost()
    {
        _contentHost = Ui.Node("Content", _root);
        // The 56 and 64 here keep pages between the top bar and the tab bar. They must change
        // together with those bar heights.
        Ui.Stretch(_contentHost, 0f, 0f, 56f, 64f);
    }

    /// <summary>
    /// Registration order sets the order of buttons in the tab bar, and the first tab registered is
    /// the one SelectInitialTab shows.
    /// </summary>
    private void RegisterTabs()
    {
        RegisterTab(TabId.Overview, "Overview", "dashboard", () => new OverviewPage());
        RegisterTab(TabId.Crews, "Crews", "users", () => new CrewsPage());
        RegisterTab(TabId.Calendar, "Calendar", "calendar", () => new CalendarPage());
        RegisterTab(TabId.Settings, "Settings", "adjustments", () => new SettingsPage());
    }

    private void RegisterTab(TabId id, string label, string icon, Func<IAppPage> rootFactory)
    {
        TabSlot tab = new TabSlot { Id = id, Label = label, IconName = icon, RootFactory = rootFactory };
        _tabs.Add(tab);
        BuildTabButton(tab);
    }

    private void BuildTabButton(TabSlot tab)
    {
        RectTransform slot = Ui.VStack(_tabBarRow, 2f, 0, 0, 0, 0);
        slot.name = "Tab_" + tab.Id;
        VerticalLayoutGroup layout = slot.gameObject.GetComponent<VerticalLayoutGroup>();
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childForceExpandWidth = false;
        Image bg = Ui.Img(slot, Theme.Clear, Sprites.Rounded(12), true);
        tab.NavIcon = Ui.Icon(slot, tab.IconName, 22f, Theme.Text2);
        tab.NavLabel = Ui.Text(slot, tab.Label, 11f, Theme.Text2, false, TextAlignmentOptions.Center);
        Button button = slot.gameObject.AddComponent<Button>();
        button.targetGraphic = bg;
        Ui.Tint(button, Theme.Clear, Theme.HoverWash, Theme.PressWash);
        // The id is copied into a local so that the click handler selects this tab.
        TabId captured = tab.Id;
        Ui.OnClick(button, () => SelectTab(captured), "tab." + captured);
        ControlLoop.RegisterPress(button, slot);
        tab.NavButton = button;
    }

    private void SelectInitialTab()
    {
        if (_tabs.Count == 0)
        {
            return;
        }
        _currentTab = _tabs[0];
        _currentTab.Stack.Add(new PageSlot { Page = _currentTab.RootFactory() });
        ShowTopOfStack(NavAnim.TabSwitch);
    }

    private void BuildPage(PageSlot slot)
    {
        // Each page gets its own root with a CanvasGroup, used for the tab-switch fade, and a
        // scroll view. The page builds into the scroll content.
        slot.Root = Ui.Node("Page", _contentHost);
        Ui.Stretch(slot.Root);
        slot.Group = slot.Root.gameObject.AddComponent<CanvasGroup>();
        slot.Content = Ui.ScrollPage(slot.Root, out slot.Scroll, 16, 16, 4, 24, 12f);
        PageSlot captured = slot;
        AppLog.Guard("page.build", () => captured.Page.Build(captured.Content, this));
        // Built is set after the build call, so a page that was never built never receives
        // Refresh, OnShow or OnHide.
        slot.Built = true;
    }

    /// <summary>
    /// Returns the last element of the current tab's stack, or null when there is no tab or its
    /// stack is empty.
    /// </summary>
    private PageSlot CurrentSlot()
    {
        if (_currentTab == null || _currentTab.Stack.Count <= 0)
        {
            return null;
        }
        return _currentTab.Stack[_currentTab.Stack.Count - 1];
    }

    /// <summary>
    /// The page is deactivated rather than destroyed, so switching tabs keeps it and its scroll
    /// position. OnHide runs only while the app is open, matching how OnShow is gated.
    /// </summary>
    private void HideCurrentSlot()
    {
        PageSlot slot = CurrentSlot();
        if (slot == null || !slot.Built || Ui.Dead(slot.Root))
        {
            return;
        }
        if (_wasOpen)
        {
            AppLog.Guard("page.hide", slot.Page.OnHide);
        }
        Ui.SetActive(slot.Root, false);
    }

    private void ShowTopOfStack(NavAnim anim)
    {
        PageSlot slot = CurrentSlot();
        if (slot == null || Ui.Dead(_contentHost))
        {
            return;
        }
        if (!slot.Built)
        {
            BuildPage(slot);
        }
        Ui.SetActive(slot.Root, true);
        // Moving the page to the last sibling draws it above any other page that is still active.
        slot.Root.SetAsLastSibling();
        UpdateChrome(slot);
        UpdateTabBarSelection();

        // Worked example: a Push starts the page at x = +360 and a Pop at x = -360, both sliding
        // to 0 in 0.18 s. A TabSwitch starts at 0 and fades alpha from 0 to 1 over 0.16 s.
        float travel = anim == NavAnim.Push ? Width : (anim == NavAnim.Pop ? -Width : 0f);
        float duration = anim == NavAnim.TabSwitch ? 0.16f : 0.18f;
        slot.Root.anchoredPosition = new Vector2(travel, 0f);
        if (anim == NavAnim.TabSwitch)
        {
            slot.Group.alpha = 0f;
            Tween.Alpha(slot.Group, 1f, duration, Ease.OutCubic);
        }
        else
        {
            slot.Group.alpha = 1f;
        }
        Tween.Position(slot.Root, Vector2.zero, duration, Ease.OutCubic);
        if (_wasOpen)
        {
            AppLog.Guard("page.show", slot.Page.OnShow);
        }
    }

    /// <summary>
    /// The visible top is hidden once, then every slot above index 0 is destroyed, and the root is
    /// shown with the Pop slide.
    /// </summary>
    private void PopToRoot(TabSlot tab)
    {
        HideCurrentSlot();
        while (tab.Stack.Count > 1)
        {
            PageSlot removed = tab.Stack[tab.Stack.Count - 1];
            tab.Stack.RemoveAt(tab.Stack.Count - 1);
            DestroySlot(removed);
        }
        ShowTopOfStack(NavAnim.Pop);
    }

    private void DestroySlot(PageSlot slot)
    {
        if (slot == null || Ui.Dead(slot.Root))
        {
            return;
        }
        // Unity destroys the object at the end of the frame, so the removed slot must not be used
        // again after this call.
        UnityEngine.Object.Destroy(slot.Root.gameObject);
    }

    private void UpdateChrome(PageSlot slot)
    {
        if (!Ui.Dead(_title))
        {
            _title.text = slot.Page.Title ?? string.Empty;
        }
        Ui.SetActive(_backButton, CanGoBack);
    }

    /// <summary>
    /// The current tab's icon and label are drawn in gold, with a bold label. Every other tab uses
    /// Text2 with a normal weight.
    /// </summary>
    private void UpdateTabBarSelection()
    {
        foreach (TabSlot tab in _tabs)
        {
            bool active = ReferenceEquals(tab, _currentTab);
            Color color = active ? Theme.Gold : Theme.Text2;
            if (!Ui.Dead(tab.NavIcon))
            {
                tab.NavIcon.color = color;
            }
            if (!Ui.Dead(tab.NavLabel))
            {
                tab.NavLabel.color = color;
                tab.NavLabel.fontStyle = active ? FontStyles.Bold : FontStyles.Normal;
            }
        }
    }

    private void ScrollToTop(PageSlot slot)
    {
        if (slot == null || Ui.Dead(slot.Scroll) || Ui.Dead(slot.Scroll.content))
        {
            return;
        }
        RectTransform content = slot.Scroll.content;
        // Stopping the scroll's inertia keeps it from fighting the tween that moves the content.
        slot.Scroll.StopMovement();
        Tween.Position(content, new Vector2(content.anchoredPosition.x, 0f), 0.22f, Ease.OutCubic);
    }

    private void Remeasure()
    {
        // The root's parent is the container host given to BuildUi, so it is measured again here.
        RectTransform host = Ui.Dead(_root) ? null : (_root.parent as RectTransform);
        if (Ui.Dead(host))
        {
            return;
        }
        float previousWidth = ContainerWidth;
        float previousHeight = ContainerHeight;
        Measure(host);
        // A re-measure only matters when the container actually changed size. A one-point
        // dead-band swallows measurement jitter.
        const float Epsilon = 1f;
        // Worked example: a width change from 540 to 540.4 is ignored, but a change from 540 to
        // 720 rescales the root.
        if (Mathf.Abs(previousWidth - ContainerWidth) < Epsilon
            && Mathf.Abs(previousHeight - ContainerHeight) < Epsilon)
        {
            return;
        }
        AppLog.Info($"container resized to {ContainerWidth:0}x{ContainerHeight:0}");
        ApplyRootScale();
    }

    private void Measure(RectTransform host)
    {
        Rect rect = host.rect;
        // A rect of 1 unit or less on either axis falls back to 360x640 for both axes, so the
        // design size never depends on a zero width.
        bool valid = rect.width > 1f && rect.height > 1f;
        ContainerWidth = valid ? rect.width : FallbackWidth;
        ContainerHeight = valid ? rect.height : FallbackHeight;
    }

    /// <summary>
    /// The walk goes up through at most 64 ancestors, starting with the given transform. It keeps
    /// the last Canvas it finds, so the result is the outermost canvas within that range, or null
    /// when there is none.
    /// </summary>
    private static Canvas FindRootCanvas(Transform start)
    {
        Canvas canvas = null;
        Transform current = start;
        int guard = 0;
        while (!Ui.Dead(current) && guard++ < 64)
        {
            Canvas found = current.GetComponent<Canvas>();
            if (!Ui.Dead(found))
            {
                canvas = found;
            }
            current = current.parent;
        }
        return canvas;
    }
}
