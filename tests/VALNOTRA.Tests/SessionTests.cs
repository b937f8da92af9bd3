using VALNOTRA.MultiBox.Sessions;
using Xunit;

namespace VALNOTRA.Tests;

public sealed class SessionTests
{
    [Fact]
    public void DuplicateNamesGetNumberedSuffixesCaseInsensitively()
    {
        var m = new SessionManager();
        Assert.Equal("Bob", m.AddSessionUnique("Bob", 0).Name);
        Assert.Equal("Bob#2", m.AddSessionUnique("Bob", 1).Name);
        Assert.Equal("bob#3", m.AddSessionUnique("bob", 2).Name);
        Assert.Null(m.TryAddSession("BOB", 3));
        Assert.Equal("Bob", m.Active.Name);              // the first add is active
        Assert.True(m.RemoveSession("bob#2"));
        Assert.Equal("Bob#2", SessionNaming.ForCharacter(" Bob ", 0, m));
        Assert.Equal("Client3", SessionNaming.ForCharacter("SELF", 2, m));
        Assert.Equal("Client1", SessionNaming.BaseName("  ", -4));
        Assert.Throws<ArgumentException>(() => SessionNaming.MakeUnique(" ", []));
    }
}
