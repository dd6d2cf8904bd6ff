// Stand-in for MelonLoader's logger: lines written as "[HH:mm:ss.fff] [Mod Name] message" to standard output.
using System;
using System.Drawing;
using System.Reflection;

namespace MelonLoader
{
    public static class MelonLogger
    {
        /// <summary>Every line written, for the host and the tests (level, section, text).</summary>
        public static event Action<string, string, string> LineWritten;

        public static void Msg(string txt) => Write("Msg", Caller(Assembly.GetCallingAssembly()), txt);
        public static void Msg(object obj) => Write("Msg", Caller(Assembly.GetCallingAssembly()), obj?.ToString());
        public static void Msg(string txt, params object[] args) => Write("Msg", Caller(Assembly.GetCallingAssembly()), Format(txt, args));
        /// <summary>
        /// The color is ignored, so the text prints in the console's default color; MelonLoader
        /// writes it in the given color.
        /// </summary>
        public static void Msg(ConsoleColor color, string txt) => Write("Msg", Caller(Assembly.GetCallingAssembly()), txt);
        public static void Msg(ConsoleColor color, string txt, params object[] args) => Write("Msg", Caller(Assembly.GetCallingAssembly()), Format(txt, args));
        public static void Msg(Color color, string txt) => Write("Msg", Caller(Assembly.GetCallingAssembly()), txt);
        public static void Warning(string txt) => Write("Warning", Caller(Assembly.GetCallingAssembly()), txt);
        public static void Warning(object obj) => Write("Warning", Caller(Assembly.GetCallingAssembly()), obj?.ToString());
        public static void Warning(string txt, params object[] args) => Write("Warning", Caller(Assembly.GetCallingAssembly()), Format(txt, args));
        public static void Error(string txt) => Write("Error", Caller(Assembly.GetCallingAssembly()), txt);
        public static void Error(object obj) => Write("Error", Caller(Assembly.GetCallingAssembly()), obj?.ToString());
        public static void Error(string txt, params object[] args) => Write("Error", Caller(Assembly.GetCallingAssembly()), Format(txt, args));
        public static void Error(string txt, Exception ex) => Write("Error", Caller(Assembly.GetCallingAssembly()), txt + "\n" + ex);
        public static void BigError(string section, string txt) => Write("Error", section, txt);

        private static string Format(string txt, object[] args)
        {
            if (args == null || args.Length == 0) return txt;
            // A malformed format string prints as it is here; MelonLoader's string.Format call
            // throws FormatException.
            try { return string.Format(txt, args); } catch (FormatException) { return txt; }
        }

        private static string Caller(Assembly assembly)
        {
            foreach (var m in MelonBase.RegisteredMelons)
                if (m.MelonAssembly?.Assembly == assembly) return m.Info?.Name;
            return MelonLoaderStandIn.AssemblyNames.TryGetValue(assembly, out var name) ? name : null;
        }

        internal static void Write(string level, string section, string txt)
        {
            var time = DateTime.Now.ToString("HH:mm:ss.fff");
            var prefix = level switch { "Warning" => "[WARNING] ", "Error" => "[ERROR] ", _ => "" };
            var line = section == null ? $"[{time}] {prefix}{txt}" : $"[{time}] [{section}] {prefix}{txt}";
            // Lines go to standard output only; MelonLoader also writes each line to its log file.
            lock (typeof(MelonLogger)) Console.Out.WriteLine(line);
            LineWritten?.Invoke(level, section, txt);
        }

        public class Instance
        {
            public Instance(string name) { Name = name; }
            /// <summary>
            /// The color is ignored here; MelonLoader uses it for the section name.
            /// </summary>
            public Instance(string name, ConsoleColor color) : this(name) { }
            public Instance(string name, Color color) : this(name) { }
            public string Name { get; }
            public void Msg(string txt) => Write("Msg", Name, txt);
            public void Msg(object obj) => Write("Msg", Name, obj?.ToString());
            public void Msg(string txt, params object[] args) => Write("Msg", Name, Format(txt, args));
            public void Msg(ConsoleColor color, string txt) => Write("Msg", Name, txt);
            public void Msg(ConsoleColor color, string txt, params object[] args) => Write("Msg", Name, Format(txt, args));
            public void Msg(Color color, string txt) => Write("Msg", Name, txt);
            public void Warning(string txt) => Write("Warning", Name, txt);
            public void Warning(object obj) => Write("Warning", Name, obj?.ToString());
            public void Warning(string txt, params object[] args) => Write("Warning", Name, Format(txt, args));
            public void Error(string txt) => Write("Error", Name, txt);
            public void Error(object obj) => Write("Error", Name, obj?.ToString());
            public void Error(string txt, params object[] args) => Write("Error", Name, Format(txt, args));
            public void Error(string txt, Exception ex) => Write("Error", Name, txt + "\n" + ex);
            public void BigError(string txt) => Write("Error", Name, txt);
        }
    }
}
