/*
 * A dialog that closes a business year. It shows a live preview of the stock on hand and of the
 * receipts and calculations that will be removed. After the user confirms, it calls
 * YearEndService.CloseYear and exposes the returned archive path through ArchivePath. The year
 * must be between 2000 and 2100, and the confirmation phrase must be typed exactly, with or
 * without the diacritic.
 */
using System.Windows;

namespace RestoranPOS.Views;

public partial class YearEndDialog : Window
{
    public string? ArchivePath { get; private set; }

    public YearEndDialog()
    {
        InitializeComponent();
        YearBox.Text = DateTime.Today.Year.ToString();
        // The preview is rebuilt on every keystroke, so it always matches the year currently
        // typed.
        YearBox.TextChanged += (_, _) => UpdatePreview();
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // The preview figures come from the service and do not depend on the typed year.
        var (broj, vrijednost, racuni, kalk) = Services.YearEndService.GetPreview();
        // A failed parse leaves god at 0, and the text then falls back to next calendar year; for
        // example, typing 2024 shows 1.1.2025.
        int.TryParse(YearBox.Text.Trim(), out int god);
        PreviewText.Text = $"• {broj} artikala sa zalihom, ukupne nabavne vrijednosti {vrijednost:N2}\n" +
                           $"• Biće obrisano iz tekuće baze: {racuni} računa, {kalk} kalkulacija (ostaju u arhivi)\n" +
                           $"• Nova poslovna godina počinje: 1.1.{(god > 0 ? god + 1 : DateTime.Today.Year + 1)}.";
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(YearBox.Text.Trim(), out int godina) || godina < 2000 || godina > 2100)
        {
            MessageBox.Show("Unesite ispravnu godinu.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (ConfirmBox.Text.Trim() != "ZAKLJUČI GODINU" && ConfirmBox.Text.Trim() != "ZAKLJUCI GODINU")
        {
            MessageBox.Show("Za potvrdu, tačno upišite: ZAKLJUČI GODINU", "Potrebna potvrda",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // ArchivePath is set only when CloseYear returns; on an exception the dialog stays
            // open and the path stays null.
            ArchivePath = Services.YearEndService.CloseYear(godina);
            MessageBox.Show($"Poslovna godina {godina} je zaključena.\n\n" +
                $"Arhiva sačuvana: {ArchivePath}\n\n" +
                $"Tekuća baza je spremna za {godina + 1}. godinu sa početnim stanjem zaliha.",
                "Uspjeh", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Greška pri zaključenju: " + ex.Message, "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A false DialogResult lets the caller tell a cancel apart from a completed closing.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
