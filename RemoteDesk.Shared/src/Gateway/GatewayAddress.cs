#nullable enable

namespace RemoteDesk.Shared.Gateway;

/// <summary>
/// The address of one client behind an organisation gateway: the gateway's id (1 to 12 digits),
/// a dash and the client's extension (1 to 9999), as in "123456789-12". It holds no dot, since a
/// dotted target is taken for an IP address or a host name.
/// </summary>
public static class GatewayAddress
{
    public const char Separator = '-';
    public const int MaxExtension = 9999;

    public static string Format(string gatewayId, int ext) => gatewayId + Separator + ext;

    public static bool TryParse(string? s, out string gatewayId, out int ext)
    {
        gatewayId = "";
        ext = 0;
        if (string.IsNullOrEmpty(s)) return false;
        int i = s.IndexOf(Separator);
        if (i <= 0 || i > 12 || i == s.Length - 1 || s.Length - i - 1 > 4) return false;
        var id = s[..i];
        var tail = s[(i + 1)..];
        if (!id.All(char.IsAsciiDigit) || !tail.All(char.IsAsciiDigit)) return false;
        int e = int.Parse(tail);
        if (e < 1 || e > MaxExtension) return false;
        gatewayId = id;
        ext = e;
        return true;
    }

    public static bool IsGatewayAddress(string? id) => TryParse(id, out _, out _);

    /// <summary>
    /// Turns a typed address of digits (Persian, Arabic or ASCII) and one separator
    /// (-, _, /, *, #, : or a Unicode dash) into the canonical form. Any other text comes back as it was.
    /// </summary>
    public static string Normalize(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (char.IsDigit(ch)) sb.Append((char)('0' + (int)char.GetNumericValue(ch)));
            else if (ch is '-' or '_' or '/' or '*' or '#' or ':' or '\u2010' or '\u2011' or '\u2012' or '\u2013' or '\u2014' or '\u2212')
                sb.Append(Separator);
            else return s;
        }
        var t = sb.ToString();
        return TryParse(t, out var gw, out var ext) ? Format(gw, ext) : t;
    }
}
