/*
 * Builds three screens of the NetEye phone UI: the per-camera edit screen, the alerts list and the
 * paged photo grid. Each builder lays widgets under the given root with NeKit and wires callbacks.
 * Most edit callbacks first re-resolve their camera through UiEditTarget, so a camera removed
 * while the screen is open is ignored, and then flag the camera list as changed. Several actions
 * rebuild the whole screen through SwitchScreen instead of patching widgets, and the rebuild
 * helpers depend on fields that the builders leave behind: group-pick row and width, remove-button
 * parts, alerts scroll rect and first event, and photo tiles.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;

namespace NetEye
{
    public sealed partial class NetEyeMod : MelonMod
    {
        /// <summary>
        /// Lays out a left column (name, location, category, default name, removal) and a right
        /// column (status, alerts, night vision, patrol) for the camera at _activeCameraIdx;
        /// several widgets are stored in fields so later callbacks can update them in place.
        /// </summary>
        private void BuildEditScreen(Transform root)
        {
            NeKit.IconBtn(root, "BackBtn", 0f, 0f, 60f, 50f, "back",
                          NeKit.T.SurfaceRaised, NeKit.T.Text,
                          () => SwitchScreen("live"));
            NeKit.TxtPx(root, "Title", "EDIT CAMERA", 74f, 0f, 320f, 50f, 24, NeKit.T.Text,
                        TextAlignmentOptions.Left, true, false, false, 2f);
            // A stale or unset index, for example after the camera list shrank, shows an empty
            // card and returns before any edit field or stored widget is touched.
            if (_activeCameraIdx < 0 || _activeCameraIdx >= _cameras.Count) {
                NeKit.Empty(root, "EmptyCard", 120f, 80f, 937f, 419f,
                            "camera", "No camera selected", "The camera is gone. Go back and pick another one.");
                return;
            }
            NetEyeCamera cam = _cameras[_activeCameraIdx];
            _uiEditCam = cam;
            // The subtitle object is kept so the name and location commit callbacks can rewrite it
            // without rebuilding the screen.
            GameObject sub = NeKit.TxtPx(root, "Sub", cam.Name + "   |   " + UiLoc(cam), 557f, 0f, 620f, 50f, 17,
                                         NeKit.T.TextDim, TextAlignmentOptions.Right, true, false, false, 0f);
            Transform l = NeKit.Column(root, "Left", 0f, 58f, 580f, 481f, out ScrollRect lSr, 6f);
            NeKit.Section(l, "IDENTITY");
            // The subtitle is refreshed only while the camera is still listed; CommitRename itself
            // ignores empty input and cameras that are gone.
            var nameField = NeKit.InputRow(l, "InName", "NAME", cam.Name ?? "", "Camera name",
                s => { CommitRename(cam, s); if (_cameras.Contains(cam)) NeKit.SetLabel(sub, cam.Name + "   |   " + UiLoc(cam)); }, 32, 76f);
            _camInputs.Add(nameField);
            var locField = NeKit.InputRow(l, "InLoc", "LOCATION", UiLoc(cam), "Location",
                s => { CommitLocationRename(cam, s); if (_cameras.Contains(cam)) NeKit.SetLabel(sub, cam.Name + "   |   " + UiLoc(cam)); }, 32, 76f);
            _camInputs.Add(locField);
            // Input is normalised by CleanGroup and compared with the current group, so
            // re-submitting the same text neither marks anything dirty nor rebuilds the quick-pick
            // chips.
            _uiGroupField = NeKit.InputRow(l, "InGroup", "CATEGORY", UiGroup(cam), "e.g. Bungalow, Motel",
                s => {
                    NetEyeCamera ce = UiEditTarget(cam); if (ce == null) return;
                    string cleaned = CleanGroup(s);
                    if (cleaned == UiGroup(ce)) return;
                    ce.Group = cleaned; UiMarkDirty();
                    if (_dbg) MelonLogger.Msg(LP + "Category of '" + ce.Name + "' -> '" + cleaned + "'");
                    UiFillGroupPicks(cam);
                }, 24, 76f);
            _camInputs.Add(_uiGroupField);
            var groupRow = NeKit.Row(l, "GroupPicks", 52f, new Color(0f, 0f, 0f, 0f));
            // UiFillGroupPicks reads this row and its width later, so both must be set before the
            // first fill below.
            _uiGroupPicksRow = groupRow; _uiGroupPicksW = NeKit.RowW;
            UiFillGroupPicks(cam);
            NeKit.Btn(NeKit.Row(l, "DefaultRow", 64f, new Color(0f, 0f, 0f, 0f)).transform, "DefaultBtn", 0f, 4f, NeKit.RowW, 56f,
                      "RESTORE DEFAULT NAME", NeKit.Kind.Ghost, () => ResetCameraToDefault(cam), "refresh", 17);
            NeKit.Gap(l, 6f);
            NeKit.Section(l, "REMOVE", null, NeKit.T.DangerText);
            NeKit.Txt(NeKit.Row(l, "RemoveNote", 64f, NeKit.T.SurfaceAlt).transform, "T",
                      "Gives the camera back to your inventory. You have to be within " + NeKit.Inv((int)REMOVE_RANGE) + " m of it.",
                      new Vector2(0.04f, 0.08f), new Vector2(0.96f, 0.92f), 16, NeKit.T.TextDim, TextAlignmentOptions.Left, false, false, true, 0f);
            // The button's Image and label are kept so UiRemoveTap can recolour and relabel it
            // during the two-tap confirmation.
            var removeGo = NeKit.Btn(NeKit.Row(l, "RemoveRow", 64f, new Color(0f, 0f, 0f, 0f)).transform, "RemoveBtn",
                                     0f, 4f, NeKit.RowW, 56f, "REMOVE CAMERA", NeKit.Kind.DangerOutline,
                                     () => UiRemoveTap(cam), "trash", 17);
            _uiRemoveBg = removeGo.GetComponent<Image>();
            // The label child is found by name; if it is absent the field stays null rather than
            // throwing.
            _uiRemoveLbl = removeGo.transform.Find("T_XUAIGNORE")?.gameObject;


            Transform r = NeKit.Column(root, "Right", 592f, 58f, 585f, 481f, out ScrollRect rSr, 6f);
            NeKit.Section(r, "STATUS");
            // Each toggle flips the live camera value, then pushes the new state back to its own
            // widget, so the visual always follows the stored value.
            _uiTOnline = NeKit.ToggleRow(r, "TglOnline", "Online", "Offline cameras show no picture.", cam.Online,
                () => { NetEyeCamera c = UiEditTarget(cam); if (c != null) { c.Online = !c.Online; NeKit.SetToggle(_uiTOnline, c.Online); UiMarkDirty(); } }, "ON", "OFF", 76f);
            _uiTFav = NeKit.ToggleRow(r, "TglFavorite", "Favourite", "Shown first on DASH and CAMS.", cam.Favorite,
                () => { NetEyeCamera c = UiEditTarget(cam); if (c != null) { c.Favorite = !c.Favorite; NeKit.SetToggle(_uiTFav, c.Favorite); UiMarkDirty(); } }, "ON", "OFF", 76f);
            NeKit.Section(r, "ALERTS");
            _uiTMotion = NeKit.ToggleRow(r, "TglMotion", "Motion alert", "Notify when someone walks into view.", cam.MotionAlert,
                () => { NetEyeCamera c = UiEditTarget(cam); if (c != null) { c.MotionAlert = !c.MotionAlert; NeKit.SetToggle(_uiTMotion, c.MotionAlert); UiMarkDirty(); } }, "ON", "OFF", 76f);
            _uiTPolice = NeKit.ToggleRow(r, "TglPolice", "Police alert", "Notify when police come near.", cam.PoliceAlert,
                () => { NetEyeCamera c = UiEditTarget(cam); if (c != null) { c.PoliceAlert = !c.PoliceAlert; NeKit.SetToggle(_uiTPolice, c.PoliceAlert); UiMarkDirty(); } }, "ON", "OFF", 76f);
            NeKit.Section(r, "NIGHT VISION");
            var nvGo = NeKit.Row(r, "NvRow", 76f, NeKit.T.Surface);
            NeKit.RowTexts(nvGo.transform, "Mode", "AUTO = only at night", 0.045f, 0.42f);
            // The segmented control spans 44% to 95.5% of the row, e.g. RowW 560 gives segX 246.4
            // and segW 534.8 - 246.4 = 288.4.
            float segX = NeKit.RowW * 0.440f;
            float segW = NeKit.RowW * 0.955f - segX;
            // The stored mode is clamped to 0..2 so an out-of-range value still selects a segment;
            // index 0 is AUTO, 1 ON, 2 OFF, and the callback clamps again before storing.
            _uiNvSeg = NeKit.Segmented(nvGo.transform, segX, 12f, segW, 52f,
                                       new[] { "NvAuto", "NvOn", "NvOff" }, new[] { "AUTO", "ON", "OFF" },
                                       Mathf.Clamp(cam.NightMode, 0, 2),
                                       (int i) => { NetEyeCamera c = UiEditTarget(cam); if (c != null) { c.NightMode = Mathf.Clamp(i, 0, 2); NeKit.SetSegment(_uiNvSeg, c.NightMode); UiMarkDirty(); } }, 17);
            NeKit.Section(r, "PATROL");
            _uiTPatrol = NeKit.ToggleRow(r, "TglPatrol", "Patrol", "Pans back and forth on its own.", cam.Patrol,
                () => { NetEyeCamera c = UiEditTarget(cam); if (c != null) { c.Patrol = !c.Patrol; NeKit.SetToggle(_uiTPatrol, c.Patrol); UiMarkDirty(); } }, "ON", "OFF", 76f);
            // Declared before the rows are built so the stepper lambdas capture these variables;
            // they run only on a tap, after StepperRow has assigned the returned label.
            GameObject rangeLbl = null, speedLbl = null;
            rangeLbl = NeKit.StepperRow(r, "Range", "Range", "Total sweep, " + NeKit.Inv((int)UiPatrolRangeMin) + " to " + NeKit.Inv((int)UiPatrolRangeMax) + " deg.",
                                        NeKit.Inv(Mathf.RoundToInt(cam.PatrolRange)) + " deg",
                                        () => UiStepPatrol(cam, true, -10f, rangeLbl),
                                        () => UiStepPatrol(cam, true, 10f, rangeLbl), 76f);
            speedLbl = NeKit.StepperRow(r, "Speed", "Speed", "4 to 40 deg per second.",
                                        NeKit.Inv(Mathf.RoundToInt(cam.PatrolSpeed)) + " deg/s",
                                        () => UiStepPatrol(cam, false, -2f, speedLbl),
                                        () => UiStepPatrol(cam, false, 2f, speedLbl), 76f);
        }

        // Category quick-picks: existing groups as tap-to-set buttons, plus a NONE button to clear.
        private void UiFillGroupPicks(NetEyeCamera cam)
        {
            // Without a registered row or a camera there is nothing to fill, which also covers
            // being called before BuildEditScreen has run.
            GameObject row = _uiGroupPicksRow;
            if (row == null || cam == null) return;
            // Children are deactivated as well as destroyed because Unity's Destroy completes only
            // at the end of the frame, and the old chips would otherwise stay visible beside the
            // new ones until then.
            for (int i = row.transform.childCount - 1; i >= 0; i--) { GameObject c = row.transform.GetChild(i).gameObject; c.SetActive(false); UnityEngine.Object.Destroy(c); }
            string cur = UiGroup(cam);
            List<string> groups = UiAllGroups();
            float x = 0f; int shown = 0;
            // NONE is offered only when the camera already has a category, since clearing an empty
            // one would do nothing.
            if (cur.Length > 0) {
                float w = NeKit.ChipW("NONE", 15) + 34f;
                NeKit.Btn(row.transform, "GroupNone", x, 6f, w, 40f, "NONE", NeKit.Kind.Ghost, () => UiSetGroup(cam, ""), "cross", 15); x += w + 8f; shown++;
            }
            for (int i = 0; i < groups.Count; i++) {
                string g = groups[i];
                bool cur2 = string.Equals(g, cur, StringComparison.OrdinalIgnoreCase);
                // Chip width is text width plus padding, capped at 220. With a row width of 560
                // and three capped chips, x becomes 228 and then 456, and the third chip (456 +
                // 220 = 676) stops the loop.
                float w = Mathf.Min(NeKit.ChipW(g, 15) + 10f, 220f);
                // Filling stops at the first chip that does not fit, so later, shorter group names
                // are not tried.
                if (x + w > _uiGroupPicksW) break;
                // The camera's own group is drawn as Accent with no action, so tapping it does
                // nothing; every other chip assigns its group.
                NeKit.Btn(row.transform, "GroupPick" + NeKit.Inv(i), x, 6f, w, 40f, g, cur2 ? NeKit.Kind.Accent : NeKit.Kind.Soft, cur2 ? (Action)null : () => UiSetGroup(cam, g), null, 15); x += w + 8f; shown++;
            }
            // The hint appears when no chip was placed: the camera has no category and either no
            // groups exist or the first one did not fit.
            if (shown == 0) {
                NeKit.TxtPx(row.transform, "Hint", "Give cameras a category (house, stash, area) and filter them on DASH and CAMS.",
                            4f, 0f, _uiGroupPicksW - 8f, 52f, 15, NeKit.T.TextDim, TextAlignmentOptions.Left, false, false, true, 0f);
            }
        }
        /// <summary>
        /// Applies a quick-pick choice (an empty string clears the category), mirrors the cleaned
        /// value into the category input field and redraws the chips so the highlight moves.
        /// </summary>
        private void UiSetGroup(NetEyeCamera cam, string g)
        {
            NetEyeCamera ce = UiEditTarget(cam); if (ce == null) return;
            ce.Group = CleanGroup(g); UiMarkDirty();
            if (_dbg) MelonLogger.Msg(LP + "Category of '" + ce.Name + "' -> '" + ce.Group + "'");
            // Errors while writing to the input field are swallowed so the chip refill below still
            // runs.
            try { if (_uiGroupField != null) { _uiGroupField.text = ce.Group; _uiGroupField.ForceLabelUpdate(); } } catch { }
            UiFillGroupPicks(ce);
        }

        /// <summary>
        /// Returns the camera only while _cameras still contains it, letting callbacks built for a
        /// since-removed camera become no-ops.
        /// </summary>
        private NetEyeCamera UiEditTarget(NetEyeCamera cam)
        {
            if (cam == null || !_cameras.Contains(cam)) return null;
            return cam;
        }

        /// <summary>
        /// Steps either patrol range or patrol speed and updates the given label. Range snaps to a
        /// multiple of 10 before clamping, e.g. 47 + 10 = 57 becomes 60; speed is rounded to a
        /// whole number and kept within 4..40, e.g. 39 + 2 = 41 becomes 40.
        /// </summary>
        private void UiStepPatrol(NetEyeCamera cam, bool range, float delta, GameObject lbl)
        {
            cam = UiEditTarget(cam);
            if (cam == null) return;
            if (range) {
                cam.PatrolRange = Mathf.Clamp(Mathf.Round((cam.PatrolRange + delta) / 10f) * 10f, UiPatrolRangeMin, UiPatrolRangeMax);
                NeKit.SetLabel(lbl, NeKit.Inv(Mathf.RoundToInt(cam.PatrolRange)) + " deg");
            } else {
                cam.PatrolSpeed = Mathf.Clamp(Mathf.Round(cam.PatrolSpeed + delta), 4f, 40f);
                NeKit.SetLabel(lbl, NeKit.Inv(Mathf.RoundToInt(cam.PatrolSpeed)) + " deg/s");
            }
            UiMarkDirty();
        }

        /// <summary>
        /// Two-tap removal. A first allowed tap arms the button for 4 s of unscaled time, so game
        /// pause or time scale does not shorten it, and a second tap inside that window removes. A
        /// refused check disarms and shows the reason in warning colour.
        /// </summary>
        private void UiRemoveTap(NetEyeCamera cam)
        {
            NetEyeCamera tgt = UiEditTarget(cam);
            // The camera is already gone, so the user is sent back to the camera list instead of
            // seeing an error.
            if (tgt == null) { SwitchScreen("cameras"); return; }
            string reason = ""; bool allowed = false;
            // Exceptions from the check count as not allowed, with a generic reason.
            try { allowed = CanRemoveCamera(tgt, out reason); } catch (Exception e) { reason = "Not available"; if (_dbg) MelonLogger.Error("[NetEye] CanRemoveCamera: " + e.Message); }
            float now = Time.unscaledTime;
            if (!allowed) { _uiRemoveArmed = false; NeKit.SetLabel(_uiRemoveLbl, string.IsNullOrEmpty(reason) ? "NOT POSSIBLE" : reason.ToUpperInvariant(), NeKit.T.Warning); _uiRemoveUntil = now + 2.5f; return; }
            // Arms on the first tap or when the previous window has expired; the label and fill
            // change to signal that a second tap is needed.
            if (!_uiRemoveArmed || now > _uiRemoveUntil) { _uiRemoveArmed = true; NeKit.SetLabel(_uiRemoveLbl, "TAP AGAIN TO REMOVE", NeKit.T.Text); if (_uiRemoveBg != null) _uiRemoveBg.color = NeKit.T.DangerFill; _uiRemoveUntil = now + 4f; return; }
            _uiRemoveArmed = false;
            bool ok = false; try { ok = RemoveCamera(tgt, out reason); } catch (Exception e) { reason = "Failed"; if (_dbg) MelonLogger.Error("[NetEye] RemoveCamera: " + e.Message); }
            if (ok) { if (_dbg) MelonLogger.Msg(LP + "Camera removed from the app."); SwitchScreen("cameras"); }
            else { NeKit.SetLabel(_uiRemoveLbl, string.IsNullOrEmpty(reason) ? "FAILED" : reason.ToUpperInvariant(), NeKit.T.Warning); if (_uiRemoveBg != null) _uiRemoveBg.color = NeKit.KindFill(NeKit.Kind.DangerOutline); _uiRemoveUntil = now + 2.5f; }
        }

        /// <summary>
        /// Renames the camera to "Cam" plus its two-digit, 1-based list position (index 4 gives
        /// "Cam 05", index 99 gives "Cam 100") and relabels its location from its position. The
        /// screen is then rebuilt so the input fields show the new values.
        /// </summary>
        private void ResetCameraToDefault(NetEyeCamera cam)
        {
            int i = cam != null ? _cameras.IndexOf(cam) : -1;
            if (i < 0) return;
            NetEyeCamera e = _cameras[i];
            // A camera with no Root resolves its location from the world origin.
            Vector3 home = e.Root != null ? e.Root.transform.position : Vector3.zero;
            string name = "Cam " + (i + 1).ToString("00");
            string loc = ResolveLocationName(home);
            e.Name = name; e.Location = loc;
            // Built-in cameras also have their name and location stored in maps keyed by position,
            // so the reset is recorded there as well.
            if (e.IsVanilla && e.Root != null) { _vanillaCamNames[PosKey(home)] = name; _vanillaCamLocations[PosKey(home)] = loc; }
            _camerasDirty = true;
            if (_dbg) MelonLogger.Msg(LP + "Reset camera " + i + " to defaults: '" + name + "' / '" + loc + "'.");
            SwitchScreen(_currentScreen);
        }

        /// <summary>
        /// Commits a typed name: trimmed, ignored when empty, cut to 32 characters, and skipped
        /// when unchanged, so only real changes set _camerasDirty.
        /// </summary>
        private void CommitRename(NetEyeCamera cam, string text)
        {
            int idx = cam != null ? _cameras.IndexOf(cam) : -1;
            if (idx < 0) return;
            string n = (text ?? "").Trim();
            if (n.Length == 0) return;
            if (n.Length > 32) n = n.Substring(0, 32);
            NetEyeCamera e = _cameras[idx];
            if (e.Name == n) return;
            e.Name = n;
            // For built-in cameras the name is also stored under a key made from the camera's
            // world position.
            if (e.IsVanilla && e.Root != null) _vanillaCamNames[PosKey(e.Root.transform.position)] = n;
            _camerasDirty = true;
            if (_dbg) MelonLogger.Msg(LP + "Renamed camera " + idx + " -> '" + n + "'");
        }

        /// <summary>
        /// Same input rules as CommitRename, applied to the location text and its position-keyed
        /// map for built-in cameras.
        /// </summary>
        private void CommitLocationRename(NetEyeCamera cam, string text)
        {
            int idx = cam != null ? _cameras.IndexOf(cam) : -1;
            if (idx < 0) return;
            string n = (text ?? "").Trim();
            if (n.Length == 0) return;
            if (n.Length > 32) n = n.Substring(0, 32);
            NetEyeCamera e = _cameras[idx];
            if (e.Location == n) return;
            e.Location = n;
            if (e.IsVanilla && e.Root != null) _vanillaCamLocations[PosKey(e.Root.transform.position)] = n;
            _camerasDirty = true;
            if (_dbg) MelonLogger.Msg(LP + "Relocated camera " + idx + " -> '" + n + "'");
        }


        // --- ALERTS
        private void BuildAlertsScreen(Transform root)
        {
            // Opening the list counts as seeing the events; failures here must not block drawing.
            try { MarkEventsSeen(); } catch { }
            // The count and the first event object are kept so UiRebuildAlertsKeepScroll can tell
            // how many events arrived above the old first row.
            int total = Events.Count; _uiAlertsShown = total; _uiAlertsFirst = total > 0 ? Events[0] : null;
            NeKit.TxtPx(root, "Title", "ALERTS", 4f, 0f, 200f, 50f, 24, NeKit.T.Text, TextAlignmentOptions.Left, true, false, false, 2f);
            NeKit.Chip(root, "Count", 150f, 10f, 64f, 30f, NeKit.Inv(total), NeKit.T.AccentText, NeKit.T.AccentSoft, 16);
            // CLEAR empties the event list and unseen counter, then rebuilds this screen so it
            // shows the empty state.
            NeKit.Btn(root, "ClearAlerts", 1017f, 4f, 160f, 42f, "CLEAR", total > 0 ? NeKit.Kind.Danger : NeKit.Kind.Disabled,
                      () => { try { Events.Clear(); UnseenEvents = 0; } catch { } SwitchScreen("alerts"); }, "trash", 17);
            if (total == 0) {
                NeKit.Empty(root, "EmptyCard", 120f, 80f, 937f, 419f,
                            "bell", "No alerts yet", "Turn on motion or police alerts in a camera's EDIT screen. New events show up here.");
                return;
            }
            Transform list = NeKit.Column(root, "List", 0f, 58f, 1177f, 481f, out ScrollRect alSr, UiAlertGap);
            _uiAlertsSr = alSr;
            // At most the first 60 events are drawn.
            int show = Math.Min(total, 60);
            for (int i = 0; i < show; i++) {
                NetEyeEvent e = Events[i]; if (e == null) continue;
                int camIdx = UiFindCam(e);   // -1 = event from a removed/unknown camera; row not tappable
                GameObject row = NeKit.Row(list, "Alert" + NeKit.Inv(i), UiAlertRowH, NeKit.T.Surface);
                string g; Color fg, bg;
                // The event kind picks the icon and its colours; any kind not listed falls back to
                // a neutral info look.
                switch (e.Kind) {
                    case NetEyeEventKind.Motion: g = "motion"; fg = NeKit.T.Warning; bg = NeKit.T.WarningSoft; break;
                    case NetEyeEventKind.Police: g = "shield"; fg = NeKit.T.Danger;  bg = NeKit.T.DangerSoft;  break;
                    case NetEyeEventKind.Player: g = "user";   fg = NeKit.T.AccentText; bg = NeKit.T.AccentSoft; break;
                    default:                     g = "info";   fg = NeKit.T.TextDim; bg = NeKit.T.SurfaceRaised; break;
                }
                GameObject tile = NeKit.Card(row.transform, "Kind", 12f, 10f, 60f, 60f, bg);
                NeKit.IconImg(tile.transform, "Ico", g, 15f, 15f, 30f, 30f, fg);
                // Text width leaves 86 on the left for the kind tile and 70 on the right for the
                // chevron.
                float textW = NeKit.RowW - 86f - 70f;
                NeKit.TxtPx(row.transform, "Text", string.IsNullOrEmpty(e.Text) ? e.Kind.ToString() : e.Text,
                            86f, 10f, textW, 34f, 20, NeKit.T.Text, TextAlignmentOptions.Left, true, false, false, 0f);
                // The day prefix is added only for a positive GameDay, e.g. "Day 3  " followed by
                // the time text.
                string uiT = (e.GameDay > 0 ? ("Day " + NeKit.Inv(e.GameDay) + "  ") : "") + e.GameTime;
                NeKit.TxtPx(row.transform, "Sub", (string.IsNullOrEmpty(e.CamName) ? "Camera" : e.CamName) + "   |   " + uiT,
                            86f, 44f, textW, 28f, 16, NeKit.T.TextDim, TextAlignmentOptions.Left, false, false, false, 0f);
                // Only events whose camera is still found get a chevron and a tap that opens that
                // camera's live view.
                if (camIdx >= 0) {
                    NeKit.IconImg(row.transform, "Chev", "chevron", NeKit.RowW - 56f, 26f, 28f, 28f, NeKit.T.TextDim);
                    int ci = camIdx;
                    NeKit.Click(row, () => SwitchToCamLive(ci), "Alert" + NeKit.Inv(i));
                }
            }
        }
        /// <summary>
        /// Rebuilds the alerts screen while keeping the rows the user was reading in view, shifted
        /// down by the number of events that were inserted above the old first row.
        /// </summary>
        private void UiRebuildAlertsKeepScroll()
        {
            float keepY = 0f;
            try { if (_uiAlertsSr != null && _uiAlertsSr.content != null) keepY = _uiAlertsSr.content.anchoredPosition.y; }
            catch { keepY = 0f; }
            // Without a recorded first event, anchorIdx stays 0 and the position is not restored
            // after the rebuild.
            int anchorIdx = 0;
            if (_uiAlertsFirst != null) {
                int show = Math.Min(Events.Count, 60);
                anchorIdx = -1;
                // anchorIdx becomes the old first event's new index; if it is no longer among the
                // first 60 the saved offset is dropped.
                for (int k = 0; k < show; k++) if (object.ReferenceEquals(Events[k], _uiAlertsFirst)) { anchorIdx = k; break; }
                if (anchorIdx < 0) keepY = 0f;
            }
            // Rebuild -> laid-out content, so we can scroll by a whole row and re-paint the arrows.
            SwitchScreen("alerts");
            ScrollRect sr = _uiAlertsSr;
            // Nothing is restored when the list was at the top, nothing was inserted above, or
            // there is no scroll rect.
            if (keepY <= 0.5f || anchorIdx <= 0 || sr == null) return;
            try {
                var content = sr.content; var view = sr.viewport;
                if (content == null || view == null) return;
                // Layout is forced so the content height is current before the new offset is
                // clamped.
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(content);
                // Each inserted row adds 86 to the offset, e.g. keepY 200 with three new events
                // gives 458, clamped to the scrollable height.
                float target = keepY + anchorIdx * 86f;
                float maxY = Mathf.Max(0f, content.rect.height - view.rect.height);
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Clamp(target, 0f, maxY));
                NeKit.UpdateScrollHints();
            } catch { }
        }

        // --- PHOTOS

        private void BuildPhotosScreen(Transform root)
        {
            // The photo view is cleared and the file list is reloaded on every build; a null
            // result or an exception gives an empty list.
            _uiPhotoView = null;
            try { _uiPhotos = ListPhotos() ?? new List<PhotoInfo>(); } catch { _uiPhotos = new List<PhotoInfo>(); }
            int total = _uiPhotos.Count;
            // Rounds up with a minimum of one page, e.g. 13 photos at 6 per page gives (13 + 5) /
            // 6 = 3.
            int pages = Math.Max(1, (total + UiPhotosPerPage - 1) / UiPhotosPerPage);
            // Clamping keeps the saved page valid when the number of photos has dropped since the
            // last visit.
            _uiPhotoPage = Mathf.Clamp(_uiPhotoPage, 0, pages - 1);
            NeKit.IconBtn(root, "BackBtn", 0f, 0f, 60f, 50f, "back", NeKit.T.SurfaceRaised, NeKit.T.Text, () => SwitchScreen("cameras"));
            NeKit.TxtPx(root, "Title", "PHOTOS", 74f, 0f, 200f, 50f, 24, NeKit.T.Text, TextAlignmentOptions.Left, true, false, false, 2f);
            NeKit.Chip(root, "Count", 200f, 10f, 64f, 30f, NeKit.Inv(total), NeKit.T.AccentText, NeKit.T.AccentSoft, 16);
            if (pages > 1) {
                // Arrows are greyed out at either end, and their actions check the bounds again
                // before moving and rebuilding.
                NeKit.IconBtn(root, "PageNext", 1117f, 0f, 60f, 50f, "right", _uiPhotoPage < pages - 1 ? NeKit.T.SurfaceRaised : NeKit.T.Disabled, NeKit.T.Text,
                              () => { if (_uiPhotoPage < pages - 1) { _uiPhotoPage++; SwitchScreen("photos"); } });
                NeKit.TxtPx(root, "Page", NeKit.Inv(_uiPhotoPage + 1) + " / " + NeKit.Inv(pages), 997f, 0f, 112f, 50f, 18, NeKit.T.TextDim, TextAlignmentOptions.Center, true, false, false, 0f);
                NeKit.IconBtn(root, "PagePrev", 929f, 0f, 60f, 50f, "left", _uiPhotoPage > 0 ? NeKit.T.SurfaceRaised : NeKit.T.Disabled, NeKit.T.Text,
                              () => { if (_uiPhotoPage > 0) { _uiPhotoPage--; SwitchScreen("photos"); } });
            }
            _uiPhotoGrid = NeKit.Px(root, "Grid", 0f, 60f, 1177f, 479f);
            if (total == 0) {
                NeKit.Empty(_uiPhotoGrid.transform, "EmptyCard", 120f, 20f, 937f, 419f,
                            "photo", "No photos yet", "Use SAVE PHOTO in the live view. Photos are stored in UserData, folder NetEye Save Photo.");
                return;
            }
            const float gap = 12f;
            float pad = 3f;
            // Cell size subtracts a fixed four horizontal gaps and two vertical gaps whatever the
            // column and row counts; with 4 columns the width is floor((1177 - 48) / 4) = 282.
            float cellW = Mathf.Floor((1177f - gap * 4f) / UiPhotoCols);
            float cellH = Mathf.Floor((479f - gap * 2f) / UiPhotoRows);
            int start = _uiPhotoPage * UiPhotosPerPage;
            // Stops early on the last page, which may hold fewer photos than a full page.
            for (int n = 0; n < UiPhotosPerPage && start + n < total; n++) {
                PhotoInfo p = _uiPhotos[start + n];
                // Photos fill the grid row by row.
                int col = n % UiPhotoCols, row = n / UiPhotoCols;
                GameObject cell = NeKit.Card(_uiPhotoGrid.transform, "Photo" + NeKit.Inv(n),
                                             col * (cellW + gap), row * (cellH + gap), cellW, cellH, NeKit.T.FeedBg);
                NeKit.Click(cell, () => UiOpenPhotoView(p), "Photo" + NeKit.Inv(n));
                // The tile's inner image area is the cell minus the padding on each side.
                UiPhotoTile tile = new UiPhotoTile { P = p, W = cellW - pad * 2f, H = cellH - pad * 2f };
                // Placeholder icon under the thumbnail; raycasts off so the tile click wins.
                GameObject phGo = NeKit.Px(cell.transform, "Ph", (cellW - 40f) / 2f, (cellH - 40f) / 2f - 10f, 40f, 40f);
                var phImg = phGo.AddComponent<UnityEngine.UI.Image>();
                phImg.sprite = NeKit.IconSprite("image"); phImg.color = NeKit.T.TextFaint; phImg.preserveAspect = true; phImg.raycastTarget = false;
                tile.Ph = phGo;
                GameObject rawGo = NeKit.Inset(cell.transform, "Raw", pad, pad, pad, pad);
                // The RawImage starts inactive and ignores raycasts, so at first only the
                // placeholder shows and taps reach the cell's click handler.
                tile.Raw = rawGo.AddComponent<UnityEngine.UI.RawImage>(); tile.Raw.raycastTarget = false; rawGo.SetActive(false);
                // The caption bar sits 3 above the cell's bottom edge, matching the padding.
                GameObject bot = NeKit.Px(cell.transform, "Bottom", pad, cellH - 31f, cellW - pad * 2f, 28f);
                NeKit.Img(bot, new Color(0f, 0f, 0f, 0.62f), false, false);
                NeKit.TxtPx(bot.transform, "Time", UiPhotoTime(p), 6f, 0f, cellW - 18f, 28f, 14, NeKit.T.Text, TextAlignmentOptions.Center, true, false, false, 0f);
                _uiPhotoTiles.Add(tile);
            }
        }

        /// <summary>
        /// Shows the photo's time as a four-digit year, month, day, two spaces and 24-hour time,
        /// using the invariant culture so the format does not follow the system locale. A default
        /// time shows the photo name, and formatting errors fall back to the name or an empty
        /// string.
        /// </summary>
        private static string UiPhotoTime(PhotoInfo p)
        {
            try {
                return p.Time == default(DateTime) ? p.Name
                    : p.Time.ToString("yyyy-MM-dd  HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            } catch { return p.Name ?? ""; }
        }
    }
}
