/*
 * Draws eight vertical colour bars into a 128x96 texture and moves an 8x8 checkered marker over
 * them with the arrow keys. Initialize creates the texture and the pixel buffer once. Start
 * centres the marker. Each Tick moves the marker, clamps it inside the screen and redraws every
 * pixel before uploading. A Tick before Initialize, or after Dispose, does nothing.
 */
using UnityEngine;

namespace ScheduleIArcade.Games;

/// <summary>
/// The stand-up cabinets' demo: colour bars with a white marker the arrow keys move, proof that the
/// screen, the session and the input are joined.
/// </summary>
internal sealed class TestPatternArcadeGame : IArcadeGame
{
    public const int Width = 128;
    public const int Height = 96;
    private const int MarkerSize = 8;
    private const float MarkerSpeed = 64f;

    private static readonly Color32[] Bars =
    {
        new(255, 255, 255, 255), new(255, 255, 0, 255), new(0, 255, 255, 255), new(0, 255, 0, 255),
        new(255, 0, 255, 255), new(255, 0, 0, 255), new(0, 0, 255, 255), new(16, 16, 16, 255)
    };

    private Texture2D? _texture;
    private Color32[]? _pixels;

    public string Id => "test_pattern";
    public string DisplayName => "Test Pattern";
    public Texture? ScreenTexture => _texture;
    public Vector2 Marker { get; private set; }

    public void Initialize()
    {
        if (_texture != null) return;
        _texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
        {
            name = "ScheduleIArcade_TestPattern",
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };
        _pixels = new Color32[Width * Height];
        Draw();
    }

    /// <summary>
    /// Centres the marker at (60, 44); without Start it stays at the lower-left corner.
    /// </summary>
    public void Start() => Marker = new Vector2((Width - MarkerSize) / 2f, (Height - MarkerSize) / 2f);

    public void Tick(float deltaTime)
    {
        if (_texture == null) return;
        var move = Vector2.zero;
        if (Input.GetKey(KeyCode.LeftArrow)) move.x -= 1f;
        if (Input.GetKey(KeyCode.RightArrow)) move.x += 1f;
        if (Input.GetKey(KeyCode.DownArrow)) move.y -= 1f;
        if (Input.GetKey(KeyCode.UpArrow)) move.y += 1f;
        // Each held axis moves 64 pixels per second, and opposite keys cancel. Pressing two axes
        // at once moves along both.
        var next = Marker + move * (MarkerSpeed * deltaTime);
        // Clamping to 0..120 and 0..88 keeps the whole marker inside the buffer. Draw writes its
        // 8x8 pixels without bounds checks.
        Marker = new Vector2(Mathf.Clamp(next.x, 0f, Width - MarkerSize), Mathf.Clamp(next.y, 0f, Height - MarkerSize));
        Draw();
    }

    public void Stop() { }

    public void Dispose()
    {
        if (_texture != null) Object.Destroy(_texture);
        _texture = null;
        _pixels = null;
    }

    private void Draw()
    {
        if (_texture == null || _pixels == null) return;
        // 128 / 8 gives 16-pixel bars; the Min keeps the index valid if the width did not divide
        // evenly.
        int barWidth = Width / Bars.Length;
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                _pixels[y * Width + x] = Bars[Mathf.Min(x / barWidth, Bars.Length - 1)];

        int mx = Mathf.RoundToInt(Marker.x), my = Mathf.RoundToInt(Marker.y);
        for (int y = my; y < my + MarkerSize; y++)
            for (int x = mx; x < mx + MarkerSize; x++)
                _pixels[y * Width + x] = (x - mx + y - my) % 2 == 0 ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 255);

        _texture.SetPixels32(_pixels);
        _texture.Apply(false, false);
    }
}
