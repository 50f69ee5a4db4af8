/*
 * Builds printable WPF FlowDocuments for the restaurant's paperwork: A4 invoices and receipts,
 * retail price calculations, stock lists, recipe sheets, department books, the retail trade book,
 * article cards and the article codebook. Each public Build method starts from NewDocument. Most
 * then add the shared company header through AddHeader. Each lays out tables with NewTable,
 * AddHeaderRow and AddDataRow, appends a totals row whose cells must span exactly the table's
 * column count, and ends with AddFooter. Company data and settings are read from the repositories
 * at build time, and every call returns a newly created document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Services
{
    /// <summary>
    /// The class is static and holds only constants, so each document depends only on its arguments
    /// and on what the repositories return at the moment it is built.
    /// </summary>
    public static class PrintService
    {
        /// <summary>
        /// A4 is 210 x 297 mm, which at 96 device-independent pixels per inch is roughly 794 x
        /// 1123. The landscape pair swaps the two sides.
        /// </summary>
        const double PageWidthLandscape = 1122; // A4 položeno, px na 96dpi
        const double PageHeightLandscape = 794;
        const double PageWidthPortrait = 794;
        const double PageHeightPortrait = 1123;

        /// <summary>
        /// ColumnWidth is set to infinity because a FlowDocument otherwise flows text into several
        /// page columns. This keeps every report in one full-width column. The 30 px padding leaves
        /// a portrait content width of 794 - 60 = 734 px.
        /// </summary>
        static FlowDocument NewDocument(bool landscape) => new()
        {
            PageWidth = landscape ? PageWidthLandscape : PageWidthPortrait,
            PageHeight = landscape ? PageHeightLandscape : PageHeightPortrait,
            PagePadding = new Thickness(30),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10
        };

        /// <summary>
        /// Wraps a single Run in a Paragraph. Only the top and bottom margins are set, so text
        /// always starts at the page padding. The font size may be passed positionally or by name,
        /// as in Text(addr, size: 9).
        /// </summary>
        static Paragraph Text(string text, double size = 10, bool bold = false, TextAlignment align = TextAlignment.Left,
            double topMargin = 0, double bottomMargin = 0)
        {
            return new Paragraph(new Run(text))
            {
                FontSize = size,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = align,
                Margin = new Thickness(0, topMargin, 0, bottomMargin)
            };
        }

        /// <summary>
        /// Writes the issuer block used by most reports: the company name, then address and city
        /// joined with ", " with blank parts skipped, then the JIB and PDV number lines only when
        /// they are filled. For example, Address "Glavna 1" with an empty City prints just "Glavna
        /// 1", and the line is dropped when both are blank. The title is centred below. A blank
        /// subtitle is replaced by a small empty paragraph, so a similar gap remains before the
        /// first table.
        /// </summary>
        static void AddHeader(FlowDocument doc, string title, string subtitle = "")
        {
            // Company data is read again on every call that builds a header.
            var c = CompanyRepository.Get();
            doc.Blocks.Add(Text(c.Name, 13, true));
            string addr = string.Join(", ", new[] { c.Address, c.City }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (!string.IsNullOrWhiteSpace(addr)) doc.Blocks.Add(Text(addr, size: 9));
            if (!string.IsNullOrWhiteSpace(c.Jib)) doc.Blocks.Add(Text($"JIB: {c.Jib}", 9));
            if (!string.IsNullOrWhiteSpace(c.PdvNumber)) doc.Blocks.Add(Text($"PDV broj: {c.PdvNumber}", 9));
            doc.Blocks.Add(Text(title, 15, true, TextAlignment.Center, topMargin: 14, bottomMargin: 2));
            if (!string.IsNullOrWhiteSpace(subtitle))
                doc.Blocks.Add(Text(subtitle, 10, false, TextAlignment.Center, bottomMargin: 10));
            else
                doc.Blocks.Add(Text("", 6));
        }

        /// <summary>
        /// The print timestamp comes from the local clock when the document is built, not from any
        /// date in the report data.
        /// </summary>
        static void AddFooter(FlowDocument doc, bool withSignature = true)
        {
            doc.Blocks.Add(Text($"Datum štampe: {DateTime.Now:dd.MM.yyyy HH:mm}", 8, topMargin: 18));
            if (withSignature)
            {
                // With CellSpacing 0 and two equal star columns, the content width is split in
                // half, one signature blank per half, with no borders.
                var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 26, 0, 0) };
                t.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
                t.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
                var rg = new TableRowGroup();
                var row = new TableRow();
                row.Cells.Add(CellOf("Sastavio: ______________________", false, TextAlignment.Center, border: false, fontSize: 9));
                row.Cells.Add(CellOf("Odgovorno lice: ______________________", false, TextAlignment.Center, border: false, fontSize: 9));
                rg.Rows.Add(row);
                t.RowGroups.Add(rg);
                doc.Blocks.Add(t);
            }
        }

        /// <summary>
        /// Every table cell in the file is created here. The inner paragraph gets a zero margin, so
        /// row height comes only from the 4/3 px cell padding. A border is drawn only when border
        /// is true and a background only when a brush is passed. ColumnSpan is set only for spans
        /// above 1.
        /// </summary>
        static TableCell CellOf(string text, bool bold = false, TextAlignment align = TextAlignment.Left,
            bool border = true, double fontSize = 9, Brush background = null, int colSpan = 1)
        {
            var cell = new TableCell(new Paragraph(new Run(text))
            {
                FontSize = fontSize,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = align,
                Margin = new Thickness(0)
            })
            {
                Padding = new Thickness(4, 3, 4, 3)
            };
            if (border)
            {
                cell.BorderBrush = Brushes.Black;
                cell.BorderThickness = new Thickness(0.6);
            }
            if (background != null) cell.Background = background;
            if (colSpan > 1) cell.ColumnSpan = colSpan;
            return cell;
        }

        /// <summary>
        /// Each width is a star weight, not pixels: NewTable(3, 1) gives the first column three
        /// quarters of the width. The number of weights fixes the column count that every header,
        /// data and totals row must fill, counting ColumnSpan.
        /// </summary>
        static Table NewTable(params double[] widths)
        {
            var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 6, 0, 0) };
            foreach (var w in widths)
                t.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
            return t;
        }

        /// <summary>
        /// Creates the table's only row group and puts the bold header row in it. Callers append
        /// their data and totals rows to the returned group. A header whose index has no matching
        /// alignment, or any header when aligns is null, is centred.
        /// </summary>
        static TableRowGroup AddHeaderRow(Table table, string[] headers, TextAlignment[] aligns = null)
        {
            var rg = new TableRowGroup();
            var row = new TableRow();
            // A new brush is created for each header row, so each table has its own instance.
            var headerBg = new SolidColorBrush(Color.FromRgb(229, 231, 235));
            for (int i = 0; i < headers.Length; i++)
                row.Cells.Add(CellOf(headers[i], true, aligns != null && i < aligns.Length ? aligns[i] : TextAlignment.Center, true, 8.5, headerBg));
            rg.Rows.Add(row);
            table.RowGroups.Add(rg);
            return rg;
        }

        /// <summary>
        /// Adds one bordered row with one cell per value. aligns is indexed without a null check,
        /// so it must be supplied. Values past its length fall back to left alignment. bold marks
        /// special rows such as opening balances and the column-number row.
        /// </summary>
        static void AddDataRow(TableRowGroup rg, string[] values, TextAlignment[] aligns, bool bold = false)
        {
            var row = new TableRow();
            for (int i = 0; i < values.Length; i++)
                row.Cells.Add(CellOf(values[i], bold, i < aligns.Length ? aligns[i] : TextAlignment.Left, true, 8.5));
            rg.Rows.Add(row);
        }

        /// <summary>
        /// N2 prints two decimals with the current culture's group and decimal separators, e.g.
        /// 1234.5 becomes "1,234.50" under an English culture.
        /// </summary>
        static string N(double v) => v.ToString("N2");
        /// <summary>
        /// Prints up to three decimals and drops trailing zeros: 2.5 gives "2.5", 3.0 gives "3" and
        /// 0.1234 gives "0.123".
        /// </summary>
        static string Q(double v) => v.ToString("0.###");

        // A4 USPRAVNI RAČUN/FAKTURA — potvrda prodaje knjigovodstvu sa rastavljenim PDV-om.
        public static FlowDocument BuildA4Invoice(Order order, Payment payment, List<OrderItem> items, Supplier komitent, string sastavio = null)
        {
            // Unlike AddHeader, the issuer block built below hides the PDV number when the issuer
            // is not a VAT payer and adds a bank account line.
            var doc = NewDocument(false);
            var c = CompanyRepository.Get();
            // The VAT-payer flag is true only for the exact setting value "1", which is also the
            // default when the setting is missing. Any other value, such as "0" or "true", selects
            // the plain RAČUN layout with no VAT breakdown.
            bool pdv = SettingsRepository.Get("je_pdv_obveznik", "1") == "1";

            // rok stays 0 for every payment method except "Virman". A zero term makes the due date
            // equal the issue date and prints the term as immediate.
            int rok = 0;
            if (payment.Method == "Virman")
            {
                // int.TryParse writes 0 into rok when the setting is not a number. The check below
                // turns that, or any zero or negative value, into the 15-day default. So "abc" and
                // "-3" both give 15 days, while "30" gives 30.
                int.TryParse(SettingsRepository.Get("rok_placanja_dana", "15"), out rok);
                if (rok <= 0) rok = 15;
            }
            // PaidAt is a string. If it cannot be parsed, the current time is used instead, so the
            // issue date, the due date and the year in the reference all come from the clock.
            var datumIzdavanja = DateTime.TryParse(payment.PaidAt, out var pd) ? pd : DateTime.Now;
            // Example: an issue day of the 10th with a 15-day term gives a due day of the 25th of
            // the same month.
            var datumDospijeca = datumIzdavanja.AddDays(rok);
            // The same string is printed as both the invoice number and the payment reference. For
            // example, order 482 gives "482/" followed by the four-digit issue year.
            string poziv = $"{order.OrderId}/{datumIzdavanja:yyyy}"; // prijedlog poziva na broj

            // --- ZAGLAVLJE IZDAVAOCA
            doc.Blocks.Add(Text(c.Name, 13, true));
            // Uses the same address rule as AddHeader: blank parts are skipped, and the line is
            // omitted when both parts are blank.
            string addr = string.Join(", ", new[] { c.Address, c.City }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (!string.IsNullOrWhiteSpace(addr)) doc.Blocks.Add(Text(addr, size: 9));
            if (!string.IsNullOrWhiteSpace(c.Jib)) doc.Blocks.Add(Text($"JIB: {c.Jib}", 9));
            // The PDV number is printed only for a VAT payer that has one on file.
            if (pdv && !string.IsNullOrWhiteSpace(c.PdvNumber)) doc.Blocks.Add(Text($"PDV broj: {c.PdvNumber}", 9));
            // The bank name is appended in parentheses only when it is present.
            if (!string.IsNullOrWhiteSpace(c.Iban)) doc.Blocks.Add(Text($"Žiro račun: {c.Iban}" + (string.IsNullOrWhiteSpace(c.BankName) ? "" : $" ({c.BankName})"), 9));
            // The title follows the VAT flag: FAKTURA for a payer, RAČUN otherwise.
            doc.Blocks.Add(Text(pdv ? "FAKTURA" : "RAČUN", 16, true, TextAlignment.Center, topMargin: 14, bottomMargin: 2));

            // Zaglavlje boksova: broj, datum izdavanja, datum dospijeća, poziv na broj — stranka + sastavio
            var hdr = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 12) };
            // Two equal star columns: invoice number and dates on the left, place, method and
            // payment term on the right. The 10 px inner paddings keep the two halves apart.
            hdr.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            hdr.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            var hgrp = new TableRowGroup();
            var hrow = new TableRow();
            var hLeft = new TableCell { Padding = new Thickness(0, 0, 10, 0) };
            hLeft.Blocks.Add(Text($"Broj fakture: {poziv}", 10, true));
            hLeft.Blocks.Add(Text($"Datum izdavanja: {datumIzdavanja:dd.MM.yyyy.}", 10));
            // The supply date prints the same value as the issue date; both come from
            // datumIzdavanja.
            hLeft.Blocks.Add(Text($"Datum prometa (isporuke): {datumIzdavanja:dd.MM.yyyy.}", 10));
            hLeft.Blocks.Add(Text($"Poziv na broj: {poziv}", 10));
            var hRight = new TableCell { Padding = new Thickness(10, 0, 0, 0) };
            hRight.Blocks.Add(Text($"Mjesto izdavanja: {(string.IsNullOrWhiteSpace(c.City) ? "—" : c.City)}", 10));
            hRight.Blocks.Add(Text($"Način plaćanja: {payment.Method}", 10));
            // The term text depends only on rok. With a term, the due date and day count are
            // shown. Without one, the invoice is marked as due immediately and already paid.
            hRight.Blocks.Add(Text(rok > 0
                ? $"Rok plaćanja: {datumDospijeca:dd.MM.yyyy.} ({rok} dana)"
                : "Rok plaćanja: Odmah (plaćeno)", 10));
            // The fiscal number line is added only when the payment has one.
            if (!string.IsNullOrWhiteSpace(payment.FiscalNumber))
                hRight.Blocks.Add(Text("Fiskalni broj računa: " + payment.FiscalNumber, 10));
            hrow.Cells.Add(hLeft);
            hrow.Cells.Add(hRight);
            hgrp.Rows.Add(hrow);
            hdr.RowGroups.Add(hgrp);
            doc.Blocks.Add(hdr);

            // --- KUPAC
            var kupTable = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 14) };
            kupTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            var kupGrp = new TableRowGroup();
            var kupRow = new TableRow();
            // The buyer box is a single bordered, padded cell in a one-column table.
            var kupCell = new TableCell
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10)
            };
            kupCell.Blocks.Add(Text("KUPAC:", 9, true, TextAlignment.Left, bottomMargin: 4));
            // komitent is dereferenced without a check, so callers must pass a buyer. Its Name is
            // printed even when empty.
            kupCell.Blocks.Add(Text(komitent.Name, 12, true));
            // The outer test adds the joined line only when at least one part is filled, so no
            // empty paragraph is produced.
            if (!string.IsNullOrWhiteSpace(komitent.Address) || !string.IsNullOrWhiteSpace(komitent.City))
            {
                string kadr = string.Join(", ", new[] { komitent.Address, komitent.City }.Where(x => !string.IsNullOrWhiteSpace(x)));
                kupCell.Blocks.Add(Text(kadr, 10));
            }
            if (!string.IsNullOrWhiteSpace(komitent.Jib)) kupCell.Blocks.Add(Text($"JIB: {komitent.Jib}", 10));
            // Like the issuer's, the buyer's PDV number is printed only when the issuer is a VAT
            // payer.
            if (pdv && !string.IsNullOrWhiteSpace(komitent.PdvNumber)) kupCell.Blocks.Add(Text($"PDV broj: {komitent.PdvNumber}", 10));
            if (!string.IsNullOrWhiteSpace(komitent.Phone)) kupCell.Blocks.Add(Text($"Telefon: {komitent.Phone}", 10));
            kupRow.Cells.Add(kupCell);
            kupGrp.Rows.Add(kupRow);
            kupTable.RowGroups.Add(kupGrp);
            doc.Blocks.Add(kupTable);

            // --- TABELA STAVKI
            double stopa = c.DefaultVatRate;
            var bgTotal = new SolidColorBrush(Color.FromRgb(243, 244, 246));

            // In the VAT layout, unit prices are treated as VAT-inclusive and split back into a
            // base amount and VAT.
            if (pdv)
            {
                var aligns = new[] { TextAlignment.Left, TextAlignment.Center, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right };
                var t = NewTable(2.2, 0.6, 0.9, 0.9, 0.6, 1.0);
                var rg = AddHeaderRow(t, new[] { "Artikal", "Kol.", "Cij. bez PDV", "Osnovica", "PDV%", "Ukupno" }, aligns);
                double osn = 0, pdvUk = 0;
                foreach (var it in items)
                {
                    // Worked example at 17 %: UnitPrice 11.70 gives bez = 11.70 / 1.17 = 10.00.
                    // With Quantity 2, osno is 20.00, and for a LineTotal of 23.40 the VAT added
                    // to pdvUk is 3.40.
                    double bez = it.UnitPrice / (1 + stopa / 100);
                    double osno = bez * it.Quantity;
                    osn += osno;
                    // VAT per line is LineTotal minus the computed base, not base times rate. As a
                    // result, the printed base total plus the VAT total always equals the sum of
                    // the line totals.
                    pdvUk += (it.LineTotal - osno);
                    // The PDV% cell shows the rate rounded to a whole number, e.g. 17.
                    AddDataRow(rg, new[] { it.MenuItemName, it.Quantity.ToString(), N(bez), N(osno), stopa.ToString("0"), N(it.LineTotal) }, aligns);
                }
                // rastavljena suma
                AddSumRow("Ukupna osnovica (bez PDV-a):", N(osn), rg, bgTotal);
                // The rate in the label is rounded to a whole percent, matching the PDV% column.
                AddSumRow($"PDV {stopa:0}%:", N(pdvUk), rg, bgTotal);
                // The amount due is taken from payment.Amount, not from the summed lines. Only
                // this highlighted row gets a border and background.
                AddSumRow("UKUPNO ZA UPLATU (sa PDV-om):", N(payment.Amount) + " KM", rg, bgTotal, true);
                doc.Blocks.Add(t);
            }
            else
            {
                // Four-column layout: the totals row spans the first three columns, so label plus
                // amount fill all four.
                var aligns = new[] { TextAlignment.Left, TextAlignment.Center, TextAlignment.Right, TextAlignment.Right };
                var t = NewTable(2.8, 0.7, 1, 1);
                var rg = AddHeaderRow(t, new[] { "Artikal", "Kol.", "Cijena", "Iznos" }, aligns);
                foreach (var it in items)
                    AddDataRow(rg, new[] { it.MenuItemName, it.Quantity.ToString(), N(it.UnitPrice), N(it.LineTotal) }, aligns);
                var row = new TableRow();
                row.Cells.Add(CellOf("UKUPNO ZA UPLATU:", true, TextAlignment.Right, true, 9, bgTotal, colSpan: 3));
                row.Cells.Add(CellOf(N(payment.Amount) + " KM", true, TextAlignment.Right, true, 9, bgTotal));
                rg.Rows.Add(row);
                doc.Blocks.Add(t);
                // The non-VAT note appears only in this branch. The 10 passed positionally after
                // the alignment is its top margin.
                doc.Blocks.Add(Text("Napomena: Izdavalac nije registrovan kao obveznik PDV-a i PDV nije obračunat.", 10, true, TextAlignment.Left, 10));
            }

            // The amount in words always comes from payment.Amount, in both layouts.
            doc.Blocks.Add(Text("Slovima: " + IznosSlovima(payment.Amount), 10, false, TextAlignment.Left, 10));
            // sastavio is optional. When given, it is printed above the footer, in addition to the
            // blank Sastavio signature line that AddFooter adds.
            if (!string.IsNullOrWhiteSpace(sastavio))
                doc.Blocks.Add(Text("Sastavio: " + sastavio, 9, false, TextAlignment.Left, topMargin: 18));

            AddFooter(doc);
            return doc;
        }

        // Pomoćni: dodaje red sume u postojeću tabelu (colSpan 5 opis + 1 vrijednost)
        static void AddSumRow(string label, string vrijednost, TableRowGroup rg, SolidColorBrush bg, bool istaknuto = false)
        {
            // The label spans five columns and the value takes the sixth, so this helper fits only
            // the six-column VAT table. When istaknuto is false, the cells get neither border nor
            // background, so the base and VAT sums read as plain lines and only the final amount
            // is boxed.
            var row = new TableRow();
            row.Cells.Add(CellOf(label, true, TextAlignment.Right, istaknuto, 9, istaknuto ? bg : null, colSpan: 5));
            row.Cells.Add(CellOf(vrijednost, true, TextAlignment.Right, istaknuto, 9, istaknuto ? bg : null));
            rg.Rows.Add(row);
        }

        // Iznos u KM riječima — potrebno za fakture (npr. "devetnaest konvertibilnih maraka i 50/100").
        static string IznosSlovima(double iznos)
        {
            // Splits the amount into whole marks and hundredths. Math.Round on the fraction
            // absorbs floating-point error: 19.29 stored slightly below .29 still gives pfeninga
            // 29.
            long cijeli = (long)Math.Floor(iznos);
            int pfeninga = (int)Math.Round((iznos - cijeli) * 100);
            // A zero whole part returns early with "nula", e.g. 0.75 gives "nula konvertibilnih
            // maraka i 75/100".
            if (cijeli == 0) return $"nula konvertibilnih maraka i {pfeninga:00}/100";

            // The word tables are indexed by digit. Empty entries at 0, and at 1 for tens, make
            // zero digits add nothing, and a tens digit of 1 is handled by naest instead.
            var jedinice = new[] { "", "jedan", "dva", "tri", "četiri", "pet", "šest", "sedam", "osam", "devet" };
            var naest = new[] { "deset", "jedanaest", "dvanaest", "trinaest", "četrnaest", "petnaest", "šesnaest", "sedamnaest", "osamnaest", "devetnaest" };
            var desetice = new[] { "", "", "dvadeset", "trideset", "četrdeset", "pedeset", "šezdeset", "sedamdeset", "osamdeset", "devedeset" };
            var stotine = new[] { "", "sto", "dvjesto", "tristo", "četiristo", "petsto", "šesto", "sedamsto", "osamsto", "devetsto" };

            // Spells a value from 0 to 999 from its hundreds, tens and units digits. A tens digit
            // of 1 takes the teens word for the units digit: 415 gives s=4, d=1, j=5, so
            // "četiristo petnaest". Otherwise tens and units are added separately: 237 gives
            // "dvjesto trideset sedam". Zero gives an empty string.
            string TriCifre(int broj)
            {
                var dijelovi = new List<string>();
                int s = broj / 100, d = (broj % 100) / 10, j = broj % 10;
                if (s > 0) dijelovi.Add(stotine[s]);
                if (d == 1) dijelovi.Add(naest[j]);
                else
                {
                    if (d > 0) dijelovi.Add(desetice[d]);
                    if (j > 0) dijelovi.Add(jedinice[j]);
                }
                return string.Join(" ", dijelovi);
            }

            var parts = new List<string>();
            long ostatak = cijeli;
            // The whole part is split into millions, thousands and a remaining 0 to 999. For
            // example, 1234567 gives mil 1, hilj 234 and ost 567.
            long mil = ostatak / 1_000_000; ostatak %= 1_000_000;
            long hilj = ostatak / 1000; ostatak %= 1000;
            long ost = ostatak;

            // Millions take "milion" for exactly 1 and "miliona" for any other count, e.g. 3 gives
            // "tri miliona".
            if (mil > 0) parts.Add(TriCifre((int)mil) + " milion" + (mil == 1 ? "" : "a"));
            // One thousand is written as the single word "hiljadu"; other counts add "hiljada".
            // For example, 1250 gives "hiljadu dvjesto pedeset" and 5000 gives "pet hiljada".
            if (hilj > 0) parts.Add(hilj == 1 ? "hiljadu" : TriCifre((int)hilj) + " hiljada");
            // The last group is added only when it is non-zero, so a round thousand such as 2000
            // ends with "dve hiljada" style wording and no trailing empty word.
            if (ost > 0 || parts.Count == 0) parts.Add(TriCifre((int)ost));

            // Parts are joined with single spaces. The "nula" fallback covers a joined result that
            // ends up blank.
            string rijeci = string.Join(" ", parts).Trim();
            if (string.IsNullOrWhiteSpace(rijeci)) rijeci = "nula";
            return $"{rijeci} konvertibilnih maraka i {pfeninga:00}/100";
        }

        // RAČUN / FISKALNI ISJEČAK (A4 uspravno)
        public static FlowDocument BuildReceipt(Order order, Payment payment, List<OrderItem> items)
        {
            // Uses the shared header. Unlike the invoice, the subtitle prints PaidAt exactly as
            // stored, without parsing it.
            var doc = NewDocument(false);
            // A cancelled order keeps the same layout. The title is marked STORNIRAN and the
            // cancellation details are added further down.
            AddHeader(doc, order.Storniran ? "RAČUN (STORNIRAN)" : "RAČUN",
                $"Broj: {order.OrderId}    Sto: {order.TableName}    Datum: {payment.PaidAt}");

            var aligns = new[] { TextAlignment.Left, TextAlignment.Center, TextAlignment.Right, TextAlignment.Right };
            var t = NewTable(3, 0.8, 1, 1);
            var rg = AddHeaderRow(t, new[] { "Artikal", "Kol.", "Cijena", "Iznos" }, aligns);
            foreach (var it in items)
                AddDataRow(rg, new[] { it.MenuItemName, it.Quantity.ToString(), N(it.UnitPrice), N(it.LineTotal) }, aligns);

            var bg = new SolidColorBrush(Color.FromRgb(243, 244, 246));
            var row = new TableRow();
            row.Cells.Add(CellOf("UKUPNO:", true, TextAlignment.Right, true, 9, bg, colSpan: 3));
            // The total again comes from payment.Amount, here printed without the KM suffix the
            // invoice uses.
            row.Cells.Add(CellOf(N(payment.Amount), true, TextAlignment.Right, true, 9, bg));
            rg.Rows.Add(row);
            doc.Blocks.Add(t);

            doc.Blocks.Add(Text($"Način plaćanja: {payment.Method}", 10, topMargin: 14));
            // A fiscal number takes precedence. Only when it is blank and the status is exactly
            // "Neuspjesno" is the failure note printed; any other state prints nothing here.
            if (!string.IsNullOrWhiteSpace(payment.FiscalNumber))
                doc.Blocks.Add(Text($"Fiskalni broj: {payment.FiscalNumber}", 10, true));
            else if (payment.FiscalStatus == "Neuspjesno")
                doc.Blocks.Add(Text($"Fiskalizacija nije uspjela: {payment.FiscalNote}", 10));

            if (order.Storniran)
            {
                doc.Blocks.Add(Text($"STORNIRANO: {order.StornoDate}" +
                    (string.IsNullOrWhiteSpace(order.StornoNote) ? "" : $" — {order.StornoNote}"), 10, true, topMargin: 10));
                // The storno fiscal number is shown only for a cancelled order that has one.
                if (!string.IsNullOrWhiteSpace(payment.FiscalStornoNumber))
                    doc.Blocks.Add(Text($"Fiskalni broj storna: {payment.FiscalStornoNumber}", 10, true));
            }

            // Receipts carry the print time but no signature blanks.
            AddFooter(doc, withSignature: false);
            return doc;
        }

        // KALKULACIJA CIJENE MALOPRODAJE
        public static FlowDocument BuildCalculation(Purchase purchase, List<PurchaseItem> items)
        {
            // Landscape orientation gives room for the 15-column calculation table.
            var doc = NewDocument(landscape: true);
            var c = CompanyRepository.Get();

            // The calculation builds its own header: company name, supplier, a line with invoice
            // number, calculation date and store, then the centred title with the calculation
            // number.
            doc.Blocks.Add(Text(c.Name, 12, true));
            doc.Blocks.Add(Text($"Dobavljač: {purchase.SupplierName}", 10, true, topMargin: 6));
            doc.Blocks.Add(Text(
                $"Broj fakture: {purchase.InvoiceNumber}    " +
                $"Datum kalkulacije: {purchase.Date}    " +
                $"Maloprodaja: {c.StoreName}", 9));
            doc.Blocks.Add(Text($"Kalkulacija cijene maloprodaje broj {purchase.CalcNumber}",
                15, true, TextAlignment.Center, topMargin: 12, bottomMargin: 4));

            // Kolone: 1 Rb, 2 Barkod/Šifra, 3 Naziv, 4 J.MJ., 5 Količina,
            // 6 Fakturna cijena, 7 Fakturna vrijednost, 8 Zavisni troškovi, 9 Nabavna cijena, 10 Nabavna vrijednost,
            // 11 Stopa RUC %, 12 Iznos RUC-a, 13 Stopa PDV %, 14 Iznos PDV-a, 15 MP cijena sa PDV-om
            var t = NewTable(0.5, 1.4, 2.8, 0.7, 0.8, 1.0, 1.0, 0.9, 1.0, 1.0, 0.7, 1.0, 0.6, 1.0, 1.1);
            // headerAligns is also passed to the data rows, so each column's header and values
            // share one alignment. It has 15 entries, one per column.
            var headerAligns = new[] { TextAlignment.Center, TextAlignment.Left, TextAlignment.Left, TextAlignment.Center, TextAlignment.Right,
                                       TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right,
                                       TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right };
            var rg = AddHeaderRow(t,
                new[] { "Rb", "Barkod/Šifra", "Trgovački naziv robe ili proizvoda", "Jed.\nmjere", "Količina",
                        "Fak. cijena\nbez PDV-a", "Fak. vrij.\nbez PDV-a", "Zavisni\ntrošak", "Nab. cijena\nbez PDV-a", "Nab. vrij.\nbez PDV-a",
                        "Stopa\nRUC %", "Iznos\nRUC-a", "Stopa\nPDV-a", "Iznos\nPDV-a", "MP cijena\nsa PDV-om" },
                headerAligns);
            // Red sa brojevima kolona prema obrascu
            AddDataRow(rg, new[] { "1", "-", "2", "3", "4", "5", "6=7-5", "7", "8", "9", "10", "11", "12", "13", "" }, headerAligns, bold: true);

            // rb numbers the item rows from 1. The column-number row above has no number of its
            // own.
            int rb = 1;
            foreach (var it in items)
            {
                // The code cell shows the barcode when present, otherwise the internal code,
                // otherwise an empty string. Every numeric value is printed as stored on the item;
                // nothing in this row is recomputed.
                AddDataRow(rg, new[]
                {
                    rb.ToString(), !string.IsNullOrWhiteSpace(it.Barcode) ? it.Barcode : (it.Code ?? ""), it.IngredientName,
                    it.Unit, Q(it.Quantity), N(it.UnitPrice), N(it.InvoiceValue), N(it.DependentCost), N(it.PurchaseUnitPrice),
                    N(it.PurchaseValue), N(it.RucPercent), N(it.RucAmount), N(it.VatRate), N(it.VatAmount), N(it.CalculatedMpUnitPrice)
                }, headerAligns);
                rb++;
            }

            var bg = new SolidColorBrush(Color.FromRgb(243, 244, 246));
            var row = new TableRow();
            // A five-column label plus ten further cells fills all 15 columns. Only value columns
            // are summed; unit-price and rate columns stay blank.
            row.Cells.Add(CellOf("Ukupno:", true, TextAlignment.Right, true, 8.5, bg, colSpan: 5));
            row.Cells.Add(CellOf("", true, TextAlignment.Right, true, 8.5, bg));
            row.Cells.Add(CellOf(N(items.Sum(i => i.InvoiceValue)), true, TextAlignment.Right, true, 8.5, bg));
            row.Cells.Add(CellOf(N(items.Sum(i => i.DependentCost)), true, TextAlignment.Right, true, 8.5, bg));
            row.Cells.Add(CellOf("", true, TextAlignment.Right, true, 8.5, bg));
            row.Cells.Add(CellOf(N(items.Sum(i => i.PurchaseValue)), true, TextAlignment.Right, true, 8.5, bg));
            row.Cells.Add(CellOf("", true, TextAlignment.Right, true, 8.5, bg));
            row.Cells.Add(CellOf(N(items.Sum(i => i.RucAmount)), true, TextAlignment.Right, true, 8.5, bg));
            row.Cells.Add(CellOf("", true, TextAlignment.Right, true, 8.5, bg));
            row.Cells.Add(CellOf(N(items.Sum(i => i.VatAmount)), true, TextAlignment.Right, true, 8.5, bg));
            // The last column's total sums MpValue, while the item rows in that column show the
            // unit MP price.
            row.Cells.Add(CellOf(N(items.Sum(i => i.MpValue)), true, TextAlignment.Right, true, 8.5, bg));
            rg.Rows.Add(row);

            doc.Blocks.Add(t);

            // Dno kalkulacije
            double nabVr = items.Sum(i => i.InvoiceValue);
            double accPdv = items.Sum(i => i.InvoiceValue * i.VatRate / 100);
            doc.Blocks.Add(Text($"Plaćena vrijednost dobavljaču:   {N(nabVr + accPdv)}", 10, topMargin: 14));
            doc.Blocks.Add(Text($"Plaćeni PDV dobavljaču:   {N(accPdv)}", 10));

            // The calculation ends with the signature blanks.
            AddFooter(doc);
            return doc;
        }

        // LAGER LISTA — prodajna + nabavna vrijednost
        public static FlowDocument BuildStockList(List<Ingredient> items, string department, string articleType)
        {
            var doc = NewDocument(landscape: true);
            // Each filter is appended to the subtitle only when it is non-null, so null leaves its
            // label out. An empty string still adds the label with nothing after it.
            string sub = "Stanje na dan " + DateTime.Now.ToString("dd.MM.yyyy");
            if (department != null) sub += " — odjeljenje: " + department;
            if (articleType != null) sub += " — vrsta: " + articleType;
            AddHeader(doc, "LAGER LISTA", sub);

            var aligns = new[] { TextAlignment.Center, TextAlignment.Left, TextAlignment.Left, TextAlignment.Center,
                                 TextAlignment.Center, TextAlignment.Center, TextAlignment.Right, TextAlignment.Right,
                                 TextAlignment.Right, TextAlignment.Right, TextAlignment.Right };
            var t = NewTable(0.5, 0.9, 2.8, 0.7, 1.0, 1.0, 1.0, 1.1, 1.2, 1.0, 1.2);
            var rg = AddHeaderRow(t, new[] { "Rb", "Šifra", "Naziv artikla", "J.m.", "Vrsta", "Odjelj.", "Zaliha",
                "Nab. cijena", "Vrij. nabavna", "MP cijena", "Vrij. maloprodajna" }, aligns);

            int rb = 1;
            foreach (var it in items)
            {
                // The Vrsta cell is derived only from IsTradeGood: trade goods versus material.
                AddDataRow(rg, new[]
                {
                    rb.ToString(), it.Code ?? "", it.Name, it.Unit, it.IsTradeGood ? "Trg. roba" : "Materijal", it.Department,
                    Q(it.CurrentStock), N(it.AvgPurchasePrice), N(it.StockValue), N(it.MpPrice), N(it.StockValueMp)
                }, aligns);
                rb++;
            }

            var bg = new SolidColorBrush(Color.FromRgb(243, 244, 246));
            var row = new TableRow();
            // The label spans eight columns, followed by purchase value, a blank MP price cell and
            // retail value, for 8 + 3 = 11 columns.
            row.Cells.Add(CellOf("UKUPNO:", true, TextAlignment.Right, true, 8.5, bg, colSpan: 8));
            row.Cells.Add(CellOf(N(items.Sum(i => i.StockValue)), true, TextAlignment.Right, true, 8.5, bg));
            row.Cells.Add(CellOf("", true, TextAlignment.Right, true, 8.5, bg));
            row.Cells.Add(CellOf(N(items.Sum(i => i.StockValueMp)), true, TextAlignment.Right, true, 8.5, bg));
            rg.Rows.Add(row);

            doc.Blocks.Add(t);
            AddFooter(doc);
            return doc;
        }

        // NORMATIVI (RECEPTURE)
        public static FlowDocument BuildRecipes(List<MenuItem> menuItems)
        {
            // Recipes print in portrait, one section per menu item, all under a single header.
            var doc = NewDocument(false);
            AddHeader(doc, "NORMATIVI (RECEPTURE)", "Stanje na dan " + DateTime.Now.ToString("dd.MM.yyyy"));
            var aligns = new[] { TextAlignment.Left, TextAlignment.Center, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right };

            // Each section has a bold name line and a price line, then either an ingredient table
            // or a note saying no recipe has been entered.
            foreach (var mi in menuItems)
            {
                // The repository is queried once per menu item, so n items cost n lookups.
                var lines = RecipeRepository.GetForMenuItem(mi.MenuItemId);
                doc.Blocks.Add(Text($"{mi.Name}   ({mi.ItemTypeLabel}, {mi.Department})", 11, true, topMargin: 14));
                doc.Blocks.Add(Text(
                    $"Prodajna cijena: {N(mi.SellingPrice)}    " +
                    $"Cijena koštanja: {N(mi.CostPrice)}    " +
                    $"Marža: {mi.MarginPercent:0.0}%", 9));

                // continue skips the table and its total for an item with no recipe lines, while
                // its name and prices stay printed.
                if (lines.Count == 0)
                {
                    doc.Blocks.Add(Text("(nema unesenog normativa)", 9, topMargin: 2, bottomMargin: 4));
                    continue;
                }

                var t = NewTable(3, 0.8, 1, 1.1, 1.1);
                var rg = AddHeaderRow(t, new[] { "Sirovina", "J.m.", "Količina", "Cijena", "Vrijednost" }, aligns);
                foreach (var l in lines)
                    AddDataRow(rg, new[] { l.IngredientName, l.Unit, Q(l.Quantity), N(l.IngredientPrice), N(l.LineCost) }, aligns);

                // The totals brush is created inside the loop, once per recipe table.
                var bg = new SolidColorBrush(Color.FromRgb(243, 244, 246));
                var row = new TableRow();
                // 4 + 1 = 5 columns. The total cost is the sum of LineCost over the printed lines.
                row.Cells.Add(CellOf("Ukupno cijena koštanja:", true, TextAlignment.Right, true, 8.5, bg, colSpan: 4));
                row.Cells.Add(CellOf(N(lines.Sum(l => l.LineCost)), true, TextAlignment.Right, true, 8.5, bg));
                rg.Rows.Add(row);
                doc.Blocks.Add(t);
            }

            AddFooter(doc);
            return doc;
        }

        // KNJIGA ŠANKA / KUHINJE — ulaz, izlaz, početno, završno stanje i vrijednost
        public static FlowDocument BuildDepartmentBook(string department, string dateFrom, string dateTo, List<BookLine> lines)
        {
            var doc = NewDocument(landscape: true);
            // Any department other than exactly "Šank" gets the kitchen title, including null.
            string naslov = department == "Šank" ? "KNJIGA ŠANKA" : "KNJIGA KUHINJE";
            AddHeader(doc, naslov, $"Period: {dateFrom} — {dateTo}");

            var aligns = new[] { TextAlignment.Center, TextAlignment.Left, TextAlignment.Center, TextAlignment.Right,
                                 TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right,
                                 TextAlignment.Right, TextAlignment.Right, TextAlignment.Right };
            var t = NewTable(0.5, 2.6, 0.6, 1.0, 0.9, 0.9, 1.0, 0.9, 1.1, 1.1, 1.1);
            var rg = AddHeaderRow(t, new[] { "Rb", "Naziv sirovine / robe", "J.m.", "Početno\nstanje",
                "Ulaz", "Izlaz", "Završno\nstanje", "Cijena", "Vrij. početna", "Vrij. izlaza", "Vrij. završna" }, aligns);

            int rb = 1;
            foreach (var l in lines)
            {
                // Quantities use Q and money values use N. Every figure is printed as supplied in
                // the BookLine.
                AddDataRow(rg, new[] { rb.ToString(), l.IngredientName, l.Unit, Q(l.OpeningStock),
                    Q(l.StockIn), Q(l.StockOut), Q(l.ClosingStock), N(l.UnitPrice),
                    N(l.OpeningValue), N(l.OutValue), N(l.ClosingValue) }, aligns);
                rb++;
            }

            var bg = new SolidColorBrush(Color.FromRgb(243, 244, 246));
            var row = new TableRow();
            // 8 + 3 = 11 columns. Totals cover opening, outgoing and closing value only.
            row.Cells.Add(CellOf("UKUPNO:", true, TextAlignment.Right, true, 8.5, bg, colSpan: 8));
            row.Cells.Add(CellOf(N(lines.Sum(l => l.OpeningValue)), true, TextAlignment.Right, true, 8.5, bg));
            row.Cells.Add(CellOf(N(lines.Sum(l => l.OutValue)), true, TextAlignment.Right, true, 8.5, bg));
            row.Cells.Add(CellOf(N(lines.Sum(l => l.ClosingValue)), true, TextAlignment.Right, true, 8.5, bg));
            rg.Rows.Add(row);

            doc.Blocks.Add(t);
            AddFooter(doc);
            return doc;
        }

        // TKM — TRGOVAČKA KNJIGA NA MALO, sa tekućim saldom.
        public static FlowDocument BuildTkm(string dateFrom, string dateTo, List<TkmEntry> entries, double openingBalance)
        {
            var doc = NewDocument(landscape: true);
            var c = CompanyRepository.Get();
            // The store name comes from company data and shares the subtitle with the period.
            AddHeader(doc, "TRGOVAČKA KNJIGA NA MALO (TKM)", $"Prodajno mjesto: {c.StoreName}    Period: {dateFrom} — {dateTo}");

            var aligns = new[] { TextAlignment.Center, TextAlignment.Center, TextAlignment.Center, TextAlignment.Center,
                                 TextAlignment.Left, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right };
            var t = NewTable(0.5, 1.0, 1.2, 0.9, 3.4, 1.2, 1.2, 1.2);
            var rg = AddHeaderRow(t, new[] { "Rb", "Datum", "Vrsta\ndokumenta", "Broj\ndok.", "Opis",
                "Zaduženje\n(ulaz po MP)", "Razduženje\n(prodaja po MP)", "Saldo" }, aligns);

            // The carried-over opening balance row comes first and fills only Opis and Saldo.
            AddDataRow(rg, new[] { "", "", "", "", "Početno stanje (prenos)", "", "", N(openingBalance) }, aligns, bold: true);

            int rb = 1;
            foreach (var e in entries)
            {
                // A zero debit or credit prints as an empty cell, so each line shows only the side
                // it moves. Balance is printed as supplied per entry, and a null document number
                // or description prints empty.
                AddDataRow(rg, new[] { rb.ToString(), e.EntryDate, e.DocType, e.DocNumber ?? "", e.Description ?? "",
                    e.DebitMp == 0 ? "" : N(e.DebitMp), e.CreditMp == 0 ? "" : N(e.CreditMp), N(e.Balance) }, aligns);
                rb++;
            }

            var bg = new SolidColorBrush(Color.FromRgb(243, 244, 246));
            var row = new TableRow();
            row.Cells.Add(CellOf("UKUPNO / ZAVRŠNI SALDO:", true, TextAlignment.Right, true, 8.5, bg, colSpan: 5));
            row.Cells.Add(CellOf(N(entries.Sum(e => e.DebitMp)), true, TextAlignment.Right, true, 8.5, bg));
            row.Cells.Add(CellOf(N(entries.Sum(e => e.CreditMp)), true, TextAlignment.Right, true, 8.5, bg));
            // The final balance is the last entry's Balance, or the opening balance when there are
            // no entries: opening 500.00 with no entries closes at 500.00. The debit and credit
            // totals are plain sums that exclude the opening balance.
            row.Cells.Add(CellOf(N(entries.Count > 0 ? entries[^1].Balance : openingBalance), true, TextAlignment.Right, true, 8.5, bg));
            rg.Rows.Add(row);

            doc.Blocks.Add(t);
            AddFooter(doc);
            return doc;
        }

        // KARTICA ARTIKLA — pokreti za jedan konkretan artikal u periodu, sa rastućim saldom.
        public static FlowDocument BuildArticleCard(Ingredient article, string dateFrom, string dateTo,
            double openingStock, List<StockMovement> movements)
        {
            var doc = NewDocument(landscape: true);
            AddHeader(doc, "KARTICA ARTIKLA", $"Period: {dateFrom} — {dateTo}");

            // Osnovni podaci o artiklu: dva para labela/vrijednost po redu, bez okvira.
            var infoTable = NewTable(1, 2, 1, 2);
            var infoRg = new TableRowGroup();
            // The local function appends straight into infoRg, which is attached to the table
            // after all four rows are added.
            void InfoRow(string l1, string v1, string l2, string v2)
            {
                var r = new TableRow();
                r.Cells.Add(CellOf(l1, true, TextAlignment.Left, border: false, fontSize: 9));
                r.Cells.Add(CellOf(v1, false, TextAlignment.Left, border: false, fontSize: 9));
                r.Cells.Add(CellOf(l2, true, TextAlignment.Left, border: false, fontSize: 9));
                r.Cells.Add(CellOf(v2, false, TextAlignment.Left, border: false, fontSize: 9));
                infoRg.Rows.Add(r);
            }
            InfoRow("Šifra:", article.Code ?? "", "Barkod:", article.Barcode ?? "");
            InfoRow("Naziv:", article.Name, "Jed. mjere:", article.Unit);
            InfoRow("Vrsta artikla:", article.ArticleTypeLabel, "Odjeljenje:", article.Department);
            InfoRow("Nabavna cijena:", N(article.AvgPurchasePrice), "MP cijena:", N(article.MpPrice));
            infoTable.RowGroups.Add(infoRg);
            doc.Blocks.Add(infoTable);

            var aligns = new[] { TextAlignment.Center, TextAlignment.Center, TextAlignment.Center, TextAlignment.Center,
                                 TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Left };
            var t = NewTable(0.5, 1.0, 0.8, 0.8, 0.9, 0.9, 1.0, 1.0, 2.6);
            var rg = AddHeaderRow(t, new[] { "Rb", "Datum", "Vrsta", "Dokument", "Ulaz", "Izlaz", "Stanje", "Cijena", "Napomena" }, aligns);

            // The opening stock row shows the quantity in the Stanje column with no movement data.
            AddDataRow(rg, new[] { "", "", "", "", "", "", Q(openingStock), "", "Početno stanje (prenos)" }, aligns, bold: true);

            int rb = 1;
            double sumIn = 0, sumOut = 0;
            foreach (var m in movements)
            {
                // Only a MovementType of exactly "Ulaz" counts as incoming. Every other type is
                // added to the outgoing total and printed in the Izlaz column.
                bool isIn = m.MovementType == "Ulaz";
                if (isIn) sumIn += m.Quantity; else sumOut += m.Quantity;
                // Examples: RefType "Purchase" with RefId 12 gives "Kalk. 12", and "Order" with 7
                // gives "Račun 7". Any other type prints its own name. A blank type, or a null or
                // zero id, gives an empty cell.
                string documentRef = string.IsNullOrWhiteSpace(m.RefType) || m.RefId == null || m.RefId == 0
                    ? "" : (m.RefType == "Purchase" ? $"Kalk. {m.RefId}" : m.RefType == "Order" ? $"Račun {m.RefId}" : m.RefType);
                // Stanje shows each movement's RunningBalance as supplied.
                AddDataRow(rg, new[] { rb.ToString(), m.MovementDate, m.MovementType, documentRef,
                    isIn ? Q(m.Quantity) : "", isIn ? "" : Q(m.Quantity),
                    Q(m.RunningBalance), N(m.UnitPrice), m.Note ?? "" }, aligns);
                rb++;
            }

            var bg = new SolidColorBrush(Color.FromRgb(243, 244, 246));
            var row = new TableRow();
            // 4 + 5 = 9 columns. The final cell labels the closing stock.
            row.Cells.Add(CellOf("UKUPNO:", true, TextAlignment.Right, true, 8.5, bg, colSpan: 4));
            row.Cells.Add(CellOf(Q(sumIn), true, TextAlignment.Right, true, 8.5, bg));
            row.Cells.Add(CellOf(Q(sumOut), true, TextAlignment.Right, true, 8.5, bg));
            // The closing stock here is recomputed as opening + in − out, e.g. 10 + 5 − 3 = 12,
            // rather than taken from the last RunningBalance.
            row.Cells.Add(CellOf(Q(openingStock + sumIn - sumOut), true, TextAlignment.Right, true, 8.5, bg));
            row.Cells.Add(CellOf("", true, TextAlignment.Right, true, 8.5, bg));
            row.Cells.Add(CellOf("Završno stanje", true, TextAlignment.Left, true, 8.5, bg));
            rg.Rows.Add(row);

            doc.Blocks.Add(t);
            AddFooter(doc);
            return doc;
        }

        // ŠIFRARNIK ARTIKALA — pregled svih sifriranih artikala (sirovine + trgovačka roba)
        // zajedno sa svim prodajnim artiklima iz Maloprodaje (jelovnik + gotovi artikli).
        public static FlowDocument BuildArticleCodebook(List<Ingredient> stockItems, List<MenuItem> saleItems)
        {
            // The codebook prints two independent tables in landscape under one header: stock
            // articles first, then sale articles.
            var doc = NewDocument(landscape: true);
            AddHeader(doc, "ŠIFRARNIK ARTIKALA", "Stanje na dan " + DateTime.Now.ToString("dd.MM.yyyy"));

            doc.Blocks.Add(Text("A) Materijal i trgovačka roba (zalihe)", 11, true, topMargin: 10));
            var aligns = new[] { TextAlignment.Center, TextAlignment.Left, TextAlignment.Center, TextAlignment.Center,
                                 TextAlignment.Center, TextAlignment.Right, TextAlignment.Right };
            var t = NewTable(0.9, 3, 0.7, 1.2, 1.0, 1.1, 1.1);
            var rg = AddHeaderRow(t, new[] { "Šifra", "Naziv", "J.m.", "Vrsta artikla", "Odjeljenje", "Nab. cijena", "MP cijena" }, aligns);
            // The type label is derived only from IsTradeGood.
            foreach (var s in stockItems)
                AddDataRow(rg, new[] { s.Code ?? "", s.Name, s.Unit, s.IsTradeGood ? "Trgovačka roba" : "Materijal",
                    s.Department, N(s.AvgPurchasePrice), N(s.MpPrice) }, aligns);
            doc.Blocks.Add(t);

            doc.Blocks.Add(Text("B) Prodajni artikli (šifrarnik kase)", 11, true, topMargin: 16));
            var aligns2 = new[] { TextAlignment.Center, TextAlignment.Left, TextAlignment.Center, TextAlignment.Center,
                                  TextAlignment.Center, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right };
            var t2 = NewTable(0.9, 3, 1.2, 1.2, 1.0, 1.1, 1.1, 0.9);
            var rg2 = AddHeaderRow(t2, new[] { "Šifra", "Naziv", "Vrsta", "Kategorija", "Odjeljenje", "Prod. cijena", "Koštanje", "Marža %" }, aligns2);
            // Sale prices and cost use N, while the margin shows one decimal without a percent
            // sign.
            foreach (var m in saleItems)
                AddDataRow(rg2, new[] { m.Code ?? "", m.Name, m.ItemTypeLabel, m.CategoryName, m.Department,
                    N(m.SellingPrice), N(m.CostPrice), m.MarginPercent.ToString("0.0") }, aligns2);
            doc.Blocks.Add(t2);

            // The codebook carries the print time but no signature blanks.
            AddFooter(doc, withSignature: false);
            return doc;
        }
    }
}
