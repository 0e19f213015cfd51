using System.Security.Cryptography;
using System.Text;

namespace RemoteDesk.Shared;

/// <summary>
/// فایلِ نسخه که با ECDSA امضا می‌شود. فرمت:
///   version
///   sha256:FILE=HASH      (یک خط برای هر فایلِ پوشه)
///   [note:متنِ فارسی …]   (تا ۴۰ خط؛ در SIG می‌آید پس دستکاری برنمی‌دارد)
///   sig:BASE64(ECDSA-P256-SHA256(همه خطوطِ بالا با \n تا و شامل note))
/// چون hashها درون فایلِ امضا‌شده‌اند، تنها یک امضا لازم است.
/// </summary>
public static class UpdateManifest
{
    public const string ShaPrefix = "sha256:";
    public const string SigPrefix = "sig:";
    public const string NotePrefix = "note:";
    public const int MaxNotes = 40;
    public const int MaxNoteLength = 300;

    /// <summary>یادداشت ایمن: کنترلی/خط‌نو حذف، زیر ۳۰۰ نویسه.</summary>
    public static string CleanNote(string? s)
    {
        // Null, empty and whitespace-only notes all collapse to the empty string, which ReadNotes
        // then drops.
        if (string.IsNullOrWhiteSpace(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
            if (!char.IsControl(ch)) sb.Append(ch);
        var t = sb.ToString().Trim();
        // Control characters (including tab and newline) are removed before trimming, so the
        // 300-char cut applies to the cleaned text.
        return t.Length <= MaxNoteLength ? t : t[..MaxNoteLength];
    }

    public static List<string> ReadNotes(string body)
        => SplitLines(body)
            .Where(l => l.StartsWith(NotePrefix, StringComparison.Ordinal))
            .Select(l => CleanNote(l[NotePrefix.Length..]))
            .Where(l => l.Length > 0)
            .Take(MaxNotes)
            .ToList();

    /// <summary>
    /// Signing and verifying must split identically: BOM stripped, CR removed, trailing spaces
    /// trimmed, blank lines dropped, or a CRLF copy would fail verification.
    /// </summary>
    private static string[] SplitLines(string body)
        => body.TrimStart('\uFEFF').Replace("\r", "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.TrimEnd())
            .Where(l => l.Length > 0)
            .ToArray();

    /// <summary>
    /// بدنه‌ی امضا‌شده از خطوطِ بدون‌امضا؛ قالبی که Verify می‌پذیرد.
    /// </summary>
    public static string Sign(IEnumerable<string> unsignedLines, ECDsa privateKey)
    {
        // Same normalisation as SplitLines, so the signed body equals what Verify rebuilds from
        // the file.
        var lines = unsignedLines.Select(l => l.TrimEnd()).Where(l => l.Length > 0).ToArray();
        var body = string.Join("\n", lines);
        var sig = privateKey.SignData(Encoding.UTF8.GetBytes(body), HashAlgorithmName.SHA256);
        return body + "\n" + SigPrefix + Convert.ToBase64String(sig) + "\n";
    }

    /// <summary>
    /// اعتبارسنجی بدنه با کلید عمومی (SPKI.DER base64). hashها = فایل→هش.
    /// فقط یک امضا در پایان (و هیچ خط اضافه‌ای بعدش) پذیرفته می‌شود.
    /// </summary>
    public static bool Verify(string body, string publicKeySpkiBase64,
        out Dictionary<string, string> hashes, out string error)
    {
        hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        error = "";
        try
        {
            var lines = SplitLines(body);
            // The last sig: line is taken; any line after it is rejected next, so nothing unsigned
            // can be appended.
            var sigIdx = Array.FindLastIndex(lines, l => l.StartsWith(SigPrefix, StringComparison.Ordinal));
            if (sigIdx < 0) { error = "فایلِ نسخه امضا ندارد."; return false; }
            if (sigIdx != lines.Length - 1) { error = "بعد از امضا خطِ اضافه هست (دستکاری)."; return false; }

            // Every line before the signature, notes included, is covered, so notes cannot be
            // altered without breaking it.
            var unsigned = string.Join("\n", lines.Take(sigIdx));
            // Malformed base64 or key throws and lands in the catch, returning false with the
            // message.
            var sig = Convert.FromBase64String(lines[sigIdx][SigPrefix.Length..]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
            if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(unsigned), sig, HashAlgorithmName.SHA256))
            { error = "امضای فایلِ نسخه نامعتبر است."; return false; }

            foreach (var l in lines.Take(sigIdx))
            {
                // Hashes are read only after the signature passes, so unsigned lines never reach
                // the dictionary.
                if (!l.StartsWith(ShaPrefix, StringComparison.Ordinal)) continue;
                var kv = l[ShaPrefix.Length..];
                // Last '=' splits name from hash, so a name containing '=' still parses;
                // "a=b.dll=AB" gives "a=b.dll".
                var eq = kv.LastIndexOf('=');
                if (eq <= 0) continue;
                // Duplicate names keep the later line; hashes are uppercased to match FileSha256's
                // Convert.ToHexString output.
                hashes[kv[..eq]] = kv[(eq + 1)..].Trim().ToUpperInvariant();
            }
            return true;
        }
        catch (Exception ex) { error = "بررسیِ امضا ممکن نشد: " + ex.Message; return false; }
    }

    public static string FileSha256(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs));
    }
}
