// Stand-in for MelonLoader: the mod base class, the assembly attributes the loader finds the mod by,
// the console logger, and preferences that persist to UserData/MelonPreferences.cfg. The mod derives
// from and calls these; the example host loads the mod as the loader would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MelonLoader
{
    /// <summary>Base class of a mod. The loader (the example program) calls these hooks.</summary>
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
    }

    /// <summary>Names the mod's MelonMod type; the loader finds the mod through it.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    /// <summary>Which game the mod is for; null means any.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name) { }
    }

    /// <summary>One console line per message, tagged by level.</summary>
    public static class MelonLogger
    {
        public static void Msg(string text) => Console.WriteLine("[Msg] " + text);
        public static void Warning(string text) => Console.WriteLine("[Warning] " + text);
        public static void Error(string text) => Console.WriteLine("[Error] " + text);
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> _categories = new();
        // Values an earlier run saved (category -> key -> text), read once on the first CreateCategory.
        private static Dictionary<string, Dictionary<string, string>> _saved;

        /// <summary>The file lives under the working folder, as MelonLoader keeps it under the game folder.</summary>
        public static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            _saved ??= ReadFile();
            if (_categories.TryGetValue(identifier, out var existing)) return existing;
            _saved.TryGetValue(identifier, out var savedValues);
            var category = new MelonPreferences_Category(identifier, savedValues);
            _categories[identifier] = category;
            return category;
        }

        public static void Save()
        {
            var sb = new StringBuilder();
            foreach (var category in _categories.Values)
            {
                sb.Append('[').Append(category.Identifier).Append("]\n");
                foreach (var entry in category.Entries)
                    sb.Append(entry.Identifier).Append(" = ").Append(Format(entry.BoxedValue)).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, sb.ToString());
        }

        // TOML-like: enum names quoted, numbers and bools bare and culture-invariant (the mod saves no other kind).
        private static string Format(object value) => value switch
        {
            bool b => b ? "true" : "false",
            Enum e => "\"" + e + "\"",
            _ => ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture),
        };

        private static Dictionary<string, Dictionary<string, string>> ReadFile()
        {
            var result = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(FilePath)) return result;
            Dictionary<string, string> current = null;
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!result.TryGetValue(name, out current)) result[name] = current = new Dictionary<string, string>();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (current == null || eq <= 0) continue;
                current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return result;
        }

        /// <summary>Parses saved text as T; false when it can't (the caller then keeps the default).</summary>
        internal static bool TryParse<T>(string text, out T value)
        {
            value = default;
            if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\""))
                text = text.Substring(1, text.Length - 2);
            try
            {
                Type type = typeof(T);
                object parsed;
                if (type.IsEnum)
                {
                    // Only names count: Enum.Parse would also take numbers that name no member.
                    if (!Enum.TryParse(type, text, true, out parsed) || !Enum.IsDefined(type, parsed)) return false;
                }
                else if (type == typeof(bool)) parsed = bool.Parse(text);
                else parsed = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                value = (T)parsed;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
            {
                return false;
            }
        }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly Dictionary<string, MelonPreferences_Entry> _entries = new();
        private readonly List<MelonPreferences_Entry> _order = new();
        private readonly Dictionary<string, string> _savedValues;

        internal MelonPreferences_Category(string identifier, Dictionary<string, string> savedValues)
        {
            Identifier = identifier;
            _savedValues = savedValues;
        }

        public string Identifier { get; }
        /// <summary>Entries in creation order, which is the order they are saved in.</summary>
        public IReadOnlyList<MelonPreferences_Entry> Entries => _order;

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue)
        {
            if (_entries.TryGetValue(identifier, out var existing)) return (MelonPreferences_Entry<T>)existing;
            var entry = new MelonPreferences_Entry<T>(identifier, defaultValue);
            if (_savedValues != null && _savedValues.TryGetValue(identifier, out string text)
                && MelonPreferences.TryParse(text, out T saved))
                entry.Value = saved;
            _entries[identifier] = entry;
            _order.Add(entry);
            return entry;
        }
    }

    /// <summary>Untyped view of an entry, so Save can write entries of every type.</summary>
    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) => Identifier = identifier;

        public string Identifier { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T defaultValue) : base(identifier)
        {
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        public T Value { get; set; }
        public T DefaultValue { get; }
        public override object BoxedValue => Value;
    }
}
