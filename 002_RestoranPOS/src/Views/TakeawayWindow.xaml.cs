/*
 * Builds a takeaway or delivery order from the active menu, writes each change straight to
 * OrderRepository, and sends items to the kitchen or charges the order. EnsureOrderOpen creates
 * the order on the first added item, so _orderId stays null until then and other actions check it
 * first. Once an order exists its type is locked, because its virtual table is named after that
 * type. Payment checks stock, saves customer details, may send unsent items to the kitchen, then
 * closes the order and the window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Models;
using RestoranPOS.Repositories;
using RestoranPOS.Services;
using MenuItem = RestoranPOS.Models.MenuItem;

namespace RestoranPOS.Views;

public partial class TakeawayWindow : Window
{
    /// <summary>
    /// Null until the first item is added or an existing order is passed in; once set, every
    /// repository call uses it.
    /// </summary>
    private int? _orderId;
    /// <summary>
    /// Null means no category filter; the pseudo category with id 0 is mapped to null.
    /// </summary>
    private int? _selectedCategoryId;

    public TakeawayWindow()
    {
        InitializeComponent();
        LoadCategories();
        LoadMenuItems();
    }

    /// <summary>Otvara postojeću ponesi/dostava narudžbu (sa reda/ekrana za kuhinju) u istom, uređivom prozoru.</summary>
    public TakeawayWindow(Order existing) : this()
    {
        // Runs after the parameterless constructor, so categories and menu items are already
        // loaded. The type radios are disabled because the order's table already fixes its type.
        _orderId = existing.OrderId;
        bool isDostava = existing.OrderType == "Dostava";
        TypeDostavaRadio.IsChecked = isDostava;
        TypePonesiRadio.IsChecked = !isDostava;
        TypePonesiRadio.IsEnabled = false;
        TypeDostavaRadio.IsEnabled = false;
        // Called directly so the title and the delivery panel match the loaded type.
        Type_Changed(this, new RoutedEventArgs());
        CustomerNameBox.Text = existing.CustomerName ?? "";
        CustomerPhoneBox.Text = existing.CustomerPhone ?? "";
        AddressBox.Text = existing.CustomerAddress ?? "";
        if (!string.IsNullOrWhiteSpace(existing.DeliveryTime))
            DeliveryTimeBox.Text = existing.DeliveryTime;
        RefreshOrderDisplay();
    }

    private string OrderType => TypeDostavaRadio.IsChecked == true ? "Dostava" : "Ponesi";
    /// <summary>
    /// The virtual table and the kitchen ticket heading use the same string as the order type,
    /// "Dostava" or "Ponesi".
    /// </summary>
    private string VirtualTableName => OrderType;

    private void Type_Changed(object sender, RoutedEventArgs e)
    {
        // Returns if the event arrives before TitleText is assigned.
        if (TitleText == null) return;
        bool isDelivery = TypeDostavaRadio.IsChecked == true;
        TitleText.Text = isDelivery ? "🛵 Dostava" : "🥡 Ponesi";
        DeliveryPanel.Visibility = isDelivery ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LoadCategories()
    {
        var categories = CategoryRepository.GetAll();
        // A category with id 0 is put first to stand for all categories; selecting it clears the
        // filter.
        categories.Insert(0, new Category { CategoryId = 0, Name = "Sve kategorije" });
        CategoryFilter.ItemsSource = categories;
        CategoryFilter.DisplayMemberPath = "Name";
        CategoryFilter.SelectedIndex = 0;
    }

    private void LoadMenuItems()
    {
        // Only active menu items are listed. ToList below runs the query once, so the panel gets a
        // fixed list.
        var items = MenuItemRepository.GetAll().Where(m => m.IsActive);
        if (_selectedCategoryId.HasValue && _selectedCategoryId.Value != 0)
            items = items.Where(m => m.CategoryId == _selectedCategoryId.Value);

        MenuItemsPanel.ItemsSource = items.ToList();
    }

    private void CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CategoryFilter.SelectedItem is Category category)
        {
            _selectedCategoryId = category.CategoryId == 0 ? null : category.CategoryId;
            LoadMenuItems();
        }
    }

    /// <summary>
    /// Opens the order only on first use, on the virtual table named after the current type. A
    /// missing or zero user id gives a null waiter. Customer fields are saved as they read now, and
    /// the type radios are locked so the type cannot drift from the table.
    /// </summary>
    private void EnsureOrderOpen()
    {
        if (_orderId.HasValue) return;

        int tableId = TableRepository.GetVirtualTableId(VirtualTableName);
        int userId = MainWindow.CurrentUser?.UserId ?? 0;
        int? waiterId = userId != 0 ? userId : null;
        _orderId = OrderRepository.OpenOrder(tableId, waiterId);
        OrderRepository.SetCustomerInfo(_orderId.Value, OrderType, CustomerNameBox.Text.Trim(), CustomerPhoneBox.Text.Trim(), AddressBox.Text.Trim(), DeliveryTimeBox.Text.Trim());
        TypePonesiRadio.IsEnabled = false;
        TypeDostavaRadio.IsEnabled = false;
    }

    private void RefreshOrderDisplay()
    {
        if (!_orderId.HasValue) return;

        var order = OrderRepository.GetById(_orderId.Value);
        OrderGrid.ItemsSource = order?.Items;
        TotalText.Text = $"UKUPNO: {order?.TotalAmount ?? 0:0.00}";
    }

    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not MenuItem item)
            return;

        // A delivery order needs an address before its first item, since EnsureOrderOpen stores
        // the customer fields when it opens the order.
        if (OrderType == "Dostava" && string.IsNullOrWhiteSpace(AddressBox.Text))
        {
            MessageBox.Show("Unesite adresu dostave prije dodavanja artikala.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        EnsureOrderOpen();
        // Each click adds quantity 1 at the item's current selling price; EnsureOrderOpen just
        // above has set _orderId.
        OrderRepository.AddItem(_orderId!.Value, item.MenuItemId, 1, item.SellingPrice);
        RefreshOrderDisplay();
    }

    private void RemoveItem_Click(object sender, RoutedEventArgs e)
    {
        if (!_orderId.HasValue) return;
        if (sender is Button button && button.DataContext is OrderItem orderItem)
        {
            OrderRepository.RemoveItem(orderItem.OrderItemId, _orderId.Value);
            RefreshOrderDisplay();
        }
    }

    private void SendKitchen_Click(object sender, RoutedEventArgs e)
    {
        if (!_orderId.HasValue)
        {
            MessageBox.Show("Nema stavki za slanje.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var order = OrderRepository.GetById(_orderId.Value);
        if (order == null || order.Items.Count == 0) return;

        // Only items not yet sent go out, so pressing again sends just what was added since the
        // last send.
        var newItems = order.Items.Where(i => !i.SentToKitchen).ToList();
        if (newItems.Count == 0)
        {
            MessageBox.Show("Sve stavke su već poslate u kuhinju/šank.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string label = OrderType == "Dostava"
            ? $"DOSTAVA — {CustomerNameBox.Text} ({CustomerPhoneBox.Text})\n{AddressBox.Text} — {DeliveryTimeBox.Text}"
            : $"PONESI — {CustomerNameBox.Text} ({CustomerPhoneBox.Text})";
        var errors = KitchenPrintService.SendToKitchen(VirtualTableName, MainWindow.CurrentUser?.FullName, newItems, true, label);

        // The items are marked as sent whatever SendToKitchen returns; its error list only shapes
        // the message below.
        OrderRepository.MarkSentToKitchen(newItems.Select(i => i.OrderItemId).ToList());
        RefreshOrderDisplay();

        if (errors.Count > 0)
            MessageBox.Show("Poslano, uz greške:\n" + string.Join("\n", errors), "Napomena", MessageBoxButton.OK, MessageBoxImage.Warning);
        else
            MessageBox.Show($"Poslano u kuhinju/šank ({newItems.Count} nova stavka/e).", "Uspjeh", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void PayButton_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in this order: an order exists and has items, a delivery has an address, the
        // cashier confirms, and stock suffices. Only then is anything written.
        if (!_orderId.HasValue)
        {
            MessageBox.Show("Narudžba je prazna.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var order = OrderRepository.GetById(_orderId.Value);
        if (order == null || order.Items.Count == 0)
        {
            MessageBox.Show("Narudžba je prazna.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (OrderType == "Dostava" && string.IsNullOrWhiteSpace(AddressBox.Text))
        {
            MessageBox.Show("Unesite adresu dostave.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // With neither cash nor card checked, the payment type falls back to "Virman".
        string payment = CashRadio.IsChecked == true ? "Gotovina" : (CardRadio.IsChecked == true ? "Kartica" : "Virman");
        var confirm = MessageBox.Show(
            $"Naplatiti {order.TotalAmount:0.00} ({payment}) za {OrderType.ToLower()} — {CustomerNameBox.Text}?",
            "Potvrda naplate", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        // The shortage check comes after confirmation and before any write, so a shortage leaves
        // the order open and untouched.
        var shortages = OrderRepository.ProveriDovoljnostZaliheZaRacun(_orderId.Value);
        if (shortages.Count > 0)
        {
            MessageBox.Show(
                "Nema dovoljno na zalihi:\n\n" + string.Join("\n", shortages) +
                "\n\nNaplata je prekinuta. Ukloni stavku, uradi popis/kalkulaciju, ili uključi 'Dozvoli da zaliha ide u minus' u Podacima firme ako želiš da ovo ne blokira prodaju.",
                "Nedovoljno na zalihi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Saved again because the customer fields may have changed since the order was opened.
        OrderRepository.SetCustomerInfo(_orderId.Value, OrderType, CustomerNameBox.Text.Trim(), CustomerPhoneBox.Text.Trim(), AddressBox.Text.Trim(), DeliveryTimeBox.Text.Trim());

        // "Naplatom" (default): pošalji u kuhinju/šank sve stavke koje još nisu poslate.
        if (SettingsRepository.Get("nacin_slanja_kuhinji", "NAPLATOM") == "NAPLATOM")
        {
            var unsent = order.Items.Where(i => !i.SentToKitchen).ToList();
            if (unsent.Count > 0)
            {
                string label = OrderType == "Dostava"
                    ? $"DOSTAVA — {CustomerNameBox.Text} ({CustomerPhoneBox.Text})\n{AddressBox.Text} — {DeliveryTimeBox.Text}"
                    : $"PONESI — {CustomerNameBox.Text} ({CustomerPhoneBox.Text})";
                var errors = KitchenPrintService.SendToKitchen(VirtualTableName, MainWindow.CurrentUser?.FullName, unsent, false, label);
                OrderRepository.MarkSentToKitchen(unsent.Select(i => i.OrderItemId).ToList());
                // Send errors are shown only when KitchenPrintService.StampacPodesen is true; the
                // items are marked sent either way.
                if (errors.Count > 0 && KitchenPrintService.StampacPodesen)
                    MessageBox.Show("Poslano, uz greške:\n" + string.Join("\n", errors), "Napomena", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // A false result from PayAndClose only brings a warning, since the sale is closed anyway,
        // and the window closes in both cases.
        var (paid, _, greska) = OrderRepository.PayAndClose(_orderId.Value, payment);
        if (!paid)
            MessageBox.Show("⚠ Fiskalizacija NIJE uspjela: " + greska + Environment.NewLine +
                "Prodaja je ipak zaključena. Pokušaj ponovo iz Postavki (Podaci firme).",
                "Naplaćeno, ali fiskalizacija nije uspjela", MessageBoxButton.OK, MessageBoxImage.Warning);
        Close();
    }
}
