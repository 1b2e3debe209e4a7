/*
 * Checks for a newer release. FetchAsync reads a version manifest and falls back to the GitHub
 * latest-release API. It always returns JSON with the same product and version fields, so
 * NewerVersion can parse either source the same way.
 */
using System.Net.Http;using System.Text.Json;

namespace FontHarbor;

public static class ReleaseUpdate{public const string DownloadPage="https://lanlevex.top/software/font-harbor/#download";public const string GitHubPage="https://github.com/quatedor/FontHarbor/releases/latest";
 /// <summary>
 /// The Unix-seconds query value gives each request a fresh URL. These failures switch to the
 /// fallback: network errors, timeouts, bad JSON, missing properties, a wrong product or an
 /// unparsable version. Errors in the fallback propagate. The tag's leading "v" is trimmed, so
 /// "v1.4.2" becomes "1.4.2".
 /// </summary>
 public static async Task<(string Json,bool UsedFallback)> FetchAsync(HttpClient client){try{string json=await client.GetStringAsync("https://lanlevex.top/wp-content/uploads/font-harbor/latest.json?check="+DateTimeOffset.UtcNow.ToUnixTimeSeconds());using var doc=JsonDocument.Parse(json);if(doc.RootElement.GetProperty("product").GetString()!="font-harbor"||!Version.TryParse(doc.RootElement.GetProperty("version").GetString(),out _))throw new InvalidOperationException("版本信息无效");return(json,false);}catch(Exception ex)when(ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException){using var doc=JsonDocument.Parse(await client.GetStringAsync("https://api.github.com/repos/quatedor/FontHarbor/releases/latest"));string v=doc.RootElement.GetProperty("tag_name").GetString()?.TrimStart('v')??"";if(!Version.TryParse(v,out _))throw new InvalidOperationException("备用版本信息无效");return(JsonSerializer.Serialize(new{product="font-harbor",version=v}),true);} }
 public static Version? NewerVersion(string json,Version current){using var doc=JsonDocument.Parse(json);if(doc.RootElement.GetProperty("product").GetString()!="font-harbor")return null;if(!Version.TryParse(doc.RootElement.GetProperty("version").GetString(),out var v))return null;return new Version(v.Major,v.Minor,Math.Max(0,v.Build),Math.Max(0,v.Revision))>current?v:null;}
}
