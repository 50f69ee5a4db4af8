/*
 * A single dialog adds a new table or edits an existing one; _existing tells the two cases apart.
 * The parameterless constructor hides Delete because a new table has nothing to delete. Save and a
 * successful delete set DialogResult to true so the caller reloads.
 */
using System;
using System.Windows;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Views;

public partial class TableEditDialog : Window
{
    private readonly RestaurantTable? _existing; // null = novi sto, inace uredjivanje postojeceg

    public TableEditDialog()
    {
        InitializeComponent();
        _existing = null;
        TitleText.Text = "Novi sto";
        DeleteButton.Visibility = Visibility.Collapsed;
    }

    public TableEditDialog(RestaurantTable table)
    {
        InitializeComponent();
        _existing = table;
        TitleText.Text = "Uredi sto: " + table.Name;
        NameBox.Text = table.Name;
        CapacityBox.Text = table.Capacity.ToString();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var ime = NameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(ime))
        {
            MessageBox.Show("Unesite naziv stola.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A missing or invalid capacity falls back to 4; for example "", "x", "0" and "-2" all
        // become 4.
        if (!int.TryParse(CapacityBox.Text.Trim(), out int kapacitet) || kapacitet <= 0)
            kapacitet = 4;

        if (_existing is null)
        {
            TableRepository.Add(new RestaurantTable { Name = ime, Capacity = kapacitet });
        }
        else
        {
            // The table object passed in is changed in place before Update, so the caller's
            // instance already holds the new name and capacity.
            _existing.Name = ime;
            _existing.Capacity = kapacitet;
            TableRepository.Update(_existing);
        }
        DialogResult = true;
        Close();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_existing is null) return;
        // Only an exact status of "Slobodan" allows deletion; any other status string blocks it.
        if (_existing.Status != "Slobodan")
        {
            MessageBox.Show("Sto se ne može obrisati dok nije slobodan (zauzet je ili rezervisan).",
                "Nije moguće", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show($"Obrisati sto '{_existing.Name}'?", "Potvrda",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // Any exception from Delete gets the same "has history" message, and the dialog stays
        // open.
        try
        {
            TableRepository.Delete(_existing.TableId);
            DialogResult = true;
            Close();
        }
        catch
        {
            MessageBox.Show("Sto se ne može obrisati jer ima istoriju narudžbi ili rezervacija.",
                "Nije moguće", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
