/*
 * Lists the backups found in the main window's current backup folder in a read-only,
 * single-selection grid and restores the selected one through FontService. After every restore
 * attempt it reloads its own list and asks the main window to rescan the installed fonts.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Data;

namespace FontHarbor;

/// <summary>
/// The backups in the backup folder, newest first; 恢复 puts the selected font back where it was.
/// </summary>
public sealed class BackupWindow : Window
{
    private readonly MainWindow _main; private readonly FontService _service = new();
    private readonly DataGrid _grid = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single };
    private readonly TextBlock _status = DialogUi.Text("", 12);

    public BackupWindow(MainWindow main)
    {
        _main = main; Title = "备份与恢复"; Width = 980; Height = 600; MinWidth = 700; MinHeight = 400; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(20) }; Content = root;
        var header = new StackPanel(); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        header.Children.Add(DialogUi.Text("备份目录：" + main.CurrentBackupFolder, 12));
        var actions = new WrapPanel(); header.Children.Add(actions);
        actions.Children.Add(DialogUi.Button("恢复", (_, _) => Restore())); actions.Children.Add(DialogUi.Button("刷新列表", (_, _) => Load()));
        DockPanel.SetDock(_status, Dock.Bottom); root.Children.Add(_status);
        // Star widths share the grid in the ratio 2 : 1 : 1.2 : 3. Only the backup time column
        // gets a StringFormat; the other columns show their bound text as is.
        foreach (var (title, property, width) in new[] { ("字体名称", nameof(BackupEntry.DisplayName), 2.0), ("状态", nameof(BackupEntry.Status), 1), ("备份时间", nameof(BackupEntry.BackupTime), 1.2), ("原路径", nameof(BackupEntry.OriginalPath), 3) })
            _grid.Columns.Add(new DataGridTextColumn { Header = title, Binding = new Binding(property) { StringFormat = property == nameof(BackupEntry.BackupTime) ? "yyyy-MM-dd HH:mm:ss" : null }, Width = new DataGridLength(width, DataGridLengthUnitType.Star) });
        // Load runs once here, so the list is filled when the window opens; 刷新列表 repeats it on
        // demand.
        root.Children.Add(_grid); Load();
    }

    private void Load()
    {
        // The folder is read from the main window on each call, so a backup folder changed since
        // this window opened is picked up on refresh.
        var entries = _service.LoadBackups(_main.CurrentBackupFolder);
        _grid.ItemsSource = entries; _status.Text = $"共 {entries.Count} 个备份。";
    }

    private void Restore()
    {
        if (_grid.SelectedItem is not BackupEntry entry) { _status.Text = "请先选择一个备份。"; return; }
        string? error = null;
        // A machine-wide font needs administrator rights, and a backup whose file is gone cannot
        // come back; either failure is shown and both lists are reloaded all the same.
        try { _service.Restore(entry); } catch (Exception ex) { error = DialogUi.Error(ex); }
        Load(); _main.Refresh();
        // The status line and the warning box carry the same error text, so the message stays
        // visible after the box is closed.
        _status.Text = error is null ? $"已恢复：{entry.DisplayName}" : $"恢复失败：{error}";
        if (error is not null) MessageBox.Show(this, error, "恢复失败", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
