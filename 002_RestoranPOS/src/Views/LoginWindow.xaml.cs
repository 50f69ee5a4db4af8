/*
 * Logs a user in either by username and password or by code alone, with the mode read once from
 * the nacin_prijave setting in the constructor, and on success replaces itself with MainWindow for
 * that user.
 */
using System.Windows;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Views
{
    public partial class LoginWindow : Window
    {
        // STANDARD = korisničko ime + lozinka, KOD = samo kod (Podaci firme → način prijave).
        private readonly bool _prijavaKodom;

        public LoginWindow()
        {
            InitializeComponent();
            // Any value other than KOD, or no value, means username and password.
            _prijavaKodom = SettingsRepository.Get("nacin_prijave", "STANDARD") == "KOD";
            StandardPanel.Visibility = _prijavaKodom ? Visibility.Collapsed : Visibility.Visible;
            CodePanel.Visibility = _prijavaKodom ? Visibility.Visible : Visibility.Collapsed;
            Loaded += (_, _) => { if (_prijavaKodom) CodeBox.Focus(); else UsernameBox.Focus(); };
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            User? user = _prijavaKodom
                ? UserRepository.LoginByCode(CodeBox.Password.Trim())
                : UserRepository.Login(UsernameBox.Text.Trim(), PasswordBox.Password);
            if (user == null)
            {
                MessageBox.Show(_prijavaKodom ? "Pogrešan kod." : "Pogrešno korisničko ime ili lozinka.",
                    "Prijava", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var main = new MainWindow(user);
            // MainWindow is set and shown before this window closes, so the application still has
            // an open main window when the login window goes away.
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }
    }
}
