namespace Aimx;
/// <summary>
/// The bot's settings, from aimx.json and the Configuration folder (RoomFiles). What a JSON file
/// leaves out takes the defaults below; missing lists and the two names fall back here too.
/// </summary>
internal sealed record Settings(string Room, string Name, string[] Greetings, Dictionary<string, string> Triggers, Guide[] Guides,
    string? AiModel = null, string[]? GuideLinks = null, bool AutoStart = false, bool InternetSearch = false, string? GoogleSearchEngine = null,
    string? RoomTopic = null, string? BotLogin = null, string? LoginCommand = null, bool ShareChecks = false, string? RoomPasswordEnvironment = null,
    string LoginKeyEnvironment = "AIMX_BOT_KEY", bool GamesEnabled = true, string[]? Trivia = null, string[]? Jokes = null, string? JoinMessage = null,
    string[]? BlockedPatterns = null, string? PeerCache = null)
{
    public string Room { get; init; } = Room ?? "";
    public string Name { get; init; } = Name ?? "AIMX";
    public string[] Greetings { get; init; } = Greetings ?? ["Welcome, {name}!"];
    public Dictionary<string, string> Triggers { get; init; } = Triggers ?? [];
    public Guide[] Guides { get; init; } = Guides ?? [];
    public string LoginKeyEnvironment { get; init; } = LoginKeyEnvironment ?? "AIMX_BOT_KEY";
}
/// <summary>A guide the model may quote: its Summary is sent when a Keyword appears in the question.</summary>
internal sealed record Guide(string Name, string Url, string[] Keywords, string Summary)
{
    public string[] Keywords { get; init; } = Keywords ?? [];
}
