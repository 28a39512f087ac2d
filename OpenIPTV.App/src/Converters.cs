/*
 * Maps bound values to Visible or Collapsed for WPF bindings; both converters throw from
 * ConvertBack, so they only support one-way bindings.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace OpenIPTV.App;

/// <summary>Visible when the value is a non-empty, non-whitespace string.</summary>
public sealed class NotEmptyToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Any non-string value that is not null counts as present, so an int 0 shows Visible; only
    /// null, empty or whitespace strings collapse.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string s
            ? (string.IsNullOrWhiteSpace(s) ? Visibility.Collapsed : Visibility.Visible)
            : value is null ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Visible when non-null; parameter "invert" flips it (empty state overlays).</summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        bool present = value is not null;
        // The match is exact and case-sensitive, so "Invert" leaves the result unflipped.
        if (parameter is string s && s == "invert") present = !present;
        return present ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
