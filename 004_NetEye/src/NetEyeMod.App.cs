/*
 * Builds the NetEye phone app once and then redraws it. CreateAppPanel and CreateAppIcon each run
 * once and, on success, leave _panel and _appIcon set; all later work reuses these. SwitchScreen
 * is the only way screens change: it tears down the old one, builds the new one under
 * _screenHolder and recolours tabs and gear from _currentScreen, which UiBack reads to choose the
 * way back. _uiLastBadge caches the last badge count, and setting it to -1 forces a redraw. Photo
 * thumbnails are cached by file path with a limit on decodes per frame, a set of failed paths and
 * eviction by last use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;

namespace NetEye;

// The phone app shell: home-screen icon, panel with header tabs, screen switching and Back,
// the alert badge, feed tile refresh and the photo thumbnails.
public sealed partial class NetEyeMod
{
    /// <summary>
    /// Each key is both the screen name passed to SwitchScreen and the key into _uiTabs. Screens
    /// outside this list (live, edit, photos, settings) leave all three tabs dim.
    /// </summary>
    private static readonly (string key, string icon, string label)[] UiTabDefs =
    {
        ("dashboard", "grid", "DASHBOARD"), ("cameras", "camera", "CAMERAS"), ("alerts", "bell", "ALERTS"),
    };

    // The app's panel under the phone's app canvas (1201 x 655 in landscape): a header with the
    // logo, the tabs, the alert badge and the settings gear, and the screen area below (1177 x 539).
    private void CreateAppPanel()
    {
        // Builds once; needs the phone's app canvas, found elsewhere.
        if (_panel != null || _appsCanvasTransform == null) return;
        try
        {
            _panel = NeKit.MakeChild(_appsCanvasTransform, "NetEyeApp", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
            var rt = _panel.GetComponent<RectTransform>();
            // Offsets of ±600.5 and ±327.5 around the centre anchor give the 1201 x 655 panel.
            rt.offsetMin = new Vector2(-600.5f, -327.5f);
            rt.offsetMax = new Vector2(600.5f, 327.5f);
            NeKit.Img(_panel, NeKit.T.Bg, false, true);
            // A 12-unit inset on each side leaves 1201 - 24 = 1177 units of width.
            _container = NeKit.Inset(_panel.transform, "Container", 12f, 12f, 12f, 12f);
            var header = NeKit.Px(_container.transform, "Header", 0f, 0f, 1177f, 64f);
            var logo = NeKit.Px(header.transform, "Logo", 0f, 8f, 48f, 48f).AddComponent<Image>();
            logo.sprite = NeKit.LogoSprite(); logo.preserveAspect = true; logo.raycastTarget = false;
            NeKit.TxtPx(header.transform, "Brand", "NETEYE", 58f, 0f, 180f, 64f, 26, NeKit.T.Text, TextAlignmentOptions.Left, true, false, false, 3f);
            _uiTabs.Clear();
            // Tabs are 210 wide and 218 apart (an 8-unit gap), so they start at x 260, 478 and
            // 696.
            float x = 260f;
            foreach (var (key, icon, label) in UiTabDefs)
            {
                // The click handler captures this per-tab copy.
                string k = key;
                var tab = NeKit.Card(header.transform, "Tab_" + key, x, 6f, 210f, 52f, new Color(0f, 0f, 0f, 0f));
                NeKit.Click(tab, () => SwitchScreen(k), "Tab_" + key);
                var ico = NeKit.Px(tab.transform, "Ico", 18f, 14f, 24f, 24f).AddComponent<Image>();
                ico.sprite = NeKit.IconSprite(icon); ico.preserveAspect = true; ico.raycastTarget = false;
                var txt = NeKit.TxtPx(tab.transform, "T", label, 50f, 0f, 150f, 52f, 17, NeKit.T.TextDim, TextAlignmentOptions.Left, true, false, false, 1f);
                _uiTabs[key] = (tab.GetComponent<Image>(), txt, ico);
                if (key == "alerts")
                {
                    _uiAlertBadge = NeKit.Chip(tab.transform, "Badge", 168f, 6f, 38f, 26f, "0", NeKit.T.Bg, NeKit.T.Warning, 14);
                    // The badge label is found by child name; null if the chip has no such child.
                    _uiAlertBadgeTxt = _uiAlertBadge.transform.Find("T_XUAIGNORE")?.gameObject;
                    _uiAlertBadge.SetActive(false);
                }
                x += 218f;
            }
            // At x 1117 and 60 wide, the gear ends at 1177, the header's right edge.
            var gear = NeKit.IconBtn(header.transform, "Gear", 1117f, 4f, 60f, 56f, "gear", NeKit.T.SurfaceRaised, NeKit.T.TextDim, () => SwitchScreen("settings"));
            _uiGearImg = gear.transform.Find("Ico")?.GetComponent<Image>();
            _screenHolder = NeKit.Px(_container.transform, "Screen", 0f, 76f, 1177f, 539f).transform;
            // Makes the next UiUpdateBadge draw even when the count is 0.
            _uiLastBadge = -1;
            _panel.SetActive(false);
            if (_dbg) MelonLogger.Msg(LP + "App panel created.");
        }
        catch (Exception e)
        {
            if (_dbg) MelonLogger.Error(LP + "CreateAppPanel: " + e.Message);
            // Removes the half-built panel and clears its references so the guard above lets a
            // later call retry.
            if (_panel != null) UnityEngine.Object.Destroy(_panel);
            _panel = null; _container = null; _screenHolder = null;
        }
    }

    // The "NetEye" icon on the home screen, made from an existing app icon; pressing it opens the app.
    private void CreateAppIcon()
    {
        Transform icons = _homeScreenTransform != null ? FindAppIcons(_homeScreenTransform) : null;
        if (icons == null || icons.childCount == 0) return;
        try
        {
            // Destroy takes effect at the end of the frame, so the old icon still counts as a
            // child; the template choice below skips it when it is first.
            Transform old = icons.Find("NetEye");
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);
            Transform template = icons.GetChild(0) == old && icons.childCount > 1 ? icons.GetChild(1) : icons.GetChild(0);
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, icons);
            go.name = "NetEye";
            _uiBrandSprite = NeKit.AppIconSprite();
            var img = go.GetComponent<Image>() ?? go.GetComponentInChildren<Image>(true);
            if (img != null) img.sprite = _uiBrandSprite;
            foreach (var t in go.GetComponentsInChildren<Text>(true))
                if (t.transform.parent == go.transform || t.name == "Label") t.text = "NetEye";
            foreach (var t in go.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (t.name == "Label") t.text = "NetEye";
            var notes = go.transform.Find("Notifications");
            if (notes != null) notes.gameObject.SetActive(false);
            var btn = go.GetComponent<Button>() ?? go.AddComponent<Button>();
            // A fresh event drops the listeners copied from the template, so pressing the icon
            // opens only this app.
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener((Action)OpenPanel);
            _appIcon = go;
            // The new icon's Notifications badge starts hidden and needs a redraw.
            _uiLastBadge = -1;
            if (_dbg) MelonLogger.Msg(LP + "Home-screen icon created.");
        }
        catch (Exception e) { if (_dbg) MelonLogger.Error(LP + "CreateAppIcon: " + e.Message); }
    }

    private static Transform FindAppIcons(Transform home)
    {
        // A direct child is tried first, then any descendant, inactive ones included.
        Transform t = home.Find("AppIcons");
        if (t != null) return t;
        foreach (var c in home.GetComponentsInChildren<Transform>(true))
            if (c.name == "AppIcons") return c;
        return null;
    }

    // Tears down the current screen and builds the named one; tabs follow.
    private void SwitchScreen(string screen)
    {
        if (_screenHolder == null) return;
        if (string.IsNullOrEmpty(screen)) screen = "dashboard";
        // Entering settings remembers the screen it came from; reopening settings from itself
        // keeps the earlier value.
        if (screen == "settings" && _currentScreen != "settings") _uiReturnScreen = _currentScreen;
        // Preferences are saved when leaving settings; a failed save is ignored so the switch goes
        // on.
        if (_currentScreen == "settings" && screen != "settings") { try { MelonPreferences.Save(); } catch { } }
        if (_currentScreen == "photos" || _uiPhotoView != null) UiReleasePhotos();
        UiClearScreenRefs();
        for (int i = _screenHolder.childCount - 1; i >= 0; i--)
        {
            var child = _screenHolder.GetChild(i).gameObject;
            // Hidden at once because Destroy only takes effect at the end of the frame.
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }
        _currentScreen = screen;
        var root = NeKit.Px(_screenHolder, "Screen_" + screen, 0f, 0f, 1177f, 539f).transform;
        try
        {
            switch (screen)
            {
                case "cameras": BuildCamerasScreen(root); break;
                case "live": BuildLiveScreen(root); break;
                case "edit": BuildEditScreen(root); break;
                case "alerts": BuildAlertsScreen(root); break;
                case "photos": BuildPhotosScreen(root); break;
                case "settings": BuildSettingsScreen(root); break;
                // Unknown names build the dashboard, and _currentScreen is corrected so tabs and
                // Back see "dashboard".
                default: _currentScreen = "dashboard"; BuildDashboardScreen(root); break;
            }
        }
        catch (Exception e) { if (_dbg) MelonLogger.Error($"{LP}SwitchScreen({screen}): {e}"); }
        foreach (var kv in _uiTabs)
        {
            bool on = kv.Key == _currentScreen;
            if (kv.Value.row != null) kv.Value.row.color = on ? NeKit.T.AccentSoft : new Color(0f, 0f, 0f, 0f);
            if (kv.Value.icon != null) kv.Value.icon.color = on ? NeKit.T.AccentText : NeKit.T.TextDim;
            NeKit.SetLabelColor(kv.Value.content, on ? NeKit.T.Text : NeKit.T.TextDim);
        }
        if (_uiGearImg != null) _uiGearImg.color = _currentScreen == "settings" ? NeKit.T.AccentText : NeKit.T.TextDim;
        UiUpdateBadge();
        if (_dbg) MelonLogger.Msg($"{LP}[UI] screen -> {_currentScreen}");
    }

    // Back inside the app: photo viewer -> grid; edit -> live; live and photos -> camera list;
    // settings -> where it was opened from; list and alerts -> dashboard; dashboard closes the app.
    private void UiBack()
    {
        // An open photo viewer closes before any screen change.
        if (_uiPhotoViewGo != null || _uiPhotoView != null) { UiClosePhotoView(); return; }
        switch (_currentScreen)
        {
            case "edit": SwitchScreen("live"); break;
            case "live": case "photos": SwitchScreen("cameras"); break;
            // A null return screen falls to the dashboard too, since SwitchScreen maps an empty
            // name to it.
            case "settings": SwitchScreen(_uiReturnScreen == "settings" ? "dashboard" : _uiReturnScreen); break;
            case "cameras": case "alerts": SwitchScreen("dashboard"); break;
            default: CloseAndShowHome(); break;
        }
    }

    // Unseen alerts on the alerts tab and the home-screen icon.
    private void UiUpdateBadge()
    {
        int n = UnseenEvents;
        // Returns when the count is unchanged, so calling this often costs little.
        if (n == _uiLastBadge) return;
        _uiLastBadge = n;
        // Counts above 99 show as "99+": 150 gives "99+", 7 gives "7".
        string s = n > 99 ? "99+" : n.ToString(CultureInfo.InvariantCulture);
        try
        {
            if (_uiAlertBadge != null) { _uiAlertBadge.SetActive(n > 0); NeKit.SetLabel(_uiAlertBadgeTxt, s); }
            var notes = _appIcon != null ? _appIcon.transform.Find("Notifications") : null;
            if (notes != null)
            {
                notes.gameObject.SetActive(n > 0);
                var t = notes.GetComponentInChildren<Text>(true);
                if (t != null) t.text = s;
            }
        }
        catch { }
    }

    // Re-binds a feed tile to its camera: texture, crop, status, night vision, alert, clock, age, zoom.
    private void UiRefreshFeed(UiFeed f)
    {
        var cam = UiCam(f?.Idx ?? -1);
        if (cam == null || f.Feed == null) return;
        try
        {
            // Textures are assigned only when they differ, from the snapshot or the live render
            // texture.
            if (f.Snapshot) { cam.EnsureSnapshotTexture(); if (f.Feed.texture != cam.Snapshot) f.Feed.texture = cam.Snapshot; }
            else if (f.Feed.texture != cam.RT) f.Feed.texture = cam.RT;
            // The crop is redone when the tile's texture pointer no longer matches the one it was
            // fitted to.
            if (UiTexPtr(f.Feed) != f.CoverPtr) UiCover(f);
            bool on = cam.Online, nv = UiNv(cam), alert = on && cam.AlertActive;
            // FeedBg when offline or without a texture, NightTint under night vision, otherwise
            // untinted.
            f.Feed.color = !on || f.Feed.texture == null ? NeKit.T.FeedBg : (nv ? NeKit.T.NightTint : Color.white);
            // Each SetActive runs only on a real change.
            if (f.Offline != null && f.Offline.activeSelf == on) f.Offline.SetActive(!on);
            if (f.Nv != null && f.Nv.activeSelf != (on && nv)) f.Nv.SetActive(on && nv);
            if (f.NvTag != null && f.NvTag.activeSelf != (on && nv)) f.NvTag.SetActive(on && nv);
            if (f.AlertChip != null && f.AlertChip.activeSelf != alert) f.AlertChip.SetActive(alert);
            if (f.Border != null) f.Border.color = alert ? NeKit.T.Warning : NeKit.T.SurfaceRaised;
            if (f.StatusDot != null) f.StatusDot.color = UiStatusColor(cam);
            // The dot follows _uiBlink while online and is transparent while offline.
            if (f.RecDot != null) f.RecDot.color = on && _uiBlink ? NeKit.T.Accent : new Color(0f, 0f, 0f, 0f);
            NeKit.SetLabel(f.TimeTxt, _uiGameTime);
            NeKit.SetLabel(f.AgeTxt, f.Snapshot ? UiAge(cam) : "LIVE");
            if (f.ZoomTxt != null) NeKit.SetLabel(f.ZoomTxt, NeKit.F1(cam.ZoomFactor) + "x");
        }
        catch { }
    }

    // ---- photo thumbnails (UserData/NetEye Save Photo/*.png) ----

    // A downscaled copy of the photo (at most THUMB_MAX_W wide), cached per path; a few decodes
    // per frame, files that fail are not tried again.
    private Texture2D GetPhotoThumb(PhotoInfo p)
    {
        if (p == null || string.IsNullOrEmpty(p.Path)) return null;
        if (_thumbCache.TryGetValue(p.Path, out var e) && e.Tex != null) { e.LastFrame = Time.frameCount; return e.Tex; }
        if (_thumbFailed.Contains(p.Path)) return null;
        // The per-frame counter resets on a new frame; past the limit the call returns null
        // without marking a failure, so the caller gets the thumb on a later frame.
        if (_thumbFrame != Time.frameCount) { _thumbFrame = Time.frameCount; _thumbLoadsThisFrame = 0; }
        if (_thumbLoadsThisFrame >= PhotoThumbLoadsPerFrame) return null;
        _thumbLoadsThisFrame++;
        Texture2D full = null;
        try
        {
            // A 2 x 2 placeholder that LoadImage resizes to the decoded image.
            full = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!File.Exists(p.Path) || !UnityEngine.ImageConversion.LoadImage(full, File.ReadAllBytes(p.Path)))
            { _thumbFailed.Add(p.Path); UnityEngine.Object.Destroy(full); return null; }
            Texture2D thumb = full;
            if (full.width > THUMB_MAX_W)
            {
                // The height keeps the aspect ratio: a 1920 x 1080 photo gets 1080 × THUMB_MAX_W /
                // 1920 rows; Max(1, …) keeps at least one row for very wide images.
                int w = THUMB_MAX_W, h = Math.Max(1, full.height * THUMB_MAX_W / full.width);
                thumb = new Texture2D(w, h, TextureFormat.RGBA32, false);
                var px = new Color[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        px[y * w + x] = full.GetPixel(x * full.width / w, y * full.height / h);
                thumb.SetPixels(px);
                thumb.Apply();
                UnityEngine.Object.Destroy(full);
            }
            // Keeps the thumbnail through Unity's unloading of unused assets; it is freed only by
            // Destroy here.
            thumb.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // When the cache is full, the entry with the lowest LastFrame, the least recently
            // used, is evicted first.
            if (_thumbCache.Count >= THUMB_CACHE_CAP)
            {
                string oldest = null; int of = int.MaxValue;
                foreach (var kv in _thumbCache) if (kv.Value.LastFrame < of) { of = kv.Value.LastFrame; oldest = kv.Key; }
                if (oldest != null) InvalidatePhotoThumb(oldest);
            }
            _thumbCache[p.Path] = new ThumbEntry { Tex = thumb, LastFrame = Time.frameCount };
            return thumb;
        }
        catch
        {
            // A path that threw is not decoded again until it is invalidated or the cache is
            // released.
            _thumbFailed.Add(p.Path);
            if (full != null) UnityEngine.Object.Destroy(full);
            return null;
        }
    }

    private void ReleasePhotoThumbs()
    {
        foreach (var kv in _thumbCache) { try { if (kv.Value.Tex != null) UnityEngine.Object.Destroy(kv.Value.Tex); } catch { } }
        _thumbCache.Clear();
        // Clearing the failed set lets every file be tried again.
        _thumbFailed.Clear();
    }

    private void InvalidatePhotoThumb(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        if (_thumbCache.TryGetValue(path, out var e))
        {
            try { if (e.Tex != null) UnityEngine.Object.Destroy(e.Tex); } catch { }
            _thumbCache.Remove(path);
        }
        // Removing the path from the failed set lets a replaced file load on the next request.
        _thumbFailed.Remove(path);
    }

    // Deletes a photo file of the photos folder; false when it is elsewhere or could not be deleted.
    private bool DeletePhoto(PhotoInfo p)
    {
        if (p == null || string.IsNullOrEmpty(p.Path)) return false;
        // The trailing separator stops a sibling folder whose name starts with the photo folder's
        // name from passing the prefix test.
        string dir = Path.GetFullPath(PhotoDir()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(p.Path);
        if (!full.StartsWith(dir, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) return false;
        File.Delete(full);
        InvalidatePhotoThumb(p.Path);
        if (_dbg) MelonLogger.Msg(LP + "Photo deleted: " + full);
        // True only if the file is really gone after the delete.
        return !File.Exists(full);
    }
}
