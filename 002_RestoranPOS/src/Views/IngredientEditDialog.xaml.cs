/*
 * Edits one Ingredient in a modal window. The constructor copies the item's fields into the form
 * and picks its VAT rate and combo entries. Save_Click validates, writes the form back into that
 * same instance and passes it to IngredientRepository.Update. Cancel, or a failed validation,
 * leaves the object untouched, because fields are written only after the check passes. The caller
 * learns the outcome from DialogResult, which is true only after a save.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Views;

public partial class IngredientEditDialog : Window
{
    private readonly Ingredient _ingredient;

    public IngredientEditDialog(Ingredient ingredient)
    {
        InitializeComponent();
        _ingredient = ingredient;

        TitleText.Text = "Uredi artikal: " + ingredient.Name;
        CodeBox.Text = ingredient.Code ?? "";
        BarcodeBox.Text = ingredient.Barcode ?? "";
        NameBox.Text = ingredient.Name;
        UnitBox.Text = ingredient.Unit;
        // Invariant culture keeps the dot as the decimal separator, which Num parses back; for
        // example 2.5 shows as "2.5" and 3 shows as "3".
        MinStockBox.Text = ingredient.MinStock.ToString("0.###", CultureInfo.InvariantCulture);
        LoadVatRates(ingredient);
        RucBox.Text = ingredient.RucPercent.ToString("0.##", CultureInfo.InvariantCulture);
        MpPriceBox.Text = ingredient.MpPrice.ToString("0.00", CultureInfo.InvariantCulture);
        SelectCombo(ArticleTypeBox, ingredient.ArticleType);
        SelectCombo(DepartmentBox, ingredient.Department);
        // Stock and average purchase price are shown read-only, and Save never writes them back.
        ReadOnlyInfo.Text =
            $"Trenutna zaliha: {ingredient.CurrentStock:0.###} {ingredient.Unit}   |   " +
            $"Nabavna cijena: {ingredient.AvgPurchasePrice:N2}";
    }

    private void LoadVatRates(Ingredient ingredient)
    {
        var rates = VatRateRepository.GetAll(activeOnly: true);
        VatRateBox.ItemsSource = rates;
        // If the stored id is null or not among the active rates, the rate with the nearest
        // percent is chosen; for example a VatRate of 16.5 against rates 0 and 17 selects 17. An
        // empty list leaves nothing selected, so Save then stores a null id with 17.0.
        var current = ingredient.VatRateId.HasValue
            ? rates.Find(r => r.VatRateId == ingredient.VatRateId.Value)
            : null;
        current ??= rates.OrderBy(r => Math.Abs(r.Percent - ingredient.VatRate)).FirstOrDefault();
        VatRateBox.SelectedItem = current ?? (rates.Count > 0 ? rates[0] : null);
    }

    private static void SelectCombo(ComboBox box, string value)
    {
        foreach (ComboBoxItem item in box.Items.OfType<ComboBoxItem>())
        {
            // Matching is on the item's text and ignores case; an unmatched or null value falls
            // back to the first item.
            if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                return;
            }
        }
        if (box.Items.Count > 0) box.SelectedIndex = 0;
    }

    private static double Num(string? text, double fallback = 0)
    {
        text = (text ?? "").Trim();
        // Zarez iza tačke je decimalni, a tačka razdvaja hiljade (1.234,56).
        if (text.LastIndexOf(',') > text.LastIndexOf('.')) text = text.Replace(".", "").Replace(',', '.');
        // Worked examples: "1.234,56" becomes "1234.56" and "12,5" becomes "12.5", while in
        // "1,234.5" the comma is read as a thousands separator under NumberStyles.Any. Empty or
        // unparsable text returns fallback.
        return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? v : fallback;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        string unit = (UnitBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(unit))
        {
            MessageBox.Show("Naziv i jedinica mjere su obavezni.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _ingredient.Code = CodeBox.Text.Trim();
        _ingredient.Barcode = BarcodeBox.Text.Trim();
        _ingredient.Name = name;
        _ingredient.Unit = unit;
        // A cleared or unparsable box stores 0 instead of rejecting the save.
        _ingredient.MinStock = Num(MinStockBox.Text, 0);

        var selectedRate = VatRateBox.SelectedItem as VatRate;
        _ingredient.VatRateId = selectedRate?.VatRateId;
        _ingredient.VatRate = selectedRate?.Percent ?? 17.0;
        _ingredient.RucPercent = Num(RucBox.Text, 0);
        _ingredient.MpPrice = Num(MpPriceBox.Text, 0);
        _ingredient.ArticleType = (ArticleTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Materijal";
        _ingredient.Department = (DepartmentBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Kuhinja";

        IngredientRepository.Update(_ingredient);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
