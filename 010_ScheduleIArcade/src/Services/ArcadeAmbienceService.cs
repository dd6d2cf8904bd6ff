/*
 * Plays a looping ambience track inside the arcade room and decodes the WAV file itself.
 * Initialize attaches a fresh 2D AudioSource to the room instance and then makes the service's
 * single load attempt. Tick is meant to be called repeatedly; on each call it starts or stops the
 * source and sets its volume from the preferences, the inside-arcade callback and whether a clip
 * exists. LoadPcm16Wave walks the RIFF chunks with the little-endian readers and turns 16-bit
 * samples into a clip. Dispose stops playback and destroys the object and the clip, after which
 * every entry point returns early.
 */
using System;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using ScheduleIArcade.Configuration;
using ScheduleIArcade.Core;
using UnityEngine;

namespace ScheduleIArcade.Services;

/// <summary>
/// Plays the arcade ambience as an endless loop while the player is inside the arcade.
/// The source plays directly, without an audio mixer group.
/// </summary>
internal sealed class ArcadeAmbienceService : IDisposable
{
    /// <summary>
    /// Initialize destroys any child with this name under the room before creating a new one, so
    /// repeated setup leaves one ambience source.
    /// </summary>
    private const string AudioObjectName = "ARCADE_AMBIENCE_AUDIO";
    private const string ClipName = "ScheduleIArcade_Ambience";

    private readonly ArcadeLocationService _location;
    private readonly ArcadePreferences _preferences;
    /// <summary>
    /// Read on every Tick and once more when a clip finishes loading, so the service never tracks
    /// the player itself.
    /// </summary>
    private readonly Func<bool> _isInsideArcade;

    private GameObject? _audioObject;
    private AudioSource? _source;
    private AudioClip? _clip;
    /// <summary>
    /// Set before the file is checked, so a missing or broken file is tried once per service
    /// instance rather than every frame.
    /// </summary>
    private bool _loadAttempted;
    private bool _disposed;
    /// <summary>
    /// Keeps the previous decision so Tick logs only on changes; because it starts false, a first
    /// frame outside the arcade logs nothing.
    /// </summary>
    private bool _lastShouldPlay;

    public ArcadeAmbienceService(ArcadeLocationService location, ArcadePreferences preferences, Func<bool> isInsideArcade)
    {
        _location = location;
        _preferences = preferences;
        _isInsideArcade = isInsideArcade;
    }

    public void Initialize()
    {
        // With no room instance no source is created, and Tick returns early because _source is
        // null.
        if (_disposed || _location.RoomInstance == null)
        {
            return;
        }

        var parent = _location.RoomInstance.transform;
        var existing = parent.Find(AudioObjectName);
        if (existing != null)
        {
            UnityEngine.Object.Destroy(existing.gameObject);
        }

        _audioObject = new GameObject(AudioObjectName);
        _audioObject.transform.SetParent(parent, false);
        _audioObject.transform.localPosition = Vector3.zero;

        _source = _audioObject.AddComponent<AudioSource>();
        _source.playOnAwake = false;
        _source.loop = true;
        // Starts silent; Tick sets the real volume only while playback should happen.
        _source.volume = 0f;
        // A spatial blend of 0 makes the sound fully 2D, so its loudness does not depend on where
        // the listener stands.
        _source.spatialBlend = 0f;
        _source.dopplerLevel = 0f;

        // In Unity 0 is the highest priority and 256 is the lowest.
        _source.priority = 128;
        _source.bypassReverbZones = true;
        // On a repeated Initialize the load attempt is already spent, so this reuses the clip
        // decoded earlier; on the first call it is still null.
        _source.clip = _clip;

        LoadClipIfNeeded();
    }

    public void Tick()
    {
        if (_disposed || _source == null)
        {
            return;
        }

        if (!_loadAttempted)
        {
            LoadClipIfNeeded();
        }

        // All three conditions are read again on every call, so a changed preference, a changed
        // volume or leaving the room takes effect on the next Tick.
        var shouldPlay = _preferences.AmbienceEnabled && _isInsideArcade() && _clip != null;
        if (shouldPlay)
        {
            // No fade: steady arcade hum while inside.
            _source.volume = _preferences.AmbienceVolume;

            if (!_source.isPlaying)
            {
                _source.Play();
            }
        }
        else
        {
            if (_source.isPlaying)
            {
                _source.Stop();
            }

            _source.volume = 0f;
        }

        if (shouldPlay != _lastShouldPlay)
        {
            _lastShouldPlay = shouldPlay;
            MelonLogger.Msg(shouldPlay
                ? "Arcade ambience started (looping, no fade)."
                : "Arcade ambience stopped.");
        }
    }

    private void LoadClipIfNeeded()
    {
        if (_disposed || _loadAttempted)
        {
            return;
        }

        _loadAttempted = true;

        if (!File.Exists(ModPaths.AmbiencePath))
        {
            MelonLogger.Warning("Arcade ambience file is missing: " + ModPaths.AmbiencePath);
            return;
        }

        try
        {
            MelonLogger.Msg("Loading arcade ambience with direct PCM WAV decoder: " + ModPaths.AmbiencePath);
            _clip = LoadPcm16Wave(ModPaths.AmbiencePath);
            if (_clip == null)
            {
                MelonLogger.Warning("Arcade ambience WAV decoder returned no AudioClip.");
                return;
            }

            if (_source != null)
            {
                _source.clip = _clip;
                _source.loop = true;

                // Starts playback right away instead of waiting for the next Tick, using the same
                // preference and location conditions that Tick uses.
                if (_preferences.AmbienceEnabled && _isInsideArcade())
                {
                    _source.volume = _preferences.AmbienceVolume;
                    _source.Play();
                }
            }

            MelonLogger.Msg(
                $"Arcade ambience loaded with direct WAV decoder: '{Path.GetFileName(ModPaths.AmbiencePath)}' " +
                $"(90-second loop, volume={_preferences.AmbienceVolume:0.00}, no fade).");
        }
        catch (Exception ex)
        {
            // Decoder and Unity errors are logged and swallowed; the clip stays null, so Tick
            // keeps the source stopped.
            MelonLogger.Warning($"Could not load arcade ambience WAV: {ex}");
        }
    }

    /// <summary>
    /// Decodes a 16-bit PCM WAV file into an AudioClip by reading the RIFF chunks directly
    /// and converting the samples to normalized floats.
    /// </summary>
    private static AudioClip LoadPcm16Wave(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // 44 bytes is the smallest canonical header: the 12-byte RIFF header, a 24-byte fmt chunk
        // and the 8-byte data chunk header.
        if (bytes.Length < 44)
        {
            throw new InvalidDataException("WAV file is too short.");
        }
        // Only the tags at offsets 0 and 8 are checked; the RIFF size between them is not read.
        if (!MatchesAscii(bytes, 0, "RIFF") || !MatchesAscii(bytes, 8, "WAVE"))
        {
            throw new InvalidDataException("Ambience file is not a RIFF/WAVE file.");
        }

        // The chunk walk starts after the 12-byte RIFF header. Each chunk is a four-character id,
        // a little-endian 32-bit size and that many payload bytes.
        var cursor = 12;
        ushort audioFormat = 0;
        ushort channels = 0;
        int sampleRate = 0;
        ushort bitsPerSample = 0;
        var dataOffset = -1;
        var dataSize = 0;

        while (cursor + 8 <= bytes.Length)
        {
            var id = ReadAscii4(bytes, cursor);
            var chunkSize = ReadI32LE(bytes, cursor + 4);
            if (chunkSize < 0)
            {
                throw new InvalidDataException($"WAV chunk '{id}' has invalid size {chunkSize}.");
            }

            var payload = cursor + 8;
            // Written as payload > length - size so a huge size cannot overflow. Example: length
            // 100, payload 20, size 90 gives 20 > 10 and throws.
            if (payload > bytes.Length - chunkSize)
            {
                throw new EndOfStreamException($"WAV chunk '{id}' extends beyond the file.");
            }

            // Only the first 16 bytes of fmt are read: format at 0, channels at 2, sample rate at
            // 4, bits at 14. Any extension bytes are skipped along with the rest of the chunk.
            if (id == "fmt ")
            {
                if (chunkSize < 16)
                {
                    throw new InvalidDataException("WAV fmt chunk is too small.");
                }

                audioFormat = ReadU16LE(bytes, payload);
                channels = ReadU16LE(bytes, payload + 2);
                sampleRate = ReadI32LE(bytes, payload + 4);
                bitsPerSample = ReadU16LE(bytes, payload + 14);
            }
            else if (id == "data")
            {
                dataOffset = payload;
                dataSize = chunkSize;
                // The walk stops at the first data chunk. If fmt comes after it, fmt is never
                // read, and the format check below fails with format 0.
                break;
            }

            // Chunks are padded to an even length: a 17-byte chunk at payload 36 moves the cursor
            // to 36 + 17 + 1 = 54.
            cursor = payload + chunkSize + (chunkSize & 1);
        }

        // Zero here also covers a file with no fmt chunk.
        if (audioFormat != 1)
        {
            throw new InvalidDataException($"Only PCM WAV is supported; format={audioFormat}.");
        }
        if (channels < 1 || channels > 2)
        {
            throw new InvalidDataException($"Unsupported WAV channel count {channels}.");
        }
        if (sampleRate <= 0)
        {
            throw new InvalidDataException($"Invalid WAV sample rate {sampleRate}.");
        }
        if (bitsPerSample != 16)
        {
            throw new InvalidDataException($"Only 16-bit PCM WAV is supported; bits={bitsPerSample}.");
        }
        if (dataOffset < 0 || dataSize <= 0)
        {
            throw new InvalidDataException("WAV data chunk was not found.");
        }

        // Each frame holds one 2-byte sample per channel, so 400 stereo bytes give 400 / 2 / 2 =
        // 100 frames; a trailing partial frame is dropped.
        var frames = dataSize / 2 / channels;
        if (frames <= 0)
        {
            throw new InvalidDataException("WAV contains no PCM frames.");
        }

        // Samples stay interleaved (left, right, left, ...), which is the layout AudioClip.SetData
        // takes.
        var samples = new float[frames * channels];
        var sourceOffset = dataOffset;
        for (var i = 0; i < samples.Length; i++)
        {
            // The two bytes are joined little-endian and cast to short to keep the sign: 0x00,0x80
            // gives -32768, which maps to -1.0, and 0xFF,0x7F gives 32767, about 0.99997.
            var value = (short)(bytes[sourceOffset] | (bytes[sourceOffset + 1] << 8));
            samples[i] = value / 32768f;
            sourceOffset += 2;
        }

        // The final false requests a non-streamed clip, so SetData supplies all the samples at
        // once.
        var clip = AudioClip.Create(ClipName, frames, channels, sampleRate, false);
        if (clip == null)
        {
            throw new InvalidOperationException("Unity AudioClip.Create returned null.");
        }
        // The managed array is wrapped as an IL2CPP array for the native call; if it is rejected,
        // the new clip is destroyed before the exception is thrown.
        if (!clip.SetData(new Il2CppStructArray<float>(samples), 0))
        {
            UnityEngine.Object.Destroy(clip);
            throw new InvalidOperationException("Unity AudioClip.SetData rejected decoded WAV samples.");
        }
        return clip;
    }

    private static bool MatchesAscii(byte[] bytes, int offset, string value)
    {
        // Returns false instead of throwing, so a buffer that is too short counts as a signature
        // mismatch.
        if (offset < 0 || offset + value.Length > bytes.Length)
        {
            return false;
        }
        for (var i = 0; i < value.Length; i++)
        {
            if (bytes[offset + i] != (byte)value[i])
            {
                return false;
            }
        }
        return true;
    }

    private static string ReadAscii4(byte[] bytes, int offset)
    {
        if (offset < 0 || offset + 4 > bytes.Length)
        {
            throw new EndOfStreamException("Attempted to read past the WAV buffer.");
        }
        // Each byte becomes one char, so chunk ids compare directly with strings such as "data".
        return new string(new[] { (char)bytes[offset], (char)bytes[offset + 1], (char)bytes[offset + 2], (char)bytes[offset + 3] });
    }

    private static ushort ReadU16LE(byte[] bytes, int offset)
    {
        if (offset < 0 || offset + 2 > bytes.Length)
        {
            throw new EndOfStreamException("Attempted to read past the WAV buffer.");
        }
        return (ushort)(bytes[offset] | (bytes[offset + 1] << 8));
    }

    private static int ReadI32LE(byte[] bytes, int offset)
    {
        if (offset < 0 || offset + 4 > bytes.Length)
        {
            throw new EndOfStreamException("Attempted to read past the WAV buffer.");
        }
        // The top byte shifted into bit 31 sets the sign, so sizes of 2^31 or more come out
        // negative and the chunk loop rejects them.
        return bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so Initialize, Tick and LoadClipIfNeeded all return early from here on.
        _disposed = true;

        if (_source != null)
        {
            _source.Stop();
            _source.clip = null;
        }

        if (_audioObject != null)
        {
            UnityEngine.Object.Destroy(_audioObject);
        }

        // The clip was created at runtime and is not owned by the GameObject, so it needs its own
        // Destroy call.
        if (_clip != null)
        {
            UnityEngine.Object.Destroy(_clip);
        }

        _clip = null;
        _source = null;
        _audioObject = null;
    }
}
