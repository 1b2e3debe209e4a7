namespace FontHarbor;

/// <summary>
/// Everything the main window keeps between runs, saved as JSON. Paths used as keys in Tags,
/// Categories and LockedFonts are full and lower-case, the form Scan looks them up in.
/// </summary>
public sealed class AppSettings
{
    public Dictionary<string, List<string>> Tags { get; set; } = [];
    /// <summary>Category name to the font paths in it.</summary>
    public Dictionary<string, List<string>> Categories { get; set; } = [];
    public List<string> LockedFonts { get; set; } = [];
    public string BackupFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "字港备份");
    public string PreviewFolder { get; set; } = "";
}
