// Stand-in for the Doom TV mods (another mod, reached by reflection): a runtime that reads the WAD header and renders
// 640x400 RGBA frames at Doom's 35 tics per second, moved by the arrow/WASD keys; the mod class that the loader loads.
using System;
using System.IO;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

#if DOOM2
[assembly: MelonInfo(typeof(ScheduleIDoomTV.DoomTvMod), "Schedule I Doom 2 TV", "1.0.0", "stand-in")]
#else
[assembly: MelonInfo(typeof(ScheduleIDoomTV.DoomTvMod), "Schedule I Doom TV", "1.0.0", "stand-in")]
#endif
[assembly: MelonGame("TVGS", "Schedule I")]

namespace ScheduleIDoomTV
{
    public sealed class DoomTvMod : MelonMod { }

    public sealed class DoomNativeRuntime : IDisposable
    {
        public const int Width = 640;
        public const int Height = 400;
        private const float TicSeconds = 1f / 35f;
#if DOOM2
        public const string Folder = "SchedualDoom2Tv", Wad = "Doom2.wad";
#else
        public const string Folder = "SchedualDoomTv", Wad = "Doom1.WAD";
#endif
        private float _pending;

        public byte[] Frame { get; private set; }
        public bool IsRunning { get; private set; }
        public string LastError { get; private set; }
        public int Tics { get; private set; }
        public int LumpCount { get; private set; }
        public int PlayerX { get; private set; } = Width / 2;
        public int PlayerY { get; private set; } = Height / 2;
        internal int MoveX, MoveY;

        /// <summary>Opens the WAD (its header names the lump count) next to the native runtime file.</summary>
        public bool Start()
        {
            string root = Path.Combine(MelonEnvironment.ModsDirectory, Folder);
            string wad = Path.Combine(root, "WAD", Wad);
            if (!File.Exists(Path.Combine(root, "Runtime", "doomgeneric_s1.dll"))) { LastError = "doomgeneric_s1.dll is missing."; return false; }
            if (!File.Exists(wad)) { LastError = Wad + " is missing."; return false; }
            using (var reader = new BinaryReader(File.OpenRead(wad)))
            {
                string id = new string(reader.ReadChars(4));
                LumpCount = reader.ReadInt32();
                if (id != "IWAD" && id != "PWAD") { LastError = Wad + " is not a WAD."; return false; }
            }
            Frame = new byte[Width * Height * 4];
            IsRunning = true;
            return true;
        }

        /// <summary>Runs the tics due by now; true when a new frame was rendered.</summary>
        public bool TickAndCapture()
        {
            if (!IsRunning) return false;
            _pending += Time.deltaTime;
            if (_pending < TicSeconds) return false;
            while (_pending >= TicSeconds)
            {
                _pending -= TicSeconds;
                Tics++;
                PlayerX = Math.Clamp(PlayerX + MoveX * 4, 0, Width - 1);
                PlayerY = Math.Clamp(PlayerY + MoveY * 4, 0, Height - 1);
            }
            Render();
            return true;
        }

        private void Render()
        {
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    int i = (y * Width + x) * 4;
                    bool player = Math.Abs(x - PlayerX) < 6 && Math.Abs(y - PlayerY) < 6;
                    Frame[i] = player ? (byte)255 : (byte)(y < Height / 2 ? 90 : 40);
                    Frame[i + 1] = player ? (byte)255 : (byte)((Tics * 3 + x) & 63);
                    Frame[i + 2] = player ? (byte)0 : (byte)(y < Height / 2 ? 30 : 20);
                    Frame[i + 3] = 255;
                }
        }

        public void Dispose()
        {
            IsRunning = false;
            Frame = null;
        }
    }

    public static class DoomInputService
    {
        /// <summary>Arrows or WASD move the player for the next tics.</summary>
        public static void Update(DoomNativeRuntime runtime)
        {
            runtime.MoveX = (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A) ? 1 : 0);
            runtime.MoveY = (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S) ? 1 : 0);
        }
    }
}
