/*
 * Paints a small cabinet attract texture in memory and uploads it once. It lays down a striped
 * background, then nested bordered rectangles, two hollow corner squares and a centered title and
 * subtitle in a 3×5 bitmap font. Every shape goes through Fill, which clips to the texture, and
 * later fills overwrite earlier ones, so the call order sets the layering. Row 0 is the bottom of
 * the image, so larger y sits higher.
 */
using UnityEngine;

namespace ScheduleIArcade.Utils;

/// <summary>Generated compact cabinet attract art used until optional cabinet bundle art exists.</summary>
internal static class ArcadeAttractScreenFactory
{
    private static readonly Color32 Background = new(5, 8, 26, 255);
    private static readonly Color32 Panel = new(12, 20, 62, 255);
    private static readonly Color32 White = new(244, 248, 255, 255);

    public static Texture2D Create(string name, int width, int height, string title, string subtitle, Color32 accent, Color32 accent2)
    {
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            name = name,
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };
        var pixels = new Color32[width * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Stripes follow lines of constant x + 2y and switch color every 11 steps. At y =
                // 0, x 0..10 get Background and x 11..21 get Panel; at x = 0 the switch comes at y
                // = 6, since 12 / 11 = 1.
                var checker = ((x + (y * 2)) / 11) % 2 == 0;
                pixels[(y * width) + x] = checker ? Background : Panel;
            }
        }
        // The accent fill, then Background inset 3 px further, leaves a 3 px accent ring. The
        // Panel fill then leaves a Background gap of 3 px at the sides and 5 px top and bottom.
        // Below 4 px wide the sizes go negative and Fill draws nothing.
        Fill(pixels, width, height, 2, 2, width - 4, height - 4, accent);
        Fill(pixels, width, height, 5, 5, width - 10, height - 10, Background);
        Fill(pixels, width, height, 8, 10, width - 16, height - 20, Panel);
        Fill(pixels, width, height, 9, height - 15, width - 18, 3, accent2);
        // Each 18×18 corner square is hollowed by the 10×10 Background fill 4 px inside it,
        // leaving a 4 px ring.
        Fill(pixels, width, height, 13, 16, 18, 18, accent);
        Fill(pixels, width, height, width - 31, 16, 18, 18, accent2);
        Fill(pixels, width, height, 17, 20, 10, 10, Background);
        Fill(pixels, width, height, width - 27, 20, 10, 10, Background);

        // Titles of up to 8 characters use scale 3, at most 93 px wide (8 × 4 × 3 − 3); longer
        // titles drop to scale 2.
        var titleScale = title.Length <= 8 ? 3 : 2;
        DrawTextCentered(pixels, width, height, title, height - 30, titleScale, White);
        DrawTextCentered(pixels, width, height, subtitle, 7, 2, accent);
        texture.SetPixels32(pixels);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return texture;
    }

    private static void Fill(Color32[] pixels, int width, int height, int x, int y, int fillWidth, int fillHeight, Color32 color)
    {
        // Clamping turns off-texture or negative-size rectangles into empty loops instead of
        // out-of-range writes.
        var left = Mathf.Clamp(x, 0, width);
        var right = Mathf.Clamp(x + fillWidth, 0, width);
        var bottom = Mathf.Clamp(y, 0, height);
        var top = Mathf.Clamp(y + fillHeight, 0, height);
        for (var row = bottom; row < top; row++)
        {
            var rowStart = row * width;
            for (var column = left; column < right; column++) pixels[rowStart + column] = color;
        }
    }

    private static void DrawTextCentered(Color32[] pixels, int width, int height, string text, int y, int scale, Color32 color)
    {
        // Integer halving centers the text; text wider than the texture gets a negative start and
        // is clipped by Fill.
        DrawText(pixels, width, height, text, (width - TextWidth(text, scale)) / 2, y, scale, color);
    }

    /// <summary>
    /// Each glyph is 3 columns plus a 1-column gap; the trailing gap is dropped, and empty text
    /// gives 0.
    /// </summary>
    private static int TextWidth(string text, int scale) => Mathf.Max(0, (text.Length * 4 * scale) - scale);

    private static void DrawText(Color32[] pixels, int width, int height, string text, int x, int y, int scale, Color32 color)
    {
        var cursor = x;
        foreach (var raw in text)
        {
            var glyph = Glyph(char.ToUpperInvariant(raw));
            for (var row = 0; row < 5; row++)
            {
                for (var column = 0; column < 3; column++)
                {
                    // Glyph strings are 15 characters, row-major, 3 per row; glyph row 0 is drawn
                    // highest, at y + 4 × scale.
                    if (glyph[(row * 3) + column] == '1') Fill(pixels, width, height, cursor + (column * scale), y + ((4 - row) * scale), scale, scale, color);
                }
            }
            cursor += 4 * scale;
        }
    }

    /// <summary>
    /// Characters not listed map to a blank pattern, so they still advance the cursor and leave a
    /// gap.
    /// </summary>
    private static string Glyph(char character) => character switch
    {
        'A' => "010101111101101", 'B' => "110101110101110", 'C' => "111100100100111",
        'D' => "110101101101110", 'E' => "111100110100111", 'F' => "111100110100100",
        'G' => "111100101101111", 'I' => "111010010010111", 'K' => "101101110101101",
        'L' => "100100100100111", 'M' => "101111111101101", 'N' => "101111111111101",
        'O' => "111101101101111", 'P' => "110101110100100", 'R' => "110101110101101",
        'S' => "111100111001111", 'T' => "111010010010010", 'V' => "101101101101010",
        'Y' => "101101010010010", '0' => "111101101101111", '1' => "010110010010111",
        '2' => "111001111100111", '$' => "011110011001110", '-' => "000000111000000",
        ' ' => "000000000000000", _ => "000000000000000"
    };
}
