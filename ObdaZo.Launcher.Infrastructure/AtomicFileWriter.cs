namespace ObdaZo.Launcher.Infrastructure;

/// <summary>
/// Writes a sibling temp file and moves it over the target, as LauncherSnapshotCache does, so
/// readers see the old file or the whole new one.
/// </summary>
internal static class AtomicFileWriter
{
    public static void Write(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        try
        {
            File.WriteAllBytes(temp, content);
            File.Move(temp, path, true);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }
}
