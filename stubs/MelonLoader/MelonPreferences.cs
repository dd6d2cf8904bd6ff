// Stand-in for MelonLoader's preferences: categories and typed entries saved as TOML (Tomlet) in UserData/MelonPreferences.cfg
// or the file a category sets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelonLoader.Utils;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new();
        private static readonly Dictionary<string, TomlDocument> Files = new(StringComparer.OrdinalIgnoreCase);

        public static string DefaultFilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null, bool is_hidden = false, bool is_inlined = false)
        {
            var existing = GetCategory(identifier);
            if (existing != null) return existing;
            var cat = new MelonPreferences_Category(identifier, display_name ?? identifier, is_hidden, is_inlined);
            Categories.Add(cat);
            return cat;
        }

        public static MelonPreferences_Category GetCategory(string identifier) => Categories.FirstOrDefault(c => c.Identifier == identifier);
        public static MelonPreferences_Entry GetEntry(string category, string identifier) => GetCategory(category)?.GetEntry(identifier);
        public static MelonPreferences_Entry<T> GetEntry<T>(string category, string identifier) => GetCategory(category)?.GetEntry<T>(identifier);
        public static T GetEntryValue<T>(string category, string identifier) { var e = GetEntry<T>(category, identifier); return e == null ? default : e.Value; }
        public static void SetEntryValue<T>(string category, string identifier, T value) { var e = GetEntry<T>(category, identifier); if (e != null) e.Value = value; }

        public static void Save()
        {
            foreach (var file in Categories.Select(c => c.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList()) SaveFile(file);
            foreach (var m in MelonBase.RegisteredMelons) { m.OnPreferencesSaved(); m.OnPreferencesSaved(DefaultFilePath); }
        }

        public static void Load()
        {
            foreach (var file in Categories.Select(c => c.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList()) LoadFile(file);
            foreach (var m in MelonBase.RegisteredMelons) { m.OnPreferencesLoaded(); m.OnPreferencesLoaded(DefaultFilePath); }
        }

        /// <summary>Host side: forgets every category (a new process).</summary>
        public static void ResetStandIn() { Categories.Clear(); Files.Clear(); }

        internal static TomlDocument Document(string file)
        {
            if (Files.TryGetValue(file, out var doc)) return doc;
            doc = TomlDocument.CreateEmpty();
            try { if (File.Exists(file)) doc = new TomlParser().Parse(File.ReadAllText(file)); }
            catch (Exception e) { MelonLogger.Write("Warning", null, $"Failed to read {file}: {e.Message}"); }
            return Files[file] = doc;
        }

        internal static void LoadFile(string file)
        {
            Files.Remove(file);
            var doc = Document(file);
            foreach (var cat in Categories.Where(c => string.Equals(c.FilePath, file, StringComparison.OrdinalIgnoreCase)))
                foreach (var e in cat.Entries) e.ReadFrom(doc, cat.Identifier);
        }

        internal static void SaveFile(string file)
        {
            var doc = Document(file);
            foreach (var cat in Categories.Where(c => string.Equals(c.FilePath, file, StringComparison.OrdinalIgnoreCase)))
            {
                TomlTable table = doc.ContainsKey(cat.Identifier) ? doc.GetSubTable(cat.Identifier) : new TomlTable();
                foreach (var e in cat.Entries) table.PutValue(e.Identifier, e.ToToml(), true);
                if (!doc.ContainsKey(cat.Identifier)) doc.PutValue(cat.Identifier, table, true);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Descriptions are not written here, only key = value lines with a blank line after
            // each table; MelonLoader puts an entry's description above it as a TOML comment.
            File.WriteAllText(file, string.Concat(doc.Entries.Select(c => $"[{Key(c.Key)}]\n"
                + string.Concat(((TomlTable)c.Value).Entries.Select(e => $"{Key(e.Key)} = {e.Value.SerializedValue}\n")) + "\n")));
        }

        /// <summary>As the loader writes a key: bare, or quoted when it holds a dot or another sign (Tomlet writes a dotted key bare).</summary>
        private static string Key(string key) => key.All(c => char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-') ? key : new TomlString(key).SerializedValue;
    }

    public class MelonPreferences_Category
    {
        internal MelonPreferences_Category(string identifier, string displayName, bool hidden, bool inlined)
        {
            Identifier = identifier; DisplayName = displayName; IsHidden = hidden; IsInlined = inlined;
        }

        public string Identifier { get; }
        public string DisplayName { get; set; }
        public bool IsHidden { get; set; }
        public bool IsInlined { get; set; }
        public List<MelonPreferences_Entry> Entries { get; } = new();
        internal string FilePath { get; private set; } = MelonPreferences.DefaultFilePath;

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null,
            bool is_hidden = false, bool dont_save_default = false, Preferences.ValueValidator validator = null, string oldIdentifier = null)
        {
            var existing = GetEntry<T>(identifier);
            if (existing != null) return existing;
            // validator, dont_save_default and oldIdentifier are ignored here; MelonLoader checks
            // values with the validator, leaves entries still at their default out of the file,
            // and reads a value saved under the old identifier.
            var entry = new MelonPreferences_Entry<T>(this, identifier, default_value, display_name ?? identifier, description, is_hidden);
            Entries.Add(entry);
            entry.ReadFrom(MelonPreferences.Document(FilePath), Identifier);
            return entry;
        }

        public MelonPreferences_Entry GetEntry(string identifier) => Entries.FirstOrDefault(e => e.Identifier == identifier);
        public MelonPreferences_Entry<T> GetEntry<T>(string identifier) => GetEntry(identifier) as MelonPreferences_Entry<T>;
        public bool HasEntry(string identifier) => GetEntry(identifier) != null;

        public void SetFilePath(string filepath) => SetFilePath(filepath, true, true);
        public void SetFilePath(string filepath, bool autoload) => SetFilePath(filepath, autoload, true);
        public void SetFilePath(string filepath, bool autoload, bool printmsg)
        {
            FilePath = Path.IsPathRooted(filepath) ? filepath : Path.Combine(MelonEnvironment.GameRootDirectory, filepath);
            if (autoload) LoadFromFile(printmsg);
        }
        public void ResetFilePath() => FilePath = MelonPreferences.DefaultFilePath;
        /// <summary>
        /// printmsg is ignored, so nothing is logged here; in MelonLoader true logs that the file
        /// was saved.
        /// </summary>
        public void SaveToFile(bool printmsg = true) => MelonPreferences.SaveFile(FilePath);
        public void LoadFromFile(bool printmsg = true) => MelonPreferences.LoadFile(FilePath);
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool IsHidden { get; set; }
        public MelonPreferences_Category Category { get; protected set; }
        public abstract object BoxedValue { get; set; }
        public abstract object BoxedEditedValue { get; set; }
        public abstract Type GetReflectedType();
        public abstract void ResetToDefault();
        public string GetExceptionMessage(string message) => $"{Category?.Identifier}.{Identifier}: {message}";
        internal abstract void ReadFrom(TomlDocument doc, string category);
        internal abstract TomlValue ToToml();

        public readonly MelonEvent<object, object> OnEntryValueChangedUntyped = new();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private T _value;

        internal MelonPreferences_Entry(MelonPreferences_Category category, string identifier, T defaultValue, string displayName, string description, bool hidden)
        {
            Category = category; Identifier = identifier; DefaultValue = defaultValue; _value = defaultValue; EditedValue = defaultValue;
            DisplayName = displayName; Description = description; IsHidden = hidden;
        }

        public T DefaultValue { get; set; }
        public T EditedValue { get; set; }
        public readonly MelonEvent<T, T> OnEntryValueChanged = new();

        public T Value
        {
            get => _value;
            set
            {
                var old = _value;
                _value = value;
                EditedValue = value;
                if (!EqualityComparer<T>.Default.Equals(old, value))
                {
                    OnEntryValueChanged.Invoke(old, value);
                    OnEntryValueChangedUntyped.Invoke(old, value);
                }
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)Convert(value, typeof(T)); }
        public override object BoxedEditedValue { get => EditedValue; set => EditedValue = (T)Convert(value, typeof(T)); }
        public override Type GetReflectedType() => typeof(T);
        public override void ResetToDefault() => Value = DefaultValue;

        internal override void ReadFrom(TomlDocument doc, string category)
        {
            if (!doc.ContainsKey(category)) return;
            var table = doc.GetSubTable(category);
            if (!table.Entries.TryGetValue(Identifier, out var value)) return;
            try { _value = (T)FromToml(value, typeof(T)); EditedValue = _value; }
            catch (Exception) { }
        }

        internal override TomlValue ToToml() => ToTomlValue(_value, typeof(T));

        private static TomlValue ToTomlValue(object value, Type type)
        {
            if (value == null) return new TomlString("");
            if (type.IsEnum) return new TomlString(value.ToString());
            switch (value)
            {
                case string s: return new TomlString(s);
                case bool b: return TomlBoolean.ValueOf(b);
                case float f: return new TomlDouble(f);
                case double d: return new TomlDouble(d);
                case int or long or short or byte or uint or ulong or ushort: return new TomlLong(System.Convert.ToInt64(value));
            }
            if (value is System.Collections.IEnumerable list)
            {
                var arr = new TomlArray();
                var elem = type.IsArray ? type.GetElementType() : type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
                foreach (var item in list) arr.ArrayValues.Add(ToTomlValue(item, item?.GetType() ?? elem));
                return arr;
            }
            return TomletMain.ValueFrom(type, value);
        }

        private static object FromToml(TomlValue v, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, v.StringValue, true);
            if (type == typeof(string)) return v.StringValue;
            if (type == typeof(bool)) return v is TomlBoolean b ? b.Value : bool.Parse(v.StringValue);
            if (type == typeof(float)) return (float)Number(v);
            if (type == typeof(double)) return Number(v);
            if (type == typeof(int)) return (int)Number(v);
            if (type == typeof(long)) return (long)Number(v);
            if (v is TomlArray arr && (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))))
            {
                var elem = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elem));
                foreach (var item in arr.ArrayValues) list.Add(FromToml(item, elem));
                if (!type.IsArray) return list;
                var a = Array.CreateInstance(elem, list.Count);
                list.CopyTo(a, 0);
                return a;
            }
            return TomletMain.To(type, v);
        }

        private static double Number(TomlValue v) => v switch
        {
            TomlDouble d => d.Value,
            TomlLong l => l.Value,
            _ => double.Parse(v.StringValue, CultureInfo.InvariantCulture),
        };

        private static object Convert(object value, Type type) => value == null || type.IsInstanceOfType(value) ? value : type.IsEnum ? Enum.Parse(type, value.ToString()) : System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    public class MelonEvent<T1, T2>
    {
        private readonly List<(Action<T1, T2> action, bool once)> _subs = new();
        /// <summary>
        /// priority is ignored, so subscribers run in the order they subscribed; MelonLoader's
        /// MelonEvent runs them ordered by priority.
        /// </summary>
        public void Subscribe(Action<T1, T2> action, int priority = 0, bool unsubscribeOnFirstInvocation = false) => _subs.Add((action, unsubscribeOnFirstInvocation));
        public void Unsubscribe(Action<T1, T2> action) => _subs.RemoveAll(s => s.action == action);
        public void UnsubscribeAll() => _subs.Clear();
        public void Invoke(T1 a, T2 b)
        {
            foreach (var s in _subs.ToArray())
            {
                if (s.once) _subs.Remove(s);
                try { s.action(a, b); } catch (Exception e) { MelonLogger.Write("Error", null, e.ToString()); }
            }
        }
    }
}

namespace MelonLoader.Preferences
{
    public abstract class ValueValidator
    {
        public abstract bool IsValid(object value);
        public abstract object EnsureValid(object value);
    }
}
