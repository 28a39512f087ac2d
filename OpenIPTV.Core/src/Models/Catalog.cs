namespace OpenIPTV.Core.Models;

/// <summary>The persisted channel catalog (<c>catalog.json</c>) with the code → display name maps.</summary>
public sealed class Catalog
{
    public DateTime? LastSync { get; set; }
    public Dictionary<string, Channel> Channels { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Countries { get; set; } = [];
    public Dictionary<string, string> Languages { get; set; } = [];
    public Dictionary<string, string> Categories { get; set; } = [];

    public string CountryName(string? code) => code is null ? "" : Countries.GetValueOrDefault(code, code);
    public string LanguageName(string code) => Languages.GetValueOrDefault(code, code);
    public string CategoryName(string id) => Categories.GetValueOrDefault(id, id);
}
