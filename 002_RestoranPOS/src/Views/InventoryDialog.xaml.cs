/*
 * Supports a stock count. InventoryLine holds one ingredient's expected and counted quantities and
 * derives the difference, its value and a label. It notifies bindings whenever the counted
 * quantity changes. InventoryDialog loads lines through InventoryRepository, filtered by the
 * department and type combo boxes, and lets the grid edit them. On save it commits them with a
 * note, then reloads everything, including past counts. QuantityTextConverter turns grid
 * quantities into text and back.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Data;
using RestoranPOS.Models;
using NumberStyles = System.Globalization.NumberStyles;

namespace RestoranPOS.Models
{
    /// <summary>Jedan red inventure.</summary>
    public class InventoryLine : INotifyPropertyChanged
    {
        public int    IngredientId { get; set; }
        public string Name         { get; set; } = "";
        public string Unit         { get; set; } = "";
        public double UnitPrice    { get; set; }
        public double ExpectedQty  { get; set; }

        private double _countedQty;
        public double CountedQty
        {
            get => _countedQty;
            set
            {
                // Every assignment raises notifications for the counted value and all three
                // derived properties, even when the value is unchanged, so the grid's difference
                // columns refresh.
                _countedQty = value;
                Raise(nameof(CountedQty));
                Raise(nameof(Difference));
                Raise(nameof(DifferenceValue));
                Raise(nameof(DifferenceLabel));
            }
        }

        /// <summary>
        /// Rounded to four decimals to drop floating-point noise; for example, counted 2.5 and
        /// expected 3 gives -0.5.
        /// </summary>
        public double Difference      => Math.Round(CountedQty - ExpectedQty, 4);
        /// <summary>
        /// Uses the rounded difference, so -0.5 at a unit price of 10 gives -5.
        /// </summary>
        public double DifferenceValue => Difference * UnitPrice;

        public string DifferenceLabel
        {
            get
            {
                var d = Difference;
                // A positive number formats without a sign, so the plus is added by hand; negative
                // values already carry the minus.
                if (d > 0) return $"+{d:0.###} (višak)";
                if (d < 0) return $"{d:0.###} (manjak)";
                return "—";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

namespace RestoranPOS.Views
{
    using RestoranPOS.Repositories;

    /// <summary>Inventura: popis stanja po odjeljenju i vrsti artikla, knjiženje razlika i pregled ranijih inventura.</summary>
    public partial class InventoryDialog : Window
    {
        private List<InventoryLine> _lines = new();

        public InventoryDialog()
        {
            InitializeComponent();
            LoadAll();
        }

        // "Sva odjeljenja" / "Sve vrste" = null (bez filtera).
        private static string? Filter(ComboBox box)
            => box.SelectedIndex > 0 ? (box.SelectedItem as ComboBoxItem)?.Content?.ToString() : null;

        private void LoadAll()
        {
            DocNumberText.Text = InventoryRepository.GetNextDocNumber();
            DateText.Text = DateTime.Today.ToString("dd.MM.yyyy");
            NoteBox.Text = "";
            LoadLines();
            HistoryGrid.ItemsSource = InventoryRepository.GetAll();
            // No history row is selected after reloading, so the detail grid is cleared.
            HistoryLinesGrid.ItemsSource = null;
        }

        private void LoadLines()
        {
            // Replaces the whole list, so counts typed before a filter change are lost.
            _lines = InventoryRepository.LoadLines(Filter(DepartmentBox), Filter(TypeBox));
            LinesGrid.ItemsSource = _lines;
        }

        private void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection events raised before the window has loaded; the constructor's
            // LoadAll already loads the lines once.
            if (!IsLoaded) return;
            LoadLines();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Commits with the currently selected filters and the lines as edited, since the grid
            // is bound to this same list.
            InventoryRepository.Commit(Filter(DepartmentBox), Filter(TypeBox), NoteBox.Text.Trim(), _lines);
            MessageBox.Show("Inventura je snimljena.", "Uspjeh", MessageBoxButton.OK, MessageBoxImage.Information);
            // Reloads to fetch the next document number, clear the note and show the new count in
            // history.
            LoadAll();
        }

        private void History_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => HistoryLinesGrid.ItemsSource = HistoryGrid.SelectedItem is InventoryDoc doc
                ? InventoryRepository.GetLines(doc.InventoryId)
                : null;
    }

    /// <summary>Količina u ćeliji: prihvata i zarez i tačku, kao i ostali dijalozi.</summary>
    public class QuantityTextConverter : System.Windows.Data.IValueConverter
    {
        public static readonly QuantityTextConverter Instance = new();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is double d ? d.ToString("0.###", CultureInfo.InvariantCulture) : "";
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => double.TryParse((value as string ?? "").Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double v)
                ? v : System.Windows.Data.Binding.DoNothing;
    }
}
