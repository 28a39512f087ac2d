namespace OpenIPTV.ViewModels;

/// <summary>
/// The platform's embedded player. Events may arrive on any thread; the view must
/// marshal them (via <see cref="IUiServices.Post"/>).
/// </summary>
public interface IPlayer
{
    void Play(string url, string? referrer, string? userAgent, int networkCachingMs);
    void Stop();
    void TogglePause();
    /// <summary>
    /// Expected range 0 to 100.
    /// </summary>
    int Volume { get; set; }     // 0–100
    bool Mute { get; set; }
    /// <summary>
    /// May be raised from a non-UI thread. The text is an optional detail or reason.
    /// </summary>
    event Action<PlayerState, string?>? StateChanged;   // string? = detail/reason
}

/// <summary>UI services the platform must provide to the view models.</summary>
public interface IUiServices
{
    void Post(Action action);                                                  // run on the UI thread
    void CopyText(string text);
    /// <summary>
    /// Returns null when the user cancels.
    /// </summary>
    string? AskSaveFile(string title, string defaultFileName, string filter);  // null = cancelled
    void Open(string pathOrUrl);                                               // shell-open a file or URL
    void ShowInfo(string message);                                             // toast / toast-like
    void ShowError(string message);
    bool Confirm(string message);
    void ApplyTheme(string theme);                                             // System | Light | Dark
}
