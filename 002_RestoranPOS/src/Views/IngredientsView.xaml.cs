/*
 * Lists ingredients in a grid with filtering, inline creation, per-row actions and printing. Load
 * fetches rows from IngredientRepository using the department and type combos and keeps that
 * result in _items. It then narrows the rows in memory by the search text on Code or Name before
 * binding the grid and the summary. Row actions open modal dialogs on the clicked Ingredient, and
 * most of them reload the grid when the dialog reports success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using RestoranPOS.Models;
using RestoranPOS.Repositories;
using RestoranPOS.Services;

namespace RestoranPOS.Views;

public partial class IngredientsView : UserControl
{
    /// <summary>
    /// Holds the repository result before the search filter; the stock-list print reads it, so a
    /// printout follows the combos but ignores the search text.
    /// </summary>
    private List<Ingredient> _items = new();

    public IngredientsView()
    {
        InitializeComponent();
        LoadVatRates();
        Load();
    }

    private void LoadVatRates()
    {
        // Unlike the edit dialog, this includes inactive rates, and the first one is preselected.
        var rates = VatRateRepository.GetAll(activeOnly: false);
        VatRateBox.ItemsSource = rates;
        if (rates.Count > 0) VatRateBox.SelectedIndex = 0;
    }

    /// <summary>
    /// The catch-all entries map to null, which is passed to the repository as no filter.
    /// </summary>
    private string? FilterType => (FilterTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() is { } t && t != "Sve vrste" ? t : null;
    private string? FilterDepartment => (FilterDeptBox.SelectedItem as ComboBoxItem)?.Content?.ToString() is { } d && d != "Sva odjeljenja" ? d : null;

    private void Load()
    {
        _items = IngredientRepository.GetAll(FilterDepartment, FilterType);
        string search = SearchBox?.Text?.Trim() ?? "";
        var filtered = string.IsNullOrEmpty(search)
            ? _items
            : _items.Where(i => (!string.IsNullOrWhiteSpace(i.Code) && i.Code.Contains(search, StringComparison.OrdinalIgnoreCase)) ||
                                (!string.IsNullOrWhiteSpace(i.Name) && i.Name.Contains(search, StringComparison.OrdinalIgnoreCase))).ToList();

        Grid.ItemsSource = filtered;
        // Totals use the searched list, not _items, and sum StockValue and StockValueMp row by
        // row.
        SummaryText.Text =
            $"Artikala: {filtered.Count}   |   " +
            $"Materijal: {filtered.Count(i => !i.IsTradeGood)}   |   " +
            $"Trgovačka roba: {filtered.Count(i => i.IsTradeGood)}   |   " +
            $"Vrijednost zalihe (nabavna): {filtered.Sum(i => i.StockValue):N2}   |   " +
            $"Vrijednost po MP: {filtered.Sum(i => i.StockValueMp):N2}";
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection and text events can fire while the XAML is still being built; skipping them
        // avoids loading from half-initialized controls, and the constructor's Load covers the
        // initial state.
        if (!IsLoaded) return;
        Load();
    }

    private void Filter_Changed(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded) return;
        Load();
    }

    /// <summary>
    /// Uses the same separator rule as the edit dialog's Num, but reports failure instead of
    /// substituting a value; double.TryParse sets value to 0 when it fails.
    /// </summary>
    private static bool TryNum(string? text, out double value)
    {
        text = (text ?? "").Trim();
        // Zarez iza tačke je decimalni, a tačka razdvaja hiljade (1.234,56).
        if (text.LastIndexOf(',') > text.LastIndexOf('.')) text = text.Replace(".", "").Replace(',', '.');
        return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        string unit = (UnitBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(unit))
        {
            MessageBox.Show("Unesite naziv i jedinicu mjere.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The result is ignored, so unparsable minimum-stock text becomes 0.
        TryNum(MinStockBox.Text, out double minStock);
        var article = new Ingredient
        {
            Code = CodeBox.Text.Trim(),
            Name = name,
            Barcode = BarcodeBox.Text.Trim(),
            Unit = unit,
            MinStock = minStock
        };

        var selectedRate = VatRateBox.SelectedItem as VatRate;
        article.VatRateId = selectedRate?.VatRateId;
        article.VatRate = selectedRate?.Percent ?? 17.0;
        article.ArticleType = (ArticleTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Materijal";
        article.Department = (DepartmentBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Kuhinja";
        IngredientRepository.Add(article);

        // Code, name, barcode and minimum stock are cleared, while unit, VAT rate, type and
        // department keep their selection for the next entry.
        CodeBox.Text = "";
        NameBox.Text = "";
        BarcodeBox.Text = "";
        MinStockBox.Text = "0";
        Load();
    }

    private void ActionsButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu != null)
        {
            // Anchors the menu to this button, and the menu's items then take the row's
            // DataContext from it, which GetIngredient reads.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// Returns null when the sender is not a FrameworkElement or its DataContext is not an
    /// Ingredient, and each handler then does nothing.
    /// </summary>
    private static Ingredient? GetIngredient(object sender)
        => (sender as FrameworkElement)?.DataContext as Ingredient;

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        var ingredient = GetIngredient(sender);
        if (ingredient == null) return;

        var dialog = new IngredientEditDialog(ingredient) { Owner = Window.GetWindow(this) };
        // Reloads only on a true result, which the edit dialog sets after
        // IngredientRepository.Update.
        if (dialog.ShowDialog() == true) Load();
    }

    private void CardButton_Click(object sender, RoutedEventArgs e)
    {
        var ingredient = GetIngredient(sender);
        if (ingredient == null) return;

        var dialog = new ArticleCardDialog(ingredient) { Owner = Window.GetWindow(this) };
        // Viewing a card changes nothing here, so no reload follows.
        dialog.ShowDialog();
    }

    private void StocktakeButton_Click(object sender, RoutedEventArgs e)
    {
        var ingredient = GetIngredient(sender);
        if (ingredient == null) return;

        var dialog = new StocktakeDialog(ingredient) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true) Load();
    }

    private void WriteOffButton_Click(object sender, RoutedEventArgs e)
    {
        var ingredient = GetIngredient(sender);
        if (ingredient == null) return;

        // Write-off and surplus both use StockAdjustDialog and differ only in the Mode value
        // passed to it.
        var dialog = new StockAdjustDialog(ingredient, StockAdjustDialog.Mode.Otpis) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true) Load();
    }

    private void SurplusButton_Click(object sender, RoutedEventArgs e)
    {
        var ingredient = GetIngredient(sender);
        if (ingredient == null) return;

        var dialog = new StockAdjustDialog(ingredient, StockAdjustDialog.Mode.Visak) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true) Load();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        var ingredient = GetIngredient(sender);
        if (ingredient == null) return;

        if (MessageBox.Show($"Obrisati artikal '{ingredient.Name}'?", "Potvrda",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Any exception from Delete is reported as the article being linked to other records, and
        // the grid is not reloaded.
        try
        {
            IngredientRepository.Delete(ingredient.IngredientId);
            Load();
        }
        catch
        {
            MessageBox.Show("Artikal se ne može obrisati jer je vezan za normativ, kalkulaciju ili promet.",
                "Nije moguće", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void PrintStock_Click(object sender, RoutedEventArgs e)
    {
        var doc = PrintService.BuildStockList(_items, FilterDepartment, FilterType);
        PrintPreviewWindow.Show(Window.GetWindow(this), doc, "Lager lista");
    }

    private void PrintCodebook_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the stock list, the codebook fetches every ingredient without filters, together
        // with all menu items.
        var doc = PrintService.BuildArticleCodebook(IngredientRepository.GetAll(null, null), MenuItemRepository.GetAll());
        PrintPreviewWindow.Show(Window.GetWindow(this), doc, "Šifrarnik artikala");
    }

    // --- Inventura ---

    private void OpenInventory_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new InventoryDialog { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
        // Reloads whatever the dialog returns, since its result is not checked.
        Load();
    }
}
