/*
 * Code-behind for a menu-item management panel. It loads categories, ingredients and menu items
 * from static repositories and filters the item grid by code or name. It also shows the selected
 * item's recipe lines with a recalculated cost price. Each edit handler writes through a
 * repository, then calls LoadMenuItems with the affected id to reload the full list and reselect
 * that row, then calls RefreshRecipePanel to redraw the recipe and cost line. _selectedItem is the
 * state these handlers share, and _suppressSelectionChanged keeps grid reloads from overwriting it
 * partway through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Models;
using RestoranPOS.Repositories;
using RestoranPOS.Services;
using MenuItem = RestoranPOS.Models.MenuItem;

namespace RestoranPOS.Views
{
    public partial class MenuItemsView : UserControl
    {
        /// <summary>
        /// The item whose recipe is shown. It is set either by the grid's SelectionChanged handler
        /// or directly by LoadMenuItems when it reselects after a reload; null means the recipe
        /// panel has nothing to show.
        /// </summary>
        private MenuItem? _selectedItem;
        /// <summary>
        /// Full unfiltered list from the last repository load. PrikaziFiltrirano filters this in
        /// memory, so typing in the search box does not query the repository.
        /// </summary>
        private List<MenuItem> _allMenuItems = new();
        /// <summary>
        /// True only while LoadMenuItems swaps the grid source and reselects, so the
        /// SelectionChanged events this causes are ignored instead of resetting _selectedItem and
        /// the panel.
        /// </summary>
        private bool _suppressSelectionChanged;

        public MenuItemsView()
        {
            InitializeComponent();
            // Categories and ingredients are loaded before the items so the add-item and
            // add-recipe-line combo boxes are filled. Each combo picks its first entry only when
            // its list is non-empty.
            LoadCategories();
            LoadIngredients();
            LoadMenuItems();
        }

        private void LoadCategories()
        {
            CategoryBox.ItemsSource = CategoryRepository.GetAll();
            if (CategoryBox.Items.Count > 0) CategoryBox.SelectedIndex = 0;
        }

        private void LoadIngredients()
        {
            IngredientBox.ItemsSource = IngredientRepository.GetAll(null, null);
            if (IngredientBox.Items.Count > 0) IngredientBox.SelectedIndex = 0;
        }

        /// <summary>
        /// When keepSelectedId is null, or the id is not in the reloaded list, _selectedItem is
        /// left untouched and the grid keeps whatever selection it ends up with after the source
        /// change.
        /// </summary>
        private void LoadMenuItems(int? keepSelectedId = null)
        {
            // Set before the reload and cleared in finally, so a throwing repository call cannot
            // leave the flag stuck and silence every later selection change.
            _suppressSelectionChanged = true;
            try
            {
                _allMenuItems = MenuItemRepository.GetAll();
                // Reapplies the current search text, so a reload keeps the user's filter.
                PrikaziFiltrirano();

                if (keepSelectedId != null)
                {
                    // The lookup is by id in the freshly loaded list, because the previous
                    // MenuItem instance is not part of the new source.
                    var toSelect = _allMenuItems.FirstOrDefault(m => m.MenuItemId == keepSelectedId.Value);
                    if (toSelect != null)
                    {
                        MenuGrid.SelectedItem = toSelect;
                        MenuGrid.ScrollIntoView(toSelect);
                        // Assigned here because the SelectionChanged handler is suppressed during
                        // the reload; callers follow up with RefreshRecipePanel themselves.
                        _selectedItem = toSelect;
                    }
                }
            }
            finally
            {
                _suppressSelectionChanged = false;
            }
        }

        /// <summary>Filtrira artikle po kodu/nazivu i prikazuje u gridu.</summary>
        private void PrikaziFiltrirano()
        {
            // The null-safe reads treat a missing box or missing text as no filter, and
            // surrounding spaces are ignored.
            var tekst = SearchBox?.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(tekst))
            {
                // With no search text the full list is bound as is, without a copy.
                MenuGrid.ItemsSource = _allMenuItems;
                return;
            }

            // Case-insensitive substring match on code or name, skipping blank values. For
            // example, "piz" matches an item named "Pizza" whatever its code is.
            MenuGrid.ItemsSource = _allMenuItems.Where(m =>
                    (!string.IsNullOrWhiteSpace(m.Code) && m.Code.Contains(tekst, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(m.Name) && m.Name.Contains(tekst, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Filtering replaces the grid source, and the selection change this causes is not
            // suppressed, so it can update _selectedItem and the panel.
            PrikaziFiltrirano();
        }

        private void MenuGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSelectionChanged) return;

            _selectedItem = MenuGrid.SelectedItem as MenuItem;
            // An empty selection, for example after the selected row is filtered out, resets the
            // title and clears the recipe grid and the cost line.
            if (_selectedItem == null)
            {
                SelectedItemTitle.Text = "Odaberite artikal sa liste";
                RecipeGrid.ItemsSource = null;
                CostSummary.Text = "";
                return;
            }
            RefreshRecipePanel();
        }

        private void RefreshRecipePanel()
        {
            // Returns early without a selection, so callers can call it right after a reload
            // without checking first.
            if (_selectedItem == null) return;
            // Trade goods get a different title, but the recipe grid is loaded the same way for
            // both kinds.
            SelectedItemTitle.Text = _selectedItem.IsTradeGood
                ? $"Trgovačka roba: {_selectedItem.Name}  (normativ 1:1 sa lagerom)"
                : $"Normativ: {_selectedItem.Name}";
            RecipeGrid.ItemsSource = RecipeRepository.GetForMenuItem(_selectedItem.MenuItemId);

            // The cost comes from the repository on every refresh and is copied onto the in-memory
            // item. MarginPercent is read only after CostPrice has been assigned.
            var cost = MenuItemRepository.RecalculateCostPrice(_selectedItem.MenuItemId);
            _selectedItem.CostPrice = cost;
            // Cost and price are shown with two decimals and margin with one; for example, a cost
            // of 3.456 shows as 3.46.
            CostSummary.Text = $"Cijena koštanja: {cost:0.00} | Prodajna: {_selectedItem.SellingPrice:0.00} | Marža: {_selectedItem.MarginPercent:0.0}%";
        }

        private void AddMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var newName = NewItemName.Text.Trim();
            if (string.IsNullOrWhiteSpace(newName))
            {
                MessageBox.Show("Unesite naziv artikla.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The comma is turned into a dot and the text is parsed with the invariant culture, so
            // "12,5" and "12.5" both give 12.5. Negative prices are rejected and zero is accepted.
            if (!double.TryParse(NewItemPrice.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var price) || price < 0)
            {
                MessageBox.Show("Unesite ispravnu prodajnu cijenu.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var selectedCategory = CategoryBox.SelectedItem as Category;
            // Department and type come from the selected combo items' content text, with defaults
            // when nothing is selected. Any type text starting with "Trgovacka" is stored as
            // "Trgovacka roba", and anything else as "GP".
            var department = (DepartmentBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Kuhinja";
            var itemType = (ItemTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "GP";
            var itemTypeValue = itemType.StartsWith("Trgovacka") ? "Trgovacka roba" : "GP";

            // CategoryId stays null when no category is selected.
            var newItem = new MenuItem
            {
                Code = NewItemCode.Text.Trim(),
                Name = newName,
                CategoryId = selectedCategory?.CategoryId,
                SellingPrice = price,
                Department = department,
                ItemType = itemTypeValue
            };

            // The id returned by Add is used to select the new row after the reload, and
            // RefreshRecipePanel then shows that row's recipe.
            var newId = MenuItemRepository.Add(newItem);
            NewItemCode.Text = "";
            NewItemName.Text = "";
            NewItemPrice.Text = "0";
            LoadMenuItems(keepSelectedId: newId);
            RefreshRecipePanel();
        }

        private void AddRecipeLine_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null)
            {
                MessageBox.Show("Prvo odaberite artikal iz liste.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (IngredientBox.SelectedItem is not Ingredient ingredient)
            {
                MessageBox.Show("Odaberite sirovinu.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Uses the same comma-to-dot invariant parsing as the price, but the quantity must be
            // strictly positive; for example, "0,2" gives 0.2 and "0" is rejected.
            var qtyText = QtyBox.Text.Replace(',', '.');
            if (!double.TryParse(qtyText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var qty) || qty <= 0)
            {
                MessageBox.Show("Unesite ispravnu količinu (npr. 0.2).", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The id is captured before the write because LoadMenuItems replaces _selectedItem
            // with the reloaded instance.
            var menuItemId = _selectedItem.MenuItemId;
            RecipeRepository.AddOrUpdate(menuItemId, ingredient.IngredientId, qty);
            QtyBox.Text = "0";
            LoadMenuItems(keepSelectedId: menuItemId);
            RefreshRecipePanel();
        }

        private void DeleteRecipeLine_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null) return;
            // Each recipe row's button carries its Recipe as DataContext; clicks from any other
            // source are ignored.
            if (sender is Button btn && btn.DataContext is Recipe rec)
            {
                var menuItemId = _selectedItem.MenuItemId;
                RecipeRepository.Delete(rec.RecipeId, menuItemId);
                LoadMenuItems(keepSelectedId: menuItemId);
                RefreshRecipePanel();
            }
        }

        private void ManageCategories_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal, and categories and items are reloaded afterwards whatever the
            // dialog returns.
            var dlg = new CategoriesDialog { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
            LoadCategories();
            var keep = _selectedItem?.MenuItemId;
            LoadMenuItems(keep);
            // The refresh runs only when something was selected before the dialog opened.
            if (keep != null) RefreshRecipePanel();
        }

        // =====================================================
        //  izmjena postojećeg artikla
        // =====================================================
        private void EditMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The edit button sits inside a grid row, so the item comes from the row's DataContext
            // rather than from the grid selection.
            var item = (sender as Button)?.DataContext as MenuItem;
            if (item == null) return;

            var dlg = new MenuItemEditDialog(item) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true)
            {
                LoadMenuItems(keepSelectedId: item.MenuItemId);
                // Dohvati opet
                var keep = _selectedItem?.MenuItemId;
                // After the reload, _selectedItem has the edited item's id only if that item was
                // found in the new list; otherwise the panel is left as it was.
                if (keep == item.MenuItemId) RefreshRecipePanel();
            }
        }

        // =====================================================
        //  prijem trgovačke robe
        // =====================================================
        private void ImportTradeGood_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new TradeGoodImportDialog { Owner = Window.GetWindow(this) };
            // Only a confirmed import reloads the list, and the item whose id the dialog exposes
            // is then selected.
            if (dlg.ShowDialog() != true) return;

            LoadMenuItems(keepSelectedId: dlg.CreatedMenuItemId);
            RefreshRecipePanel();
        }

        // =====================================================
        //  štampa normativa odabranih jela (pregled prije štampe)
        // =====================================================
        private void PrintRecipes_Click(object sender, RoutedEventArgs e)
        {
            // Reads a fresh list from the repository rather than _allMenuItems and drops items
            // whose IsTradeGood is set, so only those items are offered for printing.
            var all = MenuItemRepository.GetAll().Where(m => !m.IsTradeGood).ToList();
            if (all.Count == 0)
            {
                MessageBox.Show("Nema gotovih proizvoda (jela) za štampu normativa.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var picker = new PickRecipesDialog(all) { Owner = Window.GetWindow(this) };
            if (picker.ShowDialog() != true) return;

            // Odabrani holds the checked items once the picker has been confirmed.
            var doc = PrintService.BuildRecipes(picker.Odabrani);
            PrintPreviewWindow.Show(Window.GetWindow(this), doc, "Normativi (recepture)");
        }

        private void SaveMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null)
            {
                MessageBox.Show("Odaberite artikal koji želite sačuvati.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Writes the in-memory _selectedItem, whose CostPrice was last set by
            // RefreshRecipePanel.
            MenuItemRepository.Update(_selectedItem);
            var keepId = _selectedItem.MenuItemId;
            LoadMenuItems(keepSelectedId: keepId);
            RefreshRecipePanel();
            MessageBox.Show("Sačuvano.", "Uspjeh", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
