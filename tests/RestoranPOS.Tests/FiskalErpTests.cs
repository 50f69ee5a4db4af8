/*
 * Exercises fiscalisation on a Tring device and synchronisation with an ERP over HTTP. The helpers
 * write the program settings so they point at a free loopback port, and can start TringServer or
 * ErpApiServer on that port. Every listener they open is kept in _servisi and closed in Dispose.
 * The settings are stored in the fresh per-test database, so the most recent helper call decides
 * where the program sends its requests. The tests then drive payments, stornos and sync through
 * the repositories and services, and assert on what was stored, returned or recorded.
 */
using System.Net;
using System.Text;
using ErpApiStub;
using RestoranPOS.Repositories;
using RestoranPOS.Services;
using TringStub;

namespace RestoranPOS.Tests;

// Fiskalizacija na Tring uređaju i sinhronizacija sa ERP-om. Uređaj i ERP API su zamjene iz stubs/,
// pokrenute u procesu testa na slobodnom loopback portu; postavke programa pokazuju na taj port.
public class FiskalErpTests : TestBaza, IDisposable
{
    /// <summary>
    /// Holds every listener these helpers open, whether a server or the recording proxy, so that
    /// Dispose can close them all.
    /// </summary>
    private readonly List<HttpListener> _servisi = new();

    public void Dispose() => _servisi.ForEach(s => s.Close());

    /// <summary>
    /// Sets the fiscal system and points the device address at a new free port. With pokreni false
    /// nothing listens there, which is how the tests make the device unreachable.
    /// </summary>
    private int Tring(bool pokreni = true)
    {
        int port = SlobodanPort();
        SettingsRepository.Set("fiskalni_sistem", "TRING");
        SettingsRepository.Set("tring_http_adresa", $"http://127.0.0.1:{port}");
        if (pokreni) _servisi.Add(TringServer.Pokreni(port));
        return port;
    }

    // Posrednik ispred zamjene za Tring: pamti XML koji uređaj primi, a odgovor je zamjenin.
    private List<string> TringSaSnimanjem()
    {
        // The order of these calls matters. The device call runs first, then the second call
        // overwrites tring_http_adresa with the proxy port, so the program sends to the proxy and
        // the proxy forwards to the device.
        int uredjaj = Tring(), posrednik = Tring(pokreni: false);
        var zahtjevi = new List<string>();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{posrednik}/");
        listener.Start();
        _servisi.Add(listener);
        // This background loop runs until Dispose closes the listener. At that point
        // GetContextAsync throws, and the catch ends the loop.
        _ = Task.Run(async () =>
        {
            using var http = new HttpClient();
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { break; }
                string tijelo = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                // Locked because the test thread reads this list while the task is appending to
                // it.
                lock (zahtjevi) zahtjevi.Add(tijelo);
                // Forwards the body to the same path on the device and copies the device's reply
                // back, so the program sees exactly the device's answer.
                var odgovor = await http.PostAsync($"http://127.0.0.1:{uredjaj}{ctx.Request.Url!.AbsolutePath}", new StringContent(tijelo, Encoding.UTF8, "text/xml"));
                ctx.Response.OutputStream.Write(await odgovor.Content.ReadAsByteArrayAsync());
                ctx.Response.Close();
            }
        });
        return zahtjevi;
    }

    private void ErpApi(string kljuc = "demo-kljuc")
    {
        int port = SlobodanPort();
        _servisi.Add(ErpApiServer.Pokreni(port));
        SettingsRepository.Set("api_url", $"http://127.0.0.1:{port}/");
        SettingsRepository.Set("api_kljuc", kljuc);
        SettingsRepository.Set("api_kasa_id", "1");
    }

    [Fact]
    public void Naplata_i_storno_na_tring_uredjaju_pamte_fiskalne_brojeve()
    {
        var zahtjevi = TringSaSnimanjem();
        int orderId = Narudzba("Sto 1", ("GP001", 1));

        // broj is the fiscal number the device returned for the sale.
        var (ok, broj, _) = OrderRepository.PayAndClose(orderId, "Kartica");

        var uplata = PaymentRepository.GetByOrderId(orderId)!;
        Assert.True(ok);
        Assert.Equal(("Uspjesno", broj), (uplata.FiscalStatus, uplata.FiscalNumber));
        var (stornoOk, stornoBroj, _) = OrderRepository.StornoOrder(orderId, "povrat");
        Assert.True(stornoOk);
        // The storno receives its own fiscal number, which is stored on the payment alongside the
        // sale's number.
        Assert.NotEqual(broj, stornoBroj);
        Assert.Equal(stornoBroj, PaymentRepository.GetByOrderId(orderId)!.FiscalStornoNumber);
        Assert.Contains("<Oznaka>Kartica</Oznaka>", zahtjevi.Last()); // povrat kao original, karticom
    }

    [Fact]
    public void Bez_uredjaja_naplata_ostaje_neuspjesna_pa_ponovni_pokusaj_uspije()
    {
        // Nothing listens on this port yet, so fiscalisation cannot reach a device.
        int port = Tring(pokreni: false);
        int orderId = Narudzba("Sto 2", ("GP003", 2));

        var (ok, _, greska) = OrderRepository.PayAndClose(orderId, "Gotovina");

        var uplata = PaymentRepository.GetByOrderId(orderId)!;
        Assert.False(ok);
        // The payment is still recorded, with status Neuspjesno and the returned error text, and
        // the table is freed. An unreachable device therefore does not block the sale.
        Assert.Equal(("Neuspjesno", greska), (uplata.FiscalStatus, uplata.FiscalNote));
        Assert.Equal("Slobodan", Sto("Sto 2").Status);
        Assert.Single(PaymentRepository.GetFailedFiscal());

        // Starting the server on the port the settings already point at lets the retry reach it
        // without changing any settings.
        _servisi.Add(TringServer.Pokreni(port));
        Assert.True(PaymentRepository.RetryFiscal(uplata.PaymentId).Success);
        Assert.Equal("Uspjesno", PaymentRepository.GetById(uplata.PaymentId)!.FiscalStatus);
        Assert.Empty(PaymentRepository.GetFailedFiscal());
    }

    [Fact]
    public void Izvjestaj_i_depozit_na_uredjaju_a_test_veze_bez_uredjaja()
    {
        Tring();
        TringUredjaj.PresjekStanjaX();
        TringUredjaj.UnosNovca(50);
        Assert.True(TringUredjaj.TestVeze().ok);

        // Points the settings at another new port where no server runs. TestVeze then reports
        // failure, while the Z report call throws.
        Tring(pokreni: false);
        Assert.False(TringUredjaj.TestVeze().ok);
        Assert.Throws<HttpRequestException>(TringUredjaj.DnevniIzvjestajZ);
    }

    [Fact]
    public void Erp_api_preuzimanje_robe_pa_slanje_racuna_i_storna()
    {
        ErpApi();
        // Three articles come from the ERP. Article 1001 becomes a trade good with MP 3.0 and
        // stock 48, gets a menu item at the same price, and gets a 48-unit movement on its card.
        Assert.Equal(3, ErpApiSyncService.PreuzmiArtikle());
        var sok = Artikal("1001");
        Assert.Equal(("Trgovacka roba", 3.0, 48.0), (sok.ArticleType, sok.MpPrice, sok.CurrentStock));
        Assert.Equal(3.0, Jelo("1001").SellingPrice);
        Assert.Equal(48, IngredientRepository.GetArticleCard(sok.IngredientId, "2000-01-01", Danas).Promene.Sum(m => m.SignedQuantity));

        int orderId = Narudzba("Sto 1", ("1001", 2));
        OrderRepository.PayAndClose(orderId, "Gotovina");
        Assert.Equal(1, ErpApiSyncService.PosaljiRacune());
        Assert.Equal(0, ErpApiSyncService.BrojNeposlanih());
        ErpApiSyncService.PreuzmiArtikle();
        // The ERP's stock reflects the receipt that was sent, so the next pull lowers 48 by the 2
        // sold, giving 46.
        Assert.Equal(46, Artikal("1001").CurrentStock, 6);

        OrderRepository.StornoOrder(orderId, null);
        // A storno is queued as its own document with a negative quantity. Once it is sent, the
        // next pull restores the stock to 48.
        Assert.Equal(-2, ErpSyncRepository.GetUnsyncedStornos().Single().Lines.Single().Quantity);
        Assert.Equal(1, ErpApiSyncService.PosaljiRacune());
        ErpApiSyncService.PreuzmiArtikle();
        Assert.Equal(48, Artikal("1001").CurrentStock, 6);
    }

    [Fact]
    public void Erp_api_pogresan_kljuc_i_automatski_ciklus()
    {
        ErpApi("pogresan");
        var ex = Assert.Throws<InvalidOperationException>(() => ErpApiSyncService.PreuzmiArtikle());
        Assert.Equal("Pogrešan API ključ ili nepoznata kasa.", ex.Message);

        SettingsRepository.Set("api_kljuc", "demo-kljuc");
        SettingsRepository.Set("sync_nacin", "API");
        // RunCycleNow returns a summary and also stores the same text under sync_zadnji_rezultat.
        Assert.Equal("OK — artikli: 3, računi: 0", AutoSyncService.RunCycleNow());
        Assert.Equal("OK — artikli: 3, računi: 0", SettingsRepository.Get("sync_zadnji_rezultat"));

        // Račun sa nenumeričkom šifrom (GP...) API ne može primiti — greška se pamti, ništa se ne označava.
        OrderRepository.PayAndClose(Narudzba("Sto 1", ("GP004", 1)), "Gotovina");
        Assert.StartsWith("GREŠKA — Šifra artikla 'GP004' nije broj", AutoSyncService.RunCycleNow());
        Assert.Equal(1, ErpApiSyncService.BrojNeposlanih());
    }

    [Fact]
    public void Artikal_bez_sifre_ide_u_erp_pod_svojim_id_om()
    {
        int id = MenuItemRepository.Add(new RestoranPOS.Models.MenuItem { Name = "Dnevni meni", SellingPrice = 9 });
        int orderId = OrderRepository.OpenOrder(Sto("Sto 1").TableId, null);
        OrderRepository.AddItem(orderId, id, 1, 9);
        OrderRepository.PayAndClose(orderId, "Gotovina");

        // A menu item with no code is sent to the ERP with its id as the article code.
        Assert.Equal(id.ToString(), ErpSyncRepository.GetUnsyncedSales().Single().Lines.Single().Code);
    }

    [Fact]
    public void Erp_sql_bez_postavki_javlja_svoje_greske()
    {
        // Each call checks its own settings and throws before any connection is made, and the
        // automatic cycle reports the first of these errors as GREŠKA.
        Assert.Equal("Šifra objekta (SIFOBJ) nije podešena.", Assert.Throws<InvalidOperationException>(() => ErpSqlSyncService.PreuzmiArtikle()).Message);
        Assert.Equal("Šifra objekta (SIFOBJ) nije podešena ili nije broj.", Assert.Throws<InvalidOperationException>(() => ErpSqlSyncService.PosaljiRacune()).Message);
        Assert.Equal("Adresa SQL servera i baza nisu podešeni (Sinhronizacija).", Assert.Throws<InvalidOperationException>(() => ErpSqlSyncService.TestVeze()).Message);
        Assert.StartsWith("GREŠKA — Šifra objekta", AutoSyncService.RunCycleNow());
    }
}
