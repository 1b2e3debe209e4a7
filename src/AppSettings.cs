using System.IO;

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
    public ApiProfile Api { get; set; } = new();
    public string ApiKey { get; set; } = "";
    /// <summary>ApiSettingsWindow.Signature of the profile and key whose vision check passed.</summary>
    public string VisionSignature { get; set; } = "";
    /// <summary>Annotations by binding (path, family, style, file size and time).</summary>
    public Dictionary<string, FontAnnotation> Annotations { get; set; } = [];
    /// <summary>Annotations by fingerprint (file hash, family, style), reused when a file comes back.</summary>
    public Dictionary<string, FontAnnotation> AnnotationCache { get; set; } = [];
}
