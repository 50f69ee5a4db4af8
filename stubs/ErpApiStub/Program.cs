// ZAMJENA (stand-in) ZA ERP API SERVER — mala radna zamjena, nije pravi ERP.
// Napisan samo iz onoga što RestoranPOS (Services/ErpApiSyncService.cs) poziva:
//   GET  /api/v1/sync/robe/{kasa}?apiKey=K    → šifarnik robe
//   GET  /api/v1/sync/cijene/{kasa}?apiKey=K  → cijene i zalihe
//   POST /api/v1/sync/pazar                   → prima pazar i skida zalihu (storno je negativna količina)
// Roba, ključ i kasa su u artikli.json pored programa; promjene se pamte samo dok program radi.
// Pokretanje: dotnet run --project stubs/ErpApiStub -- [port]   (podrazumijevano 5080)
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ErpApiStub;

public static class ErpApiServer
{
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        Pokreni(port);
        Console.WriteLine($"ERP API stand-in sluša na http://127.0.0.1:{port}/ (Ctrl+C za kraj)");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Pokreni(int port)
    {
        var podaci = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "artikli.json")))!.AsObject();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { break; }
                int status = 200;
                object odgovor;
                try
                {
                    lock (podaci) odgovor = Obradi(podaci, ctx.Request)!;
                    if (odgovor == null) { status = 404; odgovor = Greska("Nepoznata ruta."); }
                }
                catch (Exception ex) { status = 400; odgovor = Greska("Neispravan zahtjev: " + ex.Message); }
                var bajtovi = JsonSerializer.SerializeToUtf8Bytes(odgovor);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(bajtovi);
                ctx.Response.Close();
            }
        });
        return listener;
    }

    private static object Greska(string poruka) => new { success = false, message = poruka };

    private static object? Obradi(JsonObject podaci, HttpListenerRequest req)
    {
        var dijelovi = req.Url!.AbsolutePath.Trim('/').Split('/');
        var artikli = podaci["artikli"]!.AsArray().Select(a => a!.AsObject()).ToList();
        bool Dozvoljeno(string? kljuc, string? kasa) =>
            kljuc == (string?)podaci["apiKey"] && kasa == podaci["kasaId"]!.ToString();

        if (req.HttpMethod == "GET" && dijelovi.Length == 5 && dijelovi[..3].SequenceEqual(["api", "v1", "sync"]))
        {
            if (!Dozvoljeno(req.QueryString["apiKey"], dijelovi[4]))
                return Greska("Pogrešan API ključ ili nepoznata kasa.");
            return dijelovi[3] switch
            {
                "robe" => new { success = true, message = "", data = artikli.Select(a => new
                    { sifRob = (int)a["sifRob"]!, naziv = (string?)a["naziv"], barkod = (string?)a["barkod"], jmj = (string?)a["jmj"] }) },
                "cijene" => new { success = true, message = "", data = artikli.Select(a => new
                    { sifRob = (int)a["sifRob"]!, cijena = (double)a["cijena"]!, kolicina = (double)a["kolicina"]! }) },
                _ => null
            };
        }

        if (req.HttpMethod == "POST" && req.Url.AbsolutePath.TrimEnd('/') == "/api/v1/sync/pazar")
        {
            var pazar = JsonNode.Parse(new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd())!.AsObject();
            if (!Dozvoljeno((string?)pazar["apiKey"], pazar["idObj"]?.ToString()))
                return Greska("Pogrešan API ključ ili nepoznata kasa.");
            foreach (var s in pazar["stavke"]!.AsArray())
            {
                var artikal = artikli.FirstOrDefault(a => (int)a["sifRob"]! == (int)s!["sifRob"]!);
                if (artikal == null) return Greska($"Nepoznata šifra robe {s!["sifRob"]}.");
            }
            foreach (var s in pazar["stavke"]!.AsArray())
            {
                var artikal = artikli.First(a => (int)a["sifRob"]! == (int)s!["sifRob"]!);
                artikal["kolicina"] = (double)artikal["kolicina"]! - (double)s!["kolicina"]!;
            }
            var dokumenti = podaci["pazari"] as JsonArray ?? (JsonArray)(podaci["pazari"] = new JsonArray());
            dokumenti.Add(pazar.DeepClone());
            return new { success = true, message = $"Pazar primljen (dokument {dokumenti.Count})." };
        }
        return null;
    }
}
