using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace FontHarbor;

/// <summary>
/// Asks an OpenAI-compatible chat-completions service about a font sample image. HTTP errors
/// surface as HttpRequestException with the status code in the message, which the tagging window
/// reads to stop a run on 401, 403 and 404.
/// </summary>
public sealed class FontAiClient : IDisposable
{
    private const int Attempts = 3;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    /// <summary>Reports each request's phase; a retry's message contains 重试.</summary>
    public event Action<string>? RequestStatus;

    public FontAiClient(HttpClient? http)
    {
        _ownsHttp = http is null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
    }

    public void Dispose() { if (_ownsHttp) _http.Dispose(); }

    /// <summary>True when the reply holds the digits drawn in the image.</summary>
    public async Task<bool> TestVisionAsync(ApiProfile profile, string key, byte[] png, string expected, CancellationToken token)
    {
        RequestStatus?.Invoke("验证视觉能力");
        var reply = await AskAsync(profile, key, "图片中有一串数字。只回复这串数字，不要其他内容。", png, token);
        return new string(reply.Where(char.IsAsciiDigit).ToArray()).Contains(expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// A reply that is not JSON or leaves the taxonomy is asked again, twice at most, with the
    /// reason added to the prompt.
    /// </summary>
    public async Task<FontAnnotation> ClassifyAsync(ApiProfile profile, string key, string fontName, byte[] png, CancellationToken token)
    {
        var prompt = $"图片是字体“{fontName}”的样张，已省略该字体不支持的字符。只回复一个 JSON 对象，不要其他文字：" +
            """{"basic":"基础类型","styles":["风格标签"],"needsReview":false}。""" +
            $"basic 必须是其中之一：{string.Join("、", FontTaxonomy.Basic)}。styles 选 1 到 3 个，只能取自：{string.Join("、", FontTaxonomy.Groups.SelectMany(g => g.Tags))}。" +
            "无法判断时 basic 用“其他/待确认”，needsReview 为 true。";
        var problem = "";
        for (var attempt = 1; ; attempt++)
        {
            RequestStatus?.Invoke(attempt == 1 ? "等待模型识别" : $"回复不符合格式，第 {attempt - 1} 次重试");
            var reply = await AskAsync(profile, key, attempt == 1 ? prompt : $"{prompt}\n上次回复无效（{problem}），请严格按格式重新回答。", png, token);
            problem = Parse(reply, out var annotation);
            if (annotation is not null) return annotation;
            if (attempt == Attempts) throw new InvalidDataException($"模型连续 {Attempts} 次未按格式回复：{problem}");
        }
    }

    /// <summary>Returns why the reply is invalid, or "" with the annotation set.</summary>
    private static string Parse(string reply, out FontAnnotation? annotation)
    {
        annotation = null;
        // Models often wrap JSON in a code fence or a sentence; only the outermost braces count.
        int start = reply.IndexOf('{'), end = reply.LastIndexOf('}');
        if (start < 0 || end < start) return "不是 JSON";
        try
        {
            using var doc = JsonDocument.Parse(reply[start..(end + 1)]);
            var root = doc.RootElement;
            var basic = root.GetProperty("basic").GetString() ?? "";
            if (!FontTaxonomy.Basic.Contains(basic)) return $"基础类型“{basic}”不在列表中";
            var styles = root.GetProperty("styles").EnumerateArray().Select(x => x.GetString() ?? "").Distinct().ToList();
            var unknown = styles.FirstOrDefault(s => !FontTaxonomy.Groups.Any(g => g.Tags.Contains(s)));
            if (unknown is not null) return $"风格标签“{unknown}”不在列表中";
            var review = root.TryGetProperty("needsReview", out var flag) && flag.ValueKind == JsonValueKind.True;
            annotation = new FontAnnotation { Basic = basic, Styles = styles, Origin = "AI", UpdatedUtc = DateTime.UtcNow, NeedsReview = review };
            return "";
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { return "JSON 缺少字段或格式错误"; }
    }

    private async Task<string> AskAsync(ApiProfile profile, string key, string text, byte[] png, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, profile.BaseUrl.TrimEnd('/') + "/chat/completions");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        request.Content = JsonContent.Create(new
        {
            model = profile.Model,
            temperature = 0,
            messages = new[]
            {
                new { role = "user", content = new object[] { new { type = "text", text }, new { type = "image_url", image_url = new { url = "data:image/png;base64," + Convert.ToBase64String(png) } } } }
            }
        });
        using var response = await _http.SendAsync(request, token);
        var body = await response.Content.ReadAsStringAsync(token);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"API 请求失败：{(int)response.StatusCode} {response.ReasonPhrase} {(body.Length > 300 ? body[..300] : body)}", null, response.StatusCode);
        using var doc = JsonDocument.Parse(body);
        return doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
    }
}
