using System;
using System.Globalization;
using System.Windows.Data;

namespace EvvoVo.Wpf;

/// Shows "(manual)" for an element with no named profile, but keeps the
/// underlying Profile as null so it never writes an empty string back.
public class ProfileNameConverter : IValueConverter
{
    private const string Manual = "(manual)";

    public object Convert(object? value, Type t, object p, CultureInfo c)
        => string.IsNullOrWhiteSpace(value as string) ? Manual : value!;

    public object? ConvertBack(object? value, Type t, object p, CultureInfo c)
        => value as string == Manual ? null : value;
}
