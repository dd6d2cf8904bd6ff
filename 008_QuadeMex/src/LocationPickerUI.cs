/*
 * Shows a modal delivery-location picker whenever the player manually accepts a customer contract,
 * then replays the acceptance after a choice is made. A Harmony prefix on
 * Customer.PlayerAcceptedContract suppresses the original call, and TryOpen stores the customer,
 * deal window and a replay action in static pending fields. OnGUI then draws the header, sort bar,
 * optional search row, scrolling list and footer each call, while mouse, keyboard and
 * TickGamepadInput change the selection and sort order. ConfirmSelected writes the chosen location
 * into the contract, closes the popup and parks the replay action until TickDeferredConfirm sees
 * the mouse button released. Rounded shapes come from supersampled textures that are cached by
 * packed colour and radius.
 */
using UnityEngine;
using System.Text;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;

#pragma warning disable CS0618

namespace QuadeMex
{
    // ==================== LOCATION PICKER POPUP ====================
    public static class LocationPickerUI
    {
        /// <summary>
        /// The order of these values is relied on elsewhere: the saved sort preference is an int
        /// 0..3 cast straight to this enum, and _sortLabels and _sortModes are indexed in the same
        /// order, so reordering would change what saved settings mean.
        /// </summary>
        public enum PopupSortMode { Distance, Favorites, FreeSlots, Name }
        /// <summary>
        /// _gamepadFocusIndex is a position in the current sorted list, with -1 meaning no focused
        /// row. _gamepadFocusOnSort moves focus from the list up to the sort buttons.
        /// </summary>
        private static int _gamepadFocusIndex = -1; private static bool _gamepadFocusOnSort = false;
        /// <summary>
        /// _gamepadSortIndex is the focused sort button (0..3, wrapping). _lastInputWasGamepad
        /// decides whether DrawLocationRow paints the keyboard/gamepad focus highlight; mouse
        /// selection turns it off.
        /// </summary>
        private static int _gamepadSortIndex = 0; private static bool _lastInputWasGamepad = false;
        /// <summary>
        /// Loaded from preferences on every open and written back by SavePopupSort whenever the
        /// mode or direction changes.
        /// </summary>
        private static PopupSortMode _currentSort = PopupSortMode.Distance;
        private static bool _sortAscending = true;
        /// <summary>
        /// _searchInput is the text as typed and _searchFilter is its lower-case copy used for
        /// matching; every edit path below updates both together and then forces a list rebuild.
        /// _searchHasFocus routes key events into the search row.
        /// </summary>
        private static string _searchFilter = ""; private static bool _searchVisible = false; private static string _searchInput = ""; private static bool _searchHasFocus = false;
        private const string SEARCH_CTRL_NAME = "LORVOZA_LocPicker_SearchField";
        /// <summary>
        /// Used to drop a second printable character that arrives less than 50 ms after the
        /// previous accepted one.
        /// </summary>
        private static float _lastSearchCharTime; private static char _lastSearchChar;

        // ---- CONSTANTS (Mac-style) ----
        private const float PAD = 20f; private const float HDR_H = 66f; private const float ROW_H = 48f; private const float FOOTER_H = 90f; private const float SORT_BAR_H = 34f;
        /// <summary>
        /// Corner radii; each distinct colour and radius pair gets its own cached texture, so new
        /// radii cost one extra texture each.
        /// </summary>
        private const float RADIUS_WINDOW = 16f; private const float RADIUS_ROW = 10f; private const float RADIUS_BTN = 9f; private const float RADIUS_PILL = 10f;
        private const float ROW_PAD_INNER = 12f; private const float ROW_GAP = 10f; private const float DIST_NUM_W = 42f; private const float DIST_UNIT_W = 18f;
        /// <summary>
        /// Fixed right-hand column widths; rows are laid out from the right edge inward using
        /// these, and the name column takes what is left.
        /// </summary>
        private const float DIST_W = 60f; private const float SLOTS_W = 56f; private const float NUM_W = 28f; private const float FAV_BTN_W = 26f;

        // ---- COLORS ----
        private static readonly Color C_BG_WINDOW = new Color(0.039f, 0.043f, 0.039f, 0.97f);
        private static readonly Color C_BG_HEADER = new Color(0.055f, 0.063f, 0.055f, 1f);
        private static readonly Color C_BG_SORTBAR = new Color(0.070f, 0.078f, 0.068f, 0.6f);
        private static readonly Color C_BORDER = new Color(1f, 1f, 1f, 0.07f);
        private static readonly Color C_ROW_BG = new Color(0.108f, 0.118f, 0.102f, 1f);
        private static readonly Color C_ROW_BG_ALT = new Color(0.102f, 0.112f, 0.097f, 1f);
        private static readonly Color C_ROW_HOVER = new Color(0.145f, 0.157f, 0.135f, 1f);
        private static readonly Color C_ROW_SELECTED = new Color(0.086f, 0.165f, 0.086f, 1f);
        private static readonly Color C_ROW_SELECTED_HOVER = new Color(0.108f, 0.200f, 0.108f, 1f);
        /// <summary>
        /// Half-transparent red tint marks rows whose location has no free slots.
        /// </summary>
        private static readonly Color C_ROW_FULL_BG = new Color(0.180f, 0.070f, 0.070f, 0.5f);
        private static readonly Color C_TEXT = new Color(0.925f, 0.933f, 0.918f, 1f);
        private static readonly Color C_TEXT_MUTED = new Color(0.560f, 0.574f, 0.542f, 1f);
        private static readonly Color C_TEXT_FAINT = new Color(0.415f, 0.427f, 0.392f, 1f);
        private static readonly Color C_GREEN = new Color(0.345f, 0.851f, 0.404f, 1f);
        private static readonly Color C_BLUE = new Color(0.498f, 0.722f, 0.878f, 1f);
        private static readonly Color C_ORANGE = new Color(0.878f, 0.627f, 0.29f, 1f);
        private static readonly Color C_YELLOW = new Color(0.875f, 0.776f, 0.345f, 1f);
        private static readonly Color C_RED = new Color(0.878f, 0.361f, 0.361f, 1f);
        /// <summary>
        /// Drawn over the whole screen behind the popup to dim the game.
        /// </summary>
        private static readonly Color C_OVERLAY = new Color(0f, 0f, 0f, 0.55f);
        private static readonly Color C_PILL_RED = new Color(0.878f, 0.361f, 0.361f, 0.11f);
        private static readonly Color C_PILL_ORANGE = new Color(0.878f, 0.627f, 0.29f, 0.11f);
        private static readonly Color C_PILL_YELLOW = new Color(0.875f, 0.776f, 0.345f, 0.10f);
        private static readonly Color C_STAR_FAV = new Color(0.30f, 0.85f, 0.40f, 0.95f);
        private static readonly Color C_STAR_FAV_HOVER = new Color(0.40f, 0.95f, 0.50f, 1f);
        private static readonly Color C_STAR_OFF = new Color(1f, 1f, 1f, 0.30f);
        private static readonly Color C_STAR_DISABLED = new Color(1f, 1f, 1f, 0.18f);
        private static readonly Color C_FAV_RING_HOVER = new Color(0.30f, 0.85f, 0.40f, 0.70f);
        private static readonly Color C_PILL_GREEN = new Color(0.345f, 0.851f, 0.404f, 0.09f);
        private static readonly Color C_SORTBTN_ACTIVE = new Color(0.086f, 0.165f, 0.086f, 1f);
        private static readonly Color C_SORTBTN_HOVER = new Color(0.145f, 0.157f, 0.135f, 1f);
        private static readonly Color C_SORTBTN_IDLE = new Color(0.114f, 0.125f, 0.106f, 1f);

        // ---- TEXTURE / STYLE CACHE ----
        private static readonly Dictionary<long, Texture2D> _texCache = new Dictionary<long, Texture2D>();
        private static readonly Dictionary<long, GUIStyle> _styleCache = new Dictionary<long, GUIStyle>();
        private static readonly Dictionary<long, Texture2D> _ringTexCache = new Dictionary<long, Texture2D>();
        private static readonly Dictionary<long, GUIStyle> _ringStyleCache = new Dictionary<long, GUIStyle>();
        /// <summary>
        /// One white pixel behind _styleFlatBg; flat fills tint it through GUI.color.
        /// </summary>
        private static Texture2D _texWhite1x1;
        private static bool _texturesInitialized = false;

        /// <summary>
        /// With 2x2 samples a pixel's coverage can only be 0, 1/4, 1/2, 3/4 or 1, which is the full
        /// range of edge alpha both texture builders can produce.
        /// </summary>
        private const int SS_FACTOR = 2; // супер-сэмплинг 2x по каждой оси = 4 сэмпла на пиксель

        /// <summary>
        /// One-shot guard for PrewarmPopupTextures; ResetStyles clears it so prewarming runs again.
        /// </summary>
        private static bool _prewarmed = false;

        /// <summary>
        /// Builds a cache key from a colour and radius: each channel is quantised to 0..255 and
        /// placed in bits 40-47 (r), 32-39 (g), 24-31 (b) and 16-23 (a), and the radius in tenths
        /// fills the low 16 bits.
        /// </summary>
        private static long PackKey(Color c, float radius)
        {
            // The cast truncates rather than rounds, so colours closer than one 255th can share a
            // key and therefore share a texture.
            long r = (long)(Mathf.Clamp01(c.r) * 255f);
            long g = (long)(Mathf.Clamp01(c.g) * 255f);
            long b = (long)(Mathf.Clamp01(c.b) * 255f);
            long a = (long)(Mathf.Clamp01(c.a) * 255f);
            // Radius is stored in tenths: radius 10 becomes 100 and radius 9.5 becomes 95.
            // Anything from 6553.6 up wraps because of the 16-bit mask.
            long r10 = (long)(radius * 10f) & 0xFFFFL;
            return (r << 40) | (g << 32) | (b << 24) | (a << 16) | r10;
        }

        // ===== ANTI-ALIASED ROUNDED RECT via SUPER-SAMPLING =====
        // Render в 2x разрешении, downsample в 1x. Даёт чистые гладкие
        // края как Mac ScheduleOS dialog. Стоимость: ~4x памяти временно,
        // но кэшируется — генерится один раз.
        private static Texture2D GetOrCreateTex(long key, Color color, float radius)
        {
            // Unity treats a destroyed texture as equal to null, so an entry destroyed elsewhere
            // is regenerated instead of being returned.
            if (_texCache.TryGetValue(key, out var cached) && cached != null) return cached;
            // Texture side is 2.5 times the radius clamped to 12..32 px; for radius 10 that is 25
            // px, and for radius 4 it is 10, raised to 12. The texture is stretched by
            // nine-slicing, so it only has to hold the corners.
            int baseSize = Mathf.Clamp(Mathf.RoundToInt(radius * 2.5f), 12, 32);
            // The coverage mask is built at twice the resolution with the radius scaled to match:
            // radius 10 gives a 50x50 mask with a 20-unit corner radius.
            int hSize = baseSize * SS_FACTOR;
            float scale = (float)SS_FACTOR; // координаты масштабируем на 2
            float r = radius * scale;
            // 1. Binary mask at 2x resolution
            bool[] mask = new bool[hSize * hSize];
            float rSq = r * r;
            for (int y = 0; y < hSize; y++)
                for (int x = 0; x < hSize; x++)
                {
                    bool inside = true;
                    // Only the r-by-r squares at the four corners are tested against a circle;
                    // every other mask cell is inside, which keeps the straight edges fully
                    // opaque.
                    bool cornerArea = (x < r && y < r) || (x >= hSize - r && y < r) ||
                                      (x < r && y >= hSize - r) || (x >= hSize - r && y >= hSize - r);
                    if (cornerArea)
                    {
                        // Picks the nearest corner's circle centre and tests the cell's centre
                        // (hence +0.5) against it.
                        float cx = x < r ? r : hSize - r;
                        float cy = y < r ? r : hSize - r;
                        float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                        inside = (dx * dx + dy * dy) <= rSq;
                    }
                    mask[y * hSize + x] = inside;
                }

            // 2. Downsample to base — alpha per base pixel from (SS_FACTOR × SS_FACTOR) hi-res samples
            var pixels = new Color32[baseSize * baseSize];
            // The colour channels are rounded once and shared by every pixel; only alpha changes
            // across the texture.
            byte cr = (byte)Mathf.RoundToInt(color.r * 255f);
            byte cg = (byte)Mathf.RoundToInt(color.g * 255f);
            byte cb = (byte)Mathf.RoundToInt(color.b * 255f);
            int ss = SS_FACTOR * SS_FACTOR;
            for (int by = 0; by < baseSize; by++)
                for (int bx = 0; bx < baseSize; bx++)
                {
                    int inside = 0;
                    // Base pixel (bx, by) covers the 2x2 mask block starting at (2*bx, 2*by).
                    int hiX0 = bx * SS_FACTOR, hiY0 = by * SS_FACTOR;
                    for (int sy = 0; sy < SS_FACTOR; sy++)
                    {
                        int rowOff = (hiY0 + sy) * hSize;
                        for (int sx = 0; sx < SS_FACTOR; sx++)
                        {
                            if (mask[rowOff + (hiX0 + sx)]) inside++;
                        }
                    }
                    // Alpha is the covered fraction times the colour's own alpha. For example, 3
                    // of 4 samples inside with alpha 0.97 gives 0.75 * 0.97 * 255 = 185.5, rounded
                    // to 186.
                    byte a = (byte)Mathf.RoundToInt((inside / (float)ss) * color.a * 255f);
                    pixels[by * baseSize + bx] = new Color32(cr, cg, cb, a);
                }

            // No mipmaps; Clamp keeps the nine-slice edges from sampling the opposite side, and
            // Bilinear smooths the stretched centre.
            var tex = new Texture2D(baseSize, baseSize, TextureFormat.RGBA32, false);
            // HideAndDontSave together with DontDestroyOnLoad keeps the texture alive across scene
            // loads until ResetStyles destroys it.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(pixels);
            tex.Apply();
            UnityEngine.Object.DontDestroyOnLoad(tex);
            // The texture is stored under the key the caller passed, so callers must compute that
            // key with PackKey from the same colour and radius.
            _texCache[key] = tex;
            return tex;
        }

        // ---- TEXTURES ----
        private static void InitTextures()
        {
            // Only the shared white texture is built here; rounded textures are made on demand.
            if (_texturesInitialized) return;
            // The second test uses Unity's implicit bool, which also catches a texture that was
            // destroyed while the field still holds a reference.
            if (_texWhite1x1 == null || !_texWhite1x1)
            {
                _texWhite1x1 = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _texWhite1x1.hideFlags = HideFlags.HideAndDontSave;
                _texWhite1x1.SetPixel(0, 0, Color.white);
                _texWhite1x1.Apply();
                UnityEngine.Object.DontDestroyOnLoad(_texWhite1x1);
            }
            _texturesInitialized = true;
        }

        /// <summary>
        /// Called from every OnGUI; after the first run it returns at once.
        /// </summary>
        private static void PrewarmPopupTextures()
        {
            // The flag is set before any work, so a failure inside the try does not make every
            // later frame retry.
            if (_prewarmed) return; _prewarmed = true;
            try {
                // These color/radius pairs must match what the draw code passes, or prewarming
                // builds textures nobody looks up. The sort bar uses C_BG_SORTBAR with
                // radius 12, and the rows use radius 10 (RADIUS_ROW).
                GetOrCreateTex(PackKey(C_BG_WINDOW, RADIUS_WINDOW), C_BG_WINDOW, RADIUS_WINDOW);
                GetOrCreateTex(PackKey(C_BG_HEADER, RADIUS_WINDOW), C_BG_HEADER, RADIUS_WINDOW);
                GetOrCreateTex(PackKey(C_BG_SORTBAR, 12f), C_BG_SORTBAR, 12f);
                GetOrCreateTex(PackKey(C_ROW_BG, RADIUS_ROW), C_ROW_BG, RADIUS_ROW);
                GetOrCreateTex(PackKey(C_ROW_BG_ALT, RADIUS_ROW), C_ROW_BG_ALT, RADIUS_ROW);
                GetOrCreateTex(PackKey(C_PILL_GREEN, RADIUS_PILL), C_PILL_GREEN, RADIUS_PILL);
                GetOrCreateTex(PackKey(C_PILL_YELLOW, RADIUS_PILL), C_PILL_YELLOW, RADIUS_PILL);
                GetOrCreateTex(PackKey(C_PILL_ORANGE, RADIUS_PILL), C_PILL_ORANGE, RADIUS_PILL);
                GetOrCreateTex(PackKey(C_PILL_RED, RADIUS_PILL), C_PILL_RED, RADIUS_PILL);
                // Кольца focus frame
                BuildRingTex(9f, 1.5f, new Color(0.30f, 0.85f, 0.40f, 0.95f));
                BuildRingTex(10f, 1.5f, new Color(0.30f, 0.85f, 0.40f, 0.95f));
            } catch { }
        }
        // Border соответствует round() радиусу для pixel-perfect вырезания углов
        private static int RadiusToBorder(float radius) { return Mathf.Clamp(Mathf.RoundToInt(radius) + 1, 3, 16); }

        /// <summary>
        /// Harmony prefix on the game's contract-accept method. Returning true lets the original
        /// run now; returning false suppresses it while the picker is open, and the original is
        /// later invoked again from the picker's deferred callback.
        /// </summary>
        [HarmonyPatch(typeof(Customer), "PlayerAcceptedContract")]
        public class PlayerAcceptedContractPatch
        {
            /// <summary>
            /// Per-thread flag that the deferred lambda raises around its own call to
            /// PlayerAcceptedContract. That call passes through this prefix again, and the flag
            /// tells the prefix to let it through.
            /// </summary>
            [System.ThreadStatic]
            private static bool _isReentrantDeferredCall;

            /// <summary>
            /// The checks run in a fixed order: recognise the replayed call, identify the NPC, skip
            /// auto-accepted contracts, refuse while another picker is open, honour a just-finished
            /// picker handoff, then mark the accept and try to open the picker.
            /// </summary>
            public static bool Prefix(Customer __instance, EDealWindow window)
            {
                try
                {
                    if (_isReentrantDeferredCall)
                    {
                        // Clearing the handoff here means a later manual accept from the same NPC
                        // opens a fresh picker instead of being waved through.
                        LocationPickerUI.ClearLastHandled();
                        return true; // Original vanilla call made inside the deferred callback — let it pass.
                    }

                    // Without a GUID and name the picker cannot track the contract, so the game's
                    // method runs unchanged.
                    if (!NPCHelper.TryGetInfo(__instance?.NPC, out var guidStr, out var npcName))
                        return true;

                    // Skip contracts our own code auto-accepted (HighBaller alert popup path).
                    if (ContractTracking.IsHighBallerAccepted(guidStr))
                    {
                        Main.DebugLog($"[ACCEPT-AUTO] HighBaller contract, skip redirect: {NPCHelper.ShortGuid(guidStr)}");
                        return true;
                    }

                    // CONCURRENCY GUARD: if another NPC's picker is already open, block this one
                    // entirely — do NOT call ContractTracking.MarkPlayerAccepted and do NOT call
                    // LocationPickerUI.TryOpen, because TryOpen returns true silently when
                    // _isActive is still true, which would then swallow this contract while the
                    // player is still deciding on the other one. Letting the vanilla callback
                    // run as-is keeps back-to-back manual accepts working.
                    if (LocationPickerUI.IsActive)
                    {
                        Main.DebugLog($"[ACCEPT-MANUAL] BLOCK-SKIP: picker already active for another NPC");
                        return true;
                    }

                    // DONE HANDOFF: the player just confirmed a picker for THIS exact NPC —
                    // our Confirm path already applied the redirect directly to ContractInfo
                    // and recorded LastHandledNpcGuid. The deferred vanilla PlayerAcceptedContract
                    // is now hitting us again on the same GUID within the same confirm cycle,
                    // so letting it pass to vanilla is the correct final step: nothing to
                    // re-redirect, no second picker to open. Consume the handoff (one-shot)
                    // and let the original run.
                    if (LocationPickerUI.LastHandledNpcGuid == guidStr)
                    {
                        Main.DebugLog($"[ACCEPT-MANUAL] Already redirected via picker for {NPCHelper.ShortGuid(guidStr)}, letting original run");
                        LocationPickerUI.ClearLastHandled();
                        return true;
                    }

                    // Recorded before the picker opens; Cancel calls
                    // ContractTracking.ClearAccepted on the same NPC if the player backs out.
                    ContractTracking.MarkPlayerAccepted(guidStr);

                    Main.DebugLog($"[ACCEPT-MANUAL] Player accepted contract from {NPCHelper.ShortGuid(guidStr)}");

                    // Random mode keeps the accept mark but never shows the picker.
                    if (Main.CurrentMode == Main.DealMode.Random)
                        return true;

                    // A quick pre-check; TryOpen refreshes the location list and checks again.
                    bool hasLocations = LocationManager.locationGuids.Count > 0;
                    if (!hasLocations)
                    {
                        Main.DebugLog("[ACCEPT-MANUAL] SKIP picker: no known locations loaded");
                        return true;
                    }

                    // Locals captured for the lambda, which runs frames later from
                    // TickDeferredConfirm after the popup has closed.
                    var instanceCapture = __instance;
                    var windowCapture = window;
                    // Uses the System.Action overload, so confirming invokes this lambda and
                    // cancelling discards it without calling the game's method at all.
                    var opened = LocationPickerUI.TryOpen(__instance, window, () =>
                    {
                        try
                        {
                            // The finally block resets the flag even if the original throws, so
                            // later accepts are not mistaken for replays.
                            _isReentrantDeferredCall = true;
                            instanceCapture.PlayerAcceptedContract(windowCapture);
                        }
                        catch (Exception ex)
                        {
                            Main.LogError($"[PlayerAcceptedContractPatch] Deferred original invoke error: {ex}");
                        }
                        finally
                        {
                            _isReentrantDeferredCall = false;
                        }
                    });

                    // TryOpen returns false when popup mode is off or no locations are known after
                    // a refresh.
                    if (!opened)
                    {
                        Main.DebugLog("[ACCEPT-MANUAL] Picker failed to open, falling back to old auto-redirect behavior");
                        return RunLegacyFallbackRedirect(__instance, window, npcName);
                    }

                    // Suppresses the original until the lambda replays it after confirmation.
                    return false;
                }
                catch (Exception ex)
                {
                    // On any unexpected error the original runs, so the deal is still accepted the
                    // game's way.
                    Main.LogError($"[PlayerAcceptedContract-Prefix] Error: {ex}");
                    return true;
                }
            }

            // Old path preserved as a safety net: host auto-redirect, or client deliver-request,
            // for the rare case where TryOpen fails (e.g. no valid locations).
            private static bool RunLegacyFallbackRedirect(Customer __instance, EDealWindow window, string npcName)
            {
                // Redirects without any UI. The host rewrites OfferedContractInfo directly from
                // the player's position through LocationResolver.TryRedirect, and a client
                // resolves a location name and submits a redirect request. Every path returns
                // true, so the original accept always runs afterwards.
                try
                {
                    var player = Utils.FindPlayer();
                    // Without a player position there is nothing to resolve against, so the
                    // original runs unchanged.
                    if (player == null)
                        return true;

                    if (__instance.IsServer)
                    {
                        if (LocationResolver.TryRedirect(__instance.OfferedContractInfo, player.transform.position,
                            out string origLoc, out string newLoc))
                        {
                            Main.Log("═══════════════════════════════════════");
                            Main.Log($"[MANUAL-HOST-FALLBACK] OK {npcName}");
                            Main.Log($"  Original: {origLoc}");
                            Main.Log($"  → Redirected: {newLoc}");
                            Main.Log($"  Window: {window}");
                            Main.Log("═══════════════════════════════════════");
                        }
                    }
                    else
                    {
                        // A null result means no target was resolved, and no request is sent.
                        string targetLocation = LocationResolver.Resolve(player.transform.position);
                        if (targetLocation != null)
                            DeliveryRedirectAuthority.SubmitRedirectRequest(__instance, window, true, targetLocation);
                    }
                }
                catch (Exception ex)
                {
                    Main.LogError($"[PlayerAcceptedContractPatch] RunLegacyFallbackRedirect error: {ex}");
                }
                return true;
            }
        }

        /// <summary>
        /// Draws a filled rounded rectangle. Radii up to 0.5 use a plain tinted flat box. Larger
        /// radii use a cached coloured texture nine-sliced by RadiusToBorder, so the colour is
        /// baked into the texture and GUI.color should be white when this is called.
        /// </summary>
        private static void DrawRoundedRectFast(Rect r, Color color, float radius)
        {
            if (r.width <= 0 || r.height <= 0) return;

            if (radius <= 0.5f)
            {
                GUI.color = color;
                // _styleFlatBg comes from CreateGUIStyles, which OnGUI runs before any drawing.
                GUI.Box(r, GUIContent.none, _styleFlatBg);
                GUI.color = Color.white;
                return;
            }

            // The texture and style share one key, so they are always looked up as a pair.
            long key = PackKey(color, radius);
            var tex = GetOrCreateTex(key, color, radius);
            if (!_styleCache.TryGetValue(key, out var cStyle) || cStyle == null)
            {
                // For radius 10 the border is 11 px on each side of a 25 px texture, leaving a 3
                // px centre that stretches to fill the rectangle.
                int border = RadiusToBorder(radius);
                cStyle = new GUIStyle { normal = { background = tex }, border = new RectOffset(border, border, border, border) };
                _styleCache[key] = cStyle;
            }
            GUI.Box(r, GUIContent.none, cStyle);
        }

        /// <summary>
        /// Draws a rounded outline. Radius and thickness are clamped to half the smaller side of r;
        /// for example the 26 px star button allows at most 13, so its radius 4 and thickness 1
        /// pass unchanged. Texture and style are cached under one PackRingKey.
        /// </summary>
        private static void DrawRoundedRing(Rect r, Color color, float radius, float thickness)
        {
            if (r.width <= 0 || r.height <= 0 || thickness <= 0f) return;
            float maxR = Mathf.Min(r.width, r.height) * 0.5f;
            radius = Mathf.Min(radius, maxR);
            thickness = Mathf.Min(thickness, maxR);
            long key = PackRingKey(color, radius, thickness);
            if (!_ringTexCache.TryGetValue(key, out var tex) || tex == null)
            {
                tex = BuildRingTex(radius, thickness, color);
                _ringTexCache[key] = tex;
            }
            if (!_ringStyleCache.TryGetValue(key, out var style) || style == null)
            {
                int border = RadiusToBorder(radius);
                style = new GUIStyle { normal = { background = tex }, border = new RectOffset(border, border, border, border) };
                _ringStyleCache[key] = style;
            }
            GUI.Box(r, GUIContent.none, style);
        }

        /// <summary>
        /// Ring key layout: r in bits 48-55, g 40-47, b 32-39, a 24-31, radius in tenths at 16-31
        /// and thickness in tenths in the low 16 bits. For example, radius 10 and thickness 1.5
        /// store 100 and 15.
        /// </summary>
        private static long PackRingKey(Color c, float radius, float thickness)
        {
            long r = (long)(Mathf.Clamp01(c.r) * 255f);
            long g = (long)(Mathf.Clamp01(c.g) * 255f);
            long b = (long)(Mathf.Clamp01(c.b) * 255f);
            long a = (long)(Mathf.Clamp01(c.a) * 255f);
            long r10 = (long)(radius * 10f) & 0xFFFFL;
            long t10 = (long)(thickness * 10f) & 0xFFFFL;
            return (r << 48) | (g << 40) | (b << 32) | (a << 24) | (r10 << 16) | t10;
        }

        // SDF: rounded rect covering the full surface (corners rounded, edges flat).
        private static bool IsInsideRoundedRectHiRes(int x, int y, int w, int h, float radius, float rSq)
        {
            // Uses the same corner test as GetOrCreateTex but for any w by h. Outside the corner
            // squares a cell counts as inside only if it lies within the bounds, which lets
            // BuildRingTex pass shifted coordinates for the inner shape.
            bool cornerArea = (x < radius && y < radius) || (x >= w - radius && y < radius) ||
                              (x < radius && y >= h - radius) || (x >= w - radius && y >= h - radius);
            if (!cornerArea) return x >= 0 && x < w && y >= 0 && y < h;
            float cx = x < radius ? radius : w - radius;
            float cy = y < radius ? radius : h - radius;
            float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
            return (dx * dx + dy * dy) <= rSq;
        }

        // Ring SDF: больший круг outerR минус меньший innerR, с SS_FACTOR supersampling.
        private static Texture2D BuildRingTex(float radius, float thickness, Color color)
        {
            // Texture side is twice max(2, round(radius + thickness + 2)), clamped to 16..48. For
            // radius 10 and thickness 1.5, 13.5 rounds to 14 (Mathf rounds halves to even), giving
            // a 28 px texture and a 56 px mask.
            int baseSize = Mathf.Clamp(Mathf.Max(2, Mathf.RoundToInt(radius + thickness + 2f)) * 2, 16, 48);
            int hSize = baseSize * SS_FACTOR;
            // The outer rounded rect spans the whole mask, so the ring follows the texture edge;
            // radii and offsets are doubled to mask resolution. For radius 10 and thickness 1.5
            // this gives outerR 20, innerR 17 and an inner offset of 3.
            float outerR = radius * 2f;
            float innerR = Mathf.Max(0f, (radius - thickness) * 2f);
            float innerOffset = thickness * 2f;
            // The inner shape is the mask shrunk by the offset on every side: 56 - 2*3 = 50 cells
            // square in that example.
            int hiW = Mathf.Max(0, hSize - (int)(innerOffset * 2f));
            int hiH = Mathf.Max(0, hSize - (int)(innerOffset * 2f));

            bool[] mask = new bool[hSize * hSize];
            float outerRSq = outerR * outerR;
            float innerRSq = innerR * innerR;
            for (int iy = 0; iy < hSize; iy++)
            {
                for (int ix = 0; ix < hSize; ix++)
                {
                    bool inOuter = IsInsideRoundedRectHiRes(ix, iy, hSize, hSize, outerR, outerRSq);
                    bool inInner = false;
                    // The hole is cut only when the inner rect has positive size and a radius
                    // above half a cell; otherwise the whole outer shape is filled.
                    if (hiW > 0 && hiH > 0 && innerR > 0.5f)
                    {
                        // The offset is truncated to whole cells, so a thickness of 1.35 (offset
                        // 2.7) shifts the inner shape by 2.
                        int ixInner = ix - (int)innerOffset;
                        int iyInner = iy - (int)innerOffset;
                        if (ixInner >= 0 && ixInner < hiW && iyInner >= 0 && iyInner < hiH)
                            inInner = IsInsideRoundedRectHiRes(ixInner, iyInner, hiW, hiH, innerR, innerRSq);
                    }
                    else if (hiW <= 0 || hiH <= 0) inInner = false;
                    // A mask cell belongs to the ring when it is inside the outer shape and not
                    // inside the inner one.
                    mask[iy * hSize + ix] = inOuter && !inInner;
                }
            }

            var pixels = new Color32[baseSize * baseSize];
            byte cr = (byte)Mathf.RoundToInt(color.r * 255f);
            byte cg = (byte)Mathf.RoundToInt(color.g * 255f);
            byte cb = (byte)Mathf.RoundToInt(color.b * 255f);
            int ss = SS_FACTOR * SS_FACTOR;
            for (int py = 0; py < baseSize; py++)
                for (int px = 0; px < baseSize; px++)
                {
                    int inside = 0;
                    int hiX0 = px * SS_FACTOR, hiY0 = py * SS_FACTOR;
                    for (int sy = 0; sy < SS_FACTOR; sy++)
                    {
                        int rowOff = (hiY0 + sy) * hSize;
                        for (int sx = 0; sx < SS_FACTOR; sx++)
                            if (mask[rowOff + (hiX0 + sx)]) inside++;
                    }
                    // Same coverage-to-alpha conversion as GetOrCreateTex.
                    byte a = (byte)Mathf.RoundToInt((inside / (float)ss) * color.a * 255f);
                    pixels[py * baseSize + px] = new Color32(cr, cg, cb, a);
                }

            var tex = new Texture2D(baseSize, baseSize, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(pixels);
            tex.Apply();
            UnityEngine.Object.DontDestroyOnLoad(tex);
            // Not cached here; DrawRoundedRing stores the result under its ring key.
            return tex;
        }

        // ---- Status dot ----
        private static void DrawStatusBadge(Rect r, LocationRowData row)
        {
            // Dot colour by capacity: full is red, 4 or more free is green, 2-3 free is yellow and
            // exactly 1 free is orange, the same thresholds the slots pill uses.
            if (r.width <= 0 || r.height <= 0) return;
            Color dotColor;
            if (row.IsFull) dotColor = new Color(0.9f, 0.3f, 0.3f, 0.95f);
            else if (row.Free >= 4) dotColor = new Color(0.3f, 0.8f, 0.4f, 0.95f);
            else if (row.Free >= 2) dotColor = new Color(0.9f, 0.78f, 0.3f, 0.95f);
            else dotColor = new Color(0.9f, 0.55f, 0.2f, 0.95f);
            // Точка = кружок
            float d = Mathf.Min(r.width, r.height);
            // Centres a square and rounds it by half its side, which makes a circle; the 7 px dot
            // gets radius 3.5.
            float dx = r.x + (r.width - d) * 0.5f;
            float dy = r.y + (r.height - d) * 0.5f;
            DrawRoundedRectFast(new Rect(dx, dy, d, d), dotColor, d * 0.5f);
        }

        // FocusFrame: контрастная обводка зелёная 1.5px вокруг focused строки/кнопки.
        private static void DrawFocusFrame(Rect r) { DrawFocusFrame(r, 9f); }

        // FocusFrame с радиусом (для low-level элементов).
        private static void DrawFocusFrame(Rect r, float radius)
        {
            // Every focus frame uses the same colour and 1.5 px thickness, so only the radius
            // changes its ring cache key.
            DrawRoundedRing(r, new Color(0.30f, 0.85f, 0.40f, 0.95f), radius, 1.5f);
        }

        private static void DrawSearchIcon(Rect r, Color color)
        {
            // The lens radius is 26% of the button's smaller side, shifted slightly up and left.
            // On a 34 px button that is a radius of about 8.8 px with a handle about 5.5 px long.
            float size = Mathf.Min(r.width, r.height) * 0.26f;
            float cx = r.center.x - size * 0.16f;
            float cy = r.center.y - size * 0.08f;
            DrawRoundedRing(new Rect(cx - size, cy - size, size * 2f, size * 2f), color, size, 1.35f);
            float handleLen = size * 0.62f;
            float handleThickness = 1.9f;
            Vector2 pivot = new Vector2(cx + size * 0.58f, cy + size * 0.58f);
            Matrix4x4 oldMatrix = GUI.matrix;
            // The handle is a thin rect rotated 45 degrees about a pivot on the lens's lower
            // right. GUI.matrix is restored right after, so the rotation does not affect later
            // drawing.
            GUIUtility.RotateAroundPivot(45f, pivot);
            DrawRoundedRectFast(new Rect(pivot.x, pivot.y - handleThickness * 0.5f, handleLen, handleThickness), color, 1f);
            GUI.matrix = oldMatrix;
        }

        // PillWithBorder: pill-фон с полу-прозрачной обводкой (1px)
        private static void DrawRoundedRectWithBorder(Rect r, Color fill, Color border, float radius)
        {
            // The border is a rect 1 px larger on every side with radius + 1 drawn underneath, so
            // the visible rim stays an even 1 px around the corners.
            DrawRoundedRectFast(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f), border, radius + 1f);
            DrawRoundedRectFast(r, fill, radius);
        }

        /// <summary>
        /// Rebuilding is lazy: this only sets the flag, and the next GetSortedList does the work.
        /// </summary>
        private static void InvalidateSortCache()
        {
            _forceRebuild = true;
        }

        /// <summary>
        /// Writes both preferences and saves the category to disk; failures are swallowed so
        /// sorting keeps working in the UI.
        /// </summary>
        private static void SavePopupSort()
        {
            try
            {
                if (Main.prefPopupSortMode != null) Main.prefPopupSortMode.Value = (int)_currentSort;
                if (Main.prefPopupSortAscending != null) Main.prefPopupSortAscending.Value = _sortAscending;
                Main.catMain.SaveToFile(false);
            }
            catch { }
        }

        // ---- GUI STATES ----
        private static GUIStyle _styleFlatBg; private static GUIStyle _styleTitle; private static GUIStyle _styleSub; private static GUIStyle _styleSortBtn;
        private static GUIStyle _styleSortBtnActive; private static GUIStyle _styleSearchField; private static GUIStyle _styleSearchHint; private static GUIStyle _styleDistBig; private static GUIStyle _styleDistUnit; private static GUIStyle _styleLocName; private static GUIStyle _styleLocNameFav;
        private static GUIStyle _styleLocNameFull; private static GUIStyle _styleSlots; private static GUIStyle _styleSlotsWarn;
        private static GUIStyle _styleSlotsMid; private static GUIStyle _styleSlotsFull; private static GUIStyle _styleNum;
        private static GUIStyle _styleStarOn; private static GUIStyle _styleStarOff; private static GUIStyle _styleAcceptBtn;
        private static GUIStyle _styleAcceptBtnDisabled; private static GUIStyle _styleCancelBtn; private static GUIStyle _styleHint; private static GUIStyle _styleHeaderNpcName;
        private static GUIStyle _styleHeaderProduct; private static GUIStyle _styleHeaderHint; private static bool _guiStylesCreated = false;

        // ---- STATE ----
        private static bool _isActive; private static Customer _pendingCustomer; private static EDealWindow _pendingWindow; private static Il2CppSystem.Action<EDealWindow> _pendingCallback; private static System.Action _pendingConfirmAction;
        /// <summary>
        /// _currentRect is the popup's screen rect, exposed as CurrentRect. _forceRebuild and
        /// _lastRebuildTime decide when GetSortedList recomputes.
        /// </summary>
        private static Vector2 _scrollPos; private static Rect _currentRect, _listScreenRect; private static bool _forceRebuild = true; private static float _lastRebuildTime = -999f;
        /// <summary>
        /// Mouse-release wait after a confirm: the deferred action may not run before
        /// _releaseNotBeforeFrame, and it is forced once the timeout counted from
        /// _waitingForMouseReleaseStartFrame passes.
        /// </summary>
        private static bool _waitingForMouseRelease; private static int _releaseNotBeforeFrame; private static int _waitingForMouseReleaseStartFrame;
        /// <summary>
        /// The pending callbacks move here on confirm, because ClosePendingStateOnly clears the
        /// pending fields before the callback is allowed to run.
        /// </summary>
        private static Il2CppSystem.Action<EDealWindow> _deferredCallback; private static System.Action _deferredConfirmAction; private static EDealWindow _deferredWindow;
        /// <summary>
        /// Even without movement, the list is rebuilt at most every 0.35 s so slot counts and
        /// distances stay current.
        /// </summary>
        private const float REBUILD_INTERVAL = 0.35f;
        private static Vector3 _lastRebuildPlayerPos;
        private const float REBUILD_MOVE_THRESHOLD_SQ = 4f; // 2 units
        /// <summary>
        /// Reused between rebuilds. Its rows are structs, so any change must be written back into
        /// the list by index.
        /// </summary>
        private static readonly List<LocationRowData> _cachedSortedList = new List<LocationRowData>();
        /// <summary>
        /// Maps location name to its row index in the current order; DrawLocationRow uses it to
        /// compare a row against _gamepadFocusIndex.
        /// </summary>
        private static readonly Dictionary<string, int> _cachedRowIndexByName = new Dictionary<string, int>(64);
        private static int _cachedRowIndexVersion = -1;
        /// <summary>
        /// _selectedLocation is a location name, which is a key of LocationManager's maps, or null
        /// when nothing is chosen.
        /// </summary>
        private static string _selectedLocation; private static string _cachedNpcName; private static string _cachedProductInfo;
        /// <summary>
        /// Also true during the short wait after a confirm, until the deferred callback runs.
        /// </summary>
        public static bool IsBlockingInput
        {
            get
            {
                // Наш popup открыт — popup-слой активен.
                if (_isActive) return true;
                // Ожидаем отпускания мыши после Confirm — блокируем игровой ввод,
                // чтобы щелчок мыши не проходил в игру после закрытия окна.
                if (_waitingForMouseRelease) return true;
                return false;
            }
        }
        /// <summary>
        /// Set by ApplyRedirect to the NPC whose contract was just redirected; the prefix consumes
        /// it once and then clears it.
        /// </summary>
        public static string LastHandledNpcGuid { get; private set; }
        public static void ClearLastHandled() { LastHandledNpcGuid = null; }
        /// <summary>
        /// Updated on every draw, so it follows screen-size changes.
        /// </summary>
        public static Rect CurrentRect => _currentRect;
        /// <summary>
        /// Defaults to a light green; _hasProductColor says whether the header should use the
        /// colour of the offered product instead.
        /// </summary>
        private static Color _cachedProductColor = new Color(0.2f, 1f, 0.4f); private static bool _hasProductColor;
        /// <summary>
        /// One reused GUIContent for text measuring, so truncation does not allocate a new one for
        /// each measurement.
        /// </summary>
        private static readonly GUIContent _measureContent = new GUIContent();

        /// <summary>
        /// Read from Main on every access, so a size change takes effect on the next draw.
        /// </summary>
        private static float POP_W => Main.PopupWidth; private static float POP_H => Main.PopupHeight;
        /// <summary>
        /// About one second at 60 frames per second before the confirm is forced even with the
        /// button still held.
        /// </summary>
        private const int MOUSE_RELEASE_TIMEOUT_FRAMES = 60;

        /// <summary>
        /// The footer button's last text and its truncated form, kept so truncation only reruns
        /// when the text changes.
        /// </summary>
        private static string _lastHintText;
        private static string _lastHintTruncated;
        private static readonly System.Text.StringBuilder _sbHint = new System.Text.StringBuilder(256);
        /// <summary>
        /// Parallel to _sortModes: label i describes mode i, in enum order.
        /// </summary>
        private static readonly string[] _sortLabels = new[] { "Distance", "Favorites", "Free", "Name" };
        private static readonly PopupSortMode[] _sortModes = new[] { PopupSortMode.Distance, PopupSortMode.Favorites, PopupSortMode.FreeSlots, PopupSortMode.Name };

        public static bool IsActive => _isActive;

        public static bool TryOpen(Customer customer, EDealWindow window, Il2CppSystem.Action<EDealWindow> callback)
        {
            return TryOpenInternal(customer, window, callback, null);
        }

        public static bool TryOpen(Customer customer, EDealWindow window, System.Action confirmAction)
        {
            return TryOpenInternal(customer, window, null, confirmAction);
        }

        /// <summary>
        /// Returns false only when popup mode is off or there are no locations, which sends callers
        /// to their fallback. If a picker is already open it returns true without storing anything,
        /// so the new request's callback is dropped.
        /// </summary>
        private static bool TryOpenInternal(Customer customer, EDealWindow window, Il2CppSystem.Action<EDealWindow> callback, System.Action confirmAction)
        {
            if (!Main.UsePopupMode) return false;
            if (_isActive) return true;

            // Refreshes the location table before the emptiness check, so locations discovered
            // since the last refresh count.
            LocationManager.RefreshDealLocations();
            if (LocationManager.locationGuids.Count == 0) return false;

            // Clears one-shot flags that could be left over from a previous session.
            _closeNextFrame = false; _confirmNextFrame = false; _isConfirming = false;
            _pendingCustomer = customer;
            _pendingWindow = window;
            _pendingCallback = callback;
            _pendingConfirmAction = confirmAction;
            // Header text: the NPC object's name and a comma-separated list of the offered
            // products.
            try { _cachedNpcName = customer?.NPC != null ? customer.NPC.name : null; var productCList = customer?.OfferedContractInfo?.Products; _cachedProductInfo = productCList != null ? productCList.GetCommaSeperatedString() : null;
            _cachedProductColor = new Color(0.2f, 1f, 0.4f); _hasProductColor = false;
            if (productCList != null && productCList.entries != null && productCList.entries.Count > 0) {
                // The header colour comes from the first product entry only: AllProducts is
                // searched for a definition whose name or SaveFolderName equals the ProductID,
                // ignoring case.
                string pid = productCList.entries[0].ProductID;
                if (!string.IsNullOrEmpty(pid)) {
                    var pm = NetworkSingleton<ProductManager>.Instance;
                    Il2CppSystem.Collections.Generic.List<ProductDefinition> products = pm != null ? pm.AllProducts : null;
                    if (products != null) {
                        for (int pi = 0; pi < products.Count; pi++) {
                            var def = products[pi];
                            if (def != null) {
                                bool pMatch = def.name != null && string.Equals(def.name, pid, System.StringComparison.OrdinalIgnoreCase);
                                if (!pMatch && def.SaveFolderName != null) pMatch = string.Equals(def.SaveFolderName, pid, System.StringComparison.OrdinalIgnoreCase);
                                // The first property's ProductColor is used; the loop stops at the
                                // first matching definition even if it has no properties.
                                if (pMatch) { var effs = ((PropertyItemDefinition)def).Properties; if (effs != null && effs.Count > 0) { _cachedProductColor = effs[0].ProductColor; _hasProductColor = true; } break; }
                            }
                        }
                    }
                }
            }
            } catch { _cachedNpcName = null; _cachedProductInfo = null; _cachedProductColor = new Color(0.2f, 1f, 0.4f); _hasProductColor = false; }
            // Each open starts scrolled to the top with nothing selected.
            _scrollPos = Vector2.zero; _selectedLocation = null;
            _gamepadFocusIndex = -1; _gamepadFocusOnSort = false; _gamepadSortIndex = 0; _lastInputWasGamepad = false;
            _isActive = true;

            try
            {
                // A saved mode outside 0..3 falls back to Distance.
                int saved = Main.prefPopupSortMode != null ? Main.prefPopupSortMode.Value : 0;
                if (saved >= 0 && saved <= 3) _currentSort = (PopupSortMode)saved;
                else _currentSort = PopupSortMode.Distance;
                _sortAscending = Main.prefPopupSortAscending != null ? Main.prefPopupSortAscending.Value : true;
            }
            catch { _currentSort = PopupSortMode.Distance; _sortAscending = true; }

            InvalidateSortCache();
            // Builds the list once with the current player position so the first frame has rows,
            // then clears focus and selection again in case the build selected anything.
            try { var playerGo0 = Utils.FindPlayer(); var pPos0 = playerGo0 != null ? playerGo0.transform.position : Vector3.zero; GetSortedList(pPos0); _gamepadFocusIndex = -1; _lastInputWasGamepad = false; _selectedLocation = null; EnsureGamepadFocusVisible(); } catch { }

            float popX = (Screen.width - POP_W) * 0.5f; float popY = (Screen.height - POP_H) * 0.5f;
            _currentRect = new Rect(popX, popY, POP_W, POP_H);
            // The screen blocker is registered and the input-gate cache dropped, so game input is
            // blocked from this frame rather than after the gate's next refresh.
            NativeScreenBlocker.Register();
            InputBlockGate.InvalidateCache();
            Main.DebugLog("[LocationPicker] Opened");
            return true;
        }

        /// <summary>
        /// Does nothing when closed. Otherwise it clears the accept mark and discards the pending
        /// callbacks without invoking them, so the deal is not accepted. The finally block always
        /// closes the popup and unblocks input, even if the cleanup throws.
        /// </summary>
        public static void Cancel()
        {
            if (!_isActive) return;
            try
            {
                if (_pendingCustomer?.NPC != null)
                {
                    string guidStr = _pendingCustomer.NPC.GUID.ToString();
                    ContractTracking.ClearAccepted(guidStr);
                    Main.DebugLog($"[LocationPicker] Cancelled for {NPCHelper.ShortGuid(guidStr)} — deal NOT accepted");
                }
            }
            catch (Exception ex) { Main.LogError($"[LocationPicker] Cancel cleanup error: {ex}"); }
            finally
            {
                // Очистка состояния перед разблокировкой игрового ввода.
                ClosePendingStateOnly(); UnregisterBlockerScreen();
            }
        }
        /// <summary>
        /// Records the handoff GUID first. If the contract exists and the name is a known location,
        /// it writes the destination GUID, but only when it differs from the current one, and only
        /// then counts a statistic. A non-server customer also submits a redirect request, even
        /// when the local write was skipped.
        /// </summary>
        private static void ApplyRedirect(string locationName)
        {
            try
            {
                if (_pendingCustomer?.NPC != null)
                    LastHandledNpcGuid = _pendingCustomer.NPC.GUID.ToString();
                if (_pendingCustomer?.OfferedContractInfo is ContractInfo ci &&
                    LocationManager.locationGuids.TryGetValue(locationName, out var destGuid))
                {
                    string currGuid = ci.DeliveryLocationGUID;
                    if (destGuid != currGuid) { ci.DeliveryLocationGUID = destGuid; Statistics.IncrementStatistics(locationName); Main.Log($"[LocationPicker] OK {_pendingCustomer?.NPC?.name} → {locationName}"); }
                }
                if (_pendingCustomer != null && !_pendingCustomer.IsServer)
                    DeliveryRedirectAuthority.SubmitRedirectRequest(_pendingCustomer, _pendingWindow, true, locationName);
            }
            catch (Exception ex) { Main.LogError($"[LocationPicker] ApplyRedirect error: {ex}"); }
        }

        /// <summary>
        /// Guards against re-entering ConfirmSelected while one confirm is in progress.
        /// </summary>
        private static bool _isConfirming = false;
        /// <summary>
        /// An empty selection or missing customer is treated as a cancel. A location that filled up
        /// meanwhile keeps the popup open and forces a rebuild so the new counts show.
        /// </summary>
        private static void ConfirmSelected()
        {
            if (!_isActive || _isConfirming) return;
            if (string.IsNullOrEmpty(_selectedLocation) || _pendingCustomer == null) { Cancel(); return; }
            if (!LocationManager.CanAddNPCToLocation(_selectedLocation)) { Main.DebugLog($"[LocationPicker] Confirm rejected: location is full: {_selectedLocation}"); InvalidateSortCache(); return; }
            _isConfirming = true;
            try
            {
                ApplyRedirect(_selectedLocation);
                // The callbacks are copied before ClosePendingStateOnly clears the pending fields.
                var cb = _pendingCallback; var actionCb = _pendingConfirmAction; var win = _pendingWindow;
                ClosePendingStateOnly();
                _deferredCallback = cb; _deferredConfirmAction = actionCb; _deferredWindow = win;
                // The screen blocker stays registered; InvokeDeferredOriginal removes it when the
                // callback finally runs.
                _waitingForMouseRelease = true; _waitingForMouseReleaseStartFrame = Time.frameCount;
                // The earliest release frame is two frames ahead, so the callback never runs in
                // the frame of the confirming click.
                _releaseNotBeforeFrame = Time.frameCount + 2;
                InputBlockGate.InvalidateCache();
            }
            catch (Exception ex) { Main.LogError($"[LocationPicker] ConfirmSelected error: {ex}"); UnregisterBlockerScreen(); }
            finally { _isConfirming = false; }
        }

        /// <summary>
        /// Input is unblocked before the callback runs, so the replayed acceptance sees normal game
        /// input. The confirm action wins if both are set, and errors are logged rather than
        /// thrown.
        /// </summary>
        private static void InvokeDeferredOriginal(Il2CppSystem.Action<EDealWindow> callback, System.Action confirmAction, EDealWindow window, string context)
        {
            try
            {
                UnregisterBlockerScreen();
                if (confirmAction != null)
                    confirmAction.Invoke();
                else if (callback != null)
                    callback.Invoke(window);
            }
            catch (Exception ex)
            {
                Main.LogError($"[LocationPicker] {context} — deferred original invoke error: {ex}");
            }
        }

        /// <summary>
        /// Must be polled every frame for a confirmed pick to be delivered. For a confirm at frame
        /// 100, a button already released fires at 102, one released at 105 fires at 105, and a
        /// button held throughout fires at 161, when 61 frames have passed.
        /// </summary>
        public static void TickDeferredConfirm()
        {
            if (!_waitingForMouseRelease) return;

            bool mouseUp;
            // The bypass lets this read the real mouse button even though the gate is blocking
            // input for the game.
            using (InputBlockGate.Bypass())
                mouseUp = !Input.GetMouseButton(0);
            bool releaseAllowed = Time.frameCount >= _releaseNotBeforeFrame;
            bool hardTimeout = (Time.frameCount - _waitingForMouseReleaseStartFrame) > MOUSE_RELEASE_TIMEOUT_FRAMES;
            if (!mouseUp && !hardTimeout) return;
            if (!releaseAllowed && !hardTimeout) return;

            if (hardTimeout) Main.DebugLog($"[LocationPicker] Mouse release hard timeout — forcing confirm callback");

            // The flag and deferred fields are cleared before invoking, so a nested tick cannot
            // run the same callback twice.
            _waitingForMouseRelease = false;

            var cb = _deferredCallback; var actionCb = _deferredConfirmAction; var win = _deferredWindow;
            _deferredCallback = null; _deferredConfirmAction = null; _deferredWindow = default;
            InvokeDeferredOriginal(cb, actionCb, win, "Confirm");
        }

        /// <summary>
        /// Undoes both parts of the blocking set up at open: the screen blocker and the game-input
        /// block. It then drops the gate cache so the change applies immediately.
        /// </summary>
        private static void UnregisterBlockerScreen()
        {
            NativeScreenBlocker.Unregister();
            Main.UnblockGameInput();
            InputBlockGate.InvalidateCache();
        }

        /// <summary>
        /// Resets popup, search and selection state only. It leaves the screen blocker, the
        /// mouse-release wait and the deferred fields alone, so each caller decides when input is
        /// unblocked.
        /// </summary>
        private static void ClosePendingStateOnly() { _isActive = false;
            _searchInput = "";
            _searchFilter = "";
            _searchVisible = false;
            _pendingCustomer = null; _pendingWindow = default; _pendingCallback = null; _pendingConfirmAction = null; _selectedLocation = null; _gamepadFocusIndex = -1; _lastInputWasGamepad = false; _closeNextFrame = false; _confirmNextFrame = false; _isConfirming = false; InvalidateSortCache(); }

        /// <summary>
        /// Runs only when gamepad support is enabled, and also reads Escape, Enter and the arrow
        /// keys. In one call the first match wins: cancel, then LB/RB sort cycling, then confirm,
        /// then vertical and horizontal navigation. Each device read has its own try, so one
        /// failing helper does not stop the rest.
        /// </summary>
        public static void TickGamepadInput()
        {
            if (!_isActive) return;
            if (!Main.EnableGamepad) return;
            try {
                // Escape is ignored while the search row has focus, so there it only leaves the
                // search field.
                bool cancel = false; try { cancel = GamepadHelper.WasCancelPressed(); } catch { } if (!cancel && !_searchHasFocus) { try { if (Input.GetKeyDown(KeyCode.Escape)) cancel = true; } catch { } }
                if (cancel) { Main.DebugLog("[LocationPicker] Cancel"); Cancel(); return; }
                try { bool lb = false, rb = false; try { lb = GamepadHelper.WasLBPressed(); } catch { } try { rb = GamepadHelper.WasRBPressed(); } catch { }
                    // LB/RB step through the modes with wraparound: RB from Name goes to Distance,
                    // and LB from Distance gives (0 - 1 + 4) % 4 = 3, which is Name. Direction
                    // resets to ascending, and focus follows the selected row to its new position
                    // or goes to the top.
                    if (lb || rb) { var sorts = new[] { PopupSortMode.Distance, PopupSortMode.Favorites, PopupSortMode.FreeSlots, PopupSortMode.Name }; int idx = Array.IndexOf(sorts, _currentSort); if (idx < 0) idx = 0; int next = (idx + (rb ? 1 : -1) + sorts.Length) % sorts.Length; _currentSort = sorts[next]; _sortAscending = true; SavePopupSort(); InvalidateSortCache(); _gamepadFocusIndex = 0; if (!string.IsNullOrEmpty(_selectedLocation)) { var sl = GetSortedListForGamepad(); for (int i = 0; i < sl.Count; i++) { if (sl[i].Name == _selectedLocation) { _gamepadFocusIndex = i; break; } } } EnsureGamepadFocusVisible(); Main.DebugLog($"[LocationPicker] Sort -> {_currentSort}"); return; } } catch { }
                bool confirm = false; try { confirm = GamepadHelper.WasConfirmPressed(); } catch { } if (!confirm) { try { if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) confirm = true; } catch { } }
                // On the sort bar, confirming the active mode flips its direction; another mode
                // becomes active and ascending.
                if (confirm) { if (_gamepadFocusOnSort) { var nextMode = _sortModes[_gamepadSortIndex]; if (_currentSort == nextMode) _sortAscending = !_sortAscending; else { _currentSort = nextMode; _sortAscending = true; } SavePopupSort(); InvalidateSortCache(); _gamepadFocusIndex = 0; if (!string.IsNullOrEmpty(_selectedLocation)) { var sorted = GetSortedListForGamepad(); for (int si = 0; si < sorted.Count; si++) { if (sorted[si].Name == _selectedLocation) { _gamepadFocusIndex = si; break; } } } EnsureGamepadFocusVisible(); return; }
                    // With no focused row, focus lands on the first row with free slots, or on row
                    // 0 if every row is full.
                    if (_gamepadFocusIndex < 0) { var sl = GetSortedListForGamepad(); if (sl != null && sl.Count > 0) { int firstFree = -1; for (int i = 0; i < sl.Count; i++) { if (!sl[i].IsFull) { firstFree = i; break; } } _gamepadFocusIndex = firstFree >= 0 ? firstFree : 0; } }
                    var currentList = GetSortedListForGamepad();
                    // A non-full focused row becomes the selection; a full one keeps the previous
                    // selection.
                    if (currentList != null && _gamepadFocusIndex >= 0 && _gamepadFocusIndex < currentList.Count) { var focusedRow = currentList[_gamepadFocusIndex]; if (!focusedRow.IsFull) { _selectedLocation = focusedRow.Name; _lastInputWasGamepad = true; InvalidateSortCache(); } }
                    if (!string.IsNullOrEmpty(_selectedLocation) && LocationManager.CanAddNPCToLocation(_selectedLocation)) { Main.DebugLog($"[LocationPicker] Confirm -> {_selectedLocation}"); ConfirmSelected(); } else Main.DebugLog($"[LocationPicker] Confirm ignored — no selection or location full");
                    return; }
                // A positive value means up, matching the arrow-key mapping below.
                int ny = 0; try { ny = GamepadHelper.GetNavVertical(Time.unscaledTime); } catch { }
                if (ny == 0) { try { if (Input.GetKeyDown(KeyCode.UpArrow)) ny = 1; else if (Input.GetKeyDown(KeyCode.DownArrow)) ny = -1; } catch { } }
                if (ny != 0) { HandleGamepadNav(ny); }
                int nxh = 0; try { nxh = GamepadHelper.GetNavHorizontal(Time.unscaledTime); } catch { } if (nxh == 0) { try { if (Input.GetKeyDown(KeyCode.LeftArrow)) nxh = -1; else if (Input.GetKeyDown(KeyCode.RightArrow)) nxh = 1; } catch { } }
                // Left and right only move between the four sort buttons, and only while focus is
                // on the sort bar.
                if (nxh != 0 && _gamepadFocusOnSort) { _gamepadSortIndex = (_gamepadSortIndex + (nxh > 0 ? 1 : -1) + 4) % 4; _lastInputWasGamepad = true; }
            } catch (Exception ex) { Main.LogError($"[LocationPicker] TickGamepadInput error: {ex}"); }
        }

        /// <summary>
        /// Falls back to the last built list if the player lookup or the rebuild throws.
        /// </summary>
        private static List<LocationRowData> GetSortedListForGamepad()
        {
            try { var playerGo = Utils.FindPlayer(); var pPos = playerGo != null ? playerGo.transform.position : Vector3.zero; return GetSortedList(pPos); } catch { return _cachedSortedList; }
        }

        /// <summary>
        /// dir 1 is up and -1 is down. On the sort bar, down returns to the list at the selected
        /// row (or row 0) and up moves the sort focus one step left. In the list, up from the top
        /// row, or from no focus, jumps to the sort bar. Otherwise focus moves one row, clamped to
        /// the ends, and moving onto a row with room selects it.
        /// </summary>
        private static void HandleGamepadNav(int dir)
        {
            if (_gamepadFocusOnSort) { if (dir == -1) { _gamepadFocusOnSort = false; _gamepadFocusIndex = 0; var sl = GetSortedListForGamepad(); if (sl != null && !string.IsNullOrEmpty(_selectedLocation)) { for (int i = 0; i < sl.Count; i++) { if (sl[i].Name == _selectedLocation) { _gamepadFocusIndex = i; break; } } } EnsureGamepadFocusVisible(); _lastInputWasGamepad = true; return; } if (dir == 1) { _gamepadSortIndex = (_gamepadSortIndex - 1 + 4) % 4; } return; }
            var sorted = GetSortedListForGamepad(); if (sorted == null || sorted.Count == 0) return;
            if (dir == 1 && _gamepadFocusIndex <= 0) { _gamepadFocusOnSort = true; _gamepadSortIndex = Array.IndexOf(new[] { PopupSortMode.Distance, PopupSortMode.Favorites, PopupSortMode.FreeSlots, PopupSortMode.Name }, _currentSort); if (_gamepadSortIndex < 0) _gamepadSortIndex = 0; _lastInputWasGamepad = true; return; }
            // An out-of-range focus, such as one left by a shorter filtered list, snaps to the
            // selected row or to row 0 instead of moving.
            if (_gamepadFocusIndex < 0 || _gamepadFocusIndex >= sorted.Count) { if (!string.IsNullOrEmpty(_selectedLocation)) { int selIdx = -1; for (int i = 0; i < sorted.Count; i++) { if (sorted[i].Name == _selectedLocation) { selIdx = i; break; } } _gamepadFocusIndex = selIdx >= 0 ? selIdx : 0; } else { _gamepadFocusIndex = 0; } }
            else { _gamepadFocusIndex = Mathf.Clamp(_gamepadFocusIndex + (dir == 1 ? -1 : 1), 0, sorted.Count - 1); }
            var focusedRow = sorted[_gamepadFocusIndex]; if (!focusedRow.IsFull && _selectedLocation != focusedRow.Name) { _selectedLocation = focusedRow.Name; InvalidateSortCache(); Main.DebugLog($"[LocationPicker] Gamepad focus -> {focusedRow.Name} ({focusedRow.DistanceStr}m)"); }
            _lastInputWasGamepad = true; EnsureGamepadFocusVisible();
        }

        /// <summary>
        /// Uses the same visible-height formula as DrawUI and keeps the focused row 24 px inside
        /// the view. With 352 px visible, focus on row 10 (top 480) and scroll 0, the row bottom
        /// 528 passes 352 - 24, so scroll becomes 528 - 352 + 24 = 200, then is clamped to the
        /// content height.
        /// </summary>
        private static void EnsureGamepadFocusVisible()
        {
            try { float filterH = (_searchVisible || !string.IsNullOrEmpty(_searchInput)) ? 30f : 0f; float visibleH = POP_H - HDR_H - SORT_BAR_H - FOOTER_H - PAD * 2f - 18f - filterH; if (visibleH <= 0) return; float focusTop = _gamepadFocusIndex * ROW_H; float viewTop = _scrollPos.y; float viewBottom = _scrollPos.y + visibleH; float margin = ROW_PAD_INNER * 2f; if (focusTop < viewTop + margin) _scrollPos.y = Mathf.Max(0, focusTop - margin); else if (focusTop + ROW_H > viewBottom - margin) _scrollPos.y = focusTop + ROW_H - visibleH + margin; float contentH = _cachedSortedList.Count * ROW_H; _scrollPos.y = Mathf.Clamp(_scrollPos.y, 0, Mathf.Max(0, contentH - visibleH)); }
            catch { }
        }

        /// <summary>
        /// Text that fits is returned unchanged. Otherwise a binary search over prefix lengths
        /// finds the longest prefix, trailing spaces trimmed, that still fits with "…" appended. If
        /// none fits the result is the bare ellipsis. Each step measures with CalcSize, so a
        /// 30-character name takes about five measurements.
        /// </summary>
        private static string TruncateWithEllipsis(string text, GUIStyle style, float maxWidth)
        {
            _measureContent.text = text;
            if (style.CalcSize(_measureContent).x <= maxWidth) return text;
            int low = 0, high = text.Length;
            string result = "…";
            while (low <= high) { int mid = (low + high) / 2; string candidate = text.Substring(0, mid).TrimEnd() + "…"; _measureContent.text = candidate; if (style.CalcSize(_measureContent).x <= maxWidth) { result = candidate; low = mid + 1; } else { high = mid - 1; } }
            return result;
        }

        /// <summary>
        /// Width used when truncating names during a rebuild. With an example 520 px popup: 520 -
        /// 40 - 4 - 82 - 10 - 56 - 10 - 28 - 12 = 278 px.
        /// </summary>
        private static float ComputeNameColumnWidth()
        {
            const float FAV_W = 82f;
            return POP_W - PAD * 2f - 4f - FAV_W - ROW_GAP - SLOTS_W - ROW_GAP - NUM_W - ROW_PAD_INNER;
        }

        /// <summary>
        /// Returns the cached list unless a rebuild was forced, 0.35 s have passed, the player
        /// moved more than 2 units, or the list is empty. A rebuild recomputes every row from
        /// LocationManager and sorts it, then refreshes the name index.
        /// </summary>
        private static List<LocationRowData> GetSortedList(Vector3 playerPos)
        {
            float now = Time.unscaledTime;
            bool posChanged = (playerPos - _lastRebuildPlayerPos).sqrMagnitude > REBUILD_MOVE_THRESHOLD_SQ;
            bool timedOut = (now - _lastRebuildTime) >= REBUILD_INTERVAL;
            if (!_forceRebuild && !timedOut && !posChanged && _cachedSortedList.Count > 0)
            {
                return _cachedSortedList;
            }
            _forceRebuild = false;
            _lastRebuildTime = now;
            _lastRebuildPlayerPos = playerPos;
            _cachedSortedList.Clear();
            float nameColW = ComputeNameColumnWidth();

            foreach (var kv in LocationManager.locationPositions)
            {
                // Banned locations never appear, and the search matches any substring of the name,
                // ignoring case.
                if (Main.BannedLocations.Contains(kv.Key)) continue;
                if (!string.IsNullOrEmpty(_searchFilter) && kv.Key.ToLowerInvariant().IndexOf(_searchFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                int npcs = LocationManager.CountNPCsAtLocation(kv.Key);
                // Free is clamped at zero. With a limit of 3, one NPC gives Free 2 and "1/3"; four
                // NPCs give Free 0, "4/3" and a full row.
                int free = Mathf.Max(0, Main.MaxContractsPerLocation - npcs);
                bool fav = Main.FavoriteLocations.Contains(kv.Key);
                float dist = Vector3.Distance(playerPos, kv.Value);
                string display = TruncateWithEllipsis(kv.Key, _styleLocName, nameColW);
                _cachedSortedList.Add(new LocationRowData { Name = kv.Key, DisplayName = display, Distance = dist, DistanceStr = dist.ToString("F0"), NPCs = npcs, Free = free, SlotsStr = npcs + "/" + Main.MaxContractsPerLocation, IsFull = free == 0, IsFav = fav, IsSelected = kv.Key == _selectedLocation });
            }

            // Favorites returns before the direction is applied, so favourites always stay on top
            // and descending only reverses distance within each group. FreeSlots ascending puts
            // the most free slots first and breaks ties by distance: A (3 free, 50 m), B (3 free,
            // 20 m) and C (1 free) sort as B, A, C.
            _cachedSortedList.Sort((a, b) =>
            {
                int cmp;
                switch (_currentSort)
                {
                    case PopupSortMode.Distance: cmp = a.Distance.CompareTo(b.Distance); break;
                    case PopupSortMode.Favorites: if (a.IsFav != b.IsFav) return (!a.IsFav ? 1 : -1); cmp = a.Distance.CompareTo(b.Distance); break;
                    case PopupSortMode.FreeSlots: cmp = b.Free.CompareTo(a.Free); if (cmp == 0) cmp = a.Distance.CompareTo(b.Distance); break;
                    case PopupSortMode.Name: cmp = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); break;
                    default: cmp = 0; break;
                }
                return (_sortAscending ? cmp : -cmp);
            });

            // Row numbers are 1-based and drive the alternating stripe. Each struct is written
            // back after the edit.
            for (int i = 0; i < _cachedSortedList.Count; i++) { var r = _cachedSortedList[i]; r.IndexStr = (i + 1).ToString(); r.IsEvenIndex = (i + 1) % 2 == 0; _cachedSortedList[i] = r; }
            // Rebuild name→index lookup for O(1) focus-in-list queries
            _cachedRowIndexByName.Clear();
            for (int i = 0; i < _cachedSortedList.Count; i++) _cachedRowIndexByName[_cachedSortedList[i].Name] = i;
            _cachedRowIndexVersion++;

            // Auto-focus the only match: if search filter narrowed the list down to a
            // single location, automatically select it so Enter confirms it.
            if (!string.IsNullOrEmpty(_searchFilter) && _cachedSortedList.Count == 1)
            {
                var single = _cachedSortedList[0];
                if (!single.IsFull && _selectedLocation != single.Name)
                {
                    _selectedLocation = single.Name;
                    _gamepadFocusIndex = 0;
                    single.IsSelected = true;
                    _cachedSortedList[0] = single;
                }
            }

            return _cachedSortedList;
        }

        // ---- FRAME ----
        private static bool _closeNextFrame = false;
        private static bool _confirmNextFrame = false;
        /// <summary>
        /// Pending close and confirm requests are handled first and end the call without drawing.
        /// Styles, textures and prewarming are set up lazily here because they need the GUI
        /// context.
        /// </summary>
        public static void OnGUI()
        {
            if (!_isActive) return;

            // Using the mouse event keeps the click that closed the popup from reaching other GUI
            // drawn after it.
            if (_closeNextFrame) { _closeNextFrame = false; Cancel(); if (Event.current != null && Event.current.isMouse) Event.current.Use(); return; }
            if (_confirmNextFrame) { _confirmNextFrame = false; ConfirmSelected(); return; }
            InitTextures(); CreateGUIStyles();
            try { PrewarmPopupTextures(); } catch { }
            var popupEvent = Event.current; DrawUI(popupEvent);
        }

        // ---- KEYBOARD ----
        private static void HandleKeyboardInput(Event e)
        {
            // Only KeyDown events matter. The first Escape leaves the search field and a second
            // one closes the popup. Enter only confirms a selection that still has room, but it is
            // consumed either way.
            if (e == null || e.type != EventType.KeyDown) return;
            switch (e.keyCode)
            {
                case KeyCode.Escape:
                    if (_searchHasFocus) { _searchHasFocus = false; e.Use(); return; }
                    _closeNextFrame = true; e.Use(); break;
                case KeyCode.Return: case KeyCode.KeypadEnter:
                    if (!string.IsNullOrEmpty(_selectedLocation) && LocationManager.CanAddNPCToLocation(_selectedLocation)) _confirmNextFrame = true;
                    e.Use(); break;
            }
        }

        // ==================== MAIN DRAW ====================
        private static void DrawUI(Event e)
        {
            // Soft-block game input while the popup is rendering.
            try { Main.BlockGameInput(); } catch { }

            // Mark typing active so in-game typing UI (item search etc.) shows.
            try { if (!Il2CppScheduleOne.GameInput.IsTyping) Il2CppScheduleOne.GameInput.IsTyping = true; } catch { }

            // Keys are processed before drawing, so Escape and Enter are consumed before the
            // search row sees them.
            HandleKeyboardInput(e);
            // Recomputed on every call, so the popup stays centred if the screen size changes.
            float popX = (Screen.width - POP_W) / 2f; float popY = (Screen.height - POP_H) / 2f;
            var popupRect = new Rect(popX, popY, POP_W, POP_H);
            _currentRect = popupRect;
            // Full screen overlay to dim background and catch mouse events
            GUI.color = C_OVERLAY; GUI.Box(new Rect(0, 0, Screen.width, Screen.height), GUIContent.none, _styleFlatBg); GUI.color = Color.white;
            DrawRoundedRectWithBorder(popupRect, C_BG_WINDOW, C_BORDER, RADIUS_WINDOW);
            var playerGo = Utils.FindPlayer();
            var pPos = playerGo != null ? playerGo.transform.position : Vector3.zero;
            // One list is fetched per call and shared by the header's count and the list drawing.
            var locSorted = GetSortedList(pPos);
            DrawHeader(popX, popY, locSorted.Count, e);
            // Vertical order: header, 8 px gap, sort bar, an optional 30 px search row, the list,
            // and the footer anchored PAD above the bottom edge.
            float sortY = popY + HDR_H + 8f;
            DrawSortBar(popX + PAD, sortY, POP_W - PAD * 2, e);
            float filterH = 0f;
            if (_searchVisible || !string.IsNullOrEmpty(_searchInput)) { filterH = 30f; float filterY = sortY + SORT_BAR_H + 6f; DrawFilterRow(popX + PAD, filterY, POP_W - PAD * 2, e); }
            float listY = sortY + SORT_BAR_H + 10f + filterH;
            float listH = POP_H - HDR_H - SORT_BAR_H - FOOTER_H - PAD * 2f - 18f - filterH;
            DrawLocationList(popX + PAD, listY, POP_W - PAD * 2, listH, locSorted, e);
            float footerTop = popY + POP_H - FOOTER_H - PAD;
            DrawFooter(popX + PAD, footerTop, POP_W - PAD * 2);
        }

        // ---- HEADER ----
        private static void DrawHeader(float popX, float popY, int locationCount, Event e)
        {
            // The rounded header is covered by a flat strip over its lower RADIUS_WINDOW pixels,
            // so only its top corners look rounded; a 1 px line then divides it from the body.
            DrawRoundedRectFast(new Rect(popX, popY, POP_W, HDR_H), C_BG_HEADER, RADIUS_WINDOW);
            GUI.color = C_BG_HEADER; GUI.Box(new Rect(popX, popY + HDR_H - RADIUS_WINDOW, POP_W, RADIUS_WINDOW), GUIContent.none, _styleFlatBg); GUI.color = Color.white;
            GUI.color = C_BORDER; GUI.Box(new Rect(popX + PAD, popY + HDR_H, POP_W - PAD * 2, 1f), GUIContent.none, _styleFlatBg); GUI.color = Color.white;

            float closeSize = 28f;
            float fixedCenterWidth = closeSize + 4f;
            Rect closeRect = new Rect(popX + POP_W - PAD - closeSize, popY + (HDR_H - closeSize) * 0.5f, closeSize, closeSize);
            bool closeHover = e != null && e.isMouse && closeRect.Contains(e.mousePosition);

            // The text area stops short of the close button.
            float textMaxW = POP_W - PAD * 2 - fixedCenterWidth;
            float textX = popX + PAD;

            // With a known NPC the header shows the name and product line; otherwise it shows a
            // generic title and the location count.
            if (!string.IsNullOrEmpty(_cachedNpcName))
            {
                float npcLineH = 32f;
                float productLineH = 24f;
                float gap = 2f;
                float totalBlockH = npcLineH + gap + productLineH;
                float startY = (HDR_H - totalBlockH) * 0.5f;

                string displayNpc = TruncateWithEllipsis(_cachedNpcName, _styleHeaderNpcName, textMaxW);
                GUI.Label(new Rect(textX, popY + startY, textMaxW, npcLineH), displayNpc, _styleHeaderNpcName);

                // The product line falls back to the location count when there is no product text.
                string displayProduct = !string.IsNullOrEmpty(_cachedProductInfo) ? TruncateWithEllipsis(_cachedProductInfo, _styleHeaderProduct, textMaxW) : locationCount + " locations available";
                // The shared style's colour is swapped for the product colour only for this label
                // and then restored.
                var origProductColor = _styleHeaderProduct.normal.textColor;
                if (_hasProductColor)
                    _styleHeaderProduct.normal.textColor = _cachedProductColor;
                GUI.Label(new Rect(textX, popY + startY + npcLineH + gap, textMaxW, productLineH), displayProduct, _styleHeaderProduct);
                _styleHeaderProduct.normal.textColor = origProductColor;
            }
            else
            {
                float titleLineH = 26f;
                float subLineH = 18f;
                float gap = 2f;
                float totalBlockH = titleLineH + gap + subLineH;
                float startY = (HDR_H - totalBlockH) * 0.5f;

                GUI.Label(new Rect(textX, popY + startY, textMaxW, titleLineH), "CHOOSE DELIVERY LOCATION", _styleTitle);
                GUI.Label(new Rect(textX, popY + startY + titleLineH + gap, textMaxW, subLineH), locationCount + " locations available", _styleSub);
            }
            if (closeHover) DrawRoundedRectFast(closeRect, new Color(0.35f, 0.12f, 0.12f, 0.9f), closeRect.width * 0.5f);
            GUI.color = closeHover ? new Color(1f, 0.85f, 0.85f, 1f) : C_TEXT_MUTED;
            // The close button cancels at once instead of waiting for the next call.
            if (GUI.Button(closeRect, "✕", _styleCancelBtn))
            {
                Event.current?.Use(); Cancel(); return;
            }
            GUI.color = Color.white;
        }

        // ---- SORT BAR ----
        private static void DrawSortBar(float x, float y, float w, Event e)
        {
            // The search button is a square SORT_BAR_H wide, shrinking to max(PAD, 18% of the
            // width) below 280 px, and the four sort buttons share the rest. For w = 480 that
            // gives a 34 px button, 440 px for sorting and four buttons of (440 - 12) / 4 = 107
            // px.
            float searchBtnW = SORT_BAR_H;
            float sortW = Mathf.Max(220f, w - searchBtnW - 6f);
            if (w < 280f) searchBtnW = Mathf.Max(PAD, w * 0.18f);
            sortW = w - searchBtnW - 6f;
            float searchX = x + sortW + 6f;
            DrawRoundedRectFast(new Rect(x - 4, y - 3, sortW + 8, 40), C_BG_SORTBAR, 12f);
            float btnGap = 4f; float btnW = (sortW - btnGap * 3f) / 4f;
            for (int i = 0; i < 4; i++)
            {
                var btnR = new Rect(x + i * (btnW + btnGap), y, btnW, SORT_BAR_H);
                bool active = _currentSort == _sortModes[i];
                bool hover = e != null && e.isMouse && btnR.Contains(e.mousePosition);
                Color fill = active ? C_SORTBTN_ACTIVE : (hover ? C_SORTBTN_HOVER : C_SORTBTN_IDLE);
                DrawRoundedRectFast(btnR, fill, RADIUS_BTN);
                // Only the active button shows an arrow for its direction.
                string label = active ? _sortLabels[i] + (_sortAscending ? " ▲" : " ▼") : _sortLabels[i];
                GUI.Label(btnR, label, active ? _styleSortBtnActive : _styleSortBtn);
                bool focused = (_gamepadFocusOnSort && _gamepadSortIndex == i) || hover;
                if (focused) DrawFocusFrame(new Rect(btnR.x, btnR.y, btnR.width, btnR.height));
                var menuIndex = i; PopupSortMode newMode = _sortModes[menuIndex];
                // Clicking the active mode flips its direction; another mode becomes active and
                // ascending. Either way the choice is saved and focus returns to the top row.
                Action applySort = () =>
                {
                    if (_currentSort == newMode) _sortAscending = !_sortAscending; else { _currentSort = newMode; _sortAscending = true; }
                    SavePopupSort(); InvalidateSortCache(); _gamepadFocusIndex = 0; EnsureGamepadFocusVisible();
                };
                // Acts on MouseDown and uses the event, so one click changes the sort only once.
                if (e != null && e.isMouse && e.type == EventType.MouseDown && e.button == 0 && btnR.Contains(e.mousePosition)) { applySort(); e.Use(); }
            }
            var searchBtnR = new Rect(searchX, y, searchBtnW, SORT_BAR_H);
            bool searchHover = e != null && e.isMouse && searchBtnR.Contains(e.mousePosition);
            Color searchFill = _searchVisible ? C_SORTBTN_ACTIVE : (searchHover ? C_SORTBTN_HOVER : new Color(0f, 0f, 0f, 0.25f));
            DrawRoundedRectFast(searchBtnR, searchFill, RADIUS_BTN);
            Color iconColor = _searchVisible ? C_TEXT : (searchHover ? C_TEXT : C_TEXT_MUTED);
            DrawSearchIcon(searchBtnR, iconColor);
            if (e != null && e.isMouse && e.type == EventType.MouseDown && e.button == 0 && searchBtnR.Contains(e.mousePosition))
            {
                // Opening search focuses it right away; closing it also clears the text and
                // rebuilds the full list.
                _searchVisible = !_searchVisible;
                if (_searchVisible) { _searchHasFocus = true; }
                else { _searchInput = ""; _searchFilter = ""; _searchHasFocus = false; InvalidateSortCache(); }
                e.Use();
            }
        }

        // ---- FILTER ROW ----
        private static void DrawFilterRow(float x, float y, float w, Event e)
        {
            // A hand-built text field made of labels and raw KeyDown events rather than
            // GUI.TextField. Clicking inside the bar focuses it and clicking elsewhere unfocuses
            // it.
            float filterRowW = w; float clearSize = 26f;
            var filterBarR = new Rect(x, y, filterRowW, clearSize);
            DrawRoundedRectFast(filterBarR, new Color(0f, 0f, 0f, 0.25f), RADIUS_BTN);
            if (e != null && e.type == EventType.MouseDown && e.button == 0 && filterBarR.Contains(e.mousePosition)) { _searchHasFocus = true; e.Use(); }
            else if (e != null && e.type == EventType.MouseDown && e.button == 0 && !filterBarR.Contains(e.mousePosition)) _searchHasFocus = false;
            if (_searchHasFocus) DrawFocusFrame(new Rect(filterBarR.x, filterBarR.y, filterBarR.width, filterBarR.height));
            // Clear button zone at the right end of the bar.
            float clearZoneW = clearSize;   // equal to row height for a clean square
            var clearR = new Rect(filterBarR.xMax - clearZoneW, filterBarR.y, clearZoneW, clearSize);
            // Manual keydown handling when focused
            if (_searchHasFocus && e != null && e.type == EventType.KeyDown)
            {
                // Backspace removes the last character and refilters at once.
                if (e.keyCode == KeyCode.Backspace && _searchInput.Length > 0)
                {
                    _searchInput = _searchInput.Substring(0, _searchInput.Length - 1); _searchFilter = _searchInput.ToLowerInvariant(); InvalidateSortCache();
                    e.Use();
                }
                else if (e.keyCode == KeyCode.Escape) { _searchHasFocus = false; e.Use(); }
                else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { _searchHasFocus = false; e.Use(); }
                else
                {
                    char c = e.character;
                    // Space fallback
                    if (c == '\0' && e.keyCode == KeyCode.Space) c = ' ';
                    if (c != '\0' && !char.IsControl(c))
                    {
                        float now = Time.realtimeSinceStartup;
                        // A character less than 50 ms after the previously accepted one is
                        // consumed but not added.
                        if (now - _lastSearchCharTime < 0.05f) { e.Use(); }
                        else
                        {
                            _lastSearchChar = c;
                            _lastSearchCharTime = now;
                            // Input is capped at 64 characters.
                            if (_searchInput.Length < 64) { _searchInput += c; _searchFilter = _searchInput.ToLowerInvariant(); InvalidateSortCache(); }
                            e.Use();
                        }
                    }
                }
            }
            // Text field zone ends before the clear button so the text
            // never sits in the clear-button hit area.
            var textR = new Rect(filterBarR.x + 8f, filterBarR.y, filterBarR.width - 16f - clearZoneW, clearSize);
            string displayText = _searchInput;
            // The caret shows while the whole number of half-seconds elapsed is even, so it is on
            // for 0.5 s and off for 0.5 s.
            if (_searchHasFocus && ((int)(Time.realtimeSinceStartup * 2f)) % 2 == 0) displayText += "|"; // quick cursor blink
            GUI.color = C_TEXT;
            GUI.Label(textR, displayText, _styleSearchField);
            GUI.color = Color.white;
            // The placeholder appears only when the field is empty and unfocused.
            if (string.IsNullOrEmpty(_searchInput) && !_searchHasFocus)
            {
                GUI.color = C_TEXT_MUTED; GUI.Label(textR, "Type to search...", _styleSearchHint); GUI.color = Color.white;
            }
            bool clearHover = e != null && e.isMouse && clearR.Contains(e.mousePosition);
            if (!string.IsNullOrEmpty(_searchInput))
            {
                if (clearHover) DrawRoundedRectFast(clearR, new Color(0.300f, 0.140f, 0.140f, 0.65f), RADIUS_BTN);
                GUI.color = clearHover ? C_RED : new Color(0.72f, 0.74f, 0.70f, 1f);
                // Widen the mouse hit zone: accept clicks 4px to the left of the visible button
                var clearHitR = new Rect(clearR.x - 4f, clearR.y, clearR.width + 4f, clearR.height);
                // Clears on MouseDown in a zone 4 px wider than the button, with GUI.Button as a
                // second path. Focus stays in the field so typing can continue.
                if (e != null && e.isMouse && clearHitR.Contains(e.mousePosition) && e.type == EventType.MouseDown && e.button == 0) { _searchInput = ""; _searchFilter = ""; _searchHasFocus = true; InvalidateSortCache(); e.Use(); }
                else if (GUI.Button(clearR, "✕", _styleSortBtn)) { _searchInput = ""; _searchFilter = ""; _searchHasFocus = true; InvalidateSortCache(); e?.Use(); }
                GUI.color = Color.white;
            }
        }

        // ---- LOCATION LIST ----
        private static void DrawLocationList(float x, float y, float w, float h, List<LocationRowData> sorted, Event e)
        {
            // A null list is drawn as empty, and the list is never shorter than one row.
            if (sorted == null) sorted = new List<LocationRowData>();
            if (h < ROW_H) h = ROW_H;
            float contentH = sorted.Count * ROW_H;
            float innerW = w - 10f;
            var screenListR = new Rect(x, y, innerW, h);
            _listScreenRect = screenListR;
            DrawRoundedRectFast(screenListR, new Color(0f, 0f, 0f, 0.12f), 12f);
            // The empty state names the active filter and offers a button to clear it; scrolling
            // resets because there is nothing to scroll.
            if (sorted.Count == 0)
            {
                string msg = string.IsNullOrEmpty(_searchFilter) ? "No locations available" : "No match for \"" + _searchFilter + "\"";
                GUI.Label(new Rect(screenListR.x, screenListR.y + h * 0.32f, screenListR.width, PAD), msg, _styleHint);
                if (!string.IsNullOrEmpty(_searchFilter))
                {
                    var clearR = new Rect(screenListR.x + (screenListR.width - 120f) * 0.5f, screenListR.y + h * 0.42f, 120f, FAV_BTN_W);
                    DrawRoundedRectFast(clearR, C_SORTBTN_IDLE, RADIUS_BTN);
                    if (GUI.Button(clearR, "Clear filter", _styleSortBtn)) { _searchInput = ""; _searchFilter = ""; _searchHasFocus = false; InvalidateSortCache(); Event.current?.Use(); }
                }
                _scrollPos = Vector2.zero; return;
            }

            // Re-clamped on every call, since the content may have shrunk after a rebuild.
            _scrollPos.y = Mathf.Clamp(_scrollPos.y, 0, Mathf.Max(0, contentH - h));

            if (e != null && e.type == EventType.ScrollWheel && screenListR.Contains(e.mousePosition))
            {
                // Each wheel unit scrolls PAD (20) px, so a delta of 3 scrolls 60 px.
                _scrollPos.y += e.delta.y * PAD; _scrollPos.y = Mathf.Clamp(_scrollPos.y, 0, Mathf.Max(0, contentH - h)); e.Use();
            }

            var viewRect = new Rect(0, 0, innerW - 4f, contentH);
            // Both scrollbar styles are none; DrawScrollIndicator draws a thin thumb instead.
            _scrollPos = GUI.BeginScrollView(screenListR, _scrollPos, viewRect, false, true, GUIStyle.none, GUIStyle.none);

            // Only rows in view plus one on each side are drawn. At scroll 200 with 352 px
            // visible, that is floor(4.17) - 1 = 3 through ceil(11.5) + 1 = 13.
            int firstIdx = Mathf.Max(0, Mathf.FloorToInt(_scrollPos.y / ROW_H) - 1);
            int lastIdx = Mathf.Min(sorted.Count - 1, Mathf.CeilToInt((_scrollPos.y + h) / ROW_H) + 1);
            for (int i = firstIdx; i <= lastIdx; i++)
            {
                var row = sorted[i];
                // Coordinates are local to the scroll view; the 2 px inset makes each row 44 px
                // tall with a 4 px gap.
                var rowR = new Rect(2f, i * ROW_H + 2f, innerW - 8f, ROW_H - 4f);
                DrawLocationRow(rowR, row, e);
            }

            GUI.EndScrollView();
            if (contentH > h) DrawScrollIndicator(new Rect(x, y, w, h), contentH, h);
        }

        // ---- DRAW ROW ----
        private static void DrawLocationRow(Rect r, LocationRowData row, Event e)
        {
            // Inside the scroll view the mouse position is local, so it can be tested against the
            // local row rect.
            bool hover = e != null && e.isMouse && r.Contains(e.mousePosition);
            bool isSel = row.Name == _selectedLocation;
            int rowIdx;
            if (!_cachedRowIndexByName.TryGetValue(row.Name, out rowIdx)) rowIdx = -1;
            // The focus highlight shows only when the last input was gamepad or keys, never after
            // a mouse click.
            bool isGpFocus = _lastInputWasGamepad && rowIdx == _gamepadFocusIndex && rowIdx >= 0;
            float favX = r.x + r.width - ROW_PAD_INNER - NUM_W - ROW_GAP - SLOTS_W - ROW_GAP - FAV_BTN_W;
            float favY = r.y + (r.height - FAV_BTN_W) * 0.5f;
            Rect favR = new Rect(favX, favY, FAV_BTN_W, FAV_BTN_W);
            bool favHover = e != null && e.isMouse && favR.Contains(e.mousePosition);
            // The star toggles the favourite for any row with room; adding a favourite also unbans
            // the location, and the lists are saved at once.
            if (!row.IsFull && e != null && e.type == EventType.MouseDown && e.button == 0 && favR.Contains(e.mousePosition))
            { if (row.IsFav) Main.FavoriteLocations.Remove(row.Name); else { Main.FavoriteLocations.Add(row.Name); Main.BannedLocations.Remove(row.Name); } Main.SaveListsToPrefs(); InvalidateSortCache(); e.Use(); }
            // The second click of a double-click skips the select branch and can confirm on the
            // next call, but only if that row is already selected and still has room.
            bool dbl = e != null && e.type == EventType.MouseDown && e.button == 0 && e.clickCount >= 2 && r.Contains(e.mousePosition) && !favR.Contains(e.mousePosition) && !row.IsFull;
            // A single click selects on MouseDown or MouseUp and moves the focus index to this
            // row. It returns before drawing, which only affects that mouse event.
            if (!row.IsFull && !dbl && e != null && (e.type == EventType.MouseDown || e.type == EventType.MouseUp) && e.button == 0 && r.Contains(e.mousePosition) && !favR.Contains(e.mousePosition))
            { _selectedLocation = row.Name; if (rowIdx >= 0) { _gamepadFocusIndex = rowIdx; _lastInputWasGamepad = false; EnsureGamepadFocusVisible(); } InvalidateSortCache(); if (e.type == EventType.MouseDown) e.Use(); return; }
            if (dbl && !string.IsNullOrEmpty(_selectedLocation) && _selectedLocation == row.Name && LocationManager.CanAddNPCToLocation(_selectedLocation)) { _confirmNextFrame = true; e.Use(); return; }
            // Highlight priority: gamepad focus first (selected, free or full), then selected with
            // or without hover, then full rows, then hover, and finally the alternating stripe.
            Color rowFill = (isSel && isGpFocus) ? C_ROW_SELECTED_HOVER : (isGpFocus && !isSel && !row.IsFull ? new Color(0.12f, 0.22f, 0.12f, 1f) : (isGpFocus && row.IsFull ? new Color(0.22f, 0.12f, 0.12f, 1f) : ((isSel && hover) ? C_ROW_SELECTED_HOVER : (isSel ? C_ROW_SELECTED : (row.IsFull ? C_ROW_FULL_BG : (hover ? new Color(0.12f, 0.22f, 0.12f, 1f) : (row.IsEvenIndex) ? C_ROW_BG : C_ROW_BG_ALT))))));
            bool showFocus = isGpFocus || (hover && !row.IsFull);
            DrawRoundedRectFast(r, rowFill, RADIUS_ROW);
            if (showFocus) DrawFocusFrame(new Rect(r.x, r.y, r.width, r.height), RADIUS_ROW);

            // Анатомия ряда (слева направо): status dot → distance number → "m" → name.
            float dotSize = 7f;
            float distX = r.x + ROW_PAD_INNER + dotSize + 6f;
            float distNumX = distX;
            float distUnitX = distX + DIST_NUM_W + 2f;
            // The name starts after the dot, a 6 px gap, the 60 px distance column and 10 px more;
            // its width is whatever remains after the right-hand columns.
            float nameX = r.x + ROW_PAD_INNER + dotSize + 6f + DIST_W + 10f;
            float nameW = r.width - (ROW_PAD_INNER + dotSize + 6f + DIST_W + 10f) - ROW_GAP - FAV_BTN_W - ROW_GAP - SLOTS_W - ROW_GAP - NUM_W - ROW_PAD_INNER;
            // 1) Dot
            Rect dotR = new Rect(r.x + ROW_PAD_INNER, r.y + (r.height - dotSize) * 0.5f, dotSize, dotSize);
            DrawStatusBadge(dotR, row);
            // 2) Distance number
            GUI.Label(new Rect(distNumX, r.y + (r.height - FAV_BTN_W) * 0.5f, DIST_NUM_W, FAV_BTN_W), row.DistanceStr, _styleDistBig);
            // 3) Unit "m"
            GUI.Label(new Rect(distUnitX, r.y + (r.height - 16f) * 0.5f + 4f, 16f, 16f), "m", _styleDistUnit);
            // 4) Location name
            GUIStyle nameStyle = row.IsFull ? _styleLocNameFull : (row.IsFav ? _styleLocNameFav : _styleLocName);
            GUI.Label(new Rect(nameX, r.y, nameW, r.height), row.DisplayName, nameStyle);
            // Star — proper colors + focus ring
            Color starCol = row.IsFull ? C_STAR_DISABLED : (row.IsFav ? (favHover ? C_STAR_FAV_HOVER : C_STAR_FAV) : (favHover ? C_TEXT : C_STAR_OFF));
            if (favHover && !row.IsFull) DrawRoundedRing(favR, C_FAV_RING_HOVER, 4f, 1f);
            string starStr = row.IsFav ? "★" : "☆";
            GUIStyle starStyle = row.IsFav ? _styleStarOn : _styleStarOff;
            GUI.color = starCol; GUI.Label(favR, starStr, starStyle); GUI.color = Color.white;
            // Slots pill — pill background (tinted) + цветной текст.
            float slotsW = 62f; float slotsH = 22f;
            // The pill's right edge sits one gap left of the index column.
            float slotsX = r.x + r.width - ROW_PAD_INNER - NUM_W - ROW_GAP - slotsW;
            float slotsY = r.y + (r.height - slotsH) * 0.5f;
            Rect slotsR = new Rect(slotsX, slotsY, slotsW, slotsH);
            Color pillFill; GUIStyle slotsStyle;
            // Pill colour follows free slots: 0 red, 1 orange, 2-3 yellow, 4 or more green.
            if (row.Free == 0) { pillFill = C_PILL_RED; slotsStyle = _styleSlotsFull; }
            else if (row.Free == 1) { pillFill = C_PILL_ORANGE; slotsStyle = _styleSlotsWarn; }
            else if (row.Free <= 3) { pillFill = C_PILL_YELLOW; slotsStyle = _styleSlotsMid; }
            else { pillFill = C_PILL_GREEN; slotsStyle = _styleSlots; }
            DrawRoundedRectFast(slotsR, pillFill, RADIUS_PILL);
            GUI.Label(slotsR, row.SlotsStr, slotsStyle);
            // # index
            float numX = r.x + r.width - ROW_PAD_INNER - NUM_W;
            GUI.Label(new Rect(numX, r.y, NUM_W, r.height), row.IndexStr, _styleNum);
        }

        // ---- SCROLL IND ----
        private static void DrawScrollIndicator(Rect area, float contentH, float viewH)
        {
            // The thumb's height is proportional to the visible fraction, with a 28 px minimum,
            // and it moves in proportion to the scroll. For 960 px of content in a 352 px view the
            // track is 336 px and the thumb 123 px; at scroll 200 it sits (200/608) * 213, about
            // 70 px, down the track.
            float indX = area.x + area.width - 6f; float indH = viewH - 16f;
            Rect trackR = new Rect(indX, area.y + 8f, 2f, indH);
            float thumbH = Mathf.Max(28f, indH * (viewH / contentH));
            // The floor of 1 keeps the division defined even when content barely exceeds the view.
            float maxScroll = Mathf.Max(1f, contentH - viewH);
            float thumbY = trackR.y + (_scrollPos.y / maxScroll) * (indH - thumbH);
            DrawRoundedRectFast(new Rect(trackR.x, thumbY, 2f, thumbH), new Color(1, 1, 1, 0.18f), 1f);
        }

        // ---- FOOTER ----
        private static void DrawFooter(float x, float y, float w)
        {
            // Checked against live capacity every call, so the button disables as soon as the
            // selected location fills.
            bool canConfirm = !string.IsNullOrEmpty(_selectedLocation) && LocationManager.CanAddNPCToLocation(_selectedLocation);
            GUI.color = C_BORDER; GUI.Box(new Rect(x, y, w, 1f), GUIContent.none, _styleFlatBg); GUI.color = Color.white;
            y += ROW_PAD_INNER;
            float btnH = 40f;
            var btnR = new Rect(x, y, w, btnH);
            Color accColor = canConfirm ? C_SORTBTN_ACTIVE : new Color(0.08f, 0.08f, 0.07f, 1f);
            DrawRoundedRectFast(btnR, accColor, RADIUS_BTN);
            float btnPad = RADIUS_WINDOW;
            float maxTw = w - btnPad * 2f;
            if (canConfirm)
            {
                _sbHint.Length = 0; _sbHint.Append("CONFIRM: ").Append(_selectedLocation);
                // The truncated button text is recomputed only when the selected name changes.
                if (_lastHintText != _sbHint.ToString()) { _lastHintText = _sbHint.ToString(); _lastHintTruncated = TruncateWithEllipsis(_lastHintText, _styleAcceptBtn, maxTw); }
            }
            else
            {
                if (_lastHintText != "SELECT A LOCATION FROM THE LIST") { _lastHintText = "SELECT A LOCATION FROM THE LIST"; _lastHintTruncated = TruncateWithEllipsis("SELECT A LOCATION FROM THE LIST", _styleAcceptBtnDisabled, maxTw); }
            }
            string btnDisplay = _lastHintTruncated;
            GUIStyle btnStyle = canConfirm ? _styleAcceptBtn : _styleAcceptBtnDisabled;
            // An early return after a press only happens when canConfirm is true, so GUI.enabled
            // is already true on that path.
            GUI.enabled = canConfirm;
            if (GUI.Button(btnR, btnDisplay, btnStyle)) { if (canConfirm) { Event.current?.Use(); ConfirmSelected(); } return; }
            GUI.enabled = true;
            GUI.Label(new Rect(x, y + btnH + 6f, w, 14f), "Choose a delivery location for this deal", _styleHeaderHint);
            bool gpConnected = false; try { gpConnected = Main.EnableGamepad && GamepadHelper.IsAnyGamepadConnected(); } catch { }
            _sbHint.Length = 0;
            // The hint lists gamepad buttons only when gamepad support is on and a pad is
            // connected.
            if (gpConnected) { if (canConfirm) _sbHint.Append("Selected: ").Append(_selectedLocation).Append("  ·  A / Enter · B / Esc  ·  Dpad/Stick · LB/RB sort"); else _sbHint.Append("Dpad/Stick · A select · B cancel  ·  LB/RB sort"); }
            else { if (canConfirm) _sbHint.Append("Selected: ").Append(_selectedLocation).Append("  ·  Enter to confirm · Esc to cancel"); else _sbHint.Append("Click a location to select · Enter to confirm · Esc to cancel"); }
            string hintText = TruncateWithEllipsis(_sbHint.ToString(), _styleHint, w);
            GUI.Label(new Rect(x, y + btnH + 22f, w, 16f), hintText, _styleHint);
        }

        // ---- GUISTYLE CACHE RESET ----
        // Drops all cached styles and textures; they are rebuilt on next draw.
        public static void ResetStyles()
        {
            // Besides the caches, this clears the search and one-shot flags. It does not close the
            // popup or touch the pending contract. The next OnGUI call recreates everything
            // through InitTextures, CreateGUIStyles and prewarming.
            _guiStylesCreated = false; _texturesInitialized = false;
            _prewarmed = false; _forceRebuild = true;
            _styleFlatBg = null;
            _cachedSortedList.Clear();
            _cachedRowIndexByName.Clear(); _cachedRowIndexVersion++;
            _cachedNpcName = null; _cachedProductInfo = null;
            _cachedProductColor = new Color(0.2f, 1f, 0.4f); _hasProductColor = false;
            _closeNextFrame = false; _confirmNextFrame = false; _isConfirming = false;
            _searchInput = ""; _searchFilter = ""; _searchVisible = false; _searchHasFocus = false;
            foreach (var t in _texCache.Values) if (t != null) UnityEngine.Object.Destroy(t);
            foreach (var t in _ringTexCache.Values) if (t != null) UnityEngine.Object.Destroy(t);
            // The style caches are cleared together with the textures, since their styles point at
            // the textures destroyed above.
            _texCache.Clear(); _styleCache.Clear(); _ringTexCache.Clear(); _ringStyleCache.Clear();
            if (_texWhite1x1 != null) { UnityEngine.Object.Destroy(_texWhite1x1); _texWhite1x1 = null; }
        }

        // ---- GUI STYLES ----
        private static void CreateGUIStyles()
        {
            // GUI.skin is only usable inside OnGUI, which is why this runs lazily from there.
            // _styleFlatBg needs the white texture, so InitTextures must run first.
            if (_guiStylesCreated) return;
            _styleFlatBg = new GUIStyle { normal = { background = _texWhite1x1 } };
            _styleTitle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = C_GREEN } };
            _styleSub = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleLeft, normal = { textColor = C_TEXT_MUTED } };
            // All backgrounds are removed so only the rounded bar drawn by DrawFilterRow shows
            // behind the text.
            _styleSearchField = new GUIStyle(GUI.skin.textField) { fontSize = 12, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(8, 8, 4, 4), normal = { textColor = C_TEXT, background = null }, hover = { background = null }, active = { background = null }, focused = { background = null } };
            _styleSearchHint = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Italic, normal = { textColor = C_TEXT_FAINT } };
            _styleSortBtn = new GUIStyle(GUI.skin.button) { fontSize = 11, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, normal = { textColor = C_TEXT_MUTED, background = null }, hover = { textColor = C_TEXT, background = null }, active = { textColor = C_TEXT, background = null } };
            _styleSortBtnActive = new GUIStyle(_styleSortBtn) { fontStyle = FontStyle.Bold, normal = { textColor = C_GREEN, background = null }, hover = { textColor = C_GREEN, background = null } };
            _styleDistBig = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight, normal = { textColor = C_BLUE } };
            _styleDistUnit = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleLeft, normal = { textColor = C_TEXT_MUTED } };
            _styleLocName = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, wordWrap = false, normal = { textColor = C_TEXT } };
            _styleLocNameFav = new GUIStyle(_styleLocName) { fontStyle = FontStyle.Bold, normal = { textColor = C_GREEN } };
            _styleLocNameFull = new GUIStyle(_styleLocName) { normal = { textColor = C_TEXT_FAINT } };
            _styleSlots = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = C_GREEN } };
            _styleSlotsWarn = new GUIStyle(_styleSlots) { normal = { textColor = C_ORANGE } };
            _styleSlotsMid = new GUIStyle(_styleSlots) { normal = { textColor = C_YELLOW } };
            _styleSlotsFull = new GUIStyle(_styleSlots) { normal = { textColor = C_RED } };
            _styleNum = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleRight, normal = { textColor = C_TEXT_FAINT } };
            _styleStarOn = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = C_GREEN } };
            _styleStarOff = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter, normal = { textColor = C_TEXT_MUTED } };
            _styleAcceptBtn = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = C_GREEN } };
            _styleAcceptBtnDisabled = new GUIStyle(_styleAcceptBtn) { normal = { textColor = C_TEXT_FAINT } };
            _styleCancelBtn = new GUIStyle(GUI.skin.button) { fontSize = 13, alignment = TextAnchor.MiddleCenter, normal = { textColor = C_TEXT_MUTED } };
            _styleHint = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleCenter, normal = { textColor = C_TEXT_MUTED } };
            _styleHeaderNpcName = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip, wordWrap = false, normal = { textColor = C_GREEN } };
            _styleHeaderProduct = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip, wordWrap = false, normal = { textColor = C_BLUE } };
            _styleHeaderHint = new GUIStyle(GUI.skin.label) { fontSize = 10, alignment = TextAnchor.MiddleCenter, normal = { textColor = C_TEXT_FAINT } };
            _guiStylesCreated = true;
        }

        /// <summary>
        /// One precomputed list row; the strings are formatted during the rebuild so drawing does
        /// no formatting. As a struct it is copied out of the list, so edits must be stored back.
        /// </summary>
        private struct LocationRowData
        {
            /// <summary>
            /// Key into LocationManager's maps and the value stored in _selectedLocation, as
            /// opposed to the truncated DisplayName.
            /// </summary>
            public string Name;
            public string DisplayName;
            /// <summary>
            /// Straight-line distance from the player at the last rebuild.
            /// </summary>
            public float Distance;
            public string DistanceStr;
            public int NPCs;
            /// <summary>
            /// Never negative; zero means IsFull.
            /// </summary>
            public int Free;
            public string SlotsStr;
            public bool IsFull;
            public bool IsFav;
            public bool IsSelected;
            /// <summary>
            /// 1-based position in the current sort order.
            /// </summary>
            public string IndexStr;
            public bool IsEvenIndex;
        }
    }
}
