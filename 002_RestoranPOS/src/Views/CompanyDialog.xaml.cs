/*
 * Shows a WPF settings window that reads company details and many string-keyed settings into its
 * controls on construction, then writes them back only when Save passes its checks. Settings are
 * stored as strings, and on/off flags are stored as "1" or "0". Some buttons act at once, before
 * Save: testing the Tring connection (which also stores its address), starting or stopping the API
 * server, retrying failed fiscalizations and reloading the printer lists. The one-way value
 * converters below each expose a static Instance for bindings; their ConvertBack throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using RestoranPOS.Models;
using RestoranPOS.Repositories;
using RestoranPOS.Services;
using RestoranPOS.Services.Api;

namespace RestoranPOS.Views
{
    public partial class CompanyDialog : Window
    {
        /// <summary>
        /// Fills every control from the repositories in sequence. The VAT list is preselected from
        /// the company's stored default rate, and the retry button label reflects how many
        /// fiscalizations currently stand as failed.
        /// </summary>
        public CompanyDialog()
        {
            InitializeComponent();
            var c = CompanyRepository.Get();
            NameBox.Text = c.Name;
            AddressBox.Text = c.Address;
            CityBox.Text = c.City;
            JibBox.Text = c.Jib;
            PdvBox.Text = c.PdvNumber;
            StoreBox.Text = c.StoreName;
            IbanBox.Text = c.Iban;
            BankNameBox.Text = c.BankName;
            // A missing key falls back to "1", so the box starts checked; any stored value other
            // than "1" leaves it unchecked.
            PdvObveznikCheck.IsChecked = SettingsRepository.Get("je_pdv_obveznik", "1") == "1";
            // The value is shown as stored; it is only parsed and range-checked in Save_Click.
            RokPlacanjaBox.Text = SettingsRepository.Get("rok_placanja_dana", "15");
            LoadVatRates(c.DefaultVatRate);
            LoadFiscalSettings();
            LoadLoginMode();
            UpdateRetryButtonLabel();
            LoadApiSettings();
            LoadKitchenSettings();
            AllowNegativeStockCheck.IsChecked = SettingsRepository.Get("dozvoli_minus_zalihu", "1") == "1";
        }

        private void LoadKitchenSettings()
        {
            // Defaults to "NAPLATOM" when the key is absent.
            string mode = SettingsRepository.Get("nacin_slanja_kuhinji", "NAPLATOM");
            foreach (System.Windows.Controls.ComboBoxItem item in KitchenModeBox.Items.OfType<System.Windows.Controls.ComboBoxItem>())
            {
                // Tags are compared case-insensitively; an item without a Tag yields null and
                // never matches.
                if (string.Equals(item.Tag?.ToString(), mode, StringComparison.OrdinalIgnoreCase))
                { KitchenModeBox.SelectedItem = item; break; }
            }
            // If no item's tag matches the stored mode, the first item is chosen so the box is
            // never left empty.
            if (KitchenModeBox.SelectedItem == null && KitchenModeBox.Items.Count > 0) KitchenModeBox.SelectedIndex = 0;

            // The printer lists are loaded before the saved names are assigned to Text.
            RefreshPrinterLists();
            KitchenPrinterBox.Text = SettingsRepository.Get("stampac_kuhinje", "");
            BarPrinterBox.Text = SettingsRepository.Get("stampac_sanka", "");
            SaljiKuhinjiCheck.IsChecked = SettingsRepository.Get("salji_kuhinji", "1") == "1";
            SaljiSankuCheck.IsChecked = SettingsRepository.Get("salji_sanku", "1") == "1";
        }

        private void RefreshPrinterLists()
        {
            // Both boxes share the same list instance.
            List<string> printers = KitchenPrintService.GetInstalledPrinters();
            KitchenPrinterBox.ItemsSource = printers;
            BarPrinterBox.ItemsSource = printers;
        }

        /// <summary>
        /// The current kitchen and bar printer names are captured before the lists are replaced and
        /// written back afterwards, so a refresh keeps the user's choices.
        /// </summary>
        private void RefreshPrinters_Click(object sender, RoutedEventArgs e)
        {
            string? k = KitchenPrinterBox.Text;
            string? b = BarPrinterBox.Text;
            RefreshPrinterLists();
            KitchenPrinterBox.Text = k;
            BarPrinterBox.Text = b;
        }

        private void LoadApiSettings()
        {
            // Defaults to "0", so the API stays disabled unless it was enabled and saved.
            ApiEnabledCheck.IsChecked = SettingsRepository.Get("api_enabled", "0") == "1";
            ApiPortBox.Text = SettingsRepository.Get("api_port", "5000");
            RefreshApiStatus();
        }

        private void RefreshApiStatus()
        {
            if (ApiServerService.IsRunning)
            {
                ApiStatusText.Text = "🟢 API server RADI.";
                ApiStatusText.Foreground = System.Windows.Media.Brushes.Green;
                // Entries containing "localhost" are dropped because a phone cannot reach them. If
                // the server is bound to a localhost entry and one network address, only the
                // network address is listed; if nothing remains, a warning text is shown instead.
                var lanAddresses = ApiServerService.BoundAddresses.Where(a => !a.Contains("localhost")).ToList();
                ApiAddressesText.Text = lanAddresses.Count > 0
                    ? "Adrese za telefon: " + string.Join("   |   ", lanAddresses)
                    : "Server radi samo lokalno (nije nađena mrežna adresa) - telefon se neće moći povezati preko Wi-Fi mreže.";
            }
            else
            {
                ApiStatusText.Text = "⚪ API server je zaustavljen.";
                ApiStatusText.Foreground = System.Windows.Media.Brushes.Gray;
                ApiAddressesText.Text = "";
            }
        }

        /// <summary>
        /// Always stops the server first, so unchecking and applying leaves it stopped, and
        /// applying with a new port restarts it. Nothing is persisted here; the checkbox and port
        /// are only saved by Save_Click.
        /// </summary>
        private void ApplyApiServer_Click(object sender, RoutedEventArgs e)
        {
            ApiServerService.Stop();
            if (ApiEnabledCheck.IsChecked == true)
            {
                // "80a", "0" and "70000" are all rejected; the server then stays stopped and the
                // status is refreshed to show that.
                if (!int.TryParse(ApiPortBox.Text.Trim(), out int port) || port <= 0 || port > 65535)
                {
                    MessageBox.Show("Unesite ispravan broj porta (1-65535).", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                    RefreshApiStatus();
                    return;
                }
                var (ok, msg) = ApiServerService.Start(port, true);
                if (!ok) MessageBox.Show(msg, "Greška pri pokretanju API servera", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            RefreshApiStatus();
        }

        /// <summary>
        /// Selects the rate whose percent is nearest to currentPercent. With rates 0, 17 and 25, a
        /// stored 18 selects 17 (distance 1 against 7); on a tie, OrderBy keeps list order, so the
        /// earlier rate wins. An empty list leaves nothing selected, which Save_Click then refuses.
        /// </summary>
        private void LoadVatRates(double currentPercent)
        {
            List<VatRate> rates = VatRateRepository.GetAll(true);
            VatRateBox.ItemsSource = rates;
            VatRate? closest = rates.OrderBy(r => Math.Abs(r.Percent - currentPercent)).FirstOrDefault();
            VatRateBox.SelectedItem = closest;
        }

        private void ManageVatRates_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to 17 when nothing is selected before the rates dialog opens.
            double previouslySelected = (VatRateBox.SelectedItem as VatRate)?.Percent ?? 17;
            var w = new VatRatesDialog { Owner = this };
            w.ShowDialog();
            // Osvježi listu (mogle su se dodati/obrisati stope) i zadrži odabir prema stvarno odabranoj stopi
            LoadVatRates(previouslySelected);
        }

        private void LoadFiscalSettings()
        {
            // Defaults to "NEMA"; that value, or an unmatched one, makes SelectByTag fall back to
            // the first item.
            string sistem = SettingsRepository.Get("fiskalni_sistem", "NEMA");
            SelectByTag(FiscalSystemBox, sistem);

            // These defaults are used only when the keys have never been saved.
            TringUrlBox.Text = SettingsRepository.Get("tring_http_adresa", "http://127.0.0.1:8085");
            TringOperatorBox.Text = SettingsRepository.Get("tring_operator", "0");
            TringPasswordBox.Text = SettingsRepository.Get("tring_lozinka", "0");

            UpdateFiscalPanels(sistem);
        }

        /// <summary>
        /// Matches item tags case-insensitively and falls back to the first item when none match,
        /// the same rule LoadKitchenSettings applies inline.
        /// </summary>
        private static void SelectByTag(System.Windows.Controls.ComboBox box, string tag)
        {
            foreach (System.Windows.Controls.ComboBoxItem item in box.Items.OfType<System.Windows.Controls.ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                { box.SelectedItem = item; return; }
            }
            if (box.Items.Count > 0) box.SelectedIndex = 0;
        }

        private void UpdateFiscalPanels(string sistem)
        {
            // The Tring panel is visible only for the exact tag "TRING"; any other system hides
            // it.
            PanelTring.Visibility = sistem == "TRING" ? Visibility.Visible : Visibility.Collapsed;
        }

        private void FiscalSystemBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // An item without a Tag, or no selection, is treated as "NEMA" and hides the panel.
            string sistem = (FiscalSystemBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "NEMA";
            UpdateFiscalPanels(sistem);
        }

        private void TestTringConnection_Click(object sender, RoutedEventArgs e)
        {
            // The typed address is written to settings before the test, so it stays stored even if
            // the dialog is later cancelled. Operator and password are not saved here.
            SettingsRepository.Set("tring_http_adresa", TringUrlBox.Text.Trim());
            TringTestResult.Text = "Provjeravam vezu...";
            TringTestResult.Foreground = System.Windows.Media.Brushes.Gray;

            (bool ok, string message) = TringUredjaj.TestVeze();
            TringTestResult.Text = message;
            // Green for success, orange-red for failure, with the message returned by the test
            // shown as is.
            TringTestResult.Foreground = ok ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.OrangeRed;
        }

        private void UpdateRetryButtonLabel()
        {
            // The button shows the count and is enabled only when at least one payment is waiting
            // for fiscalization.
            int count = PaymentRepository.GetFailedFiscal().Count;
            RetryFiscalButton.Content = count > 0 ? $"🔁 Pokušaj ponovo neuspjele fiskalizacije ({count})" : "🔁 Pokušaj ponovo neuspjele fiskalizacije";
            RetryFiscalButton.IsEnabled = count > 0;
        }

        /// <summary>
        /// Retries each failed payment one at a time, counting successes and failures; only the
        /// message from the last failure is kept. With 3 failed payments where 2 succeed, the text
        /// reads "Uspješno: 2, i dalje neuspješno: 1" followed by that error.
        /// </summary>
        private void RetryFiscal_Click(object sender, RoutedEventArgs e)
        {
            var failed = PaymentRepository.GetFailedFiscal();
            if (failed.Count == 0)
            {
                RetryFiscalResult.Text = "Nema neuspjelih fiskalizacija.";
                return;
            }

            int uspjesno = 0, ostalo = 0;
            string? zadnjaGreska = null;
            foreach (var f in failed)
            {
                (bool ok, _, string? poruka) = PaymentRepository.RetryFiscal(f.PaymentId);
                if (ok) uspjesno++;
                else { ostalo++; zadnjaGreska = poruka; }
            }

            RetryFiscalResult.Text = ostalo == 0
                ? $"Uspješno fiskalizirano: {uspjesno} od {failed.Count}."
                : $"Uspješno: {uspjesno}, i dalje neuspješno: {ostalo}. Posljednja greška: {zadnjaGreska}";
            RetryFiscalResult.Foreground = ostalo == 0 ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.OrangeRed;
            // The count is read from the repository again, so the label shows only the payments
            // that still fail.
            UpdateRetryButtonLabel();
        }

        private void LoadLoginMode()
        {
            // Only the exact value "KOD" selects code login; any other stored value selects
            // standard login.
            string mode = SettingsRepository.Get("nacin_prijave", "STANDARD");
            LoginCodeRadio.IsChecked = mode == "KOD";
            LoginStandardRadio.IsChecked = mode != "KOD";
        }

        /// <summary>
        /// Nothing is written until the name, VAT rate and Tring address checks all pass. The
        /// company record is saved first, then each setting in turn, and the dialog closes with a
        /// true result.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                MessageBox.Show("Unesite naziv firme.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (VatRateBox.SelectedItem is not VatRate selectedVat)
            {
                MessageBox.Show("Odaberite podrazumijevanu stopu PDV-a.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string fiskalniSistem = (FiscalSystemBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "NEMA";
            // The Tring address is required only when Tring is the chosen fiscal system.
            if (fiskalniSistem == "TRING" && string.IsNullOrWhiteSpace(TringUrlBox.Text))
            {
                MessageBox.Show("Unesite adresu Tring servisa.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var info = new CompanyInfo
            {
                Name = NameBox.Text.Trim(),
                Address = AddressBox.Text.Trim(),
                City = CityBox.Text.Trim(),
                Jib = JibBox.Text.Trim(),
                PdvNumber = PdvBox.Text.Trim(),
                StoreName = StoreBox.Text.Trim(),
                Iban = IbanBox.Text.Trim(),
                BankName = BankNameBox.Text.Trim(),
                DefaultVatRate = selectedVat.Percent
            };

            CompanyRepository.Save(info);

            SettingsRepository.Set("je_pdv_obveznik", PdvObveznikCheck.IsChecked == true ? "1" : "0");
            // Input that does not parse or is negative is replaced by 15: "abc" and "-3" both
            // store 15, while "0" is kept.
            if (!int.TryParse(RokPlacanjaBox.Text.Trim(), out int rokDana) || rokDana < 0) rokDana = 15;
            SettingsRepository.Set("rok_placanja_dana", rokDana.ToString());
            SettingsRepository.Set("fiskalni_sistem", fiskalniSistem);
            SettingsRepository.Set("tring_http_adresa", TringUrlBox.Text.Trim());
            SettingsRepository.Set("tring_operator", TringOperatorBox.Text.Trim());
            SettingsRepository.Set("tring_lozinka", TringPasswordBox.Text.Trim());
            SettingsRepository.Set("nacin_prijave", LoginCodeRadio.IsChecked == true ? "KOD" : "STANDARD");

            // A failed parse leaves 0, which becomes 5000, so "abc" stores 5000. Saving does not
            // start or stop the server; only ApplyApiServer_Click does.
            int.TryParse(ApiPortBox.Text.Trim(), out int apiPort);
            if (apiPort <= 0) apiPort = 5000;
            SettingsRepository.Set("api_enabled", ApiEnabledCheck.IsChecked == true ? "1" : "0");
            SettingsRepository.Set("api_port", apiPort.ToString());

            // An item without a Tag, or no selection, is stored as "NAPLATOM".
            string? kitchenMode = (KitchenModeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "NAPLATOM";
            SettingsRepository.Set("nacin_slanja_kuhinji", kitchenMode);
            SettingsRepository.Set("stampac_kuhinje", KitchenPrinterBox.Text.Trim());
            SettingsRepository.Set("stampac_sanka", BarPrinterBox.Text.Trim());
            SettingsRepository.Set("salji_kuhinji", SaljiKuhinjiCheck.IsChecked == true ? "1" : "0");
            SettingsRepository.Set("salji_sanku", SaljiSankuCheck.IsChecked == true ? "1" : "0");
            SettingsRepository.Set("dozvoli_minus_zalihu", AllowNegativeStockCheck.IsChecked == true ? "1" : "0");

            // The true result tells the caller that the data was saved; Cancel_Click returns false
            // and writes nothing.
            this.DialogResult = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }

    /// <summary>
    /// Only a boxed true shows the low-stock warning; false, null or any non-bool value shows "OK".
    /// </summary>
    public class LowStockConverter : IValueConverter
    {
        public static readonly LowStockConverter Instance = new();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => (value is bool b && b) ? "⚠ Niska zaliha" : "OK";
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Uses the same true-only rule as LowStockConverter: orange-red for low stock, green
    /// otherwise.
    /// </summary>
    public class LowStockBrushConverter : IValueConverter
    {
        public static readonly LowStockBrushConverter Instance = new();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => (value is bool b && b) ? System.Windows.Media.Brushes.OrangeRed : System.Windows.Media.Brushes.Green;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    // Pretvara heksadecimalni string (npr. "#FF8A00") u System.Windows.Media.Brush.
    public class HexToBrushConverter : IValueConverter
    {
        public static readonly HexToBrushConverter Instance = new();
        /// <summary>
        /// A non-string, empty or whitespace value, or any text ColorConverter cannot parse, gets
        /// the same gray brush (107, 114, 128). Named colors such as "Red" parse as well as hex
        /// codes.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string hex = value as string ?? "";
            if (string.IsNullOrWhiteSpace(hex)) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128));
            try
            {
                var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                return new System.Windows.Media.SolidColorBrush(color);
            }
            catch { return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128)); }
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    // Bira tamnu ili bijelu boju teksta prema osvjetljenosti pozadine (da tekst uvijek bude čitljiv na bojenom dugmetu).
    public class HexToTextBrushConverter : IValueConverter
    {
        public static readonly HexToTextBrushConverter Instance = new();
        /// <summary>
        /// Weights the red, green and blue channels by 0.299, 0.587 and 0.114 and scales the result
        /// to 0–1. For "#FF8A00", (0.299·255 + 0.587·138 + 0·0) / 255 ≈ 0.62, which is above 0.6
        /// and so gets the dark brush (17, 24, 39). Any value that fails to parse gets white.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string hex = value as string ?? "";
            try
            {
                var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                // Percepcijska osvjetljenost (luminance)
                double lum = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255.0;
                return lum > 0.6 ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 24, 39))
                                 : System.Windows.Media.Brushes.White;
            }
            catch { return System.Windows.Media.Brushes.White; }
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    // Pretvara putanju do slike u sliku za prikaz u dugmetu.
    public class ImagePathConverter : IValueConverter
    {
        public static readonly ImagePathConverter Instance = new();
        /// <summary>
        /// A non-string value is passed to ImageService.Load as null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => ImageService.Load(value as string);
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class BoolToVisibilityConverter : IValueConverter
    {
        public static readonly BoolToVisibilityConverter Instance = new();
        /// <summary>
        /// Only a boxed true becomes Visible; false, null and non-bool values collapse the element,
        /// so it takes no layout space.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool b && b ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
