using VALNOTRA.API.Paths;
using Xunit;

namespace VALNOTRA.Tests;

public sealed class PathsTests
{
    [Fact]
    public void LegacyUserFoldersAreCopiedToTheirNewNamesInNativeSeparators()
    {
        var dir = Directory.CreateTempSubdirectory("paths-").FullName;
        try
        {
            var legacy = Path.Combine(dir, "Config", "OgreBot");
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "a.json"), "{}");
            var log = new List<string>();
            BradetroFolders.MigrateUserData(dir, log.Add);
            Assert.True(File.Exists(Path.Combine(dir, "Config", "Bradetro", "a.json")), string.Join("\n", log));
            Assert.True(File.Exists(Path.Combine(legacy, "a.json")));      // the old folder is kept
            Assert.Equal(Path.Combine("Config", "Bradetro", "Profiles"), BradetroFolders.UserConfigPath("Profiles"));
            Assert.Equal(Path.Combine("Scripts", "Bradetro", "EQ2", "UI", "x.json"), BradetroFolders.Content("UI", "x.json"));
        }
        finally
        {
            BradetroFolders.ResetEffective();
            Directory.Delete(dir, true);
        }
    }
}
