using OpenIPTV.Core.Models;

namespace OpenIPTV.Core.Services;

/// <summary>Population rollup of the whole store.</summary>
public sealed record StatusCounts(int Total, int Active, int Inactive, int Unchecked);
