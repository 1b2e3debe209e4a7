namespace FontHarbor;

public sealed class IllustratorScanResult
{
    public List<IllustratorFontUsage> Fonts { get; init; } = [];
    public int DiscoveredFileCount { get; init; }
    public int ScannedFileCount { get; init; }
    /// <summary>True when the scan stopped early; Fonts then holds the files merged so far.</summary>
    public bool Cancelled { get; init; }
}
