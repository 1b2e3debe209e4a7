/*
 * Shows the installed fonts in a grid whose check boxes drive batch install, backup-and-delete,
 * lock and category commands, with a tag editor for the selected font and a preview tab that draws
 * every face found in a folder. All persistent state lives in one AppSettings object, loaded when
 * the window is created and written back whole by SaveSettings after each change. Refresh rescans
 * the fonts with those settings, so locks, categories and tags show up in the grid. Annotations
 * are keyed by AnnotationBinding, and the tagging window reaches them only through the delegates
 * passed to it in OpenTagging.
 */
using System.Diagnostics; using System.IO; using System.Diagnostics.CodeAnalysis; using System.Net.Http; using System.Text.Json; using System.Windows; using System.Windows.Controls;
using System.Windows.Controls.Primitives; using System.Windows.Data; using System.Windows.Markup; using System.Windows.Media; using Microsoft.Win32;

namespace FontHarbor;

/// <summary>
/// The installed fonts with the commands that act on the checked rows, the tag editor, and a
/// preview of the fonts in the backup folder or any folder. Settings are kept as JSON in the
/// user's application data folder.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Lives under the roaming application data folder, e.g. %APPDATA%\FontHarbor\settings.json.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FontHarbor", "settings.json");
    /// <summary>
    /// FontFiles compares these against lowercased extensions, so the entries must stay lowercase.
    /// </summary>
    private static readonly string[] FontExtensions = [".ttf", ".otf", ".ttc", ".otc"];
    /// <summary>
    /// _settings is loaded once when the window is created; each Refresh replaces _fonts rather
    /// than modifying it.
    /// </summary>
    private readonly FontService _service = new(); private readonly AppSettings _settings = LoadSettings(); private List<FontItem> _fonts = [];
    private readonly DataGrid _grid = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single };
    private readonly ListBox _preview = new() { SelectionMode = SelectionMode.Extended };
    private readonly TextBlock _status = DialogUi.Text("", 12), _previewTitle = DialogUi.Text("选择备份目录或任意文件夹预览其中的字体。", 12);
    private readonly TextBox _category = new() { Width = 130, Margin = new Thickness(0, 0, 6, 6), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "分类名称" }, _styles = new();
    private readonly ComboBox _basic = new() { ItemsSource = FontTaxonomy.Basic, ItemTemplate = DialogUi.IconTemplate };
    /// <summary>
    /// Holds the folder shown in the preview tab, or is empty before the first preview; Refresh
    /// reloads the preview when it is set.
    /// </summary>
    private string _previewFolder = "";

    /// <summary>
    /// PreviewFolder is set when a folder is chosen for preview, but the constructor does not
    /// reopen it, so the preview tab starts empty.
    /// </summary>
    public string CurrentFontFolder => _settings.PreviewFolder;
    public string CurrentBackupFolder => _settings.BackupFolder;

    public MainWindow()
    {
        Title = "字港 FontHarbor"; Width = 1180; Height = 760; MinWidth = 900; MinHeight = 560;
        var root = new DockPanel { Margin = new Thickness(16) }; Content = root;
        var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) }; DockPanel.SetDock(toolbar, Dock.Top); root.Children.Add(toolbar);
        foreach (var button in new[] { DialogUi.Button("刷新字体", (_, _) => Refresh()), DialogUi.Button("安装字体", (_, _) => Install()), DialogUi.Button("备份并删除", (_, _) => BackupAndDelete()),
            DialogUi.Button("锁定所选", (_, _) => SetLocked(true)), DialogUi.Button("解锁所选", (_, _) => SetLocked(false)) }) toolbar.Children.Add(button);
        toolbar.Children.Add(_category); toolbar.Children.Add(DialogUi.Button("加入分类", (_, _) => AddToCategory()));
        foreach (var button in new[] { DialogUi.Button("系统字体保护", (_, _) => new SystemFontProtectionWindow(_fonts) { Owner = this }.Show()),
            DialogUi.Button("API 设置", (_, _) => ConfigureTaggingApi()), DialogUi.Button("AI 标注", (_, _) => OpenTagging()), DialogUi.Button("备份设置", (_, _) => ChooseBackupFolder()),
            DialogUi.Button("备份与恢复", (_, _) => new BackupWindow(this) { Owner = this }.Show()), DialogUi.Button("Illustrator 字体检查", (_, _) => new IllustratorCheckWindow(this) { Owner = this }.Show()),
            DialogUi.Button("检查更新", async (_, _) => await CheckUpdate()) }) toolbar.Children.Add(button);
        DockPanel.SetDock(_status, Dock.Bottom); root.Children.Add(_status);

        var check = new FrameworkElementFactory(typeof(CheckBox)); check.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        // PropertyChanged makes one click check the row, without first selecting it for edit.
        check.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(FontItem.IsChecked)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        _grid.Columns.Add(new DataGridTemplateColumn { Header = "选择", CellTemplate = new DataTemplate { VisualTree = check } });
        // After the check-box column, star widths share the remaining space 3 : 1 : 2 : 1.5 : 1.5.
        foreach (var (header, property, width) in new[] { ("字体名称", nameof(FontItem.DisplayName), 3.0), ("样式", nameof(FontItem.StyleName), 1), ("标签", nameof(FontItem.TagsText), 2),
            ("分类", nameof(FontItem.CategoriesText), 1.5), ("保护状态", nameof(FontItem.ProtectionText), 1.5) })
            _grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(property), Width = new DataGridLength(width, DataGridLengthUnitType.Star) });
        // Moving the selection loads that font's saved annotation into the editor on the right.
        _grid.SelectionChanged += (_, _) => ShowAnnotation();
        var editor = new StackPanel { Width = 250, Margin = new Thickness(12, 0, 0, 0) }; DockPanel.SetDock(editor, Dock.Right);
        editor.Children.Add(DialogUi.Text("手动修正所选字体的标签，保存到该文件的每个字形。", 12));
        DialogUi.Label(editor, "基础类型"); editor.Children.Add(_basic); DialogUi.Label(editor, "风格标签（用逗号分隔）"); editor.Children.Add(_styles);
        editor.Children.Add(DialogUi.Text("可选：" + string.Join("、", FontTaxonomy.Groups.SelectMany(g => g.Tags)), 11)); editor.Children.Add(DialogUi.Button("保存标签", (_, _) => SaveTags()));
        // The editor is added first so the DockPanel docks it to the right, and the grid, added
        // last, fills what is left.
        var installed = new DockPanel(); installed.Children.Add(editor); installed.Children.Add(_grid);

        var row = new FrameworkElementFactory(typeof(TextBlock)); row.SetValue(TextBlock.FontSizeProperty, 20.0);
        // Each row is drawn in its own face.
        foreach (var (property, name) in new[] { (TextBlock.TextProperty, nameof(TagTarget.Name)), (TextBlock.FontFamilyProperty, nameof(TagTarget.Preview)),
            (TextBlock.FontWeightProperty, nameof(TagTarget.Weight)), (TextBlock.FontStyleProperty, nameof(TagTarget.Slant)) }) row.SetBinding(property, new Binding(name));
        _preview.ItemTemplate = new DataTemplate { VisualTree = row };
        var folders = new WrapPanel(); folders.Children.Add(DialogUi.Button("预览备份目录", async (_, _) => await ShowPreview(CurrentBackupFolder)));
        folders.Children.Add(DialogUi.Button("选择文件夹", async (_, _) =>
        {
            var dialog = new OpenFolderDialog { Title = "选择字体文件夹" };
            if (dialog.ShowDialog(this) != true) return;
            // The chosen folder is saved as PreviewFolder before the preview runs; the
            // backup-folder button does not change it.
            _settings.PreviewFolder = dialog.FolderName; SaveSettings(); await ShowPreview(dialog.FolderName);
        }));
        // The folder buttons and the title dock on top, and the list, added last, fills the rest.
        var previewPanel = new DockPanel(); DockPanel.SetDock(folders, Dock.Top); DockPanel.SetDock(_previewTitle, Dock.Top);
        previewPanel.Children.Add(folders); previewPanel.Children.Add(_previewTitle); previewPanel.Children.Add(_preview);
        var tabs = new TabControl(); root.Children.Add(tabs);
        tabs.Items.Add(new TabItem { Header = "已安装字体", HeaderTemplate = DialogUi.IconTemplate, Content = installed });
        tabs.Items.Add(new TabItem { Header = "备份 / 文件夹预览", HeaderTemplate = DialogUi.IconTemplate, Content = previewPanel });
        // The first Refresh fills the grid before the window is shown.
        Refresh();
    }

    /// <summary>Scans the installed fonts again and reloads the preview, so both lists show the current state.</summary>
    public void Refresh()
    {
        // If the scan fails, _fonts keeps the previous list, so the grid below still shows the
        // last good result.
        try { _fonts = _service.Scan(_settings); _status.Text = $"已安装字体 {_fonts.Count} 个 · 受保护或锁定 {_fonts.Count(f => f.IsLocked)} 个"; }
        catch (Exception ex) { _status.Text = "扫描字体失败：" + DialogUi.Error(ex); }
        _grid.ItemsSource = _fonts;
        // The preview reload is started without being awaited; ShowPreview reports its own errors
        // in the preview title.
        if (_previewFolder != "") _ = ShowPreview(_previewFolder);
    }

    public IReadOnlyList<FontItem> InstalledFonts => _fonts;

    private List<FontItem> Checked() => _fonts.Where(f => f.IsChecked).ToList();

    /// <summary>
    /// Locks, categories, annotation keys and tag keys all store paths in this form, so
    /// C:\Fonts\A.TTF and c:\fonts\a.ttf become one entry.
    /// </summary>
    private static string Canonical(string path) => Path.GetFullPath(path).ToLowerInvariant();

    private void Install()
    {
        var dialog = new OpenFileDialog { Title = "选择字体文件", Filter = "字体文件|*.ttf;*.otf;*.ttc;*.otc", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        var errors = new List<string>();
        foreach (var file in dialog.FileNames)
            try { _service.InstallForCurrentUser(file); } catch (Exception ex) { errors.Add($"{Path.GetFileName(file)}：{DialogUi.Error(ex)}"); }
        // The reported count is the files chosen minus the failures, e.g. 5 chosen with 2 failing
        // reports 3.
        Refresh(); Report($"已为当前用户安装 {dialog.FileNames.Length - errors.Count} 个字体文件", errors);
    }

    private void BackupAndDelete()
    {
        var fonts = Checked();
        if (fonts.Count == 0) { _status.Text = "请先勾选要删除的字体。"; return; }
        if (MessageBox.Show(this, $"将备份并删除 {fonts.Count} 个字体，备份保存到：\n{CurrentBackupFolder}\n\n锁定或受保护的字体会被拒绝。继续吗？", "备份并删除", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        var errors = new List<string>();
        // One failure (locked, no admin rights) is reported and the rest go on; Windows is told of
        // the change once at the end instead of once per font.
        foreach (var font in fonts)
            try { _service.BackupAndRemove(font, CurrentBackupFolder, false); } catch (Exception ex) { errors.Add($"{font.DisplayName}：{DialogUi.Error(ex)}"); }
        FontService.NotifyFontCollectionChanged();
        Refresh(); Report($"已备份并删除 {fonts.Count - errors.Count} 个字体", errors);
    }

    private void Report(string done, List<string> errors)
    {
        // With no errors the message simply ends with a full stop. Otherwise the failure count is
        // added and every error is listed in a warning box, one per line.
        _status.Text = done + (errors.Count == 0 ? "。" : $"，失败 {errors.Count} 个。");
        if (errors.Count > 0) MessageBox.Show(this, string.Join("\n", errors), "部分字体未能处理", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void SetLocked(bool locked)
    {
        var fonts = Checked();
        if (fonts.Count == 0) { _status.Text = "请先勾选字体。"; return; }
        foreach (var path in fonts.Select(f => Canonical(f.FilePath)))
        {
            // Every existing entry for the path is removed first, whatever its case, so locking
            // twice leaves one entry and unlocking clears all of them.
            _settings.LockedFonts.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
            if (locked) _settings.LockedFonts.Add(path);
        }
        SaveSettings(); Refresh();
    }

    private void AddToCategory()
    {
        var name = _category.Text.Trim(); var fonts = Checked();
        if (name == "" || fonts.Count == 0) { _status.Text = "请勾选字体并填写分类名称。"; return; }
        // A new category name gets an empty list that is stored at once, so the additions below
        // land in the settings.
        if (!_settings.Categories.TryGetValue(name, out var paths)) _settings.Categories[name] = paths = [];
        foreach (var path in fonts.Select(f => Canonical(f.FilePath)))
            if (!paths.Contains(path, StringComparer.OrdinalIgnoreCase)) paths.Add(path);
        SaveSettings(); Refresh();
    }

    private void ChooseBackupFolder()
    {
        var dialog = new OpenFolderDialog { Title = "选择备份目录" };
        if (dialog.ShowDialog(this) != true) return;
        // Nothing is moved; the new folder is used from the next backup-and-delete and by the
        // backup window.
        _settings.BackupFolder = dialog.FolderName; SaveSettings(); _status.Text = "备份目录：" + dialog.FolderName;
    }

    private async Task ShowPreview(string folder)
    {
        // _previewFolder is set before the folder is read, so even a folder that fails to load is
        // tried again by the next Refresh.
        _previewFolder = folder; _previewTitle.Text = "正在读取：" + folder;
        try
        {
            // Files are enumerated and parsed on a worker thread; only the finished list is bound
            // on the UI thread.
            var faces = await Task.Run(() => FontFiles(folder).SelectMany(Faces).ToList());
            _preview.ItemsSource = faces; _previewTitle.Text = $"{folder} · {faces.Count} 个字形（选中的行可用于“只处理勾选/选中的字体”）";
        }
        catch (Exception ex) { _preview.ItemsSource = null; _previewTitle.Text = $"无法读取 {folder}：{DialogUi.Error(ex)}"; }
    }

    /// <summary>
    /// Searches all subfolders and keeps files by extension only, ignoring case. A missing folder
    /// throws here, and ShowPreview reports it.
    /// </summary>
    private static IEnumerable<string> FontFiles(string folder) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Where(f => FontExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));

    /// <summary>One target per face of the file; a file WPF cannot read as a font gives none.</summary>
    private static List<TagTarget> Faces(string path)
    {
        // Prefers the en-us name, then whichever name comes first, then an empty string.
        static string Name(LanguageSpecificStringDictionary names) =>
            names.TryGetValue(XmlLanguage.GetLanguage("en-us"), out var name) ? name : names.Values.FirstOrDefault() ?? "";
        // A .ttc or .otc file yields one TagTarget per contained face, each with its own family,
        // face name, weight and style.
        try { return Fonts.GetTypefaces(path).Select(face => new TagTarget(path, Name(face.FontFamily.FamilyNames), Name(face.FaceNames), face.FontFamily, face.Weight, face.Style)).ToList(); }
        catch (Exception) { return []; }
    }

    /// <summary>
    /// Source 0 is the installed fonts (the checked ones when selected only); 1 and 2 are the
    /// fonts in the folder, or the selected preview rows that lie in it.
    /// </summary>
    private Task<List<TagTarget>> Targets(int source, string folder, bool selectedOnly, CancellationToken token)
    {
        if (source != 0 && selectedOnly)
        {
            // The trailing separator keeps C:\Fonts from also matching rows under C:\Fonts2.
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
            // This branch reads the preview list directly and needs no worker thread, so it
            // returns an already completed task.
            return Task.FromResult(_preview.SelectedItems.OfType<TagTarget>().Where(t => t.Path.StartsWith(root, StringComparison.OrdinalIgnoreCase)).ToList());
        }
        // For source 0 the installed paths are copied here on the calling thread; the other
        // sources enumerate the folder on the worker.
        var installed = source == 0 ? _fonts.Where(f => !selectedOnly || f.IsChecked).Select(f => f.FilePath).ToList() : null;
        // Duplicate paths are dropped without regard to case, because the faces of a collection
        // share one file; cancellation is checked before each file.
        return Task.Run(() => (installed ?? FontFiles(folder)).Distinct(StringComparer.OrdinalIgnoreCase).SelectMany(path => { token.ThrowIfCancellationRequested(); return Faces(path); }).ToList(), token);
    }

    /// <summary>
    /// The key of an annotation: path, family and style plus the file's size and time, so an
    /// annotation stops matching once the file is replaced. Paths hold no '|', so the first part is
    /// always the path.
    /// </summary>
    private static string AnnotationBinding(string path, string family, string style)
    {
        var file = new FileInfo(path);
        // A missing file contributes 0 for both size and time, e.g. c:\fonts\a.ttf|Arial|Bold|0|0,
        // so it still gets a stable key.
        return $"{Canonical(path)}|{family}|{style}|{(file.Exists ? file.Length : 0)}|{(file.Exists ? file.LastWriteTimeUtc.Ticks : 0)}";
    }

    private FontAnnotation? Annotation(string path, string family, string style) => _settings.Annotations.GetValueOrDefault(AnnotationBinding(path, family, style));

    /// <summary>Saves the annotation by binding and fingerprint, and as the file's tags so the list shows them.</summary>
    private void Persist(string binding, string fingerprint, FontAnnotation annotation)
    {
        // The binding entry follows this exact file, while the fingerprint entry backs
        // TryGetCachedAnnotation.
        _settings.Annotations[binding] = annotation; _settings.AnnotationCache[fingerprint] = annotation;
        // Tags are keyed by canonical path and list the basic type, if there is one, then the
        // styles and the attributes. Each face's save overwrites the file's tags, so the last face
        // written wins.
        _settings.Tags[binding.Split('|')[0]] = new[] { annotation.Basic }.OfType<string>().Concat(annotation.Styles).Concat(annotation.Attributes).ToList();
        SaveSettings();
    }

    public bool TryGetCachedAnnotation(string fingerprint, [MaybeNullWhen(false)] out FontAnnotation annotation) => _settings.AnnotationCache.TryGetValue(fingerprint, out annotation);

    private void ShowAnnotation()
    {
        // Only the file's first face is read, so a collection shows the annotation of its first
        // face. With no selection or no readable face, the editor is cleared.
        var annotation = _grid.SelectedItem is FontItem font && Faces(font.FilePath).FirstOrDefault() is { } face ? Annotation(face.Path, face.Family, face.Style) : null;
        _basic.SelectedItem = annotation?.Basic; _styles.Text = annotation is null ? "" : string.Join(", ", annotation.Styles);
    }

    private void SaveTags()
    {
        if (_grid.SelectedItem is not FontItem font || _basic.SelectedItem is not string basic) { _status.Text = "请先选择字体和基础类型。"; return; }
        // Splits on the ASCII comma, the full-width comma, 、 and space, then drops exact
        // duplicates with case counting, e.g. "Serif，Bold, Serif" gives Serif and Bold.
        var styles = _styles.Text.Split([',', '，', '、', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToList();
        var faces = Faces(font.FilePath);
        if (faces.Count == 0) { _status.Text = "无法读取该字体文件，标签未保存。"; return; }
        // One hash serves all the faces, since they share the file.
        var fileHash = FontTaxonomy.FileHash(font.FilePath);
        // The tagging window keeps manual edits (Origin 手动修改) over its own results.
        foreach (var face in faces)
            Persist(AnnotationBinding(face.Path, face.Family, face.Style), fileHash + "|" + face.Family + "|" + face.Style, new FontAnnotation
            {
                Basic = basic, Styles = styles, Attributes = Annotation(face.Path, face.Family, face.Style)?.Attributes ?? [], Origin = "手动修改", UpdatedUtc = DateTime.UtcNow
            });
        // Refresh reloads the grid so the new tags appear; the status text is set after it and
        // replaces Refresh's count.
        Refresh(); _status.Text = $"已保存 {font.FamilyName} 的标签（{faces.Count} 个字形）。";
    }

    public (ApiProfile, string, string) ConfigureTaggingApi()
    {
        var dialog = new ApiSettingsWindow(_settings.Api, _settings.ApiKey) { Owner = this };
        // A cancelled dialog keeps the stored profile and key; either way the current values are
        // returned together with the saved vision signature.
        if (dialog.ShowDialog() == true) { _settings.Api = dialog.Profile; _settings.ApiKey = dialog.Key; SaveSettings(); }
        return (_settings.Api, _settings.ApiKey, _settings.VisionSignature);
    }

    public void RememberTaggingVision(ApiProfile profile, string key, string vision)
    {
        // The profile, key and vision signature are stored and written out together.
        _settings.Api = profile; _settings.ApiKey = key; _settings.VisionSignature = vision; SaveSettings();
    }

    private void OpenTagging()
    {
        // The lookups, Persist and AnnotationBinding are passed as delegates, so annotations made
        // in the tagging window go into these settings and are saved at once.
        var window = new FontTaggingWindow(this, _settings.Api, _settings.ApiKey, _settings.VisionSignature, Targets, (path, family, style) => Annotation(path, family, style)!, Persist, AnnotationBinding) { Owner = this };
        // Closing the tagging window triggers a rescan, so the tags it saved appear in the grid.
        window.Closed += (_, _) => Refresh();
        window.Show();
    }

    private async Task CheckUpdate()
    {
        try
        {
            // The client exists only for this check and gives up after 15 seconds.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // usedFallback decides which page is opened below.
            var (json, usedFallback) = await ReleaseUpdate.FetchAsync(client);
            // An assembly without a version counts as 1.0.
            var current = typeof(MainWindow).Assembly.GetName().Version ?? new Version(1, 0);
            if (ReleaseUpdate.NewerVersion(json, current) is not { } newer) { MessageBox.Show(this, $"当前已是最新版本（{current}）。", "检查更新"); return; }
            if (MessageBox.Show(this, $"发现新版本 {newer}（当前 {current}），是否打开下载页面？", "检查更新", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo(usedFallback ? ReleaseUpdate.GitHubPage : ReleaseUpdate.DownloadPage) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show(this, "检查更新失败：" + DialogUi.Error(ex), "检查更新", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private static AppSettings LoadSettings()
    {
        // A settings file that cannot be read starts the program with defaults instead of not at all.
        try { if (File.Exists(SettingsPath)) return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), FontService.JsonOptions) ?? new(); }
        catch (Exception) { }
        // Reached when there is no settings file or reading it failed.
        return new();
    }

    private void SaveSettings()
    {
        // The FontHarbor folder is created on first save, and the whole settings object is
        // rewritten each time.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(_settings, FontService.JsonOptions));
    }
}
