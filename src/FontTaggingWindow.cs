/*
 * Runs a batch job that picks fonts from a chosen source, renders a sample image of each, sends it
 * with the font name to a vision model through FontAiClient, and stores the result through
 * callbacks supplied by the caller. Run first asks _getTargets for candidates and keeps the ones
 * to label. If the stored vision signature no longer matches the profile and key, it checks the
 * model's vision with a random-number image. It then loops over the targets, reusing cached
 * annotations keyed by file hash, family and style. The _running flag ties the UI together:
 * Invalidate does nothing during a run, UpdateControls enables controls from it, and EndOperation
 * clears it and finishes a deferred close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Imaging; using Microsoft.Win32;

namespace FontHarbor;

public sealed class FontTaggingWindow : Window
{
    private readonly MainWindow _main; private ApiProfile _profile; private string _key; private string _vision;
    /// <summary>
    /// The callback arguments are path, family and style. _getTargets takes the source index,
    /// folder, selected-only flag and token. _binding returns a string that is compared before and
    /// after classification to detect file changes.
    /// </summary>
    private readonly Func<int,string,bool,CancellationToken,Task<List<TagTarget>>> _getTargets; private readonly Func<string,string,string,FontAnnotation> _annotation; private readonly Action<string,string,FontAnnotation> _persist; private readonly Func<string,string,string,string> _binding;
    private readonly ComboBox _source = new() { ItemsSource = new[] { "已安装字体", "备份目录", "任意字体文件夹" }, SelectedIndex = 0 };
    private readonly TextBox _folder = new(); private readonly CheckBox _selected = new() { Content = "只处理勾选/选中的字体（重新标注）" };
    private readonly TextBlock _status = DialogUi.Text("选择来源后点击开始，程序将自动准备、预览、上传并标注。默认补齐缺少任一维度或待确认的字体。", 12), _model = DialogUi.Text("", 11), _name = DialogUi.Text("", 11);
    private readonly ProgressBar _progress = new() { Height = 9, Margin = new Thickness(0, 15, 0, 10) };
    private readonly Image _sample = new() { Height = 150, Stretch = Stretch.Uniform };
    private readonly Button _start, _cancel, _api, _browse;
    private readonly List<TagTarget> _targets = [];
    /// <summary>
    /// _closeWhenFinished is set when the user closes the window mid-run, and EndOperation honours
    /// it once the run unwinds.
    /// </summary>
    private CancellationTokenSource? _cancellation; private bool _running, _closeWhenFinished;

    public FontTaggingWindow(MainWindow main, ApiProfile profile, string key, string vision,
        Func<int, string, bool, CancellationToken, Task<List<TagTarget>>> getTargets,
        Func<string, string, string, FontAnnotation> annotation, Action<string, string, FontAnnotation> persist,
        Func<string, string, string, string> binding)
    {
        _main = main; _profile = profile; _key = key; _vision = vision; _getTargets = getTargets; _annotation = annotation; _persist = persist; _binding = binding;
        Title = "AI 字体标注"; Width = 660; Height = 700; MinHeight = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(24) }; Content = root;
        var actions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 15, 0, 0) }; DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        // Replaces the profile, key and vision signature with whatever main returns, then calls
        // Invalidate so the model text and Ready state refresh.
        _api = DialogUi.Button("API 设置", (_, _) => { (_profile, _key, _vision) = _main.ConfigureTaggingApi(); Invalidate(); });
        _start = DialogUi.Button("开始自动标注", async (_, _) => await Run()); _cancel = DialogUi.Button("取消任务", (_, _) => RequestCancel());
        actions.Children.Add(_api); actions.Children.Add(_start); actions.Children.Add(_cancel);
        var panel = new StackPanel(); root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(DialogUi.Text("按字体样张识别类型与风格", 20));
        panel.Children.Add(DialogUi.Text("开始后会向下方 API 服务发送字体名称和固定样张图片，不上传字体文件；样张会省略不支持的字符，避免使用替代字体误判。可能产生服务商费用。结果可在字体详情中手动修正。", 11));
        panel.Children.Add(_model); DialogUi.Label(panel, "字体来源"); panel.Children.Add(_source);
        DialogUi.Label(panel, "文件夹路径"); var row = new DockPanel(); _browse = DialogUi.Button("选择", (_, _) =>
        {
            var d = new OpenFolderDialog { Title = "选择字体文件夹" };
            if (d.ShowDialog(this) == true)
                _folder.Text = d.FolderName;
        });
        DockPanel.SetDock(_browse, Dock.Right); row.Children.Add(_browse); row.Children.Add(_folder); panel.Children.Add(row);
        _folder.Text = main.CurrentFontFolder; _selected.Margin = new Thickness(0, 15, 0, 10); panel.Children.Add(_selected);
        panel.Children.Add(DialogUi.Text("已安装字体使用勾选框；文件夹字体使用列表选中的行。", 10)); panel.Children.Add(_name); panel.Children.Add(_sample); panel.Children.Add(_progress); panel.Children.Add(_status);
        // Index 1 shows the backup folder and index 2 the current font folder; index 0 leaves the
        // text alone. Setting Text also raises TextChanged, so Invalidate runs twice, which does
        // no harm.
        _source.SelectionChanged += (_, _) =>
        {
            if (_source.SelectedIndex == 1)
                _folder.Text = main.CurrentBackupFolder;
            else if (_source.SelectedIndex == 2)
                _folder.Text = main.CurrentFontFolder;
            Invalidate();
        };
        _folder.TextChanged += (_, _) => Invalidate();
        _selected.Checked += (_, _) => Invalidate(); _selected.Unchecked += (_, _) => Invalidate();
        // A close during a run is vetoed and turned into a cancel. EndOperation calls Close again
        // once _running is false, so the second close goes through.
        Closing += (_, e) => { if (_running) { e.Cancel = true; _closeWhenFinished = true; RequestCancel(); } };
        UpdateControls();
    }

    public void RequestCancel() { _cancellation?.Cancel(); _status.Text = "正在取消，将保留已保存的结果…"; }
    private void Invalidate() { if (_running) return; _targets.Clear(); _sample.Source = null; _name.Text = ""; _status.Text = "来源已变更。点击开始将自动准备样张并标注。"; UpdateControls(); }
    /// <summary>
    /// Vision is treated as proven only when the stored signature equals one computed from the
    /// current profile and key, so changing either one forces a new check in Run.
    /// </summary>
    private bool Ready => !string.IsNullOrEmpty(_vision) && _vision == ApiSettingsWindow.Signature(_profile, _key);
    private void UpdateControls()
    {
        _source.IsEnabled = _folder.IsEnabled = _browse.IsEnabled = _selected.IsEnabled = _api.IsEnabled = !_running;
        // The folder box is editable, and Browse enabled, only for the arbitrary-folder source
        // (index 2); the other sources show a path taken from main.
        _folder.IsReadOnly = _source.SelectedIndex != 2; _browse.IsEnabled = !_running && _source.SelectedIndex == 2;
        // Start needs only a model name, not Ready, because Run verifies vision on demand.
        _start.IsEnabled = !_running && !string.IsNullOrWhiteSpace(_profile.Model); _start.Content = _running ? "正在自动标注…" : "开始自动标注";
        _cancel.IsEnabled = _running;
        _model.Text = $"API：{_profile.BaseUrl}\n模型：{_profile.Model}\n" + (Ready ? "视觉能力已验证" : string.IsNullOrWhiteSpace(_profile.Model) ? "请先在 API 设置中选择模型。" : "开始时将自动验证视觉能力，无需单独测试。");
    }
    private byte[] Preview(TagTarget target)
    {
        var image = FontSample.Render(target.Preview, target.Weight, target.Slant, null);
        using var ms = new MemoryStream(image);
        // OnLoad caching reads the whole stream during EndInit, so the MemoryStream can be
        // disposed when the method returns while the frozen bitmap stays displayed; the same bytes
        // are returned for upload.
        var bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.StreamSource = ms; bitmap.EndInit(); bitmap.Freeze();
        _sample.Source = bitmap; _name.Text = target.Name;
        return image;
    }

    private async Task Run()
    {
        if (_running || string.IsNullOrWhiteSpace(_profile.Model)) return;
        _targets.Clear(); _running = true; _cancellation = new(); var token = _cancellation.Token; UpdateControls(); _sample.Source = null; _name.Text = ""; _progress.IsIndeterminate = true; _progress.Value = 0; _progress.Maximum = 1;
        // processed counts successes and failures alike; pending counts saved results that are
        // still incomplete; discovered tells the cancel message whether scanning had finished.
        var startedUtc = DateTime.UtcNow; int success = 0, failed = 0, cached = 0, processed = 0, consecutiveFailures = 0, pending = 0; string? failure = null; bool discovered = false;
        var elapsed = System.Diagnostics.Stopwatch.StartNew(); var itemElapsed = System.Diagnostics.Stopwatch.StartNew();
        string currentName = "准备标注", phase = "准备中"; bool retrying = false;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Ticks once a second on the UI thread to show per-item and total time; phase and retrying
        // are written by the client's RequestStatus events.
        timer.Tick += (_, _) => _name.Text = $"{currentName}\n{(retrying ? "格式校验重试 · " : "")}{phase} · 本项 {itemElapsed.Elapsed.TotalSeconds:F0} 秒 · 总计 {elapsed.Elapsed.TotalMinutes:F1} 分钟";
        timer.Start();
        try
        {
            using var client = new FontAiClient(null);
            // retrying latches true once any status message contains "重试" and is reset at the
            // start of each target.
            client.RequestStatus += message => { phase = message; if (message.Contains("重试")) retrying = true; };
            token.ThrowIfCancellationRequested();
            _status.Text = "正在自动扫描字体、检查已有标签…";
            foreach (var target in await _getTargets(_source.SelectedIndex, _folder.Text.Trim(), _selected.IsChecked == true, token))
            {
                token.ThrowIfCancellationRequested();
                // With the selected-only box ticked, every returned target is relabelled.
                // Otherwise only targets whose current annotation is not complete are kept.
                if (_selected.IsChecked == true || !FontTaxonomy.IsComplete(_annotation(target.Path, target.Family, target.Style)))
                    _targets.Add(target);
            }
            // Maximum is kept at 1 or more so an empty list still gives the progress bar a valid
            // range.
            discovered = true; _progress.IsIndeterminate = false; _progress.Maximum = Math.Max(1, _targets.Count);
            if (_targets.Count == 0) { _status.Text = "没有需要标注的字体：所选范围为空，或标签已完整。可更换来源或勾选字体后重新标注。"; return; }

            if (!Ready)
            {
                currentName = "验证模型视觉能力"; itemElapsed.Restart(); _status.Text = "正在自动验证模型视觉能力…"; _progress.IsIndeterminate = true;
                // A six-digit number from 100000 to 999999 is drawn in Segoe UI and passed with
                // the image to TestVisionAsync. If the check fails, this throws before any font
                // sample is sent, and the outer catch reports it.
                string number = System.Security.Cryptography.RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
                var image = FontSample.Render(new FontFamily("Segoe UI"), FontWeights.Normal, FontStyles.Normal, number);
                if (!await client.TestVisionAsync(_profile, _key, image, number, token)) throw new InvalidDataException("视觉验证未通过，尚未上传字体样张。请在 API 设置中检查模型。再次开始会自动重试验证。");
                // The signature is stored both here and through main, so later runs skip the check
                // until the profile or key changes.
                _vision = ApiSettingsWindow.Signature(_profile, _key); _main.RememberTaggingVision(_profile, _key, _vision); _progress.IsIndeterminate = false; UpdateControls();
            }
            // Hashes are cached per path, ignoring case, so a file holding several faces is hashed
            // only once; the hashing itself runs on the thread pool.
            var fingerprints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var target in _targets.ToList())
            {
                currentName = target.Name; phase = "生成样张"; retrying = false; itemElapsed.Restart();
                token.ThrowIfCancellationRequested(); _status.Text = $"正在识别 {processed + 1}/{_targets.Count}：{target.Name}\n成功 {success} · 复用 {cached} · 失败 {failed}";
                try
                {
                    _status.Text = $"正在自动生成样张并识别 {processed + 1}/{_targets.Count}：{target.Name}\n成功 {success} · 复用 {cached} · 失败 {failed}";
                    // binding is captured before any await so it can be compared again after the
                    // slow classification step.
                    var image = Preview(target); var binding = _binding(target.Path, target.Family, target.Style);
                    if (!fingerprints.TryGetValue(target.Path, out string? fileFingerprint))
                    { fileFingerprint = await Task.Run(() => FontTaxonomy.FileHash(target.Path), token); fingerprints[target.Path] = fileFingerprint; }
                    // For example, hash "abc", family "Arial" and style "Bold" give the cache key
                    // "abc|Arial|Bold".
                    var fingerprint = fileFingerprint + "|" + target.Family + "|" + target.Style;
                    FontAnnotation result;
                    // A cached annotation is reused only in default mode and only if it is
                    // complete; relabel mode always calls the model.
                    if (_selected.IsChecked != true && _main.TryGetCachedAnnotation(fingerprint, out var cachedResult) && FontTaxonomy.IsComplete(cachedResult)) { result = cachedResult; cached++; }
                    else
                    {
                        result = await client.ClassifyAsync(_profile, _key, target.Name, image, token);
                        // Attributes are replaced by a local monospace measurement and do not come
                        // from the model's answer.
                        result.Attributes = FontSample.IsMonospace(target.Preview, target.Weight, target.Slant) ? ["等宽"] : [];
                    }
                    token.ThrowIfCancellationRequested();
                    // A changed binding means the file changed during the run; the IOException is
                    // counted as a failure for this item only.
                    if (binding != _binding(target.Path, target.Family, target.Style)) throw new IOException("扫描期间字体文件发生变化。");
                    var latest = _annotation(target.Path, target.Family, target.Style);
                    // Manual edits win outright if they were made after this run started, or if
                    // they are complete in default mode. Otherwise, in default mode, a known
                    // manual base type other than "其他/待确认" is kept along with its attributes. The
                    // AI styles are used, and the result is flagged for review when there are no
                    // styles.
                    if (latest?.Origin == "手动修改")
                    {
                        if (latest.UpdatedUtc >= startedUtc || (_selected.IsChecked != true && FontTaxonomy.IsComplete(latest)))
                            result = latest;
                        else if (_selected.IsChecked != true && FontTaxonomy.Basic.Contains(latest.Basic) && latest.Basic != "其他/待确认")
                        { result.Basic = latest.Basic; result.Origin = "AI 补全风格，保留人工基础类型"; result.NeedsReview |= result.Styles.Count == 0; result.Attributes = [.. latest.Attributes]; }
                    }
                    if (!FontTaxonomy.IsComplete(result)) pending++;
                    _persist(binding, fingerprint, result); success++; consecutiveFailures = 0;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    failed++; consecutiveFailures++; failure = DialogUi.Error(ex);
                    // HTTP 401, 403 or 404, detected from the message text, stops the whole run.
                    // Other errors are tolerated until three in a row; any success resets that
                    // count.
                    if (ex is HttpRequestException && (ex.Message.Contains("401") || ex.Message.Contains("403") || ex.Message.Contains("404"))) throw;
                    if (consecutiveFailures >= 3) throw new IOException("连续三个字体处理失败，任务已停止。请检查服务或样张后重试。");
                }
                // Failed items also advance processed, so the bar and the "unprocessed" count
                // cover every attempted target.
                processed++; _progress.Value = processed;
            }
            _status.Text = $"完成：处理 {success} · 待确认 {pending} · 复用 {cached} · 失败 {failed}\n总耗时 {elapsed.Elapsed.TotalMinutes:F1} 分钟" + (failure == null ? "" : "\n最近错误：" + failure);
        }
        catch (OperationCanceledException) { _status.Text = discovered ? $"已取消：成功 {success} · 失败 {failed} · 未处理 {_targets.Count - processed}，已保存结果保留。" : "已取消自动检查/扫描，未开始上传字体样张。已保存的标签不变。"; }
        catch (Exception ex) { _status.Text = $"任务停止：成功 {success} · 失败 {failed}\n" + DialogUi.Error(ex); }
        finally { timer.Stop(); elapsed.Stop(); _targets.Clear(); EndOperation(); }
    }

    private void EndOperation()
    {
        // Disposing and clearing the token source lets the next Run create a fresh one; a Close
        // deferred by the Closing handler is completed here.
        _progress.IsIndeterminate = false; _running = false; _cancellation?.Dispose(); _cancellation = null; UpdateControls();
        if (_closeWhenFinished) Close();
    }
}
