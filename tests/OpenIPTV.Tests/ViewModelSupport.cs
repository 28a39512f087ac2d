using OpenIPTV.Core.Models;
using OpenIPTV.Core.Storage;
using OpenIPTV.ViewModels;

namespace OpenIPTV.Tests;

sealed class TestUi : IUiServices
{
    public string SavePath { get; } = Path.Combine(Support.TempDir(), "export");
    public List<string> Infos { get; } = [];
    public List<string> Errors { get; } = [];
    public List<string> Opened { get; } = [];
    public string? Theme, Copied;

    public void Post(Action action) => action();
    public void CopyText(string text) => Copied = text;
    public string? AskSaveFile(string title, string defaultFileName, string filter) => SavePath;
    public void Open(string pathOrUrl) => Opened.Add(pathOrUrl);
    public void ShowInfo(string message) => Infos.Add(message);
    public void ShowError(string message) => Errors.Add(message);
    public bool Confirm(string message) => true;
    public void ApplyTheme(string theme) => Theme = theme;
}

sealed class TestPlayer : IPlayer
{
    public (string Url, string? Referrer, string? UserAgent, int CachingMs)? Played;
    public int Volume { get; set; }
    public bool Mute { get; set; }
    public event Action<PlayerState, string?>? StateChanged;
    public void Play(string url, string? referrer, string? userAgent, int networkCachingMs)
    {
        Played = (url, referrer, userAgent, networkCachingMs);
        StateChanged?.Invoke(PlayerState.Playing, null);
    }
    public void Stop() => StateChanged?.Invoke(PlayerState.Stopped, null);
    public void TogglePause() { }
}

/// <summary>
/// The window's view of the program: a real AppHost on a temporary folder whose one source is a
/// loopback playlist of 30 channels (ch00 … ch29; even ones News, odd ones Sports; ch00's stream answers 404).
/// </summary>
sealed class VmRig : IDisposable
{
    public LoopbackServer Server { get; } = new();
    public string Dir { get; } = Support.TempDir();
    public TestUi Ui { get; } = new();
    public TestPlayer Player { get; } = new();
    public AppHost Host { get; private set; }
    public MainViewModel Vm { get; private set; }

    private readonly TimeSpan? _debounce = TimeSpan.FromMilliseconds(20);

    /// <param name="slowChecks">Each answer takes 150 ms and streams are checked one at a time, so the
    /// check phase lasts seconds; the window then keeps the program's own delays.</param>
    public VmRig(bool checkStreams = true, bool slowChecks = false)
    {
        Server.Files["/live.m3u8"] = "#EXTM3U";
        var pl = new System.Text.StringBuilder();
        for (var i = 0; i < 30; i++)
            pl.Append($"#EXTINF:-1 tvg-id=\"ch{i:00}.us\" group-title=\"{(i % 2 == 0 ? "News" : "Sports")}\",Channel {i:00}\n")
              .Append(i == 1 ? "#EXTVLCOPT:http-referrer=https://ref/\n#EXTVLCOPT:http-user-agent=UA\n" : "")
              .Append(Server.Url(i == 0 ? "/dead.m3u8" : "/live.m3u8")).Append('\n');
        Server.Files["/list.m3u"] = pl.ToString();
        var store = new JsonStore(Dir);
        store.SaveSources([Support.Source("m3u", Server.Url("/list.m3u"), "loopback")]);
        store.SaveSettings(new AppSettings { CheckStreamsOnSync = checkStreams, PlayerNetworkCachingMs = 700, CheckConcurrency = slowChecks ? 1 : 20 });
        if (slowChecks) (Server.DelayMs, _debounce) = (150, null);
        (Host, Vm) = Open();
    }

    public (AppHost, MainViewModel) Open()
    {
        var host = new AppHost(Dir);
        return (host, new MainViewModel(host, Ui, Player, _debounce));
    }

    /// <summary>Closes the window's objects as the program does and opens new ones on the same folder.</summary>
    public void Reopen()
    {
        Vm.Dispose();
        Host.Dispose();
        (Host, Vm) = Open();
    }

    public async Task SyncAsync()
    {
        var done = new TaskCompletionSource();
        Host.Agent.RunFinished += _ => done.TrySetResult();
        Vm.SyncNowCommand.Execute(null);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        var (streams, active) = Host.Catalog.StreamTotals();
        await Until(() => Vm.TotalsText.EndsWith($"{streams:N0} streams ({active:N0} active)"));
    }

    /// <summary>Debounced work runs on a timer, so the tests wait for its effect.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    public void Dispose()
    {
        Vm.Dispose();
        Host.Dispose();
        Server.Dispose();
    }
}
