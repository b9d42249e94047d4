using System;
using System.Globalization;
using System.Windows.Data;
using SynoVo.Core;

namespace SynoVo.App.Windows;

// Poprawny identyfikator formatowany przez DeskId.Format, każda inna wartość przechodzi jako tekst.
public sealed class DeskIdConverter : IValueConverter
{
    /// <summary>
    /// Only a string that DeskId.IsValid accepts is reformatted; null becomes an empty string and
    /// other values use ToString.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        => value is string s && DeskId.IsValid(s) ? DeskId.Format(s) : value?.ToString() ?? "";

    /// <summary>
    /// One-way converter; binding back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
