namespace OpenIPTV.Core.Services;

/// <summary>The status tabs of the channel list.</summary>
public enum StatusFilter { All, Active, Inactive, Unchecked }
