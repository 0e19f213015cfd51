using System.Security.Cryptography;
using System.Text;

namespace RemoteDesk.Client.Services;

/// <summary>
/// رمزنگاری دوطرفه رمز دائم برای ذخیره در تنظیمات —
/// با DPAPI و محدود به کاربرِ جاریِ همین ویندوز.
/// </summary>
public static class SecretProtector
{
    /// <summary>
    /// Unprotect needs the same entropy. Changing it makes every saved value come back as "".
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PeldeNor.SavedPassword.v1");

    /// <summary>متن ساده ← متن رمزنگاری شده با DPAPI.</summary>
    public static string Protect(string plain)
    {
        // Empty input and a failed protect both give "", so callers cannot tell them apart.
        if (string.IsNullOrEmpty(plain)) return "";
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(plain);
            byte[] enc = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(enc);
        }
        catch (Exception ex) { AppLog.Log("SECRET", "رمزنگاری ناموفق: " + ex.Message); return ""; }
    }

    /// <summary>متن رمزنگاری شده ← متن ساده با DPAPI.</summary>
    public static string Unprotect(string cipher)
    {
        if (string.IsNullOrEmpty(cipher)) return "";
        try
        {
            // A wrong user, another machine or bad base64 all return "", the same as empty input.
            byte[] dec = ProtectedData.Unprotect(Convert.FromBase64String(cipher), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(dec);
        }
        catch { return ""; }
    }
}
