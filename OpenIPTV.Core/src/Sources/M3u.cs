/*
 * Parses extended m3u text one line at a time into M3uEntry objects. An #EXTINF line starts a
 * pending entry and fills its attributes, title, quality, labels and name. Any #EXTVLCOPT lines
 * that follow can change its referrer or user agent. The next line not starting with '#' supplies
 * the URL and completes the entry.
 */
using System.Text.RegularExpressions;

namespace OpenIPTV.Core.Sources;

/// <summary>One `#EXTINF` entry with its URL and any per-stream VLC options.</summary>
public sealed class M3uEntry
{
    public string Title { get; set; } = "";
    public string Name { get; set; } = "";
    public Dictionary<string, string> Attrs { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Labels { get; } = [];
    public string Url { get; set; } = "";
    public string? Quality { get; set; }
    public string? Referrer { get; set; }
    public string? UserAgent { get; set; }

    /// <summary>
    /// Returns "" rather than null for a missing key, and key lookup ignores case.
    /// </summary>
    public string Attr(string key) => Attrs.TryGetValue(key, out var v) ? v : "";
}

public static partial class M3uParser
{
    /// <summary>
    /// Captures key="value" pairs. Keys are word characters and hyphens, and values cannot contain
    /// a double quote.
    /// </summary>
    [GeneratedRegex(@"([\w-]+)=""([^""]*)""")]
    private static partial Regex AttrRx();

    /// <summary>
    /// Matches a quality marker such as "(720p)" or "(1080i)": three or four digits followed by p
    /// or i.
    /// </summary>
    [GeneratedRegex(@"\s*\((\d{3,4}[pi])\)")]
    private static partial Regex QualityRx();

    /// <summary>
    /// Matches each bracketed tag in the title, for example "[x]", capturing the text inside the
    /// brackets.
    /// </summary>
    [GeneratedRegex(@"\s*\[([^\]]+)\]")]
    private static partial Regex TagRx();

    /// <summary>Parse an extended m3u playlist.  Relative stream URLs resolve against
    /// <paramref name="baseUrl"/> when given.</summary>
    public static List<M3uEntry> Parse(string text, string baseUrl = "")
    {
        var entries = new List<M3uEntry>();
        M3uEntry? pending = null;

        foreach (var raw in text.Split('\n'))
        {
            // Splitting only on '\n' leaves a '\r' on CRLF lines, and Trim removes it.
            var line = raw.Trim();
            if (line.Length == 0) continue;

            if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
            {
                pending = new M3uEntry();
                foreach (Match m in AttrRx().Matches(line))
                    pending.Attrs[m.Groups[1].Value] = m.Groups[2].Value;

                pending.Title = TitleAfterAttrs(line);

                var qm = QualityRx().Match(pending.Title);
                if (qm.Success) pending.Quality = qm.Groups[1].Value;

                foreach (Match m in TagRx().Matches(pending.Title))
                    pending.Labels.Add(m.Groups[1].Value);

                // The name is the title with the quality marker and tags stripped, so "News (720p)
                // [x]" becomes "News".
                pending.Name = TagRx().Replace(QualityRx().Replace(pending.Title, ""), "").Trim();

                // These come from the attributes first, and a later #EXTVLCOPT line for the same
                // entry overwrites them.
                pending.Referrer = NullIfEmpty(pending.Attr("http-referrer"));
                pending.UserAgent = NullIfEmpty(pending.Attr("http-user-agent"));
            }
            else if (line.StartsWith("#EXTVLCOPT:", StringComparison.OrdinalIgnoreCase))
            {
                // Option lines that appear before any #EXTINF line are dropped.
                if (pending is not null)
                {
                    var opt = line["#EXTVLCOPT:".Length..];
                    var eq = opt.IndexOf('=');
                    if (eq >= 0)
                    {
                        var key = opt[..eq].Trim().ToLowerInvariant();
                        var val = opt[(eq + 1)..].Trim();
                        if (key == "http-referrer") pending.Referrer = val;
                        else if (key == "http-user-agent") pending.UserAgent = val;
                    }
                }
            }
            else if (!line.StartsWith('#'))
            {
                // A bare URL with no #EXTINF line above it uses the URL itself as both its title
                // and name.
                pending ??= new M3uEntry { Title = line, Name = line };
                pending.Url = baseUrl.Length > 0 ? UrlUtil.Resolve(baseUrl, line) : line;
                entries.Add(pending);
                // Clearing the pending entry here stops later option lines from changing an entry
                // that is already finished.
                pending = null;
            }
        }
        return entries;
    }

    /// <summary>Title is everything after the attribute list: attributes are quoted and never
    /// contain commas in practice, but the scan stays safe either way.</summary>
    private static string TitleAfterAttrs(string line)
    {
        bool inQuotes = false;
        // Quote toggling skips commas inside attribute values, so `#EXTINF:-1 a="x,y",Show` gives
        // "Show". A line with no unquoted comma gives "".
        for (int i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"') inQuotes = !inQuotes;
            else if (ch == ',' && !inQuotes)
                return line[(i + 1)..].Trim();
        }
        return "";
    }

    /// <summary>
    /// Whitespace-only values also become null.
    /// </summary>
    private static string? NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
