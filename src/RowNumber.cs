/*
 * One-way binding converter: an int index 0 displays as "1", any non-int displays blank, and
 * ConvertBack never changes the source.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TelleVio;

/// <summary>Turns a zero-based index into a one-based row number.</summary>
public sealed class RowNumber : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is int i ? (i + 1).ToString() : "";
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
}
