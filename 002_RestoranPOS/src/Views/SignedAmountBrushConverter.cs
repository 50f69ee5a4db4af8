/*
 * Colours a signed amount for WPF bindings: positive values get a green brush, negative values a
 * red one, and zero gets gray. The static Instance lets callers reuse one stateless converter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace RestoranPOS.Views;

public class SignedAmountBrushConverter : IValueConverter
{
    // KONTROLA NULE = 0.00 (Siva) | MINUS (Crvena) | PLUS (Zelena)
    public static readonly SignedAmountBrushConverter Instance = new();

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed double is read, so a decimal, an int or null falls back to 0 and shows
        // gray.
        double amount = value is double d ? d : 0;
        // A new brush is built on each call, while the zero case returns the shared Gray brush.
        if (amount > 0) return new SolidColorBrush(Color.FromRgb(22, 163, 74));   // Zelena
        if (amount < 0) return new SolidColorBrush(Color.FromRgb(220, 38, 38));   // Crvena
        return Brushes.Gray; // Siva
    }

    /// <summary>
    /// The conversion is one-way, so a two-way binding would throw here.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
