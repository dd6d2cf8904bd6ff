/*
 * Wraps a Doom session from DoomCabinetModBridge as an arcade game. Initialize asks the bridge for
 * a session and a 640x400 RGBA32 texture. Start starts the session, and Tick copies each frame it
 * returns into that texture. If creation, start or any tick fails, the session is disposed and a
 * TestPatternArcadeGame takes over. From then on ScreenTexture returns that test pattern's
 * texture, and Tick goes only to the test pattern. Dispose releases the session, the texture and
 * any test pattern.
 */
using MelonLoader;
using ScheduleIArcade.Services;
using UnityEngine;

namespace ScheduleIArcade.Games;

/// <summary>
/// A Doom cabinet: runs the Doom TV mod's runtime through DoomCabinetModBridge and shows each of its
/// 640x400 RGBA frames. Without the mod (or when its runtime fails) the cabinet runs in test mode:
/// the test pattern.
/// </summary>
internal sealed class ExternalDoomArcadeGame : IArcadeGame
{
    internal const int FrameWidth = 640;
    internal const int FrameHeight = 400;

    private readonly DoomCabinetEdition _edition;
    private DoomCabinetModBridge.Session? _session;
    private Texture2D? _texture;
    private TestPatternArcadeGame? _testMode;

    public ExternalDoomArcadeGame(DoomCabinetEdition edition) => _edition = edition;

    public string Id => _edition == DoomCabinetEdition.Doom1 ? "doom1" : "doom2";
    public string DisplayName => _edition == DoomCabinetEdition.Doom1 ? "Doom I" : "Doom II";
    public Texture? ScreenTexture => _testMode != null ? _testMode.ScreenTexture : _texture;
    internal bool InTestMode => _testMode != null;
    internal string Detail { get; private set; } = string.Empty;

    public void Initialize()
    {
        // Makes repeat calls do nothing once either the texture or the test mode exists, so a
        // second Initialize never creates a second session.
        if (_texture != null || _testMode != null) return;
        // A true result with no session is handled as a failure too, so later code can rely on the
        // session and the texture both being set.
        if (!DoomCabinetModBridge.TryCreate(_edition, out _session, out var detail) || _session == null)
        {
            EnterTestMode(detail);
            return;
        }
        _texture = new Texture2D(FrameWidth, FrameHeight, TextureFormat.RGBA32, false)
        {
            name = "ScheduleIArcade_" + Id,
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };
    }

    public void Start()
    {
        // When the session fails to start, the cabinet falls back here. The following line then
        // also starts the test pattern, whether it was just entered or came from a failed
        // Initialize.
        if (_session != null && !_session.Start(out var detail)) EnterTestMode(detail);
        _testMode?.Start();
    }

    public void Tick(float deltaTime)
    {
        if (_testMode != null)
        {
            _testMode.Tick(deltaTime);
            return;
        }
        if (_session == null || _texture == null) return;
        // Any failed tick drops the session for good; the cabinet stays in test mode until it is
        // disposed.
        if (!_session.TryTick(out var frame, out var detail))
        {
            EnterTestMode(detail);
            return;
        }
        // A tick without a new frame keeps the last one on screen.
        if (frame == null) return;
        _texture.LoadRawTextureData(frame);
        // Uploads to the GPU without rebuilding mipmaps (the texture has none) and leaves the
        // pixel data readable for the next upload.
        _texture.Apply(false, false);
    }

    public void Stop() { }

    public void Dispose()
    {
        _session?.Dispose();
        _session = null;
        if (_texture != null) Object.Destroy(_texture);
        _texture = null;
        _testMode?.Dispose();
        _testMode = null;
    }

    private void EnterTestMode(string detail)
    {
        // Keeps the failure text for callers reading Detail.
        Detail = detail;
        MelonLogger.Warning($"{DisplayName} cabinet runs in TEST MODE: {detail}");
        // The session is disposed before the test pattern replaces it, so Tick's null check on
        // _session stops further calls into it.
        _session?.Dispose();
        _session = null;
        _testMode = new TestPatternArcadeGame();
        _testMode.Initialize();
    }
}
