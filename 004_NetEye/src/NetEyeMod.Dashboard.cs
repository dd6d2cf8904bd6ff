/*
 * Builds the NetEye dashboard screen and the helpers the other screens share for camera labels,
 * status colours, filtering, ordering and feed tiles. BuildDashboardScreen lays out a toolbar and
 * a grid of tiles; UiBuildFeed creates each tile in the order UiSortedIdx gives and stores it in
 * _uiFeeds. UiRefreshScreen later rebinds those stored widgets for the current screen and times
 * out armed confirmation buttons. UiClearScreenRefs empties every one of those references at
 * teardown, so later passes find no stale widgets. The filter is a key string in _uiFilter that
 * UiPass, UiFilterOptions, UiActiveFilter and UiCycleFilter share, and any change to it is applied
 * by rebuilding through SwitchScreen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Il2CppTMPro;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Object = UnityEngine.Object;

namespace NetEye
{
    public sealed partial class NetEyeMod : MelonMod
    {
        // Screen teardown: drop the UI's stale refs.
        private void UiClearScreenRefs()
        {
            // Lists are emptied and widget fields nulled, and each confirmation flag is disarmed
            // with its deadline set to 0, so a rebuilt screen always starts in its unarmed state.
            _uiFeeds.Clear();
            _uiCamRows.Clear();
            _uiPhotoTiles.Clear();
            _uiStatCamsTxt = _uiStatOnlineTxt = _uiStatAlertsTxt = null;
            _uiStatAlertsBg = null; _uiStatAlertsIco = null;
            _uiQOnline = _uiQNight = _uiQPatrol = null;
            _uiPtLbl = _uiPhotoLbl = null; _uiPhotoBg = _uiPhotoIco = null; _uiPhotoFeedbackUntil = 0f;
            _uiEditCam = null; _uiGroupField = null; _uiGroupPicksRow = null;
            _uiTOnline = _uiTFav = _uiTMotion = _uiTPolice = _uiTPatrol = null;
            _uiNvSeg = null;
            _uiRemoveLbl = null; _uiRemoveBg = null; _uiRemoveArmed = false; _uiRemoveUntil = 0f;
            // -1 can never equal Events.Count, so the next alerts refresh always rebuilds the
            // list.
            _uiAlertsShown = -1; _uiAlertsFirst = null; _uiAlertsSr = null;
            NeKit.ScrollHints.Clear();
            _uiPhotoGrid = null; _uiPhotoViewGo = null; _uiPhotoDelLbl = null;
            _uiPhotoDelArmed = false; _uiPhotoDelUntil = 0f;
            _uiResetLbl = null; _uiResetArmed = false; _uiResetUntil = 0f;
        }

        // Index into _cameras, null when out of range.
        private NetEyeCamera UiCam(int idx) =>
            idx >= 0 && idx < _cameras.Count ? _cameras[idx] : null;

        // Location name with an on-demand resolve (never a persisted "Unknown").
        private string UiLoc(NetEyeCamera c)
        {
            // The resolved name is written back to c.Location, so resolution runs once per camera.
            // A missing Root resolves at the origin.
            string loc = c.Location;
            if (string.IsNullOrEmpty(loc))
            {
                // If resolving throws or returns empty, nothing usable is stored and "Unknown" is
                // shown only for this call, so the next call tries again.
                try
                {
                    Vector3 p = c.Root != null ? c.Root.transform.position : Vector3.zero;
                    loc = ResolveLocationName(p);
                    c.Location = loc;
                }
                catch { }
            }
            return string.IsNullOrEmpty(loc) ? "Unknown" : loc;
        }

        // True when the camera is online with night vision on.
        private bool UiNv(NetEyeCamera c)
        {
            // An exception from IsNightVision counts as night vision off rather than breaking the
            // refresh.
            try { return c.Online && IsNightVision(c); }
            catch { return false; }
        }

        // Liveness wording: ALERT / ONLINE / OFFLINE.
        private static string UiStatusText(NetEyeCamera c) =>
            c.Online ? (c.AlertActive ? "ALERT" : "ONLINE") : "OFFLINE";

        /// <summary>
        /// Same three states as UiStatusText: warning for an alert, success when online, faint text
        /// when offline.
        /// </summary>
        private static Color UiStatusColor(NetEyeCamera c) =>
            c.Online ? (c.AlertActive ? NeKit.T.Warning : NeKit.T.Success) : NeKit.T.TextFaint;

        /// <summary>
        /// Softer background shade of the same three states, with the off pill colour for offline
        /// cameras.
        /// </summary>
        private static Color UiStatusSoft(NetEyeCamera c) =>
            c.Online ? (c.AlertActive ? NeKit.T.WarningSoft : NeKit.T.SuccessSoft) : NeKit.T.PillOff;

        /// <summary>
        /// Callers read Length on the result and treat zero as "ungrouped".
        /// </summary>
        private static string UiGroup(NetEyeCamera c) => CleanGroup(c.Group);

        // "AREA - DISTRICT" when grouped, the district alone otherwise.
        private string UiPlace(NetEyeCamera c)
        {
            // Example: group "North" and location "Docks" give "North - Docks"; an ungrouped
            // camera shows just "Docks".
            string g = UiGroup(c);
            return g.Length > 0 ? g + " - " + UiLoc(c) : UiLoc(c);
        }

        // Whether a camera passes a filter key ("" all | "*fav" | "g:"/"l:").
        private bool UiPass(NetEyeCamera c, string f)
        {
            // Null entries in _cameras never pass, so counts and lists skip them.
            if (c == null) return false;
            if (string.IsNullOrEmpty(f)) return true;
            if (f == "*fav") return c.Favorite;
            // "g:North" matches a camera grouped "north" as well, because the comparison ignores
            // case.
            if (f.StartsWith("g:", StringComparison.Ordinal))
                return string.Equals(UiGroup(c), f.Substring(2), StringComparison.OrdinalIgnoreCase);
            // A key with neither prefix lets every camera through; "l:Docks" keeps only cameras
            // whose UiLoc is "Docks", ignoring case.
            return !f.StartsWith("l:", StringComparison.Ordinal) ||
                   string.Equals(UiLoc(c), f.Substring(2), StringComparison.OrdinalIgnoreCase);
        }

        // Saved group names, OrdinalIgnoreCase-distinct, sorted.
        private List<string> UiAllGroups()
        {
            // The case-insensitive set merges "North" and "north" into the first spelling added
            // and sorts ignoring case.
            var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in _cameras)
            {
                if (c == null) continue;
                string g = UiGroup(c);
                if (g.Length > 0) set.Add(g);
            }
            return new List<string>(set);
        }

        // Filter cycle: all, favourites, groups, then locations when more than one.
        private List<string> UiFilterOptions()
        {
            // "" (all cameras) always comes first, so cycling can always return to the unfiltered
            // view.
            var opts = new List<string> { "" };
            bool anyFav = false;
            var locs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in _cameras)
            {
                if (c == null) continue;
                anyFav |= c.Favorite;
                // Unresolved cameras add "Unknown" here, so they can be filtered as one area.
                locs.Add(UiLoc(c));
            }
            // The favourites option exists only while at least one camera is a favourite.
            if (anyFav) opts.Add("*fav");
            foreach (var g in UiAllGroups()) opts.Add("g:" + g);
            // With a single distinct location every camera shares it, so a location option would
            // show the same set as ALL; location keys are offered only from two upward.
            if (locs.Count > 1)
                foreach (var l in locs) opts.Add("l:" + l);
            return opts;
        }

        // The active filter, or empty once it no longer matches anything.
        private string UiActiveFilter()
        {
            // An empty key means no filter and needs no checks.
            if (_uiFilter.Length == 0) return "";
            bool any = false;
            // Finds whether any camera still passes, e.g. "g:North" after its last camera was
            // regrouped.
            foreach (var c in _cameras) { if (UiPass(c, _uiFilter)) { any = true; break; } }
            // The key is also cleared when it is no longer among the options; this writes
            // _uiFilter, so the stale key is dropped for every later caller too.
            if (!any || UiFilterOptions().FindIndex(o =>
                    string.Equals(o, _uiFilter, StringComparison.OrdinalIgnoreCase)) < 0)
                _uiFilter = "";
            return _uiFilter;
        }

        private static string UiFilterLabel(string f)
        {
            // Display text for a filter key; used for the strip's name label.
            if (string.IsNullOrEmpty(f)) return "ALL CAMERAS";
            if (f == "*fav") return "FAVOURITES";
            if (f.StartsWith("g:", StringComparison.Ordinal)) return f.Substring(2);
            // Any other key is treated as a location: "l:Docks" becomes "AREA  Docks".
            return "AREA  " + f.Substring(2);
        }

        private void UiCycleFilter(int dir, string screen)
        {
            var opts = UiFilterOptions();
            // An unknown or stale key starts the cycle from the ALL position.
            int i = opts.FindIndex(o => string.Equals(o, _uiFilter, StringComparison.OrdinalIgnoreCase));
            if (i < 0) i = 0;
            // The double modulo wraps negative steps: at index 0 with dir -1 and 4 options, (-1 %
            // 4 + 4) % 4 = 3, the last option.
            i = ((i + dir) % opts.Count + opts.Count) % opts.Count;
            _uiFilter = opts[i];
            if (_dbg) MelonLogger.Msg($"[NetEye] Filter='{_uiFilter}'");
            // The new filter takes effect only through this rebuild of the given screen.
            SwitchScreen(screen);
        }

        // The camera filter strip: arrows cycle it, the count shows shown/total when filtered.
        private void UiFilterBar(Transform parent, float x, float y, float w, float h, string screen)
        {
            // UiActiveFilter may clear a stale key first, so the counts below use the filter
            // actually applied.
            string filter = UiActiveFilter();
            int shown = 0, total = 0;
            foreach (var c in _cameras)
            {
                if (c == null) continue;
                total++;
                if (UiPass(c, filter)) shown++;
            }
            bool on = filter.Length > 0;

            // Square arrow buttons of side h sit at both ends of the strip.
            NeKit.IconBtn(parent, "FilterPrev", x, y, h, h, "left",
                NeKit.T.SurfaceRaised, NeKit.T.Text, () => UiCycleFilter(-1, screen));
            NeKit.IconBtn(parent, "FilterNext", x + w - h, y, h, h, "right",
                NeKit.T.SurfaceRaised, NeKit.T.Text, () => UiCycleFilter(1, screen));

            // The central card spans between the arrows with a 6px gap on each side.
            float fx = x + h + 6f, fw = w - 2f * h - 12f;
            var btn = NeKit.Card(parent, "FilterBtn", fx, y, fw, h, on ? NeKit.T.AccentSoft : NeKit.T.Surface);
            // Tapping the card resets to ALL; when already unfiltered it returns early and skips a
            // pointless rebuild.
            NeKit.Click(btn, () =>
            {
                if (_uiFilter.Length == 0) return;
                _uiFilter = "";
                SwitchScreen(screen);
            }, "FilterBtn");
            float iconS = Mathf.Min(20f, h * 0.45f);
            // Icon follows the filter kind: a pin for locations, a filled star for favourites, a
            // list otherwise.
            string glyph = filter.StartsWith("l:", StringComparison.Ordinal) ? "pin"
                         : filter == "*fav" ? "starfill" : "list";
            NeKit.IconImg(btn.transform, "Ico", glyph,
                12f, (h - iconS) / 2f, iconS, iconS, on ? NeKit.T.AccentText : NeKit.T.TextDim);

            // Filtered shows "shown / total", e.g. "3 / 8"; unfiltered shows just the total, e.g.
            // "8".
            string count = on ? NeKit.Inv(shown) + " / " + NeKit.Inv(total) : NeKit.Inv(total);
            // The count is measured first so the name label gets the remaining width: fw - 30 -
            // iconS - countW.
            float countW = NeKit.TextWidth(count, 15, true, false) + 14f;
            NeKit.TxtPx(btn.transform, "Name", UiFilterLabel(filter),
                20f + iconS, 0f, fw - 30f - iconS - countW, h,
                17, on ? NeKit.T.Text : NeKit.T.TextDim, TextAlignmentOptions.Left,
                true, true, false, 0f);
            NeKit.TxtPx(btn.transform, "Count", count,
                fw - countW - 8f, 0f, countW, h, 15,
                on ? NeKit.T.AccentText : NeKit.T.TextFaint, TextAlignmentOptions.Right,
                true, false, false, 0f);
        }

        // Sort rank: favourites first, then grouped, then ungrouped.
        private int UiRank(NetEyeCamera c) =>
            c.Favorite ? 0 : (UiGroup(c).Length > 0 ? 1 : 2);

        // Section header text: FAVOURITES / group / location.
        private string UiSectionKey(NetEyeCamera c) =>
            c.Favorite ? "FAVOURITES" : (UiGroup(c).Length > 0 ? UiGroup(c) : UiLoc(c));

        // Indices in display order — favourites, groups, locations — with ties
        // broken by name, then list index, so nothing reshuffles between rebuilds.
        private List<int> UiSortedIdx(bool filtered = true)
        {
            // With filtered false the current filter is ignored and every non-null camera is
            // included.
            string filter = filtered ? UiActiveFilter() : "";
            var idx = new List<int>(_cameras.Count);
            for (int i = 0; i < _cameras.Count; i++)
                if (_cameras[i] != null && UiPass(_cameras[i], filter)) idx.Add(i);
            // Order is rank, then section key, then name, all ignoring case, then list index. The
            // index tie-break makes the comparison total, so the order comes out the same on every
            // rebuild even though List.Sort is not stable. Example: a favourite "Gate" (rank 0)
            // precedes a camera grouped "North" (rank 1).
            idx.Sort((ia, ib) =>
            {
                var a = _cameras[ia]; var b = _cameras[ib];
                int c = UiRank(a).CompareTo(UiRank(b));
                if (c != 0) return c;
                c = string.Compare(UiSectionKey(a), UiSectionKey(b), StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
                c = string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : ia.CompareTo(ib);
            });
            return idx;
        }

        // Recorded camera index for an event, by stable key then by name.
        private int UiFindCam(NetEyeEvent ev)
        {
            // Returns -1 for a null event or when neither the key nor the name matches.
            if (ev == null) return -1;
            if (!string.IsNullOrEmpty(ev.CamKey))
                for (int i = 0; i < _cameras.Count; i++)
                {
                    // A camera whose key lookup throws is skipped rather than aborting the search.
                    try { if (CamKey(_cameras[i]) == ev.CamKey) return i; } catch { }
                }
            // The name fallback returns the first camera in list order with that name, so
            // duplicate names resolve to the lowest index.
            if (!string.IsNullOrEmpty(ev.CamName))
                for (int i = 0; i < _cameras.Count; i++)
                    if (_cameras[i] != null && _cameras[i].Name == ev.CamName) return i;
            return -1;
        }

        // Snapshot age relative to unscaledTime — scale/pause safe.
        private static string UiAge(NetEyeCamera c)
        {
            // A non-positive time means no snapshot has been taken yet.
            if (c.LastSnapshotTime <= 0f) return "WAITING";
            // Example: 45.7 s gives "45s ago"; 130 s gives "2 min ago" (values are truncated, not
            // rounded).
            float s = Time.unscaledTime - c.LastSnapshotTime;
            return s < 60f
                ? NeKit.Inv((int)s) + "s ago"
                : NeKit.Inv((int)(s / 60f)) + " min ago";
        }

        // Mark features dirty; fall back to the camera-dirty flag.
        private void UiMarkDirty()
        {
            // If MarkFeaturesDirty throws, the camera-dirty flag is set instead so a later pass
            // still rebuilds.
            try { MarkFeaturesDirty(); }
            catch { _camerasDirty = true; }
        }

        // A camera feed tile: live RT when big or with live-all on, snapshot
        // otherwise. Status, night tag and accents re-resolve from
        // _cameras[Idx] every refresh pass.
        private UiFeed UiBuildFeed(Transform parent, string name, int idx,
                                   float x, float y, float w, float h,
                                   bool big, Action onClick)
        {
            // idx must be a valid index into _cameras; it is read without a range check.
            var cam = _cameras[idx];
            // Small tiles show snapshots unless live-all is on; big tiles always bind the live
            // render texture.
            var f = new UiFeed { Idx = idx, Snapshot = !big && !_liveModeAll };

            var frame = NeKit.Card(parent, name, x, y, w, h, NeKit.T.SurfaceRaised);
            // The frame's Image is kept on the UiFeed so refresh passes can recolour the border.
            f.Border = frame.GetComponent<Image>();
            if (onClick != null) NeKit.Click(frame, onClick, name);

            // A 3px border on all sides; W and H are the inner box, e.g. w = 296 gives W = 290 and
            // overlay scale K = 0.5.
            float b = 3f, W = w - 2f * b, H = h - 2f * b;
            var inner = NeKit.Px(frame.transform, "Inner", b, b, W, H);
            NeKit.Img(inner, NeKit.T.FeedBg, false, false);

            // Overlays scale with the inner box; K=1 at a 580px inner width.
            float K = Mathf.Clamp(W / 580f, 0.45f, 1.3f);

            // The feed fills the card; cover-fit UVs preserve its aspect ratio
            // when the cell is not square.
            var feed = NeKit.MakeChild(inner.transform, "Feed",
                Vector2.zero, Vector2.one);
            // Raycasts are disabled on the feed image so clicks fall through to the frame's click
            // handler.
            f.Feed = feed.AddComponent<RawImage>();
            f.Feed.raycastTarget = false;
            try
            {
                // Snapshot tiles make sure the snapshot texture exists before binding it; failures
                // leave the texture unset.
                if (f.Snapshot) { cam.EnsureSnapshotTexture(); f.Feed.texture = cam.Snapshot; }
                else f.Feed.texture = cam.RT;
            }
            catch { }
            // With no texture the image is tinted to the feed background instead of showing plain
            // white.
            if (f.Feed.texture == null) f.Feed.color = NeKit.T.FeedBg;
            // Box size is stored so the cover-fit can be recomputed when the texture changes.
            f.BoxW = W; f.BoxH = H;
            UiCover(f);

            // Night-vision scanline overlay above the feed, hidden until NV is on.
            f.Nv = NeKit.MakeChild(inner.transform, "NvLines", Vector2.zero, Vector2.one);
            var nvr = f.Nv.AddComponent<RawImage>();
            nvr.raycastTarget = false;
            nvr.texture = NeKit.ScanlineTexture();
            // The uvRect spans W/4 by H/6 texture units, so the scanline pattern repeats more
            // often on larger tiles.
            nvr.uvRect = new Rect(0f, 0f, W / 4f, H / 6f);
            f.Nv.SetActive(false);

            // Offline medallion above the feed, hidden until needed.
            f.Offline = NeKit.MakeChild(inner.transform, "Offline", Vector2.zero, Vector2.one);
            NeKit.Img(f.Offline, NeKit.T.SurfaceAlt, false, false);
            // Icon is 22% of the inner height clamped to 24–72px, e.g. H = 200 gives 44px.
            float ico = Mathf.Clamp(H * 0.22f, 24f, 72f);
            NeKit.IconImg(f.Offline.transform, "Power", "power",
                (W - ico) / 2f, H * 0.4f - ico / 2f, ico, ico, NeKit.T.TextFaint);
            NeKit.TxtPx(f.Offline.transform, "T", "OFFLINE",
                0f, H * 0.4f + ico / 2f + 4f, W,
                Math.Max(22f, 30f * K),
                (int)(20f * K), NeKit.T.TextDim, TextAlignmentOptions.Center,
                true, false, false, 3f);
            f.Offline.SetActive(false);

            // Top overlay bar: REC and game clock on the left; status dot,
            // zoom and chips on the right.
            float topH = Mathf.Max(24f, 34f * K);
            var top = NeKit.Px(inner.transform, "Top", 0f, 0f, W, topH);
            NeKit.Img(top, new Color(0f, 0f, 0f, 0.45f), false, false);
            // Big tiles use a fixed 18pt; others scale 17pt by K with a 14pt floor.
            int pt = big ? 18 : Math.Max(14, (int)(17f * K));
            float dotS = topH * 0.42f;
            float rx = 8f;
            var recDot = NeKit.Px(top.transform, "RecDot", rx, (topH - dotS) / 2f, dotS, dotS);
            f.RecDot = recDot.AddComponent<Image>();
            f.RecDot.sprite = NeKit.IconSprite("dot");
            f.RecDot.color = NeKit.T.Accent;
            f.RecDot.raycastTarget = false;
            // rx advances left to right past the dot, then past the REC label, to place the clock.
            rx += dotS + 6f;
            float recW = NeKit.TextWidth("REC", pt, true, false) + 6f;
            f.RecTxt = NeKit.TxtPx(top.transform, "Rec", "REC", rx, 0f, recW + 8f,
                topH, pt, Color.white, TextAlignmentOptions.Left, true, false, false, 0f);
            // Game clock.
            rx += recW + 8f;
            // The clock starts with the current _uiGameTime text; its width is 40% of W minus what
            // the REC group used, never under 40px.
            f.TimeTxt = NeKit.TxtPx(top.transform, "Time", _uiGameTime, rx, 0f,
                Math.Max(40f, W * 0.4f - rx), topH,
                pt, NeKit.T.TextDim, TextAlignmentOptions.Left, true, false, false, 0f);
            // The right-hand side is laid out right to left, with sx moving leftward after each
            // item.
            float sx = W - 8f - dotS;
            var statDot = NeKit.Px(top.transform, "StatusDot", sx, (topH - dotS) / 2f, dotS, dotS);
            f.StatusDot = statDot.AddComponent<Image>();
            f.StatusDot.sprite = NeKit.IconSprite("dot");
            f.StatusDot.color = UiStatusColor(cam);
            f.StatusDot.raycastTarget = false;
            sx -= 8f;
            if (big)
            {
                // The zoom slot is sized from the sample "4.0x" rather than the current value, so
                // its width does not depend on the zoom level.
                float zw = NeKit.TextWidth("4.0x", pt, true, false) + 12f;
                f.ZoomTxt = NeKit.TxtPx(top.transform, "Zoom", NeKit.F1(cam.ZoomFactor) + "x",
                    sx - zw, 0f, zw, topH, pt, Color.white, TextAlignmentOptions.Right,
                    true, false, false, 0f);
                sx -= zw + 8f;
            }
            // Alert and NV chips side by side, left of the zoom.
            float alertW = NeKit.ChipW("ALERT", Math.Max(14, pt - 2));
            // The ALERT chip sits just left of sx, with the NV chip 6px further left; both start
            // hidden.
            f.AlertChip = NeKit.Chip(top.transform, "AlertTag", sx - alertW, 3f, alertW,
                topH - 6f, "ALERT", NeKit.T.Bg, NeKit.T.Warning,
                Math.Max(14, pt - 2));
            f.AlertChip.SetActive(false);
            float nvW = NeKit.ChipW("NV", Math.Max(14, pt - 2));
            f.NvTag = NeKit.Chip(top.transform, "NvTag", sx - alertW - 6f - nvW, 3f, nvW,
                topH - 6f, "NV", NeKit.T.Bg, NeKit.T.NightTint,
                Math.Max(14, pt - 2));
            f.NvTag.SetActive(false);

            // Translucent info bar over the lower part of the feed: name,
            // location, snapshot age; favourite star pinned to the left edge.
            float infoH = Mathf.Max(28f, 44f * K);
            // The info bar is anchored to the bottom of the inner box over the feed.
            var info = NeKit.Px(inner.transform, "Bottom", 0f, H - infoH, W, infoH);
            NeKit.Img(info, new Color(0f, 0f, 0f, 0.62f), false, false);
            int infoPt = big ? 22 : Math.Max(14, (int)(20f * K));
            float sideX = 10f;
            // The star is drawn only if the camera is a favourite at build time and pushes the
            // name right.
            if (cam.Favorite)
            {
                float star = infoH * 0.5f;
                NeKit.IconImg(info.transform, "Fav", "starfill", sideX, (infoH - star) / 2f,
                    star, star, NeKit.T.Warning);
                sideX += star + 6f;
            }
            // The age column takes at least 70px or 20% of W; the name gets 58% of what remains
            // and the location the rest, less gaps.
            float ageW = Math.Max(70f, W * 0.2f);
            float nameW = (W - sideX - ageW - 10f) * 0.58f;
            NeKit.TxtPx(info.transform, "Name", cam.Name ?? "", sideX, 0f, nameW, infoH,
                infoPt, NeKit.T.Text, TextAlignmentOptions.Left, true, false, false, 0f);
            NeKit.TxtPx(info.transform, "Loc", UiPlace(cam), sideX + nameW + 6f, 0f,
                W - sideX - nameW - ageW - 16f, infoH,
                Math.Max(14, infoPt - 3), NeKit.T.TextDim,
                TextAlignmentOptions.Left, false, false, false, 0f);
            // Snapshot tiles show the snapshot age; live tiles show "LIVE" in the accent colour.
            f.AgeTxt = NeKit.TxtPx(info.transform, "Age", f.Snapshot ? UiAge(cam) : "LIVE",
                W - ageW - 10f, 0f, ageW, infoH,
                Math.Max(14, infoPt - 4),
                f.Snapshot ? NeKit.T.TextDim : NeKit.T.AccentText,
                TextAlignmentOptions.Right, true, false, false, 0f);

            // One immediate refresh brings status, chips and overlays up to date before the first
            // refresh pass.
            UiRefreshFeed(f);
            return f;
        }

        // Scale a texture's aspect to fill a target box (center crop) by
        // adjusting the RawImage's uvRect; falls back to full stretch.
        private static void UiCover(RawImage raw, float boxW, float boxH)
        {
            // A missing image is ignored; any exception leaves the current uvRect untouched.
            if (raw == null) return;
            try
            {
                var tex = raw.texture;
                // No texture, an empty texture or an empty box falls back to showing the whole
                // texture stretched.
                if (tex == null || tex.width <= 0 || tex.height <= 0 || boxW <= 0f || boxH <= 0f)
                {
                    raw.uvRect = new Rect(0f, 0f, 1f, 1f);
                    return;
                }
                // Example: a 16:9 texture (1.78) in a 4:3 box (1.33) gives f = 0.75, uvRect x
                // 0.125 and width 0.75, cropping the sides. A box wider than the texture crops top
                // and bottom instead.
                float texAspect = (float)tex.width / (float)tex.height;
                float boxAspect = boxW / boxH;
                // Aspects within 0.01 count as equal and use the full texture.
                if (Mathf.Abs(texAspect - boxAspect) < 0.01f)
                    raw.uvRect = new Rect(0f, 0f, 1f, 1f);
                else if (boxAspect > texAspect)
                {
                    float f = texAspect / boxAspect;
                    raw.uvRect = new Rect(0f, (1f - f) / 2f, 1f, f);
                }
                else
                {
                    float f = boxAspect / texAspect;
                    raw.uvRect = new Rect((1f - f) / 2f, 0f, f, 1f);
                }
            }
            catch { }
        }

        // UiFeed overload: also caches the texture pointer the per-pass check
        // compares (a freshly grabbed snapshot is a new texture object).
        private void UiCover(UiFeed f)
        {
            if (f.Feed == null) return;
            // The pointer is recorded before the uvRect is set, from the texture now bound.
            f.CoverPtr = UiTexPtr(f.Feed);
            UiCover(f.Feed, f.BoxW, f.BoxH);
        }

        /// <summary>
        /// IntPtr.Zero stands for no texture, including when reading it throws.
        /// </summary>
        private static IntPtr UiTexPtr(RawImage raw)
        {
            try
            {
                var tex = raw != null ? raw.texture : null;
                return tex != null ? tex.Pointer : IntPtr.Zero;
            }
            catch { return IntPtr.Zero; }
        }

        // Re-bind feeds and every dynamic label on the current screen.
        private void UiRefreshScreen()
        {
            // One timestamp is used for every deadline check in this pass.
            float now = Time.unscaledTime;
            // Screens without a case here have nothing to rebind.
            switch (_currentScreen)
            {
                case "dashboard":
                    for (int i = 0; i < _uiFeeds.Count; i++) UiRefreshFeed(_uiFeeds[i]);
                    UiRefreshStats();
                    break;
                case "cameras":
                    for (int i = 0; i < _uiCamRows.Count; i++) UiRefreshCamRow(_uiCamRows[i]);
                    break;
                case "live":
                    for (int i = 0; i < _uiFeeds.Count; i++) UiRefreshFeed(_uiFeeds[i]);
                    UiRefreshQuick();
                    UiRefreshPtz();
                    // An expired photo-feedback deadline is cleared before the button is redrawn,
                    // so the button returns to its normal look.
                    if (_uiPhotoFeedbackUntil > 0f && now > _uiPhotoFeedbackUntil)
                        _uiPhotoFeedbackUntil = 0f;
                    UiRefreshPhotoBtn();
                    break;
                case "edit":
                    // If the camera being edited was removed from the list, the editor returns to
                    // the camera list; break skips the remove-button timeout.
                    if (_uiEditCam != null && !_cameras.Contains(_uiEditCam))
                    { SwitchScreen("cameras"); break; }
                    // An armed remove confirmation disarms after its deadline: the label and
                    // outline fill are restored.
                    if (_uiRemoveUntil > 0f && now > _uiRemoveUntil)
                    {
                        _uiRemoveUntil = 0f; _uiRemoveArmed = false;
                        NeKit.SetLabel(_uiRemoveLbl, "REMOVE CAMERA", NeKit.T.DangerText);
                        if (_uiRemoveBg != null) _uiRemoveBg.color = NeKit.KindFill(NeKit.Kind.DangerOutline);
                    }
                    break;
                case "alerts":
                    // Viewing the alerts screen marks unseen events as seen.
                    try { if (UnseenEvents > 0) MarkEventsSeen(); } catch { }
                    // The list is rebuilt only when the event count or the first event object
                    // changed; the object cast forces a reference comparison.
                    if (Events.Count == _uiAlertsShown &&
                        (Events.Count <= 0 || (object)Events[0] == _uiAlertsFirst))
                        break;
                    UiRebuildAlertsKeepScroll();
                    break;
                case "photos":
                    // An armed photo delete reverts to the plain DELETE label after its deadline.
                    if (_uiPhotoDelUntil > 0f && now > _uiPhotoDelUntil)
                    {
                        _uiPhotoDelUntil = 0f; _uiPhotoDelArmed = false;
                        NeKit.SetLabel(_uiPhotoDelLbl, "DELETE", NeKit.T.DangerText);
                    }
                    break;
                case "settings":
                    // An armed reset reverts to its plain label after its deadline.
                    if (_uiResetUntil > 0f && now > _uiResetUntil)
                    {
                        _uiResetUntil = 0f; _uiResetArmed = false;
                        NeKit.SetLabel(_uiResetLbl, "RESET TO DEFAULTS", NeKit.T.DangerText);
                    }
                    break;
            }
        }

        // ---- Dashboard ---------------------------------------------------

        private void BuildDashboardScreen(Transform root)
        {
            // The camera count decides below whether the filter strip and grid or the empty card
            // are built.
            int cams = _cameras.Count;

            // Toolbar: count chips, LIVE toggle, filter strip and grid segment.
            var bar = NeKit.Px(root, "TopBar", 0f, 0f, 1177f, 50f);
            float bx = 0f;
            // Both stat chips are sized for the sample widths "88 ONLINE" and "88 ALERTS"; their
            // text is filled by UiRefreshStats. The alerts chip keeps its background and icon so
            // their colours can change.
            _uiStatOnlineTxt = UiStatChip(bar.transform, "StatOnline", ref bx,
                "88 ONLINE", "dot", NeKit.T.SuccessSoft, NeKit.T.Success, out _, out _);
            _uiStatAlertsTxt = UiStatChip(bar.transform, "StatAlerts", ref bx,
                "88 ALERTS", "bell", NeKit.T.Surface, NeKit.T.TextDim, out _uiStatAlertsBg, out _uiStatAlertsIco);
            UiRefreshStats();

            // The LIVE toggle flips live-all and rebuilds the dashboard so tiles rebind as
            // snapshots or live textures.
            NeKit.Btn(bar.transform, "LiveToggle", 1017f, 4f, 160f, 42f,
                _liveModeAll ? "LIVE ON" : "LIVE OFF",
                _liveModeAll ? NeKit.Kind.PrimaryOutline : NeKit.Kind.Surface,
                () =>
                {
                    _liveModeAll = !_liveModeAll;
                    if (_dbg) MelonLogger.Msg($"{LP}LiveMode={_liveModeAll}");
                    SwitchScreen("dashboard");
                }, "rec", 17);
            // Columns default to 3 when the preference is missing and are clamped to 2–4.
            int perRow0 = _prefDashboardColumns != null ? _prefDashboardColumns.Value : 3;
            int perRow = Mathf.Clamp(perRow0, 2, 4);
            // camBarR is where the grid selector starts; the GRID label sits just left of it and
            // the filter strip fills the space from the chips to 76px before it.
            float camBarR = 777f;
            NeKit.TxtPx(bar.transform, "PerRow", "GRID", camBarR - 66f,
                0f, 58f, 50f, 14, NeKit.T.TextDim,
                TextAlignmentOptions.Right, true, false, false, 1f);
            if (cams > 0)
                UiFilterBar(bar.transform, bx, 4f,
                    camBarR - 76f - bx, 42f, "dashboard");
            // The selected segment is perRow - 2; choosing segment i stores 2 + i, saves
            // preferences and rebuilds.
            NeKit.Segmented(bar.transform, camBarR, 4f, 228f, 42f,
                new[] { "Grid2", "Grid3", "Grid4" }, new[] { "2", "3", "4" },
                perRow - 2, i =>
                {
                    if (_prefDashboardColumns != null) _prefDashboardColumns.Value = 2 + i;
                    try { MelonPreferences.Save(); } catch { }
                    SwitchScreen("dashboard");
                }, 17);

            // With no cameras the empty-state card replaces the grid and the method stops.
            if (cams == 0)
            {
                NeKit.Empty(root, "EmptyCard", 120f, 80f,
                    937f, 419f,
                    "camera", "No cameras yet",
                    "Buy a camera in the Hardware Store, then hold it and place it on a wall or ceiling.");
                return;
            }

            // Rows of perRow tiles inside a scrolling column.
            float gridH = 481f;
            var grid = NeKit.Column(root, "Grid", 0f, 58f,
                1177f, gridH, out _, 10f);
            // Cell width is the row width minus 10px gaps, divided per column and floored to whole
            // pixels.
            float cellW = Mathf.Floor((NeKit.RowW - 10f * (perRow - 1)) / perRow);

            // Row height: as many rows as fit the viewport at a 4:3 tile,
            // stretched to fill it exactly.
            float viewH = NeKit.ColumnViewH(gridH);
            // Rows that fit at a 4:3 tile, rounded: viewH 460 and cellW 380 give round(470 / 295)
            // = 2 rows, and rowH = floor((460 - 10) / 2) = 225.
            int rowFloor = Mathf.Max(1, Mathf.RoundToInt(
                (viewH + 10f) / (cellW * 0.75f + 10f)));
            float rowH = Mathf.Floor((viewH - 10f * (rowFloor - 1)) / rowFloor);
            var ordered = UiSortedIdx(true);
            int camCount = ordered.Count;
            // Ceiling division: 7 cameras at 3 per row give 3 rows.
            int rows = (camCount + perRow - 1) / perRow;
            for (int r = 0; r < rows; r++)
            {
                var row = NeKit.Row(grid, $"Row{NeKit.Inv(r)}", rowH, new Color(0f, 0f, 0f, 0f));
                for (int k = 0; k < perRow; k++)
                {
                    int pos = r * perRow + k;
                    // The last row may be short, so the loop stops at the end of the ordered list.
                    if (pos >= camCount) break;
                    int idx = ordered[pos];
                    // idx is declared inside the loop, so each tile's click lambda keeps its own
                    // camera index; tiles are named after that index.
                    _uiFeeds.Add(UiBuildFeed(row.transform, $"Tile{NeKit.Inv(idx)}",
                        idx, k * (cellW + 10f), 0f, cellW, rowH, false,
                        () => SwitchToCamLive(idx)));
                }
            }
        }

        // A toolbar count chip sized for its widest text; advances x past it.
        private GameObject UiStatChip(Transform bar, string name, ref float x, string widest,
                                      string icon, Color bg, Color fg,
                                      out Image bgImg, out Image icoImg)
        {
            // Chip width is the sample text width plus 58px for the icon and padding.
            float chipW = NeKit.TextWidth(widest, 17, true, true) + 58f;
            var chip = NeKit.Card(bar, name, x, 4f, chipW, 42f, bg);
            bgImg = chip.GetComponent<Image>();
            var ico = NeKit.Px(chip.transform, "Ico", 14f, 12f, 18f, 18f);
            icoImg = ico.AddComponent<Image>();
            icoImg.sprite = NeKit.IconSprite(icon);
            icoImg.color = fg;
            icoImg.preserveAspect = true;
            icoImg.raycastTarget = false;
            // The label starts empty; the caller fills it in a later refresh.
            var txt = NeKit.TxtPx(chip.transform, "T", "", 40f, 0f, chipW - 48f, 42f,
                17, NeKit.T.Text, TextAlignmentOptions.Left, true, true, false, 0f);
            // x advances past the chip plus an 8px gap, so the next chip or control starts there.
            x += chipW + 8f;
            return txt;
        }
    }
}
