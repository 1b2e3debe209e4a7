/*
 * Scans the .ai files under the chosen folders on a worker thread, with progress and cancellation.
 * Each font those files use is listed beside its installed match or, when it has none, a backup
 * that matches its name. Selecting a row shows the files that use the font. Apply sends the
 * matched family and style to Illustrator through IllustratorBridge. Install-and-apply first
 * installs the row's backup for the current user, refreshes the main window and then looks the
 * font up again in the new list.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Data; using Microsoft.Win32;

namespace FontHarbor;

/// <summary>
/// Which fonts the .ai files in the chosen folders use, which of them are installed and which can
/// be installed from a backup. A matched font is applied to the text selected in Illustrator.
/// </summary>
public sealed class IllustratorCheckWindow : Window
{
    /// <summary>A used font with the backup that can stand in for it when it is not installed.</summary>
    public sealed record Row(IllustratorFontUsage Usage, BackupEntry? Backup)
    {
        public string Installed => Usage.MatchedFont?.DisplayName ?? "未安装";
        public string BackupName => Backup?.DisplayName ?? "";
    }

    private readonly MainWindow _main; private readonly FontService _service = new(); private readonly List<string> _folders = [];
    private readonly DataGrid _grid = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single };
    private readonly ListBox _files = new() { Height = 130 };
    private readonly TextBlock _folderText = DialogUi.Text("尚未选择文件夹。", 12), _status = DialogUi.Text("", 12);
    private readonly ProgressBar _progress = new() { Height = 8, Margin = new Thickness(0, 6, 0, 6) };
    private readonly Button _scan, _cancel;
    /// <summary>
    /// _cancellation exists only while a scan runs and is null otherwise, which is why the cancel
    /// button and the Closed handler call Cancel through ?.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    public IllustratorCheckWindow(MainWindow main)
    {
        _main = main; Title = "Illustrator 字体检查"; Width = 1000; Height = 700; MinWidth = 760; MinHeight = 480; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(20) }; Content = root;
        var header = new StackPanel(); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        header.Children.Add(DialogUi.Text("扫描文件夹（含子文件夹）中的 .ai 文件，列出用到的字体、匹配的已安装字体，以及未安装字体的可用备份。", 12)); header.Children.Add(_folderText);
        var actions = new WrapPanel(); header.Children.Add(actions);
        // The cancel button starts disabled and Scan toggles both buttons, so only one scan can
        // run at a time.
        _scan = DialogUi.Button("开始扫描", async (_, _) => await Scan()); _cancel = DialogUi.Button("取消扫描", (_, _) => _cancellation?.Cancel()); _cancel.IsEnabled = false;
        actions.Children.Add(DialogUi.Button("选择文件夹", (_, _) => ChooseFolders())); actions.Children.Add(_scan); actions.Children.Add(_cancel);
        actions.Children.Add(DialogUi.Button("应用 ↗", async (_, _) => await Apply(false))); actions.Children.Add(DialogUi.Button("安装并应用 ↗", async (_, _) => await Apply(true)));
        header.Children.Add(_progress); header.Children.Add(_status);
        var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        DialogUi.Label(bottom, "使用所选字体的文件"); bottom.Children.Add(_files);
        foreach (var (title, property, width) in new[] { ("字体名称", "Usage.FontName", 2.0), ("文件数", "Usage.FileCount", 0.6), ("已安装字体", nameof(Row.Installed), 2), ("可用备份", nameof(Row.BackupName), 2) })
            _grid.Columns.Add(new DataGridTextColumn { Header = title, Binding = new Binding(property), Width = new DataGridLength(width, DataGridLengthUnitType.Star) });
        _grid.SelectionChanged += (_, _) => _files.ItemsSource = (_grid.SelectedItem as Row)?.Usage.Files;
        root.Children.Add(_grid);
        // A scan still running when the window closes has no one left to show its result to.
        Closed += (_, _) => _cancellation?.Cancel();
    }

    private void ChooseFolders()
    {
        var dialog = new OpenFolderDialog { Title = "选择含 .ai 文件的文件夹（可多选）", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        // A new choice replaces the previous folders rather than adding to them; a cancelled
        // dialog keeps them.
        _folders.Clear(); _folders.AddRange(dialog.FolderNames); _folderText.Text = string.Join("\n", _folders);
    }

    private async Task Scan()
    {
        if (_folders.Count == 0) { _status.Text = "请先选择文件夹。"; return; }
        _cancellation = new(); var token = _cancellation.Token; _scan.IsEnabled = false; _cancel.IsEnabled = true;
        // The font list, the backups and a copy of the folder list are taken here on the UI
        // thread, so the worker never touches the window's own collections.
        var fonts = _main.InstalledFonts; var backups = _service.LoadBackups(_main.CurrentBackupFolder); var folders = _folders.ToList();
        // A Progress<T> created on the UI thread runs this callback there. Maximum is kept at
        // least 1, so a total of 0 still gives a valid bar.
        var progress = new Progress<(int Done, int Total, string Current)>(p => { _progress.Maximum = Math.Max(1, p.Total); _progress.Value = p.Done; _status.Text = $"正在扫描 {p.Done}/{p.Total}：{p.Current}"; });
        try
        {
            var result = await Task.Run(() => new IllustratorScanner().Scan(folders, fonts, progress, token));
            // A backup is looked up only for fonts with no installed match; rows that have a match
            // carry a null Backup.
            _grid.ItemsSource = result.Fonts.Select(u => new Row(u, u.MatchedFont is null ? IllustratorScanner.MatchBackupFont(u.FontName, backups) : null)).ToList();
            // A cancelled scan still returns what it found so far, and the status marks those
            // results as partial, with counts such as 40 of 120 files scanned.
            _status.Text = (result.Cancelled ? "已取消，以下为部分结果：" : "扫描完成：") +
                $"已扫描 {result.ScannedFileCount}/{result.DiscoveredFileCount} 个文件，用到 {result.Fonts.Count} 种字体，其中 {result.Fonts.Count(f => f.MatchedFont is null)} 种未安装。";
        }
        catch (Exception ex) { _status.Text = "扫描失败：" + DialogUi.Error(ex); }
        finally { _cancellation.Dispose(); _cancellation = null; _scan.IsEnabled = true; _cancel.IsEnabled = false; }
    }

    /// <summary>
    /// Applies the matched font; with install, the backup is installed for the current user first
    /// and found again among the freshly scanned fonts.
    /// </summary>
    private async Task Apply(bool install)
    {
        if (_grid.SelectedItem is not Row row) { _status.Text = "请先选择一行字体。"; return; }
        try
        {
            var font = row.Usage.MatchedFont;
            // Install goes ahead even when the row already has a match, and the match found
            // afterwards replaces it.
            if (install)
            {
                if (row.Backup is null) { _status.Text = "这个字体没有可用的备份。"; return; }
                _service.InstallForCurrentUser(row.Backup.BackupPath); _main.Refresh();
                // The new font is found by the usage name in the rescanned list. If nothing
                // matches, the throw lands in the catch and its message becomes the status text.
                font = IllustratorScanner.MatchInstalledFontForUsage(row.Usage.FontName, _main.InstalledFonts) ?? throw new InvalidOperationException("备份已安装，但在已安装字体中找不到匹配项。");
            }
            if (font is null) { _status.Text = "这个字体尚未安装；有备份时可用“安装并应用 ↗”。"; return; }
            _status.Text = "正在应用到 Illustrator…";
            // The first status line is shown while the bridge works; the text that ApplyAsync
            // returns then replaces it.
            _status.Text = await IllustratorBridge.ApplyAsync(font.FamilyName, font.StyleName, row.Usage.FontName);
        }
        catch (Exception ex) { _status.Text = DialogUi.Error(ex); }
    }
}
