/*
 * URL helpers: they rewrite GitHub web links to raw-content links, split a repository URL into
 * owner and repo, resolve relative URLs against a base, and slug free text into lowercase
 * hyphenated keys.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace OpenIPTV.Core.Sources;

public static partial class UrlUtil
{
    /// <summary>
    /// Regex groups are owner, repo, kind (blob, tree or raw), ref and the remaining path.
    /// </summary>
    [GeneratedRegex(@"^https?://github\.com/([^/]+)/([^/]+)/(blob|tree|raw)/([^/]+)/?(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex GithubWeb();

    [GeneratedRegex(@"^https?://github\.com/([^/]+)/([^/#?]+)", RegexOptions.IgnoreCase)]
    private static partial Regex GithubRepo();

    /// <summary>Turn a GitHub web URL into a raw one; anything else is returned unchanged.</summary>
    public static string Normalize(string url)
    {
        url = url.Trim();
        var m = GithubWeb().Match(url);
        if (m.Success)
        {
            var path = m.Groups[5].Value.TrimEnd('/');
            // For example, github.com/o/r/blob/main/a/b.m3u becomes
            // raw.githubusercontent.com/o/r/main/a/b.m3u. The kind segment is dropped.
            return $"https://raw.githubusercontent.com/{m.Groups[1].Value}/{m.Groups[2].Value}/{m.Groups[4].Value}"
                   + (path.Length > 0 ? "/" + path : "");
        }
        // A URL that does not match is only trimmed of trailing slashes.
        return url.TrimEnd('/');
    }

    public static (string Owner, string Repo) ParseGithubRepo(string url)
    {
        var m = GithubRepo().Match(url.Trim());
        if (!m.Success)
            throw new ArgumentException("Not a GitHub repository URL: " + url);
        var repo = m.Groups[2].Value;
        // A trailing ".git" is removed, so "r.git" gives "r".
        if (repo.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            repo = repo[..^4];
        return (m.Groups[1].Value, repo);
    }

    /// <summary>Resolve a relative URL against a base; absolute URLs pass through.</summary>
    public static string Resolve(string baseUrl, string relative)
    {
        // Absolute file URIs do not pass through here; they fall through to resolution against the
        // base.
        if (Uri.TryCreate(relative, UriKind.Absolute, out var abs) && !abs.IsFile)
            return abs.ToString();
        // If the base or the combination fails to parse, the relative text is returned unchanged.
        return Uri.TryCreate(baseUrl, UriKind.Absolute, out var b) && Uri.TryCreate(b, relative, out var r)
            ? r.ToString() : relative;
    }

    /// <summary>Match the feed's category ids: lowercase, punctuation collapsed to a hyphen.</summary>
    public static string Slug(string text)
    {
        var sb = new StringBuilder();
        bool dash = false;
        foreach (var ch in text.ToLowerInvariant())
        {
            // Anything but an ASCII lowercase letter or digit is treated as a separator, so "Kids
            // & Family" becomes "kids-family".
            if (char.IsAsciiLetterLower(ch) || char.IsAsciiDigit(ch))
            {
                sb.Append(ch);
                dash = false;
            }
            else if (!dash && sb.Length > 0)
            {
                sb.Append('-');
                dash = true;
            }
        }
        // Trims a trailing dash. Input with no letters or digits, such as "!!!", gives "unnamed".
        var s = sb.ToString().Trim('-');
        return s.Length > 0 ? s : "unnamed";
    }
}
