/*
 * Immutable search settings for channels; as a record it is built with init properties or
 * with-expressions.
 */
using System.Collections.Generic;

namespace OpenIPTV.Core.Services;

public sealed record ChannelQuery
{
    public string Text { get; init; } = "";
    public IReadOnlyCollection<string> Categories { get; init; } = [];
    public IReadOnlyCollection<string> Languages { get; init; } = [];
    public IReadOnlyCollection<string> Countries { get; init; } = [];
    public StatusFilter Status { get; init; } = StatusFilter.Active;
    /// <summary>
    /// Defaults to a single sort key, Name, ascending unless Descending is set.
    /// </summary>
    public IReadOnlyList<string> Sort { get; init; } = ["Name"];
    public bool Descending { get; init; }
}
