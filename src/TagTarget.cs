using System.Windows;using System.Windows.Media;

namespace FontHarbor;

/// <summary>一个 static 文件或一个 variation named instance 即一个标签目标。</summary>
public sealed record TagTarget(string Path,string Family,string Style,FontFamily Preview,FontWeight Weight,FontStyle Slant) {public string Name=>$"{Family} · {Style}";}
