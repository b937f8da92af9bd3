using VALNOTRA.Desktop.ReleaseNotes;
using Xunit;

namespace VALNOTRA.Tests;

public sealed class ReleaseNotesTests
{
    [Fact]
    public void Book_loads_folder_notes_and_search_counts_items_per_build()
    {
        var app = Directory.CreateTempSubdirectory("notes-").FullName;
        try
        {
            var folder = Path.Combine(app, ReleaseNotesBook.FolderName);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "2.1.0.md"), "# 2.1.0 (beta)\n\n## Fixes\n- Fixed `crash` on exit\n  when minimized\n- Crash crash in login\n\nThanks to all.\n");
            File.WriteAllText(Path.Combine(folder, "2.0.0.md"), "# 2.0.0\n\nNew\n- Squad launch\n");
            File.WriteAllText(Path.Combine(folder, "empty.md"), "# 1.9.0\n");

            var book = ReleaseNotesBook.Load(app, "2.1.0");
            Assert.Equal(2, book.Sections.Count);
            var v21 = book.Sections.Single(s => s.Version == "2.1.0");
            Assert.Equal("Fixed crash on exit when minimized", v21.Groups[0].Items[0].Text);
            Assert.Equal("New", book.Sections.Single(s => s.Version == "2.0.0").Groups[0].Title);

            var r = ReleaseNotesSearch.Run(book.Sections, "  CRASH ");
            Assert.Equal("CRASH", r.Query);
            Assert.Equal(2, r.TotalMatches);            // items, not occurrences
            Assert.Equal(1, r.BuildsWithMatches);
            Assert.Equal(0, r.CountFor("2.0.0"));
            Assert.Equal(2, r.Sections.Count);
            Assert.Equal(new[] { (0, 5), (6, 5) }, ReleaseNotesSearch.Find("Crash crash", "crash"));
            Assert.Equal(4, ReleaseNotesSearch.Run(book.Sections, "").TotalMatches);
        }
        finally { Directory.Delete(app, true); }
    }

    [Fact]
    public void Single_file_counts_only_for_the_installed_version()
    {
        var app = Directory.CreateTempSubdirectory("notes-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(app, ReleaseNotesBook.SingleFileName), "# 2.4\n- one\n");
            Assert.False(ReleaseNotesBook.Load(app, "2.4.0").HasNotes);
            Assert.True(ReleaseNotesBook.Load(app, "2.4").HasNotes);
        }
        finally { Directory.Delete(app, true); }
    }

    [Fact]
    public void This_build_ships_its_notes_beside_the_app()
    {
        var info = typeof(VALNOTRA.Desktop.MauiProgram).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion;
        var version = VALNOTRA.Desktop.Services.AboutInfo.ParseInformationalVersion(info).Version;
        Assert.True(ReleaseNotesBook.Load(AppContext.BaseDirectory, version).HasNotes);
    }
}
