using Microsoft.Win32;

namespace FontHarbor;

/// <summary>
/// One registry font entry as Scan reads it. The protection strings are never null because the
/// protection window's search calls Contains on them.
/// </summary>
public sealed class FontItem
{
    public string DisplayName { get; set; } = "";
    public string FamilyName { get; set; } = "";
    public string StyleName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string RegistryName { get; set; } = "";
    public string RegistryValue { get; set; } = "";
    public RegistryHive RegistryHive { get; set; }
    public string RegistryHiveName { get; set; } = "";
    public string RegistryKeyPath { get; set; } = "";
    public bool IsCollection { get; set; }
    public bool IsSystem { get; set; }
    public bool IsProtected { get; set; }
    public bool IsUserLocked { get; set; }
    public string TagsText { get; set; } = "";
    public string CategoriesText { get; set; } = "";
    public long FileSize { get; set; }
    public string SystemProtectionKind { get; set; } = "";
    public bool IsWindowsFont { get; set; }
    public string ProtectionText { get; set; } = "";
    public string ProtectionReason { get; set; } = "";
    /// <summary>What BackupAndRemove refuses: automatic protection or a lock set by the user.</summary>
    public bool IsLocked => IsProtected || IsUserLocked;
    /// <summary>The main list's check box; the batch commands act on checked rows.</summary>
    public bool IsChecked { get; set; }
}
