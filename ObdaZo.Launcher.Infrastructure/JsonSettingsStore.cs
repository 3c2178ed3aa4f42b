using System.Text.Json;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

/// <summary>
/// Keeps LauncherSettings in settings.json; properties the file lacks keep their initializer
/// defaults.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path;

    public JsonSettingsStore()
        : this(Path.Combine(LauncherStoragePath.Current, "settings.json"))
    {
    }

    public JsonSettingsStore(string path)
    {
        _path = Path.GetFullPath(path);
    }

    /// <summary>
    /// A missing, unreadable or malformed file gives fresh defaults instead of an error.
    /// </summary>
    public LauncherSettings Load()
    {
        try
        {
            if (!File.Exists(_path)) return new LauncherSettings();
            return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(_path), JsonOptions) ?? new LauncherSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new LauncherSettings();
        }
    }

    public void Save(LauncherSettings settings)
        => AtomicFileWriter.Write(_path, JsonSerializer.SerializeToUtf8Bytes(settings, JsonOptions));
}
