using RemoteDesk.Client.Services;
using Xunit;

namespace RemoteDesk.Tests.Services;

public class DiagnosticModeTests
{
    [Fact]
    public void StartsOff_AndTheShortcutTogglesItOnAndOff()
    {
        Assert.False(DiagnosticMode.Enabled);
        Assert.True(DiagnosticMode.Toggle());
        Assert.True(DiagnosticMode.Enabled);
        Assert.False(DiagnosticMode.Toggle());
        Assert.False(DiagnosticMode.Enabled);
    }
}
