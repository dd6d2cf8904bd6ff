// The start: `dotnet run --project stubs/GameHost [gameRoot]` runs the game stand-in with every mod in game/Mods.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var root = args.Length > 0 ? args[0] : Path.Combine(FindRepoRoot(), "game");
            using var host = new Host(root);
            host.LoadModsFolder();
            host.Start();
            // The game settles before the console is used (some parts patch a few seconds after the player appears).
            host.RunFor(10f);

            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            while (!UnityEngine.Application.QuitRequested)
            {
                if (lines.TryTake(out var line, 16))
                {
                    if (line.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase)) break;
                    host.Submit(line);
                    host.Frames(60);
                }
                else if (lines.IsCompleted) break;
                host.Frame();
            }
            host.Quit();
            return 0;
        }

        /// <summary>The repository root: the nearest folder above the program holding Program.sln.</summary>
        private static string FindRepoRoot()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Program.sln"))) return dir.FullName;
            return Directory.GetCurrentDirectory();
        }
    }
}
