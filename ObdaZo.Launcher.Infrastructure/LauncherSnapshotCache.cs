using System.Text.Json;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher.Infrastructure;

public sealed record LauncherSnapshot(LauncherProfile Profile, IReadOnlyList<GameServer> Servers, DateTime SavedAtUtc);

public sealed class LauncherSnapshotCache
{
    private readonly string _path;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public LauncherSnapshotCache()
        : this(Path.Combine(LauncherStoragePath.Current, "cache", "launcher-snapshot.json"))
    {
    }

    public LauncherSnapshotCache(string path)
    {
        _path = Path.GetFullPath(path);
    }

    /// <summary>
    /// Writes to a sibling temp file first, then replaces the target in one move, so readers see
    /// either the old snapshot or the whole new one and never a half-written file.
    /// </summary>
    public void Save(LauncherProfile profile, IReadOnlyList<GameServer> servers)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        try
        {
            File.WriteAllText(
                temp,
                JsonSerializer.Serialize(
                    new LauncherSnapshot(profile, servers, DateTime.UtcNow),
                    JsonOptions));
            File.Move(temp, _path, true);
        }
        finally
        {
            // Runs on both paths; after a successful move the temp file is gone, so this only
            // removes leftovers from a failed write. Errors are swallowed so cleanup can't hide
            // the original exception.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// Returns null on a missing, stale, locked, unreadable or malformed file; a bad cache never
    /// throws to the caller.
    /// </summary>
    public LauncherSnapshot? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var snapshot = JsonSerializer.Deserialize<LauncherSnapshot>(
                File.ReadAllText(_path),
                JsonOptions);
            // A snapshot older than 7 days, or one whose session has already expired, counts as a
            // miss, and so does one with no profile or server list. Example: saved 8 days ago gives
            // null even if the session is still valid.
            if (snapshot?.Profile is null || snapshot.Servers is null || snapshot.SavedAtUtc < DateTime.UtcNow.AddDays(-7) ||
                snapshot.Profile.SessionExpiresAt <= DateTime.UtcNow) return null;
            return snapshot;
        }
        catch (IOException)
        {
            // Не удаляем при transient-lock: старый файл безопаснее перезаписать позже.
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
