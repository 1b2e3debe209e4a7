/*
 * Applies a font to the text selected in a running Illustrator instance, and finds which fonts .ai
 * files use. IllustratorBridge gets the active Illustrator object over COM on its own STA thread
 * and runs a generated ExtendScript that replies "OK|count" or "ERROR|message". IllustratorScanner
 * walks directory trees for .ai files and reads each one in 1 MiB Latin1 chunks with an overlap
 * carried between them. It pulls font names from PDF, PostScript-comment and XMP markers and
 * builds a case-insensitive map from font name to the files that use it. Normalize is shared by
 * the matching methods, which tie those names to installed fonts or to backup entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FontHarbor;

/// <summary>
/// Each call to ApplyAsync starts its own thread and releases its own COM reference, so calls share
/// no state.
/// </summary>
public static class IllustratorBridge
{
    /// <summary>
    /// Returns an HRESULT instead of throwing; ApplyAsync passes it to ThrowExceptionForHR so an
    /// unknown ProgID surfaces as an exception.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("ole32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int CLSIDFromProgID(string progId, out System.Guid clsid);

    /// <summary>
    /// PreserveSig = false makes a failing HRESULT throw, which happens when no Illustrator
    /// instance is registered as running.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(ref System.Guid clsid, IntPtr reserved,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)] out object app);

    /// <summary>
    /// Apply a font to the characters currently selected in Illustrator. The COM call is performed
    /// on a dedicated STA thread to avoid blocking the WPF UI thread or entering a message loop.
    /// </summary>
    public static Task<string> ApplyAsync(string family, string style, string name)
    {
        // With RunContinuationsAsynchronously, code awaiting the task does not run inline on the
        // STA worker while it is still inside the finally block.
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var worker = new System.Threading.Thread(() =>
        {
            object? application = null;
            try
            {
                // This call and the next can throw COMException, which the first catch turns into
                // a connection message.
                System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(CLSIDFromProgID("Illustrator.Application", out var classId));
                GetActiveObject(ref classId, IntPtr.Zero, out application);
                dynamic app = application!;
                // BuildScript puts the three arguments in as JSON string literals, so quotes or
                // backslashes in font names stay valid script. The script picks the first font
                // whose name matches exactly, or whose family matches and whose style matches
                // ignoring case. If setting any character fails, it puts back the earlier fonts in
                // reverse order.
                string result = Convert.ToString(app.DoJavaScript(BuildScript(family, style, name))) ?? "";
                // A reply of "ERROR|Font missing" throws "Font missing", since the [6..] slice
                // drops the six-character prefix. Any other reply not starting with "OK|" gets the
                // generic message.
                if (!result.StartsWith("OK|", StringComparison.Ordinal))
                    throw new InvalidOperationException(result.StartsWith("ERROR|") ? result[6..] : "Illustrator 未返回执行结果。");
                // For a reply such as "OK|3", the [3..] slice gives "3", the number of text ranges
                // the script collected.
                completion.SetResult($"已应用字体：{family} · {result[3..]} 处文字（可在 Illustrator 中撤销）");
            }
            catch (System.Runtime.InteropServices.COMException exception)
            {
                // COMException comes before the general catch, so COM failures get this message
                // and other exceptions pass through unchanged.
                completion.SetException(new InvalidOperationException("无法连接 Illustrator。请先打开文档并选择文字；确保两个程序的管理员权限一致。\n" + exception.Message));
            }
            catch (Exception exception)
            {
                completion.SetException(exception);
            }
            finally
            {
                // Runs on success and on failure, so this thread's reference to Illustrator is
                // released before the thread ends.
                if (application != null && System.Runtime.InteropServices.Marshal.IsComObject(application))
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(application);
            }
        })
        { IsBackground = true, Name = "Illustrator font application" };
        // The apartment state must be set before Start; it cannot be changed on a running thread.
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        return completion.Task;
    }

    /// <summary>
    /// Build the ExtendScript run in Illustrator: collect the selected text ranges, change their
    /// native font attribute, and restore the previous fonts if applying fails part way.
    /// </summary>
    internal static string BuildScript(string family, string style, string name) =>
        $$$"""
        (function(){
            var family={{{System.Text.Json.JsonSerializer.Serialize(family)}}}, style={{{System.Text.Json.JsonSerializer.Serialize(style)}}}, name={{{System.Text.Json.JsonSerializer.Serialize(name)}}};
            try {
                if (!app.documents.length) throw Error('请先在 Illustrator 中打开文档。');
                var font=null, i;
                for(i=0;i<app.textFonts.length;i++) {
                    var candidate=app.textFonts[i];
                    if (candidate.name === name || (candidate.family === family && candidate.style.toLowerCase() === style.toLowerCase())) {font=candidate;break;}
                }
                if(!font) throw Error('Illustrator 中未找到完全匹配的字体及样式。安装后请重启 Illustrator 再试。');
                var selection=app.activeDocument.selection, ranges=[];
                function collect(item) {
                    if(item.locked || item.hidden) throw Error('选区包含锁定或隐藏对象，请先解锁。');
                    if(item.typename==='TextRange') ranges.push(item);
                    else if(item.typename==='TextFrame') ranges.push(item.textRange);
                    else if(item.typename==='GroupItem') for(var j=0;j<item.pageItems.length;j++) collect(item.pageItems[j]);
                }
                if(selection && selection.typename==='TextRange') collect(selection);
                else if(selection) for(i=0;i<selection.length;i++) collect(selection[i]);
                if(!ranges.length) throw Error('请选择文字对象或文字范围。已转曲的文字无法应用字体。');
                var chars=[], previous=[];
                for(i=0;i<ranges.length;i++) for(var c=0;c<ranges[i].characters.length;c++) {
                    var ch=ranges[i].characters[c]; chars.push(ch); previous.push(ch.characterAttributes.textFont);
                }
                if(!chars.length) throw Error('选区中没有文字字符。');
                var applied=0;
                try { for(i=0;i<chars.length;i++){chars[i].characterAttributes.textFont=font;applied++;} }
                catch(e) {for(i=applied-1;i>=0;i--) {try {chars[i].characterAttributes.textFont=previous[i];}catch(ignore){}} throw e;}
                app.redraw(); return 'OK|'+ranges.length;
            } catch(e) { return 'ERROR|'+e.message; }
        })();
        """;
}
public sealed partial class IllustratorScanner
{
    /// <summary>
    /// Each read handles at most 1 MiB of bytes, which Latin1 turns into the same number of chars.
    /// </summary>
    private const int ChunkSize = 1024 * 1024;
    /// <summary>
    /// The last 2048 chars of each pass are placed in front of the next chunk, so a marker split by
    /// a boundary can be matched whole the next time.
    /// </summary>
    private const int Overlap = 2048;

    /// <summary>
    /// Matches PDF name objects; # is allowed so hex escapes such as #20 can be decoded later in
    /// AddCleanName.
    /// </summary>
    [GeneratedRegex(@"/(?:BaseFont|FontName)\s*/(?<name>[A-Za-z0-9_.+#\-]+)", RegexOptions.Compiled)]
    private static partial Regex PdfFontRegex();

    /// <summary>
    /// Needs the closing parenthesis, so a string cut at a chunk end does not match at all; \)
    /// escapes are taken in as part of the name.
    /// </summary>
    [GeneratedRegex(@"/FontFamily\s*\((?<name>(?:\\.|[^)])+)\)", RegexOptions.Compiled)]
    private static partial Regex FontFamilyRegex();

    /// <summary>
    /// Captures the %%DocumentFonts line together with any following %%+ continuation lines.
    /// </summary>
    [GeneratedRegex(@"%%DocumentFonts:\s*(?<name>[^\r\n]*(?:\r?\n%%\+\s*[^\r\n]*)*)", RegexOptions.Compiled)]
    private static partial Regex DocumentFontsRegex();

    [GeneratedRegex(@"<stFnt:(?:fontName|fontFamily|postScriptName)>(?<name>[^<]+)</stFnt:", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex XmpFontRegex();

    /// <summary>
    /// Strips a PDF subset tag: "ABCDEF+Arial" becomes "Arial".
    /// </summary>
    [GeneratedRegex("^[A-Z]{6}\\+")]
    private static partial Regex PdfSubsetPrefixRegex();

    [GeneratedRegex("#(?<hex>[0-9A-Fa-f]{2})")]
    private static partial Regex PdfHexRegex();

    public IllustratorScanResult Scan(string root, IReadOnlyList<FontItem> installedFonts,
        IProgress<(int Done, int Total, string Current)>? progress = null, CancellationToken cancellationToken = default) =>
        Scan([root], installedFonts, progress, cancellationToken);

    /// <summary>
    /// A DirectoryNotFoundException is thrown before any work if the list is empty or any root is
    /// missing.
    /// </summary>
    public IllustratorScanResult Scan(IReadOnlyList<string> roots, IReadOnlyList<FontItem> installedFonts,
        IProgress<(int Done, int Total, string Current)>? progress = null, CancellationToken cancellationToken = default)
    {
        if (roots.Count == 0 || roots.Any(root => !Directory.Exists(root)))
            throw new DirectoryNotFoundException("扫描目录不存在。");

        // Maps each font name, ignoring case, to the set of file paths that use it.
        var usage = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        List<string> files;
        try
        {
            // Full paths and a case-insensitive Distinct stop a file being counted twice when
            // roots overlap. ToList forces the lazy walk here, so a cancellation during discovery
            // is caught just below.
            files = roots.SelectMany(root => EnumerateAiFiles(Path.GetFullPath(root), cancellationToken)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (OperationCanceledException)
        {
            // Cancelled during discovery, so both file counts are reported as zero.
            return BuildResult(usage, installedFonts, 0, 0, true);
        }
        var scanned = 0;
        for (var index = 0; index < files.Count; index++)
        {
            if (cancellationToken.IsCancellationRequested) return BuildResult(usage, installedFonts, files.Count, scanned, true);
            var path = files[index];
            // Done is the index before the file is read, so it counts files already finished.
            progress?.Report((index, files.Count, path));
            HashSet<string> fonts;
            // Only cancellation is caught here; other exceptions thrown while reading a file leave
            // Scan.
            try { fonts = ExtractFonts(path, cancellationToken); }
            catch (OperationCanceledException) { return BuildResult(usage, installedFonts, files.Count, scanned, true); }
            foreach (var font in fonts)
            {
                if (!usage.TryGetValue(font, out var set)) usage[font] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                set.Add(path);
            }
            // Counts only files fully read, so a cancelled result shows how far the scan got.
            scanned++;
        }
        progress?.Report((files.Count, files.Count, ""));
        return BuildResult(usage, installedFonts, files.Count, scanned, false);
    }

    /// <summary>
    /// Paths are sorted ignoring case, and fonts are ordered by FileCount, highest first, then by
    /// name. Each font is matched against the installed list.
    /// </summary>
    private static IllustratorScanResult BuildResult(Dictionary<string, HashSet<string>> usage, IReadOnlyList<FontItem> installedFonts, int discovered, int scanned, bool cancelled) => new()
    {
        Fonts = usage.Select(pair => new IllustratorFontUsage
        {
            FontName = pair.Key,
            Files = pair.Value.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(),
            MatchedFont = MatchInstalledFont(pair.Key, installedFonts)
        }).OrderByDescending(x => x.FileCount).ThenBy(x => x.FontName).ToList(),
        DiscoveredFileCount = discovered,
        ScannedFileCount = scanned,
        Cancelled = cancelled
    };

    /// <summary>
    /// A depth-first walk using an explicit stack, yielding lazily. Folders that cannot be listed
    /// are skipped silently. The cancellation check runs once per folder and throws, which Scan
    /// catches.
    /// </summary>
    private static IEnumerable<string> EnumerateAiFiles(string root, CancellationToken cancellationToken)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var folder = pending.Pop();
            string[] files = [];
            string[] folders = [];
            try { files = Directory.GetFiles(folder, "*.ai", SearchOption.TopDirectoryOnly); } catch (UnauthorizedAccessException) { } catch (IOException) { }
            foreach (var file in files) yield return file;
            try { folders = Directory.GetDirectories(folder); } catch (UnauthorizedAccessException) { } catch (IOException) { }
            // Junctions and symbolic links are not followed, which keeps the walk from looping or
            // leaving the root.
            foreach (var child in folders)
                try { if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) pending.Push(child); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private static HashSet<string> ExtractFonts(string path, CancellationToken cancellationToken)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The sharing flags let the file be read while another program has it open for writing or
        // deletion.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var buffer = new byte[ChunkSize];
        var carry = "";
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Latin1 preserves byte values, keeping regexes stable for Illustrator's mixed PDF/XMP markers.
            var text = carry + Encoding.Latin1.GetString(buffer, 0, read);
            // more is false only on the last chunk. For a 2.5 MiB file, the first two passes get
            // true and the third gets false. Text in the overlap is matched twice, and the HashSet
            // drops the repeats.
            CollectMatches(text, result, stream.Position < stream.Length);
            carry = text.Length <= Overlap ? text : text[^Overlap..];
        }
        return result;
    }

    private static void CollectMatches(string text, HashSet<string> result, bool more)
    {
        // While more of the file follows, a name that runs to the end of the text may be cut by
        // the chunk boundary. It is skipped here and read whole from the overlap next time.
        foreach (Match match in PdfFontRegex().Matches(text)) if (!more || match.Index + match.Length < text.Length) AddCleanName(match.Groups["name"].Value, result);
        foreach (Match match in FontFamilyRegex().Matches(text)) AddCleanName(match.Groups["name"].Value, result);
        // Continuation markers become spaces, and names are split on whitespace and commas. If the
        // match runs to the end of the text while more follows, the last token may be cut, so it
        // is dropped. For example, "...: Arial Helv" at the end keeps only Arial, and the full
        // line is read again from the overlap.
        foreach (Match match in DocumentFontsRegex().Matches(text))
            foreach (var part in match.Groups["name"].Value.Replace("%%+", " ").Split([' ', '\t', ',', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .SkipLast(more && match.Index + match.Length == text.Length ? 1 : 0))
                AddCleanName(part, result);
        // XMP is UTF-8; the Latin1 text gives back its bytes unchanged.
        foreach (Match match in XmpFontRegex().Matches(text)) AddCleanName(WebUtility.HtmlDecode(Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(match.Groups["name"].Value))), result);
    }

    /// <summary>
    /// "/ABCDEF+Arial#20Bold" is trimmed to "ABCDEF+Arial#20Bold", hex-decoded to "ABCDEF+Arial
    /// Bold", then has its subset tag removed, giving "Arial Bold".
    /// </summary>
    private static void AddCleanName(string raw, HashSet<string> result)
    {
        var value = raw.Trim().Trim('/', '(', ')');
        value = PdfHexRegex().Replace(value, m => ((char)Convert.ToByte(m.Groups["hex"].Value, 16)).ToString());
        value = PdfSubsetPrefixRegex().Replace(value, "").Replace("\\(", "(").Replace("\\)", ")");
        // Names shorter than 2 or longer than 160 chars, and the placeholder "None", are not
        // recorded.
        if (value.Length >= 2 && value.Length <= 160 && !value.Equals("None", StringComparison.OrdinalIgnoreCase)) result.Add(value);
    }

    /// <summary>
    /// Tries three tiers in turn, and the first font in list order wins within each tier: full name
    /// against DisplayName or FamilyName, then family with the style removed, then containment
    /// either way. For "Helvetica-Bold", the family key is "helvetica", and an installed family
    /// "Helvetica Neue" ("helveticaneue") matches only in the third tier. Keys shorter than 4 chars
    /// skip the third tier.
    /// </summary>
    private static FontItem? MatchInstalledFont(string illustratorName, IReadOnlyList<FontItem> fonts)
    {
        var full = Normalize(illustratorName, false);
        var family = Normalize(illustratorName, true);
        return fonts.FirstOrDefault(f => Normalize(f.DisplayName, false) == full || Normalize(f.FamilyName, false) == full)
            ?? fonts.FirstOrDefault(f => Normalize(f.FamilyName, true) == family)
            ?? (family.Length < 4 ? null : fonts.FirstOrDefault(f =>
            {
                var candidate = Normalize(f.FamilyName, true);
                return candidate.Length >= 4 && (candidate.Contains(family, StringComparison.Ordinal) || family.Contains(candidate, StringComparison.Ordinal));
            }));
    }

    public static FontItem? MatchInstalledFontForUsage(string illustratorName, IReadOnlyList<FontItem> fonts) => MatchInstalledFont(illustratorName, fonts);

    /// <summary>Find a single unambiguous backup file for a font name from a non-matching .ai file.</summary>
    public static BackupEntry? MatchBackupFont(string illustratorName, IReadOnlyList<BackupEntry> backups)
    {
        // Backups whose file no longer exists are never returned.
        var existing = backups.Where(x => File.Exists(x.BackupPath)).ToList();
        var full = Normalize(illustratorName, false);
        // An exact full-name match on any candidate name wins, taking the newest by BackupTime.
        var exact = existing.Where(x => CandidateFullNames(x).Any(name => Normalize(name, false) == full))
            .OrderByDescending(x => x.BackupTime).FirstOrDefault();
        if (exact != null) return exact;

        var family = Normalize(illustratorName, true);
        // Family-level matches are grouped by normalized display name, or by file name when that
        // is blank, and each group keeps its newest entry. For "Foo-Bold", backups "Foo Bold" and
        // "Foo Light" make two groups, so null is returned as ambiguous.
        var groups = existing.Where(x => CandidateFullNames(x).Any(name => Normalize(name, true) == family))
            .GroupBy(x => Normalize(string.IsNullOrWhiteSpace(x.DisplayName) ? Path.GetFileNameWithoutExtension(x.BackupPath) : x.DisplayName, false), StringComparer.Ordinal)
            .Select(x => x.OrderByDescending(entry => entry.BackupTime).First()).ToList();
        return groups.Count == 1 ? groups[0] : null;
    }

    private static IEnumerable<string> CandidateFullNames(BackupEntry entry)
    {
        yield return entry.DisplayName;
        yield return entry.FamilyName;
        yield return entry.RegistryName;
        yield return Path.GetFileNameWithoutExtension(entry.BackupPath);
    }

    /// <summary>
    /// The subset tag is removed before lowercasing, because the regex only matches uppercase. At
    /// most one style suffix is removed, the first in list order, and only if more than two chars
    /// remain. So "Arial-BoldItalic" becomes "arial", "Arial-BoldMT" becomes "arialbold", and
    /// "Bold" stays "bold". Compound suffixes come before "bold" and "italic" so they are removed
    /// whole.
    /// </summary>
    private static string Normalize(string value, bool removeStyle)
    {
        var text = PdfSubsetPrefixRegex().Replace(value, "").ToLowerInvariant();
        text = new string(text.Where(char.IsLetterOrDigit).ToArray());
        foreach (var suffix in new[] { "truetype", "opentype" })
            if (text.EndsWith(suffix, StringComparison.Ordinal)) text = text[..^suffix.Length];
        if (!removeStyle) return text;
        foreach (var suffix in new[] { "bolditalic", "semibold", "demibold", "extralight", "ultralight", "extrabold", "black", "heavy", "medium", "regular", "italic", "oblique", "bold", "light", "roman", "mt" })
            if (text.EndsWith(suffix, StringComparison.Ordinal) && text.Length > suffix.Length + 2) { text = text[..^suffix.Length]; break; }
        return text;
    }
}
