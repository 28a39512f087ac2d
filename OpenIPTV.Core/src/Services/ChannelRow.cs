/*
 * One display row of channel data, with its availability turned into labelled text.
 */
using OpenIPTV.Core.Models;

namespace OpenIPTV.Core.Services;

public sealed record ChannelRow(
    string Id,
    string Name,
    string Categories,
    string Languages,
    string Country,
    string CountryCode,
    string LogoUrl,
    int StreamCount,
    Availability Status
)
{
    /// <summary>
    /// Any Availability value other than Active or Inactive shows as Unchecked.
    /// </summary>
    public string StatusText => Status switch
    {
        Availability.Active => "✅ Active",
        Availability.Inactive => "❌ Inactive",
        _ => "⏳ Unchecked",
    };
}
