// Stand-in for the game's developer console: commands by word, reached through SubmitCommand.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Il2CppScheduleOne
{
    public partial class Console : MonoBehaviour
    {
        public abstract class ConsoleCommand
        {
            public abstract string CommandWord { get; }
            public abstract string CommandDescription { get; }
            public abstract string ExampleUsage { get; }
            public abstract void Execute(Il2CppSystem.Collections.Generic.List<string> args);
        }

        /// <summary>The registered commands by word (lower case).</summary>
        public static readonly Dictionary<string, ConsoleCommand> Commands = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Lines the console printed (unknown commands and the like).</summary>
        public static readonly List<string> Output = new();

        public static void Log(object message) { Output.Add(message?.ToString()); Debug.Log(message); }
        public static void LogWarning(object message) { Output.Add(message?.ToString()); Debug.LogWarning(message); }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SubmitCommand(string args)
        {
            var words = (args ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            if (!Commands.TryGetValue(words[0], out var command)) { LogWarning($"Command '{words[0]}' not found."); return; }
            var list = new Il2CppSystem.Collections.Generic.List<string>();
            foreach (var w in words.Skip(1)) list.Add(w);
            command.Execute(list);
        }
    }
}
