/*
 * Two WPF converters that turn a bound value into Visibility, for one-way use: both ConvertBack
 * methods return Binding.DoNothing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VelteRio.App;

/// <summary>Visible when the bound int equals the converter parameter.</summary>
public sealed class StepVisibleConverter : IValueConverter
{
    /// <summary>
    /// The parameter must be a string holding an integer. For example, parameter "3" shows the
    /// element only while the bound value is 3; a non-int value or an unparsable parameter gives
    /// Collapsed.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is int i && int.TryParse(p as string, out var want) && i == want
            ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type t, object p, CultureInfo c)
        => Binding.DoNothing;
}

/// <summary>True → Visible, false → Collapsed; Invert flips.</summary>
public sealed class BoolVisibleConverter : IValueConverter
{
    public bool Invert { get; set; }
    /// <summary>
    /// Null and non-bool values count as false, so with Invert set they give Visible.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => (value is bool b && b) ^ Invert ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type t, object p, CultureInfo c)
        => Binding.DoNothing;
}
