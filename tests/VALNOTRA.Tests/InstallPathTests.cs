using VALNOTRA.Control.Install;
using Xunit;

namespace VALNOTRA.Tests;

public class InstallPathTests
{
    sealed class FakeRegistry(Dictionary<(RegistryHiveKind, string, string), string> values) : IRegistryValueReader
    {
        public string ReadString(RegistryHiveKind hive, string subKey, string valueName) =>
            hive == RegistryHiveKind.CurrentUser && valueName == "DisplayIcon"
                ? throw new UnauthorizedAccessException()
                : values.GetValueOrDefault((hive, subKey, valueName))!;
    }

    const string Key = Eq2InstallPathResolver.RegistrySubKey;
    static readonly string Wow = Eq2InstallPathResolver.FallbackRegistryKeys[1].SubKey;

    [Fact]
    public void Resolves_the_first_registry_candidate_that_exists()
    {
        var reg = new FakeRegistry(new()
        {
            [(RegistryHiveKind.CurrentUser, Key, "UninstallString")] = "relative\\EverQuest2.exe",
            [(RegistryHiveKind.LocalMachine, Key, "DisplayIcon")] = "\"D:/Old/EverQuest2.exe\",0",
            [(RegistryHiveKind.LocalMachine, Wow, "DisplayIcon")] = "C:/Games/EQ2/LaunchPad.exe,0",
        });
        var present = new HashSet<string> { Path.Combine("C:/Games/EQ2", Eq2InstallPathResolver.GameExeName) };
        Assert.Equal(Path.Combine("C:/Games/EQ2", "EverQuest2.exe"), Eq2InstallPathResolver.Resolve(reg, present.Contains));
        Assert.Equal(Eq2InstallPathResolver.FallbackGameExe, Eq2InstallPathResolver.Resolve(reg, _ => false));
        Assert.Equal("E:/x.exe", Eq2InstallPathResolver.MergePersisted("E:/x.exe", "r"));
        Assert.Equal("r", Eq2InstallPathResolver.MergePersisted(" " + Eq2InstallPathResolver.FallbackGameExe.ToLowerInvariant(), "r"));
    }
}
