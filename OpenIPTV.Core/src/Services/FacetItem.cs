using OpenIPTV.Core.Models;

namespace OpenIPTV.Core.Services;

/// <summary>Facet entry: <paramref name="Value"/> is the token matched by queries, <paramref name="Label"/> what the filter panel shows.</summary>
public sealed record FacetItem(string Value, string Label, int Count)
{
    /// <summary>
    /// Returns Label, so list controls bound to items show the panel text.
    /// </summary>
    public override string ToString() => Label;
}
