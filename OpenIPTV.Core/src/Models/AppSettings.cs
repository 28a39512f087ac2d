namespace OpenIPTV.Core.Models;

/// <summary>User settings (<c>settings.json</c>): the channel view's UI state, the agent and the player.</summary>
public sealed class AppSettings
{
    // --- channel view (saved by MainViewModel) ---
    public string StatusFilter { get; set; } = "Active";
    public string Sort1 { get; set; } = "Name";
    public string Sort2 { get; set; } = "";
    public bool SortDescending { get; set; }
    public int Volume { get; set; } = 80;
    public int PageSize { get; set; } = 100;
    public string SearchText { get; set; } = "";
    public List<string> CategoryFilter { get; set; } = [];
    public List<string> LanguageFilter { get; set; } = [];
    public List<string> CountryFilter { get; set; } = [];
    public string Theme { get; set; } = "System";

    // --- agent ---
    public int SyncIntervalMinutes { get; set; } = 720;
    public bool SyncOnStartup { get; set; }
    public bool CheckStreamsOnSync { get; set; } = true;
    public int CheckConcurrency { get; set; } = 20;
    public int CheckTimeoutSeconds { get; set; } = 10;
    /// <summary>0 = no limit.</summary>
    public int MaxChecksPerCycle { get; set; } = 3000;
    public bool VerifyTls { get; set; } = true;
    public bool IncludeNsfw { get; set; }
    public bool KeepChannelsWithoutStreams { get; set; }
    public int RecheckCooldownSeconds { get; set; } = 60;
    public int PlayerNetworkCachingMs { get; set; } = 1500;

    // --- advanced ---
    public string? GithubToken { get; set; }
}
