/*
 * Lets the user pick a waiter for one table or clear the assignment. Either choice is written to
 * TableRepository at once. Changed is then set so the caller knows to reload.
 */
using System.Linq;
using System.Windows;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Views;

public partial class TableAssignDialog : Window
{
    private readonly RestaurantTable _table;
    /// <summary>
    /// Changed stays false when the dialog is closed without assigning or removing, for example
    /// through Close_Click.
    /// </summary>
    public bool Changed { get; private set; } = false;

    public TableAssignDialog(RestaurantTable table)
    {
        InitializeComponent();
        _table = table;
        TitleText.Text = "Dodijeli konobara: " + table.Name;

        var users = UserRepository.GetAll();
        UserBox.ItemsSource = users;
        // The current waiter is preselected. If that id is not in the list, FirstOrDefault returns
        // null and nothing is selected. A table with no waiter defaults to the first user.
        if (table.AssignedUserId.HasValue)
            UserBox.SelectedItem = users.FirstOrDefault(u => u.UserId == table.AssignedUserId.Value);
        else if (users.Count > 0)
            UserBox.SelectedIndex = 0;
    }

    private void Assign_Click(object sender, RoutedEventArgs e)
    {
        if (UserBox.SelectedItem is not User user)
        {
            MessageBox.Show("Odaberite konobara.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        TableRepository.SetAssignedUser(_table.TableId, user.UserId);
        Changed = true;
        Close();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Passing null clears the assignment instead of choosing a user.
        TableRepository.SetAssignedUser(_table.TableId, null);
        Changed = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
