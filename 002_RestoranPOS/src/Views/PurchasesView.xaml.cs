/*
 * Drives the purchase calculation (kalkulacija) entry screen, where a user picks a supplier, adds
 * ingredient lines with quantity, invoice price, dependent cost, RUC and VAT, and then saves or
 * prints the calculation. Choosing an article pre-fills its fields from the last calculation that
 * included it, or from the article itself. The retail (MP) price and the RUC field are computed
 * from each other through PurchaseItem, and the _updatingFields flag stops these programmatic
 * writes from triggering the opposite calculation. Lines build up in an observable collection
 * whose changes refresh the totals. Saving either books a new purchase or, after loading one from
 * history, books it as a correction of the stored one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Models;
using RestoranPOS.Repositories;
using RestoranPOS.Services;

namespace RestoranPOS.Views
{
    public partial class PurchasesView : UserControl
    {
        /// <summary>
        /// Lines of the calculation being edited; the grid binds to this collection and its
        /// CollectionChanged handler recomputes the totals, so adding, removing or clearing lines
        /// refreshes the sums.
        /// </summary>
        private readonly ObservableCollection<PurchaseItem> _currentItems = new();
        /// <summary>
        /// Set while code writes into the input fields, so the change handlers return at once
        /// instead of recomputing MP from RUC or RUC from MP in a loop.
        /// </summary>
        private bool _updatingFields = false;

        // Brojevi se čitaju sa decimalnom tačkom ili zarezom, nezavisno od jezika sistema;
        // zarez iza tačke je decimalni, a tačka razdvaja hiljade (1.234,56).

        private static bool TryNum(string? text, out double value)
        {
            // If the last comma comes after the last dot, dots are taken as thousands separators
            // and the comma as the decimal point: "1.234,56" becomes "1234,56" and then "1234.56".
            // "12,5" gives 12.5, while "1,234.56" stays as it is and parses to 1234.56. Empty or
            // null text fails to parse.
            text = (text ?? "").Trim();
            if (text.LastIndexOf(',') > text.LastIndexOf('.')) text = text.Replace(".", "").Replace(',', '.');
            return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Unparsable text counts as 0. The draft preview uses this, while AddItem_Click validates
        /// quantity and price separately before a line is added.
        /// </summary>
        private static double Num(string? text) => TryNum(text, out var v) ? v : 0;

        // Lista artikala učitana u combo (za filtriranje po šifri)
        private List<Ingredient> _svaRoba = new();

        // Ispravka kalkulacije: ako je != null, Snimi radi IZMJENU: stara se knjiži kao
        // storno (poništenje), a isti broj kalkulacije i sve izmjenjene stavke kao nova.
        private int? _editingPurchaseId;
        /// <summary>
        /// Guards the search handler against re-entry while it replaces the article combo's items
        /// and selection.
        /// </summary>
        private bool _filtriranjeUToku = false;

        public PurchasesView()
        {
            InitializeComponent();
            // The VAT rates must load before LoadCombos, because selecting the first article runs
            // IngredientBox_SelectionChanged, which looks up rates in VatRateBox.
            LoadVatRates();
            LoadCombos();
            ItemsGrid.ItemsSource = _currentItems;
            _currentItems.CollectionChanged += (_, _) => UpdateTotals();
            DateBox.SelectedDate = DateTime.Today;
            // Proposes the next free calculation number for a new purchase. LoadForEditing
            // overwrites it with the stored number.
            CalcNumberBox.Text = PurchaseRepository.GetNextCalcNumber();
            UpdateTotals();
        }

        private void LoadVatRates()
        {
            var rates = VatRateRepository.GetAll(true);
            VatRateBox.ItemsSource = rates;
            // Predlog: stopa koja je u postavkama objekta kao osnovna.
            var company = CompanyRepository.Get();
            // Picks the rate whose percent is within 0.01 of the company's default rate, for
            // example 17.0 when the default is 17. Otherwise it takes the first rate, and with no
            // rates nothing is selected.
            var def = rates.FirstOrDefault(r => Math.Abs(r.Percent - company.DefaultVatRate) < 0.01)
                      ?? rates.FirstOrDefault();
            if (def != null) VatRateBox.SelectedItem = def;
        }

        private void LoadCombos(int? selectSupplierId = null)
        {
            var suppliers = SupplierRepository.GetAll();
            SupplierBox.ItemsSource = suppliers;
            if (selectSupplierId.HasValue)
            {
                var s = suppliers.FirstOrDefault(s => s.SupplierId == selectSupplierId.Value);
                if (s != null) SupplierBox.SelectedItem = s;
            }
            if (SupplierBox.SelectedItem == null && suppliers.Count > 0)
                SupplierBox.SelectedIndex = 0;

            // Remembers the selected article by ID, because the reloaded list holds new objects.
            // The full list also goes into _svaRoba, so any search filter is dropped on reload.
            var keep = (IngredientBox.SelectedItem as Ingredient)?.IngredientId;
            var items = IngredientRepository.GetAll(null, null);
            _svaRoba = items;
            IngredientBox.ItemsSource = items;
            if (keep.HasValue)
            {
                var i = items.FirstOrDefault(i => i.IngredientId == keep.Value);
                if (i != null) IngredientBox.SelectedItem = i;
            }
            if (IngredientBox.SelectedItem == null && items.Count > 0)
                IngredientBox.SelectedIndex = 0;
        }

        // Dodaj dobavljača — otvara formu; nakon snimanja bira ga
        private void ManageSuppliers_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SupplierDialog { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
            // Preselects the supplier the dialog reports as last added. If the supplier combo is
            // left without a selection, the first supplier is chosen.
            LoadCombos(dialog.LastAddedSupplierId);
        }

        // ─── Stavka ───
        private PurchaseItem BuildDraftItem()
        {
            var ing = IngredientBox.SelectedItem as Ingredient;
            var vat = VatRateBox.SelectedItem as VatRate;
            // Builds a line from whatever is in the form. With no article the ID is 0 and the type
            // is "Materijal", and with no VAT rate it falls back to 17 with no rate ID.
            return new PurchaseItem
            {
                IngredientId = ing?.IngredientId ?? 0,
                IngredientName = ing?.Name ?? "",
                Code = ing?.Code,
                Barcode = ing?.Barcode,
                Unit = ing?.Unit ?? "",
                ArticleType = ing?.ArticleType ?? "Materijal",
                Quantity = Num(QtyBox.Text),
                UnitPrice = Num(PriceBox.Text),
                DependentCost = Num(DependentCostBox.Text),
                RucPercent = Num(RucBox.Text),
                VatRate = vat?.Percent ?? 17,
                VatRateId = vat?.VatRateId,
            };
        }

        // Bira stopu PDV-a po ID-u iz kataloga stopa, a ako je nema — najbližu po procentu.
        private void SelectVatRate(int? vatRateId, double percent)
        {
            var rates = VatRateBox.ItemsSource as List<VatRate>;
            if (rates == null || rates.Count == 0) return;
            var match = vatRateId.HasValue
                ? rates.Find(r => r.VatRateId == vatRateId.Value)
                : null;
            // If there is no ID match, it takes the rate nearest in percent: 16.9 against rates 0
            // and 17 picks 17. On a tie, the stable OrderBy keeps the rate that comes first in the
            // list.
            match ??= rates.OrderBy(r => Math.Abs(r.Percent - percent)).FirstOrDefault();
            VatRateBox.SelectedItem = match;
        }

        // Pretraga artikla po šifri ili nazivu (filtrira listu dok se kuca)
        private void IngredientSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_filtriranjeUToku) return;
            var t = IngredientSearchBox.Text?.Trim() ?? "";
            _filtriranjeUToku = true;
            try
            {
                // Matches the typed text anywhere in the code or name, ignoring case. Empty text
                // restores the full list.
                var filtrirano = string.IsNullOrEmpty(t)
                    ? _svaRoba
                    : _svaRoba.Where(i => (!string.IsNullOrWhiteSpace(i.Code) &&
                        i.Code.Contains(t, StringComparison.OrdinalIgnoreCase))
                        || (!string.IsNullOrWhiteSpace(i.Name) &&
                        i.Name.Contains(t, StringComparison.OrdinalIgnoreCase))).ToList();
                IngredientBox.ItemsSource = filtrirano;
                if (filtrirano.Count > 0)
                {
                    // Selecting the first match runs IngredientBox_SelectionChanged, so its price
                    // suggestion appears while the user types. The dropdown opens only when there
                    // is a search text and more than one match.
                    IngredientBox.SelectedItem = filtrirano[0];
                    IngredientBox.IsDropDownOpen = !string.IsNullOrEmpty(t) && filtrirano.Count > 1;
                }
            }
            finally { _filtriranjeUToku = false; }
        }

        // Enter u pretrazi — odmah na količinu
        private void IngredientSearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                QtyBox.Focus();
                QtyBox.SelectAll();
                e.Handled = true;
            }
        }

        // Enter u količini — odmah na cijenu
        private void QtyBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                PriceBox.Focus();
                PriceBox.SelectAll();
                e.Handled = true;
            }
        }

        // Enter u cijeni — dodaje stavku i vraća fokus na pretragu (spremno za sljedeću)
        private void PriceBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Adds the line. The search box is cleared even when validation only showed a
                // warning, and the empty text then restores the full list and selects its first
                // article.
                AddItem_Click(sender, e);
                IngredientSearchBox.Text = "";   // spremno za sljedeću šifru
                IngredientSearchBox.Focus();
                e.Handled = true;
            }
        }

        // ─── Predlog cijene iz POSLJEDNJE kalkulacije (MP se NE nasljeđuje: prvo se računa iz RUC-a) ───
        private void IngredientBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(IngredientBox.SelectedItem is Ingredient ing)) return;
            // Looks up the latest calculation for this article. Its prices, RUC and VAT are
            // offered as defaults, but its MP price is not.
            var last = PurchaseRepository.GetLastPriceInfo(ing.IngredientId);
            // Several fields are written below, so the guard keeps each write from recomputing MP.
            // MP is recomputed once after the guard is cleared.
            _updatingFields = true;
            try
            {
                if (last.Found)
                {
                    PriceBox.Text = last.UnitPrice.ToString("0.00", CultureInfo.InvariantCulture);
                    DependentCostBox.Text = last.DependentCost.ToString("0.00", CultureInfo.InvariantCulture);
                    RucBox.Text = last.RucPercent.ToString("0.##", CultureInfo.InvariantCulture);
                    SelectVatRate(last.VatRateId, last.VatRate);
                    CalcHintText.Text = $"Predlog iz zadnje kalkulacije br. {last.CalcNumber} od {last.Date} " +
                        $"({last.SupplierName}) — slobodno izmijenite ako treba.";
                    // MP cijena se računa iz RUC-a (pp. 12) — nema predloga
                }
                else
                {
                    // With no earlier calculation, it uses the article's own VAT rate, and its RUC
                    // only if that is positive. The invoice price and dependent cost keep their
                    // current text.
                    SelectVatRate(ing.VatRateId, ing.VatRate);
                    if (ing.RucPercent > 0)
                        RucBox.Text = ing.RucPercent.ToString("0.##", CultureInfo.InvariantCulture);
                    CalcHintText.Text = ing.IsTradeGood
                        ? $"'{ing.Name}' je TRGOVAČKA ROBA — ulazi u TKM po MP cijeni. Nema ranijih kalkulacija."
                        : $"'{ing.Name}' je MATERIJAL — troši se kroz normativ. Nema ranijih kalkulacija.";
                }
            }
            finally { _updatingFields = false; }
            RecalculateMpFromRuc();   // prvo RUC (pp. 12), pa MP cijena
        }

        // ─── RUC / PDV / nabavna promjena → pp. 12 i MP cijena ───

        private void Calc_Changed(object? sender, TextChangedEventArgs e)
        {
            // IsLoaded keeps handlers that fire while the view is being built from recomputing
            // before the form is ready.
            if (_updatingFields || !IsLoaded) return;
            RecalculateMpFromRuc();
        }

        // RUC se UNOSI i iz njega se računa MP. MP cijena se ispisuje istim
        // algoritmom koji je šalje u bazu, pa nema razlike.
        private void Ruc_Changed(object? sender, TextChangedEventArgs e)
        {
            if (_updatingFields || !IsLoaded) return;
            RecalculateMpFromRuc();
        }

        // Promjena PDV-a (npr. preuzet predložak) preračuna MP cijenu po novoj stopi.
        private void VatRateBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_updatingFields || !IsLoaded) return;
            RecalculateMpFromRuc();
        }

        // pp. 12 i maloprodajna preko ISTOG algoritma koji šalje u bazu (PurchaseItem.CalculatedMpUnitPrice),
        // pa se ispisana cijena tačno podudara sa onom sačuvanom u šifarniku.
        private void RecalculateMpFromRuc()
        {
            var item = BuildDraftItem();
            // Writing MpPriceBox would otherwise fire MpPrice_Changed, which would write RUC back
            // and start Ruc_Changed again.
            _updatingFields = true;
            try
            {
                MpPriceBox.Text = item.CalculatedMpUnitPrice.ToString("0.00", CultureInfo.InvariantCulture);
            }
            finally { _updatingFields = false; }
        }

        // ─── MP cijena se UNOSI → računa se koliki RUC daje tu cijenu ───
        private void MpPrice_Changed(object? sender, TextChangedEventArgs e)
        {
            if (_updatingFields || !IsLoaded) return;
            var item = BuildDraftItem();
            // Works back to the RUC only for a positive MP price and a positive purchase unit
            // price. Otherwise the RUC field keeps its value.
            if (!TryNum(MpPriceBox.Text, out var mp) || mp <= 0 || item.PurchaseUnitPrice <= 0) return;
            var ruc = item.RucFromMpPrice(mp);
            // The guard stops Ruc_Changed from rewriting the MP price the user is typing.
            _updatingFields = true;
            try
            {
                RucBox.Text = ruc.ToString("0.00", CultureInfo.InvariantCulture);
            }
            finally { _updatingFields = false; }
        }

        // ─── Stavke ───
        private void AddItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(IngredientBox.SelectedItem is Ingredient))
            {
                MessageBox.Show("Odaberite artikal.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!(VatRateBox.SelectedItem is VatRate)) { MessageBox.Show("Odaberite stopu PDV-a.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Quantity must be above zero, while an invoice price of exactly 0 is accepted and
            // only negative prices are rejected.
            if (!TryNum(QtyBox.Text, out var qty) || qty <= 0)
            {
                MessageBox.Show("Unesite ispravnu količinu.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!TryNum(PriceBox.Text, out var price) || price < 0)
            {
                MessageBox.Show("Unesite ispravnu fakturnu cijenu.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The line snapshots the current article, VAT, dependent cost and RUC, and the parsed
            // quantity and price are set again from the validated values.
            var item = BuildDraftItem();
            item.Quantity = qty;
            item.UnitPrice = price;
            _currentItems.Add(item);
            // Only quantity, price and dependent cost are reset. The RUC and VAT stay as they were
            // for the next line.
            QtyBox.Text = "1";
            PriceBox.Text = "0";
            DependentCostBox.Text = "0";
            UpdateTotals();
        }

        private void RemoveItem_Click(object sender, RoutedEventArgs e)
        {
            // The row's remove button carries its line as DataContext. Removing it fires
            // CollectionChanged, which updates the totals.
            if (sender is Button btn && btn.DataContext is PurchaseItem it)
                _currentItems.Remove(it);
        }

        private void UpdateTotals()
        {
            // Totals use "N2" in the current culture, while the input fields use invariant
            // two-decimal text. An empty list shows 0 in every total.
            TotalInvoiceText.Text = _currentItems.Sum(i => i.InvoiceValue).ToString("N2");
            TotalPurchaseText.Text = _currentItems.Sum(i => i.PurchaseValue).ToString("N2");
            TotalRucText.Text = _currentItems.Sum(i => i.RucAmount).ToString("N2");
            TotalVatText.Text = _currentItems.Sum(i => i.VatAmount).ToString("N2");
            TotalMpText.Text = _currentItems.Sum(i => i.MpValue).ToString("N2");
        }

        // ─── Snimanje i štampa ───
        private Purchase BuildPurchase()
        {
            var supplier = SupplierBox.SelectedItem as Supplier;
            return new Purchase
            {
                SupplierId = supplier?.SupplierId ?? 0,
                SupplierName = supplier?.Name ?? "",
                CalcNumber = CalcNumberBox.Text.Trim(),
                InvoiceNumber = InvoiceBox.Text.Trim(),
                Date = (DateBox.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd"),
                Items = _currentItems,
            };
        }

        private void SavePurchase_Click(object sender, RoutedEventArgs e)
        {
            if (!(SupplierBox.SelectedItem is Supplier)) { MessageBox.Show("Odaberite dobavljača (ili ga dodajte klikom na +).", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (_currentItems.Count == 0)
            {
                MessageBox.Show("Dodajte bar jednu stavku.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var purchase = BuildPurchase();
            // Computed before saving and clearing the lines, so the success message can mention
            // the trade-goods book. The match is an exact string comparison.
            bool imaTrgovackeRobe = _currentItems.Any(i => i.ArticleType == "Trgovacka roba");
            if (_editingPurchaseId.HasValue)
            {
                PurchaseRepository.UpdatePurchase(_editingPurchaseId.Value, purchase);
            }
            else
            {
                PurchaseRepository.SavePurchase(purchase);
            }

            // The edit flag is captured before being reset so the message can tell a correction
            // from a new calculation, and each save ends edit mode.
            bool ispravka = _editingPurchaseId.HasValue;
            _editingPurchaseId = null;
            EditingBanner.Visibility = Visibility.Collapsed;

            string poruka = (ispravka
                ? "Ispravka je snimljena (stara verzija stornirana).\n\n"
                : "Kalkulacija je snimljena.\n\n")
                + "• Zalihe su povećane po nabavnoj cijeni (uključeni zavisni troškovi)\n"
                + "• Nove maloprodajne cijene su upisane na artikle\n"
                + "• Ulaz je evidentiran u knjizi zaliha";
            if (imaTrgovackeRobe) poruka += "\n• Trgovačka roba je zadužena u trgovačkoj knjizi (TKM)";

            MessageBox.Show(poruka, "Uspjeh", MessageBoxButton.OK, MessageBoxImage.Information);

            _currentItems.Clear();
            InvoiceBox.Text = "";
            // After a save, the form is ready for a new calculation with a fresh number, and the
            // saved supplier stays selected.
            CalcNumberBox.Text = PurchaseRepository.GetNextCalcNumber();
            UpdateTotals();
            LoadCombos(purchase.SupplierId);
        }

        // Pregled kalkulacije na ekranu pa tek onda štampa (ili snimi kao PDF) — svrha je
        // da se prije papira vidi što se stvarno ispisuje.
        private void PrintCalculation_Click(object sender, RoutedEventArgs e)
        {
            if (_currentItems.Count == 0)
            {
                MessageBox.Show("Nema stavki za štampu.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var purchase = BuildPurchase();
            // The preview gets its own copy of the lines, made with ToList, and nothing needs to
            // be saved first.
            var doc = PrintService.BuildCalculation(purchase, _currentItems.ToList());
            PrintPreviewWindow.Show(Window.GetWindow(this), doc, "Kalkulacija br. " + purchase.CalcNumber);
        }

        // ─── Istorija kalkulacija: storno i ispravka ───

        private void ShowHistory_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new PurchaseHistoryDialog { Owner = Window.GetWindow(this) };
            // The form is loaded only when the dialog closes with a true result and names a
            // purchase to edit.
            if (dialog.ShowDialog() == true && dialog.PurchaseToEdit != null)
            {
                LoadForEditing(dialog.PurchaseToEdit);
            }
        }

        // Učitava postojeću kalkulaciju u formu da se popravi (artikal, količina,
        // cijena...). Snimanje je tada ISPRAVKA, ne nova nabavka.
        private void LoadForEditing(Purchase purchase)
        {
            // Setting this ID first switches SavePurchase_Click to UpdatePurchase for this
            // purchase.
            _editingPurchaseId = purchase.PurchaseId;
            LoadCombos(purchase.SupplierId);
            CalcNumberBox.Text = purchase.CalcNumber;
            InvoiceBox.Text = purchase.InvoiceNumber;
            // The stored date is parsed in the current culture. If parsing fails, the date picker
            // keeps its previous value.
            if (DateTime.TryParse(purchase.Date, out var d)) DateBox.SelectedDate = d;
            _currentItems.Clear();
            // Lines are added one by one in stored order. Each add fires CollectionChanged and
            // refreshes the totals.
            foreach (var it in purchase.Items) _currentItems.Add(it);
            UpdateTotals();
            EditingBanner.Visibility = Visibility.Visible;
            EditingBannerText.Text = $"✏ Ispravljate kalkulaciju br. {purchase.CalcNumber} — " +
                "snimanjem se stara verzija stornira, a nova knjiži.";
        }

        /// <summary>
        /// Leaves edit mode and clears the lines and invoice number. The supplier and the article
        /// fields keep their current values, and a new calculation number is proposed.
        /// </summary>
        private void CancelEdit_Click(object sender, RoutedEventArgs e)
        {
            _editingPurchaseId = null;
            EditingBanner.Visibility = Visibility.Collapsed;
            _currentItems.Clear();
            InvoiceBox.Text = "";
            CalcNumberBox.Text = PurchaseRepository.GetNextCalcNumber();
            UpdateTotals();
        }
    }
}
