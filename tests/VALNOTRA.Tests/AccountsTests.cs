using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Services;
using Xunit;

namespace VALNOTRA.Tests;

public sealed class AccountsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ys-acct-").FullName;
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    private AccountStore Open(string key = "a.key") =>
        new(Path.Combine(_dir, "accounts.json"), true, new KeyFilePasswordProtector(Path.Combine(_dir, key)));

    [Fact]
    public void AddRenameRemove_PasswordIsStoredProtectedAndReadBack()
    {
        var store = Open();
        Assert.True(store.AddAccount(new Account { Name = "main", AccountName = "main", Password = "s3cret!" }));
        Assert.True(store.AddCharacter("main", new Character { Name = "Ayla", Server = "Antonia" }));
        Assert.True(store.AddCharacter("MAIN", new Character { Name = "Bea" }));
        Assert.False(store.AddCharacter("main", new Character { Name = "ayla" }));   // same name, other case
        Assert.False(store.AddAccount(new Account { Name = "Main" }));

        var text = File.ReadAllText(store.Path);
        Assert.DoesNotContain("s3cret!", text);
        Assert.Contains("PasswordBlob", text);

        // Rename the key and the sign-in the way the editor does, then save.
        var acct = store.FindByAccountName("MAIN")!;
        acct.Name = "alt"; acct.AccountName = "alt";
        store.Save();

        var again = Open();
        var read = again.FindAccount("alt")!;
        Assert.Equal("s3cret!", read.Password);
        Assert.False(read.PasswordDecryptFailed);
        Assert.Null(again.FindAccount("main"));
        Assert.Equal(["Ayla", "Bea"], read.Characters.Select(c => c.Name));

        // A changed password gets a fresh blob.
        read.Password = "n3w";
        again.Save();
        Assert.Equal("n3w", Open().FindAccount("alt")!.Password);

        Assert.True(again.RemoveCharacter("alt", "bea"));
        Assert.False(again.RemoveCharacter("alt", "nobody"));
        Assert.Equal(["Ayla"], Open().FindAccount("alt")!.Characters.Select(c => c.Name));
        Assert.True(again.RemoveAccount("ALT"));
        Assert.Empty(Open().Accounts);
    }

    [Fact]
    public void BlobFromAnotherKey_IsRefusedAndKeptForItsOwner()
    {
        var store = Open();
        store.AddAccount(new Account { Name = "main", AccountName = "main", Password = "pw" });

        var other = Open("b.key");
        var acct = other.FindAccount("main")!;
        Assert.True(acct.PasswordDecryptFailed);
        Assert.Equal("", acct.Password);

        // Saving under the wrong key must not destroy the blob: the owner still reads it.
        other.AddCharacter("main", new Character { Name = "Ayla" });
        Assert.Equal("pw", Open().FindAccount("main")!.Password);
    }

    [Fact]
    public void MarkLaunched_PersistsAndCorruptFileIsSetAside()
    {
        var store = Open();
        store.AddAccount(new Account { Name = "main" });
        store.AddCharacter("main", new Character { Name = "Ayla" });
        var when = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        store.MarkLaunched("main", "AYLA", when);
        Assert.Equal(when, Open().FindAccount("main")!.Characters[0].LastLaunchedUtc);

        File.WriteAllText(store.Path, "{ not json");
        var broken = Open();
        Assert.True(broken.LoadFailed);
        Assert.Empty(broken.Accounts);
        Assert.Single(Directory.GetFiles(_dir, "accounts.json.corrupt-*"));
    }
}
