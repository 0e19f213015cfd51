namespace RemoteDesk.Client.Services;

public static class FileSizeFormatter
{
    /// <summary>
    /// Binary steps of 1024: 1536 bytes gives "1.5 KB", 3145728 gives "3.0 MB".
    /// </summary>
    public static string Format(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / 1024.0 / 1024.0:F1} MB";
    }
}
