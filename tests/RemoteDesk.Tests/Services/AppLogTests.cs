using RemoteDesk.Client.Services;
using Xunit;

namespace RemoteDesk.Tests.Services;

public class AppLogTests
{
    [Fact]
    public void Lines_are_tagged_raised_and_kept_within_the_bound()
    {
        var seen = new List<string>();
        // Kept in a variable so the same delegate is removed from the static event.
        Action<string> handler = seen.Add;
        AppLog.LineAdded += handler;
        try
        {
            for (int i = 0; i <= AppLog.MaxLines; i++) AppLog.Log("TEST", "line " + i);
        }
        finally { AppLog.LineAdded -= handler; }

        Assert.EndsWith("[TEST] line " + AppLog.MaxLines, seen[^1]);
        var dump = AppLog.Dump();
        Assert.EndsWith(Environment.NewLine, dump);   // the log tab appends each new line after it
        var kept = dump.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(AppLog.MaxLines, kept.Length);
        Assert.DoesNotContain(kept, l => l.EndsWith("[TEST] line 0"));
        // The file also receives the newest line.
        Assert.Contains("line " + AppLog.MaxLines, File.ReadAllText(AppLog.FilePath));
    }

    [Fact]
    public void Ex_names_the_whole_chain()
    {
        var ex = new InvalidOperationException("outer", new IOException("inner"));

        Assert.Equal("InvalidOperationException: outer → IOException: inner", AppLog.Ex(ex));
        // A null exception gives an empty string.
        Assert.Equal("", AppLog.Ex(null));
    }
}
