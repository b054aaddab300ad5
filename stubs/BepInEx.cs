// Small working replacement for BepInEx: the plugin attribute, the config path, and config entries read from
// <ConfigPath>/<GUID>.cfg ("Key = value" under "[Section]"); a missing entry is written with its default.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
namespace BepInEx
{
    public static class Paths { public static string ConfigPath = ""; }
    [AttributeUsage(AttributeTargets.Class)] public class BepInPlugin(string guid, string name, string version) : Attribute { public readonly string GUID = guid, Name = name, Version = version; }
    public class BaseUnityPlugin : MonoBehaviour
    {
        ConfigFile? config;
        public ConfigFile Config => config ??= new(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));
    }
}
namespace BepInEx.Configuration
{
    /// <summary>
    /// Setting Value here only changes the field. BepInEx's ConfigEntry also raises SettingChanged
    /// and by default saves the config file.
    /// </summary>
    public class ConfigEntry<T>(T value) { public T Value = value; }
    public class ConfigFile(string path)
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T fallback, string description)
        {
            string current = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var t = line.Trim(); var kv = t.Split('=');
                if (t.StartsWith("[")) current = t.Trim('[', ']');
                else if (current == section && kv.Length == 2 && kv[0].Trim() == key) return new((T)Convert.ChangeType(kv[1].Trim(), typeof(T), CultureInfo.InvariantCulture));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"\n[{section}]\n# {description}\n{key} = {fallback}\n");
            return new(fallback);
        }
    }
}
