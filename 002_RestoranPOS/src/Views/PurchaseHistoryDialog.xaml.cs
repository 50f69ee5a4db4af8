/*
 * Shows the purchase calculations from PurchaseRepository in a grid, optionally only the unpaid
 * ones, and lists the items of the selected one. From the selection the user can toggle its paid
 * flag, print it, reverse it, or return it to the caller for editing. _all holds the full list and
 * ApplyFilter derives the grid contents from it. Every change to data calls Load, which fetches
 * the list again and reapplies the current filter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Models;
using RestoranPOS.Repositories;
using RestoranPOS.Services;

namespace RestoranPOS.Views
{
    public partial class PurchaseHistoryDialog : Window
    {
        /// <summary>
        /// Full unfiltered list from the last Load, so toggling the filter checkbox does not query
        /// the repository again.
        /// </summary>
        private List<Purchase> _all = new List<Purchase>();

        /// <summary>Postavlja se klikom na "Izmijeni"; tada je DialogResult=true.</summary>
        public Purchase PurchaseToEdit { get; private set; }

        public PurchaseHistoryDialog()
        {
            InitializeComponent();
            // Runs after InitializeComponent because Load reads OnlyUnpaidCheck and fills
            // PurchasesGrid.
            Load();
        }

        private void Load()
        {
            _all = PurchaseRepository.GetAll();
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            var q = _all.AsEnumerable();
            // IsChecked is a nullable bool, so "== true" treats an indeterminate (null) state as
            // unchecked.
            if (OnlyUnpaidCheck.IsChecked == true) q = q.Where(p => !p.Placeno);
            PurchasesGrid.ItemsSource = q.ToList();
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores change events raised before the window has loaded, since the constructor
            // already applied the filter.
            if (!IsLoaded) return;
            ApplyFilter();
        }

        private void MarkPaid_Click(object sender, RoutedEventArgs e)
        {
            if (!(PurchasesGrid.SelectedItem is Purchase p))
            {
                MessageBox.Show("Odaberite kalkulaciju iz liste.", "Napomena",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Inverts the current flag rather than always setting it, so on a paid purchase this
            // marks it unpaid again.
            PurchaseRepository.SetPlaceno(p.PurchaseId, !p.Placeno);
            Load();
        }

        private void PurchasesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PurchasesGrid.SelectedItem is Purchase p)
            {
                // Items are fetched from the repository on every selection, not cached.
                ItemsGrid.ItemsSource = PurchaseRepository.GetItems(p.PurchaseId);
                ItemsTitle.Text = $"Stavke kalkulacije br. {p.CalcNumber} — {p.SupplierName} ({p.Date})";
            }
            else
            {
                ItemsGrid.ItemsSource = null;
                ItemsTitle.Text = "Odaberite kalkulaciju da vidite stavke";
            }
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (!(PurchasesGrid.SelectedItem is Purchase p))
            {
                MessageBox.Show("Odaberite kalkulaciju iz liste.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var items = PurchaseRepository.GetItems(p.PurchaseId);
            var doc = PrintService.BuildCalculation(p, items);
            PrintPreviewWindow.Show(this, doc, "Kalkulacija br. " + p.CalcNumber);
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (!(PurchasesGrid.SelectedItem is Purchase p))
            {
                MessageBox.Show("Odaberite kalkulaciju iz liste.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Popunimo Items i vratimo kao rezultat.
            p.Items.Clear();
            // Items is cleared first so an earlier fill on the same object does not leave
            // duplicate rows.
            foreach (var item in PurchaseRepository.GetItems(p.PurchaseId)) p.Items.Add(item);
            PurchaseToEdit = p;
            // The caller reads PurchaseToEdit only when the dialog returns true.
            DialogResult = true;
            Close();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (!(PurchasesGrid.SelectedItem is Purchase p))
            {
                MessageBox.Show("Odaberite kalkulaciju iz liste.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var confirm = MessageBox.Show(
                $"Stornirati kalkulaciju br. {p.CalcNumber} ({p.SupplierName}, {p.Date})?\n\n" +
                "Ovo poništava ulaz na zalihe i knjiženje u TKM za ovaj dokument. " +
                "Cijene artikala se vraćaju na prethodnu (raniju) kalkulaciju, ako postoji.",
                "Potvrda storna", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Any answer other than Yes, including closing the box, cancels the reversal.
            if (confirm != MessageBoxResult.Yes) return;

            PurchaseRepository.DeletePurchase(p.PurchaseId);
            MessageBox.Show("Kalkulacija je stornirana.", "Uspjeh", MessageBoxButton.OK, MessageBoxImage.Information);
            Load();
            // The details pane is reset because it still shows the items of the reversed purchase.
            ItemsGrid.ItemsSource = null;
            ItemsTitle.Text = "Odaberite kalkulaciju da vidite stavke";
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
