namespace OpenIPTV.Core.Models;

/// <summary>Result of the last probe of a stream (and, rolled up, of a channel).</summary>
public enum Availability { Unchecked, Active, Inactive }
