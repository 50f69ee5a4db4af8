/*
 * Prints kitchen and bar order tickets to Windows print queues. SendToKitchen reads settings and
 * each menu item's department, splits the order into kitchen and bar groups, and calls PrintTicket
 * once per non-empty group. PrintTicket builds a narrow ticket with BuildTicket and sends it to
 * the named queue through an XPS writer. Errors come back as values rather than exceptions:
 * PrintTicket returns a success flag with a message, and SendToKitchen gathers these into a list.
 * GetInstalledPrinters supplies the sorted queue names to choose printers from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Printing;
using System.Windows.Xps;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Services;

public static class KitchenPrintService
{
    public static List<string> GetInstalledPrinters()
    {
        try
        {
            using var server = new LocalPrintServer();
            return server.GetPrintQueues().Select(q => q.FullName).OrderBy(n => n).ToList();
        }
        catch
        {
            // Any failure while reaching the local print server gives an empty list instead of
            // throwing.
            return new List<string>();
        }
    }

    private static FlowDocument BuildTicket(string title, string tableName, string userName, List<OrderItem> items, string? napomena = null)
    {
        // A width of 300 device-independent units (1/96 inch each) is about 79 mm, a receipt-roll
        // width. An infinite ColumnWidth keeps the text in one column.
        var doc = new FlowDocument
        {
            PageWidth = 300,
            PagePadding = new Thickness(8),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            ColumnWidth = double.PositiveInfinity
        };

        doc.Blocks.Add(new Paragraph(new Run(title)) { FontSize = 20, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 6) });
        doc.Blocks.Add(new Paragraph(new Run($"STO: {tableName}")) { FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0) });
        if (!string.IsNullOrWhiteSpace(userName))
            doc.Blocks.Add(new Paragraph(new Run($"Konobar: {userName}")) { Margin = new Thickness(0) });
        // The time printed is the local clock when the ticket is built, not when the order was
        // taken.
        doc.Blocks.Add(new Paragraph(new Run($"Vrijeme: {DateTime.Now:dd.MM.yyyy HH:mm:ss}")) { Margin = new Thickness(0, 0, 0, 4) });
        if (!string.IsNullOrWhiteSpace(napomena))
            doc.Blocks.Add(new Paragraph(new Run(napomena)) { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
        doc.Blocks.Add(new Paragraph(new Run(new string('-', 32))) { Margin = new Thickness(0) });

        foreach (var i in items)
        {
            // Each item becomes one bold line, e.g. quantity 2 of "Pizza" prints "2x  Pizza".
            doc.Blocks.Add(new Paragraph(new Run($"{i.Quantity}x  {i.MenuItemName}"))
            {
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 3, 0, 0)
            });
        }
        doc.Blocks.Add(new Paragraph(new Run(new string('-', 32))) { Margin = new Thickness(0, 6, 0, 0) });

        return doc;
    }

    public static (bool success, string? error) PrintTicket(string printerName, string title, string tableName, string userName, List<OrderItem> items, string? napomena = null)
    {
        // An empty group counts as success, so nothing is printed and no error is reported.
        if (items.Count == 0) return (true, null);
        if (string.IsNullOrWhiteSpace(printerName))
            return (false, $"Štampač za '{title}' nije podešen (Podaci firme → Kuhinja i štampa).");

        try
        {
            var doc = BuildTicket(title, tableName, userName, items, napomena);

            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(printerName);

            var writer = PrintQueue.CreateXpsDocumentWriter(queue);
            var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            // A page height of 2000 units lets a normal ticket fit on one tall page; longer
            // tickets run onto further pages.
            paginator.PageSize = new Size(doc.PageWidth, 2000);
            writer.Write(paginator);
            return (true, null);
        }
        catch (Exception ex)
        {
            // The exception text goes back to the caller, which prefixes it with the destination
            // name.
            return (false, ex.Message);
        }
    }

    // Podešen je bar jedan štampač (kuhinja/šank); bez ijednog naplata ne upozorava na slanje.
    public static bool StampacPodesen => !string.IsNullOrWhiteSpace(SettingsRepository.Get("stampac_kuhinje", ""))
        || !string.IsNullOrWhiteSpace(SettingsRepository.Get("stampac_sanka", ""));

    // Vraca listu gresaka (prazna = uspjesno)
    public static List<string> SendToKitchen(string tableName, string userName, List<OrderItem> items, bool force = false, string? napomena = null)
    {
        var errors = new List<string>();
        if (items.Count == 0) return errors;
        // Unless force is set, the value "NIKAD" turns sending off; the default "NAPLATOM" or any
        // other value continues.
        if (!force && SettingsRepository.Get("nacin_slanja_kuhinji", "NAPLATOM") == "NIKAD") return errors;

        // ToDictionary throws if two menu items share an id. Order items whose menu item is
        // missing, or whose department is neither of the two names, go to neither group.
        var odjeli = MenuItemRepository.GetAll()
            .ToDictionary(m => m.MenuItemId, m => m.Department);

        var kuhinja = items.Where(i => odjeli.TryGetValue(i.MenuItemId, out var d) && d == "Kuhinja").ToList();
        var sank = items.Where(i => odjeli.TryGetValue(i.MenuItemId, out var d) && d == "Šank").ToList();

        var saljiKuhinji = SettingsRepository.Get("salji_kuhinji", "1") == "1";
        var saljiSanku = SettingsRepository.Get("salji_sanku", "1") == "1";
        // A disabled destination gets an empty printer name, so it doesn't count toward
        // printersConfigured.
        var printerKuhinja = saljiKuhinji ? SettingsRepository.Get("stampac_kuhinje", "") : "";
        var printerSank = saljiSanku ? SettingsRepository.Get("stampac_sanka", "") : "";
        bool printersConfigured = !string.IsNullOrWhiteSpace(printerKuhinja) || !string.IsNullOrWhiteSpace(printerSank);
        // This single error is returned only when a destination is enabled and there are items to
        // route. If just one printer is set, the other group's PrintTicket reports its own
        // missing-printer error.
        if ((saljiKuhinji || saljiSanku) && !printersConfigured && (kuhinja.Count > 0 || sank.Count > 0))
        {
            errors.Add("Nijedan štampač (kuhinja/šank) nije podešen u Postavkama (Podaci firme → Kuhinja i štampa).");
            return errors;
        }

        // The groups print independently, so a kitchen failure does not stop the bar ticket.
        if (kuhinja.Count > 0 && saljiKuhinji)
        {
            var (success, error) = PrintTicket(printerKuhinja, "KUHINJA", tableName, userName, kuhinja, napomena);
            if (!success) errors.Add($"Kuhinja: {error}");
        }
        if (sank.Count > 0 && saljiSanku)
        {
            var (success, error) = PrintTicket(printerSank, "ŠANK", tableName, userName, sank, napomena);
            if (!success) errors.Add($"Šank: {error}");
        }
        return errors;
    }
}
