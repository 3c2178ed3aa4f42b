/*
 * Appends text to a log file and rotates it into numbered archives once the next write would
 * exceed a byte limit. One static lock serializes appends to every path within the process.
 */
using System.Text;
namespace ObdaZo.Launcher.Infrastructure;

public static class BoundedLogFile
{
    internal const long DefaultMaxBytes = 8 * 1024 * 1024;
    internal const int DefaultArchiveCount = 3;
    private static readonly object Gate = new();

    public static void Append(string path, string line, long maxBytes = DefaultMaxBytes, int archiveCount = DefaultArchiveCount)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (maxBytes < 1) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        if (archiveCount < 1) throw new ArgumentOutOfRangeException(nameof(archiveCount));
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var incoming = Encoding.UTF8.GetByteCount(line);
            // With maxBytes 8,388,608, a file of 8,388,200 bytes plus a 500-byte line exceeds the
            // limit, so rotation happens first; a single line larger than the limit still lands in
            // the fresh file.
            if (File.Exists(path) && new FileInfo(path).Length + incoming > maxBytes) Rotate(path, archiveCount);
            File.AppendAllText(path, line, Encoding.UTF8);
        }
    }

    /// <summary>
    /// With archiveCount 3, .3 is deleted, .2 becomes .3, .1 becomes .2 and the live file becomes
    /// .1.
    /// </summary>
    private static void Rotate(string path, int archiveCount)
    {
        var oldest = path + "." + archiveCount;
        if (File.Exists(oldest)) File.Delete(oldest);
        for (var index = archiveCount - 1; index >= 1; index--)
        {
            var source = path + "." + index;
            if (File.Exists(source)) File.Move(source, path + "." + (index + 1));
        }
        File.Move(path, path + ".1");
    }
}
