/*
 * Holds a Color32 array the size of its texture: games fill it with Clear, Fill and Text, then
 * Upload copies it into the texture in one call. Pixel (x, y) lives at index y * Width + x. Fill
 * clips every rectangle to the canvas, so drawing partly or fully off the canvas is harmless. Text
 * builds each character out of Fill calls.
 */
using UnityEngine;

namespace ScheduleIArcade.Games;

/// <summary>A row-major pixel buffer (row 0 at the bottom, as textures count) that the cabinet games draw into.</summary>
internal sealed class PixelCanvas
{
    public readonly int Width;
    public readonly int Height;
    public readonly Color32[] Pixels;
    public readonly Texture2D Texture;

    public PixelCanvas(string name, int width, int height)
    {
        Width = width;
        Height = height;
        // Sized width*height so Upload's SetPixels32 gets exactly one colour per texel.
        Pixels = new Color32[width * height];
        Texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            name = name,
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };
    }

    public void Clear(Color32 color) => System.Array.Fill(Pixels, color);

    /// <summary>Clipped to the canvas.</summary>
    public void Fill(int x, int y, int w, int h, Color32 color)
    {
        // Clipping bounds the loops. For example, Fill(-2, 5, 4, 3) on a 114-wide canvas covers
        // only columns 0 and 1. A zero or negative width or height leaves the loops empty.
        int x0 = Mathf.Max(0, x), x1 = Mathf.Min(Width, x + w), y0 = Mathf.Max(0, y), y1 = Mathf.Min(Height, y + h);
        for (int row = y0; row < y1; row++)
            for (int col = x0; col < x1; col++)
                Pixels[row * Width + col] = color;
    }

    /// <summary>Digits and a few letters in a 3x5 font; x, y is the lower-left corner.</summary>
    public void Text(string text, int x, int y, int scale, Color32 color)
    {
        // Each glyph is 15 characters read row by row, three per row, with its first row drawn
        // highest. Characters missing from the table draw nothing but still take up space.
        foreach (var c in text)
        {
            var glyph = Glyph(char.ToUpperInvariant(c));
            for (int row = 0; row < 5; row++)
                for (int col = 0; col < 3; col++)
                    if (glyph[row * 3 + col] == '1') Fill(x + col * scale, y + (4 - row) * scale, scale, scale, color);
            // Advances 4 cells per character: 3 for the glyph and 1 gap, each scale pixels wide.
            x += 4 * scale;
        }
    }

    /// <summary>
    /// Counts the gaps between characters but not after the last, and returns 0 for an empty
    /// string. For example, "PAUSED" at scale 2 gives 6*4*2-2 = 46.
    /// </summary>
    public static int TextWidth(string text, int scale) => Mathf.Max(0, text.Length * 4 * scale - scale);

    public void Upload()
    {
        Texture.SetPixels32(Pixels);
        // Updates the GPU copy without building mipmaps and keeps the pixels readable for the next
        // upload.
        Texture.Apply(false, false);
    }

    private static string Glyph(char c) => c switch
    {
        '0' => "111101101101111", '1' => "010110010010111", '2' => "111001111100111", '3' => "111001111001111",
        '4' => "101101111001001", '5' => "111100111001111", '6' => "111100111101111", '7' => "111001001001001",
        '8' => "111101111101111", '9' => "111101111001111", 'A' => "010101111101101", 'C' => "111100100100111",
        'E' => "111100110100111", 'G' => "111100101101111", 'K' => "101101110101101", 'L' => "100100100100111",
        'M' => "101111111101101", 'N' => "101111111111101", 'O' => "111101101101111", 'P' => "110101110100100",
        'R' => "110101110101101", 'S' => "111100111001111", 'U' => "101101101101111", 'V' => "101101101101010",
        'W' => "101101111111101", 'Y' => "101101010010010", 'I' => "111010010010111", 'D' => "110101101101110",
        'T' => "111010010010010", 'H' => "101101111101101", '>' => "100010001010100", ':' => "000010000010000",
        _ => "000000000000000"
    };
}
