// Stand-in for BepInEx, the game's plug-in loader: the plug-in base class and attributes, the
// plug-in's config file under BepInEx/config in the working folder, and a console logger.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInPlugin : Attribute
  {
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
  }

  /// <summary>
  /// This stub keeps none of its arguments, unlike BepInEx, whose attribute exposes the
  /// dependency's GUID and the version it needs.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class BepInDependency : Attribute { public BepInDependency(string DependencyGUID, string MinimumVersion) { } }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class BepInIncompatibility : Attribute { public BepInIncompatibility(string IncompatibilityGUID) { } }

  public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
  {
    protected BaseUnityPlugin()
    {
      var info = GetType().GetCustomAttribute<BepInPlugin>();
      Logger = new ManualLogSource(info.Name);
      Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
    }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
  }
}

namespace BepInEx.Configuration
{
  /// <summary>
  /// Setting Value here only changes this object, unlike BepInEx, where a new value is saved to the
  /// config file and raises SettingChanged.
  /// </summary>
  public sealed class ConfigEntry<T> { public T Value { get; set; } }

  public class ConfigFile
  {
    readonly string path;
    public ConfigFile(string path) { this.path = path; }

    /// <summary>
    /// Reads "Key = value" under [Section]; lines starting with # are comments. A missing entry
    /// takes the default, which is written into the file with its description.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
      string found = null, current = null;
      if (File.Exists(path))
        foreach (var raw in File.ReadAllLines(path))
        {
          var line = raw.Trim(); int equals = line.IndexOf('=');
          if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2).Trim();
          else if (current == section && !line.StartsWith("#") && equals > 0 && line.Substring(0, equals).Trim() == key) found = line.Substring(equals + 1).Trim();
        }
      if (found == null)
      {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.AppendAllText(path, "[" + section + "]\n# " + description + "\n" + key + " = " + defaultValue + "\n\n");
      }
      return new ConfigEntry<T> { Value = found == null ? defaultValue : (T)Convert.ChangeType(found, typeof(T), CultureInfo.InvariantCulture) };
    }
  }
}

namespace BepInEx.Logging
{
  public class ManualLogSource
  {
    readonly string source;
    public ManualLogSource(string source) { this.source = source; }
    public void LogInfo(object data) { Log("Info", data); }
    public void LogWarning(object data) { Log("Warning", data); }
    public void LogError(object data) { Log("Error", data); }
    void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data); }
  }
}
