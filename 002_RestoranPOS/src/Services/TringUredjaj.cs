/*
 * Talks to a fiscal device server over HTTP by posting XML commands and reading back an XML reply.
 * Every public operation first logs in with the configured operator and password, then builds its
 * command and sends it through one shared sender to a command path under the configured base
 * address. Each reply is checked for an OK status, and a failure becomes an
 * InvalidOperationException carrying the device's messages. Receipts and cancellations also return
 * the fiscal number that the device reports.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Services;

public class TringUredjaj : IFiskalniUredjaj
{
    public string Naziv => "TRING";

    /// <summary>
    /// Reads the base address from settings on every call, so a changed setting takes effect on the
    /// next command. Trailing slashes are removed so that joining it with "/" and the command name
    /// gives exactly one separator.
    /// </summary>
    private static string BazniUrl()
    {
        string adresa = SettingsRepository.Get("tring_http_adresa", "");
        if (string.IsNullOrWhiteSpace(adresa))
            throw new InvalidOperationException("Tring HTTP adresa nije podešena u Postavkama.");
        return adresa.TrimEnd('/');
    }

    /// <summary>
    /// One client is shared by all calls; a request that gets no answer within 25 seconds fails
    /// with an exception.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>
    /// Invariant culture keeps prices and quantities in dot-decimal form whatever the machine's
    /// regional settings are.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Sends synchronously and blocks the caller until the reply arrives. The HTTP status is not
    /// inspected; an empty body throws here, and a body that is not XML makes Parse throw.
    /// </summary>
    private static XElement Posalji(string komanda, XElement sadrzaj)
    {
        string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                     sadrzaj.ToString(SaveOptions.DisableFormatting);
        using var poruka = new HttpRequestMessage(HttpMethod.Post, $"{BazniUrl()}/{komanda}")
        {
            Content = new StringContent(xml, Encoding.UTF8, "text/xml")
        };
        using var odgovor = Http.Send(poruka);
        string tekst = odgovor.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        if (string.IsNullOrWhiteSpace(tekst))
            throw new InvalidOperationException($"Tring server nije vratio odgovor na komandu '{komanda}'.");
        return XDocument.Parse(tekst).Root!;
    }

    private static void ProvjeriOk(XElement? kasaOdgovor, string opis)
    {
        // A null reply or a missing element falls through to "" and is treated as a failure.
        if ((kasaOdgovor?.Element("VrstaOdgovora")?.Value ?? "") == "OK") return;
        // Collects the non-blank Naziv texts of all Odgovor elements into the error text; if none
        // exist, a generic message is used.
        var odgovori = kasaOdgovor?.Element("Odgovori")?.Elements("Odgovor")
            .Select(o => o.Element("Naziv")?.Value)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToList() ?? new List<string?>();
        string greska = odgovori.Count > 0 ? string.Join(", ", odgovori) : "nepoznata greška";
        throw new InvalidOperationException($"{opis} — fiskalni uređaj javio grešku: {greska}");
    }

    private static void Inicijalizacija()
    {
        string op = SettingsRepository.Get("tring_operator", "0");
        string pw = SettingsRepository.Get("tring_lozinka", "0");
        // A setting stored as blank falls back to "0", the same value used when the key is absent.
        if (string.IsNullOrWhiteSpace(op)) op = "0";
        if (string.IsNullOrWhiteSpace(pw)) pw = "0";
        var komanda = new XElement("Operator",
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
            new XAttribute(XNamespace.Xmlns + "xsd", Xsd),
            new XElement("BrojOperatora", op),
            new XElement("Lozinka", pw));
        ProvjeriOk(Posalji("inicijalizacija", komanda), "Prijava na fiskalni uređaj (inicijalizacija)");
    }

    private static string Stopa(double pdvStopa)
    {
        // The VAT rate is compared as a whole number, so 17 gives "E" while 0 or 0.17 gives "K".
        // Every line on a receipt gets the same code.
        return pdvStopa >= 1 ? "E" : "K";
    }

    private static string Skrati(string s, int max)
    {
        // Null or empty names become "", so a missing name never throws.
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length <= max ? s : s.Substring(0, max);
    }

    /// <summary>
    /// These are the standard XML Schema instance and schema namespaces, declared as xmlns prefixes
    /// on every command root.
    /// </summary>
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    private static readonly XNamespace Xsd = "http://www.w3.org/2001/XMLSchema";

    private static XElement StavkeXml(List<OrderItem> stavke, double vatRate)
    {
        var racun = new XElement("StavkeRacuna");
        foreach (var t in stavke)
        {
            // Names are cut to 28 characters. Prices are written as "0.00", so 4.5 becomes "4.50".
            // Group and PLU are always 0.
            var artikal = new XElement("artikal",
                new XElement("Sifra", t.MenuItemId.ToString()),
                new XElement("Naziv", Skrati(t.MenuItemName, 28)),
                new XElement("JM", "kom"),
                new XElement("Cijena", t.UnitPrice.ToString("0.00", Inv)),
                new XElement("Stopa", Stopa(vatRate)),
                new XElement("Grupa", 0),
                new XElement("PLU", 0));
            // Quantity uses "0.###", so 2 becomes "2", 1.5 becomes "1.5" and 0.3333 is rounded to
            // "0.333". The discount is always "0".
            racun.Add(new XElement("RacunStavka",
                artikal,
                new XElement("Kolicina", t.Quantity.ToString("0.###", Inv)),
                new XElement("Rabat", "0")));
        }
        return racun;
    }

    public string FiskalizirajRacun(Order order, Payment payment, List<OrderItem> stavke, double vatRate)
    {
        Inicijalizacija();
        // Any method other than exactly "Kartica" is sent as cash.
        string oznakaPlacanja = payment.Method == "Kartica" ? "Kartica" : "Gotovina";
        // The order id serves as both the request number and the receipt number. The payment
        // amount is sent as "0".
        var komanda = new XElement("RacunZahtjev",
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
            new XAttribute(XNamespace.Xmlns + "xsd", Xsd),
            new XElement("BrojZahtjeva", order.OrderId),
            new XElement("VrstaZahtjeva", 0),
            new XElement("NoviObjekat",
                StavkeXml(stavke, vatRate),
                new XElement("VrstePlacanja",
                    new XElement("VrstaPlacanja",
                        new XElement("Oznaka", oznakaPlacanja),
                        new XElement("Iznos", "0"))),
                new XElement("Napomena", ""),
                new XElement("BrojRacuna", order.OrderId)));

        var odgovor = Posalji("stampatifiskalniracun", komanda);
        ProvjeriOk(odgovor, $"Fiskalizacija računa #{order.OrderId}");

        // The fiscal number is the Vrijednost of the Odgovor whose Naziv is BrojFiskalnogRacuna.
        string? broj = odgovor.Element("Odgovori")?.Elements("Odgovor")
            .FirstOrDefault(o => o.Element("Naziv")?.Value == "BrojFiskalnogRacuna")
            ?.Element("Vrijednost")?.Value;
        // The device has already accepted the receipt here, yet the call still fails;
        // FiscalService catches this and records the payment as failed.
        if (string.IsNullOrWhiteSpace(broj))
            throw new InvalidOperationException($"Račun #{order.OrderId} je poslan, ali uređaj nije vratio fiskalni broj.");
        return broj;
    }

    public string StornirajRacun(Order order, Payment payment, List<OrderItem> stavke, double vatRate)
    {
        // This guard repeats the check in FiscalService.Storniraj, so a direct call without a
        // fiscal number fails before any network traffic.
        if (string.IsNullOrWhiteSpace(payment.FiscalNumber))
            throw new InvalidOperationException("Račun nema fiskalni broj — nije fiskaliziran, storno na uređaju nije potreban.");
        Inicijalizacija();
        // Unlike a sale, the real payment amount is sent, and the receipt number is the original
        // fiscal number rather than the order id.
        var komanda = new XElement("RacunZahtjev",
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
            new XAttribute(XNamespace.Xmlns + "xsd", Xsd),
            new XElement("BrojZahtjeva", order.OrderId),
            new XElement("VrstaZahtjeva", 2),
            new XElement("NoviObjekat",
                StavkeXml(stavke, vatRate),
                new XElement("VrstePlacanja",
                    new XElement("VrstaPlacanja",
                        new XElement("Oznaka", payment.Method == "Kartica" ? "Kartica" : "Gotovina"),
                        new XElement("Iznos", payment.Amount.ToString("0.00", Inv)))),
                new XElement("Napomena", ""),
                new XElement("BrojRacuna", payment.FiscalNumber)));

        var odgovor = Posalji("stampatireklamiraniracun", komanda);
        ProvjeriOk(odgovor, $"Storno (reklamirani račun) za fiskalni broj {payment.FiscalNumber}");
        // A missing fiscal number in the reply yields "" instead of an exception, unlike
        // FiskalizirajRacun.
        return odgovor.Element("Odgovori")?.Elements("Odgovor")
            .FirstOrDefault(o => o.Element("Naziv")?.Value == "BrojFiskalnogRacuna")
            ?.Element("Vrijednost")?.Value ?? "";
    }

    /// <summary>Provjera da Tring server uopšte radi — GET na /test.</summary>
    public static (bool ok, string poruka) TestVeze()
    {
        // Never throws: a missing address, a timeout or a refused connection all come back as a
        // false result with a message.
        try
        {
            using var poruka = new HttpRequestMessage(HttpMethod.Get, $"{BazniUrl()}/test");
            using var odgovor = Http.Send(poruka);
            string tekst = odgovor.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // A successful reply with an empty body is reported with a fixed confirmation text
            // instead.
            return odgovor.IsSuccessStatusCode
                ? (true, string.IsNullOrWhiteSpace(tekst) ? "Veza uspostavljena." : tekst)
                : (false, $"Server je odgovorio sa statusom {(int)odgovor.StatusCode}.");
        }
        catch (Exception ex)
        {
            return (false, $"Nije moguće uspostaviti vezu: {ex.Message}");
        }
    }

    public static void PresjekStanjaX()
    {
        Inicijalizacija();
        // The request number is taken from the clock's ticks and kept in the range 0–999999; ticks
        // ending in …123456789 give 456789.
        var komanda = new XElement("Zahtjev",
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
            new XAttribute(XNamespace.Xmlns + "xsd", Xsd),
            new XElement("BrojZahtjeva", DateTime.Now.Ticks % 1_000_000),
            new XElement("VrstaZahtjeva", 3),
            new XElement("Parametri"));
        var odgovor = Posalji("stampatipresjekstanja", komanda);
        ProvjeriOk(odgovor, "Presjek stanja (X)");
    }

    public static void DnevniIzvjestajZ()
    {
        Inicijalizacija();
        var komanda = new XElement("Zahtjev",
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
            new XAttribute(XNamespace.Xmlns + "xsd", Xsd),
            new XElement("BrojZahtjeva", DateTime.Now.Ticks % 1_000_000),
            new XElement("VrstaZahtjeva", 4),
            new XElement("Parametri"));
        var odgovor = Posalji("stampatidnevniizvjestaj", komanda);
        ProvjeriOk(odgovor, "Dnevni izvještaj (Z)");
    }

    public static void PeriodicniIzvjestaj(DateTime od, DateTime doD)
    {
        Inicijalizacija();
        // The date limits are written with day and month without leading zeros, a four-digit year
        // and 24-hour time, in invariant culture.
        var komanda = new XElement("Zahtjev",
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
            new XAttribute(XNamespace.Xmlns + "xsd", Xsd),
            new XElement("BrojZahtjeva", DateTime.Now.Ticks % 1_000_000),
            new XElement("VrstaZahtjeva", 5),
            new XElement("Parametri",
                new XElement("Parametar",
                    new XElement("Naziv", "odDatuma"),
                    new XElement("Vrijednost", od.ToString("d.M.yyyy HH:mm:ss", Inv))),
                new XElement("Parametar",
                    new XElement("Naziv", "doDatuma"),
                    new XElement("Vrijednost", doD.ToString("d.M.yyyy HH:mm:ss", Inv)))));
        var odgovor = Posalji("stampatiperiodicniizvjestaj", komanda);
        ProvjeriOk(odgovor, "Periodični izvještaj");
    }

    public static void UnosNovca(double iznos)
    {
        Inicijalizacija();
        // Only the command path tells a cash deposit from a cash withdrawal; the request type and
        // body are built the same way in both.
        var komanda = new XElement("RacunZahtjev",
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
            new XAttribute(XNamespace.Xmlns + "xsd", Xsd),
            new XElement("BrojZahtjeva", DateTime.Now.Ticks % 1_000_000),
            new XElement("VrstaZahtjeva", 7),
            new XElement("NoviObjekat",
                new XElement("Oznaka", "Gotovina"),
                new XElement("Iznos", iznos.ToString("0.00", Inv))));
        var odgovor = Posalji("unosnovca", komanda);
        ProvjeriOk(odgovor, "Unos depozita");
    }

    public static void PovratNovca(double iznos)
    {
        Inicijalizacija();
        // Sent to "povratnovca"; apart from that path and the error text, it matches UnosNovca.
        var komanda = new XElement("RacunZahtjev",
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
            new XAttribute(XNamespace.Xmlns + "xsd", Xsd),
            new XElement("BrojZahtjeva", DateTime.Now.Ticks % 1_000_000),
            new XElement("VrstaZahtjeva", 7),
            new XElement("NoviObjekat",
                new XElement("Oznaka", "Gotovina"),
                new XElement("Iznos", iznos.ToString("0.00", Inv))));
        var odgovor = Posalji("povratnovca", komanda);
        ProvjeriOk(odgovor, "Isplata depozita");
    }
}
