/*
 * Builds one 512×512 point-filtered cabinet texture from flat rectangles. It first fills a noisy
 * metal background with seam lines. It then draws five framed panels at fixed positions: two
 * marquees, a hero panel, a control panel and a side panel, each decorated with flames, a helmet
 * shape, buttons, bays or rivets. The sequel flag swaps the palette from orange and red to greens
 * and shifts the flame heights. All drawing goes through Fill, which clips to the square, and row
 * 0 is the bottom of the texture.
 */
using UnityEngine;

namespace ScheduleIArcade.Utils;

/// <summary>512px generated vector-style cabinet art so Doom games do not reuse Idlescape textures.</summary>
internal static class DoomCabinetTextureFactory
{
    private const int Size = 512;
    private static readonly Color32 Ink = new(10, 8, 7, 255);
    private static readonly Color32 Bone = new(235, 196, 120, 255);
    private static readonly Color32 Orange = new(255, 100, 24, 255);
    private static readonly Color32 Ember = new(204, 34, 18, 255);
    private static readonly Color32 Steel = new(39, 42, 45, 255);
    private static readonly Color32 SteelLight = new(83, 88, 90, 255);

    public static Texture2D Create(string name, bool sequel)
    {
        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
        {
            name = name,
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };
        var pixels = new Color32[Size * Size];
        // This wash is the base color that FillMetal jitters per pixel.
        var wash = sequel ? new Color32(24, 37, 35, 255) : new Color32(47, 24, 15, 255);
        FillMetal(pixels, wash, sequel);
        var title = sequel ? "DOOM II" : "DOOM I";
        var glow = sequel ? new Color32(115, 235, 117, 255) : Orange;
        var edge = sequel ? new Color32(36, 123, 61, 255) : Ember;
        // The panel rectangles are fixed in texture space. The second marquee is drawn last, so
        // where it overlaps the side panel (x 282–508, y 246–348) it covers it.
        DrawMarquee(pixels, 4, 400, 272, 105, title, glow, edge, sequel);
        DrawHeroPanel(pixels, 5, 150, 214, 225, title, glow, edge, sequel);
        DrawControlPanel(pixels, 280, 364, 228, 142, title, glow, edge, sequel);
        DrawSidePanel(pixels, 282, 6, 226, 348, title, glow, edge, sequel);
        DrawMarquee(pixels, 222, 246, 286, 102, title, glow, edge, sequel);
        texture.SetPixels32(pixels);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return texture;
    }

    private static void FillMetal(Color32[] pixels, Color32 wash, bool sequel)
    {
        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
            {
                // The masked value is 0..15, so each channel varies by −7..+8 around the wash. At
                // x = 2, y = 2, noise = 96 & 15 = 0. That pixel is not on a seam, so the first
                // palette gives r = 47 − 7 + 2 = 42, g = 17, b = 8.
                var noise = ((x * 17) + (y * 31) + ((x >> 3) * 13)) & 15;
                // Two-pixel Steel seams repeat every 42 columns and every 54 rows.
                var seam = x % 42 < 2 || y % 54 < 2;
                // Outside the sequel palette, red also gains y & 7, giving a repeating 8-row red
                // banding.
                var r = Mathf.Clamp(wash.r + noise - 7 + (sequel ? 0 : (y & 7)), 0, 255);
                var g = Mathf.Clamp(wash.g + noise - 7, 0, 255);
                var b = Mathf.Clamp(wash.b + noise - 7, 0, 255);
                pixels[(y * Size) + x] = seam ? Steel : new Color32((byte)r, (byte)g, (byte)b, 255);
            }
        }
    }

    private static void DrawMarquee(Color32[] pixels, int x, int y, int width, int height, string title, Color32 glow, Color32 edge, bool sequel)
    {
        Fill(pixels, x, y, width, height, Ink);
        Frame(pixels, x, y, width, height, edge, glow);
        DrawFlames(pixels, x + 8, y + 6, width - 16, height - 12, edge, glow, sequel);
    }

    private static void DrawHeroPanel(Color32[] pixels, int x, int y, int width, int height, string title, Color32 glow, Color32 edge, bool sequel)
    {
        Fill(pixels, x, y, width, height, new Color32(18, 12, 11, 255));
        Frame(pixels, x, y, width, height, edge, glow);
        DrawFlames(pixels, x + 5, y + 5, width - 10, height - 10, edge, glow, sequel);
        DrawDemonHelmet(pixels, x + width / 2, y + 112, sequel ? glow : Orange, edge);
        Rivets(pixels, x + 9, y + 9, width - 18, height - 18);
    }

    private static void DrawControlPanel(Color32[] pixels, int x, int y, int width, int height, string title, Color32 glow, Color32 edge, bool sequel)
    {
        Fill(pixels, x, y, width, height, Steel);
        Frame(pixels, x, y, width, height, edge, glow);
        for (var index = 0; index < 6; index++)
        {
            // Six 20 px buttons on a 34 px pitch; the last ends 212 px in, inside the 228 px
            // panel.
            var buttonX = x + 22 + (index * 34);
            Fill(pixels, buttonX, y + 32, 20, 20, Ink);
            // The 14×14 center sits 3 px inside the Ink square, leaving a 3 px dark ring, and
            // alternates edge and glow by index.
            Fill(pixels, buttonX + 3, y + 35, 14, 14, index % 2 == 0 ? edge : glow);
        }
    }

    private static void DrawSidePanel(Color32[] pixels, int x, int y, int width, int height, string title, Color32 glow, Color32 edge, bool sequel)
    {
        Fill(pixels, x, y, width, height, new Color32(18, 19, 20, 255));
        Frame(pixels, x, y, width, height, edge, glow);
        for (var slot = 0; slot < 5; slot++)
        {
            // Five bays on a 57 px pitch, each a 2 px glow line with an 8 px bar 11 px above it.
            // The helmet drawn afterwards covers the middle bays.
            var bayY = y + 31 + (slot * 57);
            Fill(pixels, x + 13, bayY, width - 26, 2, glow);
            Fill(pixels, x + 22, bayY + 11, width - 44, 8, sequel ? glow : Bone);
        }
        DrawDemonHelmet(pixels, x + width / 2, y + height / 2, sequel ? glow : Orange, edge);
        Rivets(pixels, x + 8, y + 8, width - 16, height - 16);
    }

    private static void DrawFlames(Color32[] pixels, int x, int y, int width, int height, Color32 ember, Color32 glow, bool sequel)
    {
        for (var tongue = 0; tongue < 15; tongue++)
        {
            // Multiplying by 31 modulo the width scatters the 15 tongues across the panel instead
            // of spacing them evenly.
            var tongueX = x + ((tongue * 31 + 9) % width);
            // Heights range 18..71. Tongue 0 is 18 px tall, or 29 px with the sequel offset of 11.
            var tongueHeight = 18 + ((tongue * 19 + (sequel ? 11 : 0)) % 54);
            var tongueWidth = 8 + ((tongue % 4) * 4);
            Fill(pixels, tongueX, y, tongueWidth, tongueHeight, ember);
            // The glow core is inset 2 px at the sides and 4 px at the bottom and is 10 px
            // shorter, leaving an ember rim of 2, 4 and 6 px. The Max keeps it at least 2 px wide.
            Fill(pixels, tongueX + 2, y + 4, Mathf.Max(2, tongueWidth - 4), tongueHeight - 10, glow);
        }
    }

    private static void DrawDemonHelmet(Color32[] pixels, int centerX, int centerY, Color32 eyeGlow, Color32 edge)
    {
        // Offsets are relative to the center with y growing upward, so the +50 pieces are the top
        // of the shape. It spans 124 px wide and from 67 px below to 60 px above the center.
        Fill(pixels, centerX - 62, centerY + 50, 28, 10, edge);
        Fill(pixels, centerX + 34, centerY + 50, 28, 10, edge);
        Fill(pixels, centerX - 46, centerY + 35, 92, 14, SteelLight);
        Fill(pixels, centerX - 56, centerY - 26, 112, 64, Steel);
        Fill(pixels, centerX - 44, centerY - 42, 88, 20, Steel);
        Fill(pixels, centerX - 34, centerY - 51, 68, 12, SteelLight);
        Fill(pixels, centerX - 43, centerY + 4, 36, 18, Ink);
        Fill(pixels, centerX + 7, centerY + 4, 36, 18, Ink);
        Fill(pixels, centerX - 36, centerY + 8, 23, 8, eyeGlow);
        Fill(pixels, centerX + 13, centerY + 8, 23, 8, eyeGlow);
        Fill(pixels, centerX - 30, centerY - 18, 60, 8, edge);
        Fill(pixels, centerX - 28, centerY - 55, 56, 4, Bone);
        for (var tooth = 0; tooth < 6; tooth++)
        {
            Fill(pixels, centerX - 26 + (tooth * 10), centerY - 67, 6, 14, Bone);
        }
    }

    private static void Rivets(Color32[] pixels, int x, int y, int width, int height)
    {
        // Top and bottom rows get a dot every 20 px, including offset 0. The side columns start at
        // +20, so the left corners are not drawn twice.
        for (var offset = x; offset <= x + width; offset += 20)
        {
            Dot(pixels, offset, y, Bone);
            Dot(pixels, offset, y + height, Bone);
        }
        for (var offset = y + 20; offset < y + height; offset += 20)
        {
            Dot(pixels, x, offset, Bone);
            Dot(pixels, x + width, offset, Bone);
        }
    }

    private static void Dot(Color32[] pixels, int x, int y, Color32 color)
    {
        // A 5×5 square centered on the given point.
        Fill(pixels, x - 2, y - 2, 5, 5, color);
    }

    private static void Frame(Color32[] pixels, int x, int y, int width, int height, Color32 outer, Color32 inner)
    {
        // The outer 5 px border covers all four sides. The inner 2 px line is drawn only once, 7
        // px above the bottom edge.
        Fill(pixels, x, y, width, 5, outer);
        Fill(pixels, x, y + height - 5, width, 5, outer);
        Fill(pixels, x, y, 5, height, outer);
        Fill(pixels, x + width - 5, y, 5, height, outer);
        Fill(pixels, x + 7, y + 7, width - 14, 2, inner);
    }

    private static void Fill(Color32[] pixels, int x, int y, int width, int height, Color32 color)
    {
        var left = Mathf.Clamp(x, 0, Size);
        var right = Mathf.Clamp(x + width, 0, Size);
        var bottom = Mathf.Clamp(y, 0, Size);
        var top = Mathf.Clamp(y + height, 0, Size);
        for (var row = bottom; row < top; row++)
        {
            for (var column = left; column < right; column++) pixels[(row * Size) + column] = color;
        }
    }

    private static void DrawTextCentered(Color32[] pixels, string text, int centerX, int y, int scale, Color32 color, int shadow)
    {
        // Each glyph is 5 columns plus a 1-column gap, minus the trailing gap; 7 characters at
        // scale 4 give 164 px.
        var width = (text.Length * 6 * scale) - scale;
        // The Ink shadow is drawn first, shifted right and down by shadow pixels, so the colored
        // pass lands on top of it.
        DrawText(pixels, text, centerX - width / 2 + shadow, y - shadow, scale, Ink);
        DrawText(pixels, text, centerX - width / 2, y, scale, color);
    }

    private static void DrawText(Color32[] pixels, string text, int x, int y, int scale, Color32 color)
    {
        var cursor = x;
        var entries = text.ToCharArray();
        // Characters are walked from last to first, and each glyph row is read right to left
        // through 4 − column. The text therefore comes out mirrored horizontally.
        for (var index = entries.Length - 1; index >= 0; index--)
        {
            var glyph = Glyph(char.ToUpperInvariant(entries[index]));
            for (var row = 0; row < 7; row++)
            {
                for (var column = 0; column < 5; column++)
                {
                    if (glyph[(row * 5) + (4 - column)] == '1') Fill(pixels, cursor + (column * scale), y + ((6 - row) * scale), scale, scale, color);
                }
            }
            cursor += 6 * scale;
        }
    }

    /// <summary>
    /// Each pattern is 35 characters, row-major, 5 per row and 7 rows; row 0 is drawn highest.
    /// Unlisted characters fall back to blank.
    /// </summary>
    private static string Glyph(char character) => character switch
    {
        'A' => "01110100011000111111100011000110001",
        'D' => "11110100011000110001100011000111110",
        'E' => "11111100001111010000100001000011111",
        'F' => "11111100001111010000100001000010000",
        'H' => "10001100011000111111100011000110001",
        'I' => "11111001000010000100001000010011111",
        'K' => "10001100101010011000101001001010001",
        'L' => "10000100001000010000100001000011111",
        'M' => "10001110111010110101100011000110001",
        'N' => "10001110011010110101100111000110001",
        'O' => "01110100011000110001100011000101110",
        'P' => "11110100011000111110100001000010000",
        'R' => "11110100011000111110101001001010001",
        'T' => "11111001000010000100001000010000100",
        'U' => "10001100011000110001100011000101110",
        'V' => "10001100011000110001100010101000100",
        ' ' => "00000000000000000000000000000000000",
        '1' => "00100011000010000100001000010001110",
        '2' => "01110100010000100010001000100011111",
        _ => "00000000000000000000000000000000000"
    };
}
