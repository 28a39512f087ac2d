using LibVLCSharp.Shared;
using OpenIPTV.ViewModels;

namespace OpenIPTV.App;

/// <summary>
/// The embedded player on libvlc, loaded from the installed VLC. When libvlc cannot be loaded the
/// program still runs: <see cref="InitError"/> says why, and Play reports it as an error.
/// </summary>
public sealed class VlcPlayer : IPlayer, IDisposable
{
    private readonly Action<string> _log;
    private readonly LibVLC? _vlc;
    private readonly MediaPlayer? _mp;
    private int _volume = 80;
    private bool _mute;

    public VlcPlayer(Action<string> log)
    {
        _log = log;
        try
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VideoLAN", "VLC");
            LibVLCSharp.Shared.Core.Initialize(System.IO.Directory.Exists(dir) ? dir : null);
            _vlc = new LibVLC("--no-video-title-show");
            // libvlc's video window would otherwise take the mouse and keys, and the panel's
            // double-click and the window's Esc would never arrive.
            _mp = new MediaPlayer(_vlc) { EnableMouseInput = false, EnableKeyInput = false };
            // libvlc raises these on its own threads; the view model marshals them.
            _mp.Opening += (_, _) => Raise(PlayerState.Opening, null);
            _mp.Buffering += (_, e) => Raise(e.Cache >= 100 ? PlayerState.Playing : PlayerState.Buffering,
                e.Cache >= 100 ? null : $"Buffering {e.Cache:0} % …");
            _mp.Playing += (_, _) => Raise(PlayerState.Playing, null);
            _mp.Paused += (_, _) => Raise(PlayerState.Paused, null);
            _mp.Stopped += (_, _) => Raise(PlayerState.Stopped, null);
            _mp.EndReached += (_, _) => Raise(PlayerState.Ended, null);
            _mp.EncounteredError += (_, _) =>
            {
                _log("VLC could not play the stream.");
                Raise(PlayerState.Error, "VLC could not play the stream.");
            };
        }
        catch (Exception ex)
        {
            InitError = "The VLC engine could not be loaded (is VLC 64-bit installed?): " + ex.Message;
            _log(InitError);
            _mp?.Dispose();
            _vlc?.Dispose();
            (_mp, _vlc) = (null, null);
        }
    }

    /// <summary>Why libvlc could not be loaded; null when it was.</summary>
    public string? InitError { get; }

    public event Action<PlayerState, string?>? StateChanged;

    /// <summary>The window handle of the video surface that libvlc draws into.</summary>
    public void AttachVideo(IntPtr hwnd)
    {
        if (_mp != null) _mp.Hwnd = hwnd;
    }

    public void Play(string url, string? referrer, string? userAgent, int networkCachingMs)
    {
        if (_vlc is null || _mp is null)
        {
            Raise(PlayerState.Error, InitError);
            return;
        }
        List<string> options = [$":network-caching={networkCachingMs}"];
        if (!string.IsNullOrEmpty(referrer)) options.Add(":http-referrer=" + referrer);
        if (!string.IsNullOrEmpty(userAgent)) options.Add(":http-user-agent=" + userAgent);
        // The player keeps its own reference to the media.
        using var media = new Media(_vlc, url, FromType.FromLocation, [.. options]);
        _mp.Play(media);
        _mp.Volume = _volume;
        _mp.Mute = _mute;
    }

    public void Stop() => _mp?.Stop();

    public void TogglePause() => _mp?.Pause();

    public int Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0, 100);
            if (_mp != null) _mp.Volume = _volume;
        }
    }

    public bool Mute
    {
        get => _mute;
        set
        {
            _mute = value;
            if (_mp != null) _mp.Mute = value;
        }
    }

    private void Raise(PlayerState state, string? message) => StateChanged?.Invoke(state, message);

    public void Dispose()
    {
        _mp?.Stop();
        _mp?.Dispose();
        _vlc?.Dispose();
    }
}
