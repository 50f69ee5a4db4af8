/*
 * A WPF reports screen that reads sales totals, per-waiter sales and a list of paid receipts for a
 * date range from the repositories, and drives fiscal-device commands. Any reload starts in
 * ShowReport_Click, which fills the summary grids and text fields and then rebuilds the receipt
 * list. The receipt list is held unfiltered in _receipts, and the grid shows a filtered copy. That
 * copy depends on the unpaid-only check box and the client (komitent) box. Every action that
 * changes a receipt ends by calling ShowReport_Click, so totals, rows and the client list always
 * come from fresh repository data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Repositories;
using RestoranPOS.Services;

namespace RestoranPOS.Views
{
    // Jedna linija u blagajničkom izvještaju (jedan račun).
    public class ReceiptRow
    {
        /// <summary>
        /// Both ids are kept so that actions on the row can fetch the payment and its order
        /// separately.
        /// </summary>
        public int PaymentId { get; set; }
        public int OrderId { get; set; }
        public string PaidAt { get; set; } = "";
        public string TableName { get; set; } = "";
        public string UserName { get; set; } = "";
        /// <summary>
        /// Amount comes from the payment, not from the order.
        /// </summary>
        public double Amount { get; set; }
        public string Method { get; set; } = "";
        public string FiscalNumber { get; set; } = "";
        public string FiscalStatus { get; set; } = "";
        /// <summary>
        /// When true, StornoSelected_Click refuses to cancel the receipt a second time.
        /// </summary>
        public bool Storniran { get; set; }
        public string StornoLabel => Storniran ? "DA" : "";
        /// <summary>
        /// A null client id makes PrintA4Invoice_Click offer client assignment instead of printing.
        /// </summary>
        public int? KomitentId { get; set; }
        public string KomitentName { get; set; } = "";

        /// <summary>
        /// Only meaningful for "Virman" rows; MarkPaid_Click and the unpaid filter both check
        /// Method first.
        /// </summary>
        public bool Uplaceno { get; set; }
        // Gotovina/Kartica su uvijek "u novcu" u trenutku naplate → uvijek Da.
        // Samo Virman može ostati neplaćen - prikaži to jasno.
        public string UplacenoLabel => Method == "Virman" ? (Uplaceno ? "Da" : "⚠ NE") : "—";
    }

    // Izvještaji: prodaja po datumima/artiklima/konobarima, X-izvještaj.
    public partial class ReportsView : UserControl
    {
        /// <summary>
        /// The default range runs from the first day of the current month to today, and the report
        /// loads at once. The constructor runs before the control is loaded, so the Filter_Changed
        /// handlers ignore selection changes made here.
        /// </summary>
        public ReportsView()
        {
            InitializeComponent();
            FromDate.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            ToDate.SelectedDate = DateTime.Today;
            ShowReport_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Both dates go to the repositories as yyyy-MM-dd strings. An empty From falls back to
        /// seven days before today, and an empty To falls back to today.
        /// </summary>
        private string From => (FromDate.SelectedDate ?? DateTime.Today.AddDays(-7)).ToString("yyyy-MM-dd");
        private string To => (ToDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");

        /// <summary>
        /// Reads both range strings once, so every query below uses the same dates. The receipt
        /// list is rebuilt last, which also refreshes the client filter choices for the new range.
        /// </summary>
        private void ShowReport_Click(object sender, RoutedEventArgs e)
        {
            var from = From;
            var to = To;
            ReportGrid.ItemsSource = ReportRepository.GetSalesReport(from, to);
            CashierGrid.ItemsSource = ReportRepository.GetSalesByUser(from, to);

            var revenue = ReportRepository.GetTotalRevenue(from, to);
            var (count, avg) = ReportRepository.GetOrderStats(from, to);
            int storno = ReportRepository.GetStorniranoCount(from, to);
            var (cash, card) = ReportRepository.GetRevenueByMethod(from, to);

            TotalRevenueText.Text = revenue.ToString("0.00");
            OrdersCountText.Text = count.ToString();
            StornoCountText.Text = storno.ToString();
            AvgOrderText.Text = avg.ToString("0.00");
            CashText.Text = cash.ToString("0.00");
            CardText.Text = card.ToString("0.00");

            LoadReceipts(from, to);
        }

        /// <summary>
        /// Sets both pickers to today and reruns the normal database report; nothing is sent to the
        /// fiscal device here.
        /// </summary>
        private void XReportToday_Click(object sender, RoutedEventArgs e)
        {
            FromDate.SelectedDate = DateTime.Today;
            ToDate.SelectedDate = DateTime.Today;
            ShowReport_Click(sender, e);
        }

        // ---------- Blagajnički izvještaj (računi) ----------

        private List<ReceiptRow> _receipts = new();

        /// <summary>
        /// Replaces _receipts with one ReceiptRow per record from PaymentRepository.GetForPeriod,
        /// so the grid can be filtered again without a new query. The client list must be rebuilt
        /// before filtering, because the filter reads its current selection.
        /// </summary>
        private void LoadReceipts(string from, string to)
        {
            var raw = PaymentRepository.GetForPeriod(from, to);
            _receipts = raw.Select(x => new ReceiptRow
            {
                PaymentId = x.Payment.PaymentId,
                OrderId = x.Order.OrderId,
                PaidAt = x.Payment.PaidAt,
                TableName = x.Order.TableName,
                UserName = x.WaiterName,
                Amount = x.Payment.Amount,
                Method = x.Payment.Method,
                FiscalNumber = x.Payment.FiscalNumber,
                FiscalStatus = x.Payment.FiscalStatus,
                Storniran = x.Order.Storniran,
                KomitentId = x.Order.KomitentId,
                KomitentName = x.Order.KomitentName,
                Uplaceno = x.Payment.Uplaceno
            }).ToList();

            RefreshKomitentFilterList();
            ApplyReceiptFilters();
        }

        /// <summary>
        /// Rebuilds the client choices from the loaded receipts only: names are blank-skipped,
        /// de-duplicated and sorted, with "Svi komitenti" first as the no-filter choice. The
        /// earlier selection is kept only if that name still appears. For example, if the previous
        /// client has no receipts in the new range, the box falls back to "Svi komitenti".
        /// </summary>
        private void RefreshKomitentFilterList()
        {
            var previous = KomitentFilterBox.SelectedItem as string;
            var distinct = _receipts.Where(r => !string.IsNullOrWhiteSpace(r.KomitentName))
                                    .Select(r => r.KomitentName).Distinct().OrderBy(x => x).ToList();
            distinct.Insert(0, "Svi komitenti");
            KomitentFilterBox.ItemsSource = distinct;
            KomitentFilterBox.SelectedItem = previous != null && distinct.Contains(previous) ? previous : "Svi komitenti";
        }

        /// <summary>
        /// Both filters combine with AND. With "only unpaid" checked and client "A" selected, only
        /// Virman rows of client A that are not marked paid remain. The sentinel "Svi komitenti" or
        /// an empty selection means no client filter.
        /// </summary>
        private void ApplyReceiptFilters()
        {
            IEnumerable<ReceiptRow> filtered = _receipts;
            if (OnlyUnpaidCheck.IsChecked == true)
                filtered = filtered.Where(r => r.Method == "Virman" && !r.Uplaceno);
            var komitent = KomitentFilterBox.SelectedItem as string;
            if (!string.IsNullOrWhiteSpace(komitent) && komitent != "Svi komitenti")
                filtered = filtered.Where(r => r.KomitentName == komitent);
            ReceiptsGrid.ItemsSource = filtered.ToList();
        }

        /// <summary>
        /// The IsLoaded guard keeps the check box from filtering before the constructor has loaded
        /// any data.
        /// </summary>
        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            ApplyReceiptFilters();
        }

        /// <summary>
        /// A separate overload because the client box raises SelectionChangedEventArgs, while the
        /// check box uses RoutedEventArgs.
        /// </summary>
        private void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            ApplyReceiptFilters();
        }

        // ---------- Fiskalni izvještaji / uređaj (X, Z, periodični, depoziti) ----------

        private static bool FiscalDeviceReady(out string poruka)
        {
            // Readiness only means a fiscal system other than the default "NEMA" is set. Device
            // reachability is not checked here, so communication errors show up in the callers'
            // catch blocks.
            if (SettingsRepository.Get("fiskalni_sistem", "NEMA") == "NEMA")
            {
                poruka = "Fiskalni sistem nije podešen. Idi na Podaci firme → Fiskalna kasa i odaberi sistem (npr. TRING).";
                return false;
            }
            poruka = "";
            return true;
        }

        /// <summary>
        /// The X cross-section goes to the device only. Any exception becomes text in
        /// DeviceStatusText, not a dialog.
        /// </summary>
        private void DeviceX_Click(object sender, RoutedEventArgs e)
        {
            if (!FiscalDeviceReady(out var poruka)) { DeviceStatusText.Text = poruka; return; }
            try { TringUredjaj.PresjekStanjaX(); DeviceStatusText.Text = "Presjek stanja (X) je poslan na kasu."; }
            catch (Exception ex) { DeviceStatusText.Text = "Greška: " + ex.Message; }
        }

        /// <summary>
        /// The Z report closes the fiscal day permanently, so the user must confirm first. Choosing
        /// No or closing the box sends nothing.
        /// </summary>
        private void DeviceZ_Click(object sender, RoutedEventArgs e)
        {
            if (!FiscalDeviceReady(out var poruka)) { DeviceStatusText.Text = poruka; return; }
            if (MessageBox.Show("Zaključenje dana (Z) trajno zatvara fiskalni dan na uređaju i ne može se ponoviti.\nUradi ovo samo na kraju radnog dana. Nastaviti?",
                "Potvrda", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try { TringUredjaj.DnevniIzvjestajZ(); DeviceStatusText.Text = "Dnevni izvještaj (Z) je uspješno izvršen."; }
            catch (Exception ex) { DeviceStatusText.Text = "Greška: " + ex.Message; }
        }

        /// <summary>
        /// The device range ends at the last second of the To day. For example, To = 5.3.2024
        /// becomes 5.3.2024 23:59:59, so the whole final day is included. The start stays at
        /// midnight of the From date, and empty pickers fall back to today.
        /// </summary>
        private void DevicePeriodic_Click(object sender, RoutedEventArgs e)
        {
            if (!FiscalDeviceReady(out var poruka)) { DeviceStatusText.Text = poruka; return; }
            try
            {
                var od = FromDate.SelectedDate ?? DateTime.Today;
                var doDatuma = (ToDate.SelectedDate ?? DateTime.Today).AddDays(1).AddSeconds(-1);
                TringUredjaj.PeriodicniIzvjestaj(od, doDatuma);
                DeviceStatusText.Text = $"Periodični izvještaj ({od:d.M.yyyy} – {doDatuma:d.M.yyyy}) je poslan na kasu.";
            }
            catch (Exception ex) { DeviceStatusText.Text = "Greška: " + ex.Message; }
        }

        /// <summary>
        /// The amount is sent only if the dialog returns true. The amount itself comes from
        /// AmountInputDialog.
        /// </summary>
        private void DepositIn_Click(object sender, RoutedEventArgs e)
        {
            if (!FiscalDeviceReady(out var poruka)) { DeviceStatusText.Text = poruka; return; }
            var dialog = new AmountInputDialog("Iznos unosa depozita (gotovina)")
            { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true) return;
            try { TringUredjaj.UnosNovca(dialog.Amount); DeviceStatusText.Text = $"Unos depozita {dialog.Amount:0.00} je proknjižen na kasi."; }
            catch (Exception ex) { DeviceStatusText.Text = "Greška: " + ex.Message; }
        }

        /// <summary>
        /// Same flow as DepositIn_Click, but the amount is paid out of the device.
        /// </summary>
        private void DepositOut_Click(object sender, RoutedEventArgs e)
        {
            if (!FiscalDeviceReady(out var poruka)) { DeviceStatusText.Text = poruka; return; }
            var dialog = new AmountInputDialog("Iznos isplate depozita (gotovina)")
            { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true) return;
            try { TringUredjaj.PovratNovca(dialog.Amount); DeviceStatusText.Text = $"Isplata depozita {dialog.Amount:0.00} je proknjižena na kasi."; }
            catch (Exception ex) { DeviceStatusText.Text = "Greška: " + ex.Message; }
        }

        /// <summary>
        /// Null when no row is selected. Every receipt action checks this and shows the same
        /// "select a receipt" notice.
        /// </summary>
        private ReceiptRow? SelectedReceipt() => ReceiptsGrid.SelectedItem as ReceiptRow;

        /// <summary>
        /// Already-cancelled receipts are rejected before the confirmation dialog. After the
        /// StornoOrder call, the report reloads even if it failed or threw.
        /// </summary>
        private void StornoSelected_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedReceipt();
            if (row == null) { MessageBox.Show("Odaberite račun iz liste.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (row.Storniran) { MessageBox.Show("Ovaj račun je već storniran.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            if (MessageBox.Show($"Stornirati račun #{row.OrderId} (sto {row.TableName}, {row.Amount:0.00})?\n\n" +
                $"Zalihe će biti vraćene, TKM knjiženje poništeno, a ako je račun bio fiskaliziran, pokušaće se storno i na fiskalnom uređaju.",
                "Potvrda storna", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                // A false ok makes the dialog tell the user that the system cancellation went
                // through but the device cancellation did not, and shows the returned message.
                var (ok, _, poruka) = OrderRepository.StornoOrder(row.OrderId, "Storno iz izvještaja");
                if (!ok) MessageBox.Show("Račun je storniran u sistemu, ali storno na fiskalnom uređaju NIJE uspio:\n" + poruka +
                    "\n\nPokušaj ponovo iz Postavki (Podaci firme).", "Djelimično uspješno", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex) { MessageBox.Show("Greška pri stornu: " + ex.Message, "Greška", MessageBoxButton.OK, MessageBoxImage.Error); }

            ShowReport_Click(sender, e);
        }

        private void FiscalizeSelected_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedReceipt();
            if (row == null) { MessageBox.Show("Odaberite račun iz liste.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // A true result with an empty number is shown as fiscalization not being needed. A
            // false result shows the returned message as a warning.
            var (ok, broj, poruka) = PaymentRepository.RetryFiscal(row.PaymentId);
            MessageBox.Show(ok ? (string.IsNullOrEmpty(broj) ? "Fiskalizacija nije potrebna (sistem: NEMA)." : "Fiskalizovano. Broj: " + broj)
                               : "Fiskalizacija nije uspjela: " + poruka,
                ok ? "Uspjeh" : "Greška", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            ShowReport_Click(sender, e);
        }

        /// <summary>
        /// Order and payment are fetched again by id rather than built from the grid row, so the
        /// preview uses current stored data.
        /// </summary>
        private void ShowReceipt_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedReceipt();
            if (row == null) { MessageBox.Show("Odaberite račun iz liste.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var order = OrderRepository.GetById(row.OrderId);
            var payment = PaymentRepository.GetById(row.PaymentId);
            if (order == null || payment == null) { MessageBox.Show("Račun nije nađen.", "Greška", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            var flow = PrintService.BuildReceipt(order, payment, order.Items.ToList());
            PrintPreviewWindow.Show(Window.GetWindow(this), flow, $"Račun #{order.OrderId}");
        }

        /// <summary>
        /// The report reloads only if the dialog reports a change, so cancelling it costs no
        /// queries.
        /// </summary>
        private void AssignKomitent_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedReceipt();
            if (row == null) { MessageBox.Show("Odaberite račun iz liste.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            var dialog = new PickKomitentDialog(row.OrderId, row.KomitentId) { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
            if (dialog.Changed)
                ShowReport_Click(sender, e);
        }

        /// <summary>
        /// An A4 invoice needs a client. Without one, the user can assign a client, but the method
        /// returns without printing, so the user must click print again.
        /// </summary>
        private void PrintA4Invoice_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedReceipt();
            if (row == null) { MessageBox.Show("Odaberite račun iz liste.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (row.KomitentId == null)
            {
                if (MessageBox.Show("Ovaj račun nema dodijeljenog komitenta - A4 faktura mora biti na ime firme.\n\nDodijeliti komitenta sada?",
                    "Nema komitenta", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    AssignKomitent_Click(sender, e);
                }
                return;
            }

            var order = OrderRepository.GetById(row.OrderId);
            var payment = PaymentRepository.GetById(row.PaymentId);
            // The client is looked up among all suppliers by SupplierId. If it is missing, the
            // same not-found error is shown as for a missing order or payment.
            var komitent = SupplierRepository.GetAll().FirstOrDefault(k => k.SupplierId == row.KomitentId.Value);
            if (order == null || payment == null || komitent == null)
            { MessageBox.Show("Račun ili komitent nisu nađeni.", "Greška", MessageBoxButton.OK, MessageBoxImage.Error); return; }

            var flow = PrintService.BuildA4Invoice(order, payment, order.Items.ToList(), komitent, MainWindow.CurrentUser?.FullName);
            PrintPreviewWindow.Show(Window.GetWindow(this), flow, $"Faktura #{order.OrderId} — {komitent.Name}");
        }

        /// <summary>
        /// Toggles the paid flag of a Virman receipt in both directions, so a second click marks it
        /// unpaid again. Other payment methods are refused with a notice.
        /// </summary>
        private void MarkPaid_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedReceipt();
            if (row == null) { MessageBox.Show("Odaberite račun iz liste.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (row.Method != "Virman")
            {
                MessageBox.Show("Ova opcija je samo za Virman - Gotovina/Kartica su već uplaćeni u trenutku naplate.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var setTo = !row.Uplaceno;
            PaymentRepository.SetUplaceno(row.PaymentId, setTo);
            ShowReport_Click(sender, e);
        }
    }
}
