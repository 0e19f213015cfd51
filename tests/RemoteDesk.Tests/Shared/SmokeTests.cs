using RemoteDesk.Shared.Session;
using Xunit;
namespace RemoteDesk.Tests.Shared;
public class SmokeTests { [Fact] public void T() => Assert.Equal(2, (int)SessionMessageType.Screen); }
