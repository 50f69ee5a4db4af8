/*
 * Modal prompt that accepts only a positive number and exposes it through Amount when DialogResult
 * is true. Cancel leaves Amount at its default of 0.
 */
using System;
using System.Globalization;
using System.Windows;

namespace RestoranPOS.Views
{
    public partial class AmountInputDialog : Window
    {
        public double Amount { get; private set; }

        public AmountInputDialog(string prompt)
        {
            InitializeComponent();
            PromptText.Text = prompt;
            Loaded += (_, _) => { AmountBox.Focus(); AmountBox.SelectAll(); };
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Commas become dots and parsing uses the invariant culture, so "12,5" becomes 12.5.
            // Zero, negative values and unparsable text keep the dialog open with a warning.
            string raw = (AmountBox.Text ?? "").Trim().Replace(',', '.');
            if (!double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out double amt) || amt <= 0)
            {
                MessageBox.Show("Unesite ispravan iznos veći od nule.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Amount = amt;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
