using RemoteDesk.Client.Models;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Services;

/// <summary>
/// The quality policy in force: the server's (ServerQualityPolicyJson) or the local settings,
/// as UseServerQualityPolicy chooses. Refresh after either changes; sessions read Current.
/// </summary>
public static class QualitySettings
{
    private static volatile QualityPolicy _server = new();
    private static volatile QualityPolicy _current = new();

    public static QualityPolicy Server => _server;
    public static QualityPolicy Current => _current;

    public static void Refresh(AddressBookData d)
    {
        var server = QualityPolicy.Parse(d.ServerQualityPolicyJson);
        _server = server;
        _current = d.UseServerQualityPolicy ? server : QualityPolicy.Normalize(new QualityPolicy
        {
            InternetMode = d.QualityInternetMode,
            LanMode = d.QualityLanMode,
            StartScale = d.QualityStartScale,
            StepSeconds = d.QualityStepSeconds,
            Congestion = d.QualityCongestion,
        });
    }
}
