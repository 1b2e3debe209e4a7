namespace FontHarbor;

/// <summary>An OpenAI-compatible service: requests go to BaseUrl + "/chat/completions".</summary>
public sealed class ApiProfile
{
    public string BaseUrl { get; set; } = "https://api.openai.com/v1";
    public string Model { get; set; } = "";
}
