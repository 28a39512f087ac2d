/*
 * Extracts playlist links from markdown and parses CSV text. The link parser keeps the first
 * occurrence of each URL, in the order found. The CSV reader splits text into rows with a
 * character-by-character state machine. ReadRecords then keys each later row by the trimmed header
 * row.
 */
using System.Text.RegularExpressions;

namespace OpenIPTV.Core.Sources;

/// <summary>
/// Finds playlist links in a markdown catalogue as (kind, label, url) triples — the directory, the
/// playlist code and the link — each URL once.
/// </summary>
public static partial class PlaylistsMdParser
{
    // Links to playlists under a `categories/`, `countries/` or `languages/` directory.
    [GeneratedRegex(@"(https?://[^\s<>`""')]+/(categories|countries|languages)/([A-Za-z0-9_-]+)\.m3u)")]
    private static partial Regex LinkRx();

    /// <summary>
    /// Regex group 1 is the whole URL, group 2 the directory and group 3 the code. So
    /// ".../countries/pt.m3u" yields ("countries", "pt", url).
    /// </summary>
    public static List<(string Kind, string Label, string Url)> Parse(string text)
    {
        var seen = new HashSet<string>();
        var rows = new List<(string, string, string)>();
        foreach (Match m in LinkRx().Matches(text))
        {
            var url = m.Groups[1].Value;
            // Duplicates are found by exact, case-sensitive string comparison.
            if (!seen.Add(url)) continue;
            rows.Add((m.Groups[2].Value, m.Groups[3].Value, url));
        }
        return rows;
    }
}

public static class Csv
{
    /// <summary>Parse comma-separated records (RFC 4180 quoting) into dictionaries; blank fields
    /// become null.</summary>
    public static List<Dictionary<string, string?>> ReadRecords(string text)
    {
        var rows = ReadRows(text);
        var result = new List<Dictionary<string, string?>>();
        if (rows.Count == 0) return result;
        // Removing a leading byte-order mark lets the first column's key match its plain name.
        var headers = rows[0].Select(h => h.Trim().TrimStart('\uFEFF')).ToArray();
        for (int r = 1; r < rows.Count; r++)
        {
            var fields = rows[r];
            // A blank line arrives as a single empty field and is skipped.
            if (fields.Count == 1 && fields[0].Length == 0) continue;
            var rec = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < headers.Length; i++)
                rec[headers[i]] = i < fields.Count && fields[i].Length > 0 ? fields[i] : null;
            result.Add(rec);
        }
        return result;
    }

    public static List<List<string>> ReadRows(string text)
    {
        var rows = new List<List<string>>();
        var fields = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    // Inside quotes, a doubled quote stands for one literal quote. A single quote
                    // ends the quoted section.
                    if (i + 1 < text.Length && text[i + 1] == '"') { cur.Append('"'); i++; }
                    else quoted = false;
                }
                else cur.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { fields.Add(cur.ToString()); cur.Clear(); }
            else if (ch == '\n' || ch == '\r')
            {
                // A CRLF pair ends only one row.
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                fields.Add(cur.ToString()); cur.Clear();
                rows.Add(fields); fields = [];
            }
            else cur.Append(ch);
        }
        // Keeps a last row that has no trailing newline. After a trailing newline both are empty,
        // so no extra empty row is added.
        if (cur.Length > 0 || fields.Count > 0) { fields.Add(cur.ToString()); rows.Add(fields); }
        return rows;
    }
}
