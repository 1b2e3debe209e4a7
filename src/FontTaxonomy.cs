using System.IO;
using System.Security.Cryptography;

namespace FontHarbor;

/// <summary>
/// The tags the AI may choose from. Group names and tags must match IconGeometryConverter's keys,
/// and every group's first tag lends the group its icon.
/// </summary>
public static class FontTaxonomy
{
    public sealed record Group(string Name, IReadOnlyList<string> Tags);

    public static IReadOnlyList<Group> Groups { get; } =
    [
        new("通用气质", ["简约", "现代", "商务", "正式", "优雅"]),
        new("情绪感受", ["温暖", "亲切", "柔美", "清新", "可爱", "趣味"]),
        new("年代与文化", ["古典", "复古", "中国风", "新中式", "民族风"]),
        new("书写风格", ["硬笔手写", "毛笔书法", "连笔", "涂鸦", "卡通"]),
        new("趣味装饰", ["装饰", "迷幻", "哥特式"]),
        new("科技与工业", ["科技", "机械", "几何", "像素", "故障"]),
        new("形态与力度", ["圆润", "尖锐", "力量", "豪放", "动感"])
    ];

    /// <summary>等宽 is not a class: it is measured from the face and kept as an attribute.</summary>
    public static IReadOnlyList<string> Basic { get; } = ["衬线", "无衬线", "手写/书法", "装饰/展示", "其他/待确认"];

    /// <summary>Complete means a known class other than 其他/待确认, at least one style and no review flag.</summary>
    public static bool IsComplete(FontAnnotation? annotation) =>
        annotation?.Basic is { } basic && Basic.Contains(basic) && basic != "其他/待确认" && annotation.Styles.Count > 0 && !annotation.NeedsReview;

    public static string FileHash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
