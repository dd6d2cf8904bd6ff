/*
 * Builds white, alpha-only UI sprites at runtime and loads PNG icons embedded in the assembly, so
 * a UI graphic's colour tints them. Each public getter first returns its cached sprite if Alive
 * confirms that the sprite and its texture still exist. Otherwise it fills a Color32 array using
 * the coverage helpers (InsideRounded, RoundedDistance, RoundedCoverage) and hands it to Make,
 * which goes through MakeTexture and CreateSprite. CreateSprite reads the pixels-per-unit set by
 * Configure at build time, so a later Configure clears the caches and forces a rebuild. All caches
 * are static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace TheRegulars.Phone
{
    // Procedural UI drawing: a 9-slice sprite cached per rounded radius (and per outline
    // thickness), a shared circle texture, a soft shadow, and embedded icon sprites cached by
    // name. Curved edges are 4x4 supersampled.
    internal static class Sprites
    {
        /// <summary>
        /// Icon names are joined to this prefix and ".png" to form the manifest resource name, e.g.
        /// "back" becomes "TheRegulars.Icons.back.png".
        /// </summary>
        private const string IconPrefix = "TheRegulars.Icons.";
        private const int CircleSize = 64;
        private const int ShadowSize = 64;
        private const int ShadowBlur = 16;

        /// <summary>
        /// Keyed by the clamped radius, 1..64.
        /// </summary>
        private static readonly Dictionary<int, Sprite> RoundedCache = new Dictionary<int, Sprite>();
        /// <summary>
        /// Keyed by radius * 100 + thickness. Thickness is clamped to at most radius (at most 64),
        /// so it never reaches 100 and keys cannot collide; e.g. radius 12, thickness 2 gives 1202.
        /// </summary>
        private static readonly Dictionary<int, Sprite> OutlineCache = new Dictionary<int, Sprite>();
        /// <summary>
        /// Case-insensitive, so "Info" and "info" share one sprite.
        /// </summary>
        private static readonly Dictionary<string, Sprite> IconCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds names whose resource was absent, undecodable or threw while loading; later calls
        /// return null without retrying. Configure does not clear it.
        /// </summary>
        private static readonly HashSet<string> MissingIcons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static Texture2D _circleTexture;
        private static Sprite _circle;
        private static Sprite _pill;
        private static Sprite _shadow;
        /// <summary>
        /// Default used until Configure supplies the canvas value.
        /// </summary>
        private static float _pixelsPerUnit = 100f;

        // Sprites are built at the canvas's reference pixels-per-unit. A changed value drops
        // every sprite cache; matching a value that has not changed is a no-op and keeps them.
        internal static void Configure(float referencePixelsPerUnit)
        {
            // The negated comparison also rejects NaN, zero and negative values; differences under
            // 0.01 count as unchanged.
            if (!(referencePixelsPerUnit > 0f) || Mathf.Abs(referencePixelsPerUnit - _pixelsPerUnit) < 0.01f)
            {
                return;
            }

            _pixelsPerUnit = referencePixelsPerUnit;
            // Cleared sprites are only dropped from the caches, not destroyed; the next getter
            // call rebuilds them at the new scale.
            RoundedCache.Clear();
            OutlineCache.Clear();
            IconCache.Clear();
            _circleTexture = null;
            _circle = null;
            _pill = null;
            _shadow = null;
        }

        internal static Sprite Rounded(int radius)
        {
            // Out-of-range radii are clamped rather than rejected, so Rounded(0) gives the
            // 1px-radius sprite and Rounded(100) the 64px one.
            radius = Mathf.Clamp(radius, 1, 64);
            if (RoundedCache.TryGetValue(radius, out var cached) && Alive(cached))
            {
                return cached;
            }

            // Two corners of radius pixels plus a 2px middle. With the border set to radius on all
            // sides, only that middle stretches when the 9-slice is resized; radius 16 gives a
            // 34x34 texture.
            var size = radius * 2 + 2;
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    pixels[y * size + x] = White(RoundedCoverage(x, y, size, size, radius));
                }
            }

            var sprite = Make("Rounded" + radius, pixels, size, size, new Vector4(radius, radius, radius, radius));
            RoundedCache[radius] = sprite;
            return sprite;
        }

        internal static Sprite RoundedOutline(int radius, int thickness = 1)
        {
            radius = Mathf.Clamp(radius, 1, 64);
            // Insetting the inner rectangle by thickness, with corner radius radius - thickness,
            // keeps the stroke width constant around the curve. When thickness equals radius, the
            // inner corner is square.
            thickness = Mathf.Clamp(thickness, 1, radius);
            var key = radius * 100 + thickness;
            if (OutlineCache.TryGetValue(key, out var cached) && Alive(cached))
            {
                return cached;
            }

            var size = radius * 2 + 2;
            var inner = Mathf.Max(0f, radius - thickness);
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    int hits = 0;
                    // 4x4 supersample so the stroke edge is antialiased, not stair-stepped
                    for (var sy = 0; sy < 4; sy++)
                    {
                        for (var sx = 0; sx < 4; sx++)
                        {
                            var px = x + (sx + 0.5f) / 4f;
                            var py = y + (sy + 0.5f) / 4f;
                            // A subsample counts only if it lies inside the outer rounded rect and
                            // outside the inner one, so hits/16 is the stroke's coverage of the
                            // pixel.
                            if (InsideRounded(px, py, 0f, 0f, size, size, radius) &&
                                !InsideRounded(px, py, thickness, thickness, size - thickness, size - thickness, inner))
                            {
                                hits++;
                            }
                        }
                    }

                    // Scales hits to 0..255; 8 of 16 gives 127.5, which rounds to 128.
                    pixels[y * size + x] = White((byte)Mathf.RoundToInt(hits * 255f / 16f));
                }
            }

            var sprite = Make("Outline" + key, pixels, size, size, new Vector4(radius, radius, radius, radius));
            OutlineCache[key] = sprite;
            return sprite;
        }

        internal static Sprite Circle()
        {
            // Alive also fails while the field is still null, so the first call falls through to
            // building.
            if (Alive(_circle))
            {
                return _circle;
            }

            var texture = CircleTexture();
            // With a zero border the whole circle scales, so a non-square rect gives an ellipse.
            _circle = CreateSprite("Circle", texture, Vector4.zero);
            return _circle;
        }

        internal static Sprite Pill()
        {
            if (Alive(_pill))
            {
                return _pill;
            }

            var texture = CircleTexture();
            // Shares the circle texture. A 31px border on the 64px texture leaves a 2px centre
            // band to stretch, so a wide rect becomes a capsule with round ends.
            _pill = CreateSprite("Pill", texture, new Vector4(31, 31, 31, 31));
            return _pill;
        }

        internal static Sprite Shadow()
        {
            if (Alive(_shadow))
            {
                return _shadow;
            }

            const int size = ShadowSize;
            const float blur = ShadowBlur;
            // With a 64px texture and a 16px inset, the inner rect is 32x32 with corner radius 16,
            // so the solid core is a disc of radius 16 around the centre.
            const float radius = ShadowBlur;
            var pixels = new Color32[size * size];
            var left = blur;
            var top = blur;
            var right = size - blur;
            var bottom = size - blur;
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var px = x + 0.5f;
                    var py = y + 0.5f;
                    // Distance beyond the core's edge; negative inside it.
                    var distance = RoundedDistance(px, py, left, top, right, bottom, radius);
                    float alpha;
                    if (distance <= 0f)
                    {
                        alpha = 1f;
                    }
                    else
                    {
                        // Linear falloff over blur pixels, then smoothstep (3a² − 2a³) to soften
                        // both ends. A pixel 24px from the centre is 8px out: 1 − 8/16 = 0.5,
                        // smoothstep keeps 0.5, and the alpha byte is 128. At 32px or more, alpha
                        // is 0.
                        alpha = Mathf.Clamp01(1f - distance / blur);
                        alpha = alpha * alpha * (3f - 2f * alpha);
                    }

                    pixels[y * size + x] = White((byte)Mathf.RoundToInt(alpha * 255f));
                }
            }

            // Uses the same 31px border as Pill, so the shadow stretches under any rect size while
            // keeping soft corners.
            _shadow = Make("Shadow", pixels, size, size, new Vector4(31, 31, 31, 31));
            return _shadow;
        }

        internal static Sprite Icon(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // A cached sprite whose texture has been destroyed is evicted and reloaded below.
            if (IconCache.TryGetValue(name, out var cached))
            {
                if (Alive(cached))
                {
                    return cached;
                }

                IconCache.Remove(name);
            }

            // Known failures short-circuit without touching the assembly again.
            if (MissingIcons.Contains(name))
            {
                return null;
            }

            try
            {
                using var stream = typeof(Sprites).Assembly.GetManifestResourceStream(IconPrefix + name + ".png");
                if (stream == null)
                {
                    MissingIcons.Add(name);
                    AppLog.Warn("Icon '" + name + "' is not embedded; it will be hidden.");
                    return null;
                }

                // Read may return fewer bytes than asked, so this loops until the buffer is full
                // or the stream ends.
                var bytes = new byte[stream.Length];
                var total = 0;
                while (total < bytes.Length)
                {
                    var read = stream.Read(bytes, total, bytes.Length - total);
                    if (read <= 0)
                    {
                        break;
                    }

                    total += read;
                }

                // LoadImage resizes the texture to the PNG's dimensions, so the 2x2 size given
                // here does not persist.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true);
                if (!ImageConversion.LoadImage(texture, bytes))
                {
                    // On a failed decode the texture is destroyed and the name joins MissingIcons,
                    // so the warning is logged once.
                    UnityEngine.Object.Destroy(texture);
                    MissingIcons.Add(name);
                    AppLog.Warn("Icon '" + name + "' could not be decoded; it will be hidden.");
                    return null;
                }

                texture.name = "Reg_Icon_" + name;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Trilinear;
                // DontUnloadUnusedAsset keeps Resources.UnloadUnusedAssets from freeing the
                // texture while the static cache holds its sprite.
                texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                var sprite = CreateSprite("Icon_" + name, texture, Vector4.zero);
                IconCache[name] = sprite;
                return sprite;
            }
            catch (Exception exception)
            {
                // Any exception while reading or decoding is logged and the name treated as
                // missing, so the caller gets null instead of an exception.
                MissingIcons.Add(name);
                AppLog.Error("icon." + name, exception);
                return null;
            }
        }

        internal static bool Alive(Sprite sprite)
        {
            // Unity overloads == and the bool conversion so both report a destroyed engine object
            // as null/false. A sprite whose texture was destroyed also counts as dead, so callers
            // rebuild it.
            if (sprite == null || !sprite)
            {
                return false;
            }

            var texture = sprite.texture;
            return texture != null && texture;
        }

        private static Texture2D CircleTexture()
        {
            if (_circleTexture != null && _circleTexture)
            {
                return _circleTexture;
            }

            const int size = CircleSize;
            // For the 64px texture, 32 is both the centre coordinate and the circle's radius.
            var center = size / 2f;
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var dx = x + 0.5f - center;
                    var dy = y + 0.5f - center;
                    var distance = Mathf.Sqrt(dx * dx + dy * dy);
                    byte alpha;
                    // Pixels whose centre is more than 1.5px inside or outside the rim are fully
                    // in or out, so only the band around the rim is supersampled. The margin
                    // exceeds half a pixel diagonal (about 0.71), so no subsample of such a pixel
                    // can cross the rim.
                    if (distance <= center - 1.5f)
                    {
                        alpha = 255;
                    }
                    else if (distance >= center + 1.5f)
                    {
                        alpha = 0;
                    }
                    else
                    {
                        int hits = 0;
                        for (var sy = 0; sy < 4; sy++)
                        {
                            for (var sx = 0; sx < 4; sx++)
                            {
                                var px = x + (sx + 0.5f) / 4f - center;
                                var py = y + (sy + 0.5f) / 4f - center;
                                if (px * px + py * py <= center * center)
                                {
                                    hits++;
                                }
                            }
                        }

                        alpha = (byte)Mathf.RoundToInt(hits * 255f / 16f);
                    }

                    pixels[y * size + x] = White(alpha);
                }
            }

            _circleTexture = MakeTexture("Circle", pixels, size, size);
            return _circleTexture;
        }

        private static byte RoundedCoverage(int x, int y, int w, int h, float r)
        {
            // A pixel lies in a corner zone only if it is within r of both a vertical and a
            // horizontal edge. Everywhere else the shape is solid, so supersampling is skipped.
            bool substantiallyX = x < r || x >= w - r;
            bool substantiallyY = y < r || y >= h - r;
            if (!substantiallyX || !substantiallyY)
            {
                return 255;
            }

            int hits = 0;
            for (var sy = 0; sy < 4; sy++)
            {
                for (var sx = 0; sx < 4; sx++)
                {
                    if (InsideRounded(x + (sx + 0.5f) / 4f, y + (sy + 0.5f) / 4f, 0f, 0f, w, h, r))
                    {
                        hits++;
                    }
                }
            }

            return (byte)Mathf.RoundToInt(hits * 255f / 16f);
        }

        private static bool InsideRounded(float px, float py, float x0, float y0, float x1, float y1, float r)
        {
            if (px < x0 || py < y0 || px > x1 || py > y1)
            {
                return false;
            }

            // A radius of 0 or less means a plain rectangle, which the outline's inner rect uses
            // when thickness equals radius.
            if (r <= 0f)
            {
                return true;
            }

            // Clamping the point into the rect shrunk by r finds the nearest corner-circle centre,
            // or the point itself on straight stretches (distance 0). The point is inside if it
            // lies within r of that centre.
            var cx = Mathf.Clamp(px, x0 + r, x1 - r);
            var cy = Mathf.Clamp(py, y0 + r, y1 - r);
            var dx = px - cx;
            var dy = py - cy;
            return dx * dx + dy * dy <= r * r;
        }

        private static float RoundedDistance(float px, float py, float x0, float y0, float x1, float y1, float r)
        {
            // Same nearest-centre construction as InsideRounded but without the bounds test, so
            // any point inside the shrunken rect yields −r; only the sign and distance past the
            // edge matter to Shadow.
            var cx = Mathf.Clamp(px, x0 + r, x1 - r);
            var cy = Mathf.Clamp(py, y0 + r, y1 - r);
            var dx = px - cx;
            var dy = py - cy;
            return Mathf.Sqrt(dx * dx + dy * dy) - r;
        }

        private static Color32 White(byte alpha)
        {
            // White RGB lets a Graphic's colour set the tint, while this alpha only shapes
            // coverage.
            return new Color32(255, 255, 255, alpha);
        }

        private static Sprite Make(string name, Color32[] pixels, int width, int height, Vector4 border)
        {
            return CreateSprite(name, MakeTexture(name, pixels, width, height), border);
        }

        private static Texture2D MakeTexture(string name, Color32[] pixels, int width, int height)
        {
            // Mipmaps with trilinear filtering keep edges smooth when the sprite is drawn smaller
            // than its texture.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: true);
            texture.name = "Reg_" + name;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            texture.SetPixels32(pixels);
            // Uploads the pixels and mip levels; the texture stays CPU-readable.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            return texture;
        }

        private static Sprite CreateSprite(string name, Texture2D texture, Vector4 border)
        {
            // Pivot at the centre, pixels-per-unit as set by Configure at creation time, no
            // extrusion, a full-rect mesh, and the given border as 9-slice insets in pixels.
            var sprite = Sprite.Create(texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                _pixelsPerUnit,
                0,
                SpriteMeshType.FullRect,
                border);
            sprite.name = "Reg_" + name;
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }
    }
}
