/*
 * Shows a FlowDocument by writing a paginated copy into a temporary XPS file and displaying its
 * fixed pages. Printing and saving each render their own fresh clone, so pagination never runs on
 * `_document` itself. The preview is built on Loaded; on Closed the viewer is detached, the
 * package is closed and the temp file is deleted. Show opens the window modally.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Xps.Packaging;

namespace RestoranPOS.Views;

/// <summary>
/// Univerzalni pregled i štampa dokumenata (FlowDocument) — prikaz u prozoru,
/// direktan poziv za štampu ili snimanje u PDF (preko dijaloga za štampu).
/// </summary>
public partial class PrintPreviewWindow : Window
{
    /// <summary>
    /// Source document; every render works on a clone of it.
    /// </summary>
    private readonly FlowDocument _document;
    private readonly string _title;
    /// <summary>
    /// Set by ShowPreview and deleted by CleanupTemp.
    /// </summary>
    private string? _tempXpsPath;
    // Pregled čita stranice iz XPS paketa dok je prozor otvoren — zatvara se tek pri zatvaranju prozora.
    private XpsDocument? _xps;

    public PrintPreviewWindow(FlowDocument document, string title)
    {
        InitializeComponent();
        _document = document;
        _title = title;
        DocTitle.Text = title;
        Title = $"Pregled: {title}";
        // The preview is built only once the window is loaded, and cleanup waits for Closed
        // because the viewer reads from the open package.
        Loaded += (_, _) => ShowPreview();
        Closed += (_, _) => CleanupTemp();
    }

    private void ShowPreview()
    {
        try
        {
            // A GUID-based name gives each preview window its own temp file.
            _tempXpsPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"RestoranPOS_{Guid.NewGuid():N}.xps");
            var clone = CloneDocument(_document);
            _xps = new XpsDocument(_tempXpsPath, System.IO.FileAccess.ReadWrite);
            var writer = XpsDocument.CreateXpsDocumentWriter(_xps);
            var paginator = ((IDocumentPaginatorSource)clone).DocumentPaginator;
            // Page height is 0.7072 times the page width, e.g. 800 wide gives 565.76 high; it is
            // set on the clone's paginator.
            paginator.PageSize = new Size(clone.PageWidth, clone.PageWidth * 0.7072);
            writer.Write(paginator);
            Viewer.Document = _xps.GetFixedDocumentSequence();
        }
        catch (Exception ex)
        {
            // On failure the viewer stays empty; any temp file created is still removed on close.
            MessageBox.Show("Greška pri pripremi pregleda: " + ex.Message, "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A XAML save-and-load round trip returns a separate document, so paginating it leaves the
    /// source's layout alone.
    /// </summary>
    private static FlowDocument CloneDocument(FlowDocument source)
    {
        // Standardni način za "kopiranje" FlowDocument-a u XAML-u
        string xaml = XamlWriter.Save(source);
        using var reader = new System.IO.StringReader(xaml);
        using var xmlReader = System.Xml.XmlReader.Create(reader);
        return (FlowDocument)XamlReader.Load(xmlReader);
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new System.Windows.Controls.PrintDialog();
        if (dlg.ShowDialog() != true) return;
        try
        {
            var clone = CloneDocument(_document);
            var paginator = ((IDocumentPaginatorSource)clone).DocumentPaginator;
            // Printing sizes pages to the chosen printer's printable area, not to the preview
            // ratio.
            paginator.PageSize = new Size(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight);
            dlg.PrintDocument(paginator, _title);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Greška pri štampi: " + ex.Message, "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SavePdf_Click(object sender, RoutedEventArgs e)
    {
        // This note appears before the save dialog, even if the user then cancels.
        MessageBox.Show("Za PDF: kliknite \"Štampaj\" i u listi štampača odaberite\n\"Microsoft Print to PDF\" — zatim odaberite gdje snimiti fajl.\n\nAlternativno, sada ćete snimiti XPS fajl.",
            "Snimanje u PDF", MessageBoxButton.OK, MessageBoxImage.Information);
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "XPS dokument (*.xps)|*.xps",
            FileName = SanitizeFileName(_title) + ".xps"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // An existing file is deleted first so the package is written fresh rather than opened
            // over old content.
            if (System.IO.File.Exists(dlg.FileName)) System.IO.File.Delete(dlg.FileName);
            // `using` closes the package when the block ends, which completes the file on disk.
            using var xps = new XpsDocument(dlg.FileName, System.IO.FileAccess.ReadWrite);
            var writer = XpsDocument.CreateXpsDocumentWriter(xps);
            var clone = CloneDocument(_document);
            var paginator = ((IDocumentPaginatorSource)clone).DocumentPaginator;
            paginator.PageSize = new Size(clone.PageWidth, clone.PageWidth * 0.7072);
            writer.Write(paginator);
            MessageBox.Show($"Snimljeno: {dlg.FileName}", "Uspjeh", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Greška pri snimanju: " + ex.Message, "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string SanitizeFileName(string name)
    {
        // Each invalid character becomes an underscore, e.g. "Račun 1/2" becomes "Račun 1_2".
        foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void CleanupTemp()
    {
        try
        {
            // The viewer is detached before the package is closed and the file deleted; any
            // exception is swallowed so closing the window is not interrupted.
            Viewer.Document = null;
            _xps?.Close();
            if (_tempXpsPath != null && System.IO.File.Exists(_tempXpsPath))
                System.IO.File.Delete(_tempXpsPath);
        }
        catch { /* ignoriši */ }
    }

    /// <summary>
    /// Owner is set only when one is given; ShowDialog blocks until the preview is closed.
    /// </summary>
    public static void Show(Window? owner, FlowDocument doc, string title)
    {
        var win = new PrintPreviewWindow(doc, title);
        if (owner != null) win.Owner = owner;
        win.ShowDialog();
    }
}
