/*
 * Tests FontAiClient against a stub HTTP handler. Each test has an AnswerHandler return a canned
 * chat-completions reply, then checks what ClassifyAsync or TestVisionAsync makes of it: an
 * annotation, a retry count, an exception or a pass/fail. Requests built through Service are also
 * checked in the handler, so those tests verify the outgoing request format too.
 * FontTaxonomy.IsComplete is tested on its own for the rules a finished annotation must meet.
 */
using System.Net;
using System.Text.Json;

namespace FontHarbor.Tests;

public class FontAiClientTests
{
    static readonly ApiProfile Profile = new() { BaseUrl = "http://localhost/v1/", Model = "vision-model" };
    static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

    /// <summary>
    /// Serializes the text into choices[0].message.content, the shape the client reads a model
    /// answer from.
    /// </summary>
    static HttpResponseMessage Chat(string content) => AnswerHandler.Reply(JsonSerializer.Serialize(new { choices = new[] { new { message = new { content } } } }));

    /// <summary>
    /// Every request through this handler must match the expected shape. It must be a POST to
    /// BaseUrl plus "chat/completions" with a bearer header built from the key argument and the
    /// profile's model. Its first message must hold a text part and then an image part carrying Png
    /// as a base64 data URL. Any mismatch fails inside the handler. The handler is returned so
    /// tests can read Calls.
    /// </summary>
    static (FontAiClient Client, AnswerHandler Handler) Service(string reply)
    {
        var handler = new AnswerHandler(request =>
        {
            Assert.Equal(HttpMethod.Post, request.Method);
            Assert.Equal("http://localhost/v1/chat/completions", request.RequestUri!.ToString());
            Assert.Equal("Bearer secret", request.Headers.Authorization!.ToString());
            using var body = JsonDocument.Parse(request.Content!.ReadAsStringAsync().Result);
            Assert.Equal("vision-model", body.RootElement.GetProperty("model").GetString());
            var content = body.RootElement.GetProperty("messages")[0].GetProperty("content");
            Assert.Equal("text", content[0].GetProperty("type").GetString());
            Assert.Equal("data:image/png;base64," + Convert.ToBase64String(Png), content[1].GetProperty("image_url").GetProperty("url").GetString());
            return Chat(reply);
        });
        return (new FontAiClient(new HttpClient(handler)), handler);
    }

    [Fact]
    public async Task ClassifyReturnsTheRepliedAnnotation()
    {
        // The reply is wrapped in a markdown json fence, so this passing shows the client accepts
        // fenced JSON. Origin "AI" and a recent UpdatedUtc come from the client, not from the
        // reply.
        var (client, _) = Service("```json\n{\"basic\":\"无衬线\",\"styles\":[\"现代\",\"简约\"],\"needsReview\":false}\n```");
        var annotation = await client.ClassifyAsync(Profile, "secret", "Foo Sans · Regular", Png, default);
        Assert.Equal(("无衬线", "AI", false), (annotation.Basic, annotation.Origin, annotation.NeedsReview));
        Assert.Equal(["现代", "简约"], annotation.Styles);
        Assert.InRange(annotation.UpdatedUtc, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        Assert.True(FontTaxonomy.IsComplete(annotation));
    }

    [Fact]
    public async Task ClassifyRetriesAReplyOutsideTheTaxonomy()
    {
        // The first reply names a style outside the taxonomy and the second is valid. The client
        // must therefore call twice and report a status containing "重试".
        var replies = new Queue<string>(["{\"basic\":\"无衬线\",\"styles\":[\"酷炫\"]}", "{\"basic\":\"衬线\",\"styles\":[\"古典\"]}"]);
        var handler = new AnswerHandler(_ => Chat(replies.Dequeue()));
        using var client = new FontAiClient(new HttpClient(handler));
        var statuses = new List<string>();
        client.RequestStatus += statuses.Add;
        var annotation = await client.ClassifyAsync(Profile, "secret", "Foo Serif", Png, default);
        Assert.Equal("衬线", annotation.Basic);
        Assert.Equal(2, handler.Calls);
        Assert.Contains(statuses, s => s.Contains("重试"));
    }

    [Fact]
    public async Task ClassifyGivesUpAfterThreeInvalidReplies()
    {
        // Plain prose with no JSON never parses. After three calls the client throws
        // InvalidDataException instead of asking again.
        var (client, handler) = Service("我觉得这是一款黑体。");
        await Assert.ThrowsAsync<InvalidDataException>(() => client.ClassifyAsync(Profile, "secret", "Foo", Png, default));
        Assert.Equal(3, handler.Calls);
    }

    [Fact]
    public async Task HttpErrorsCarryTheStatusCode()
    {
        // A 401 reply must surface as HttpRequestException with the status code in its message,
        // whatever the body says.
        using var client = new FontAiClient(new HttpClient(new AnswerHandler(_ => AnswerHandler.Reply("{\"error\":\"bad key\"}", HttpStatusCode.Unauthorized))));
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.ClassifyAsync(Profile, "secret", "Foo", Png, default));
        Assert.Contains("401", error.Message);
    }

    [Fact]
    public async Task VisionCheckPassesOnlyOnTheDrawnDigits()
    {
        // The digits sit inside a sentence, and the check still passes. Expecting the same digits
        // in another order fails, so the match is on the exact sequence.
        var (client, _) = Service("图中的数字是 482913。");
        Assert.True(await client.TestVisionAsync(Profile, "secret", Png, "482913", default));
        Assert.False(await client.TestVisionAsync(Profile, "secret", Png, "482931", default));
    }

    [Fact]
    public void IsCompleteNeedsAKnownClassAStyleAndNoReview()
    {
        // Each assert below breaks one condition: a placeholder class, no styles, the review flag
        // set, or a null annotation.
        FontAnnotation Annotation(string basic, bool review = false, params string[] styles) => new() { Basic = basic, Styles = [.. styles], NeedsReview = review };
        Assert.True(FontTaxonomy.IsComplete(Annotation("衬线", false, "古典")));
        Assert.False(FontTaxonomy.IsComplete(Annotation("其他/待确认", false, "古典")));
        Assert.False(FontTaxonomy.IsComplete(Annotation("衬线")));
        Assert.False(FontTaxonomy.IsComplete(Annotation("衬线", true, "古典")));
        Assert.False(FontTaxonomy.IsComplete(null));
    }
}
