/*
 * Drives the phone API over real HTTP. Each test instance starts ApiServerService on a free
 * loopback port in its constructor and stops it in Dispose, so every test talks to a fresh server
 * running over the fresh database that TestBaza sets up. Requests go through Post, which
 * serialises anonymous objects with web JSON settings and reads back the typed response. The tests
 * check each result in the response and again through the repositories, which shows that what the
 * server answered matches what it wrote to the database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using RestoranPOS.Data;
using RestoranPOS.Repositories;
using RestoranPOS.Services.Api;

namespace RestoranPOS.Tests;

// Web konobar: telefon preko HTTP-a na ApiServerService, na slobodnom loopback portu.
public class ApiTests : TestBaza, IDisposable
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching. That lets the anonymous
    /// request objects, with members such as stolId and orderId, bind to the server's fields, and
    /// lets responses map onto the Api* types.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public ApiTests()
    {
        int port = SlobodanPort();
        // When the server cannot start, ok is false and its message becomes the assertion text, so
        // the test reports why it failed.
        var (ok, poruka) = ApiServerService.Start(port, false);
        Assert.True(ok, poruka);
        _http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
    }

    public void Dispose()
    {
        _http.Dispose();
        ApiServerService.Stop();
    }

    /// <summary>
    /// Blocks on both the send and the body read. The status code is not checked here, so an error
    /// response is still parsed as T whenever its body is JSON.
    /// </summary>
    private T Post<T>(string put, object tijelo)
        => _http.PostAsJsonAsync(put, tijelo, Json).Result.Content.ReadFromJsonAsync<T>(Json).Result!;

    [Fact]
    public void Prijava_kodom_i_pogresnom_lozinkom_a_konobari_bez_lozinki()
    {
        var konobar = UserRepository.GetAll().First(u => u.Username == "konobar1");
        konobar.LoginCode = "2580";
        UserRepository.Update(konobar);

        var kodom = Post<ApiPrijavaResponse>("api/prijava", new { kod = "2580" });
        Assert.Equal((true, konobar.UserId), (kodom.Uspjeh, kodom.KorisnikId));
        // A wrong password for an existing user must fail just as an unknown user would.
        Assert.False(Post<ApiPrijavaResponse>("api/prijava", new { korisnickoIme = "admin", lozinka = "x" }).Uspjeh);

        // The waiter list is read as raw text, so the DoesNotContain checks catch the seeded
        // password or the code set above appearing anywhere in the payload.
        string konobari = _http.GetStringAsync("api/konobari").Result;
        Assert.Contains("konobar1", konobari);
        Assert.DoesNotContain("admin123", konobari);
        Assert.DoesNotContain("2580", konobari);
    }

    [Fact]
    public void Narudzba_za_stolom_otvori_dodaj_ukloni_i_naplati()
    {
        int sto = Sto("Sto 3").TableId;
        var n = Post<ApiNarudzbaResponse>("api/narudzba/otvori", new { stolId = sto });
        // Opening a table that already has an open order returns that same order and does not
        // create a second one.
        Assert.Equal(n.OrderId, Post<ApiNarudzbaResponse>("api/narudzba/otvori", new { stolId = sto }).OrderId);
        Post<ApiNarudzbaResponse>("api/narudzba/dodaj", new { orderId = n.OrderId, sifra = "GP002", kolicina = 2 });
        n = Post<ApiNarudzbaResponse>("api/narudzba/dodaj", new { orderId = n.OrderId, sifra = "GP004", kolicina = 1 });
        Assert.Equal(new[] { "GP002", "GP004" }, n.Stavke.Select(s => s.Sifra));
        Assert.False(Post<ApiNarudzbaResponse>("api/narudzba/dodaj", new { orderId = n.OrderId, sifra = "NEMA" }).Uspjeh);

        n = Post<ApiNarudzbaResponse>("api/narudzba/ukloni", new { orderId = n.OrderId, orderItemId = n.Stavke[1].OrderItemId });
        // Removing the GP004 line leaves two GP002 at 3.5 each, so the total is 7.0.
        Assert.Equal(7.0, n.Ukupno, 6);

        var racun = Post<ApiRacunResponse>("api/narudzba/naplati", new { orderId = n.OrderId, nacinPlacanja = "Kartica" });

        Assert.True(racun.Uspjeh, racun.Poruka);
        var uplata = PaymentRepository.GetByOrderId(n.OrderId!.Value)!;
        Assert.Equal((7.0, "Kartica"), (uplata.Amount, uplata.Method));
        Assert.Equal("Slobodan", Sto("Sto 3").Status);
        // The order is closed once it is paid, so a second payment attempt fails.
        Assert.False(Post<ApiRacunResponse>("api/narudzba/naplati", new { orderId = n.OrderId }).Uspjeh);
    }

    [Fact]
    public void Cijeli_racun_sa_telefona_poznata_i_nepoznata_sifra()
    {
        // stolId 7 ends up on a table named "Mobilni-7". Three TR001 at 2.5 each give 7.5.
        var dobar = Post<ApiRacunResponse>("api/racun", new { stolId = 7, nacin = "Gotovina", stavke = new[] { new { sifra = "TR001", kolicina = 3 } } });
        Assert.True(dobar.Uspjeh, dobar.Poruka);
        Assert.Equal(7.5, PaymentRepository.GetByOrderId(dobar.OrderId!.Value)!.Amount, 6);
        Assert.Equal("Mobilni-7", OrderRepository.GetById(dobar.OrderId.Value)!.TableName);

        var los = Post<ApiRacunResponse>("api/racun", new { stolId = 7, stavke = new[] { new { sifra = "X999", naziv = "Nepoznato", kolicina = 1 } } });
        Assert.False(los.Uspjeh);
        Assert.Contains("X999", los.Poruka);
        // Only the accepted receipt above produced a payment. The rejected one left none.
        Assert.Single(PaymentRepository.GetForPeriod(Danas, Danas));
        // Odbijen račun za novi sto ne ostavlja taj sto u bazi.
        Assert.False(Post<ApiRacunResponse>("api/racun", new { stolId = 8, stavke = new[] { new { sifra = "X999", kolicina = 1 } } }).Uspjeh);
        Assert.DoesNotContain(TableRepository.GetAll(true), t => t.Name == "Mobilni-8");

        // Popust stavke i popust računa (%) se naplaćuju kao na računu sa telefona.
        var popust = Post<ApiRacunResponse>("api/racun", new { stolId = 7, popustProc = 10, stavke = new[] { new { sifra = "TR001", kolicina = 2, popust = 20 } } });
        // 2 × 2.5 = 5, less the 20% item discount = 4, less the 10% receipt discount = 3.6.
        Assert.Equal(2 * 2.5 * 0.8 * 0.9, PaymentRepository.GetByOrderId(popust.OrderId!.Value)!.Amount, 6);
    }

    [Fact]
    public void Nepoznata_ruta_los_zahtjev_i_pisanje_dok_se_gleda_arhiva()
    {
        Assert.Equal(HttpStatusCode.NotFound, _http.GetAsync("api/nepostoji").Result.StatusCode);
        var los = _http.PostAsync("api/prijava", new StringContent("{ne-json", Encoding.UTF8, "application/json")).Result;
        Assert.Equal(HttpStatusCode.BadRequest, los.StatusCode);
        // Even a 400 response carries a JSON body with Uspjeh false.
        Assert.False(los.Content.ReadFromJsonAsync<ApiPrijavaResponse>(Json).Result!.Uspjeh);

        Database.SwitchToArchive(Database.LiveDbPath, "arhiva");
        var odbijeno = Post<ApiNarudzbaResponse>("api/narudzba/otvori", new { stolId = Sto("Sto 1").TableId });
        // Switching back before the asserts makes the check below read the live database.
        Database.SwitchToLive();
        Assert.False(odbijeno.Uspjeh);
        Assert.Null(OrderRepository.GetOpenOrderForTable(Sto("Sto 1").TableId));
    }
}
