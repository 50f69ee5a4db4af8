/*
 * Two one-way converters turn the same boolean active flag into text. The first gives the current
 * status and the second gives the opposite action for a toggle button, so the two labels always
 * disagree for the same value.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RestoranPOS.Views;

public class VatActiveConverter : IValueConverter
{
    /// <summary>
    /// Holds no state, so one shared instance can serve every binding.
    /// </summary>
    public static readonly VatActiveConverter Instance = new();

    /// <summary>
    /// A null or non-bool value, such as an unset nullable flag, reads as inactive.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b && b ? "Aktivna" : "Neaktivna";

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public class VatToggleLabelConverter : IValueConverter
{
    // Tekst dugmeta: prikazuje AKCIJU koja slijedi:
    // trenutna aktivna => "Deaktiviraj"; trenutna neaktivna => "Aktiviraj".
    public static readonly VatToggleLabelConverter Instance = new();

    /// <summary>
    /// A null or non-bool value offers "Aktiviraj", which matches the "Neaktivna" status shown for
    /// that value.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b && b ? "Deaktiviraj" : "Aktiviraj";

    /// <summary>
    /// Throws, so the label binding must stay one-way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
