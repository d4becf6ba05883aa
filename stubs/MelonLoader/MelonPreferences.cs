// Stand-in for MelonLoader's preferences: values in memory, saved to UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelonLoader
{
    public delegate void LemonAction<in T1, in T2>(T1 first, T2 second);

    public sealed class MelonEvent<T1, T2>
    {
        private readonly List<LemonAction<T1, T2>> actions = new();
        public void Subscribe(LemonAction<T1, T2> action) => actions.Add(action);
        public void Unsubscribe(LemonAction<T1, T2> action) => actions.Remove(action);
        internal void Invoke(T1 first, T2 second)
        {
            foreach (var action in actions.ToArray()) action(first, second);
        }
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> categories = new();
        /// <summary>Values read from the file, by category and key, so that an entry takes its saved value.</summary>
        private static Dictionary<string, Dictionary<string, string>> saved;

        internal static string FilePath => Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null)
        {
            if (!categories.TryGetValue(identifier, out var category))
                categories[identifier] = category = new MelonPreferences_Category(identifier, displayName ?? identifier);
            return category;
        }

        public static MelonPreferences_Category GetCategory(string identifier)
            => categories.TryGetValue(identifier, out var category) ? category : null;

        public static MelonPreferences_Entry<T> GetEntry<T>(string category, string identifier)
            => GetCategory(category)?.GetEntry<T>(identifier);

        internal static bool TryGetSaved(string category, string key, out string value)
        {
            value = null;
            return Saved().TryGetValue(category, out var values) && values.TryGetValue(key, out value);
        }

        /// <summary>
        /// Values are written bare as key = value lines in this stub, while MelonLoader writes this
        /// file as TOML, with strings quoted.
        /// </summary>
        internal static void Save(MelonPreferences_Category category)
        {
            var file = Saved();
            file[category.Identifier] = category.Entries.ToDictionary(entry => entry.Identifier, entry => entry.GetValueAsString());
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var lines = new List<string>();
            foreach (var section in file)
            {
                lines.Add("[" + section.Key + "]");
                lines.AddRange(section.Value.Select(value => value.Key + " = " + value.Value));
                lines.Add("");
            }
            File.WriteAllLines(FilePath, lines);
        }

        private static Dictionary<string, Dictionary<string, string>> Saved()
        {
            if (saved != null) return saved;
            saved = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(FilePath)) return saved;
            Dictionary<string, string> section = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    saved[line[1..^1]] = section = new Dictionary<string, string>();
                else if (section != null && line.IndexOf('=') is var at and > 0)
                    section[line[..at].Trim()] = line[(at + 1)..].Trim();
            }
            return saved;
        }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly List<MelonPreferences_Entry> entries = new();

        internal MelonPreferences_Category(string identifier, string displayName)
        {
            Identifier = identifier; DisplayName = displayName;
        }

        public string Identifier { get; }
        public string DisplayName { get; }
        public IReadOnlyList<MelonPreferences_Entry> Entries => entries;

        /// <summary>
        /// The is_hidden and dont_save_default arguments are ignored here, so every entry is saved;
        /// MelonLoader leaves an entry that holds its default out of the file when
        /// dont_save_default is set.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, bool is_hidden = false, bool dont_save_default = false)
        {
            var existing = GetEntry<T>(identifier);
            if (existing != null) return existing;
            var entry = new MelonPreferences_Entry<T>(identifier, display_name, description, default_value);
            if (MelonPreferences.TryGetSaved(Identifier, identifier, out var text) && entry.TryParse(text, out var value))
                entry.SetSilently(value);
            entries.Add(entry);
            return entry;
        }

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier)
            => entries.OfType<MelonPreferences_Entry<T>>().FirstOrDefault(entry => entry.Identifier == identifier);

        /// <summary>
        /// The printmsg flag is ignored and nothing is logged, unlike MelonLoader, which logs the
        /// save when it is true.
        /// </summary>
        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save(this);
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        public string DisplayName { get; protected set; }
        public string Description { get; protected set; }
        public abstract string GetValueAsString();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private T value;

        internal MelonPreferences_Entry(string identifier, string displayName, string description, T defaultValue)
        {
            Identifier = identifier; DisplayName = displayName; Description = description;
            DefaultValue = value = defaultValue;
        }

        public T DefaultValue { get; }
        public MelonEvent<T, T> OnEntryValueChanged { get; } = new();

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                var old = this.value;
                this.value = value;
                OnEntryValueChanged.Invoke(old, value);
            }
        }

        internal void SetSilently(T saved) => value = saved;

        public override string GetValueAsString() => Convert.ToString(value, CultureInfo.InvariantCulture);

        internal bool TryParse(string text, out T result)
        {
            result = default;
            try
            {
                result = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception exception) when (exception is FormatException or ArgumentException or InvalidCastException or OverflowException)
            {
                return false;
            }
        }
    }
}
