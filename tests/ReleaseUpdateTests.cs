/*
 * Tests ReleaseUpdate in two steps. FetchAsync gets release JSON from latest.json, or from a
 * tag-based fallback when that answer is unusable. NewerVersion returns a version only when the
 * JSON names this product and the version is above the running one. The stub handler routes by
 * whether the request path ends in latest.json.
 */
using System.Net;
using System.Text.Json;

namespace FontHarbor.Tests;

public class ReleaseUpdateTests
{
    [Fact]
    public void NewerVersionComparesOnlyTheProductsOwnRelease()
    {
        var current = new Version(1, 2, 0, 0);
        // The running version is 1.2.0.0. Neither an equal "1.2.0" nor a shorter "1.2" counts as
        // newer. Another product's 9.0.0 is ignored entirely.
        Assert.Equal(new Version(1, 3, 0), ReleaseUpdate.NewerVersion("""{"product":"font-harbor","version":"1.3.0"}""", current));
        Assert.Null(ReleaseUpdate.NewerVersion("""{"product":"font-harbor","version":"1.2.0"}""", current));
        Assert.Null(ReleaseUpdate.NewerVersion("""{"product":"font-harbor","version":"1.2"}""", current));
        Assert.Null(ReleaseUpdate.NewerVersion("""{"product":"other","version":"9.0.0"}""", current));
    }

    [Fact]
    public async Task FetchUsesThePrimaryAnswer()
    {
        const string primary = """{"product":"font-harbor","version":"1.5.0"}""";
        // Any other path returns "{}", so passing shows a valid primary answer is returned as-is
        // with usedFallback false.
        using var client = new HttpClient(new AnswerHandler(request => AnswerHandler.Reply(request.RequestUri!.AbsolutePath.EndsWith("latest.json") ? primary : "{}")));
        Assert.Equal((primary, false), await ReleaseUpdate.FetchAsync(client));
    }

    [Fact]
    public async Task FetchFallsBackToTheReleaseTagWhenThePrimaryNamesAnotherProduct()
    {
        // The primary names another product, so the fallback tag is used. "v1.4.0" becomes JSON
        // with version "1.4.0", the same shape NewerVersion reads.
        using var client = new HttpClient(new AnswerHandler(request => AnswerHandler.Reply(request.RequestUri!.AbsolutePath.EndsWith("latest.json")
            ? """{"product":"other","version":"1.5.0"}""" : """{"tag_name":"v1.4.0"}""")));
        var (json, usedFallback) = await ReleaseUpdate.FetchAsync(client);
        Assert.True(usedFallback);
        Assert.Equal("1.4.0", JsonDocument.Parse(json).RootElement.GetProperty("version").GetString());
        Assert.Equal(new Version(1, 4, 0), ReleaseUpdate.NewerVersion(json, new Version(1, 0)));
    }

    [Fact]
    public async Task FetchThrowsWhenBothSourcesFail()
    {
        // Every request answers 500, so no source yields JSON and FetchAsync throws.
        using var client = new HttpClient(new AnswerHandler(_ => AnswerHandler.Reply("", HttpStatusCode.InternalServerError)));
        await Assert.ThrowsAsync<HttpRequestException>(() => ReleaseUpdate.FetchAsync(client));
    }
}
