/*
 * Shows the department book of the bar or kitchen for a date range, with sales figures and stock
 * movements for the same period. LoadData reads the department and dates from the controls, fills
 * the book grid with the lines from ReportRepository and sums their values. It then loads the
 * department's sales with a margin summary, followed by the movements list. The loaded book lines
 * stay in _bookLines, which printing and CSV export reuse, while those two read the department and
 * dates again from the controls. The constructor sets the period to the current month so far and
 * loads once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using RestoranPOS.Models;
using RestoranPOS.Repositories;
using RestoranPOS.Services;

namespace RestoranPOS.Views;

/// <summary>Knjige ulaza/izlaza šanka i kuhinje: stanje,
/// ulazi i izlazi za period, zaključno stanje i cijena po jedinici.</summary>
public partial class BooksView : UserControl
{
    /// <summary>
    /// Book lines from the most recent LoadData; Print_Click and Export_Click stop with a notice
    /// while this list is empty.
    /// </summary>
    private List<BookLine> _bookLines = new();

    public BooksView()
    {
        InitializeComponent();
        // Period od prvog dana tekućeg mjeseca do danas, prikaz po odjeljenju.
        FromDate.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        ToDate.SelectedDate = DateTime.Today;
        LoadData();
    }

    /// <summary>
    /// With no item selected, the department defaults to "Šank"; any other department name is
    /// titled as the kitchen book.
    /// </summary>
    private string SelectedDepartment =>
        (DepartmentBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Šank";

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised before the control has loaded, for example while
        // InitializeComponent applies the XAML selection, are ignored, so data loads only after
        // the constructor has set the dates.
        if (!IsLoaded) return;
        LoadData();
    }

    private void Show_Click(object sender, RoutedEventArgs e) => LoadData();

    private void LoadData()
    {
        string dept = SelectedDepartment;
        string from = (FromDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
        string to = (ToDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");

        TitleText.Text = dept == "Šank" ? "Knjiga šanka" : "Knjiga kuhinje";
        _bookLines = ReportRepository.GetDepartmentBook(dept, from, to);
        BookGrid.ItemsSource = _bookLines;
        OpeningValueText.Text = _bookLines.Sum(l => l.OpeningValue).ToString("0.00");
        InValueText.Text = _bookLines.Sum(l => l.InValue).ToString("0.00");
        OutValueText.Text = _bookLines.Sum(l => l.OutValue).ToString("0.00");
        ClosingValueText.Text = _bookLines.Sum(l => l.ClosingValue).ToString("0.00");

        var sales = ReportRepository.GetSalesByDepartment(dept, from, to);
        SalesGrid.ItemsSource = sales;
        double revenue = sales.Sum(s => s.Revenue);
        double totalProfit = sales.Sum(s => s.Profit);
        // A revenue of zero or less gives a margin of 0 instead of a division by zero; otherwise,
        // profit 30 on revenue 120 gives 25.0%.
        double totalMargin = revenue <= 0 ? 0 : totalProfit / revenue * 100.0;
        SalesSummaryText.Text =
            $"Promet: {revenue:0.00}  |  Profit: {totalProfit:0.00}  |  Ukupna marža: {totalMargin:0.0}%";

        MovementsGrid.ItemsSource = IngredientRepository.GetMovements(from, to, dept);
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_bookLines.Count == 0)
        {
            MessageBox.Show("Nema podataka za štampu.", "Napomena",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string dept = SelectedDepartment;
        string from = (FromDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
        string to = (ToDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
        var doc = PrintService.BuildDepartmentBook(dept, from, to, _bookLines);

        string title = dept == "Šank" ? "Knjiga šanka" : "Knjiga kuhinje";
        PrintPreviewWindow.Show(Window.GetWindow(this), doc, title);
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_bookLines.Count == 0)
        {
            MessageBox.Show("Nema podataka za izvoz.", "Napomena",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string dept = SelectedDepartment;
        string from = (FromDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
        string to = (ToDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Knjiga {dept};Period: {from} - {to}");
        sb.AppendLine("Sirovina;J.mjere;Pocetno stanje;Ulaz;Izlaz;Zavrsno stanje;Cijena;Vrijednost zavrsnog stanja");
        foreach (var b in _bookLines)
            sb.AppendLine($"{b.IngredientName};{b.Unit};{b.OpeningStock:0.###};{b.StockIn:0.###};{b.StockOut:0.###};{b.ClosingStock:0.###};{b.UnitPrice:0.00};{b.ClosingValue:0.00}");
        sb.AppendLine();
        // The totals row puts the summed in, out and closing values in the fourth, fifth and
        // eighth columns, leaving the other columns empty.
        sb.AppendLine($"UKUPNO;;;{_bookLines.Sum(l => l.InValue):0.00};{_bookLines.Sum(l => l.OutValue):0.00};;;{_bookLines.Sum(l => l.ClosingValue):0.00}");

        // Replaces š and Š with s and S in the file name, so "Šank" yields Knjiga_Sank_ followed
        // by the two dates.
        string fileName = $"Knjiga_{dept.Replace("š", "s").Replace("Š", "S")}_{from}_{to}.csv";
        string path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), fileName);
        try
        {
            // The UTF-8 encoder is created with a byte-order mark so readers recognise the
            // encoding; an existing file with the same name is overwritten, and any write error is
            // shown in a message box.
            System.IO.File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));
            MessageBox.Show($"Izvezeno u:\n{path}", "Uspjeh", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Greška pri izvozu: " + ex.Message, "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
