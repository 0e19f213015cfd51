using RemoteDesk.Client.Models;
using RemoteDesk.Client.Services;
using Xunit;

namespace RemoteDesk.Tests.Services;

public sealed class AddressBookTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "peldenor-book-" + Guid.NewGuid().ToString("N"));
    private string FilePath => Path.Combine(_dir, "addressbook.json");

    /// <summary>
    /// Errors are swallowed because a test may never have created the folder.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    [Fact]
    public void SaveThenLoad_InDataDir_RoundTrips()
    {
        // FolderFor picks the --data-dir= value out of the command line and ignores the other
        // arguments.
        var folder = AddressBook.FolderFor(new[] { "PeldeNor.exe", "--relaunched", "--data-dir=" + _dir });
        Assert.Equal(_dir, folder);
        // Assert.Equal on DateTime compares ticks, so StartedAt must survive the file to the tick.
        var started = DateTime.Now;
        var book = new AddressBook(folder);
        book.Data.MyDisplayName = "علی";
        book.Data.Proxy.Mode = NetConnectionMode.ManualProxy;
        book.Data.ConnectionHistory.Add(new ConnectionRecord { PeerId = "123", Direction = "Outgoing", StartedAt = started });
        book.Data.GatewayCredentials["gw|guid"] = new GatewayCredential { Address = "55-7" };
        book.Save();

        var again = new AddressBook(folder);
        again.Load();
        Assert.Equal("علی", again.Data.MyDisplayName);
        Assert.Equal(NetConnectionMode.ManualProxy, again.Data.Proxy.Mode);
        Assert.Equal(started, Assert.Single(again.Data.ConnectionHistory).StartedAt);
        Assert.Equal("55-7", again.Data.GatewayCredentials["gw|guid"].Address);
    }

    [Fact]
    public void Save_WritesUserIdentityForDiskInsteadOfTheMachineIdentity()
    {
        var book = new AddressBook(_dir);
        book.Data.MyId = "machine-id";
        book.Data.MySecret = "machine-secret";
        // The file gets the user identity, while the in-memory Data keeps the machine identity.
        book.UserIdentityForDisk = ("user-id", "user-secret");
        book.Save();

        var again = new AddressBook(_dir);
        again.Load();
        Assert.Equal(("user-id", "user-secret"), (again.Data.MyId, again.Data.MySecret));
        Assert.Equal("machine-id", book.Data.MyId);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"MyDisplayName\": \"x\", ")]
    public void Load_MissingOrCorruptFile_KeepsDefaults(string? content)
    {
        if (content != null) { Directory.CreateDirectory(_dir); File.WriteAllText(FilePath, content); }
        var book = new AddressBook(_dir);
        book.Load();
        // Load neither throws nor leaves nulls: defaults stay and Contacts is non-null.
        Assert.Equal(new AddressBookData().MyDisplayName, book.Data.MyDisplayName);
        Assert.NotNull(book.Data.Contacts);
    }
}
