/*
 * Builds a list of installed fonts from the machine-wide and per-user font registry keys, and
 * deletes, backs up, restores and installs font files. Scan reads both hives through
 * ReadRegistryFonts, merges duplicates and attaches tags, categories and locks from AppSettings,
 * keyed by the lowercase full file path. BackupAndRemove copies the file into a timestamped backup
 * folder and writes a JSON manifest before it changes the registry or the file. Restore and
 * LoadBackups read those manifests back. InstallForCurrentUser names the stored copy by a content
 * hash, and each operation that changes fonts ends by broadcasting a font change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Media;
using Microsoft.Win32;

namespace FontHarbor;

public sealed class FontService
{
    /// <summary>
    /// Shared serializer options for the indented backup manifests written by SaveManifest.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new() { WriteIndented = true };
    private const string SystemFontsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
    private const string UserFontsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool RemoveFontResourceEx(string name, uint flags, nint reserved);

    /// <summary>
    /// The code treats a return value of 0 as a failed load.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int AddFontResourceEx(string name, uint flags, nint reserved);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SendMessageTimeout(nint hWnd, uint msg, nint wParam, nint lParam, uint flags, uint timeout, out nint result);

    public List<FontItem> Scan(AppSettings settings)
    {
        var items = new List<FontItem>();
        // The machine hive is read through the 64-bit view and the user hive through the default
        // view. BackupAndRemove and Restore open the same views again when they write.
        ReadRegistryFonts(RegistryHive.LocalMachine, RegistryView.Registry64, SystemFontsKey, true, settings, items);
        ReadRegistryFonts(RegistryHive.CurrentUser, RegistryView.Default, UserFontsKey, false, settings, items);
        // An entry is a duplicate when it has the same hive and value name, ignoring case. Only
        // the first entry of each group is kept.
        var logicalFonts = items
            .GroupBy(x => x.RegistryHiveName + "|" + x.RegistryName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        // When two or more entries point to the same full file path, ignoring case, all of them
        // are marked as a collection and protected.
        foreach (var group in logicalFonts.GroupBy(x => Path.GetFullPath(x.FilePath), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
        {
            foreach (var item in group)
            {
                item.IsCollection = true;
                item.IsProtected = true;
            }
        }
        foreach (var item in logicalFonts) SystemFontProtection.Apply(item);
        // The result is sorted by family name and then by display name.
        return logicalFonts.OrderBy(x => x.FamilyName).ThenBy(x => x.DisplayName).ToList();
    }

    private static void ReadRegistryFonts(RegistryHive hive, RegistryView view, string keyPath, bool system, AppSettings settings, List<FontItem> target)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var key = baseKey.OpenSubKey(keyPath);
        if (key is null) return;
        foreach (var name in key.GetValueNames())
        {
            var value = key.GetValue(name)?.ToString();
            if (string.IsNullOrWhiteSpace(value)) continue;
            // A relative registry value is resolved against the Fonts special folder. For example,
            // "arial.ttf" becomes that folder followed by \arial.ttf.
            var filePath = Path.IsPathRooted(value) ? value : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), value);
            var family = CleanFamilyName(name);
            var style = GetStyle(name);
            var friendlyName = name;
            var collection = new[] { ".ttc", ".otc" }.Contains(Path.GetExtension(filePath).ToLowerInvariant());
            // Names starting with "FontHarbor_" are the hash-based names that
            // InstallForCurrentUser creates. They say nothing about the font, so its real family
            // and face names are read from the file when it exists.
            if (!collection && name.StartsWith("FontHarbor_", StringComparison.Ordinal) && File.Exists(filePath))
            {
                try
                {
                    var typeface = new GlyphTypeface(new Uri(filePath));
                    // The en-US family and face names are used when present. Otherwise the first
                    // available name is used.
                    family = typeface.FamilyNames.TryGetValue(CultureInfo.GetCultureInfo("en-US"), out var preferredFamily)
                        ? preferredFamily
                        : typeface.FamilyNames.Values.First();
                    style = typeface.FaceNames.TryGetValue(CultureInfo.GetCultureInfo("en-US"), out var preferredStyle)
                        ? preferredStyle
                        : typeface.FaceNames.Values.First();
                    friendlyName = family + " · " + style;
                }
                catch { }
            }
            // The lowercase full path is the key used to look up tags, category membership and
            // locks in the settings.
            var canonical = Path.GetFullPath(filePath).ToLowerInvariant();
            settings.Tags.TryGetValue(canonical, out var tags);
            var categories = settings.Categories.Where(x => x.Value.Contains(canonical, StringComparer.OrdinalIgnoreCase)).Select(x => x.Key).OrderBy(x => x).ToList();
            target.Add(new FontItem
            {
                DisplayName = friendlyName,
                FamilyName = family,
                StyleName = style,
                FilePath = filePath,
                RegistryName = name,
                RegistryValue = value,
                RegistryHive = hive,
                RegistryHiveName = hive.ToString(),
                RegistryKeyPath = keyPath,
                IsCollection = collection,
                IsSystem = system,
                IsProtected = collection,
                IsUserLocked = settings.LockedFonts.Contains(canonical, StringComparer.OrdinalIgnoreCase),
                TagsText = tags is null ? "" : string.Join(", ", tags),
                CategoriesText = string.Join(", ", categories),
                FileSize = File.Exists(filePath) ? new FileInfo(filePath).Length : 0
            });
        }
    }

    /// <summary>
    /// Removes the "(TrueType)" and "(OpenType)" markers, then removes at most one trailing style
    /// word, checked in the order of the array. " Bold Italic" comes before " Italic", so "Arial
    /// Bold Italic (TrueType)" becomes "Arial". "Foo Light Italic" only loses " Italic" and becomes
    /// "Foo Light".
    /// </summary>
    private static string CleanFamilyName(string valueName)
    {
        var result = valueName
            .Replace("(TrueType)", "", StringComparison.OrdinalIgnoreCase)
            .Replace("(OpenType)", "", StringComparison.OrdinalIgnoreCase)
            .Trim();
        foreach (var style in new[] { " Bold Italic", " Bold", " Italic", " Light", " Medium", " Semibold", " Regular" })
            if (result.EndsWith(style, StringComparison.OrdinalIgnoreCase)) return result[..^style.Length].Trim();
        return result;
    }

    /// <summary>
    /// Matches substrings anywhere in the name, and the first weight that matches wins. ExtraLight
    /// is tested before Light and Semibold before Bold, so "Segoe UI Semibold Italic" gives "Semi
    /// Bold Italic". "Extra Bold" matches Bold and gives "Bold".
    /// </summary>
    private static string GetStyle(string name)
    {
        bool italic = name.Contains("Italic", StringComparison.OrdinalIgnoreCase) || name.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
        string weight = name.Contains("ExtraLight", StringComparison.OrdinalIgnoreCase) ? "Extra Light"
            : name.Contains("Semibold", StringComparison.OrdinalIgnoreCase) ? "Semi Bold"
            : name.Contains("Bold", StringComparison.OrdinalIgnoreCase) ? "Bold"
            : name.Contains("Heavy", StringComparison.OrdinalIgnoreCase) || name.Contains("Black", StringComparison.OrdinalIgnoreCase) ? "Heavy"
            : name.Contains("Medium", StringComparison.OrdinalIgnoreCase) ? "Medium"
            : name.Contains("Light", StringComparison.OrdinalIgnoreCase) ? "Light"
            : "Regular";
        return italic ? weight + " Italic" : weight;
    }

    /// <summary>
    /// Passing false for broadcastChange skips the broadcast for this font.
    /// NotifyFontCollectionChanged can send it separately.
    /// </summary>
    public BackupEntry BackupAndRemove(FontItem font, string backupRoot, bool broadcastChange = true)
    {
        if (font.IsLocked)
            throw new InvalidOperationException($"“{font.FamilyName}”已锁定，禁止删除。");
        if (font.IsSystem) RequireAdministrator();
        if (!File.Exists(font.FilePath)) throw new FileNotFoundException("字体文件不存在。", font.FilePath);
        Directory.CreateDirectory(backupRoot);
        // Backups made within the same second share one folder. UniquePath keeps their files
        // apart.
        var folder = Path.Combine(backupRoot, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        Directory.CreateDirectory(folder);
        var backupPath = UniquePath(folder, Path.GetFileName(font.FilePath));
        File.Copy(font.FilePath, backupPath, false);
        var entry = new BackupEntry
        {
            DisplayName = font.DisplayName,
            FamilyName = font.FamilyName,
            OriginalPath = font.FilePath,
            BackupPath = backupPath,
            RegistryName = font.RegistryName,
            RegistryValue = font.RegistryValue,
            RegistryHiveName = font.RegistryHiveName,
            RegistryKeyPath = font.RegistryKeyPath,
            Status = "已备份，正在删除"
        };
        // The manifest is written before any destructive step, so the backup is on record even if
        // the deletion fails.
        SaveManifest(entry, folder);
        try
        {
            using var hive = RegistryKey.OpenBaseKey(font.RegistryHive, font.IsSystem ? RegistryView.Registry64 : RegistryView.Default);
            using var key = hive.OpenSubKey(font.RegistryKeyPath, true) ?? throw new UnauthorizedAccessException("无法写入字体注册表。请以管理员身份运行。");
            // The old value is kept so the registration can be rewritten if deleting the file
            // fails.
            var originalRegistryValue = key.GetValue(font.RegistryName)?.ToString();
            key.DeleteValue(font.RegistryName, false);
            RemoveFontResourceEx(font.FilePath, 0, nint.Zero);
            if (broadcastChange) BroadcastFontChange();
            try
            {
                File.Delete(font.FilePath);
            }
            catch
            {
                if (originalRegistryValue is not null)
                    key.SetValue(font.RegistryName, originalRegistryValue, RegistryValueKind.String);
                AddFontResourceEx(font.FilePath, 0, nint.Zero);
                if (broadcastChange) BroadcastFontChange();
                throw;
            }
            entry.Status = "已删除，可恢复";
            SaveManifest(entry, folder);
            return entry;
        }
        catch
        {
            entry.Status = "删除失败，备份已保留";
            SaveManifest(entry, folder);
            throw;
        }
    }

    public void Restore(BackupEntry entry)
    {
        // Admin rights are required only for entries from the machine hive.
        if (entry.RegistryHiveName == RegistryHive.LocalMachine.ToString()) RequireAdministrator();
        if (!File.Exists(entry.BackupPath)) throw new FileNotFoundException("备份字体文件不存在。", entry.BackupPath);
        var folder = Path.GetDirectoryName(entry.OriginalPath)!;
        Directory.CreateDirectory(folder);
        // An existing file at the original path is not overwritten by the backup.
        if (!File.Exists(entry.OriginalPath))
            File.Copy(entry.BackupPath, entry.OriginalPath);
        var hive = Enum.Parse<RegistryHive>(entry.RegistryHiveName);
        using var baseKey = RegistryKey.OpenBaseKey(hive, hive == RegistryHive.LocalMachine ? RegistryView.Registry64 : RegistryView.Default);
        using var key = baseKey.OpenSubKey(entry.RegistryKeyPath, true) ?? throw new UnauthorizedAccessException("无法写入字体注册表。");
        // If the manifest has no registry value, a machine entry gets just the file name, which
        // Scan resolves against the Fonts folder. A user entry gets the full path.
        var registryValue = string.IsNullOrWhiteSpace(entry.RegistryValue)
            ? (hive == RegistryHive.LocalMachine ? Path.GetFileName(entry.OriginalPath) : entry.OriginalPath)
            : entry.RegistryValue;
        key.SetValue(entry.RegistryName, registryValue, RegistryValueKind.String);
        // The file and the registry value are already restored when this throws. The broadcast is
        // skipped, and the manifest status is not updated.
        if (AddFontResourceEx(entry.OriginalPath, 0, nint.Zero) == 0)
            throw new InvalidOperationException("字体文件已恢复，但 Windows 未能立即加载。重启后通常会自动生效。");
        BroadcastFontChange();
        entry.Status = "已恢复";
        // The manifest name comes from entry.Id, so this overwrites the manifest that
        // BackupAndRemove wrote in the backup folder.
        SaveManifest(entry, Path.GetDirectoryName(entry.BackupPath)!);
    }

    public void InstallForCurrentUser(string source)
    {
        if (!File.Exists(source)) throw new FileNotFoundException("字体文件不存在。", source);
        var fontDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
        Directory.CreateDirectory(fontDir);
        // The SHA-256 of the file contents names both the stored copy and the registry value.
        // Installing identical bytes again reuses the same file and value.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source)));
        var stored = Path.Combine(fontDir, "FontHarbor_" + hash + Path.GetExtension(source).ToLowerInvariant());
        var storedExisted = File.Exists(stored);
        if (!storedExisted)
            File.Copy(source, stored, false);
        using var key = Registry.CurrentUser.CreateSubKey(UserFontsKey, true)!;
        // Files with the .otf extension are labeled OpenType, and every other extension is labeled
        // TrueType.
        var valueName = "FontHarbor_" + hash + " (" + (Path.GetExtension(source).Equals(".otf", StringComparison.OrdinalIgnoreCase) ? "OpenType" : "TrueType") + ")";
        var originalValue = key.GetValue(valueName);
        try
        {
            // If the value already exists, the font is not loaded again and only the value is
            // rewritten.
            if (originalValue is null && AddFontResourceEx(stored, 0, nint.Zero) == 0)
                throw new InvalidOperationException("Windows 无法加载此字体。原始文件已保留。");
            key.SetValue(valueName, stored, RegistryValueKind.String);
        }
        catch
        {
            // Only what this call changed is undone: the previous value, the resource loaded here,
            // and the stored copy if this call created it.
            if (originalValue is null) key.DeleteValue(valueName, false);
            else key.SetValue(valueName, originalValue);
            if (originalValue is null) RemoveFontResourceEx(stored, 0, nint.Zero);
            if (!storedExisted)
                try { File.Delete(stored); } catch { }
            throw;
        }
        BroadcastFontChange();
    }

    public List<BackupEntry> LoadBackups(string root)
    {
        // A missing root yields an empty list.
        if (!Directory.Exists(root)) return new();
        var entries = new List<BackupEntry>();
        // The search is recursive, because every backup has its own timestamped subfolder.
        foreach (var manifest in Directory.EnumerateFiles(root, "*.fontharbor.json", SearchOption.AllDirectories))
        {
            try
            {
                var entry = JsonSerializer.Deserialize<BackupEntry>(File.ReadAllText(manifest));
                if (entry is not null) entries.Add(entry);
            }
            catch { }
        }
        // The newest BackupTime comes first.
        return entries.OrderByDescending(x => x.BackupTime).ToList();
    }

    private static void RequireAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("管理系统字体需要管理员权限。请关闭字港，右键程序选择“以管理员身份运行”，再执行系统字体删除或恢复。预览和当前用户字体安装无需管理员权限。");
    }

    private static void SaveManifest(BackupEntry entry, string folder)
    {
        // The file name suffix matches the pattern that LoadBackups searches for.
        File.WriteAllText(Path.Combine(folder, entry.Id + ".fontharbor.json"), JsonSerializer.Serialize(entry, JsonOptions));
    }

    /// <summary>
    /// Adds _1, _2 and so on until the name is free. For example, if "a.ttf" exists, the next names
    /// tried are "a_1.ttf" and then "a_2.ttf".
    /// </summary>
    private static string UniquePath(string folder, string fileName)
    {
        var path = Path.Combine(folder, fileName);
        int i = 1;
        while (File.Exists(path)) path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(fileName)}_{i++}{Path.GetExtension(fileName)}");
        return path;
    }

    private static void BroadcastFontChange()
    {
        // Waits at most 1500 ms and ignores the result, so a failed broadcast never stops the
        // caller.
        SendMessageTimeout(new IntPtr(0xffff), 0x001d, IntPtr.Zero, IntPtr.Zero, 0x0002, 1500, out _);
    }

    /// <summary>
    /// Notifies clients that the shared font list has changed without touching any file.
    /// </summary>
    public static void NotifyFontCollectionChanged() => BroadcastFontChange();
}
