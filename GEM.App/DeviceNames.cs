using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace GEM.App
{
  /// <summary>
  /// The names users give their units, by serial number, kept in a JSON file so that they survive
  /// a restart. A unit with no name reads as empty.
  /// </summary>
  public sealed class DeviceNames
  {
    private readonly string path;
    private readonly Dictionary<string, string> names;

    public DeviceNames(string path)
    {
      this.path = path;
      names = File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
        : new Dictionary<string, string>();
    }

    public event EventHandler NamesChanged;

    public string this[long serialNumber]
    {
      get
      {
        lock (names)
        {
          return names.GetValueOrDefault($"{serialNumber:X12}", "");
        }
      }
      set
      {
        lock (names)
        {
          names[$"{serialNumber:X12}"] = value ?? "";
          Directory.CreateDirectory(Path.GetDirectoryName(path));
          File.WriteAllText(path, JsonSerializer.Serialize(names));
        }
        NamesChanged?.Invoke(this, EventArgs.Empty);
      }
    }
  }
}
