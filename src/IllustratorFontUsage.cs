/*
 * One font name used in .ai files, the files using it, and its installed match.
 */
namespace FontHarbor;

public sealed class IllustratorFontUsage
{
    public string FontName { get; init; } = "";
    public List<string> Files { get; init; } = [];
    public FontItem? MatchedFont { get; init; }
    public int FileCount => Files.Count;
}
