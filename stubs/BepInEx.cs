// Stand-in for the BepInEx mod loader's plug-in API: the plug-in attribute and base class, a config file
// that is written with the defaults when missing and read back as a user edited it, and a log that prints.
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Setting Value here only changes the entry; in BepInEx it raises SettingChanged and, by
    /// default, saves the file.
    /// </summary>
    public sealed class ConfigEntry<T>(T value) { public T Value { get; set; } = value; }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> read = new();
        private readonly List<(string Section, string Line)> written = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.Contains('=')) read[section + "." + line[..line.IndexOf('=')].Trim()] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        /// <summary>Reads the entry from the file, or writes its default there when the file lacks it.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var text = read.TryGetValue(section + "." + key, out var edited) ? edited : Format(defaultValue);
            // Binding a key twice here adds a second line and returns a new entry, whereas BepInEx
            // returns the entry already bound.
            written.Add((section, $"## {description}\n{key} = {text}\n"));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, string.Concat(written.GroupBy(e => e.Section).Select(g => $"[{g.Key}]\n\n{string.Join("\n", g.Select(e => e.Line))}\n")));
            return new ConfigEntry<T>(Parse<T>(text));
        }

        private static string Format<T>(T value) => value is Vector3 v
            ? string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", v.x, v.y, v.z) : Convert.ToString(value, CultureInfo.InvariantCulture)!;
        private static T Parse<T>(string text)
        {
            if (typeof(T) != typeof(Vector3)) return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            var parts = text.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return (T)(object)new Vector3(parts[0], parts[1], parts[2]);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName}] {data}");
    }
}
