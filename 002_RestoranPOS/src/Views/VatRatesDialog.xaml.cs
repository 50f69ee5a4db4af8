/*
 * Edits VAT rates in one form that switches between adding and editing. Selecting a grid row loads
 * that rate into the form and sets _editing, and Save either adds a new active rate or writes the
 * changes back into the selected one. The grid also lists inactive rates, and each row's toggle
 * button activates or deactivates its rate instead of deleting it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Views
{
    public partial class VatRatesDialog : Window
    {
        private VatRate? _editing;

        public VatRatesDialog()
        {
            InitializeComponent();
            Load();
        }

        private void Load()
        {
            // Reselects the edited rate by VatRateId after rebinding; reselecting raises
            // SelectionChanged, which refills the form from that rate.
            int? selId = _editing?.VatRateId;
            Grid.ItemsSource = VatRateRepository.GetAll(activeOnly: false);
            if (selId.HasValue)
                foreach (var it in Grid.Items)
                    if (it is VatRate v && v.VatRateId == selId.Value)
                    {
                        Grid.SelectedItem = v;
                        break;
                    }
        }

        private void ResetForm()
        {
            _editing = null;
            SaveButton.Content = "➕ Dodaj";
            NameBox.Text = "";
            PercentBox.Text = "";
            SortBox.Text = "0";
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Grid.SelectedItem is not VatRate v) return;
            _editing = v;
            SaveButton.Content = "💾 Sačuvaj izmjenu";
            NameBox.Text = v.Name;
            // Invariant formatting with up to two decimals, e.g. 17 shows as 17 and 17.5 as 17.5.
            PercentBox.Text = v.Percent.ToString("0.##", CultureInfo.InvariantCulture);
            SortBox.Text = v.SortOrder.ToString();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string name = NameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Unesite naziv stope.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A comma is turned into a dot, so 17,5 parses as 17.5 under the invariant culture;
            // negative values are refused, but 0 is allowed.
            string pct = (PercentBox.Text ?? "").Trim().Replace(',', '.');
            if (!double.TryParse(pct, NumberStyles.Any, CultureInfo.InvariantCulture, out var percent) || percent < 0)
            {
                MessageBox.Show("Unesite ispravan procenat (npr. 17 ili 0).", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // An empty or non-numeric sort order silently becomes 0.
            int.TryParse(SortBox.Text.Trim(), out var sort);

            // New rates start active; editing leaves IsActive as it was.
            if (_editing is null)
                VatRateRepository.Add(new VatRate { Name = name, Percent = percent, SortOrder = sort, IsActive = true });
            else
            {
                _editing.Name = name;
                _editing.Percent = percent;
                _editing.SortOrder = sort;
                VatRateRepository.Update(_editing);
            }

            ResetForm();
            Load();
        }

        private void CancelEdit_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection first makes the selection handler return early instead of
            // loading a rate, and then the form is reset.
            Grid.SelectedItem = null;
            ResetForm();
        }

        private void ToggleActive_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b || b.DataContext is not VatRate v) return;
            // Deactivated rates stay in the list, so the same button can reactivate them.
            if (v.IsActive) VatRateRepository.Deactivate(v.VatRateId);
            else VatRateRepository.Activate(v.VatRateId);
            Load();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
