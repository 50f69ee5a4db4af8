/*
 * Shows retail-ledger entries between two picked dates, with an opening balance and totals, and
 * offers printing and manual entry. Load is the single refresh path: the constructor, the Show
 * button and a confirmed manual-entry dialog all call it. Each call refills _entries and
 * _openingBalance, and printing reuses them as they stood after the last refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Models;
using RestoranPOS.Repositories;
using RestoranPOS.Services;

namespace RestoranPOS.Views
{
    public partial class TkmView : UserControl
    {
        private List<TkmEntry> _entries = new();
        private double _openingBalance;

        public TkmView()
        {
            InitializeComponent();
            // Defaults the range to run from the first day of the current month up to today.
            FromDate.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            ToDate.SelectedDate = DateTime.Today;
            Load();
        }

        /// <summary>
        /// An empty picker falls back to today; both bounds go to the repository as yyyy-MM-dd
        /// strings.
        /// </summary>
        private string From => (FromDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
        private string To => (ToDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");

        private void Load()
        {
            _openingBalance = TkmRepository.GetOpeningBalance(From);
            _entries = TkmRepository.GetEntries(From, To);
            TkmGrid.ItemsSource = _entries;

            OpeningText.Text = _openingBalance.ToString("N2");
            DebitText.Text = _entries.Sum(x => x.DebitMp).ToString("N2");
            CreditText.Text = _entries.Sum(x => x.CreditMp).ToString("N2");
            // The closing balance is the running Balance of the last entry; with no entries it
            // equals the opening balance.
            BalanceText.Text = (_entries.Count > 0 ? _entries[^1].Balance : _openingBalance).ToString("N2");
        }

        private void Show_Click(object sender, RoutedEventArgs e) => Load();

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            var doc = PrintService.BuildTkm(From, To, _entries, _openingBalance);
            PrintPreviewWindow.Show(Window.GetWindow(this), doc, "Trgovačka knjiga na malo (TKM)");
        }

        private void ManualEntry_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new TkmEntryDialog { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true)
                Load();
        }
    }
}
