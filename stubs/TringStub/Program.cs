// ZAMJENA (stand-in) ZA TRING FISKALNI UREĐAJ — nije pravi uređaj i ništa ne štampa niti fiskalizuje.
// Napisan samo iz onoga što RestoranPOS (Services/TringUredjaj.cs) šalje i čita: HTTP + XML na
// 127.0.0.1:PORT (podrazumijevano 8085). Fiskalni brojevi se broje od 1 i pamte samo dok program radi.
// Pokretanje: dotnet run --project stubs/TringStub -- [port]
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace TringStub;

public static class TringServer
{
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8085;
        Pokreni(port);
        Console.WriteLine($"Tring stand-in sluša na http://127.0.0.1:{port}/ (Ctrl+C za kraj)");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Pokreni(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var uredjaj = new Uredjaj();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { break; }
                string komanda = ctx.Request.Url!.AbsolutePath.Trim('/').ToLowerInvariant();
                string tijelo = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string odgovor = komanda == "test" ? "Tring stand-in radi." : uredjaj.Obradi(komanda, tijelo).ToString();
                var bajtovi = Encoding.UTF8.GetBytes(odgovor);
                ctx.Response.ContentType = komanda == "test" ? "text/plain; charset=utf-8" : "text/xml; charset=utf-8";
                ctx.Response.OutputStream.Write(bajtovi);
                ctx.Response.Close();
            }
        });
        return listener;
    }

    private class Uredjaj
    {
        private int _zadnjiBroj;
        private readonly HashSet<string> _izdati = new();

        public XElement Obradi(string komanda, string tijelo)
        {
            XElement zahtjev;
            try { zahtjev = XDocument.Parse(tijelo).Root!; }
            catch { return Odgovor("Greska", "Neispravan XML zahtjev"); }

            lock (this)
            {
                switch (komanda)
                {
                    case "inicijalizacija":
                        return zahtjev.Name.LocalName == "Operator" && zahtjev.Element("BrojOperatora") != null
                            ? Odgovor("OK") : Odgovor("Greska", "Nedostaje operator");
                    case "stampatifiskalniracun":
                        if (zahtjev.Element("VrstaZahtjeva")?.Value != "0" || zahtjev.Element("NoviObjekat")?.Element("StavkeRacuna") == null)
                            return Odgovor("Greska", "Neispravan zahtjev za fiskalni račun");
                        return NoviRacun();
                    case "stampatireklamiraniracun":
                        string original = zahtjev.Element("NoviObjekat")?.Element("BrojRacuna")?.Value ?? "";
                        if (zahtjev.Element("VrstaZahtjeva")?.Value != "2" || !_izdati.Contains(original))
                            return Odgovor("Greska", $"Originalni fiskalni račun '{original}' nije izdat na ovom uređaju");
                        return NoviRacun();
                    case "stampatipresjekstanja":
                    case "stampatidnevniizvjestaj":
                    case "stampatiperiodicniizvjestaj":
                    case "unosnovca":
                    case "povratnovca":
                        return Odgovor("OK");
                    default:
                        return Odgovor("Greska", $"Nepoznata komanda '{komanda}'");
                }
            }
        }

        private XElement NoviRacun()
        {
            string broj = (++_zadnjiBroj).ToString();
            _izdati.Add(broj);
            return Odgovor("OK", "BrojFiskalnogRacuna", broj);
        }

        private static XElement Odgovor(string vrsta, string? naziv = null, string? vrijednost = null)
            => new("KasaOdgovor",
                new XElement("VrstaOdgovora", vrsta),
                new XElement("Odgovori", naziv == null ? null :
                    new XElement("Odgovor", new XElement("Naziv", naziv), new XElement("Vrijednost", vrijednost ?? ""))));
    }
}
