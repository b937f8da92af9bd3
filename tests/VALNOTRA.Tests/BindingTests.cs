using VALNOTRA.Input.Binding;
using Xunit;

namespace VALNOTRA.Tests;

public sealed class BindingTests
{
    [Theory]
    [InlineData("Shift+CTRL+L", "ctrl+shift+l", 0x4C)]
    [InlineData("shift+`", "shift+`", 0xC0)]
    [InlineData("alt+f5", "alt+f5", 0x74)]
    [InlineData("NumLock", "numlock", 0x90)]
    [InlineData("ctrl+shift", "ctrl+shift", 0)]
    public void CombosNormalize(string text, string normalized, int vk)
    {
        Assert.True(KeyCombo.TryParse(text, out var kc));
        Assert.Equal((normalized, vk, vk > 0), (kc.ToString(), kc.VirtualKey, kc.IsValid));
    }

    [Theory]
    [InlineData("")]
    [InlineData("ctrl++l")]
    [InlineData("ctrl+ctrl+l")]
    [InlineData("a+b")]
    [InlineData("f25")]
    [InlineData("hyper+l")]
    public void BadCombosDoNotParse(string text) => Assert.False(KeyCombo.TryParse(text, out _));

    [Fact]
    public void BindingAgainReplacesAndUnbindReportsAbsence()
    {
        var m = new BindManager();
        KeyCombo.TryParse("ctrl+l", out var kc);
        m.BindKey("log", kc, "first");
        m.BindKey("LOG", kc, "second");
        var info = Assert.Single(m.All()).ToInfo();
        Assert.Equal(("LOG", "ctrl+l", true, "second"), (info.Name, info.Combo, info.Enabled, info.Command));
        Assert.True(m.Unbind("log"));
        Assert.False(m.Unbind("log"));
    }
}
