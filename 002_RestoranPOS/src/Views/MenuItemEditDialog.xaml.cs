/*
 * Edits one menu item in a modal WPF dialog. The constructor copies the item's fields into the
 * controls. The click handlers adjust the pending image and colour. Save_Click validates the name
 * and price, writes every field back onto the same item object, persists it through
 * MenuItemRepository.Update and closes with DialogResult true. The chosen image file name is held
 * separately and reaches the item only on save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RestoranPOS.Models;
using RestoranPOS.Repositories;
using RestoranPOS.Services;
using Microsoft.Win32;
using MenuItem = RestoranPOS.Models.MenuItem;

namespace RestoranPOS.Views;

/// <summary>Dijalog za uređivanje osnovne kartice artikla: naziv, šifra, cijena, kategorija, odjel, tip i izgled.</summary>
public partial class MenuItemEditDialog : Window
{
    /// <summary>
    /// Hex colour strings supplied to PalettePanel as its items source.
    /// </summary>
    private static readonly List<string> Palette = new()
    {
        "#DC2626", "#EA580C", "#D97706", "#CA8A04", "#65A30D", "#16A34A",
        "#059669", "#0891B2", "#0EA5E9", "#2563EB", "#4F46E5", "#7C3AED",
        "#9333EA", "#C026D3", "#DB2777", "#E11D48", "#78716C", "#1F2937"
    };

    /// <summary>
    /// The caller's own object, mutated in place only when Save_Click passes validation.
    /// </summary>
    private readonly MenuItem _item;
    /// <summary>
    /// Pending image file name, kept even while UseImageCheck is unchecked, so re-checking it
    /// restores the previous choice.
    /// </summary>
    private string? _imageFileName;

    public MenuItemEditDialog(MenuItem item)
    {
        InitializeComponent();
        _item = item;
        PalettePanel.ItemsSource = Palette;

        TitleText.Text = $"Uredi: {item.Name}";
        NameBox.Text = item.Name;
        CodeBox.Text = item.Code ?? "";
        PriceBox.Text = item.SellingPrice.ToString("0.00", CultureInfo.InvariantCulture);
        ColorBox.Text = item.Color ?? "";
        ActiveCheck.IsChecked = item.IsActive;

        var cats = CategoryRepository.GetAll();
        CategoryBox.ItemsSource = cats;
        // If no category matches, for example when CategoryId is null, nothing is selected and
        // Save_Click later stores a null CategoryId.
        CategoryBox.SelectedItem = cats.FirstOrDefault(c => c.CategoryId == item.CategoryId);

        SelectCombo(DepartmentBox, item.Department);
        // Index 1 means trade goods, mirroring the mapping Save_Click uses when writing ItemType
        // back.
        ItemTypeBox.SelectedIndex = item.IsTradeGood ? 1 : 0;

        _imageFileName = item.ImagePath;
        UseImageCheck.IsChecked = item.HasImage;
        PreviewImage.Source = ImageService.Load(item.ImagePath);
        UpdateImagePanel();
    }

    /// <summary>
    /// Matches item text case-insensitively, so "kuhinja" selects "Kuhinja"; a null or unknown
    /// value falls back to the first entry.
    /// </summary>
    private static void SelectCombo(ComboBox box, string? value)
    {
        foreach (var obj in box.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(obj.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = obj;
                return;
            }
        }
        if (box.Items.Count > 0) box.SelectedIndex = 0;
    }

    private void UpdateImagePanel()
    {
        ImagePanel.Visibility = UseImageCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UseImage_Click(object sender, RoutedEventArgs e) => UpdateImagePanel();

    private void PickImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Odaberi sliku artikla",
            Filter = "Slike (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Svi fajlovi (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true) return;

        // A null return means the import failed; the previously chosen image and preview stay as
        // they were.
        var stored = ImageService.ImportImage(dlg.FileName);
        if (stored == null)
        {
            MessageBox.Show("Sliku nije bilo moguće učitati.", "Greška",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _imageFileName = stored;
        PreviewImage.Source = ImageService.Load(stored);
    }

    private void RemoveImage_Click(object sender, RoutedEventArgs e)
    {
        // Clears only the pending choice; the item itself keeps its image until Save_Click runs.
        _imageFileName = null;
        PreviewImage.Source = null;
    }

    private void Color_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is string hex) ColorBox.Text = hex;
    }

    private void ClearColor_Click(object sender, RoutedEventArgs e) => ColorBox.Text = "";

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Unesite naziv artikla.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Commas become dots before invariant parsing, so "12,50" reads as 12.50; negative prices
        // are rejected while zero is accepted.
        if (!double.TryParse((PriceBox.Text ?? "").Trim().Replace(',', '.'),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var price) || price < 0)
        {
            MessageBox.Show("Unesite ispravnu prodajnu cijenu.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _item.Name = name;
        _item.Code = CodeBox.Text.Trim();
        _item.SellingPrice = price;
        _item.CategoryId = (CategoryBox.SelectedItem as Category)?.CategoryId;
        // Falls back to "Kuhinja" when no department entry is selected.
        _item.Department = (DepartmentBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Kuhinja";
        _item.ItemType = ItemTypeBox.SelectedIndex == 1 ? "Trgovacka roba" : "GP";
        _item.IsActive = ActiveCheck.IsChecked == true;
        // Blank or whitespace-only colour text is stored as null rather than an empty string.
        _item.Color = string.IsNullOrWhiteSpace(ColorBox.Text) ? null : ColorBox.Text.Trim();
        // An unchecked image box drops the image even if a file was picked.
        _item.ImagePath = UseImageCheck.IsChecked == true ? _imageFileName : null;

        // Persists before closing, so a caller seeing DialogResult true can rely on the saved row.
        MenuItemRepository.Update(_item);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
