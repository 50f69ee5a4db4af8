/*
 * Records a write-off or a surplus for one ingredient, with the Mode chosen by the caller. Mode
 * decides the title, the button look, which reason list is offered, which way the preview moves
 * and which IngredientRepository call is made. The preview is recalculated on every edit of the
 * quantity box. Confirm validates the quantity and the reason, posts the change and closes the
 * dialog with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Views
{
    public partial class StockAdjustDialog : Window
    {
        public enum Mode { Otpis, Visak }

        private readonly Ingredient _ingredient;
        private readonly Mode _mode;

        static readonly string[] OtpisReasons = { "Istek roka trajanja", "Kvar / lom", "Krađa / manjak", "Kalo (rastur)", "Ostalo" };
        static readonly string[] VisakReasons = { "Greška u prethodnom popisu", "Pronađena zaliha", "Ostalo" };

        public StockAdjustDialog(Ingredient ingredient, Mode mode)
        {
            InitializeComponent();
            _ingredient = ingredient;
            _mode = mode;

            TitleText.Text = mode == Mode.Otpis ? $"Otpis / izlaz: {ingredient.Name}" : $"Višak: {ingredient.Name}";
            CurrentStockText.Text = $"Trenutna zaliha: {ingredient.CurrentStock:0.###} {ingredient.Unit}";
            ConfirmButton.Content = mode == Mode.Otpis ? "📉 Otpiši" : "📈 Knjiži višak";
            // FindResource throws if no "SuccessBrush" resource is reachable from this window.
            ConfirmButton.Background = mode == Mode.Otpis ? System.Windows.Media.Brushes.IndianRed : (System.Windows.Media.Brush)FindResource("SuccessBrush");

            ReasonBox.ItemsSource = mode == Mode.Otpis ? OtpisReasons : VisakReasons;
            ReasonBox.SelectedIndex = 0;

            // The handler is attached last, so the preview stays blank until the user types.
            QuantityBox.TextChanged += (_, _) => UpdatePreview();
        }

        private static bool TryNum(string text, out double value)
        {
            // Commas become dots before parsing with the invariant culture. Because
            // NumberStyles.Any also allows thousands separators, "1,500" becomes "1.500" and
            // parses as 1.5.
            text = (text ?? "").Trim().Replace(',', '.');
            return double.TryParse(text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        private void UpdatePreview()
        {
            if (!TryNum(QuantityBox.Text, out double qty) || qty <= 0) { ResultText.Text = ""; return; }
            // For Mode.Otpis the preview never drops below zero: a stock of 3 with a quantity of 5
            // shows 0. Only the preview is clamped; the posted quantity is still 5.
            double newStock = _mode == Mode.Otpis ? Math.Max(0, _ingredient.CurrentStock - qty)
                                                  : _ingredient.CurrentStock + qty;
            ResultText.Text = $"Novo stanje nakon knjiženja: {newStock:0.###} {_ingredient.Unit}";
            ResultText.Foreground = _mode == Mode.Otpis ? System.Windows.Media.Brushes.OrangeRed : System.Windows.Media.Brushes.Green;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same parsing as the preview, so a quantity that produced no preview is
            // rejected here as well.
            if (!TryNum(QuantityBox.Text, out double qty) || qty <= 0)
            { MessageBox.Show("Unesite ispravnu količinu veću od nule.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // The reason is read from the box's Text rather than SelectedItem, so whatever text
            // the box shows is what gets saved.
            var reason = (ReasonBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(reason))
            { MessageBox.Show("Unesite razlog.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            if (_mode == Mode.Otpis) IngredientRepository.WriteOff(_ingredient.IngredientId, qty, reason);
            else IngredientRepository.AddSurplus(_ingredient.IngredientId, qty, reason);

            // DialogResult true tells the caller that a posting was made; cancelling returns
            // false.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
