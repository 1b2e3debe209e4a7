namespace FontHarbor;

/// <summary>
/// The manifest of one backed-up font. Id names the manifest file, so every save of an entry
/// overwrites its one manifest; both round-trip through System.Text.Json.
/// </summary>
public sealed class BackupEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime BackupTime { get; set; } = DateTime.Now;
    public string DisplayName { get; set; } = "";
    public string FamilyName { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public string BackupPath { get; set; } = "";
    public string RegistryName { get; set; } = "";
    public string RegistryValue { get; set; } = "";
    public string RegistryHiveName { get; set; } = "";
    public string RegistryKeyPath { get; set; } = "";
    public string Status { get; set; } = "";
}
