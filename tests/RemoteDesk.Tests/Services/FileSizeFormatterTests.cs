using RemoteDesk.Client.Services;
using Xunit;

namespace RemoteDesk.Tests.Services;

public class FileSizeFormatterTests
{
    /// <summary>
    /// Steps of 1024. 1023 stays whole bytes; 1536 / 1024 = 1.5 KB; 3145728 = 3 × 1024² = 3.0 MB.
    /// </summary>
    [Theory]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(3145728, "3.0 MB")]
    public void Format_UsesBinarySteps(long bytes, string expected)
        => Assert.Equal(expected, FileSizeFormatter.Format(bytes));
}
