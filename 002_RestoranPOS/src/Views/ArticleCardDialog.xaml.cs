/*
 * Shows the stock card of one article for a chosen period. The constructor fills the fixed header
 * fields, sets the period to the current year so far and calls Load. Load fetches the opening
 * balance and the period's movements from IngredientRepository, wraps each movement in a CardRow
 * for the grid, and derives the in, out and closing totals. Show_Click reloads with the current
 * dates. Print_Click passes the last loaded opening balance and movements to PrintService for a
 * preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Models;
using RestoranPOS.Repositories;
using RestoranPOS.Services;

namespace RestoranPOS.Views;

/// <summary>Kartica artikla: šifra, naziv, tip, pred. cijena,
/// početno stanje, ulaz, izlaz, završno stanje — sa prikazom po periodu i štampom.</summary>
public partial class ArticleCardDialog : Window
{
    /// <summary>Red kartice artikla (datum · vrsta promjene · količina · stanje · cijena · dokument).</summary>
    public class CardRow
    {
        private readonly StockMovement _m;
        public CardRow(StockMovement m) { _m = m; }
        public string MovementDate => _m.MovementDate;
        public string MovementType => _m.MovementType;
        public double SignedQuantity => _m.SignedQuantity;
        public double RunningBalance => _m.RunningBalance;
        public double UnitPrice => _m.UnitPrice;
        public double Value => _m.Value;
        public string Note => _m.Note ?? "";
        /// <summary>
        /// Maps the movement's reference to a document label. A Purchase or Order reference is
        /// labelled only when RefId is above zero, so Purchase with RefId 17 gives "Kalkulacija
        /// 17", while RefId 0 or an unknown RefType gives an empty string.
        /// </summary>
        public string DocumentRef => _m.RefType switch
        {
            "Purchase" when _m.RefId is > 0 and var r => $"Kalkulacija {r}",
            "Order" when _m.RefId is > 0 and var r => $"Račun {r}",
            "Popis" => "Popis",
            _ => "",
        };
    }

    private readonly Ingredient _article;
    private double _opening;                                   // početno stanje prije perioda
    private List<StockMovement> _movements = new();            // promjene u periodu

    public ArticleCardDialog(Ingredient article)
    {
        InitializeComponent();
        _article = article;

        TitleText.Text = $"Kartica artikla: {article.Name}";
        // Joins only the non-blank values of Code and Barcode, so Code "A1" with a blank barcode
        // shows "A1"; when both are blank, the next line shows a dash instead.
        CodeText.Text = string.Join(" / ",
            new[] { article.Code, article.Barcode }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (string.IsNullOrWhiteSpace(CodeText.Text)) CodeText.Text = "—";
        TypeText.Text = article.ArticleTypeLabel;
        DeptText.Text = article.Department;
        PurchasePriceText.Text = article.AvgPurchasePrice.ToString("N2");
        MpPriceText.Text = article.MpPrice.ToString("N2");

        FromDate.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
        ToDate.SelectedDate = DateTime.Today;
        Load();
    }

    /// <summary>
    /// An empty date picker falls back to today; the yyyy-MM-dd text is what the repository and the
    /// print service receive.
    /// </summary>
    private string From => (FromDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
    private string To => (ToDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");

    private void Load()
    {
        (_opening, _movements) = IngredientRepository.GetArticleCard(_article.IngredientId, From, To);
        CardGrid.ItemsSource = _movements.Select(m => new CardRow(m)).ToList();

        double inQty = _movements.Where(m => m.MovementType == "Ulaz").Sum(m => m.Quantity);
        // Every movement whose type is not exactly "Ulaz" counts as outgoing, and the closing
        // figure is opening plus in minus out; for example, opening 10, in 5 and out 3 give 12.
        double outQty = _movements.Where(m => m.MovementType != "Ulaz").Sum(m => m.Quantity);
        OpeningText.Text = _opening.ToString("0.###");
        InText.Text = inQty.ToString("0.###");
        OutText.Text = outQty.ToString("0.###");
        ClosingText.Text = (_opening + inQty - outQty).ToString("0.###");
    }

    private void Show_Click(object sender, RoutedEventArgs e) => Load();

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var doc = PrintService.BuildArticleCard(_article, From, To, _opening, _movements);
        PrintPreviewWindow.Show(this, doc, $"Kartica artikla — {_article.Name}");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
