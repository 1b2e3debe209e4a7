/*
 * Tests IllustratorScanner on real files in a temporary folder. Each instance gets its own folder,
 * and Dispose deletes it recursively. Write creates any nested folders, so tests can lay out trees
 * freely. The scanner reads font names from .ai files, merges them across files and matches them
 * to installed fonts. MatchBackupFont picks a single existing backup file for a name.
 */
namespace FontHarbor.Tests;

public sealed class IllustratorScannerTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("fontharbor-ai-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    string Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ScanReadsEveryMarkerAndMatchesInstalledFonts()
    {
        // One file holds every marker kind. These are /BaseFont with a subset prefix and a #20
        // escape, /FontName, /FontFamily with escaped parentheses, a DocumentFonts comment with a
        // %%+ continuation, and an XMP stFnt:fontName element.
        var first = Write("a.ai", "%PDF\n/BaseFont /ABCDEF+Helvetica#20Neue\n/FontName /Arial-BoldMT\n/FontFamily (Foo \\(Std\\) Sans)\n"
            + "%%DocumentFonts: MinionPro-Regular\n%%+ KozGoPr6N-Medium\n<stFnt:fontName>SourceHanSansCN-Bold</stFnt:fontName>");
        var second = Write(Path.Combine("nested", "b.ai"), "/FontName /Helvetica#20Neue");
        // Only .ai files are scanned, so this file leaves both counts at 2.
        Write("notes.txt", "/BaseFont /NotScanned");
        var helvetica = new FontItem { DisplayName = "Helvetica Neue", FamilyName = "Helvetica Neue" };
        var arial = new FontItem { DisplayName = "Arial Bold", FamilyName = "Arial" };

        var result = new IllustratorScanner().Scan(_root, [helvetica, arial]);

        Assert.False(result.Cancelled);
        Assert.Equal((2, 2), (result.DiscoveredFileCount, result.ScannedFileCount));
        // The prefix is stripped and #20 decoded, so both files' Helvetica entries merge and lead
        // with two files. The single-file names follow in alphabetical order.
        Assert.Equal(["Helvetica Neue", "Arial-BoldMT", "Foo (Std) Sans", "KozGoPr6N-Medium", "MinionPro-Regular", "SourceHanSansCN-Bold"],
            result.Fonts.Select(f => f.FontName));
        var top = result.Fonts[0];
        Assert.Equal(2, top.FileCount);
        // The file list is compared after a case-insensitive sort.
        Assert.Equal(new[] { first, second }.Order(StringComparer.OrdinalIgnoreCase), top.Files);
        Assert.Same(helvetica, top.MatchedFont);
        Assert.Same(arial, result.Fonts.Single(f => f.FontName == "Arial-BoldMT").MatchedFont);
        Assert.Null(result.Fonts.Single(f => f.FontName == "MinionPro-Regular").MatchedFont);
    }

    [Fact]
    public void ScanRefusesAMissingRootAndStopsWhenCancelled()
    {
        Write("a.ai", "/BaseFont /Helvetica");
        // One missing root among several makes the whole scan throw; it is not skipped.
        Assert.Throws<DirectoryNotFoundException>(() => new IllustratorScanner().Scan([_root, Path.Combine(_root, "gone")], []));
        // An already-cancelled token gives a cancelled result with no fonts.
        var cancelled = new IllustratorScanner().Scan(_root, [], null, new CancellationToken(true));
        Assert.True(cancelled.Cancelled);
        Assert.Empty(cancelled.Fonts);
    }

    [Fact]
    public void MatchBackupFontNeedsOneExistingFace()
    {
        // When exists is false, BackupPath points at a file that was never written.
        BackupEntry Backup(string display, string file, bool exists = true) => new()
        {
            DisplayName = display, FamilyName = "Foo Sans", BackupPath = exists ? Write(file, "font") : Path.Combine(_root, file)
        };
        var bold = Backup("Foo Sans Bold", "FooSans-Bold.ttf");
        List<BackupEntry> backups = [bold, Backup("Foo Sans Regular", "FooSans-Regular.ttf"), Backup("Bar Serif", "BarSerif.ttf", false)];

        // "FooSans-Bold" still finds "Foo Sans Bold". A face with no backup gives null, and so
        // does a name whose file is missing.
        Assert.Same(bold, IllustratorScanner.MatchBackupFont("FooSans-Bold", backups));
        Assert.Null(IllustratorScanner.MatchBackupFont("FooSans-Medium", backups));
        Assert.Null(IllustratorScanner.MatchBackupFont("Bar Serif", backups));
    }
}
