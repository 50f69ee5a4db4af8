/*
 * Keeps one HttpListener in _listener: Start binds it on the wildcard prefix, after an optional
 * URL reservation, or else only on localhost, and Slusaj hands each request to Obradi on the
 * thread pool. Obradi picks a handler from the pair (POST or not, normalized path). Handlers work
 * through the repositories and return DTOs or a Greska object, which Obradi writes as JSON. The
 * order routes answer through Narudzba, which reloads the stored order, and kitchen printing runs
 * on the WPF dispatcher thread when one exists.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using RestoranPOS.Data;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Services.Api;

/// <summary>
/// Lokalni HTTP API za Web konobar (telefoni konobara u istoj Wi-Fi mreži).
/// Rute spajaju modele iz ApiModels.cs sa repozitorijima — bez posebne poslovne logike.
/// </summary>
public static class ApiServerService
{
    /// <summary>
    /// Set only after a listener has started, and nulled by Stop before it is closed, so a Start
    /// that failed on every prefix leaves it null and IsRunning false.
    /// </summary>
    private static HttpListener? _listener;
    /// <summary>
    /// Web defaults give camelCase names on output and case-insensitive names on input, for request
    /// bodies and replies alike.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static bool IsRunning => _listener?.IsListening == true;

    /// <summary>Adrese na kojima server stvarno sluša (localhost + LAN IPv4 adrese za telefon).</summary>
    public static List<string> BoundAddresses { get; private set; } = new();

    /// <summary>
    /// Pokreće server na svim mrežnim adresama. Windows za to traži rezervaciju URL-a; ako je nema,
    /// uz dodajRezervacijuUrl=true traži se jednom (netsh, uz potvrdu administratora), a ako i to
    /// ne uspije, server radi samo na localhost-u i to se javlja u poruci.
    /// </summary>
    public static (bool ok, string msg) Start(int port, bool dodajRezervacijuUrl)
    {
        // Releases the earlier listener first, so a restart on the same port does not collide with
        // the old registration.
        Stop();
        var listener = Otvori($"http://+:{port}/", out string greska);
        // The second try happens only when the caller allowed it, on Windows, and only if netsh
        // succeeded; otherwise the localhost fallback below runs.
        if (listener == null && dodajRezervacijuUrl && OperatingSystem.IsWindows() && DodajRezervacijuUrl(port))
            listener = Otvori($"http://+:{port}/", out greska);

        string poruka = $"API server radi na portu {port}.";
        var adrese = new List<string> { $"http://localhost:{port}/" };
        if (listener != null)
            adrese.AddRange(LanAdrese().Select(ip => $"http://{ip}:{port}/"));
        else
        {
            // If localhost fails too, Start returns false and keeps no listener, because Stop has
            // already cleared the fields.
            listener = Otvori($"http://localhost:{port}/", out string lokalnaGreska);
            if (listener == null)
                return (false, $"API server nije pokrenut na portu {port}: {lokalnaGreska}");
            poruka = $"API server radi samo lokalno (http://localhost:{port}/) — mrežne adrese nisu dozvoljene ({greska}). " +
                     "Telefoni se neće moći povezati dok se ne doda rezervacija URL-a (pokreni program kao administrator).";
        }

        // The loop gets this listener as an argument, so it serves only this one and ends when it
        // is closed, even if a later Start sets a new one.
        _listener = listener;
        BoundAddresses = adrese;
        _ = Task.Run(() => Slusaj(listener));
        return (true, poruka);
    }

    /// <summary>
    /// Closing makes the pending GetContextAsync in Slusaj throw, which ends its loop; with nothing
    /// running, only BoundAddresses is reset.
    /// </summary>
    public static void Stop()
    {
        var l = _listener;
        _listener = null;
        BoundAddresses = new();
        try { l?.Close(); } catch { /* već zaustavljen */ }
    }

    private static HttpListener? Otvori(string prefiks, out string greska)
    {
        var l = new HttpListener();
        l.Prefixes.Add(prefiks);
        try { l.Start(); greska = ""; return l; }
        catch (Exception ex) { greska = ex.Message; l.Close(); return null; }
    }

    /// <summary>
    /// Runs netsh elevated through the runas verb, which needs UseShellExecute; the result is true
    /// only if the process started, exited within 30 seconds and returned exit code 0.
    /// </summary>
    private static bool DodajRezervacijuUrl(int port)
    {
        try
        {
            // sddl WD = "Everyone" neovisno o jeziku Windows-a.
            using var p = Process.Start(new ProcessStartInfo("netsh", $"http add urlacl url=http://+:{port}/ sddl=D:(A;;GX;;;WD)")
            { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
            return p != null && p.WaitForExit(30000) && p.ExitCode == 0;
        }
        catch { return false; } // korisnik je odbio potvrdu administratora
    }

    /// <summary>
    /// IPv4 unicast addresses of non-loopback interfaces that are up, without duplicates; they are
    /// only shown as URLs, while binding itself uses the + prefix.
    /// </summary>
    private static IEnumerable<string> LanAdrese() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
            .Select(a => a.Address.ToString())
            .Distinct();

    /// <summary>
    /// Each request gets its own task, so a slow handler or a slow phone does not hold up accepting
    /// the next one.
    /// </summary>
    private static async Task Slusaj(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { break; } // Stop()
            _ = Task.Run(() => Obradi(ctx));
        }
    }

    /// <summary>
    /// Every reply written here is JSON: 200 with the handler's object, even one with Uspjeh false;
    /// 404 for an unknown route; 400 for an unreadable body; 500 for any other exception.
    /// </summary>
    private static void Obradi(HttpListenerContext ctx)
    {
        int status = 200;
        object odgovor;
        try
        {
            // Query string, trailing slashes and case are dropped, so "/API/Stolovi/" becomes
            // "/api/stolovi". The root path becomes empty and gets 404.
            string put = ctx.Request.Url!.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            bool post = ctx.Request.HttpMethod == "POST";
            string tijelo = post ? new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd() : "";
            // Runs only for routes that need a body; an empty body and the literal null both end
            // in JsonException and so in a 400.
            T Procitaj<T>() => JsonSerializer.Deserialize<T>(tijelo, Json) ?? throw new JsonException("Prazno tijelo zahtjeva.");

            // While an archive is shown, every POST is refused, login included; GET routes are
            // still served.
            if (post && Database.IsViewingArchive)
                odgovor = Greska("Program trenutno prikazuje arhivu — prodaja je onemogućena dok se ne vrati na tekuću bazu.");
            else
                odgovor = (post, put) switch
                {
                    (false, "/api/konobari") => UserRepository.GetAll().Select(u => new ApiKonobar
                        { Id = u.UserId, KorisnickoIme = u.Username, PunoIme = u.FullName, Uloga = u.Role }).ToList(),
                    (false, "/api/kategorije") => CategoryRepository.GetAll().Select(c => new ApiKategorija
                        { Id = c.CategoryId, Naziv = c.Name, Boja = c.DisplayColor }).ToList(),
                    (false, "/api/artikli") => Artikli(),
                    (false, "/api/stolovi") => TableRepository.GetAll(false).Select(UStol).ToList(),
                    (true, "/api/prijava") => Prijava(Procitaj<ApiPrijavaRequest>()),
                    (true, "/api/stolovi/status") => StatusStola(Procitaj<ApiStoStatusRequest>()),
                    (true, "/api/narudzba/otvori") => OtvoriNarudzbu(Procitaj<ApiOtvoriNarudzbuRequest>()),
                    (true, "/api/narudzba/dodaj") => DodajStavku(Procitaj<ApiDodajStavkuRequest>()),
                    (true, "/api/narudzba/ukloni") => UkloniStavku(Procitaj<ApiUkloniStavkuRequest>()),
                    (true, "/api/narudzba/korpa") => SinhronizujKorpu(Procitaj<ApiSinhronizujKorpuRequest>()),
                    (true, "/api/narudzba/kuhinja") => PosaljiKuhinji(Procitaj<ApiPosaljiKuhinjiRequest>()),
                    (true, "/api/narudzba/naplati") => Naplati(Procitaj<ApiNaplatiRequest>()),
                    (true, "/api/racun") => Racun(Procitaj<ApiRacunRequest>()),
                    _ => null!
                };
            if (odgovor == null) { status = 404; odgovor = Greska($"Nepoznata ruta: {ctx.Request.HttpMethod} {put}"); }
        }
        catch (JsonException ex) { status = 400; odgovor = Greska("Neispravan zahtjev: " + ex.Message); }
        catch (Exception ex) { status = 500; odgovor = Greska(ex.Message); }

        try
        {
            var bajtovi = JsonSerializer.SerializeToUtf8Bytes(odgovor, odgovor.GetType(), Json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.OutputStream.Write(bajtovi);
            ctx.Response.Close();
        }
        catch { /* telefon je prekinuo vezu */ }
    }

    private static object Greska(string poruka) => new { Uspjeh = false, Poruka = poruka };

    /// <summary>
    /// Example: DefaultVatRate 17 gives PDV 0.17 on every article. A missing code becomes "", a
    /// missing category becomes 0, and inactive articles are listed with Aktivan false.
    /// </summary>
    private static List<ApiArtikal> Artikli()
    {
        // PDV kao i FiscalService: podrazumijevana stopa firme.
        decimal pdv = (decimal)CompanyRepository.Get().DefaultVatRate / 100m;
        return MenuItemRepository.GetAll().Select(m => new ApiArtikal
        {
            Id = m.MenuItemId, Sifra = m.Code ?? "", Naziv = m.Name, KategorijaId = m.CategoryId ?? 0,
            Cijena = (decimal)m.SellingPrice, PDV = pdv, Aktivan = m.IsActive
        }).ToList();
    }

    private static ApiStol UStol(RestaurantTable t) => new()
    {
        Id = t.TableId, Naziv = t.Name, Kapacitet = t.Capacity, Status = t.Status,
        KonobarId = t.AssignedUserId, KonobarIme = t.AssignedUserName
    };

    /// <summary>
    /// A non-blank Kod wins and username and password are ignored; otherwise the username is
    /// trimmed but the password is passed as sent.
    /// </summary>
    private static ApiPrijavaResponse Prijava(ApiPrijavaRequest req)
    {
        var user = !string.IsNullOrWhiteSpace(req.Kod)
            ? UserRepository.LoginByCode(req.Kod.Trim())
            : UserRepository.Login(req.KorisnickoIme?.Trim() ?? "", req.Lozinka ?? "");
        if (user == null) return new ApiPrijavaResponse { Uspjeh = false, Poruka = "Pogrešni podaci za prijavu." };
        return new ApiPrijavaResponse
        {
            Uspjeh = true, KorisnikId = user.UserId, KorisnickoIme = user.Username, PunoIme = user.FullName, Uloga = user.Role
        };
    }

    /// <summary>
    /// The waiter changes only when KonobarId is given, so leaving it out keeps the current one.
    /// The table is then reread to return its stored state; an unknown id gets a Greska after both
    /// updates were already called.
    /// </summary>
    private static object StatusStola(ApiStoStatusRequest req)
    {
        TableRepository.SetStatus(req.StolId, req.Status);
        if (req.KonobarId.HasValue) TableRepository.SetAssignedUser(req.StolId, req.KonobarId);
        var sto = TableRepository.GetAll(true).FirstOrDefault(t => t.TableId == req.StolId);
        return sto == null ? Greska($"Sto {req.StolId} nije nađen.") : UStol(sto);
    }

    /// <summary>
    /// Every order route replies with what is stored, not with an echo of the request. An item
    /// whose article has no code, or no longer exists, gets "".
    /// </summary>
    private static ApiNarudzbaResponse Narudzba(int orderId, string? poruka = null)
    {
        var order = OrderRepository.GetById(orderId);
        if (order == null) return new ApiNarudzbaResponse { Uspjeh = false, Poruka = $"Narudžba {orderId} nije nađena." };
        var sifre = MenuItemRepository.GetAll().ToDictionary(m => m.MenuItemId, m => m.Code ?? "");
        return new ApiNarudzbaResponse
        {
            Uspjeh = true, Poruka = poruka, OrderId = order.OrderId, Ukupno = order.TotalAmount,
            Stavke = order.Items.Select(i => new ApiNarudzbaStavka
            {
                OrderItemId = i.OrderItemId, Sifra = sifre.GetValueOrDefault(i.MenuItemId, ""), Naziv = i.MenuItemName,
                Kolicina = i.Quantity, Cijena = i.UnitPrice, PoslatoUKuhinju = i.SentToKitchen
            }).ToList()
        };
    }

    /// <summary>
    /// Reuses the table's open order if there is one, so repeated calls do not open a second order
    /// for the same table.
    /// </summary>
    private static ApiNarudzbaResponse OtvoriNarudzbu(ApiOtvoriNarudzbuRequest req)
        => Narudzba(OrderRepository.GetOpenOrderForTable(req.StolId)?.OrderId ?? OrderRepository.OpenOrder(req.StolId, req.KonobarId));

    /// <summary>
    /// Matches trimmed and case-insensitively, so " gp004" finds GP004; blank codes never match,
    /// and the first match wins.
    /// </summary>
    private static MenuItem? PoSifri(string sifra) => MenuItemRepository.GetAll().FirstOrDefault(m =>
        !string.IsNullOrWhiteSpace(m.Code) && string.Equals(m.Code.Trim(), sifra.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The price is the article's current SellingPrice, never a value sent from the phone.
    /// </summary>
    private static ApiNarudzbaResponse DodajStavku(ApiDodajStavkuRequest req)
    {
        var mi = PoSifri(req.Sifra);
        if (mi == null) return new ApiNarudzbaResponse { Uspjeh = false, Poruka = $"Artikal sa šifrom '{req.Sifra}' nije nađen.", OrderId = req.OrderId };
        OrderRepository.AddItem(req.OrderId, mi.MenuItemId, req.Kolicina, mi.SellingPrice);
        return Narudzba(req.OrderId);
    }

    private static ApiNarudzbaResponse UkloniStavku(ApiUkloniStavkuRequest req)
    {
        OrderRepository.RemoveItem(req.OrderItemId, req.OrderId);
        return Narudzba(req.OrderId);
    }

    private static ApiNarudzbaResponse SinhronizujKorpu(ApiSinhronizujKorpuRequest req)
    {
        // All codes are resolved before the repository is touched, so one unknown code leaves the
        // order unchanged. Quantities round half away from zero: 2.5 gives 3 and 1.4 gives 1.
        var stavke = new List<(int MenuItemId, int Quantity, double UnitPrice)>();
        foreach (var s in req.Stavke)
        {
            var mi = PoSifri(s.Sifra);
            if (mi == null) return new ApiNarudzbaResponse { Uspjeh = false, Poruka = $"Artikal sa šifrom '{s.Sifra}' nije nađen.", OrderId = req.OrderId };
            stavke.Add((mi.MenuItemId, (int)Math.Round(s.Kolicina, MidpointRounding.AwayFromZero), mi.SellingPrice));
        }
        OrderRepository.ReplaceUnsentItems(req.OrderId, stavke);
        return Narudzba(req.OrderId);
    }

    /// <summary>
    /// force is true here. Printing errors do not stop the send and are returned in Poruka.
    /// </summary>
    private static ApiNarudzbaResponse PosaljiKuhinji(ApiPosaljiKuhinjiRequest req)
    {
        var order = OrderRepository.GetById(req.OrderId);
        if (order == null) return Narudzba(req.OrderId);
        var greske = Posalji(order, true);
        return Narudzba(req.OrderId, greske.Count > 0 ? "Poslano, uz greške: " + string.Join("; ", greske) : null);
    }

    // Neposlane stavke idu u kuhinju/šank i označavaju se kao poslane (kao u PosWindow).
    private static List<string> Posalji(Order order, bool force)
    {
        // With nothing unsent, nothing is printed or marked and the error list is empty.
        var neposlano = order.Items.Where(i => !i.SentToKitchen).ToList();
        if (neposlano.Count == 0) return new();
        var konobar = order.UserId is int uid ? UserRepository.GetAll().FirstOrDefault(u => u.UserId == uid)?.FullName ?? "" : "";
        var greske = NaNitiAplikacije(() => KitchenPrintService.SendToKitchen(order.TableName, konobar, neposlano, force));
        // Items are marked sent whatever errors the print returned, so a later send does not print
        // them again.
        OrderRepository.MarkSentToKitchen(neposlano.Select(i => i.OrderItemId).ToList());
        return greske;
    }

    // Štampa za kuhinju pravi WPF dokumente — ide na nit aplikacije kad ona postoji (samo na Windows-u).
    private static T NaNitiAplikacije<T>(Func<T> posao) => OperatingSystem.IsWindows() ? NaDispatcheru(posao) : posao();

    /// <summary>
    /// Kept non-inlined so the System.Windows types are resolved only when this method is compiled,
    /// and NaNitiAplikacije calls it only on Windows.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static T NaDispatcheru<T>(Func<T> posao)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a WPF Application, or when already on its thread, the work runs directly;
        // otherwise Invoke blocks this request's thread until the UI thread returns the result.
        return dispatcher == null || dispatcher.CheckAccess() ? posao() : dispatcher.Invoke(posao);
    }

    // Račun sa telefona odmah šalje stavke u kuhinju (WPF štampa), pa ide na nit aplikacije.
    private static ApiRacunResponse Racun(ApiRacunRequest req) => NaNitiAplikacije(() => ApiOrderService.CreateAndPay(req));

    /// <summary>
    /// Checks that the order is open and not empty, then that there is enough stock; any failed
    /// check returns Uspjeh false before anything is sent or paid.
    /// </summary>
    private static ApiRacunResponse Naplati(ApiNaplatiRequest req)
    {
        var order = OrderRepository.GetById(req.OrderId);
        if (order == null || order.Status != "Otvoren" || order.Items.Count == 0)
            return new ApiRacunResponse { Uspjeh = false, Poruka = "Narudžba nije otvorena ili je prazna.", OrderId = req.OrderId };

        var manjak = OrderRepository.ProveriDovoljnostZaliheZaRacun(req.OrderId);
        if (manjak.Count > 0)
            return new ApiRacunResponse { Uspjeh = false, Poruka = "Nema dovoljno na zalihi: " + string.Join("; ", manjak), OrderId = req.OrderId };

        // With the setting missing or set to NAPLATOM, unsent items go to the kitchen before
        // payment, without force; any other value skips this step.
        var greskeKuhinje = SettingsRepository.Get("nacin_slanja_kuhinji", "NAPLATOM") == "NAPLATOM" ? Posalji(order, false) : new();

        // Only the exact strings Kartica and Virman are kept; anything else, null included, is
        // paid as Gotovina.
        string nacin = req.NacinPlacanja switch { "Kartica" => "Kartica", "Virman" => "Virman", _ => "Gotovina" };
        var (ok, fiskalniBroj, greska) = OrderRepository.PayAndClose(req.OrderId, nacin);
        // Uspjeh is true even if fiscalization failed. That error, and the kitchen errors only
        // when a printer is configured, are added to Poruka.
        return new ApiRacunResponse
        {
            Uspjeh = true, OrderId = req.OrderId, FiskalniBroj = fiskalniBroj,
            Poruka = (ok ? "Račun naplaćen." : "Račun naplaćen, ali fiskalizacija nije uspjela: " + greska)
                + (greskeKuhinje.Count > 0 && KitchenPrintService.StampacPodesen ? " Kuhinja/šank: " + string.Join("; ", greskeKuhinje) : "")
        };
    }
}
