/*
 * Maps a binding value to visibility by nullness: null shows the element and non-null collapses
 * it, while a parameter of "invert" in any letter case flips both cases.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TikTokLiveControl.App.Converters;

public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var invert = string.Equals(parameter?.ToString(), "invert", StringComparison.OrdinalIgnoreCase);
        return value == null ^ invert ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
