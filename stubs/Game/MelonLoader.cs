// Stand-in for MelonLoader (the mod loader: MelonMod, its logger and Harmony instance, MelonInfo, MelonPreferences,
// MelonEnvironment) and for the UnpatchSelf that MelonLoader's Harmony fork adds: not MelonLoader; written from the mod's
// calls. Preferences are kept as TOML in UserData/MelonPreferences.cfg, one [Category] table each, through Tomlet.
using System.Reflection;
using HarmonyLib;
using MelonLoader.Utils;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute
    {
        public Type SystemType { get; } = type;
        public string Name { get; } = name;
        public string Version { get; } = version;
        public string Author { get; } = author;
    }

    public abstract class MelonMod
    {
        protected MelonMod()
        {
            string name = GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name;
            LoggerInstance = new(name);
            HarmonyInstance = new(name);
        }

        public MelonLogger.Instance LoggerInstance { get; }
        public Harmony HarmonyInstance { get; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        /// <summary>Prints `[Name] text` and `[Name] [ERROR] text` to standard output.</summary>
        public sealed class Instance(string name)
        {
            public void Msg(string text) => Console.WriteLine($"[{name}] {text}");
            public void Error(string text) => Console.WriteLine($"[{name}] [ERROR] {text}");
            public void Error(Exception error) => Error(error.ToString());
        }
    }

    public static class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> categories = [];

        public static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        /// <summary>The file's write time after the last save from here: a different one is an edit made outside.</summary>
        public static DateTime SavedAt { get; internal set; }

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            MelonPreferences_Category category = new(identifier);
            categories.Add(category);
            return category;
        }

        /// <summary>Re-reads the file into every existing entry: an edit of the file is picked up.</summary>
        public static void Load()
        {
            TomlDocument document = Read();
            foreach (MelonPreferences_Category category in categories)
            {
                foreach (MelonPreferences_Entry entry in category.Entries) entry.Load(document);
            }
        }

        internal static TomlDocument Read() => File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
    }

    public sealed class MelonPreferences_Category
    {
        readonly List<MelonPreferences_Entry> entries = [];

        internal MelonPreferences_Category(string identifier) => Identifier = identifier;

        public string Identifier { get; }
        public IReadOnlyList<MelonPreferences_Entry> Entries => entries;

        /// <summary>The entry takes the file's value when the file has one that converts to T, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            MelonPreferences_Entry<T> entry = new(this, identifier, default_value);
            entry.Load(MelonPreferences.Read());
            entries.Add(entry);
            return entry;
        }

        /// <summary>Writes this category's entries, keeping every other table and key already in the file.</summary>
        public void SaveToFile(bool printmsg)
        {
            TomlDocument document = MelonPreferences.Read();
            TomlTable table = document.ContainsKey(Identifier) && document.GetValue(Identifier) is TomlTable found ? found : new();
            foreach (MelonPreferences_Entry entry in entries) table.PutValue(entry.Identifier, entry.ToToml());
            document.PutValue(Identifier, table);
            File.WriteAllText(MelonPreferences.FilePath, document.SerializedValue);
            MelonPreferences.SavedAt = File.GetLastWriteTimeUtc(MelonPreferences.FilePath);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        private protected MelonPreferences_Entry(MelonPreferences_Category category, string identifier)
        {
            Category = category;
            Identifier = identifier;
        }

        public MelonPreferences_Category Category { get; }
        public string Identifier { get; }

        internal abstract TomlValue ToToml();

        internal abstract void Load(TomlDocument document);
    }

    /// <summary>Holds bool, int, float, string or enum values (enums are stored by name).</summary>
    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(MelonPreferences_Category category, string identifier, T value) : base(category, identifier)
        {
            Value = value;
        }

        public T Value { get; set; }

        internal override TomlValue ToToml() => Value switch
        {
            bool flag => flag ? TomlBoolean.True : TomlBoolean.False,
            int number => new TomlLong(number),
            // NaN and infinities become nan and inf.
            float number => new TomlDouble(number),
            Enum name => new TomlString(name.ToString()),
            _ => new TomlString(Value?.ToString() ?? "")
        };

        internal override void Load(TomlDocument document)
        {
            if (!document.ContainsKey(Category.Identifier) || document.GetValue(Category.Identifier) is not TomlTable table || !table.ContainsKey(Identifier)) return;
            object? read = (table.GetValue(Identifier), typeof(T)) switch
            {
                (TomlBoolean flag, Type t) when t == typeof(bool) => flag.Value,
                (TomlLong number, Type t) when t == typeof(int) => (int)number.Value,
                (TomlDouble number, Type t) when t == typeof(float) => (float)number.Value,
                (TomlLong number, Type t) when t == typeof(float) => (float)number.Value,
                (TomlString text, Type t) when t == typeof(string) => text.Value,
                (TomlString text, Type t) when t.IsEnum && Enum.TryParse(t, text.Value, out object? name) => name,
                _ => null
            };
            if (read is T value) Value = value;
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string GameRootDirectory { get; set; } = "";
        public static string UserDataDirectory { get; set; } = "";
    }
}

namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        /// <summary>MelonLoader's Harmony fork has UnpatchSelf; Lib.Harmony has UnpatchAll(id).</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
