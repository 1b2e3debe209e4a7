namespace FontHarbor;

/// <summary>
/// The tags of one font face: a basic class, style tags from FontTaxonomy and measured attributes
/// such as 等宽. Origin tells whether the AI or a manual edit (手动修改) set them.
/// </summary>
public sealed class FontAnnotation
{
    public string? Basic { get; set; }
    public List<string> Styles { get; set; } = [];
    public List<string> Attributes { get; set; } = [];
    public string Origin { get; set; } = "";
    public DateTime UpdatedUtc { get; set; }
    public bool NeedsReview { get; set; }
}
