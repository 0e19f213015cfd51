using System.IO;
using System.Text;

namespace RemoteDesk.Client.Services;

/// <summary>
/// The program's running log: one line per call, kept in a bounded buffer for the log tab and
/// feedback attachments, and appended to a file. Safe from any thread; never throws.
/// </summary>
public static class AppLog
{
    /// <summary>Lines kept in memory; the file keeps everything.</summary>
    public const int MaxLines = 5000;

    private static readonly object _gate = new();
    private static readonly Queue<string> _lines = new();
    private static string? _file;

    /// <summary>One formatted line, without a trailing newline.</summary>
    public static event Action<string>? LineAdded;

    /// <summary>%LocalAppData%\PeldeNor\logs\peldenor.log of the account the process runs as.</summary>
    public static string FilePath => _file ??= Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeldeNor", "logs", "peldenor.log");

    public static void Log(string tag, string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} [{tag}] {message}";
        lock (_gate)
        {
            _lines.Enqueue(line);
            while (_lines.Count > MaxLines) _lines.Dequeue();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
        try { LineAdded?.Invoke(line); } catch { }
    }

    public static void LogEx(string tag, string message, Exception ex) =>
        Log(tag, message + ": " + Ex(ex) + Environment.NewLine + ex.StackTrace);

    /// <summary>"Type: message → inner type: inner message", or "" for null.</summary>
    public static string Ex(Exception? ex)
    {
        if (ex is null) return "";
        var sb = new StringBuilder();
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (sb.Length > 0) sb.Append(" → ");
            sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
        }
        return sb.ToString();
    }

    /// <summary>The retained lines as one text, each ending in a newline as the log tab appends new ones.</summary>
    public static string Dump()
    {
        lock (_gate) return string.Concat(_lines.Select(l => l + Environment.NewLine));
    }

    /// <summary>Forgets the retained lines; the file stays.</summary>
    public static void Clear()
    {
        lock (_gate) _lines.Clear();
    }
}
