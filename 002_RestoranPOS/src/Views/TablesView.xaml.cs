/*
 * Shows all restaurant tables and reloads them from TableRepository every 5 seconds while the view
 * is loaded. Each button handler stops the timer, opens a modal dialog and reloads only when
 * needed, then starts the timer again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Views;

public partial class TablesView : UserControl
{
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so Load can set ItemsSource without marshalling.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    public TablesView()
    {
        InitializeComponent();
        Load();

        _refreshTimer.Tick += (_, _) => Load(); // auto-osvježavanje boja dok je view otvoren
        _refreshTimer.Start();
        Unloaded += (_, _) => _refreshTimer.Stop();
    }

    private void Load()
    {
        // Each call swaps in a fresh list, which rebuilds every table button.
        TablesPanel.ItemsSource = TableRepository.GetAll(false);
    }

    private void TableButton_Click(object sender, RoutedEventArgs e)
    {
        // Each table button carries its RestaurantTable in Tag; a click from any other sender is
        // ignored.
        if (sender is Button btn && btn.Tag is RestaurantTable table)
        {
            // ShowDialog keeps pumping the dispatcher, so the timer is stopped to keep reloads
            // from running behind the modal window.
            _refreshTimer.Stop();
            new PosWindow(table) { Owner = Window.GetWindow(this) }.ShowDialog();
            Load();
            _refreshTimer.Start();
        }
    }

    private void AssignWaiter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is RestaurantTable table)
        {
            _refreshTimer.Stop();
            var dlg = new TableAssignDialog(table) { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
            // The list is reloaded only when the dialog actually assigned or removed a waiter.
            if (dlg.Changed) Load();
            _refreshTimer.Start();
        }
    }

    private void AddTable_Click(object sender, RoutedEventArgs e)
    {
        _refreshTimer.Stop();
        var dlg = new TableEditDialog { Owner = Window.GetWindow(this) };
        // ShowDialog returns true only after a save or a successful delete, so cancelling skips
        // the reload.
        if (dlg.ShowDialog() == true) Load();
        _refreshTimer.Start();
    }

    private void EditTable_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is RestaurantTable table)
        {
            _refreshTimer.Stop();
            var dlg = new TableEditDialog(table) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true) Load();
            _refreshTimer.Start();
        }
    }
}
