/*
 * Synchronizes the POS with an ERP HTTP API. Settings supply the base URL, key and till id. GetRaw
 * and PostRaw send blocking requests and reject non-success statuses or HTML bodies, and Parsiraj
 * unpacks the {success, message, data} envelope. PreuzmiArtikle fetches the goods list and the
 * price list for the till, joins them by sifRob, and passes each priced article to
 * ErpArticleImport.UpsertTradeGood. PosaljiRacune merges unsynced sales and stornos into one PAZAR
 * document per call, and marks them as sent only after the server confirms.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using RestoranPOS.Repositories;

namespace RestoranPOS.Services;

/// <summary>
/// API sinhronizacija prema ERP API serveru (v1). Šalje račune kao PAZAR dokumente i
/// preuzima robu.
/// </summary>
public static class ErpApiSyncService
{
    /// <summary>
    /// One client shared by every call, with a 30-second timeout on each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// A missing setting comes back as an empty string, so callers test with IsNullOrWhiteSpace
    /// rather than null.
    /// </summary>
    private static string Get(string k) => SettingsRepository.Get(k, "");

    private static string ApiUrl => Get("api_url");
    private static string ApiKljuc => Get("api_kljuc");

    private static string BaznaAdresa()
    {
        // All trailing slashes are trimmed, so a setting ending in one or more '/' still gives
        // exactly one slash before "api/".
        var url = ApiUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException("API Server URL nije podešen (Sinhronizacija).");
        return url + "/api/";
    }

    private static int KasaIdInt()
    {
        var s = Get("api_kasa_id");
        // Falls back to sql_sifobj only when api_kasa_id is blank; a non-numeric value in
        // whichever one is used throws.
        if (string.IsNullOrWhiteSpace(s)) s = Get("sql_sifobj");
        if (string.IsNullOrWhiteSpace(s) || !int.TryParse(s, out int id))
            throw new InvalidOperationException("Kasa ID nije podešen (Sinhronizacija).");
        return id;
    }

    private static void OsiguratiJson(string tekst, string opis)
    {
        var t = (tekst ?? "").TrimStart();
        // Only a body whose first non-blank character is '<' is rejected. Other non-JSON text
        // passes here and fails later in JsonDocument.Parse. The message quotes at most 150
        // characters of the body.
        if (t.StartsWith("<"))
            throw new InvalidOperationException(opis + ": server je vratio HTML umjesto JSON-a (pogrešna adresa ili ruta). Početak odgovora: "
                + t.Substring(0, Math.Min(150, t.Length)));
    }

    /// <summary>HTTP poziv - vraća sirovi JSON. Ako server vrati HTML umjesto JSON-a (pogrešna ruta,
    /// greška servera), baca se čitljiva poruka umjesto kriptične 'DOCTYPE' greške.</summary>
    private static string GetRaw(string relativnaPutanja)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, BaznaAdresa() + relativnaPutanja);
        using var resp = Http.Send(req);
        // The body is read before the status check, so the server's error text can be put into the
        // exception.
        string tekst = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"API odgovorio {(int)resp.StatusCode}: {tekst}");
        OsiguratiJson(tekst, "GET " + relativnaPutanja);
        return tekst;
    }

    private static string PostRaw(string relativnaPutanja, object tijelo)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, BaznaAdresa() + relativnaPutanja);
        // The object is serialized with default options, so property names such as idObj and
        // stavke are sent exactly as written.
        req.Content = new StringContent(JsonSerializer.Serialize(tijelo), System.Text.Encoding.UTF8, "application/json");
        using var resp = Http.Send(req);
        string tekst = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"API odgovorio {(int)resp.StatusCode}: {tekst}");
        OsiguratiJson(tekst, "POST " + relativnaPutanja);
        return tekst;
    }

    /// <summary>Poziv koji vraća &lt;APIResult&gt; {success, message, data}.</summary>
    private static (bool success, string message, JsonElement? data) Parsiraj(string tekst)
    {
        using var doc = JsonDocument.Parse(tekst);
        var root = doc.RootElement;
        // Success counts only when the field is the JSON literal true; a missing field, the string
        // "true" or 1 all give false.
        bool success = root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
        string message = root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
        // Clone is needed because doc is disposed when this method returns, and an uncloned
        // element would then be invalid.
        JsonElement? data = root.TryGetProperty("data", out var d) ? d.Clone() : null;
        return (success, message, data);
    }

    // ------------------------------------------------------------------
    // API metode
    // ------------------------------------------------------------------

    public static string TestKonekcije()
    {
        int kasa = KasaIdInt();
        // The key is URL-escaped because it travels in the query string.
        var key = Uri.EscapeDataString(ApiKljuc);
        var (ok, poruka, data) = Parsiraj(GetRaw($"v1/sync/robe/{kasa}?apiKey={key}"));
        if (!ok) throw new InvalidOperationException(string.IsNullOrWhiteSpace(poruka) ? "Server je odbio zahtjev." : poruka);
        // Uses the goods endpoint as a probe. The count is 0 when data is not an array, and a
        // non-empty server message replaces the default text.
        int broj = data is { ValueKind: JsonValueKind.Array } ? data.Value.GetArrayLength() : 0;
        return string.IsNullOrWhiteSpace(poruka) ? $"Server dostupan. Pronađeno {broj} artikala." : poruka;
    }

    /// <summary>Preuzima robu (šifarnik) + cijene iz API-ja u lokalnu bazu.</summary>
    public static int PreuzmiArtikle()
    {
        int kasa = KasaIdInt();
        var key = Uri.EscapeDataString(ApiKljuc);

        var (okRobe, poruka, data) = Parsiraj(GetRaw($"v1/sync/robe/{kasa}?apiKey={key}"));
        if (!okRobe) throw new InvalidOperationException(string.IsNullOrWhiteSpace(poruka) ? "Preuzimanje robe nije uspjelo." : poruka);
        if (data is not { ValueKind: JsonValueKind.Array })
            throw new InvalidOperationException("Odgovor za robu ne sadrži niz artikala (data).");

        // cijene po šifri: sifRob -> (cijena, kolicina)
        var (okCij, _, dataCij) = Parsiraj(GetRaw($"v1/sync/cijene/{kasa}?apiKey={key}"));
        // A failed or non-array price response is tolerated and leaves this dictionary empty.
        // Every article then reads price 0 and is skipped below, so the method returns 0.
        var cijene = new Dictionary<int, (double cijena, double kol)>();
        if (okCij && dataCij is { ValueKind: JsonValueKind.Array })
        {
            foreach (var c in dataCij.Value.EnumerateArray())
            {
                int? sifRob = ReadInt(c, "sifRob");
                if (sifRob == null) continue;
                // A later entry with the same sifRob overwrites an earlier one; a missing cijena
                // or kolicina becomes 0.
                cijene[sifRob.Value] = (ReadDbl(c, "cijena") ?? 0, ReadDbl(c, "kolicina") ?? 0);
            }
        }

        // The company default VAT rate is used for every imported article; no per-article rate is
        // read from the response.
        double defaultPdv = CompanyRepository.Get().DefaultVatRate;
        int obradjeno = 0;

        foreach (var a in data.Value.EnumerateArray())
        {
            int? sifra = ReadInt(a, "sifRob");
            string? naziv = ReadStr(a, "naziv");
            if (sifra == null || string.IsNullOrWhiteSpace(naziv)) continue;
            // An article missing from the price list gets the default tuple (0, 0) and is skipped
            // by the price check; for example, sifRob 15 with no price row is not imported.
            cijene.TryGetValue(sifra.Value, out var c);
            if (c.cijena <= 0) continue;

            // The count rises only when UpsertTradeGood returns true; kol from the price list is
            // passed as stock.
            if (ErpArticleImport.UpsertTradeGood(sifra.Value.ToString(Inv), naziv, c.cijena,
                    barcode: ReadStr(a, "barkod"), unit: ReadStr(a, "jmj"), vatRate: defaultPdv, stock: c.kol))
                obradjeno++;
        }
        return obradjeno;
    }

    private static string? ReadStr(JsonElement el, string naziv)
        => el.TryGetProperty(naziv, out var v) && v.ValueKind != JsonValueKind.Null ? v.GetString() : null;
    private static int? ReadInt(JsonElement el, string naziv)
        => el.TryGetProperty(naziv, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;
    private static double? ReadDbl(JsonElement el, string naziv)
        => el.TryGetProperty(naziv, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    /// <summary>Šalje neupisane račune i stornirane na ERP kao PAZAR dokument(e).</summary>
    public static int PosaljiRacune()
    {
        // Each batch takes at most 200 sales and 200 stornos. Sales without lines are dropped
        // here, so this call never marks them as sent.
        var prodaje = ErpSyncRepository.GetUnsyncedSales(200).Where(s => s.Lines.Count > 0).ToList();
        var storna = ErpSyncRepository.GetUnsyncedStornos(200).Where(s => s.Lines.Count > 0).ToList();
        // Returns 0 without any HTTP call when nothing is pending.
        if (prodaje.Count == 0 && storna.Count == 0) return 0;

        double defaultPdv = CompanyRepository.Get().DefaultVatRate;
        // Lines are merged per article code: quantities add up and the last unit price seen wins.
        // For example, a code sold at 2.00 and then at 2.50 is sent at 2.50 for the whole
        // quantity.
        var poArtiklu = new Dictionary<int, (double kol, double cijena)>();
        double ukupanIznos = 0, pdvIznos = 0;

        void Agregiraj(SyncSale sale, double predznak)
        {
            foreach (var l in sale.Lines)
            {
                // One non-numeric code aborts the whole batch before any request is sent, so no
                // receipt gets marked as sent.
                if (!int.TryParse(l.Code, out int sifra))
                    throw new InvalidOperationException($"Šifra artikla '{l.Code}' nije broj - API sinhronizacija zahtijeva numeričku šifru.");
                double q = l.Quantity * predznak;
                double cijena = l.UnitPrice;
                double iznosLinije = q * cijena;
                // VAT is backed out of the gross line amount. At 17%, 11.70 gives a base of 11.70
                // / 1.17 = 10.00 and VAT of 1.70. Only the base is rounded per line; the VAT sum
                // is rounded once, in the request.
                double osnovica = Math.Round(iznosLinije / (1d + defaultPdv / 100d), 2);
                pdvIznos += iznosLinije - osnovica;
                ukupanIznos += iznosLinije;

                if (poArtiklu.TryGetValue(sifra, out var ex)) poArtiklu[sifra] = (ex.kol + q, cijena);
                else poArtiklu[sifra] = (q, cijena);
            }
        }
        foreach (var s in prodaje) Agregiraj(s, 1);
        foreach (var s in storna) Agregiraj(s, 1);

        // Each array item carries sifRob, kolicina and cijenaRob, the field names sent to the
        // pazar endpoint.
        var stavke = poArtiklu.Select(kv => new { sifRob = kv.Key, kolicina = kv.Value.kol, cijenaRob = kv.Value.cijena }).ToList();

        // iznosOst is the unrounded gross total, while pdvUkupno is rounded to 2 decimals. datum
        // is the local date at send time.
        var zahtjev = new
        {
            idObj = KasaIdInt(),
            apiKey = ApiKljuc,
            datum = DateTime.Now.ToString("yyyy-MM-dd", Inv),
            iznosOst = ukupanIznos,
            pdvUkupno = Math.Round(pdvIznos, 2),
            stavke
        };

        var (ok, poruka, _) = Parsiraj(PostRaw("v1/sync/pazar", zahtjev));
        if (!ok) throw new InvalidOperationException(string.IsNullOrWhiteSpace(poruka) ? "Server je odbio pazar." : poruka);

        // tek kad je server potvrdio, označi račune kao poslane
        foreach (var s in prodaje) ErpSyncRepository.MarkSynced(s.PaymentId);
        foreach (var s in storna) ErpSyncRepository.MarkStornoSynced(s.PaymentId);
        // Returns the number of receipts sent, not the number of merged article lines.
        return prodaje.Count + storna.Count;
    }

    /// <summary>
    /// Delegates to the repository and makes no network call.
    /// </summary>
    public static int BrojNeposlanih() => ErpSyncRepository.CountUnsynced();
}
