/*
 * Lets the user enter one manual TKM entry and stores it through TkmRepository. The entry holds a
 * date, document type and number, description, and a debit or credit amount. DialogResult tells
 * the caller whether it was saved.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Views;

/// <summary>Jednostavan ručni unos novog knjiženja u TKM.</summary>
public partial class TkmEntryDialog : Window
{
    public TkmEntryDialog()
    {
        InitializeComponent();
        DateBox.SelectedDate = DateTime.Today;
    }

    /// <summary>
    /// Empty or unparsable text yields 0. For example, "12,5" becomes "12.5". "1,234.56" keeps its
    /// form, and the invariant culture with NumberStyles.Any reads it as 1234.56.
    /// </summary>
    private static double Num(string? text)
    {
        text = (text ?? "").Trim();
        // Zarez iza tačke je decimalni, a tačka razdvaja hiljade (1.234,56).
        if (text.LastIndexOf(',') > text.LastIndexOf('.')) text = text.Replace(".", "").Replace(',', '.');
        return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        double debit = Num(DebitBox.Text);
        double credit = Num(CreditBox.Text);
        // At least one amount must be positive. Unparsable input counts as 0, so the entry fails
        // here if both amounts are unparsable.
        if (debit <= 0 && credit <= 0)
        {
            MessageBox.Show("Unesite zaduženje ili razduženje.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The date is stored as yyyy-MM-dd text. With no document type selected, "Nivelacija" is
        // used.
        var entry = new TkmEntry
        {
            EntryDate = (DateBox.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd"),
            DocType = (DocTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Nivelacija",
            DocNumber = DocNumberBox.Text.Trim(),
            Description = DescriptionBox.Text.Trim(),
            DebitMp = debit,
            CreditMp = credit,
            Note = "Ručni unos"
        };
        TkmRepository.Add(entry);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
