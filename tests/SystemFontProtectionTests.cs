/*
 * Tests SystemFontProtection.Apply, which sets protection flags and display texts on a FontItem in
 * place. It uses the file path, IsSystem, IsCollection and the user-lock flag. Paths are built
 * under the Fonts folder path without checking it exists, because being a Windows font depends on
 * that location.
 */
namespace FontHarbor.Tests;

public class SystemFontProtectionTests
{
    static readonly string FontsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>
    /// Apply changes the item itself; this returns the same item so asserts can chain.
    /// </summary>
    static FontItem Applied(FontItem font) { SystemFontProtection.Apply(font); return font; }

    [Fact]
    public void ListedWindowsFontsAreProtectedWithTheirKind()
    {
        // A listed file in the Fonts folder with IsSystem is Windows, protected and locked. Its
        // kind depends on the file: UI, language support or other preinstalled.
        var ui = Applied(new FontItem { FilePath = Path.Combine(FontsFolder, "segoeui.ttf"), IsSystem = true });
        Assert.True(ui.IsWindowsFont && ui.IsProtected && ui.IsLocked);
        Assert.Equal("系统界面", ui.SystemProtectionKind);
        Assert.Contains("系统界面", ui.ProtectionText);
        Assert.NotEqual("", ui.ProtectionReason);
        Assert.Equal("语言支持", Applied(new FontItem { FilePath = Path.Combine(FontsFolder, "SimHei.ttf"), IsSystem = true }).SystemProtectionKind);
        Assert.Equal("语言支持", Applied(new FontItem { FilePath = Path.Combine(FontsFolder, "YuGothM.ttc"), IsSystem = true }).SystemProtectionKind);
        Assert.Equal("Windows预装", Applied(new FontItem { FilePath = Path.Combine(FontsFolder, "arial.ttf"), IsSystem = true }).SystemProtectionKind);
    }

    [Fact]
    public void OnlyMachineWideListedFilesInTheFontsFolderAreWindowsFonts()
    {
        // Each case fails one condition: an unlisted name, a listed name outside the folder, or
        // IsSystem left false. All end with empty kind, text and reason.
        var thirdParty = Applied(new FontItem { FilePath = Path.Combine(FontsFolder, "BrandSans-Bold.otf"), IsSystem = true });
        var elsewhere = Applied(new FontItem { FilePath = Path.Combine(Path.GetTempPath(), "arial.ttf"), IsSystem = true });
        var perUser = Applied(new FontItem { FilePath = Path.Combine(FontsFolder, "arial.ttf") });
        foreach (var font in new[] { thirdParty, elsewhere, perUser })
        {
            Assert.False(font.IsWindowsFont || font.IsLocked);
            Assert.Equal(("", "", ""), (font.SystemProtectionKind, font.ProtectionText, font.ProtectionReason));
        }
    }

    [Fact]
    public void CollectionsAndUserLocksShowTheirOwnProtection()
    {
        // A caller-protected collection stays protected and gets collection text without becoming
        // a Windows font.
        var collection = Applied(new FontItem { FilePath = Path.Combine(FontsFolder, "brand.ttc"), IsSystem = true, IsCollection = true, IsProtected = true });
        Assert.True(collection.IsProtected && !collection.IsWindowsFont);
        Assert.Equal("集合保护", collection.ProtectionText);
        Assert.NotEqual("", collection.ProtectionReason);
        // A user lock sets IsLocked but not IsProtected.
        var locked = Applied(new FontItem { FilePath = @"C:\Users\a\fonts\brand.ttf", IsUserLocked = true });
        Assert.True(locked.IsLocked && !locked.IsProtected);
        Assert.Equal("手动锁定", locked.ProtectionText);
    }
}
