/*
 * Seven sort keys, each equal to its own member name through nameof, so Name is "Name", with All
 * listing them.
 */
namespace OpenIPTV.Core.Services;

/// <summary>Column keys used for sorting.</summary>
public static class SortFields
{
    public const string Name = nameof(Name);
    public const string Category = nameof(Category);
    public const string Language = nameof(Language);
    public const string Country = nameof(Country);
    public const string Code = nameof(Code);
    public const string Sources = nameof(Sources);
    public const string Status = nameof(Status);

    /// <summary>
    /// Holds all seven keys in declaration order, from Name through Status.
    /// </summary>
    public static readonly string[] All =
    [
        Name, Category, Language, Country, Code, Sources, Status,
    ];
}
