/*
 * Runs the mod's panel as an app inside the game's phone. It finds the game's Phone, HomeScreen
 * and AppsCanvas components, makes the panel the phone's active app, and turns and scales the
 * phone into landscape while the panel is open. Harmony patches on Phone.RequestCloseApp,
 * GameInput.Exit and PauseMenu.Pause send the game's own close and back actions into the panel.
 * Ui_Tick runs once per frame and compares the phone's real open state with _panelOpen. When the
 * phone is put away it hides the panel, and it reopens the same screen once the phone is drawn
 * again. Opening registers the app, then enters landscape, then shows the panel. Closing leaves
 * landscape, hides the panel, stops the cameras and unregisters, in that order.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using System;
using Il2CppNewtonsoft.Json.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using System.Linq;
using System.Globalization;
using HarmonyLib;
using Il2CppInterop.Runtime.Runtime;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Object;
using Il2CppFishNet.Object.Synchronizing;
using Il2CppFishNet.Serializing.Helping;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Broadcast;
using Il2CppGameKit.Utilities;
using Il2CppScheduleOne.Navigation;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppTMPro;

namespace NetEye
{
    public sealed partial class NetEyeMod : MelonMod
    {
        /// <summary>
        /// Finds and caches the Phone, HomeScreen and AppsCanvas components for the current phone
        /// model. _uiBoundModel records which _phoneModel the cache belongs to, so a new model
        /// forces a fresh lookup. While the Phone can't be found for the same model, lookups are
        /// retried at most every 2 seconds of unscaled time.
        /// </summary>
        private void UiResolvePhone()
        {
            // Cheap cached path while everything is live.
            if (_uiPhone != null && _uiBoundModel == _phoneModel
                && _phoneModel != null) return;
            // Back off while resolution keeps failing, but never accept a
            // binding we can't use.
            if (_uiPhone == null && _uiBoundModel == _phoneModel
                && Time.unscaledTime < _uiResolveRetryAt) return;
            // The next retry time is set before the lookup, so a failing lookup is not repeated
            // every frame.
            _uiResolveRetryAt = Time.unscaledTime + 2f;

            // The cache is cleared and bound to the current model first. If every lookup below
            // fails, _uiPhone stays null and the back-off test above applies on the next call.
            _uiPhone = null; _uiHome = null; _uiApps = null;
            _uiBoundModel = _phoneModel;
            try
            {
                // First choice is the Phone component on the model's parent transform.
                if (_phoneModel != null && _phoneModel.parent != null)
                    _uiPhone = _phoneModel.parent.GetComponent<Phone>();
            }
            catch { _uiPhone = null; }
            try
            {
                if (_uiPhone == null)
                {
                    // Second choice is the stored phone instance cast to Phone, which gives null
                    // if it is not one.
                    Phone p = _phoneInstance as Phone;
                    if (p != null) _uiPhone = p;
                }
            }
            catch { /* keep model-parent result */ }
            // HomeScreen and AppsCanvas are looked up separately, so a failure leaves only that
            // one null; callers then fall back to toggling the raw Canvas components.
            try { if (_homeScreenTransform != null) _uiHome = _homeScreenTransform.GetComponent<HomeScreen>(); }
            catch { _uiHome = null; }
            try { if (_appsCanvasTransform != null) _uiApps = _appsCanvasTransform.GetComponent<AppsCanvas>(); }
            catch { _uiApps = null; }
        }

        /// <summary>
        /// True while the phone UI is shown/animating (game != "closed").
        /// false while it is settled closed; true if resolution failed (then
        /// every caller behaves exactly as it did before this helper).
        /// </summary>
        private bool UiPhoneIsOpen(out bool known)
        {
            // known is reset first, so every exception path reports an unknown state together with
            // the fail-open true.
            known = false;
            try
            {
                UiResolvePhone();
                if (_uiPhone == null) return true;   // fail open: old behaviour
                bool req = _uiPhone.IsOpen;
                // known becomes true only after IsOpen was actually read.
                known = true;
                return req;
            }
            catch { known = false; return true; }
        }

        /// <summary>
        /// Reads the game's static Phone.ActiveApp; an exception from the getter is reported as
        /// null, meaning no app.
        /// </summary>
        private static GameObject UiActiveApp()
        {
            try { return Phone.ActiveApp; } catch { return null; }
        }

        /// <summary>
        /// True when some app other than the panel is the phone's active app; with no panel built
        /// yet, any active app counts as foreign. An exception during the comparison answers false.
        /// </summary>
        private bool UiActiveAppIsForeign()
        {
            GameObject a = UiActiveApp();
            try
            {
                return a != null && (_panel == null || a != _panel);
            }
            catch { return false; }
        }

        // True while the game's pause menu is up.
        private static bool UiIsGamePaused()
        {
            // A missing PauseMenu singleton counts as not paused, and so does any exception.
            try
            {
                if (!Singleton<PauseMenu>.InstanceExists) return false;
                PauseMenu pm = Singleton<PauseMenu>.Instance;
                return pm != null && pm.IsPaused;
            }
            catch { return false; }
        }

        /// <summary>
        /// Makes the panel the phone's foreground app: closes whatever app is requested, opens the
        /// apps canvas, hides the home screen, then sets Phone.ActiveApp to the panel. Each step
        /// has its own try, so one failure does not skip the rest.
        /// </summary>
        private void UiRegisterAsApp()
        {
            // OpenPanelTo calls this before setting _panelOpen. The RequestCloseApp issued below
            // therefore reaches HandleVanillaClose (when patched) with the panel still closed, and
            // it returns without scheduling a reopen.
            UiResolvePhone();
            try
            {
                // open-path: whatever app use() left requested/open (e.g. map)
                // must be closed before our panel owns the phone.
                if (_uiPhone != null) _uiPhone.RequestCloseApp();
            }
            catch (Exception e)
            {
                if (_dbg) MelonLogger.Warning("[NetEye] RequestCloseApp: " + e.Message);
            }
            try { if (_uiApps != null) _uiApps.SetIsOpen(true); }
            catch (Exception e) { if (_dbg) MelonLogger.Warning("[NetEye] AppsCanvas.SetIsOpen: " + e.Message); }
            try { if (_uiHome != null) _uiHome.SetIsOpen(false); }
            catch (Exception e) { if (_dbg) MelonLogger.Warning("[NetEye] HomeScreen.SetIsOpen: " + e.Message); }
            // _uiRegistered is set only when the ActiveApp assignment succeeds; Ui_Tick and
            // CloseAndShowHomeImpl use it to tell whether an unregister is still owed.
            try { Phone.ActiveApp = _panel; _uiRegistered = true; }
            catch (Exception e) { if (_dbg) MelonLogger.Warning("[NetEye] ActiveApp: " + e.Message); }
            // Fallbacks only for builds where those typed getters failed.
            if (_uiHome == null && _homeScreenCanvas != null) _homeScreenCanvas.enabled = false;
            if (_uiApps == null && _appsCanvasCanvas != null) _appsCanvasCanvas.enabled = true;
        }

        /// <summary>
        /// Undoes UiRegisterAsApp. _uiRegistered is cleared first, so even the early return below
        /// leaves no unregister owed.
        /// </summary>
        private void UiUnregisterAsApp()
        {
            _uiRegistered = false;
            // Never clobber another app: Phone.ActiveApp is the release authority.
            GameObject mine = UiActiveApp();
            bool foreign = false;
            // If the comparison throws, foreign stays false and the release goes ahead.
            try { foreign = mine != null && (_panel == null || mine != _panel); } catch { }
            if (foreign) return;
            UiResolvePhone();
            try { Phone.ActiveApp = null; } catch { }
            // Restore the phone to its vertical "home" pose.
            try
            {
                // SetIsHorizontal is called only on an active Phone; a dormant one keeps its
                // current pose here.
                if (_uiPhone != null && _uiPhone.isActiveAndEnabled)
                    _uiPhone.SetIsHorizontal(false);
            }
            catch { }
            try { if (_uiApps != null) _uiApps.SetIsOpen(false); }
            catch { }
            try { if (_uiHome != null) _uiHome.SetIsOpen(true); }
            catch { }
            // Raw canvas fallback, used when the HomeScreen component was not found.
            if (_uiHome == null && _homeScreenCanvas != null) _homeScreenCanvas.enabled = true;
        }

        // ------------------------------------------------- official landscape
        // The game has a real rotated composition slot: Phone owns
        // orientation_Vertical / orientation_Horizontal and eases between them
        // depending on isHorizontal. We drive the game's own slot objects,
        // scale only our PhoneContainer, and rotate the container directly
        // only when the official slot can't be used.
        private Transform UiPhoneContainer()
        {
            // Returns the model's parent when it has one, otherwise the model itself. It returns
            // null with no model, and then landscape entry only reshapes the panel.
            if (_phoneModel == null) return null;
            if (_phoneModel.parent != null) return _phoneModel.parent;
            return _phoneModel;
        }

        /// <summary>
        /// Switches to landscape. It reshapes the panel rect and scales the phone container by the
        /// landscape preference. It turns the phone through the game's horizontal slot when it can,
        /// otherwise by a direct 90° rotation. _uiLandT, _uiScaleBase/_uiScaleSet and
        /// _uiRotBase/_uiRotDirect record exactly what was done so UiLeaveLandscape can undo it.
        /// _uiLand makes repeated calls do nothing.
        /// </summary>
        private void UiEnterLandscape()
        {
            if (_panel == null || _uiLand) return;

            // Full-screen rect in landscape space (the PhoneContainer rotates
            // it onto the screen).
            RectTransform rt = _panel.GetComponent<RectTransform>();
            if (rt != null)
            {
                rt.localRotation = Quaternion.identity;
                // These offsets give a 1201 x 655 rect centred on the anchors. UiLeaveLandscape
                // swaps width and height back and restores the 90° local rotation.
                rt.offsetMin = new Vector2(-600.5f, -327.5f);
                rt.offsetMax = new Vector2(600.5f, 327.5f);
            }

            UiResolvePhone();
            Transform pc = UiPhoneContainer();
            _uiLandT = pc;
            _uiRotDirect = false;
            if (pc != null)
            {
                // The base is the saved original scale when there is one, so repeated entries do
                // not multiply an already enlarged scale.
                _uiScaleBase = _phoneOrigSaved ? _phoneOrigScale : pc.localScale;
                // The preference is clamped to 0.5–2. Example: base (1,1,1) with preference 1.6
                // gives (1.6,1.6,1.6); a preference of 3 is cut to 2.
                float target = Mathf.Clamp(_prefLandscapeScale?.Value != null
                    ? _prefLandscapeScale.Value : 1.6f, 0.5f, 2f);
                _uiScaleSet = _uiScaleBase * target;
                pc.localScale = _uiScaleSet;

                // Prefer the game's horizontal orientation.
                bool useOfficial = false;
                if (_uiPhone != null)
                {
                    try
                    {
                        if (_uiPhone.isActiveAndEnabled)
                        {
                            // An active Phone moves to its horizontal slot by itself.
                            _uiPhone.SetIsHorizontal(true);
                            useOfficial = true;
                        }
                        else
                        {
                            // Pose-only: dormant component still holds the slot.
                            Transform horiz = _uiPhone.orientation_Horizontal;
                            // On a dormant Phone the slot's rotation is copied onto the container,
                            // and the flag is set so the component's state matches the pose.
                            if (horiz != null)
                            {
                                pc.localRotation = horiz.localRotation;
                                _uiPhone.isHorizontal = true;
                                useOfficial = true;
                            }
                        }
                    }
                    catch { useOfficial = false; }
                }
                // If the slot route failed or no Phone was found, the container is turned 90°
                // about Z on top of its base rotation, and the leave path is told to undo it
                // directly.
                if (!useOfficial)
                {
                    _uiRotBase = _phoneOrigSaved ? _phoneOrigRot : pc.localRotation;
                    pc.localRotation = Quaternion.Euler(0f, 0f, 90f) * _uiRotBase;
                    _uiRotDirect = true;
                }
            }
            // _uiLand is set even when no container was found, so UiLeaveLandscape still restores
            // the panel rect.
            _uiLand = true;
            if (_dbg) MelonLogger.Msg(LP + "[UI] Landscape on (scale x" +
                (_prefLandscapeScale?.Value ?? 1.6f).ToString("F2") +
                ", direct=" + _uiRotDirect + ")");
        }

        /// <summary>
        /// Undoes UiEnterLandscape. foreign is true when another app is in front. The panel rect
        /// and the scale are restored either way, but the rotation that app now owns is left alone.
        /// </summary>
        private void UiLeaveLandscape(bool foreign)
        {
            if (!_uiLand) return;
            // Cleared first, so a failure below cannot trigger a second undo.
            _uiLand = false;

            try
            {
                RectTransform rt = _panel != null ? _panel.GetComponent<RectTransform>() : null;
                if (rt != null)
                {
                    // Portrait rect: the landscape rect with width and height swapped (655 x
                    // 1201), turned 90°.
                    rt.localRotation = Quaternion.Euler(0f, 0f, 90f);
                    rt.offsetMin = new Vector2(-327.5f, -600.5f);
                    rt.offsetMax = new Vector2(327.5f, 600.5f);
                }
            }
            catch { }

            // The container is taken and cleared before use; a null here means there is no scale
            // or rotation to undo.
            Transform pc = _uiLandT;
            _uiLandT = null;
            if (pc == null) return;

            // Restore scale only if nothing else changed it since.
            try
            {
                // Squared-distance test with a 1e-8 tolerance. The scale is put back only if it
                // still equals what UiEnterLandscape set, so a rescale by something else while
                // landscape was on is kept.
                if ((pc.localScale - _uiScaleSet).sqrMagnitude < 0.00000001f)
                    pc.localScale = _uiScaleBase;
            }
            catch { }

            try
            {
                if (_uiRotDirect)
                {
                    // A foreign app owns rotation while it is the foreground.
                    if (!foreign) pc.localRotation = _uiRotBase;
                }
                else if (_uiPhone != null)
                {
                    if (foreign)
                    {
                        // With a foreign app in front, the phone's current horizontal flag is
                        // re-applied instead of forcing vertical, which keeps whatever pose that
                        // app set.
                        if (_uiPhone.isActiveAndEnabled) _uiPhone.SetIsHorizontal(_uiPhone.isHorizontal);
                    }
                    else
                    {
                        if (_uiPhone.isActiveAndEnabled)
                            _uiPhone.SetIsHorizontal(false);
                        else
                        {
                            // Dormant Phone: the vertical slot's rotation is copied, mirroring the
                            // horizontal path in UiEnterLandscape.
                            Transform vert = _uiPhone.orientation_Vertical;
                            if (vert != null)
                            {
                                pc.localRotation = vert.localRotation;
                                _uiPhone.isHorizontal = false;
                            }
                        }
                    }
                }
            }
            catch { }
            _uiRotDirect = false;
            if (_dbg) MelonLogger.Msg(LP + "[UI] Landscape off (foreign=" + foreign + ")");
        }

        /// <summary>
        /// Returns every per-phone field to its starting value: no pending reopen, all screens back
        /// to "dashboard", and the component cache and landscape records dropped. Ui_Tick calls
        /// this when the phone model changes while the panel is closed.
        /// </summary>
        private void UiResetSceneState()
        {
            _uiReopenPending = false;
            _uiReopenAtFrame = -1;
            _uiReopenScreen = "dashboard";
            // -100 keeps Ui_Tick's "within 3 frames of a vanilla close" test false until a real
            // close is stamped. The retry time of 0 below allows an immediate lookup.
            _uiVanillaCloseFrame = -100;
            _uiVanillaCloseScreen = "dashboard";
            _uiPrevPhoneOpen = false;
            _uiRegistered = false;
            _uiPhone = null; _uiHome = null; _uiApps = null;
            _uiBoundModel = null;
            _uiResolveRetryAt = 0f;
            _uiLand = false; _uiLandT = null;
            _uiRotDirect = false;
            _uiReturnScreen = "dashboard";
            _uiEditCam = null;
            _currentScreen = "dashboard";
            if (_dbg) MelonLogger.Msg("[NetEye] [UI] state reset for a new phone.");
        }

        // ------------------------------------------------------------- panel
        // Opens NetEye on the dashboard.
        private void OpenPanel() { OpenPanelTo("dashboard"); }

        // Opens NetEye at the requested screen. Calls while the panel is
        // already open only navigate.
        internal void OpenPanelTo(string targetScreen)
        {
            // The panel is built on first open; if building fails, nothing else happens.
            if (_panel == null)
            {
                CreateAppPanel();
                _panelCreated = _panel != null;
            }
            if (_panel == null) return;
            if (string.IsNullOrEmpty(targetScreen)) targetScreen = "dashboard";
            if (_panelOpen) { SwitchScreen(targetScreen); return; }

            // Never open while the phone is put away.
            // Unknown state (canvas missing) keeps the old behaviour.
            bool open, known;
            open = UiPhoneIsOpen(out known);
            // Only a phone confirmed closed blocks opening; an unknown state lets the open go
            // ahead.
            if (known && !open)
            {
                if (_dbg) MelonLogger.Msg("[NetEye] OpenPanelTo(" + targetScreen + ") ignored: phone closed.");
                return;
            }

            // A direct open replaces any reopen that was pending.
            _uiReopenPending = false;
            _uiReopenAtFrame = -1;
            // The order matters. Registering closes other apps while _panelOpen is still false, so
            // HandleVanillaClose ignores that close. Only then is the panel marked open, turned to
            // landscape and shown.
            try { UiRegisterAsApp(); }
            catch (Exception e) { if (_dbg) MelonLogger.Error(LP + "RegisterAsApp: " + e); }
            _panelOpen = true;
            _panelOpenFrame = Time.frameCount;
            try { UiEnterLandscape(); }
            catch (Exception e) { if (_dbg) MelonLogger.Error("[NetEye] UiEnterLandscape: " + e.Message); }
            _panel.SetActive(true);
            if (_container != null && !_container.activeSelf) _container.SetActive(true);
            try
            {
                EventSystem es = EventSystem.current;
                // Clears the EventSystem selection so no control stays selected as the panel
                // appears.
                if (es != null) es.SetSelectedGameObject(null);
            }
            catch { }
            SwitchScreen(targetScreen);
            if (_dbg) MelonLogger.Msg("[NetEye] OpenPanel (" + targetScreen + ")");
        }

        // Actual drawn-ness: the game's own isOpen flag, not our mirror.
        private bool GetPhoneDrawn()
        {
            // When the phone state can't be read, this returns _prevPhoneDrawn rather than the
            // fail-open true from UiPhoneIsOpen.
            bool req, known;
            req = UiPhoneIsOpen(out known);
            if (!known) return _prevPhoneDrawn;
            return req;
        }

        /// <summary>
        /// Closes the panel but remembers the current screen. The reopen frame stays -1 until
        /// Ui_Tick sees the phone drawn again.
        /// </summary>
        private void SoftHidePanel()
        {
            if (!_panelOpen) return;
            _uiReopenPending = true;
            _uiReopenScreen = _currentScreen;
            _uiReopenAtFrame = -1;
            CloseAndShowHomeImpl();
            if (_dbg) MelonLogger.Msg("[NetEye] [Close] holster -> reopen on '" + _uiReopenScreen + "' when drawn.");
        }

        /// <summary>
        /// A close from the user: any pending reopen is cancelled before closing.
        /// </summary>
        internal void CloseAndShowHome()
        {
            _uiReopenPending = false;
            _uiReopenAtFrame = -1;
            CloseAndShowHomeImpl();
        }

        /// <summary>
        /// Shared close path; when the panel is already closed it only clears a leftover
        /// registration. Otherwise the steps run in order: mark closed, release input suppression,
        /// save preferences if on settings, release photos, leave landscape, hide the panel, stop
        /// the cameras, and unregister.
        /// </summary>
        private void CloseAndShowHomeImpl()
        {
            if (!_panelOpen)
            {
                if (_uiRegistered)
                {
                    try { UiUnregisterAsApp(); } catch { }
                }
                return;
            }
            _panelOpen = false;
            // Runs right after the closed mark, so typing suppression cannot outlive the panel.
            ReleaseInputSuppression();

            if (_currentScreen == "settings")
            {
                try { MelonPreferences.Save(); } catch { }
            }
            if (_currentScreen == "photos") UiReleasePhotos();
            // foreign is worked out before UiUnregisterAsApp changes ActiveApp, while ActiveApp
            // still shows which app is in front.
            try { UiLeaveLandscape(UiActiveAppIsForeign()); }
            catch (Exception e) { if (_dbg) MelonLogger.Error("[NetEye] UiLeaveLandscape: " + e.Message); }

            if (_panel != null) _panel.SetActive(false);

            // Stop renderers.
            foreach (NetEyeCamera c in _cameras) { try { c.SetEnabled(false); } catch { } }

            // The cameras were disabled one at a time above, each failure ignored, before the app
            // registration is released here.
            try { UiUnregisterAsApp(); }
            catch (Exception e) { if (_dbg) MelonLogger.Error(LP + "UnregisterAsApp: " + e); }

            if (_dbg) MelonLogger.Msg("[NetEye] CloseAndShowHome");
        }

        // ------------------------------------- official close observation
        // A vanilla close is stamped here so Ui_Tick can adopt it as
        // "reopen this screen when drawn".
        private void HandleVanillaClose()
        {
            // Stamps only while the panel is open; the frame and screen feed Ui_Tick's three-frame
            // window.
            if (!_panelOpen) return;
            _uiVanillaCloseFrame = Time.frameCount;
            _uiVanillaCloseScreen = _currentScreen;

            bool req, known;
            req = UiPhoneIsOpen(out known);
            // Only a close that put the phone away schedules a reopen.
            if (known && !req) { _uiReopenPending = true; _uiReopenScreen = _currentScreen; _uiReopenAtFrame = -1; }
            else _uiReopenPending = false;
            // Unlike CloseAndShowHome, this path does not clear _uiReopenPending, so a reopen set
            // just above survives the close.
            CloseAndShowHomeImpl();
        }

        // Runs after Phone.RequestCloseApp.
        private static void RequestCloseAppPostfix()
        {
            // Instance can be null before the mod is set up. Exceptions are swallowed so the
            // game's close path always finishes.
            try { Instance?.HandleVanillaClose(); } catch { }
        }

        // GameInput.Exit: while NetEye is open, Exit navigates back inside
        // the app instead of closing the phone.
        private static bool GameInputExit_Prefix()
        {
            // Harmony prefix: returning true runs the original Exit and false skips it. If the
            // phone was put away, the panel is hidden for reopen and Exit runs. If the game is
            // paused, Exit runs. Otherwise the panel goes back one step and Exit is skipped. Any
            // error closes the panel and lets Exit run.
            NetEyeMod m = Instance;
            if (m == null || !m._panelOpen) return true;
            try
            {
                bool req, known;
                req = m.UiPhoneIsOpen(out known);
                if (known && !req) { m.SoftHidePanel(); return true; }
                if (UiIsGamePaused()) return true;
                // _uiLastExitFrame lets PauseMenuPause_Prefix block a Pause on this frame or the
                // next.
                m._uiLastExitFrame = Time.frameCount;
                m.UiBack();
                return false;
            }
            catch
            {
                try { m.CloseAndShowHome(); } catch { }
                return true;
            }
        }

        // Skip the trailing Pause() our own Back already triggered on the
        // same frame.
        private static bool PauseMenuPause_Prefix()
        {
            NetEyeMod m = Instance;
            // A difference of 0 or 1 frames skips the original Pause. Example: an Exit handled at
            // frame 500 blocks Pause at frames 500 and 501 but not at 502.
            if (m != null && Time.frameCount - m._uiLastExitFrame <= 1) return false;
            return true;
        }

        /// <summary>
        /// Installs three Harmony patches, each in its own try: a postfix on Phone.RequestCloseApp
        /// and prefixes on GameInput.Exit and PauseMenu.Pause. _harmonyPatched is set before the
        /// attempt, so a failed patch is not tried again.
        /// </summary>
        private void TryPatchPhoneClose()
        {
            if (_harmonyPatched) return;
            _harmonyPatched = true;
            try
            {
                // Only the public instance overload with no parameters is matched.
                System.Reflection.MethodInfo mi = typeof(Il2CppScheduleOne.UI.Phone.Phone)
                    .GetMethod("RequestCloseApp",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                        null, Type.EmptyTypes, null);
                if (mi != null)
                {
                    HarmonyInstance.Patch(mi, postfix: new HarmonyMethod(
                        typeof(NetEyeMod).GetMethod("RequestCloseAppPostfix",
                            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                    if (_dbg) MelonLogger.Msg("[NetEye] Patched Phone.RequestCloseApp.");
                }
            }
            catch (Exception e) { if (_dbg) MelonLogger.Error("[NetEye] Patch RequestCloseApp: " + e.Message); }
            try
            {
                // GameInput.Exit has overloads; the one we need takes one argument.
                System.Reflection.MethodInfo exitMi = null;
                // Takes the first public instance method named Exit that has exactly one
                // parameter.
                foreach (System.Reflection.MethodInfo mi in typeof(Il2CppScheduleOne.GameInput)
                    .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    if (mi.Name == "Exit" && mi.GetParameters().Length == 1) { exitMi = mi; break; }
                }
                if (exitMi != null)
                {
                    HarmonyInstance.Patch(exitMi,
                        prefix: new HarmonyMethod(typeof(NetEyeMod).GetMethod("GameInputExit_Prefix",
                            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                    if (_dbg) MelonLogger.Msg("[NetEye] Patched GameInput.Exit.");
                }
            }
            catch (Exception e) { if (_dbg) MelonLogger.Error("[NetEye] Patch GameInput.Exit: " + e.Message); }
            try
            {
                // As above, only the public parameterless Pause is patched.
                System.Reflection.MethodInfo pauseMi = typeof(Il2CppScheduleOne.UI.PauseMenu)
                    .GetMethod("Pause",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                        null, Type.EmptyTypes, null);
                if (pauseMi != null)
                {
                    HarmonyInstance.Patch(pauseMi,
                        prefix: new HarmonyMethod(typeof(NetEyeMod).GetMethod("PauseMenuPause_Prefix",
                            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                    if (_dbg) MelonLogger.Msg("[NetEye] Patched PauseMenu.Pause.");
                }
            }
            catch (Exception e) { if (_dbg) MelonLogger.Error("[NetEye] Patch PauseMenu.Pause: " + e.Message); }
        }

        // Fallback close: clicking the phone's home button model.
        // Hit-tested against the model's screen bounds.
        private void HandleHomeButtonClick()
        {
            // Reacts only on the frame the left button goes down, and only when the home button
            // transform is known.
            if (!Input.GetMouseButtonDown(0) || _phoneButton == null) return;
            try
            {
                Camera cam = _overlayCam != null ? _overlayCam : Camera.main;
                if (cam == null) return;
                // Build screen-space bounds from the model's world bounds.
                Renderer br = _phoneButton.GetComponent<Renderer>();
                // Without a Renderer, a box 0.04 units on each side centred on the button's
                // position stands in for its bounds.
                Bounds wb = br != null ? br.bounds
                    : new Bounds(_phoneButton.position, Vector3.one * 0.04f);
                Vector3 c = wb.center, e = wb.extents;
                float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                bool anyInFront = false;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign of the x, y and z extents, covering all 8
                    // box corners. Example: i = 5 (binary 101) gives (+x, -y, +z).
                    Vector3 corner = c + new Vector3(
                        (i & 1) == 0 ? -e.x : e.x,
                        (i & 2) == 0 ? -e.y : e.y,
                        (i & 4) == 0 ? -e.z : e.z);
                    Vector3 s = cam.WorldToScreenPoint(corner);
                    // A positive z in screen space means the corner lies in front of the camera.
                    if (s.z > 0) anyInFront = true;
                    if (s.x < minX) minX = s.x; if (s.x > maxX) maxX = s.x;
                    if (s.y < minY) minY = s.y; if (s.y > maxY) maxY = s.y;
                }
                // If every corner is behind the camera the projected rectangle is meaningless, so
                // the click is ignored.
                if (!anyInFront) return;
                Vector3 mp = Input.mousePosition;
                const float pad = 6f;
                // Hit test against the projected rectangle grown by 6 pixels on every side.
                // Example: bounds spanning x 100–140 accept a mouse x from 94 to 146.
                bool hit = mp.x >= minX - pad && mp.x <= maxX + pad && mp.y >= minY - pad && mp.y <= maxY + pad;
                if (hit)
                {
                    if (_dbg) MelonLogger.Msg("[NetEye] Home button hit -> closing NetEye");
                    CloseAndShowHome();
                }
            }
            catch (Exception e) { if (_dbg) MelonLogger.Error("[NetEye] HandleHomeButtonClick: " + e.Message); }
        }

        /// <summary>
        /// Both wrappers forward to Ui_Tick, which does its work at most once per frame, so calling
        /// both in one frame costs a single tick.
        /// </summary>
        private void RefreshDashboardStatus() { Ui_Tick(); }

        private void UpdateInputSuppression() { Ui_Tick(); }

        // -------------------------------------------- official-state monitor
        // One coarse tick, first caller per frame.
        internal void Ui_Tick()
        {
            // Frame guard: only the first caller in a frame does any work.
            if (_uiTickFrame == Time.frameCount) return;
            _uiTickFrame = Time.frameCount;
            try
            {
                // New phone instance: forget everything tied to the old one.
                if (!ReferenceEquals(_uiStateModel, _phoneModel))
                {
                    // _uiStateModel is updated even when the panel is open and the reset is
                    // skipped, so that phone change is not acted on later.
                    _uiStateModel = _phoneModel;
                    if (!_panelOpen) UiResetSceneState();
                }

                bool known;
                bool drawn = UiPhoneIsOpen(out known);

                if (_panelOpen)
                {
                    // Phone put away -> "holster": stop rendering but keep
                    // reopen pending.
                    if (known && !drawn) SoftHidePanel();
                    // Another app really owns the phone -> close.
                    else if (_uiRegistered && UiActiveAppIsForeign())
                    {
                        if (_dbg) MelonLogger.Msg("[NetEye] Another app took over the phone -> closing NetEye.");
                        CloseAndShowHome();
                    }
                }
                else
                {
                    // A closed panel that is still registered gives up its registration here.
                    if (_uiRegistered)
                    {
                        try { UiUnregisterAsApp(); } catch { }
                    }
                    // A vanilla close counts only when the phone was put away
                    // within a few frames of it; anything later is a normal close.
                    if (known && !drawn && Time.frameCount - _uiVanillaCloseFrame
                        <= 3 && !_uiReopenPending)
                    {
                        // Example: a vanilla close stamped at frame 200 is adopted if the phone
                        // reads put away on frames 200 to 203; the screen shown at that close
                        // becomes the reopen target.
                        _uiReopenPending = true;
                        _uiReopenScreen = _uiVanillaCloseScreen;
                        _uiReopenAtFrame = -1;
                        _uiVanillaCloseFrame = -100; // consume: one resurrect only
                    }

                    // ---- holstered earlier -> reopen when the phone is drawn
                    if (_uiReopenPending && known)
                    {
                        // The rising edge of drawn (closed last tick, open now) schedules the
                        // reopen two frames later. Example: drawn at frame 1000 reopens at 1002,
                        // or at the first later tick with the phone still drawn.
                        if (drawn && !_uiPrevPhoneOpen)
                            _uiReopenAtFrame = Time.frameCount + 2;
                        // _uiReopenAtFrame stays -1 until a rising edge has been seen, so a
                        // pending reopen never fires on a phone that was already out.
                        if (drawn && _uiReopenAtFrame > 0
                            && Time.frameCount >= _uiReopenAtFrame)
                        {
                            _uiReopenAtFrame = -1;
                            _uiReopenPending = false;
                            // The pending reopen is cleared either way. If another app is active
                            // at that moment, the reopen is dropped rather than taking the phone
                            // from it.
                            GameObject foreignNow = UiActiveApp();
                            if (foreignNow == null)
                                OpenPanelTo(_uiReopenScreen);
                        }
                    }
                }

                // Kept for the next tick's rising-edge test.
                _uiPrevPhoneOpen = drawn;

                // Typing state is handled whether or not the panel is open, so suppression is
                // released after a close.
                UiTyping();

                if (!_panelOpen) return;

                // Drive the Photos decode/paint pump.
                UiTickPhotos();

                // The refreshes below run at most every 0.5 s of unscaled time. _uiBlink flips
                // each time, which gives a one-second blink cycle.
                if (Time.unscaledTime < _uiNextRefresh) return;
                _uiNextRefresh = Time.unscaledTime + 0.5f;
                _uiBlink = !_uiBlink;

                UiUpdateGameTime();
                UiUpdateBadge();
                UiRefreshScreen();
                NeKit.UpdateScrollHints();
            }
            catch (Exception e) { if (_dbg) MelonLogger.Error("[NetEye] Ui_Tick: " + e.Message); }
        }

        // Current game clock (HH:MM).
        private void UiUpdateGameTime()
        {
            // GameTimeText is preferred. An empty result or "--:--" falls back to
            // TimeManager.CurrentTime, read as HHMM: 1345 gives "13:45", and 2530 gives (25 % 24)
            // = 1, so "01:30". If both fail, the previous _uiGameTime is kept.
            string now = "";
            try { now = GameTimeText(); } catch { now = ""; }
            if (!string.IsNullOrEmpty(now) && now != "--:--") { _uiGameTime = now; return; }
            try
            {
                TimeManager tm = NetworkSingleton<TimeManager>.Instance;
                if (tm == null) return;
                int t = tm.CurrentTime;
                _uiGameTime = (((t / 100) % 24).ToString("00", CultureInfo.InvariantCulture)) + ":" +
                    ((t % 100).ToString("00", CultureInfo.InvariantCulture));
            }
            catch { }
        }

        /// <summary>
        /// Sets the game's GameInput.IsTyping flag, which this code uses to hold game input off
        /// while a panel field is in use; failures are ignored.
        /// </summary>
        private void SuppressGameInput(bool suppress)
        {
            try { GameInput.IsTyping = suppress; } catch { }
        }

        /// <summary>
        /// Decides each frame whether game input stays suppressed. A focused field extends
        /// suppression UiTypingGrace past now. A field that just lost focus is deselected and gets
        /// one extra frame. A field selected but not focused keeps suppression until
        /// UiTypingIdleRelease has passed, then is deselected. _gameInputSuppressed tracks the last
        /// value sent, so the flag is cleared only once.
        /// </summary>
        private void UiTyping()
        {
            try
            {
                // If a field is still selected a moment after the user stopped
                // typing and is not focused, release it; otherwise game keys
                // remain stolen. A deliberate keyboard selection gets a short
                // grace period first.
                if (_panelOpen && _camInputs.Count > 0)
                {
                    GameObject currentSel = null;
                    EventSystem es = null;
                    try
                    {
                        es = EventSystem.current;
                        if (es != null) currentSel = es.currentSelectedGameObject;
                    }
                    catch { }
                    bool focused = false;
                    bool selected = false;
                    // The loop stops at the first focused field; selected is only checked until
                    // then.
                    foreach (InputField f in _camInputs)
                    {
                        if (f == null) continue;
                        try { if (f.isFocused) { focused = true; break; } } catch { }
                        if (!selected && currentSel != null)
                        {
                            try { selected = f.gameObject == currentSel; } catch { }
                        }
                    }
                    float nowUnscaled = Time.unscaledTime;
                    // Never type into the phone while the game is paused.
                    if (focused && UiIsGamePaused())
                    {
                        try { if (es != null) es.SetSelectedGameObject(null); } catch { }
                        focused = selected = false;
                        _uiTypingUntil = 0f;
                    }

                    if (focused)
                    {
                        _uiTypingUntil = nowUnscaled + UiTypingGrace;
                        _uiIdleSelectedSince = -1f;
                        _uiWasFocused = true;
                    }
                    else if (selected && _uiWasFocused)
                    {
                        // Focus just left a field: clear the selection and keep
                        // game input suppressed for one more frame.
                        try { if (es != null) es.SetSelectedGameObject(null); } catch { }
                        _uiTypingUntil = 0f;
                        _uiHoldTypingFrame = Time.frameCount + 1;
                        _uiIdleSelectedSince = -1f;
                    }
                    else if (selected)
                    {
                        // The idle timer starts on the first frame a field is selected without
                        // focus and is reset whenever that state ends.
                        if (_uiIdleSelectedSince < 0f) _uiIdleSelectedSince = nowUnscaled;
                        if (nowUnscaled - _uiIdleSelectedSince < UiTypingIdleRelease)
                            _uiTypingUntil = nowUnscaled + UiTypingGrace;
                        else
                        {
                            try { if (es != null) es.SetSelectedGameObject(null); } catch { }
                            _uiIdleSelectedSince = -1f;
                        }
                    }
                    else
                    {
                        _uiIdleSelectedSince = -1f;
                    }
                    // _uiWasFocused carries over only from a focused frame, so the "focus just
                    // left" branch fires once per editing session.
                    if (!focused) _uiWasFocused = false;
                }

                // Suppression stays on while the grace time runs or through _uiHoldTypingFrame. It
                // turns off as soon as the panel is closed or both have run out.
                if (_panelOpen && (Time.unscaledTime < _uiTypingUntil
                    || Time.frameCount <= _uiHoldTypingFrame))
                {
                    SuppressGameInput(true);
                    _gameInputSuppressed = true;
                }
                else if (_gameInputSuppressed)
                {
                    SuppressGameInput(false);
                    _gameInputSuppressed = false;
                }
            }
            catch
            {
                // On any error, suppression is released so game input is not left blocked.
                if (_gameInputSuppressed) { SuppressGameInput(false); _gameInputSuppressed = false; }
            }
        }

        // Hard reset, so no typing state carries over.
        private void ReleaseInputSuppression()
        {
            // Clears every timer and flag so the next UiTyping pass starts from no suppression;
            // the close path calls this right after marking the panel closed.
            _uiTypingUntil = 0f;
            _uiIdleSelectedSince = -1f;
            _uiWasFocused = false;
            _uiHoldTypingFrame = -1;
            if (_gameInputSuppressed) { SuppressGameInput(false); _gameInputSuppressed = false; }
        }
    }
}
