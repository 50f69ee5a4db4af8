/*
 * Main shell window that keeps the logged-in user in a static property and swaps views into
 * MainContent. Navigation buttons are set by three refreshes: licence state, role, and archive
 * mode. Archive mode disables operational buttons rather than hiding them. Admin screens open as
 * modal dialogs, and takeaway opens as its own window. Logout clears the user, returns to the live
 * database and reopens the login window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Models;
using RestoranPOS.Data;
using RestoranPOS.Services;
using RestoranPOS.Views;

namespace RestoranPOS
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static and publicly readable, but set only in this class. It is null after logout.
        /// </summary>
        public static User? CurrentUser { get; private set; }

        public MainWindow(User loggedInUser)
        {
            InitializeComponent();

            CurrentUser = loggedInUser;
            UserInfoText.Text = $"{CurrentUser.FullName}\n({CurrentUser.Role})";

            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Order matters here. The licence refresh may make Purchases, Sync and YearEnd
                // visible, and the role refresh that follows hides them again for Konobar.
                // Reversing the two calls would re-show those buttons to that role.
                RefreshLicenceState();
                RefreshRoleBasedNav();
                RefreshArchiveState();
                // The tables view is the default screen. The handler is called directly with
                // synthetic event arguments.
                NavTables_Click(this, new RoutedEventArgs());
            }
            catch (Exception ex)
            {
                // On failure the window stays open, with whatever state the refreshes had reached.
                MessageBox.Show("Greška pri pripremi glavnog ekrana:\n\n" + ex, "RestoranPOS — greška", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void RefreshRoleBasedNav()
        {
            // The comparison is exact and case-sensitive. Any other role, or a null user, sees
            // every admin button.
            bool isKonobar = CurrentUser?.Role == "Konobar";
            var vis = isKonobar ? Visibility.Collapsed : Visibility.Visible;
            NavMenuItemsBtn.Visibility = vis;
            NavIngredientsBtn.Visibility = vis;
            NavArchiveBtn.Visibility = vis;
            NavUsersBtn.Visibility = vis;
            NavCompanyBtn.Visibility = vis;
            NavKomitentiBtn.Visibility = vis;

            // This block only collapses buttons and never makes them visible, so for other roles
            // the licence refresh decides these three buttons.
            if (isKonobar)
            {
                NavPurchasesBtn.Visibility = Visibility.Collapsed;
                NavSyncBtn.Visibility = Visibility.Collapsed;
                NavYearEndBtn.Visibility = Visibility.Collapsed;
            }
        }

        private void RefreshLicenceState()
        {
            var status = LicencaService.Status();
            // Soft and hard expiry hide the same buttons. Reports and the admin buttons are not
            // affected by licence state.
            bool expired = status is StatusLicence.IsteklaMeko or StatusLicence.IsteklaTvrdo;

            NavPurchasesBtn.Visibility = expired ? Visibility.Collapsed : Visibility.Visible;
            NavBooksBtn.Visibility = expired ? Visibility.Collapsed : Visibility.Visible;
            NavTkmBtn.Visibility = expired ? Visibility.Collapsed : Visibility.Visible;
            NavSyncBtn.Visibility = expired ? Visibility.Collapsed : Visibility.Visible;
            NavYearEndBtn.Visibility = expired ? Visibility.Collapsed : Visibility.Visible;

            // An unactivated licence shows the banner even when the status is Ok. That case then
            // takes the Ok colour pair.
            bool showBanner = !LicencaService.JeAktivirano || status != StatusLicence.Ok;
            LicenceBanner.Visibility = showBanner ? Visibility.Visible : Visibility.Collapsed;
            if (!showBanner) return;

            LicenceBannerText.Text = LicencaService.Poruka();

            // Ok and UskoroIstice each get their own pair, and every other status falls through to
            // the third pair.
            var (bg, fg) = status switch
            {
                StatusLicence.Ok           => ("#EFF6FF", "#1D4ED8"),
                StatusLicence.UskoroIstice => ("#FEF3C7", "#92400E"),
                _                          => ("#FEE2E2", "#991B1B"),
            };
            // ConvertFromString returns an object, so it is cast to Color before building the
            // brush.
            LicenceBanner.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bg));
            LicenceBannerText.Foreground = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fg));
        }

        // Prikazuje banner "gledaš arhivu" i onemogućava operativne ekrane (prodaja,
        // rezervacije, nabavke, zaključenje godine) dok je Database.IsViewingArchive true.
        private void RefreshArchiveState()
        {
            bool viewing = Database.IsViewingArchive;
            ArchiveBanner.Visibility = viewing ? Visibility.Visible : Visibility.Collapsed;
            if (viewing)
                ArchiveBannerText.Text = $"📁 GLEDAŠ ARHIVU ({Database.ArchiveLabel}) — samo za pregled, prodaja/kalkulacije su onemogućene.";

            // Disabled rather than hidden. Purchases and YearEnd may already be collapsed by the
            // licence or role refresh.
            NavTablesBtn.IsEnabled = !viewing;
            NavTakeawayBtn.IsEnabled = !viewing;
            NavReservationsBtn.IsEnabled = !viewing;
            NavPurchasesBtn.IsEnabled = !viewing;
            NavYearEndBtn.IsEnabled = !viewing;
        }

        private void ReturnToLive_Click(object sender, RoutedEventArgs e)
        {
            // After switching to live, the banner and buttons are refreshed and the tables view is
            // rebuilt so no archive-backed view stays on screen.
            Database.SwitchToLive();
            RefreshArchiveState();
            NavTables_Click(sender, e);
        }

        /// <summary>
        /// Each navigation creates a new view instance and drops the previous one.
        /// </summary>
        private void NavTables_Click(object sender, RoutedEventArgs e)       => MainContent.Content = new TablesView();

        private void NavTakeaway_Click(object sender, RoutedEventArgs e)
        {
            // The button is already disabled in archive mode, but the handler checks again on its
            // own.
            if (Database.IsViewingArchive)
            {
                MessageBox.Show("Ponesi/Dostava nije dostupno dok se gleda arhiva.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Ovaj ekran NIJE dio MainWindow sadržaja — radi kao samostalan prozor, a MainWindow ostaje otvoren.
            new TakeawayQueueWindow().Show();
        }

        private void NavReservations_Click(object sender, RoutedEventArgs e) => MainContent.Content = new ReservationsView();
        private void NavMenuItems_Click(object sender, RoutedEventArgs e)    => MainContent.Content = new MenuItemsView();
        private void NavIngredients_Click(object sender, RoutedEventArgs e)  => MainContent.Content = new IngredientsView();
        private void NavPurchases_Click(object sender, RoutedEventArgs e)    => MainContent.Content = new PurchasesView();
        private void NavBooks_Click(object sender, RoutedEventArgs e)        => MainContent.Content = new BooksView();
        private void NavTkm_Click(object sender, RoutedEventArgs e)          => MainContent.Content = new TkmView();

        // Admin dijaloge otvaramo kao modalne prozore (nisu dio sadržaja u MainContent).
        private void NavUsers_Click(object sender, RoutedEventArgs e)        => new UsersDialog { Owner = this }.ShowDialog();
        /// <summary>
        /// Owner is set so the modal dialog stays tied to this window.
        /// </summary>
        private void NavKomitenti_Click(object sender, RoutedEventArgs e)    => new SupplierDialog { Owner = this }.ShowDialog();
        private void NavCompany_Click(object sender, RoutedEventArgs e)      => new CompanyDialog { Owner = this }.ShowDialog();

        private void NavSync_Click(object sender, RoutedEventArgs e)         => new SyncDialog { Owner = this }.ShowDialog();

        private void NavArchive_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ArchiveBrowserDialog { Owner = this };
            dlg.ShowDialog();
            // OpenedArchive is true only when the dialog switched the database. The content ends
            // on ReportsView.
            if (dlg.OpenedArchive)
            {
                RefreshArchiveState();
                NavTables_Click(sender, e);
                MainContent.Content = new ReportsView();
            }
        }

        private void NavYearEnd_Click(object sender, RoutedEventArgs e)
        {
            if (Database.IsViewingArchive)
            {
                MessageBox.Show("Vrati se na tekuću bazu prije zaključenja godine.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            new YearEndDialog { Owner = this }.ShowDialog();
            // The tables view is reloaded after the dialog closes, whatever its outcome.
            NavTables_Click(sender, e);
        }

        private void NavReports_Click(object sender, RoutedEventArgs e)      => MainContent.Content = new ReportsView();

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            CurrentUser = null;
            // CurrentUser is cleared first, then the database is forced back to live before the
            // next login.
            Database.SwitchToLive(); // ne puštaj sljedećeg korisnika u arhivu sljedeće sesije
            var loginWindow = new LoginWindow();
            // The login window becomes the application's main window and is shown before this one
            // closes, so an open window always remains.
            Application.Current.MainWindow = loginWindow;
            loginWindow.Show();
            this.Close();
        }
    }
}
