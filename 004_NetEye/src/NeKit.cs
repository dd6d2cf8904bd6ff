/*
 * Builds the mod's user interface from GameObjects created at runtime: theme colours and contrast
 * helpers, TextMeshPro font discovery with a legacy Text fallback, generated textures and vector
 * icons, and factory methods for buttons, chips, rows and scrolling columns. Most factories place
 * their object either by anchor fractions (MakeChild) or by a top-left pixel rect (Px/Place), then
 * add images and text through Img and FillText, so every control reads the shared theme T and the
 * lazily cached fonts and sprites. The caches live in static fields for the whole session, and
 * generated textures are kept alive across scene loads. Each Column registers a ScrollHint in a
 * shared list that UpdateScrollHints refreshes and prunes, and each Column call also resets RowW
 * for the rows built after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NetEye
{
    // Reusable UI primitives built from anchored RectTransforms and Unity UI / TextMeshPro components.
    // Visual language: near-black navy surfaces with rounded corners, vivid red accent, a calm
    // two-level surface scale, and accent + green status colours. Shared by every view
    // (list/toggle/stepper/input/segmented/section rows, scrolling columns, vector icons).
    internal static class NeKit
    {
        /// <summary>
        /// Layout sizes in canvas units. ScreenX + ScreenW + ScreenX = 12 + 1177 + 12 = 1201, which
        /// equals PanelW, so the screen area is inset by ScreenX on each side of the panel.
        /// </summary>
        internal const float PanelW = 1201f, PanelH = 655f, HeaderH = 78f, FootH = 28f;
        internal const float ScreenX = 12f, ScreenW = 1177f, ScreenH = 539f;
        /// <summary>
        /// LegacySS is the factor Supersample uses for legacy Text. Xua is appended to the name of
        /// every text object this class creates: Txt, TxtPx, the measuring object in TextWidth, and
        /// the input field's text and placeholder.
        /// </summary>
        internal const int LegacySS = 3;
        internal const string Xua = "_XUAIGNORE";

        internal static Color Hex(string h)
        {
            // Accepts the hex string with or without a leading '#'. The success flag from
            // TryParseHtmlString is not checked, so callers must pass a parsable value.
            Color c; ColorUtility.TryParseHtmlString("#" + h.TrimStart('#'), out c); return c;
        }
        internal static Color Mix(Color a, Color b, float t)
        {
            // Linear blend per channel with t in 0..1, and alpha is always forced to 1. For
            // example, Mix(black, white, 0.25f) gives (0.25, 0.25, 0.25, 1). Translucent inputs
            // therefore lose their alpha; apply A afterwards when transparency is needed.
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, 1f);
        }
        /// <summary>
        /// Copies RGB and replaces only the alpha. The scrollbar track uses it as
        /// A(T.SurfaceRaised, 0.55f).
        /// </summary>
        internal static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        /// <summary>
        /// Parsed from the same hex string as T.Accent. BuildLogo uses it for the disc gradient and
        /// the tile's rim ring.
        /// </summary>
        internal static readonly Color BrandColor = Hex("FF4D5E");
        /// <summary>
        /// One shared theme, built once by the static initialiser. Factories copy colours from it
        /// when they build a control, and Color is a struct, so changing a field of T later affects
        /// only controls built afterwards.
        /// </summary>
        internal static readonly Theme T = BuildTheme();

        // ----- theme scheme: a flat, hue-tinted dark scheme -----
        static Theme BuildTheme()
        {
            // Base colours are assigned first because the derived entries below are computed from
            // them with Mix. A derived line moved above its base would mix with an unset field.
            Theme t = new Theme();
            t.Bg             = Hex("0E1020");
            t.Header         = Hex("1A1D3A");
            t.Surface        = Hex("1A1D35");                 // card
            t.SurfaceAlt     = Hex("14172B");                 // inset field
            t.SurfaceRaised  = Hex("262B50");                 // raised list row
            t.Accent         = Hex("FF4D5E");
            t.Success        = Hex("3DD68C");
            t.Warning        = Hex("FFB547");
            t.Danger         = Hex("FF5C70");
            t.Text           = Hex("EEF0FF");
            t.TextDim        = Hex("BEC2E2");                 // >= 4.5:1 on t.SurfaceAlt, readable
            t.TextFaint      = Hex("AAB0D6");                 // >= 4.5:1 on t.SurfaceAlt
            t.PillOff        = Hex("2A2D48");
            t.Line           = Hex("22264A");
            t.FeedBg         = Hex("05060C");
            // Soft variants start from the card Surface and add a small share of the hue. Fill
            // variants start from the hue and pull it toward Bg. For example, AccentSoft is 22 %
            // accent over Surface, while AccentFill keeps 55 % accent and 45 % Bg.
            t.AccentSoft     = Mix(t.Surface, t.Accent, 0.22f);
            t.AccentText     = Mix(t.Accent, Color.white, 0.38f);   // >= 4.5:1 on t.Surface
            t.AccentFill     = Mix(t.Accent, t.Bg, 0.45f);          // tinted fill for white fg
            t.SuccessSoft    = Mix(t.Surface, t.Success, 0.18f);
            t.SuccessFill    = Mix(t.Success, t.Bg, 0.64f);
            t.WarningSoft    = Mix(t.Surface, t.Warning, 0.20f);
            t.WarningFill    = Mix(t.Warning, t.Bg, 0.66f);
            t.DangerSoft     = Mix(t.Surface, t.Danger, 0.20f);
            t.DangerFill     = Mix(t.Danger, t.Bg, 0.52f);
            t.DangerText     = Mix(t.Danger, Color.white, 0.25f);
            t.Disabled       = Hex("1E2138");                 // flat neutral, no red tint
            t.DisabledText   = Hex("737AA3");                 // >= 3:1 on t.Disabled (readable)
            // Built from raw channel values rather than Hex, with full alpha.
            t.NightTint      = new Color(0.55f, 1f, 0.62f, 1f); // green image wash
            return t;
        }

        // colour scheme shared by every view
        internal sealed class Theme
        {
            /// <summary>
            /// Public mutable fields, filled only by BuildTheme. Each status hue has a base colour,
            /// a Soft tint over Surface and a Fill that carries white foreground text; Accent and
            /// Danger also have a lightened Text variant.
            /// </summary>
            public Color Bg, Header, Surface, SurfaceAlt, SurfaceRaised;
            public Color Accent, AccentSoft, AccentText, AccentFill;
            public Color Success, SuccessSoft, SuccessFill;
            public Color Warning, WarningSoft, WarningFill;
            public Color Danger, DangerSoft, DangerFill, DangerText;
            public Color Text, TextDim, TextFaint;
            public Color Disabled, DisabledText, PillOff, Line, FeedBg;
            public Color NightTint;
        }

        // readable-contrast helper - hard guarantee that a colour isn't muddy/faint on its surface
        static float Lin(float c) { return c <= 0.03928f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f); }
        /// <summary>
        /// Relative luminance per the sRGB definition. Lin undoes the transfer curve for each
        /// channel (linear below 0.03928, power 2.4 above), and the channels are weighted 0.2126 /
        /// 0.7152 / 0.0722. Alpha is ignored. White gives 1 and black gives 0.
        /// </summary>
        internal static float Luminance(Color c) { return 0.2126f * Lin(c.r) + 0.7152f * Lin(c.g) + 0.0722f * Lin(c.b); }
        internal static float Contrast(Color a, Color b)
        {
            // The ratio is (lighter + 0.05) / (darker + 0.05), so argument order does not matter.
            // It ranges from 1 for equal luminance to 21 for white on black (1.05 / 0.05).
            float la = Luminance(a), lb = Luminance(b);
            return (System.Math.Max(la, lb) + 0.05f) / (System.Math.Min(la, lb) + 0.05f);
        }
        // pass fg if it reads on bg; otherwise fade it toward white (or near-black) to the first step
        // that reaches the contrast ratio, so text controls contrast rather than just colour.
        internal static Color Readable(Color fg, Color bg, float minRatio = 4.5f)
        {
            bg.a = 1f;
            // A colour that already meets minRatio is returned unchanged, so readable colours are
            // never altered.
            if (Contrast(fg, bg) >= minRatio) return fg;
            // Dark backgrounds (luminance under 0.18) push the text toward white; lighter ones
            // push it toward the theme's Bg.
            Color toward = Luminance(bg) < 0.18f ? Color.white : T.Bg;
            // Tries 10 %, 20 % … 100 % of the way toward the target and returns the first mix that
            // passes. At i = 10 the mix equals the target itself, so the final return is reached
            // only when even the pure target misses the ratio.
            for (int i = 1; i <= 10; i++)
            {
                Color m = Mix(fg, toward, i * 0.1f);
                if (Contrast(m, bg) >= minRatio) return m;
            }
            return toward;
        }

        // ----- invariant-culture formatting (a comma-decimal locale must never show "1,5" in an ID or coordinate) -----
        internal static string Inv(int v) { return v.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator in every locale: F1(3f) is
        /// "3.0" and F2(0.5f) is "0.50".
        /// </summary>
        internal static string F1(float v) { return v.ToString("0.0", CultureInfo.InvariantCulture); }
        internal static string F2(float v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }

        // ----- type scale: every label reads as a clear step up from ~13px list metadata -----
        internal static int Fs(int size) { return System.Math.Max(14, size); }
        /// <summary>
        /// Fs raises every requested size to at least 14, so Fs(13) = 14. MinFs is the auto-size
        /// floor: 75 % of the size, rounded, never below 12. For 21 that is 15.75, which rounds to
        /// 16. For 14 it is 10.5, which rounds to even (10) and is then lifted to 12.
        /// </summary>
        internal static int MinFs(int fs) { return System.Math.Max(12, (int)System.Math.Round(fs * 0.75f)); }
        internal const float ScrollBarW = 12f;   // reserved at the list's right edge for the scrollbar
        internal const float PadTop = 4f, PadBottom = 8f;   // column top/bottom inset: rows never touch the panel edge

        /// <summary>
        /// Renders legacy Text at LegacySS times the requested size, then scales the object down by
        /// the same factor. The on-screen size stays the same, but glyphs rasterise at a higher
        /// resolution.
        /// </summary>
        internal static void Supersample(Text txt, int size)
        {
            // If any RectTransform access throws, the catch falls back to the plain font size, so
            // the text still shows, unscaled.
            try
            {
                // Example with size 14: fontSize becomes 42 and localScale becomes 1/3.
                txt.fontSize = size * LegacySS;
                RectTransform rt = txt.rectTransform;
                // The rect is tripled about its centre in both anchor space and offset space. A
                // point-anchored Px rect has zero anchor extent, so its anchors stay put and only
                // its offsets grow. A full-stretch rect with anchors 0..1 (centre 0.5, half 0.5)
                // becomes -1..2.
                Vector2 mn = rt.anchorMin, mx = rt.anchorMax, omn = rt.offsetMin, omx = rt.offsetMax;
                Vector2 caMin = (mn + mx) * 0.5f, caHalf = (mx - mn) * 0.5f;
                Vector2 cOff = (omn + omx) * 0.5f, cHalf = (omx - omn) * 0.5f;
                // A centre pivot makes the 1/3 scale shrink the enlarged rect back onto the
                // original area rather than toward a corner.
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchorMin = caMin - caHalf * LegacySS; rt.anchorMax = caMin + caHalf * LegacySS;
                rt.offsetMin = cOff - cHalf * LegacySS; rt.offsetMax = cOff + cHalf * LegacySS;
                rt.localScale = Vector3.one / LegacySS;
            }
            catch { txt.fontSize = size; }
        }

        // ---------------------------------------------------------------- base primitives
        internal static GameObject MakeChild(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax)
        {
            // Zero offsets make the child cover exactly the given anchor fractions of its parent.
            // SetParent with worldPositionStays false keeps the local values instead of preserving
            // world placement.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            return go;
        }

        // absolute positioning inside a container rooted at the panel content/footer (top-left pivot)
        internal static GameObject Px(Transform parent, string name, float x, float y, float w, float h)
        {
            // Same construction as MakeChild, but sized by Place instead of by anchors.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Place(go.AddComponent<RectTransform>(), x, y, w, h);
            return go;
        }
        internal static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            // Example Place(rt, 10, 20, 100, 30): anchor and pivot sit at the parent's top-left,
            // anchoredPosition becomes (10, -20) and the size becomes 100 × 30. Callers pass y
            // growing downward, and the rect does not stretch with the parent.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        // stretch to parent minus insets (l/r/t/b measured inward)
        internal static GameObject Inset(Transform parent, string name, float l, float t, float r, float b)
        {
            // Insets are measured inward: offsetMin is (l, b) and offsetMax is (-r, -t). Inset(p,
            // "x", 10, 5, 10, 5) fills the parent minus 10 px left and right and 5 px top and
            // bottom.
            GameObject go = MakeChild(parent, name, Vector2.zero, Vector2.one);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.offsetMin = new Vector2(l, b); rt.offsetMax = new Vector2(-r, -t);
            return go;
        }

        internal static Image Img(GameObject go, Color c, bool rounded = true, bool raycast = false)
        {
            // Rounded images use the shared sliced sprite, whose 12 px borders keep the corner
            // radius constant at any size. Raycast defaults to false, so decorative images never
            // swallow clicks.
            Image img = go.AddComponent<Image>();
            img.color = c;
            if (rounded) { img.sprite = GetRoundedSprite(); img.type = Image.Type.Sliced; }
            img.raycastTarget = raycast;
            return img;
        }

        // turn keyboard/controller navigation OFF on every control we own
        internal static void NoKeyboardNav(Selectable s)
        {
            // navigation is a struct, so it is copied, edited and assigned back. Any exception is
            // ignored and leaves the default navigation.
            try { Navigation nav = s.navigation; nav.mode = Navigation.Mode.None; s.navigation = nav; } catch { }
        }

        internal static Button Click(GameObject go, Action onClick, string logName)
        {
            // A fully transparent Image is added when none exists, so the button has a raycast
            // target and a graphic to tint.
            Image img = go.GetComponent<Image>();
            if (img == null) { img = go.AddComponent<Image>(); img.color = new Color(0, 0, 0, 0); }
            img.raycastTarget = true;
            Button btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            NoKeyboardNav(btn);
            // ColorBlock is also a struct and must be assigned back. The tints multiply the target
            // graphic's colour: pressed dims it to 82 %, while selected and disabled are white and
            // leave the fill unchanged.
            ColorBlock cb = btn.colors;
            cb.highlightedColor = new Color(1.1f, 1.1f, 1.1f, 1f);
            cb.pressedColor = new Color(0.82f, 0.82f, 0.82f, 1f);
            cb.selectedColor = Color.white; cb.disabledColor = Color.white;
            btn.colors = cb;
            // Exceptions from the handler are caught here, so a failing click never escapes the
            // listener. They are logged, with logName identifying the control, only when
            // NetEyeMod.S_Dbg is set.
            btn.onClick.AddListener((UnityAction)new Action(() =>
            {
                try { onClick(); }
                catch (Exception ex) { if (NetEyeMod.S_Dbg) MelonLogger.Warning("[NetEye] UI click " + logName + ": " + ex.Message); }
            }));
            return btn;
        }

        // ---------------------------------------------------------------- fonts
        static Font _gameFont;
        /// <summary>
        /// Cached after the first success. A null result is not cached, so the next call searches
        /// again.
        /// </summary>
        internal static Font GetFont()
        {
            if (_gameFont != null) return _gameFont;
            try
            {
                // Exact face names are tried before broader family-name matches. Both passes keep
                // the first hit in the order FindObjectsOfTypeAll returns the loaded fonts.
                Il2CppArrayBase<Font> fonts = Resources.FindObjectsOfTypeAll<Font>();
                foreach (Font f in fonts)
                    if (f != null && (f.name == "OpenSans-Regular" || f.name == "OpenSans-SemiBold" ||
                                      f.name == "OpenSans-Medium" || f.name == "OpenSans-Bold")) { _gameFont = f; return f; }
                foreach (Font f in fonts)
                    if (f != null && (f.name.Contains("Liberation") || f.name.Contains("Inter") || f.name.Contains("Roboto"))) { _gameFont = f; return f; }
            }
            catch { }
            // The built-in fonts are the last resort: LegacyRuntime.ttf, then Arial.ttf only if
            // the first left the field null. Each attempt is wrapped so that a failure falls
            // through.
            try { _gameFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
            if (_gameFont == null)
            {
                try { _gameFont = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { }
            }
            return _gameFont;
        }

        /// <summary>
        /// The chosen regular and bold TMP faces. _boldIsReal records whether a dedicated bold face
        /// was found, which StyleFor uses to decide on synthetic bold.
        /// </summary>
        static TMP_FontAsset _tmpFont, _tmpBold;
        static bool _boldIsReal;
        /// <summary>
        /// Time of the last search that found nothing. Starting at -99 guarantees that the first
        /// call searches.
        /// </summary>
        static float _tmpFontMissAt = -99f;
        static readonly string[] RegularFontNames = new string[]
            { "OpenSans-SemiBold SDF", "OpenSans-Medium SDF", "OpenSans-Regular SDF" };
        static readonly string[] BoldFontNames = new string[] { "OpenSans-Bold SDF" };

        internal static TMP_FontAsset GetTMPFont(bool bold = false)
        {
            // Once a face is found, bold requests get _tmpBold, or the regular face if _tmpBold is
            // null.
            if (_tmpFont != null) return bold ? (_tmpBold ?? _tmpFont) : _tmpFont;
            // After a failed search, calls within 5 s of real time return null without scanning.
            // During that time FillText and TextWidth use their fallbacks instead of calling
            // FindObjectsOfTypeAll again.
            if (Time.realtimeSinceStartup - _tmpFontMissAt < 5f) return null;
            // The timestamp is written before the search, so an exception inside the try also
            // starts the 5 s back-off. A success resets it further down.
            _tmpFontMissAt = Time.realtimeSinceStartup;
            try
            {
                List<TMP_FontAsset> all = new List<TMP_FontAsset>();
                foreach (TMP_FontAsset fa in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    if (fa != null) all.Add(fa);
                // Selection order: exact regular names in array order, then a non-italic face
                // whose name contains one of three family names, then any non-italic face, then
                // any face at all.
                TMP_FontAsset pick = PickFont(all, RegularFontNames);
                if (pick == null)
                {
                    foreach (TMP_FontAsset fa in all)
                        if (fa != null && (fa.name.Contains("OpenSans") || fa.name.Contains("Inter") || fa.name.Contains("Roboto"))
                            && !fa.name.Contains("Italic")) { pick = fa; break; }
                    if (pick == null)
                        foreach (TMP_FontAsset fa in all)
                            if (fa != null && !fa.name.Contains("Italic")) { pick = fa; break; }
                    if (pick == null)
                        foreach (TMP_FontAsset fa in all)
                            if (fa != null) { pick = fa; break; }
                }
                if (pick == null) return null;
                // When no exact bold face exists, the regular face doubles as bold and _boldIsReal
                // stays false.
                TMP_FontAsset boldPick = PickFont(all, BoldFontNames);
                _tmpFont = pick;
                _tmpBold = boldPick ?? pick;
                _boldIsReal = boldPick != null;
                _tmpFontMissAt = -99f;
                TMP_FontAsset[] faces = new TMP_FontAsset[] { _tmpFont, _tmpBold };
                // Pre-adds printable ASCII (space through '~') to both faces. HasCharacter with
                // tryAddCharacter set asks the font asset to add any missing glyph. When the bold
                // and regular faces are the same asset, this simply runs twice.
                foreach (TMP_FontAsset face in faces)
                    for (char c = ' '; c < 127; c++) { try { face.HasCharacter(c, false, true); } catch { } }
                if (NetEyeMod.S_Dbg)
                    MelonLogger.Msg("[NetEye] TMP font: " + pick.name + ", bold: " +
                        (boldPick != null ? boldPick.name : pick.name + " + faux bold"));
                return bold ? _tmpBold : _tmpFont;
            }
            catch (Exception ex) { if (NetEyeMod.S_Dbg) MelonLogger.Warning("[NetEye] GetTMPFont: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Names are checked in array order, so an earlier name wins even if a later name comes
        /// first in the asset list.
        /// </summary>
        static TMP_FontAsset PickFont(List<TMP_FontAsset> all, string[] names)
        {
            foreach (string n in names)
                foreach (TMP_FontAsset fa in all)
                    if (fa != null && fa.name == n) return fa;
            return null;
        }

        static FontStyles StyleFor(bool bold, bool upper)
        {
            // The Bold flag is set only when no real bold face was loaded; otherwise bold text
            // relies on _tmpBold alone. UpperCase makes TMP draw the string in capitals without
            // changing the stored text.
            FontStyles s = 0;
            if (bold && !_boldIsReal) s |= FontStyles.Bold;
            if (upper) s |= FontStyles.UpperCase;
            return s;
        }

        static readonly HashSet<char> _glyphsSeen = new HashSet<char>();
        /// <summary>
        /// Adds non-ASCII characters to both TMP faces before text containing them is shown. Each
        /// character is recorded in _glyphsSeen before the attempt, so it gets exactly one attempt
        /// per session whatever the outcome.
        /// </summary>
        internal static void EnsureGlyphs(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Codes up to 127 are skipped; printable ASCII was already added when the font was
                // picked.
                if (c <= 127 || _glyphsSeen.Contains(c)) continue;
                _glyphsSeen.Add(c);
                foreach (TMP_FontAsset fa in new TMP_FontAsset[] { GetTMPFont(false), GetTMPFont(true) })
                {
                    if (fa == null) continue;
                    try
                    {
                        // Dynamic assets get multi-atlas textures enabled, which lets the asset
                        // open another atlas texture instead of running out of room. HasCharacter
                        // then searches fallbacks and is allowed to add the glyph.
                        if (fa.atlasPopulationMode == AtlasPopulationMode.Dynamic && !fa.isMultiAtlasTexturesEnabled)
                            fa.isMultiAtlasTexturesEnabled = true;
                        fa.HasCharacter(c, true, true);
                    }
                    catch { }
                }
            }
        }

        // ---------------------------------------------------------------- textures / sprites
        // generated once: 64px, radius 12px, white rounded-rect alpha mask
        static Sprite _roundedSprite;
        /// <summary>
        /// Generates, once, a 64 × 64 white texture whose alpha is a rounded rectangle with 12 px
        /// corners. It is wrapped as a sprite with 12 px borders so Img can slice it to any rect.
        /// </summary>
        internal static Sprite GetRoundedSprite()
        {
            if (_roundedSprite != null) return _roundedSprite;
            int size = 64, r = 12;
            Texture2D tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int dx = 0, dy = 0;
                    // dx and dy are the distances into a corner zone; both are zero outside the
                    // corners. The corner-circle centres lie at 12 and 51 on each axis. Example:
                    // pixel (4, 4) has dx = dy = 8 and d ≈ 11.31, giving alpha 255 × (12 − 11.31)
                    // ≈ 174. Pixel (3, 3) has d ≈ 12.73 and is fully transparent.
                    if (x < r) dx = r - x; else if (x >= size - r) dx = x - (size - r - 1);
                    if (y < r) dy = r - y; else if (y >= size - r) dy = y - (size - r - 1);
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    byte a;
                    // Pixels on a straight edge or in the middle are opaque, and pixels within r −
                    // 1 of a corner centre are opaque. The last pixel of radius fades for
                    // antialiasing, and anything beyond it is cut.
                    if (dx == 0 || dy == 0) a = 255;
                    else if (d <= r - 1f) a = 255;
                    else if (d <= r) a = (byte)(255f * (r - d));
                    else a = 0;
                    // pure white with alpha as the mask color - rect base color tints the shape
                    px[y * size + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // DontUnloadUnusedAsset keeps an unused-asset sweep from freeing the texture, and
            // DontDestroyOnLoad keeps it across scene loads, so the static cache does not point at
            // a destroyed object. The sprite gets the same treatment.
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            UnityEngine.Object.DontDestroyOnLoad(tex);
            // Centre pivot, 100 pixels per unit and a border of 12 on all four sides, which
            // defines the nine-slice regions.
            _roundedSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f),
                100f, 0, SpriteMeshType.FullRect, new Vector4(r, r, r, r));
            _roundedSprite.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            UnityEngine.Object.DontDestroyOnLoad(_roundedSprite);
            return _roundedSprite;
        }

        static Texture2D _scanTex;
        /// <summary>
        /// Builds, once, a 4 × 6 repeating tile. Rows 0 and 1 (the bottom of a Unity texture) get a
        /// dark, faintly green colour at alpha 70; rows 2–5 are transparent. Tiled, it draws lines
        /// two texels thick every six texels.
        /// </summary>
        internal static Texture2D ScanlineTexture()
        {
            if (_scanTex != null) return _scanTex;
            Texture2D tex = new Texture2D(4, 6, TextureFormat.ARGB32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Repeat;
            Color32[] px = new Color32[4 * 6];
            for (int y = 0; y < 6; y++)
                for (int x = 0; x < 4; x++)
                    px[y * 4 + x] = (y < 2) ? new Color32(0, 20, 0, 70) : new Color32(0, 0, 0, 0);
            tex.SetPixels32(px);
            tex.Apply();
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            UnityEngine.Object.DontDestroyOnLoad(tex);
            _scanTex = tex;
            return tex;
        }

        // ---------------------------------------------------------------- components
        internal static GameObject Txt(Transform parent, string name, string text, Vector2 aMin, Vector2 aMax,
            int size, Color color, TextAlignmentOptions align = TextAlignmentOptions.Left,
            bool bold = false, bool upper = false, bool wrap = false, float spacing = 0f)
        {
            // Stretches over aMin..aMax of the parent, and FillText adds the styled text
            // component.
            GameObject go = MakeChild(parent, name + Xua, aMin, aMax);
            FillText(go, text, size, color, align, bold, upper, wrap, spacing);
            return go;
        }

        // pixel-positioned full-width text line (for content containers)
        internal static GameObject TxtPx(Transform parent, string name, string text, float x, float y, float w, float h,
            int size, Color color, TextAlignmentOptions align = TextAlignmentOptions.Left,
            bool bold = false, bool upper = false, bool wrap = false, float spacing = 0f)
        {
            // Same as Txt, but placed with a top-left pixel rect through Px.
            GameObject go = Px(parent, name + Xua, x, y, w, h);
            FillText(go, text, size, color, align, bold, upper, wrap, spacing);
            return go;
        }

        static void FillText(GameObject go, string text, int size, Color color, TextAlignmentOptions align,
            bool bold, bool upper, bool wrap, float spacing)
        {
            // Sizes below 14 are lifted by Fs, null text becomes empty, and non-ASCII glyphs are
            // added before any component renders them.
            size = Fs(size);
            if (text == null) text = "";
            EnsureGlyphs(text);
            TMP_FontAsset font = GetTMPFont(bold);
            // Without a TMP face, legacy Text is used. It has no UpperCase style, so the text is
            // upper-cased here with the invariant culture. TMP alignment is mapped to the nearest
            // TextAnchor.
            if (font == null)
            {
                Text t = go.AddComponent<Text>();
                t.text = upper ? text.ToUpperInvariant() : text;
                t.color = color;
                t.font = GetFont();
                // Only these alignments are mapped; every other option, such as Top or
                // BottomRight, falls to MiddleLeft.
                t.alignment = (align == TextAlignmentOptions.Center || align == TextAlignmentOptions.Midline) ? TextAnchor.MiddleCenter
                            : (align == TextAlignmentOptions.Right || align == TextAlignmentOptions.MidlineRight) ? TextAnchor.MiddleRight
                            : (align == TextAlignmentOptions.TopLeft) ? TextAnchor.UpperLeft
                            : (align == TextAlignmentOptions.BottomLeft) ? TextAnchor.LowerLeft : TextAnchor.MiddleLeft;
                t.horizontalOverflow = wrap ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
                t.raycastTarget = false;
                t.supportRichText = false;
                if (bold) t.fontStyle = FontStyle.Bold;
                Supersample(t, size);
                return;
            }
            TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.font = font;
            tmp.text = text;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = align;
            // Rich text is off, so markup characters inside names and values show literally.
            tmp.richText = false;
            tmp.isOrthographic = true;
            tmp.raycastTarget = false;
            tmp.enableWordWrapping = wrap;
            // Wrapped text overflows downward. Single-line text first shrinks to fit, then
            // ellipsises. Example for size 21: auto-sizing runs between 16 and 21, and only text
            // still too long at 16 is cut with an ellipsis.
            tmp.overflowMode = wrap ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;
            if (!wrap)
            {
                tmp.enableAutoSizing = true;
                tmp.fontSizeMax = size;
                tmp.fontSizeMin = MinFs(size);
            }
            // Bold and upper case are applied through style flags, so tmp.text keeps the caller's
            // casing.
            tmp.fontStyle = StyleFor(bold, upper);
            if (spacing != 0f) tmp.characterSpacing = spacing;
        }

        /// <summary>
        /// Works with whichever text component FillText added. A null colour leaves the current
        /// colour as it is.
        /// </summary>
        internal static void SetLabel(GameObject go, string text, Color? color = null)
        {
            if (go == null) return;
            try
            {
                TextMeshProUGUI tmp = go.GetComponent<TextMeshProUGUI>();
                if (tmp != null)
                {
                    // TMP text is reassigned only when it differs, which avoids a mesh rebuild for
                    // unchanged labels. ForceMeshUpdate regenerates the mesh at once instead of
                    // waiting for the next canvas update.
                    if (tmp.text != text) { EnsureGlyphs(text); tmp.text = text; try { tmp.ForceMeshUpdate(true, true); } catch { } }
                    if (color.HasValue) tmp.color = color.Value;
                    return;
                }
                Text t = go.GetComponent<Text>();
                if (t != null) { t.text = text; if (color.HasValue) t.color = color.Value; }
            }
            catch { }
        }

        /// <summary>
        /// Recolours without touching the text; SetSegment relies on this.
        /// </summary>
        internal static void SetLabelColor(GameObject go, Color color)
        {
            if (go == null) return;
            try
            {
                TextMeshProUGUI tmp = go.GetComponent<TextMeshProUGUI>();
                if (tmp != null) { tmp.color = color; return; }
                Text t = go.GetComponent<Text>();
                if (t != null) t.color = color;
            }
            catch { }
        }

        static readonly Dictionary<string, float> _twCache = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Returns the width that bold/upper-styled TMP text needs at a size; button and chip
        /// layout use it.
        /// </summary>
        internal static float TextWidth(string text, int size, bool bold, bool upper)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            TMP_FontAsset font = GetTMPFont(bold);
            size = Fs(size);
            // Without a TMP face, the width is estimated as 0.62 of the size per character. For
            // example, "MORE" at 13 (lifted to 14) gives 4 × 14 × 0.62 = 34.72.
            if (font == null) return text.Length * size * 0.62f;
            try
            {
                // Once the cache passes 2000 entries it is cleared all at once rather than evicted
                // entry by entry.
                if (_twCache.Count > 2000) _twCache.Clear();
                // The key joins size, bold, upper and the text, e.g. "14bu|MORE". The '|' keeps
                // the text from running into the flag letters.
                string key = Inv(size) + (bold ? "b" : "n") + (upper ? "u" : "l") + "|" + text;
                float cached;
                if (_twCache.TryGetValue(key, out cached)) return cached;
                // A temporary TMP object reports the preferred width, measuring the upper-cased
                // form when upper is set. Destroy removes the object at the end of the frame, not
                // immediately.
                GameObject go = new GameObject("Measure" + Xua);
                TextMeshProUGUI m = go.AddComponent<TextMeshProUGUI>();
                m.font = font;
                m.fontSize = size;
                m.enableWordWrapping = false;
                m.richText = false;
                m.fontStyle = StyleFor(bold, upper);
                float w = m.GetPreferredValues(upper ? text.ToUpperInvariant() : text).x;
                UnityEngine.Object.Destroy(go);
                _twCache[key] = w;
                return w;
            }
            catch { return text.Length * size * 0.62f; }
        }

        // ---------------------------------------------------------------- card / buttons / chips
        internal enum Kind { Accent, Success, Danger, DangerOutline, Ghost, Warning, Disabled, Raised, PrimaryOutline, Surface, Soft }

        /// <summary>
        /// DangerOutline and PrimaryOutline have no case here and get Bg; their look comes from the
        /// outline that Btn adds.
        /// </summary>
        internal static Color KindFill(Kind k)
        {
            switch (k)
            {
                case Kind.Accent: return T.AccentFill;
                case Kind.Success: return T.SuccessFill;
                case Kind.Danger: return T.DangerFill;
                case Kind.Ghost: return T.SurfaceRaised;
                case Kind.Warning: return T.WarningFill;
                case Kind.Disabled: return T.Disabled;
                case Kind.Raised: return T.SurfaceRaised;
                case Kind.Surface: return T.Surface;
                case Kind.Soft: return T.AccentSoft;
                default: return T.Bg;
            }
        }
        internal static Color KindText(Kind k)
        {
            // Every kind uses T.Text except DangerOutline, which gets DangerText, and Disabled,
            // which gets DisabledText.
            switch (k)
            {
                case Kind.Accent: case Kind.Success: case Kind.Danger: case Kind.Warning: case Kind.Ghost: return T.Text;
                case Kind.DangerOutline: return T.DangerText;
                case Kind.Disabled: return T.DisabledText;
                case Kind.Raised: return T.Text;
                default: return T.Text;
            }
        }

        /// <summary>
        /// A rounded surface that does not receive raycasts, placed at a pixel rect; the caller
        /// adds its content.
        /// </summary>
        internal static GameObject Card(Transform parent, string name, float x, float y, float w, float h, Color bg)
        {
            GameObject go = Px(parent, name, x, y, w, h);
            Img(go, bg, true, false);
            return go;
        }

        internal static GameObject Btn(Transform parent, string name, float x, float y, float w, float h,
            string text, Kind kind, Action onClick, string icon = null, int size = 20)
        {
            GameObject go = Px(parent, name, x, y, w, h);
            // The fill is a raycast target only when a handler is given. A Disabled button given a
            // handler is still a raycast target but gets no Button, so it absorbs clicks without
            // acting.
            Img(go, KindFill(kind), true, onClick != null);
            if (kind == Kind.DangerOutline) AddOutline(go.transform, T.Danger, 2f);
            if (kind == Kind.PrimaryOutline) AddOutline(go.transform, T.Accent, 2f);
            if (onClick != null && kind != Kind.Disabled) Click(go, onClick, name);
            BtnContent(go.transform, w, h, text, KindText(kind), icon, size);
            return go;
        }

        internal static void BtnContent(Transform b, float w, float h, string text, Color fg, string icon, int size)
        {
            if (icon != null && !string.IsNullOrEmpty(text))
            {
                // An icon-plus-text group is centred: the text width is capped at w − 60, the icon
                // size is min(0.46 h, 24), the gap is 10 and the left edge is at least 8. Example:
                // w = 200, h = 48 and measured text 80 give icon 22.08, group width 112.08, icon
                // at x 43.96, and text from 76.04 with width 117.96.
                float tw = Math.Min(TextWidth(text, size, true, true), w - 60f);
                float iz = Math.Min(h * 0.46f, 24f);
                float total = iz + 10f + tw;
                float ix = Math.Max(8f, (w - total) / 2f);
                Image ig = Px(b, "Ico", ix, (h - iz) / 2f, iz, iz).AddComponent<Image>();
                ig.sprite = IconSprite(icon); ig.color = fg; ig.preserveAspect = true; ig.raycastTarget = false;
                TxtPx(b, "T", text, ix + iz + 10f, 0f, w - (ix + iz + 10f) - 6f, h, size, fg,
                    TextAlignmentOptions.Left, true, true);
            }
            else if (icon != null)
            {
                // Icon-only buttons centre an icon half the smaller side, e.g. 24 px in a 48 × 60
                // button.
                float iz = Math.Min(h, w) * 0.5f;
                Image ig = Px(b, "Ico", (w - iz) / 2f, (h - iz) / 2f, iz, iz).AddComponent<Image>();
                ig.sprite = IconSprite(icon); ig.color = fg; ig.preserveAspect = true; ig.raycastTarget = false;
            }
            else
            {
                // Text-only buttons centre the bold, upper-case label across the width, less 6 px
                // on each side.
                TxtPx(b, "T", text, 6f, 0f, w - 12f, h, size, fg, TextAlignmentOptions.Center, true, true);
            }
        }

        internal static GameObject IconBtn(Transform parent, string name, float x, float y, float w, float h,
            string icon, Color bg, Color fg, Action onClick)
        {
            // Always clickable. The icon takes 48 % of the smaller side and is centred.
            GameObject go = Px(parent, name, x, y, w, h);
            Img(go, bg, true, true);
            Click(go, onClick, name);
            float iz = Math.Min(w, h) * 0.48f;
            Image ic = Px(go.transform, "Ico", (w - iz) / 2f, (h - iz) / 2f, iz, iz).AddComponent<Image>();
            ic.sprite = IconSprite(icon); ic.color = fg; ic.preserveAspect = true; ic.raycastTarget = false;
            return go;
        }

        // soft severity chip: flat, hue-tinted fill + colour, pill when fully rounded
        internal static GameObject Chip(Transform parent, string name, float x, float y, float w, float h,
            string text, Color fg, Color bg, int size = 16)
        {
            // The label is centred, bold and upper-case, and fills the chip. The rounded fill does
            // not receive raycasts.
            GameObject go = Px(parent, name, x, y, w, h);
            Img(go, bg, true, false);
            Txt(go.transform, "T", text, Vector2.zero, Vector2.one, size, fg,
                TextAlignmentOptions.Center, true, true);
            return go;
        }

        /// <summary>
        /// Measures with the same bold, upper-case style the chip draws with, then adds 22 px of
        /// padding.
        /// </summary>
        internal static float ChipW(string text, int size = 16) { return TextWidth(text, size, true, true) + 22f; }

        // ---------------------------------------------------------------- icons (vector strokes, rasterised once per key)
        static readonly Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>();

        internal static void IconImg(Transform parent, string name, string icon, float x, float y, float w, float h, Color c)
        {
            // The icon is tinted by c. preserveAspect keeps the square icon square in a non-square
            // rect.
            Image ig = Px(parent, name, x, y, w, h).AddComponent<Image>();
            ig.sprite = IconSprite(icon); ig.color = c; ig.preserveAspect = true; ig.raycastTarget = false;
        }

        // an icon image stretched to fractions of a parent (anchor-based)
        internal static Image IconImgA(Transform parent, string name, string icon, Vector2 aMin, Vector2 aMax, Color c)
        {
            // Anchor-based twin of IconImg: the icon spans aMin..aMax of the parent and is
            // returned so the caller can recolour it.
            Image ig = MakeChild(parent, name, aMin, aMax).AddComponent<Image>();
            ig.sprite = IconSprite(icon); ig.color = c; ig.preserveAspect = true; ig.raycastTarget = false;
            return ig;
        }

        // outline = a coloured copy of the element offset by width
        internal static void AddOutline(Transform target, Color c, float width)
        {
            try
            {
                // Outline draws offset copies of the graphic's mesh; a distance of (width, −width)
                // spreads them on both axes. useGraphicAlpha false keeps the outline colour's own
                // alpha. If the component cannot be added, the element simply has no outline.
                Outline o = target.gameObject.AddComponent<Outline>();
                o.effectColor = c;
                o.effectDistance = new Vector2(width, -width);
                o.useGraphicAlpha = false;
            }
            catch { }
        }

        // shared "nothing to show" placeholder: surface card with an icon, a title and a hint line
        internal static GameObject Empty(Transform parent, string name, float x, float y, float w, float h,
            string icon, string title, string hint)
        {
            // Layout scales with the card height. Example with h = 300: the icon sits at y 54 and
            // is 64 px, the title sits at 128 (10 px below the icon), and the hint sits at 172
            // with height max(40, 90) = 90.
            GameObject card = Card(parent, name, x, y, w, h, T.Surface);
            float iz = Math.Min(64f, h * 0.3f);
            IconImg(card.transform, "I", icon, (w - iz) / 2f, h * 0.18f, iz, iz, T.AccentText);
            TxtPx(card.transform, "T", title, 20f, h * 0.18f + iz + 10f, w - 40f, 40f, 26, T.Text,
                TextAlignmentOptions.Center, true, true);
            TxtPx(card.transform, "H", hint, 40f, h * 0.18f + iz + 54f, w - 80f, Math.Max(40f, h * 0.3f), 18, T.TextDim,
                TextAlignmentOptions.Top, false, false, true);
            return card;
        }

        // ---------------------------------------------------------------- scrollview (native Unity UI ScrollRect)
        // wheel + drag + visible scrollbar, optional "more below" fade
        internal static float RowW = 560f; // overwritten by Column()

        // visible content height of a column of height h
        internal static float ColumnViewH(float h) { return h - PadTop - PadBottom; }

        internal sealed class ScrollHint
        {
            public ScrollRect Sr;
            public GameObject Fade;
        }
        internal static readonly List<ScrollHint> ScrollHints = new List<ScrollHint>();

        internal static Transform Column(Transform parent, string name, float x, float y, float w, float h,
            out ScrollRect sr, float spacing = 6f)
        {
            // The host Image at 1 % alpha makes the whole area, including empty space, a raycast
            // target, so the ScrollRect receives wheel and drag events anywhere over the column.
            GameObject vpHost = Px(parent, name, x, y, w, h);
            Graphic vpBg = vpHost.AddComponent<Image>();
            vpBg.color = new Color(0, 0, 0, 0.01f);
            sr = vpHost.AddComponent<ScrollRect>();
            sr.horizontal = false; sr.vertical = true;
            // Clamped movement without inertia stops the list exactly at its ends; sensitivity 30
            // sets how far one wheel step moves.
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 30f; sr.inertia = false;

            // viewport stretches minus the scrollbar reserve at the right edge
            GameObject vp = MakeChild(vpHost.transform, "VP", Vector2.zero, Vector2.one);
            RectTransform vpRt = vp.GetComponent<RectTransform>();
            // The viewport stops ScrollBarW short of the right edge, leaving the strip the
            // scrollbar sits in.
            vpRt.offsetMax = new Vector2(-ScrollBarW, 0f);
            Image vpImg = vp.AddComponent<Image>(); vpImg.color = Color.white; // SDF stencil target
            // Mask clips rows to the viewport. showMaskGraphic false hides the white image while
            // its shape still defines the clip.
            vp.AddComponent<Mask>().showMaskGraphic = false;
            sr.viewport = vpRt;

            // content: column stretched across the viewport top, grows downward with its rows
            GameObject ct = MakeChild(vp.transform, "C", new Vector2(0f, 1f), new Vector2(1f, 1f));
            RectTransform ctRt = ct.GetComponent<RectTransform>();
            // The top-stretch anchors with a top pivot make the content grow downward from the
            // viewport top. The layout group gives each row the full width and its preferred
            // height, and the size fitter sets the content height to the total, which the
            // ScrollRect then scrolls.
            ctRt.pivot = new Vector2(0.5f, 1f);
            VerticalLayoutGroup vlg = ct.AddComponent<VerticalLayoutGroup>();
            vlg.childControlWidth = true; vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true; vlg.childForceExpandHeight = false;
            // Padding is 4 on the left and right plus PadTop and PadBottom; that is why RowW
            // subtracts 8.
            vlg.padding = new RectOffset(4, 4, (int)PadTop, (int)PadBottom); vlg.spacing = spacing;
            ContentSizeFitter fit = ct.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            sr.content = ctRt;

            // slim scrollbar pinned to the reserved gap (sits outside the mask)
            try
            {
                // The track is placed at x = w − 9 with width 7, running from y 4 to y h − 4. It
                // is a child of the host, not of the masked viewport, so it is never clipped. If
                // building it throws, the column has no bar and the error is logged only when
                // NetEyeMod.S_Dbg is set.
                GameObject bar = Px(vpHost.transform, "Scrollbar", w - ScrollBarW + 3f, PadTop, ScrollBarW - 5f,
                    h - PadBottom);
                Img(bar, A(T.SurfaceRaised, 0.55f), true, true);
                GameObject slide = MakeChild(bar.transform, "Area", Vector2.zero, Vector2.one);
                GameObject handle = MakeChild(slide.transform, "Handle", Vector2.zero, Vector2.one);
                Image hi = Img(handle, T.AccentText, true, true);      // handle fills the area; the
                Scrollbar sb = bar.AddComponent<Scrollbar>();           // scrollbar resizes it
                sb.handleRect = handle.GetComponent<RectTransform>();
                sb.targetGraphic = hi;
                // Bottom-to-top matches the ScrollRect's vertical position, where 1 is the top.
                // AutoHide hides the bar when the content fits.
                sb.direction = Scrollbar.Direction.BottomToTop;
                NoKeyboardNav(sb);
                sr.verticalScrollbar = sb;
                sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            }
            catch (Exception ex) { if (NetEyeMod.S_Dbg) MelonLogger.Warning("[NetEye] Scrollbar: " + ex.Message); }

            // "more below" fade + chevron, toggled by UpdateScrollHint as the list scrolls
            ScrollHint hint = new ScrollHint { Sr = sr };
            try
            {
                // The fade strip covers the bottom 46 px of the host, excluding the scrollbar
                // strip, tinted Bg through FadeTexture's alpha. The chevron and "MORE" are centred
                // as one group of width 22 + text width; with w = 600 and the estimated width
                // 34.72, the group starts at (588 − 56.72) / 2 ≈ 265.64.
                GameObject fade = Px(vpHost.transform, "MoreFade", 0f, h - 46f, w - ScrollBarW, 46f);
                RawImage ri = fade.AddComponent<RawImage>();
                ri.texture = FadeTexture(); ri.color = T.Bg; ri.raycastTarget = false;
                float mw = TextWidth("MORE", 13, true, true);
                float gw = 22f + mw;
                float gx = ((w - ScrollBarW) - gw) / 2f;
                IconImg(fade.transform, "Ico", "down", gx, 24f, 16f, 16f, T.AccentText);
                TxtPx(fade.transform, "T", "MORE", gx + 22f, 21f, mw + 8f, 22f, 13, T.AccentText,
                    TextAlignmentOptions.Left, true, true, false, 2f);
                // The fade starts hidden and appears only when UpdateScrollHint runs, either from
                // this listener on scroll or from UpdateScrollHints.
                fade.SetActive(false);
                hint.Fade = fade;
                // The lambda captures this local, which refers to the same ScrollHint object as
                // hint.
                ScrollHint h2 = hint;
                sr.onValueChanged.AddListener((UnityAction<Vector2>)new Action<Vector2>((Vector2 _v) => UpdateScrollHint(h2)));
            }
            catch (Exception ex) { if (NetEyeMod.S_Dbg) MelonLogger.Warning("[NetEye] Scroll hint: " + ex.Message); }
            // The hint is registered even if its fade failed to build; UpdateScrollHints then
            // drops it because Fade is null.
            ScrollHints.Add(hint);
            // Each Column call overwrites RowW with its own row width: w minus the 8 px padding
            // and the scrollbar strip. For w = 600 that is 580. Code reading RowW gets the value
            // from the most recent column.
            RowW = w - 8f - ScrollBarW;
            return ct.transform;
        }

        internal static void UpdateScrollHint(ScrollHint hnt)
        {
            if (hnt == null || hnt.Sr == null || hnt.Fade == null) return;
            try
            {
                RectTransform content = hnt.Sr.content, vp = hnt.Sr.viewport;
                if (content == null || vp == null) return;
                float ch = content.rect.height, vh = vp.rect.height;
                // The fade shows while the content is more than 2 px taller than the viewport and
                // not scrolled to within 2 px of its end. With a top pivot, anchoredPosition.y
                // grows as the list scrolls down. Example: content 1000 and viewport 500 show the
                // fade while y < 498.
                bool more = ch > vh + 2f && content.anchoredPosition.y < ch - vh - 2f;
                if (hnt.Fade.activeSelf != more) hnt.Fade.SetActive(more);
            }
            catch { }
        }

        internal static void UpdateScrollHints()
        {
            // Walks backwards so RemoveAt never skips the next entry. Unity's overloaded == makes
            // destroyed objects equal null, so hints of torn-down columns are removed, and a check
            // that throws also counts as dead.
            for (int i = ScrollHints.Count - 1; i >= 0; i--)
            {
                ScrollHint hnt = ScrollHints[i];
                bool dead;
                try { dead = hnt == null || hnt.Sr == null || hnt.Fade == null; }
                catch { dead = true; }
                if (dead) { ScrollHints.RemoveAt(i); continue; }
                UpdateScrollHint(hnt);
            }
        }

        static Texture2D _fadeTex;
        /// <summary>
        /// Builds, once, a 1 × 32 alpha ramp eased with smoothstep. Row 0 (the bottom row of a
        /// Unity texture) has p = 1 and alpha 0.96, stored as 244. Row 31 has alpha 0, and the
        /// middle rows are near half.
        /// </summary>
        internal static Texture2D FadeTexture()
        {
            if (_fadeTex != null) return _fadeTex;
            const int h = 32;
            Texture2D tex = new Texture2D(1, h, TextureFormat.ARGB32, false);
            tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[h];
            for (int y = 0; y < h; y++)
            {
                float p = 1f - y / (float)(h - 1);                 // 0 @ bottom -> 1 @ top
                float s = p * p * (3f - 2f * p);                   // smoothstep
                float a = Mathf.Clamp01(s) * 0.96f;                // 0 at the bottom edge, deep at the top
                px[y] = new Color32(255, 255, 255, (byte)(a * 255));
            }
            tex.SetPixels32(px);
            tex.Apply();
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            UnityEngine.Object.DontDestroyOnLoad(tex);
            _fadeTex = tex;
            return tex;
        }

        // ---------------------------------------------------------------- rows / sections
        // A full-width layout row with fixed height; bg a=0 = no fill.
        internal static GameObject Row(Transform ct, string name, float height, Color bg)
        {
            // A row for a column's layout group. The LayoutElement's min and preferred heights fix
            // its height, and its width comes from the group. A background with zero alpha gets no
            // Image at all.
            GameObject go = new GameObject(name);
            go.transform.SetParent(ct, false);
            go.AddComponent<RectTransform>();
            LayoutElement le = go.AddComponent<LayoutElement>();
            le.preferredHeight = height; le.minHeight = height;
            if (bg.a > 0f) Img(go, bg, true);
            return go;
        }

        /// <summary>
        /// Spacer element. The group's spacing still applies on both sides, so the visible gap is h
        /// plus twice the spacing (6 each by default).
        /// </summary>
        internal static void Gap(Transform ct, float h)
        {
            GameObject go = new GameObject("Gap");
            go.transform.SetParent(ct, false);
            go.AddComponent<RectTransform>();
            LayoutElement le = go.AddComponent<LayoutElement>();
            le.preferredHeight = h; le.minHeight = h;
        }

        internal static void Section(Transform ct, string title, string right = null, Color? color = null)
        {
            // The object name is the title with spaces replaced by underscores. Both texts are
            // bottom-aligned, with their top edge at 92 % of the 36 px row: the title fills the
            // left 70 % with letter spacing 4, and the optional right text fills the rest in
            // TextDim.
            GameObject row = Row(ct, "Sec_" + title.Replace(' ', '_'), 36f, new Color(0, 0, 0, 0));
            Txt(row.transform, "T", title, new Vector2(0.015f, 0f), new Vector2(0.70f, 0.92f),
                16, color ?? T.AccentText, TextAlignmentOptions.BottomLeft, true, true, false, 4f);
            if (right != null)
                Txt(row.transform, "R", right, new Vector2(0.70f, 0f), new Vector2(0.985f, 0.92f),
                    16, T.TextDim, TextAlignmentOptions.BottomRight, true);
        }

        internal static void RowTexts(Transform row, string label, string hint, float x0, float x1, Color? labelColor = null)
        {
            // With a hint, the label takes the upper band (0.5–0.92) and the hint the lower band
            // (0.08–0.5); without one, the label spans 0.10–0.90. x0 and x1 are fractions of the
            // row width.
            bool withHint = !string.IsNullOrEmpty(hint);
            // single LINE step up: 21px primary
            Txt(row, "L", label, new Vector2(x0, withHint ? 0.5f : 0.10f), new Vector2(x1, withHint ? 0.92f : 0.90f),
                21, labelColor ?? T.Text, TextAlignmentOptions.Left, true, true);
            if (withHint)
                Txt(row, "H", hint, new Vector2(x0, 0.08f), new Vector2(x1, 0.5f),
                    16, T.TextDim, TextAlignmentOptions.Left, false);
        }

        // ON/OFF switch row: a pill with ON/OFF text at the same position in every row
        internal sealed class ToggleRef
        {
            /// <summary>
            /// Holds the pill image, its label and both state texts, so SetToggle can restyle the
            /// row without the caller repeating the texts.
            /// </summary>
            public Image Pill;
            public GameObject PillText;
            public string OnText = "ON", OffText = "OFF";
        }

        internal static ToggleRef ToggleRow(Transform ct, string name, string label, string hint, bool on,
            Action onToggle, string onText = "ON", string offText = "OFF", float height = 76f)
        {
            // The whole row is the click target, and onToggle is only invoked. The caller must
            // call SetToggle with the new state to update the pill.
            GameObject row = Row(ct, name, height, T.Surface);
            RowTexts(row.transform, label, hint, 0.045f, 0.72f);
            GameObject pill = MakeChild(row.transform, "Pill", new Vector2(0.76f, 0.2f), new Vector2(0.955f, 0.8f));
            Image pillImg = Img(pill, on ? T.SuccessFill : T.PillOff, true, false);
            GameObject pillText = Txt(pill.transform, "T", on ? onText : offText, Vector2.zero, Vector2.one,
                19, on ? T.Text : T.TextDim, TextAlignmentOptions.Center, true, true);
            Click(row, onToggle, name);
            return new ToggleRef { Pill = pillImg, PillText = pillText, OnText = onText, OffText = offText };
        }

        internal static void SetToggle(ToggleRef r, bool on)
        {
            if (r == null) return;
            try
            {
                // Uses the same colours as ToggleRow: SuccessFill with Text when on, PillOff with
                // TextDim when off.
                if (r.Pill != null) r.Pill.color = on ? T.SuccessFill : T.PillOff;
                SetLabel(r.PillText, on ? r.OnText : r.OffText, on ? T.Text : T.TextDim);
            }
            catch { }
        }

        // label + [-] value [+] stepper row
        internal static GameObject StepperRow(Transform ct, string name, string label, string hint, string value,
            Action onMinus, Action onPlus, float height = 76f)
        {
            // Returns the value label so the caller can update it with SetLabel after onMinus or
            // onPlus; the buttons never change the value themselves.
            GameObject row = Row(ct, "Stp_" + name, height, T.Surface);
            RowTexts(row.transform, label, hint, 0.045f, 0.54f);
            StepBtn(row.transform, name + "Minus", false, new Vector2(0.56f, 0.2f), new Vector2(0.665f, 0.8f), onMinus);
            GameObject valGo = Txt(row.transform, "V", value, new Vector2(0.665f, 0.1f), new Vector2(0.85f, 0.9f),
                21, T.AccentText, TextAlignmentOptions.Center, true);
            StepBtn(row.transform, name + "Plus", true, new Vector2(0.85f, 0.2f), new Vector2(0.955f, 0.8f), onPlus);
            return valGo;
        }

        static void StepBtn(Transform row, string name, bool plus, Vector2 aMin, Vector2 aMax, Action onClick)
        {
            GameObject go = MakeChild(row, name, aMin, aMax);
            // Minus uses the DangerSoft fill with a Danger glyph; plus uses SuccessSoft with a
            // Success glyph. The glyph fills the middle 44 % of the button.
            Img(go, plus ? T.SuccessSoft : T.DangerSoft, true, true);
            Click(go, onClick, name);
            IconImgA(go.transform, "G", plus ? "plus" : "minus",
                new Vector2(0.28f, 0.28f), new Vector2(0.72f, 0.72f), plus ? T.Success : T.Danger);
        }

        // segmented single-select: joined group with flat cells, active fill + line
        internal sealed class SegRef { public readonly List<(Image cell, GameObject label, Outline edge)> Segs = new List<(Image, GameObject, Outline)>(); }

        /// <summary>
        /// Builds one cell per label, so names needs at least labels.Length entries. n is at least
        /// 1, which keeps an empty labels array from dividing by zero. Example: w = 300 with 3
        /// labels gives sw = (300 − 8 − 8) / 3 ≈ 94.67 and cells at x 4, 102.67 and 201.33.
        /// </summary>
        internal static SegRef Segmented(Transform parent, float x, float y, float w, float h,
            string[] names, string[] labels, int active, Action<int> onPick, int size = 17)
        {
            GameObject seg = Card(parent, "Seg", x, y, w, h, T.SurfaceAlt);
            SegRef refs = new SegRef();
            int n = Math.Max(1, labels.Length);
            float pad = 4f, gap = 4f;
            float sw = (w - pad * 2f - gap * (n - 1)) / n;
            for (int k = 0; k < labels.Length; k++)
            {
                // idx copies k because a for-loop variable is shared across iterations; a lambda
                // capturing k would see its final value, labels.Length.
                int idx = k;
                // An active index outside 0..n−1 leaves every cell unhighlighted.
                bool act = (k == active);
                GameObject cell = Px(seg.transform, names[k], pad + k * (sw + gap), pad, sw, h - pad * 2f);
                Image ci = Img(cell, act ? T.AccentSoft : T.Surface, true, true);
                Outline edge = null;
                try
                {
                    // Every cell gets an outline, enabled only on the active cell. If adding it
                    // fails, the tuple stores null and SetSegment skips it.
                    edge = cell.AddComponent<Outline>();
                    edge.effectColor = T.Accent; edge.effectDistance = new Vector2(2f, -2f);
                    edge.useGraphicAlpha = false; edge.enabled = act;
                }
                catch { edge = null; }
                Click(cell, () => onPick(idx), names[k]);
                GameObject lbl = Txt(cell.transform, "L", labels[k], new Vector2(0.04f, 0f), new Vector2(0.96f, 1f),
                    size, act ? T.Text : T.TextDim, TextAlignmentOptions.Center, true, true);
                refs.Segs.Add((ci, lbl, edge));
            }
            return refs;
        }

        /// <summary>
        /// Restyles the cells for a new active index; onPick is not called.
        /// </summary>
        internal static void SetSegment(SegRef r, int active)
        {
            if (r == null) return;
            for (int k = 0; k < r.Segs.Count; k++)
            {
                try
                {
                    bool act = (k == active);
                    (Image cell, GameObject label, Outline edge) = r.Segs[k];
                    if (cell != null) cell.color = act ? T.AccentSoft : T.Surface;
                    if (edge != null) edge.enabled = act;
                    SetLabelColor(label, act ? T.Text : T.TextDim);
                }
                catch { }
            }
        }

        // input field: a recessed box - label column on the left, the box holds only the
        // typed text (placeholder shown while empty)
        internal static InputField InputRow(Transform ct, string name, string label, string value, string placeholder,
            Action<string> onEnd, int maxLen = 32, float height = 76f)
        {
            // A label column on the left, then a recessed InputField drawn with legacy Text. The
            // text and placeholder are inset 10 px horizontally and 4 px vertically, and both are
            // supersampled at size 20 (font size 60, scale 1/3).
            GameObject row = Row(ct, "In_" + name, height, T.Surface);
            Txt(row.transform, "L", label, new Vector2(0.045f, 0.10f), new Vector2(0.30f, 0.90f),
                19, T.TextDim, TextAlignmentOptions.Left, true, true);
            GameObject go = MakeChild(row.transform, name, new Vector2(0.31f, 0.16f), new Vector2(0.97f, 0.84f));
            Image bg = Img(go, T.SurfaceAlt, true, true);
            GameObject textGo = MakeChild(go.transform, "Text" + Xua, Vector2.zero, Vector2.one);
            RectTransform trt = textGo.GetComponent<RectTransform>();
            trt.offsetMin = new Vector2(10f, 4f); trt.offsetMax = new Vector2(-10f, -4f);
            Text txt = textGo.AddComponent<Text>();                      // legacy Text, not TMP, for the field
            txt.font = GetFont(); txt.color = T.Text; txt.supportRichText = false;
            txt.alignment = TextAnchor.MiddleLeft; txt.horizontalOverflow = HorizontalWrapMode.Overflow;
            txt.verticalOverflow = VerticalWrapMode.Truncate;
            Supersample(txt, Fs(20));
            GameObject phGo = MakeChild(go.transform, "Ph" + Xua, Vector2.zero, Vector2.one);
            RectTransform prt = phGo.GetComponent<RectTransform>();
            prt.offsetMin = new Vector2(10f, 4f); prt.offsetMax = new Vector2(-10f, -4f);
            Text ph = phGo.AddComponent<Text>();
            ph.font = GetFont(); ph.color = T.TextFaint;
            ph.text = placeholder ?? ""; ph.supportRichText = false; ph.alignment = TextAnchor.MiddleLeft;
            ph.raycastTarget = false;
            Supersample(ph, Fs(20));
            // The field gets its graphic, text component and placeholder before its value is set.
            // characterLimit is at least 1.
            InputField field = go.AddComponent<InputField>();
            field.targetGraphic = bg;
            field.textComponent = txt;
            field.placeholder = ph;
            field.caretWidth = Math.Min(5, 6);                           // crisp visible caret
            field.characterLimit = Math.Max(1, maxLen);
            field.lineType = InputField.LineType.SingleLine;
            // The value is written to both the field and its text component, the placeholder is
            // hidden whenever the value is non-empty, and ForceLabelUpdate redraws the label
            // immediately.
            field.text = value ?? "";
            // show the value directly and hide the placeholder while a value is present
            bool has = !string.IsNullOrEmpty(value);
            txt.text = has ? value : "";
            phGo.SetActive(!has);
            try { field.ForceLabelUpdate(); } catch { }                   // rebuild the label now
            NoKeyboardNav(field);
            // onEndEdit passes "" in place of null. Exceptions are caught and logged only when
            // NetEyeMod.S_Dbg is set.
            field.onEndEdit.AddListener((UnityAction<string>)new Action<string>((string s) =>
            {
                try { onEnd(s ?? ""); }
                catch (Exception ex) { if (NetEyeMod.S_Dbg) MelonLogger.Warning("[NetEye] Input end: " + ex.Message); }
            }));
            return field;
        }

        // ---------------------------------------------------------------- vector icons (rasterised)
        internal static Sprite IconSprite(string key)
        {
            // Cached per key, and a null cached entry is rebuilt. The texture is white with the
            // icon as alpha, so the Image colour tints it. An unknown key yields a filled disc
            // from the default case of IconAlpha.
            Sprite s;
            if (_icons.TryGetValue(key, out s) && s != null) return s;
            const int sz = 64;
            Texture2D tex = new Texture2D(sz, sz, TextureFormat.ARGB32, false);
            tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
            float[] alpha = IconAlpha(key, sz);
            Color32[] px = new Color32[sz * sz];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, (byte)(alpha[i] * 255f));
            tex.SetPixels32(px);
            tex.Apply();
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            UnityEngine.Object.DontDestroyOnLoad(tex);
            Sprite sp = Sprite.Create(tex, new Rect(0, 0, sz, sz), new Vector2(0.5f, 0.5f));
            sp.hideFlags |= HideFlags.DontUnloadUnusedAsset; UnityEngine.Object.DontDestroyOnLoad(sp);
            _icons[key] = sp;
            return sp;
        }

        // ---------------------------------------------------------------- logo mark (real alpha; generated once)
        static Sprite _logoSprite;
        internal static Sprite LogoSprite()
        {
            // Each logo variant is built on its first call and cached: false gives the transparent
            // mark, true (in AppIconSprite) gives the opaque tile.
            return _logoSprite ?? (_logoSprite = BuildLogo(false));
        }

        static Sprite _appIconSprite;
        internal static Sprite AppIconSprite()
        {
            return _appIconSprite ?? (_appIconSprite = BuildLogo(true));
        }

        // tile=true: an opaque gradient tile with a brand-filled disc holding the white mark and a brand rim;
        // otherwise a transparent-backed disc mark (used as the in-mod logo).
        static Sprite BuildLogo(bool tile)
        {
            // Composes a 128 px logo from the 64 px "eye" mask. Any exception returns the plain
            // eye icon instead.
            try
            {
                float[] alpha = IconAlpha("eye", 64);
                int sz = 128;
                Texture2D tex = new Texture2D(sz, sz, TextureFormat.ARGB32, false);
                tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
                Color32[] px = new Color32[sz * sz];
                Color rim = Mix(BrandColor, Color.white, 0.12f);            // disc gradient, light end
                Color top = Mix(BrandColor, Hex("0E1020"), 0.35f);          // disc gradient, dark end
                Color bot = Hex("262B50");
                Color back = Hex("0E1020");
                // The disc radius is 46 for the tile, leaving room for the rim ring, or 62 for the
                // transparent mark. 63.5 is the exact middle of 128 pixels.
                float cx = 63.5f, cy = 63.5f, outer = tile ? 46f : 62f;
                for (int y = 0; y < sz; y++)
                {
                    for (int x = 0; x < sz; x++)
                    {
                        float ny = y / (float)(sz - 1);
                        Color bg = tile ? Color.Lerp(back, bot, ny) : new Color(0, 0, 0, 0);
                        float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                        // Antialiased disc coverage: 0.5 exactly at d = outer, 1 from half a pixel
                        // inside, 0 from half a pixel outside.
                        float disc = Mathf.Clamp01(outer - d + 0.5f);                 // 1px antialias
                        if (disc > 0f)
                        {
                            // Blends from top at row 0 to rim at the last row. The tile mixes the
                            // disc over its background, while transparent mode puts the coverage
                            // into alpha.
                            Color diag = Color.Lerp(top, rim, ny);
                            // transparent mode fades the disc edge through alpha; tile mode blends into the tile
                            bg = tile ? Color.Lerp(bg, diag, disc) : new Color(diag.r, diag.g, diag.b, disc);
                            // The mark box side is 1.25 × outer, which is 62.5 % of the disc
                            // diameter, centred on the disc. With outer 62, the box runs from
                            // 24.75 over 77.5 px, and each logo pixel takes the nearest of the 64
                            // mask texels (about 1.21 px per texel).
                            float sc = outer * 1.25f / 64f;                           // mark spans ~62% of the disc
                            int ix = (int)((x - (cx - outer * 0.625f)) / sc), iy = (int)((y - (cy - outer * 0.625f)) / sc);
                            if (ix >= 0 && iy >= 0 && ix < 64 && iy < 64)
                            {
                                float m = alpha[iy * 64 + ix];
                                if (m > 0f)
                                {
                                    // White is blended in by mask coverage, and the alpha is
                                    // restored afterwards so the transparent mode keeps the disc's
                                    // edge alpha.
                                    Color c = Color.Lerp(bg, Color.white, m);
                                    c.a = bg.a; bg = c;
                                }
                            }
                        }
                        if (tile)
                        {
                            // The ring is centred 7 px outside the disc (radius 53 for the tile),
                            // is nonzero within 2.2 px of that radius and blends in at up to 55 %.
                            // The alpha is then forced to 1, so the tile is fully opaque.
                            float rimRing = Mathf.Clamp01(2.2f - Mathf.Abs(d - (outer + 7f)));  // brand rim ring, 7px out
                            if (rimRing > 0f) bg = Color.Lerp(bg, A(BrandColor, 1f), rimRing * 0.55f);
                            bg.a = 1f;
                        }
                        px[y * sz + x] = bg;
                    }
                }
                tex.SetPixels32(px);
                tex.Apply();
                tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                UnityEngine.Object.DontDestroyOnLoad(tex);
                Sprite sp = Sprite.Create(tex, new Rect(0, 0, sz, sz), new Vector2(0.5f, 0.5f));
                sp.hideFlags |= HideFlags.DontUnloadUnusedAsset; UnityEngine.Object.DontDestroyOnLoad(sp);
                return sp;
            }
            catch { return IconSprite("eye"); }
        }

        // antialiased vector strokes -> alpha mask (thick round line primitives, all shapes in 0..64 coords)
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        struct Shape { public System.Collections.Generic.List<(Vector2, Vector2)> segs; }

        /// <summary>
        /// Turns consecutive coordinate pairs into a polyline. {24,12, 42,32, 24,52} gives the
        /// segments (24,12)–(42,32) and (42,32)–(24,52). Closed outlines repeat the first point,
        /// and an odd trailing value is ignored.
        /// </summary>
        static void Poly(float[] xy, ref Shape a)
        {
            for (int i = 0; i + 3 < xy.Length; i += 2) a.segs.Add((new Vector2(xy[i], xy[i + 1]), new Vector2(xy[i + 2], xy[i + 3])));
        }

        /// <summary>
        /// Approximates the arc with `steps` chords, counter-clockwise for increasing angles in
        /// these y-up coordinates. For example, "refresh" spans 40° to 320° in 14 chords of 20°.
        /// </summary>
        static void Arc(List<(Vector2, Vector2)> segs, float cx, float cy, float r, float fromDeg, float toDeg, int steps = 16)
        {
            for (int i = 0; i < steps; i++)
            {
                float a = (fromDeg + (toDeg - fromDeg) * i / steps) * Mathf.Deg2Rad;
                float b = (fromDeg + (toDeg - fromDeg) * (i + 1) / steps) * Mathf.Deg2Rad;
                segs.Add((new Vector2(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r),
                          new Vector2(cx + Mathf.Cos(b) * r, cy + Mathf.Sin(b) * r)));
            }
        }

        /// <summary>
        /// Shapes are drawn in 0..64 units with y pointing up, matching texture row order: "up" has
        /// its apex at (32,42), above its end points at y 24. The mask is returned row by row with
        /// sz × sz entries.
        /// </summary>
        internal static float[] IconAlpha(string key, int sz)
        {
            Shape shape;
            shape.segs = new System.Collections.Generic.List<(Vector2, Vector2)>();
            var circles = new System.Collections.Generic.List<(Vector2, float)>();   // (center, radius), stroke = r
            var dots = new System.Collections.Generic.List<(Vector2, float)>();      // filled circles (radius)
            // t is the half-width of every stroke (4.2 by default), so a line is 2t wide; cases
            // override it per icon.
            float t = 4.2f;
            bool gear = false;
            switch (key)
            {
                case "chevron": case "right":
                    Poly(new float[] { 24, 12, 42, 32, 24, 52 }, ref shape); t = 4.6f; break;
                case "back": case "left":
                    Poly(new float[] { 40, 12, 22, 32, 40, 52 }, ref shape); t = 4.6f; break;
                case "up":
                    Poly(new float[] { 12, 24, 32, 42, 52, 24 }, ref shape); t = 4.6f; break;
                case "down":
                    Poly(new float[] { 12, 40, 32, 22, 52, 40 }, ref shape); t = 4.6f; break;
                case "cross":
                    Poly(new float[] { 16, 16, 48, 48 }, ref shape); Poly(new float[] { 16, 48, 48, 16 }, ref shape); t = 4.6f; break;
                case "plus":
                    Poly(new float[] { 32, 12, 32, 52 }, ref shape); Poly(new float[] { 12, 32, 52, 32 }, ref shape); t = 4.8f; break;
                case "minus":
                    Poly(new float[] { 12, 32, 52, 32 }, ref shape); t = 4.8f; break;
                case "check":
                    Poly(new float[] { 14, 33, 27, 20, 51, 46 }, ref shape); break;
                // "dot" and "rec" share one filled disc of radius 30 centred at 31.5, nearly
                // filling the box.
                case "dot": case "rec": dots.Add((new Vector2(31.5f, 31.5f), 30f)); break;
                case "ring": circles.Add((new Vector2(31.5f, 31.5f), 26f)); t = 4.5f; break;   // radar: outer r=26 -> envelope fills the box
                case "gear": gear = true; break;
                case "clock": circles.Add((new Vector2(32, 32), 22f)); Poly(new float[] { 32, 44, 32, 32, 41, 26 }, ref shape); break;
                case "pencil":
                    Poly(new float[] { 14, 14, 18, 26, 44, 52, 52, 44, 26, 18, 14, 14 }, ref shape); break;
                case "warn":
                    Poly(new float[] { 32, 54, 8, 12, 56, 12, 32, 54 }, ref shape);
                    Poly(new float[] { 32, 40, 32, 28 }, ref shape); dots.Add((new Vector2(32, 20), 3f)); break;
                case "refresh":
                    Arc(shape.segs, 32, 32, 19, 40, 320, 14); Poly(new float[] { 44, 50, 47, 44, 52, 52 }, ref shape); break;
                case "list":
                    Poly(new float[] { 22, 46, 52, 46 }, ref shape); Poly(new float[] { 22, 32, 52, 32 }, ref shape);
                    Poly(new float[] { 22, 18, 52, 18 }, ref shape);
                    dots.Add((new Vector2(12, 46), 3.5f)); dots.Add((new Vector2(12, 32), 3.5f)); dots.Add((new Vector2(12, 18), 3.5f)); break;
                case "info":
                    circles.Add((new Vector2(32, 32), 24f)); Poly(new float[] { 32, 14, 32, 34 }, ref shape); dots.Add((new Vector2(32, 44), 3.5f)); break;
                case "star":
                    // thin 5-point star outline; t=3.6 keeps the join strokes open
                    Poly(new float[] {
                        32, 56f, 26.1f, 40.1f, 9.2f, 39.4f, 22.5f, 28.9f, 17.9f, 12.6f,
                        32, 22f, 46.1f, 12.6f, 41.5f, 28.9f, 54.8f, 39.4f, 37.9f, 40.1f, 32, 56f }, ref shape);
                    t = 3.6f;
                    break;
                case "starfill":
                    Poly(new float[] {
                        32, 56f, 26.1f, 40.1f, 9.2f, 39.4f, 22.5f, 28.9f, 17.9f, 12.6f,
                        32, 22f, 46.1f, 12.6f, 41.5f, 28.9f, 54.8f, 39.4f, 37.9f, 40.1f, 32, 56f }, ref shape);
                    dots.Add((new Vector2(32, 33), 12f)); dots.Add((new Vector2(26, 26), 6f)); dots.Add((new Vector2(38, 26), 6f));
                    t = 3.6f;
                    break;
                case "eye":
                    // curve-free eye: two pointed lid polylines meeting at (6,32)/(58,32) + a filled pupil
                    Poly(new float[] {
                        6, 32, 18, 44, 32, 48, 46, 44, 58, 32,
                        46, 20, 32, 16, 18, 20, 6, 32 }, ref shape);
                    dots.Add((new Vector2(32, 32), 7f));     // filled pupil
                    t = 3.6f;
                    break;
                case "camera":
                    Poly(new float[] { 12, 36, 17, 56, 56, 45, 51, 25, 12, 36 }, ref shape);
                    Poly(new float[] { 56, 45, 61, 43.5f }, ref shape);
                    dots.Add((new Vector2(44f, 39f), 5.2f));
                    Poly(new float[] { 26, 31, 24, 16, 9, 16 }, ref shape);
                    Poly(new float[] { 7, 6, 7, 26 }, ref shape);
                    t = 3f; break;
                case "photo":
                    Poly(new float[] { 8, 14, 56, 14, 56, 44, 8, 44, 8, 14 }, ref shape);
                    Poly(new float[] { 20, 44, 24, 52, 40, 52, 44, 44 }, ref shape);
                    circles.Add((new Vector2(32, 29), 9f));
                    t = 3.6f; break;
                case "image":
                    Poly(new float[] { 8, 12, 56, 12, 56, 52, 8, 52, 8, 12 }, ref shape);
                    Poly(new float[] { 8, 20, 24, 36, 36, 24, 46, 34, 56, 24 }, ref shape);
                    dots.Add((new Vector2(44f, 42f), 4f));
                    t = 3.6f; break;
                case "zoom":
                    // magnifier: ring, handle and a plus inside the ring
                    circles.Add((new Vector2(27f, 37f), 15f));
                    Poly(new float[] { 38, 26, 53, 11 }, ref shape);
                    Poly(new float[] { 20, 37, 34, 37 }, ref shape); Poly(new float[] { 27, 30, 27, 44 }, ref shape);
                    t = 4f; break;
                case "grid":
                    Poly(new float[] { 10, 10, 28, 10, 28, 28, 10, 28, 10, 10 }, ref shape);
                    Poly(new float[] { 36, 10, 54, 10, 54, 28, 36, 28, 36, 10 }, ref shape);
                    Poly(new float[] { 10, 36, 28, 36, 28, 54, 10, 54, 10, 36 }, ref shape);
                    Poly(new float[] { 36, 36, 54, 36, 54, 54, 36, 54, 36, 36 }, ref shape);
                    t = 3.6f; break;
                case "bell":
                    Poly(new float[] { 16, 20, 18, 38, 24, 48, 32, 51, 40, 48, 46, 38, 48, 20, 52, 16, 12, 16, 16, 20 }, ref shape);
                    dots.Add((new Vector2(32, 9), 4.5f));
                    t = 3.8f; break;
                case "power":
                    Arc(shape.segs, 32, 30, 19, -50, 230); Poly(new float[] { 32, 54, 32, 32 }, ref shape);
                    t = 4.4f; break;
                case "patrol":
                    Arc(shape.segs, 32, 24, 21, 20, 160, 14);
                    Poly(new float[] { 12, 31, 8, 21 }, ref shape); Poly(new float[] { 12, 31, 22, 27 }, ref shape);
                    Poly(new float[] { 52, 31, 56, 21 }, ref shape); Poly(new float[] { 52, 31, 42, 27 }, ref shape);
                    dots.Add((new Vector2(32, 22), 5f));
                    t = 3.8f; break;
                case "moon":
                    Arc(shape.segs, 32, 32, 20, 60, 300, 18); Arc(shape.segs, 44, 32, 14, 110, 250, 10);
                    t = 3.8f; break;
                case "trash":
                    Poly(new float[] { 12, 48, 52, 48 }, ref shape); Poly(new float[] { 26, 48, 26, 54, 38, 54, 38, 48 }, ref shape);
                    Poly(new float[] { 17, 48, 21, 10, 43, 10, 47, 48 }, ref shape);
                    Poly(new float[] { 28, 40, 28, 18 }, ref shape); Poly(new float[] { 36, 40, 36, 18 }, ref shape);
                    t = 3.6f; break;
                case "shield":
                    Poly(new float[] { 32, 56, 12, 48, 13, 28, 20, 16, 32, 8, 44, 16, 51, 28, 52, 48, 32, 56 }, ref shape);
                    Poly(new float[] { 24, 32, 30, 26, 41, 38 }, ref shape);
                    t = 3.6f; break;
                case "user":
                    circles.Add((new Vector2(32, 42), 10f));
                    Poly(new float[] { 12, 10, 15, 21, 24, 28, 40, 28, 49, 21, 52, 10 }, ref shape);
                    t = 3.8f; break;
                case "motion":
                    dots.Add((new Vector2(36, 52), 5f));
                    Poly(new float[] { 34, 44, 28, 28, 18, 14 }, ref shape);
                    Poly(new float[] { 28, 28, 40, 18, 44, 8 }, ref shape);
                    Poly(new float[] { 30, 40, 42, 36, 48, 42 }, ref shape);
                    Poly(new float[] { 30, 40, 20, 36, 14, 40 }, ref shape);
                    t = 3.8f; break;
                case "pin":
                    circles.Add((new Vector2(32, 40), 10f));
                    Poly(new float[] { 24, 34, 32, 10, 40, 34 }, ref shape);
                    t = 3.8f; break;
                case "play":
                    Poly(new float[] { 20, 12, 50, 32, 20, 52, 20, 12 }, ref shape);
                    break;
                default: dots.Add((new Vector2(31.5f, 31.5f), 20f)); break;
            }
            float[] res = new float[sz * sz];
            float px = 64f / sz;
            for (int py = 0; py < sz; py++)
                for (int x = 0; x < sz; x++)
                {
                    // px is design units per output pixel, so each sample point is a pixel centre
                    // mapped into 0..64 units. At sz 64 the sample lands exactly on (x, py); at sz
                    // 32 it lands on (2x + 0.5, 2py + 0.5).
                    Vector2 p = new Vector2((x + 0.5f) * px - 0.5f, (py + 0.5f) * px - 0.5f);
                    float sd;
                    if (gear)
                    {
                        float gx = p.x - 31.5f, gy = p.y - 31.5f;
                        float gr = Mathf.Sqrt(gx * gx + gy * gy);
                        // Eight teeth come from cos(8θ). rr is 1 where the cosine is at least
                        // about 0.68 and 0 where it is at most 0.35, so the outer radius moves
                        // between 21 and 28. Multiplying by the second coverage term cuts a hole
                        // of radius 8.5 in the centre.
                        float rr = Mathf.Clamp01((Mathf.Cos(Mathf.Atan2(gy, gx) * 8f) - 0.35f) * 3f);
                        sd = Mathf.Clamp01((21f + 7f * rr - gr) / px + 0.5f)
                           * Mathf.Clamp01((gr - 8.5f) / px + 0.5f);        // toothed ring with a centre hole
                    }
                    else
                    {
                        // Each primitive scores how far the point lies inside it: t − distance for
                        // segments, t − |distance − r| for rings, and r − distance for dots. The
                        // maximum unites them, and clamp(best / px + 0.5) gives a one-pixel
                        // antialias band; at px 1, a point exactly t from a segment gets 0.5.
                        float best = -99f;
                        foreach (var (a, b) in shape.segs) best = Mathf.Max(best, t - SegDist(p, a, b));
                        foreach (var (c, r) in circles) best = Mathf.Max(best, t - Mathf.Abs(Vector2.Distance(p, c) - r));
                        foreach (var (c, r) in dots) best = Mathf.Max(best, r - Vector2.Distance(p, c));
                        sd = Mathf.Clamp01(best / px + 0.5f);
                    }
                    res[py * sz + x] = sd;
                }
            return res;
        }

        static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            // The projection of p onto the segment is clamped to 0..1. Example: a = (0,0) and b =
            // (10,0) give distance 5 for p = (0,5) (k = 0), and √34 ≈ 5.83 for p = (15,3) (k
            // clamped to 1). A segment with both ends at one point falls back to the distance to
            // a.
            Vector2 ba = b - a;
            float h = ba.sqrMagnitude;
            if (h < 0.0001f) return Vector2.Distance(p, a);
            float k = Mathf.Clamp01(Vector2.Dot(p - a, ba) / h);
            return Vector2.Distance(p, a + ba * k);
        }
    }
}
