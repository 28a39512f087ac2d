using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenIPTV.App;

/// <summary>
/// Channel logo images, optimised for very large lists: images are decoded at
/// roughly panel size instead of their full resolution, bitmaps are shared
/// between identical URLs via a bounded cache, and failed URLs are remembered
/// so they are never requested twice in a session. Every element shows a local
/// placeholder delivered in the application resources until its logo is ready.
/// </summary>
public static class LogoImage
{
    /// <summary>
    /// Bounds memory in lists with thousands of channels; the oldest entry is evicted first.
    /// </summary>
    private const int MaxCached = 3000;

    public static readonly DependencyProperty UrlProperty = DependencyProperty.RegisterAttached(
        "Url", typeof(string), typeof(LogoImage), new PropertyMetadata(null, OnChanged));

    /// <summary>Pixel height images are decoded at (times two for HiDPI).</summary>
    public static readonly DependencyProperty DecodeHeightProperty = DependencyProperty.RegisterAttached(
        "DecodeHeight", typeof(int), typeof(LogoImage), new PropertyMetadata(32, OnChanged));

    /// <summary>
    /// The key combines decode height and URL, because the same URL at another height is a separate
    /// bitmap.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> Cache = new(StringComparer.Ordinal);
    private static readonly Queue<string> Order = new();
    /// <summary>
    /// Never cleared, so a failed URL stays blocked for the rest of the session.
    /// </summary>
    private static readonly HashSet<string> Failed = new(StringComparer.Ordinal);

    /// <summary>
    /// Frozen so a single instance can be shared by every Image element.
    /// </summary>
    private static readonly Lazy<ImageSource> PlaceholderImage = new(() =>
    {
        var b = new BitmapImage(new Uri("pack://application:,,,/Assets/channel-placeholder.png"));
        b.Freeze();
        return b;
    });

    /// <summary>The shared local fallback, for any other channel image element.</summary>
    public static ImageSource Placeholder => PlaceholderImage.Value;

    public static string? GetUrl(DependencyObject o) => (string?)o.GetValue(UrlProperty);
    public static void SetUrl(DependencyObject o, string? value) => o.SetValue(UrlProperty, value);
    public static int GetDecodeHeight(DependencyObject o) => (int)o.GetValue(DecodeHeightProperty);
    public static void SetDecodeHeight(DependencyObject o, int value) => o.SetValue(DecodeHeightProperty, value);

    /// <summary>
    /// Fires for changes to either property, so a height change also reloads the image.
    /// </summary>
    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Attached to any other element type, the properties do nothing.
        if (d is not Image image) return;
        var url = GetUrl(image);
        var height = GetDecodeHeight(image);

        // Never leave a previous channel's logo visible while this one's may be pending.
        image.Source = Placeholder;
        if (string.IsNullOrWhiteSpace(url)) return;
        if (url.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            return; // SVG not decoded; the placeholder stays.

        var key = height + "|" + url;
        if (Failed.Contains(key)) return; // a single failed download, not one per scroll attach

        if (!Cache.TryGetValue(key, out var bmp))
        {
            bmp = Create(url, height);
            if (bmp is null) { Failed.Add(key); return; }
            Cache[key] = bmp;
            // Eviction is FIFO by insertion, not by use; a cache hit does not renew its position.
            Order.Enqueue(key);
            while (Order.Count > MaxCached) Cache.Remove(Order.Dequeue());
        }

        if (bmp.IsDownloading)
        {
            void done(object? s, EventArgs a)
            {
                bmp.DownloadCompleted -= done;
                bmp.DownloadFailed -= fail;
                bmp.DecodeFailed -= fail;
                // The element may have been recycled to another channel while downloading; a stale
                // result is dropped.
                if (GetUrl(image) == url && GetDecodeHeight(image) == height)
                    image.Source = bmp;
            }
            void fail(object? s, ExceptionEventArgs a)
            {
                bmp.DownloadCompleted -= done;
                bmp.DownloadFailed -= fail;
                bmp.DecodeFailed -= fail;
                // Removed from the cache so later attaches meet the Failed check instead of a
                // broken bitmap.
                Cache.Remove(key);
                Failed.Add(key);
            }
            // Handlers are attached per element; all of them detach themselves on the first event
            // that fires.
            bmp.DownloadCompleted += done;
            bmp.DownloadFailed += fail;
            bmp.DecodeFailed += fail;
        }
        else
        {
            image.Source = bmp;
        }
    }

    private static BitmapImage? Create(string url, int height)
    {
        try
        {
            // Only absolute http and https URLs are accepted; file paths and other schemes count
            // as failures.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != "http" && uri.Scheme != "https"))
                return null;

            var b = new BitmapImage();
            b.BeginInit();
            b.UriSource = uri;
            // The default height of 32 decodes at 64 pixels; width follows the aspect ratio.
            b.DecodePixelHeight = height * 2; // twice the height, for HiDPI screens
            b.CacheOption = BitmapCacheOption.OnLoad; // fetched once, kept in memory
            b.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            b.EndInit();
            return b; // not frozen: it may still be downloading
        }
        catch
        {
            return null;
        }
    }
}
