/*
 * Maintains application users: a grid lists them, per-row Edit and Delete buttons act on that
 * row's bound User, and one shared form both adds and edits. _editing decides the mode: when it is
 * null, Save adds a new user; otherwise Save writes the form back into that object and updates it.
 * Every successful save or delete resets the form and reloads the grid.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Views
{
    public partial class UsersDialog : Window
    {
        /// <summary>
        /// User currently loaded into the form; null puts the form in add mode.
        /// </summary>
        private User? _editing;

        public UsersDialog()
        {
            InitializeComponent();
            Load();
        }

        private void Load()
        {
            // The earlier selection is found again by UserId, not by object reference, because the
            // grid is rebound to whatever GetAll returns.
            int? selId = _editing?.UserId;
            Grid.ItemsSource = UserRepository.GetAll();
            if (selId.HasValue)
                foreach (var it in Grid.Items)
                    if (it is User u && u.UserId == selId.Value)
                    {
                        Grid.SelectedItem = u;
                        break;
                    }
        }

        private void ResetForm()
        {
            _editing = null;
            FormTitle.Text = "Novi korisnik";
            SaveButton.Content = "➕ Dodaj";
            UsernameBox.Text = "";
            PasswordBox.Text = "";
            FullNameBox.Text = "";
            CodeBox.Text = "";
            RoleBox.SelectedIndex = 0;
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when raised by a button whose DataContext is a User, which is how a row
            // button identifies its user.
            if (sender is not Button b || b.DataContext is not User u) return;
            _editing = u;
            FormTitle.Text = "Uredi: " + u.Username;
            SaveButton.Content = "💾 Sačuvaj izmjenu";
            UsernameBox.Text = u.Username;
            PasswordBox.Text = u.Password;
            FullNameBox.Text = u.FullName;
            CodeBox.Text = u.LoginCode ?? "";
            // The role is matched case-insensitively against the combo item text; if none matches,
            // the previous role selection stays.
            foreach (var it in RoleBox.Items.OfType<ComboBoxItem>())
                if (string.Equals(it.Content?.ToString(), u.Role, StringComparison.OrdinalIgnoreCase))
                {
                    RoleBox.SelectedItem = it;
                    break;
                }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string username = UsernameBox.Text.Trim();
            string password = PasswordBox.Text.Trim();
            // Both fields are checked after trimming, so whitespace-only input is rejected.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                MessageBox.Show("Korisničko ime i lozinka su obavezni.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // With no role selected the user is saved as Konobar, and a blank login code is stored
            // as null rather than an empty string.
            string role = (RoleBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Konobar";
            string? code = string.IsNullOrWhiteSpace(CodeBox.Text) ? null : CodeBox.Text.Trim();

            if (_editing is null)
                UserRepository.Add(new User { Username = username, Password = password,
                    FullName = FullNameBox.Text.Trim(), Role = role, LoginCode = code });
            else
            {
                // Edits are applied to the bound User object itself and then persisted with
                // Update.
                _editing.Username = username;
                _editing.Password = password;
                _editing.FullName = FullNameBox.Text.Trim();
                _editing.Role = role;
                _editing.LoginCode = code;
                UserRepository.Update(_editing);
            }

            ResetForm();
            Load();
        }

        private void CancelEdit_Click(object sender, RoutedEventArgs e)
        {
            Grid.SelectedItem = null;
            ResetForm();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b || b.DataContext is not User u) return;
            // Any answer other than Yes leaves the user and the form untouched.
            if (MessageBox.Show($"Obrisati korisnika '{u.Username}'?", "Potvrda",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            UserRepository.Delete(u.UserId);
            ResetForm();
            Load();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
