/*
 * Builds and refreshes two camera screens of an in-game UI: a sectioned list of all cameras and a
 * live view of one camera with pan/tilt/zoom, quick toggles and a photo button, plus a stats
 * strip. Build methods create widgets through NeKit and keep references to them in fields
 * (_uiCamRows, _uiFeeds, the quick tiles, the PTZ labels and the photo button parts). The refresh
 * methods then recolour and relabel those widgets in place without rebuilding them. Click handlers
 * change the camera object, call UiMarkDirty, then call the matching refresh. Cameras are
 * addressed by their index into _cameras, so handlers look the camera up again through UiCam(idx)
 * when they run instead of holding on to it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Il2CppTMPro;
using Newtonsoft.Json;
using Object = UnityEngine.Object;

namespace NetEye;

public sealed partial class NetEyeMod
{
    // ================================================================= stats
    private void UiRefreshStats()
    {
        // Only the online label is tested. The other labels are written without their own check,
        // and the two images are checked separately below.
        if (_uiStatOnlineTxt == null)
            return;
        // Alerts are counted only among online cameras. For example, three cameras with two
        // online, one of them alerting, plus an offline camera that is alerting, read as "4 CAMS",
        // "2 ONLINE", "1 ALERT".
        int total = 0, online = 0, alerts = 0;
        foreach (var c in _cameras)
        {
            // Null entries are skipped, so total can be lower than _cameras.Count.
            if (c == null)
                continue;
            total++;
            if (c.Online)
            {
                online++;
                if (c.AlertActive)
                    alerts++;
            }
        }

        // Only exactly one uses the singular, so zero reads "0 CAMS".
        NeKit.SetLabel(_uiStatCamsTxt, NeKit.Inv(total) + (total == 1 ? " CAM" : " CAMS"));
        NeKit.SetLabel(_uiStatOnlineTxt, NeKit.Inv(online) + " ONLINE");
        NeKit.SetLabel(_uiStatAlertsTxt, NeKit.Inv(alerts) + (alerts == 1 ? " ALERT" : " ALERTS"));
        if (_uiStatAlertsBg != null)
            _uiStatAlertsBg.color = alerts > 0 ? NeKit.T.WarningSoft : NeKit.T.Surface;
        if (_uiStatAlertsIco != null)
            _uiStatAlertsIco.color = alerts > 0 ? NeKit.T.Warning : NeKit.T.TextDim;
    }

    // =============================================================== screens
    private void BuildCamerasScreen(Transform root)
    {
        // This raw count includes any null entries, unlike the stats strip.
        var camCount = _cameras.Count;
        NeKit.TxtPx(root, "Title", "CAMERAS", 4f, 0f, 220f, 50f, 24, NeKit.T.Text, TextAlignmentOptions.Left, true, false, false, 2f);
        NeKit.Chip(root, "Count", 190f, 10f, 64f, 30f, NeKit.Inv(camCount), NeKit.T.AccentText, NeKit.T.AccentSoft, 16);
        NeKit.Btn(root, "BtnPhotos", 997f, 4f, 180f, 42f, "PHOTOS", NeKit.Kind.Ghost, () => SwitchScreen("photos"), "photo", 17);
        // With no cameras, only the title, the count chip and the photos button are built. There
        // is no filter bar or list.
        if (camCount == 0)
        {
            NeKit.Empty(root, "EmptyCard", 120f, 80f, 937f, 419f, "camera", "No cameras yet", "Buy a camera in the Hardware Store and place it on a wall or ceiling. It shows up here.");
            return;
        }

        UiFilterBar(root, 270f, 4f, 711f, 42f, "cameras");
        var list = NeKit.Column(root, "List", 0f, 58f, 1177f, 481f, out var _, 6f);
        // The rows follow the same ordering that UiNavOrder tries first, so the ◀▶ buttons on the
        // live screen step through cameras in the order seen here.
        var order = UiSortedIdx(true);
        // Starting from null makes the first camera open a header, unless its own key is null.
        string lastSection = null;
        foreach (var i in order)
        {
            var c = _cameras[i];
            var key = UiSectionKey(c);
            // A header is added whenever the key differs from the previous row's key, so the sort
            // must keep equal keys next to each other or the same section appears more than once.
            if (key != lastSection)
            {
                lastSection = key;
                var rank = UiRank(c);
                // Rank 2 is labelled AREA and rank 1 CATEGORY. Any other rank gives a header with
                // no label.
                string label = rank == 2 ? "AREA" : rank == 1 ? "CATEGORY" : null;
                NeKit.Section(list, key, label);
            }

            UiBuildCamRow(list, i);
        }
    }

    /// <summary>
    /// Builds one list row and registers its widget references in _uiCamRows so UiRefreshCamRow can
    /// update status and thumbnail later. The click handlers capture idx, not the camera, so they
    /// act on whatever camera sits at that index when clicked.
    /// </summary>
    private void UiBuildCamRow(UnityEngine.Transform col, int idx)
    {
        var cam = _cameras[idx];
        var row = NeKit.Row(col, "CamRow" + NeKit.Inv(idx), 88f, NeKit.T.Surface);
        NeKit.Click(row, () => SwitchToCamLive(idx), "CamRow" + NeKit.Inv(idx));
        var refs = new UiCamRow { Idx = idx };
        var thumb = NeKit.Card(row.transform, "Thumb", 10f, 8f, 96f, 72f, NeKit.T.FeedBg);
        refs.Thumb = thumb;
        var rawGo = NeKit.Inset(thumb.transform, "Raw", 2f, 2f, 2f, 2f);
        refs.ThumbRaw = rawGo.AddComponent<RawImage>();
        refs.ThumbRaw.raycastTarget = false;
        // If the snapshot texture cannot be set up, the error is swallowed. The thumbnail stays
        // empty, the icon shows instead, and UiRefreshCamRow tries to assign the texture again
        // later.
        try
        {
            cam.EnsureSnapshotTexture();
            refs.ThumbRaw.texture = cam.Snapshot;
        }
        catch { }
        // This icon sits over the thumbnail area. UiRefreshCamRow shows it exactly when the raw
        // image is hidden.
        var thumbIco = NeKit.Px(thumb.transform, "Ico", 30f, 18f, 36f, 36f);
        var thumbImg = thumbIco.AddComponent<Image>();
        thumbImg.sprite = NeKit.IconSprite(cam.Online ? "camera" : "power");
        thumbImg.color = NeKit.T.TextFaint;
        thumbImg.preserveAspect = true;
        thumbImg.raycastTarget = false;
        refs.ThumbIcon = thumbIco;
        float rightPad = NeKit.RowW;
        // The name and location text end 360 px before the row's right edge. That leaves room for
        // the status chip at RowW-340, the star at RowW-190 and the chevron at RowW-70.
        float textW = rightPad - 122f - 360f;
        NeKit.TxtPx(row.transform, "Name", cam.Name ?? "", 122f, 10f, textW, 36f, 22, NeKit.T.Text, TextAlignmentOptions.Left, true, false, false, 0f);
        var flags = new List<string>();
        if (cam.Patrol)
            flags.Add("PATROL");
        if (cam.MotionAlert)
            flags.Add("MOTION");
        if (cam.PoliceAlert)
            flags.Add("POLICE");
        // Only mode 1 (forced on) gets a flag. Per UiRefreshQuick, 2 means off and 0 means
        // automatic.
        if (cam.NightMode == 1)
            flags.Add("NV ON");
        // For example, a patrolling camera with motion alerts shows its place followed by "   |
        // PATROL  MOTION". With no flags the line is the place alone.
        string subLoc = UiPlace(cam) + (flags.Count > 0 ? "   |   " + string.Join("  ", flags) : "");
        NeKit.TxtPx(row.transform, "Loc", subLoc, 122f, 46f, textW, 30f, 17, NeKit.T.TextDim, TextAlignmentOptions.Left, false, false, false, 0f);
        refs.Chip = NeKit.Px(row.transform, "Status", rightPad - 340f, 26f, 130f, 36f);
        refs.ChipBg = NeKit.Img(refs.Chip, UiStatusSoft(cam), true, false);
        refs.ChipTxt = NeKit.Txt(refs.Chip.transform, "T", UiStatusText(cam), Vector2.zero, Vector2.one, 16, UiStatusColor(cam), TextAlignmentOptions.Center, true, true, false, 0f);
        // The index in the name keeps each star's click id distinct from other rows.
        var star = NeKit.Px(row.transform, "Star" + NeKit.Inv(idx), rightPad - 190f, 16f, 60f, 56f);
        NeKit.Img(star, NeKit.T.SurfaceRaised, true, true);
        var starIco = NeKit.Px(star.transform, "Ico", 16f, 14f, 28f, 28f);
        refs.Star = starIco.AddComponent<Image>();
        refs.Star.sprite = NeKit.IconSprite(cam.Favorite ? "starfill" : "star");
        refs.Star.color = cam.Favorite ? NeKit.T.Warning : NeKit.T.TextDim;
        refs.Star.preserveAspect = true;
        refs.Star.raycastTarget = false;
        // Toggling a favourite repaints only this star in place. The row order is not rebuilt,
        // even if favourites affect sorting.
        NeKit.Click(star, () =>
        {
            var c = UiCam(idx);
            if (c == null)
                return;
            c.Favorite = !c.Favorite;
            UiMarkDirty();
            if (refs.Star != null)
            {
                refs.Star.sprite = NeKit.IconSprite(c.Favorite ? "starfill" : "star");
                refs.Star.color = c.Favorite ? NeKit.T.Warning : NeKit.T.TextDim;
            }
        }, "Star" + NeKit.Inv(idx));
        NeKit.IconImg(row.transform, "Chev", "chevron", rightPad - 70f, 30f, 28f, 28f, NeKit.T.TextDim);
        // The row is registered, then refreshed once at once, so its chip and thumbnail show
        // current state before any later tick.
        _uiCamRows.Add(refs);
        UiRefreshCamRow(refs);
    }

    /// <summary>
    /// Brings one row's status chip and thumbnail in line with its camera. It is safe to call
    /// repeatedly and returns quietly if the index no longer resolves to a camera.
    /// </summary>
    private void UiRefreshCamRow(UiCamRow r)
    {
        var cam = UiCam(r.Idx);
        if (cam == null)
            return;
        try
        {
            NeKit.SetLabel(r.ChipTxt, UiStatusText(cam), UiStatusColor(cam));
            if (r.ChipBg != null)
                r.ChipBg.color = UiStatusSoft(cam);
            if (r.ThumbRaw != null)
            {
                // Texture được cấp sau build dòng khi widget mới init → cấp lại lần nữa nếu trống (tự hết sau vài tick).
                if (r.ThumbRaw.texture == null && cam.Snapshot != null)
                    r.ThumbRaw.texture = cam.Snapshot;
                // A thumbnail shows only when the camera is online, a texture is assigned and at
                // least one snapshot has been taken. Otherwise the icon shows: a camera if online,
                // a power symbol if offline.
                bool hasThumb = cam.Online && r.ThumbRaw.texture != null && cam.LastSnapshotTime > 0f;
                // Active state is written only on change, so repeated refreshes do not re-toggle
                // objects every time.
                if (r.ThumbRaw.gameObject.activeSelf != hasThumb)
                    r.ThumbRaw.gameObject.SetActive(hasThumb);
                // The icon's state is flipped only when it equals hasThumb, which keeps the icon
                // visible exactly when the thumbnail is not.
                if (r.ThumbIcon != null && r.ThumbIcon.activeSelf == hasThumb)
                    r.ThumbIcon.SetActive(!hasThumb);
                if (!hasThumb && r.ThumbIcon != null)
                {
                    var im = r.ThumbIcon.GetComponent<Image>();
                    if (im != null)
                        im.sprite = NeKit.IconSprite(cam.Online ? "camera" : "power");
                }

                // When UiNv reports night vision, the thumbnail is tinted with the night colour.
                // Otherwise it is drawn untinted.
                r.ThumbRaw.color = UiNv(cam) ? NeKit.T.NightTint : Color.white;
            }
        }
        catch { /* UI đang được phá */ }
    }

    private void BuildLiveScreen(Transform root)
    {
        var total = _cameras.Count;
        if (total == 0)
        {
            NeKit.Empty(root, "EmptyCard", 120f, 60f, 937f, 419f, "camera", "No camera to show", "Place a camera first. Its live feed appears here.");
            return;
        }

        // An out-of-range active index is reset to 0 and written back, so every handler below
        // reads the same valid camera.
        if (_activeCameraIdx < 0 || _activeCameraIdx >= total)
            _activeCameraIdx = 0;
        var idx = _activeCameraIdx;
        var cam = _cameras[idx];
        // ---- khung feed ----
        const float feedH = 539f;
        // The feed is 4:3 at 539 px high: round(718.67) gives 719 px wide. That puts the side
        // column at bx = 731 with width bw = 446.
        var feedW = Mathf.Round(feedH * 4f / 3f);
        _uiFeeds.Add(UiBuildFeed(root, "LiveFeed", idx, 0f, 0f, feedW, feedH, true, null));
        // ---- dải cao: ◀ TÊN + vị trí/số/tầng/hẻm ▶ ---- //
        float bx = feedW + 12f;
        float bw = 1177f - bx;
        NeKit.IconBtn(root, "PrevCam", bx, 0f, 60f, 60f, "left", NeKit.T.SurfaceRaised, NeKit.T.Text, () => CycleCamera(-1));
        NeKit.IconBtn(root, "NextCam", bx + bw - 60f, 0f, 60f, 60f, "right", NeKit.T.SurfaceRaised, NeKit.T.Text, () => CycleCamera(1));
        NeKit.TxtPx(root, "CamName", cam.Name ?? "", bx + 70f, 0f, bw - 140f, 34f, 22, NeKit.T.Text, TextAlignmentOptions.Center, true, false, false, 0f);
        var order = UiNavOrder();
        // If the index is in neither ordering, IndexOf gives -1 and the counter reads "0 / N".
        int pos = order.IndexOf(idx);
        NeKit.TxtPx(root, "CamSub", NeKit.Inv(pos + 1) + " / " + NeKit.Inv(order.Count) + "   |   " + UiPlace(cam), bx + 70f, 32f, bw - 140f, 26f, 16, NeKit.T.TextDim, TextAlignmentOptions.Center,
            false, false, false, 0f);
        // ---- thẻ điều khiển: D-pad + ZOOM (PTZ camera) ---- //
        var pcard = NeKit.Card(root, "PtzCard", bx, 70f, bw, 270f, NeKit.T.Surface).transform;
        NeKit.TxtPx(pcard, "Cap", "PAN / TILT / ZOOM", 16f, 8f, 240f, 28f, 15, NeKit.T.AccentText, TextAlignmentOptions.Left, true, false, false, 3f);
        _uiPtLbl = NeKit.TxtPx(pcard, "PT", "", bw - 220f, 8f, 204f, 28f, 15, NeKit.T.TextDim, TextAlignmentOptions.Right, true, false, false, 0f);
        // D-pad 64
        NeKit.IconBtn(pcard, "Up", 90f, 46f, 64f, 64f, "up", NeKit.T.SurfaceRaised, NeKit.T.Text, () =>
        {
            // Up tilts by a negative step, with 5 degrees used when the preference is missing.
            // UiRefreshPtz negates tilt again, so looking up reads as a positive TILT.
            TiltActive(-(_prefTiltStep?.Value ?? 5f));
            UiRefreshPtz();
        });
        NeKit.IconBtn(pcard, "Left", 18f, 118f, 64f, 64f, "left", NeKit.T.SurfaceRaised, NeKit.T.Text, () =>
        {
            PanActive(-(_prefPanStep?.Value ?? 5f));
            UiRefreshPtz();
        });
        NeKit.IconBtn(pcard, "Right", 162f, 118f, 64f, 64f, "right", NeKit.T.SurfaceRaised, NeKit.T.Text, () =>
        {
            PanActive(_prefPanStep?.Value ?? 5f);
            UiRefreshPtz();
        });
        NeKit.IconBtn(pcard, "Down", 90f, 190f, 64f, 64f, "down", NeKit.T.SurfaceRaised, NeKit.T.Text, () =>
        {
            TiltActive(_prefTiltStep?.Value ?? 5f);
            UiRefreshPtz();
        });
        var dial = NeKit.Card(pcard, "Center", 90f, 118f, 64f, 64f, NeKit.T.SurfaceAlt);
        NeKit.IconImg(dial.transform, "Ico", "camera", 16f, 16f, 32f, 32f, NeKit.T.TextFaint);
        // ZOOM: cột phải
        float zx = 248f;
        // With bw = 446, the zoom column is 182 px wide. Each of the two zoom buttons is (182-8)/2
        // = 87 px, with an 8 px gap.
        float zw = bw - zx - 16f;
        NeKit.TxtPx(pcard, "ZoomCap", "ZOOM", zx, 46f, zw, 24f, 14, NeKit.T.TextDim, TextAlignmentOptions.Center, true, false, false, 3f);
        var zval = NeKit.TxtPx(pcard, "ZoomVal", NeKit.F1(cam.ZoomFactor) + "x", zx, 68f, zw, 46f, 32, NeKit.T.AccentText, TextAlignmentOptions.Center, true, false, false, 0f);
        NeKit.IconBtn(pcard, "ZoomOut", zx, 118f, (zw - 8f) / 2f, 64f, "minus", NeKit.T.SurfaceRaised, NeKit.T.Text, () =>
        {
            ZoomActive(-0.5f);
            UiRefreshPtz();
        });
        NeKit.IconBtn(pcard, "ZoomIn", zx + (zw + 8f) / 2f, 118f, (zw - 8f) / 2f, 64f, "plus", NeKit.T.SurfaceRaised, NeKit.T.Text, () =>
        {
            ZoomActive(0.5f);
            UiRefreshPtz();
        });
        // The rotation reset runs outside the try, while the zoom reset sits inside it. A zoom
        // failure therefore still reaches UiRefreshPtz.
        NeKit.Btn(pcard, "ResetView", zx, 190f, zw, 64f, "RESET", NeKit.Kind.Ghost, () =>
        {
            ResetActiveRotation();
            try
            {
                UiCam(_activeCameraIdx)?.ResetZoom();
            }
            catch { }

            UiRefreshPtz();
        }, "refresh", 17);
        // The zoom label is stored only after the buttons are built. UiRefreshPtz updates it from
        // then on.
        _uiPtzZoomLbl = zval;
        // ---- 3 ô trạng thái/toggle ---- //
        float qw = (bw - 16f) / 3f;
        _uiQOnline = UiQuickTile(root, "QOnline", bx, 350f, qw, 96f, "power", "ONLINE", () =>
        {
            var c = UiCam(_activeCameraIdx);
            if (c == null)
                return;
            c.Online = !c.Online;
            UiMarkDirty();
            UiRefreshQuick();
            // Online and night changes also refresh the feeds because they alter how a feed is
            // drawn. The patrol toggle does not.
            UiRefreshFeeds();
        });
        _uiQPatrol = UiQuickTile(root, "QPatrol", bx + qw + 8f, 350f, qw, 96f, "patrol", "PATROL", () =>
        {
            var c = UiCam(_activeCameraIdx);
            if (c == null)
                return;
            c.Patrol = !c.Patrol;
            UiMarkDirty();
            UiRefreshQuick();
        });
        _uiQNight = UiQuickTile(root, "QNight", bx + 2f * (qw + 8f), 350f, qw, 96f, "moon", "NIGHT", () =>
        {
            var c = UiCam(_activeCameraIdx);
            if (c == null)
                return;
            // Steps through 0 → 1 → 2 → 0, shown as AUTO → ON → OFF → AUTO.
            c.NightMode = (c.NightMode + 1) % 3;
            UiMarkDirty();
            UiRefreshQuick();
            UiRefreshFeeds();
        });
        // ---- hai nút dưới ---- //
        float bw2 = 83f;
        // The two bottom buttons split the column with a 10 px gap: (446-10)/2 = 218 px each.
        float bwHalf = (bw - 10f) / 2f;
        var saveBtn = NeKit.Btn(root, "SavePhoto", bx, 456f, bwHalf, bw2, "SAVE PHOTO", NeKit.Kind.Accent, UiSavePhoto, "photo", 18);
        _uiPhotoBg = saveBtn.GetComponent<Image>();
        // The label is found by its child name. If NeKit.Btn does not create a child with that
        // name, the field is null.
        _uiPhotoLbl = saveBtn.transform.Find("T_XUAIGNORE")?.gameObject;
        _uiPhotoIco = saveBtn.transform.Find("Ico")?.GetComponent<Image>();
        NeKit.Btn(root, "EditCam", bx + bwHalf + 10f, 456f, bwHalf, bw2, "EDIT", NeKit.Kind.Ghost, () => SwitchScreen("edit"), "pencil", 18);
        // Fills the tiles, the photo button and the PTZ readout once, right after building.
        UiRefreshQuick();
        UiRefreshPtz();
    }

    private void UiRefreshFeeds()
    {
        for (int i = 0; i < _uiFeeds.Count; i++)
            UiRefreshFeed(_uiFeeds[i]);
    }

    /// <summary>
    /// Pan and tilt are rounded to whole degrees, with tilt negated. The zoom text is copied onto
    /// the PTZ card and onto every feed that has a zoom label.
    /// </summary>
    private void UiRefreshPtz()
    {
        var cam = UiCam(_activeCameraIdx);
        if (cam == null)
            return;
        try
        {
            NeKit.SetLabel(_uiPtLbl, "PAN " + NeKit.Inv(Mathf.RoundToInt(cam.PanDeg)) + "   TILT " + NeKit.Inv(Mathf.RoundToInt(-cam.TiltDeg)));
            NeKit.SetLabel(_uiPtzZoomLbl, NeKit.F1(cam.ZoomFactor) + "x");
            foreach (var f in _uiFeeds)
                if (f.ZoomTxt != null)
                    NeKit.SetLabel(f.ZoomTxt, NeKit.F1(cam.ZoomFactor) + "x");
        }
        catch { }
    }

    private UiQuick UiQuickTile(UnityEngine.Transform parent, string name, float x, float y, float w, float h, string icon, string label, System.Action onClick)
    {
        var go = NeKit.Card(parent, name, x, y, w, h, NeKit.T.Surface);
        NeKit.Click(go, onClick, name);
        var q = new UiQuick { Bg = go.GetComponent<Image>() };
        var iconGo = NeKit.Px(go.transform, "Ico", (w - 28f) / 2f, 12f, 28f, 28f);
        q.Icon = iconGo.AddComponent<Image>();
        q.Icon.sprite = NeKit.IconSprite(icon);
        q.Icon.color = NeKit.T.TextDim;
        q.Icon.preserveAspect = true;
        q.Icon.raycastTarget = false;
        NeKit.TxtPx(go.transform, "L", label, 4f, 44f, w - 8f, 22f, 15, NeKit.T.TextDim, TextAlignmentOptions.Center, true, false, false, 2f);
        q.State = NeKit.TxtPx(go.transform, "S", "", 4f, 66f, w - 8f, 24f, 17, NeKit.T.Text, TextAlignmentOptions.Center, true, false, false, 0f);
        return q;
    }

    /// <summary>
    /// Tone 1 gives green for on. Tone 2 keeps a neutral background with full-strength text. Tone 3
    /// uses the night tint, with the background mixed 16% toward it. Any other tone is dim and
    /// neutral.
    /// </summary>
    private void UiSetQuick(UiQuick q, string state, int tone)
    {
        if (q == null)
            return;
        try
        {
            Color bg = tone switch
            {
                1 => NeKit.T.SuccessSoft,
                3 => NeKit.Mix(NeKit.T.Surface, NeKit.T.NightTint, 0.16f),
                _ => NeKit.T.Surface
            };

            Color txt = tone switch
            {
                1 => NeKit.T.Success,
                2 => NeKit.T.Text,
                3 => NeKit.T.NightTint,
                _ => NeKit.T.TextDim
            };

            Color icon = tone switch
            {
                1 => NeKit.T.Success,
                3 => NeKit.T.NightTint,
                _ => NeKit.T.TextDim
            };

            if (q.Bg != null)
                q.Bg.color = bg;
            if (q.Icon != null)
                q.Icon.color = icon;
            NeKit.SetLabel(q.State, state, txt);
        }
        catch { }
    }

    private void UiRefreshQuick()
    {
        var cam = UiCam(_activeCameraIdx);
        if (cam == null)
            return;
        UiSetQuick(_uiQOnline, cam.Online ? "ON" : "OFF", cam.Online ? 1 : 0);
        UiSetQuick(_uiQPatrol, cam.Patrol ? "ON" : "OFF", cam.Patrol ? 1 : 0);
        // Night mode 1 shows ON in the night tone, 2 shows OFF dimmed, and 0 shows AUTO in tone 2.
        UiSetQuick(_uiQNight, cam.NightMode == 1 ? "ON" : cam.NightMode == 2 ? "OFF" : "AUTO", cam.NightMode == 1 ? 3 : cam.NightMode == 2 ? 0 : 2);
        UiRefreshPhotoBtn();
    }

    private void UiRefreshPhotoBtn()
    {
        // While _uiPhotoFeedbackUntil is positive, the SAVED/FAILED feedback is left alone instead
        // of being replaced by the normal label.
        if (_uiPhotoFeedbackUntil > 0f)
            return;
        var cam = UiCam(_activeCameraIdx);
        bool on = cam != null && cam.Online;
        try
        {
            NeKit.SetLabel(_uiPhotoLbl, "SAVE PHOTO", on ? NeKit.T.Text : NeKit.T.DisabledText);
            if (_uiPhotoBg != null)
                _uiPhotoBg.color = on ? NeKit.T.AccentFill : NeKit.T.Disabled;
            if (_uiPhotoIco != null)
                _uiPhotoIco.color = on ? NeKit.T.Text : NeKit.T.DisabledText;
        }
        catch { }
    }

    /// <summary>
    /// Saves a photo from the active camera. For an offline or missing camera it only repaints the
    /// disabled button. An exception counts as a failure and is logged only in debug mode.
    /// </summary>
    private void UiSavePhoto()
    {
        var cam = UiCam(_activeCameraIdx);
        if (cam == null || !cam.Online)
        {
            UiRefreshPhotoBtn();
            return;
        }

        bool ok = false;
        string path = "";
        try
        {
            ok = SavePhotoActive(out path);
        }
        catch (Exception ex)
        {
            if (_dbg)
                MelonLogger.Error("[NetEye] SavePhoto: " + ex.Message);
        }

        NeKit.SetLabel(_uiPhotoLbl, ok ? "SAVED" : "FAILED", ok ? NeKit.T.Success : NeKit.T.DangerText);
        if (_uiPhotoBg != null)
            _uiPhotoBg.color = ok ? NeKit.T.SuccessSoft : NeKit.T.DangerSoft;
        // The feedback window is measured in unscaled time, so it runs for 2.5 s even when the
        // game's time scale is changed.
        _uiPhotoFeedbackUntil = Time.unscaledTime + 2.5f;
        if (ok && _dbg)
            MelonLogger.Msg("[NetEye] Photo saved: " + path);
    }

    /// <summary>
    /// Steps the active camera by dir through the current display order, wrapping at both ends,
    /// then switches to the live screen.
    /// </summary>
    private void CycleCamera(int dir)
    {
        if (_cameras.Count == 0)
            return;
        // ◀▶ đi theo THỨ TỰ ĐANG HIỆN (sort + lọc); mất lọc → đi theo thứ tự gốc.
        var order = UiNavOrder();
        int p = order.IndexOf(_activeCameraIdx);
        if (order.Count == 0 || p < 0)
            _activeCameraIdx = (((_activeCameraIdx + dir) % _cameras.Count) + _cameras.Count) % _cameras.Count;
        else
            _activeCameraIdx = order[(((p + dir) % order.Count) + order.Count) % order.Count];
        SwitchScreen("live");
    }

    /// <summary>
    /// The first ordering is used only if it still contains the active camera. Otherwise the second
    /// ordering is used, so a camera outside the first one can still be navigated.
    /// </summary>
    private List<int> UiNavOrder()
    {
        var o = UiSortedIdx(true);
        return o.Contains(_activeCameraIdx) ? o : UiSortedIdx(false);
    }
}
