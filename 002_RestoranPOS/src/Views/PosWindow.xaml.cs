/*
 * Runs a till screen for one table. It lists categories and active menu items, and keeps the
 * table's open order in `_order`, which is reloaded from the repository after every change.
 * Clicking a menu item opens an order if there is none and adds one unit at the item's selling
 * price. In "KLIKOM" mode it also sends that item to the kitchen at once. Payment first checks
 * stock, then in "NAPLATOM" mode sends any unsent items, then pays and closes the order and closes
 * the window.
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

namespace RestoranPOS.Views;

public partial class PosWindow : Window
{
    /// <summary>
    /// Table this window serves: its TableId keys every order lookup, and its Name goes into the
    /// title, kitchen tickets and the payment prompt.
    /// </summary>
    private readonly RestaurantTable _table;
    /// <summary>
    /// Open order for the table, or null when there is none; never edited in memory, only replaced
    /// by LoadOrder so the grid and total match stored state.
    /// </summary>
    private Order? _order;
    /// <summary>
    /// Null means no filter; picking the pseudo-category with id 0 sets it back to null.
    /// </summary>
    private int? _selectedCategoryId;

    public PosWindow(RestaurantTable table)
    {
        InitializeComponent();
        _table = table;
        TitleText.Text = $"Kasa — {table.Name}";

        LoadCategories();
        LoadMenuItems();
        LoadOrder();
    }

    private string? CurrentUserName => MainWindow.CurrentUser?.FullName;

    private void LoadCategories()
    {
        var cats = CategoryRepository.GetAll();
        // Prepends a pseudo-category with id 0 that exists only in this list and selects all
        // items.
        cats.Insert(0, new Category { CategoryId = 0, Name = "Sve", Color = "#374151" });
        CategoryPanel.ItemsSource = cats;
    }

    private void LoadMenuItems()
    {
        var all = MenuItemRepository.GetAll().Where(m => m.IsActive);
        // Filters only for a real category, e.g. catId 3 keeps items with CategoryId 3; null or 0
        // keeps every active item.
        if (_selectedCategoryId is { } catId && catId != 0)
            all = all.Where(m => m.CategoryId == catId);
        MenuItemsPanel.ItemsSource = all.ToList();
    }

    private void Category_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is Category c)
        {
            _selectedCategoryId = c.CategoryId == 0 ? null : c.CategoryId;
            LoadMenuItems();
        }
    }

    private void LoadOrder()
    {
        _order = OrderRepository.GetOpenOrderForTable(_table.TableId);
        OrderGrid.ItemsSource = _order?.Items;
        // With no open order the total shows 0.00 and the grid is unbound.
        TotalText.Text = $"UKUPNO: {_order?.TotalAmount ?? 0:0.00}";
    }

    private void EnsureOrderOpen()
    {
        if (_order == null)
        {
            // A user id of 0, or no current user, is passed as null; the reload is what gives
            // `_order` the new OrderId that callers need next.
            OrderRepository.OpenOrder(_table.TableId, MainWindow.CurrentUser?.UserId == 0 ? null : MainWindow.CurrentUser?.UserId);
            LoadOrder();
        }
    }

    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is MenuItem m)
        {
            EnsureOrderOpen();
            // Relies on EnsureOrderOpen having loaded an order; if none was found, the
            // null-forgiving access throws.
            OrderRepository.AddItem(_order!.OrderId, m.MenuItemId, 1, m.SellingPrice);
            LoadOrder();

            // When the setting is missing it counts as "NAPLATOM", so only an explicit "KLIKOM"
            // sends items per click.
            string kitchenMode = SettingsRepository.Get("nacin_slanja_kuhinji", "NAPLATOM");
            if (kitchenMode == "KLIKOM" && _order != null && _order.Items.Count > 0)
            {
                // The item just added is taken to be the one with the highest OrderItemId in the
                // reloaded order.
                var last = _order.Items.OrderByDescending(i => i.OrderItemId).First();
                var errors = KitchenPrintService.SendToKitchen(_table.Name, CurrentUserName, new List<OrderItem> { last }, false);
                // Marked as sent even when errors were returned, then reloaded so the grid shows
                // the new flag.
                OrderRepository.MarkSentToKitchen(new List<int> { last.OrderItemId });
                LoadOrder();
                // Send errors are shown only when StampacPodesen is true; otherwise they are
                // dropped silently.
                if (errors.Count > 0 && KitchenPrintService.StampacPodesen)
                    MessageBox.Show("Poslano, uz greške:\n" + string.Join("\n", errors), "Napomena", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private void RemoveItem_Click(object sender, RoutedEventArgs e)
    {
        if (_order == null) return;
        // Each grid row's remove button has that row's OrderItem as its DataContext.
        if (sender is Button btn && btn.DataContext is OrderItem item)
        {
            OrderRepository.RemoveItem(item.OrderItemId, _order.OrderId);
            LoadOrder();
        }
    }

    private void SendKitchen_Click(object sender, RoutedEventArgs e)
    {
        if (_order == null || _order.Items.Count == 0)
        {
            MessageBox.Show("Račun je prazan - nema šta da se pošalje.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only unsent items go out, so pressing again does not reprint; e.g. 5 items with 3
        // already sent sends 2, and the message reports 2.
        var unsent = _order.Items.Where(i => !i.SentToKitchen).ToList();
        if (unsent.Count == 0)
        {
            MessageBox.Show("Sve stavke na ovom računu su već poslate u kuhinju/šank.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var errors = KitchenPrintService.SendToKitchen(_table.Name, CurrentUserName, unsent, true);
        // Items are marked sent even if some printers reported errors.
        OrderRepository.MarkSentToKitchen(unsent.Select(i => i.OrderItemId).ToList());
        LoadOrder();

        if (errors.Count > 0)
            MessageBox.Show("Poslano, uz greške:\n" + string.Join("\n", errors), "Napomena", MessageBoxButton.OK, MessageBoxImage.Warning);
        else
            MessageBox.Show($"Poslano u kuhinju/šank ({unsent.Count} nova stavka/e).", "Uspjeh", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void PayButton_Click(object sender, RoutedEventArgs e)
    {
        if (_order == null || _order.Items.Count == 0)
        {
            MessageBox.Show("Račun je prazan.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Falls back to "Virman" when neither cash nor card is checked.
        string method = CashRadio.IsChecked == true ? "Gotovina"
            : CardRadio.IsChecked == true ? "Kartica" : "Virman";

        if (MessageBox.Show($"Naplatiti {_order.TotalAmount:0.00} ({method}) i osloboditi sto {_table.Name}?",
            "Potvrda naplate", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Runs after confirmation but before anything is sent or paid, so a non-empty result
        // aborts with the order untouched.
        var shortages = OrderRepository.ProveriDovoljnostZaliheZaRacun(_order.OrderId);
        if (shortages.Count > 0)
        {
            MessageBox.Show("Nema dovoljno na zalihi:\n\n" + string.Join("\n", shortages) +
                "\n\nNaplata je prekinuta. Ukloni stavku, uradi popis/kalkulaciju, ili uključi 'Dozvoli da zaliha ide u minus' u Podacima firme ako želiš da ovo ne blokira prodaju.",
                "Nedovoljno na zalihi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Ako radi u načinu "NAPLATOM", sve što nije prethodno poslano pošalji prije fiskalizacije
        string kitchenMode = SettingsRepository.Get("nacin_slanja_kuhinji", "NAPLATOM");
        if (kitchenMode == "NAPLATOM")
        {
            var unsent = _order.Items.Where(i => !i.SentToKitchen).ToList();
            if (unsent.Count > 0)
            {
                var errors = KitchenPrintService.SendToKitchen(_table.Name, CurrentUserName, unsent, false);
                OrderRepository.MarkSentToKitchen(unsent.Select(i => i.OrderItemId).ToList());
                // Print errors here only warn; payment still continues.
                if (errors.Count > 0 && KitchenPrintService.StampacPodesen)
                    MessageBox.Show("Poslano, uz greške:\n" + string.Join("\n", errors), "Napomena", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // The second tuple element is ignored, and the window closes whether or not `ok` is true;
        // a failure only adds a warning.
        var (ok, _, error) = OrderRepository.PayAndClose(_order.OrderId, method);
        if (!ok)
        {
            MessageBox.Show($"⚠ Fiskalizacija NIJE uspjela: {error}{Environment.NewLine}Prodaja je ipak zaključena. Pokušaj ponovo iz Postavki (Podaci firme).",
                "Naplaćeno, ali fiskalizacija nije uspjela", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        Close();
    }
}
