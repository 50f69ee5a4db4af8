/*
 * Shows the open takeaway and delivery orders in a grid and reloads them every five seconds, on
 * the refresh button, and whenever a TakeawayWindow it opened is closed. A new order opens an
 * empty TakeawayWindow. Double-click or the open button passes the selected order to one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Repositories;
using RestoranPOS.Services;

namespace RestoranPOS.Views;

public partial class TakeawayQueueWindow : Window
{
    private readonly System.Windows.Threading.DispatcherTimer _refreshTimer = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };

    public TakeawayQueueWindow()
    {
        InitializeComponent();
        Load();

        _refreshTimer.Tick += (_, _) => Load();
        _refreshTimer.Start();
        // Stops the timer with the window, so ticks no longer reload a closed grid.
        Closed += (_, _) => _refreshTimer.Stop();
    }

    private void Load()
    {
        // Each reload replaces ItemsSource with fresh Order objects, so the selection is
        // remembered by OrderId and matched again afterwards. If that order is no longer open,
        // nothing stays selected.
        int? selectedId = (Grid.SelectedItem as Models.Order)?.OrderId;
        Grid.ItemsSource = OrderRepository.GetOpenTakeawayOrders();
        if (selectedId.HasValue)
        {
            foreach (var item in Grid.Items)
            {
                if (item is Models.Order order && order.OrderId == selectedId.Value)
                {
                    Grid.SelectedItem = order;
                    break;
                }
            }
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Load();

    private void NewOrder_Click(object sender, RoutedEventArgs e)
    {
        var window = new TakeawayWindow();
        window.Closed += (_, _) => Load();
        window.Show();
    }

    private void OpenSelectedOrder()
    {
        if (Grid.SelectedItem is not Models.Order order)
        {
            MessageBox.Show("Odaberite narudžbu iz liste.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var window = new TakeawayWindow(order);
        window.Closed += (_, _) => Load();
        window.Show();
    }

    private void OpenSelected_Click(object sender, RoutedEventArgs e) => OpenSelectedOrder();

    private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => OpenSelectedOrder();
}
