/*
 * Lets the user pick an ingredient, listed with the trade-goods filter, and a category, then
 * creates a sale item for it through MenuItemRepository.AddTradeGood. Each selection change
 * refreshes a warning about whether the good already has a retail price. A successful create
 * stores the new item's id in CreatedMenuItemId and closes the dialog with a true DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Repositories;

namespace RestoranPOS.Views
{
    public partial class TradeGoodImportDialog : Window
    {
        /// <summary>
        /// Stays null unless creation succeeded, so callers should read it only after ShowDialog
        /// returns true.
        /// </summary>
        public int? CreatedMenuItemId { get; private set; }

        public TradeGoodImportDialog()
        {
            InitializeComponent();
            GoodsGrid.ItemsSource = IngredientRepository.GetAll(null, "Trgovacka roba");
            CategoryBox.ItemsSource = CategoryRepository.GetAll();
            // Preselects the first category when any exist; with none, the item is created with a
            // null category id.
            if (CategoryBox.Items.Count > 0) CategoryBox.SelectedIndex = 0;

            GoodsGrid.SelectionChanged += (_, _) => UpdateWarning();
        }

        private void UpdateWarning()
        {
            if (GoodsGrid.SelectedItem is not Models.Ingredient it)
            {
                WarningText.Text = "";
                return;
            }
            // A retail price of zero or less gets the missing-price warning; otherwise the price
            // that will be used is shown with two decimals.
            WarningText.Text = it.MpPrice <= 0
                ? "⚠ Ova roba još nema MP cijenu — unesite kalkulaciju prije prodaje, ili ćete cijenu morati ručno postaviti."
                : $"Prodajna cijena će biti postavljena na {it.MpPrice:N2}.";
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            if (GoodsGrid.SelectedItem is not Models.Ingredient it)
            {
                MessageBox.Show("Odaberite robu iz liste.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var cat = CategoryBox.SelectedItem as Models.Category;
            try
            {
                CreatedMenuItemId = MenuItemRepository.AddTradeGood(it.IngredientId, cat?.CategoryId);
                MessageBox.Show($"Prodajni artikal '{it.Name}' je napravljen.\n\nNormativ 1:1 je postavljen — prodaja skida robu sa lagera, a promet se knjiži u trgovačku knjigu (TKM).",
                    "Uspjeh", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            catch (System.Exception ex)
            {
                // A repository failure keeps the dialog open and only reports the exception
                // message, so the user can retry or cancel.
                MessageBox.Show("Greška: " + ex.Message, "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
