/*
 * Counts the actual stock of one ingredient against its book stock. The input box starts with the
 * book value and shows the difference and its value live as the user edits it. Save passes the
 * counted amount, not the difference, to IngredientRepository.AdjustStock.
 */
using System;
using System.Globalization;
using System.Windows;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Views
{
    public partial class StocktakeDialog : Window
    {
        private readonly Ingredient _ingredient;

        public StocktakeDialog(Ingredient ingredient)
        {
            InitializeComponent();
            _ingredient = ingredient;

            IngredientText.Text = "Popis: " + ingredient.Name;
            CurrentStockText.Text = $"Knjigovodstveno stanje: {ingredient.CurrentStock:0.###} {ingredient.Unit}";
            // The value is formatted with the invariant culture so it parses back through
            // TryParseNumber.
            ActualStockBox.Text = ingredient.CurrentStock.ToString("0.###", CultureInfo.InvariantCulture);

            ActualStockBox.TextChanged += (_, _) => UpdateDiff();
            // This runs once so the difference text is filled before any edit; it normally shows
            // no difference.
            UpdateDiff();
        }

        private static bool TryParseNumber(string text, out double value)
        {
            text = (text ?? "").Trim().Replace(',', '.');
            return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        private void UpdateDiff()
        {
            if (!TryParseNumber(ActualStockBox.Text, out double actual)) { DiffText.Text = ""; return; }
            double diff = actual - _ingredient.CurrentStock;
            // Differences under 0.0001, for example 0.00005, count as no difference.
            if (Math.Abs(diff) < 0.0001)
            {
                DiffText.Text = "Nema razlike.";
                DiffText.Foreground = System.Windows.Media.Brushes.Green;
                return;
            }
            string label = diff < 0 ? "Manjak (kalo/rastur)" : "Višak";
            // The format always shows a sign: -1.5 prints as "-1.5" and 2 as "+2". The value is
            // the difference times AvgPurchasePrice, so -1.5 × 4.00 gives -6.00.
            DiffText.Text = $"{label}: {diff:+0.###;-0.###} {_ingredient.Unit}  " +
                            $"(vrijednost {diff * _ingredient.AvgPurchasePrice:0.00})";
            DiffText.Foreground = diff < 0 ? System.Windows.Media.Brushes.OrangeRed : System.Windows.Media.Brushes.Green;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // A negative count still gets a preview, but it is refused here.
            if (!TryParseNumber(ActualStockBox.Text, out double actual) || actual < 0)
            { MessageBox.Show("Unesite ispravno stanje.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            IngredientRepository.AdjustStock(_ingredient.IngredientId, actual, NoteBox.Text.Trim());
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
