using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RemoteDesk.Client.Services;

/// <summary>
/// A small picture of each peer's screen for the peer cards: a JPEG about 320 pixels wide in
/// %LocalAppData%\PeldeNor\thumbs, replaced by the session window now and then.
/// </summary>
public static class ThumbnailStore
{
    private const int Width = 320;

    private static string PathFor(string peerId)
    {
        // Peer ids may be "ip:port"; characters a file name cannot hold become '_'.
        var invalid = Path.GetInvalidFileNameChars();
        var name = new string(peerId.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeldeNor", "thumbs", name + ".jpg");
    }

    /// <summary>Saves a scaled copy of the frame (runs on the thread pool with a frozen frame); errors are swallowed.</summary>
    public static void Save(string peerId, BitmapSource frame)
    {
        try
        {
            if (string.IsNullOrEmpty(peerId) || frame.PixelWidth <= 0) return;
            double scale = Math.Min(1.0, Width / (double)frame.PixelWidth);
            var small = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
            var enc = new JpegBitmapEncoder { QualityLevel = 80 };
            enc.Frames.Add(BitmapFrame.Create(small));
            var path = PathFor(peerId);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var ms = new MemoryStream();
            enc.Save(ms);
            File.WriteAllBytes(path, ms.ToArray());
        }
        catch (Exception ex) { AppLog.Log("THUMB", "ذخیره‌ی تصویرِ کوچک ناموفق بود: " + ex.Message); }
    }

    /// <summary>The saved thumbnail, frozen; null when there is none.</summary>
    public static ImageSource? Load(string peerId)
    {
        try
        {
            var path = PathFor(peerId ?? "");
            if (string.IsNullOrEmpty(peerId) || !File.Exists(path)) return null;
            // Read from a copy in memory: the file stays unlocked and a newer save is not hidden by the image cache.
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new MemoryStream(File.ReadAllBytes(path));
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch { return null; }
    }
}
