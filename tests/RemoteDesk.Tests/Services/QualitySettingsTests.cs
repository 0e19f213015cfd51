using RemoteDesk.Client.Models;
using RemoteDesk.Client.Services;
using Xunit;

namespace RemoteDesk.Tests.Services;

public class QualitySettingsTests
{
    [Fact]
    public void Refresh_ChoosesServerOrLocalPolicy()
    {
        var d = new AddressBookData
        {
            ServerQualityPolicyJson = "{\"internetMode\":\"ramp\",\"startScale\":75}",
            QualityInternetMode = "full",
            QualityStartScale = 30,
            UseServerQualityPolicy = true,
        };
        QualitySettings.Refresh(d);
        Assert.Equal("ramp", QualitySettings.Current.InternetMode);
        Assert.Equal(75, QualitySettings.Current.StartScale);

        d.UseServerQualityPolicy = false;
        QualitySettings.Refresh(d);
        Assert.Equal("full", QualitySettings.Current.InternetMode);
        Assert.Equal(35, QualitySettings.Current.StartScale);   // local value, normalised
        Assert.Equal("ramp", QualitySettings.Server.InternetMode);
    }
}
