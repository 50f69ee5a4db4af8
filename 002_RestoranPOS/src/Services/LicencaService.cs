using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using RestoranPOS.Repositories;

namespace RestoranPOS.Services;

public static partial class LicencaService
{
    // Cilj: ne ometati komercijalni rad. Istek NE blokira prodaju — samo privremeno ograniči dodatne
    // funkcije (Kalkulacija, Knjige, TKM, Sinhronizacija, Zaključenje godine).

    private const int DanaProbniRad = 30;           // trajanje probnog rada (nakon instalacije programa)
    private const int DanaUpozorenje = 7;           // koliko dana unaprijed upozoravaš
    private const int DanaMekoOgranicenje = 30;     // toliko dana nakon isteka važi meko ograničenje funkcija

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // Brojač pokretanja bez kontakta sa serverom. Max 30 pokretanja prije mekog ograničenja funkcija.
    private const int MaxPokretanjaBezKontakta = 30;
    private const int UpozorenjePokretanjaBezKontakta = 25;   // od ovog broja pokretanja prikazuje se upozorenje

    // --- Lokalno stanje u registru.
    private const string LicencaUrl = "https://obrotia.example/licenca";               // prazno = rad bez provjere
    private const string LicencaKljuc = "YOUR_LICENCE_API_KEY";
    private const string NazivProizvoda = "RestoranPOS";
    private const string RegPutanja = @"Software\Rq52341\Data";
    private const string RegDatumInstalacije = "e2";      // datum instalacije programa (koristi se kad nema licenca_aktivna_do)
    private const string RegNajkasnijiDatum = "f9";       // najkasniji ikad viđen datum — štiti od vraćanja datuma unazad
    private const string RegBrojPokretanja = "g4";        // brojač pokretanja bez uspješnog kontakta sa serverom
    private const string RegIkadKontaktirano = "h6";      // "1" čim je program ikada uspio javiti se serveru radi provjere

    private static string RegGet(string ime)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPutanja);
            // A missing key, a missing value or a registry error all give "", which the parsing
            // callers treat as absent.
            return k?.GetValue(ime)?.ToString() ?? "";
        }
        catch { return ""; }
    }

    private static void RegSet(string ime, string vrijednost)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPutanja);
            k?.SetValue(ime, vrijednost);
        }
        catch { /* not fatal */ }
    }

    // Svako pokretanje programa povećava brojač; svako uspješno javljanje serveru ga resetuje na 0.
    public static void RegistrujPokretanje()
    {
        // A missing or unreadable count restarts at 1 instead of failing.
        if (int.TryParse(RegGet(RegBrojPokretanja), out int vrati))
            RegSet(RegBrojPokretanja, (vrati + 1).ToString());
        else
            RegSet(RegBrojPokretanja, "1"); // prvo pokretanje nakon (re)instalacije
    }

    private static bool PredugoBezKontakta()
    {
        // Once any check has succeeded (h6 is "1"), the launch counter never limits again, even
        // after later runs without a network.
        if (RegGet(RegIkadKontaktirano) == "1") return false;
        // Strictly greater than 30, so the 31st launch without contact is the first one
        // restricted.
        return int.TryParse(RegGet(RegBrojPokretanja), out int vrati) && vrati > MaxPokretanjaBezKontakta;
    }

    private static bool UskoroBezKontakta()
    {
        if (RegGet(RegIkadKontaktirano) == "1") return false;
        // The warning covers counts 26 to 30. These are the launches just before the limit in
        // PredugoBezKontakta.
        return int.TryParse(RegGet(RegBrojPokretanja), out int vrati) && vrati > UpozorenjePokretanjaBezKontakta && vrati <= MaxPokretanjaBezKontakta;
    }

    private static int PreostaloPokretanjaBezKontakta()
    {
        int vrati = 0;
        int.TryParse(RegGet(RegBrojPokretanja), out vrati);
        // Example: a count of 27 leaves 3 launches. A missing or unreadable count is read as 0,
        // which gives 30.
        return Math.Max(0, MaxPokretanjaBezKontakta - vrati);
    }

    // Danas u odlučivanju ne može biti manje od ranije viđenog datuma.
    private static DateTime Danas()
    {
        var pravi = DateTime.Today;
        // With no stored f9 value, today is used and nothing is written. The date is first stored
        // on a later day or by a successful server check.
        DateTime najkasniji = DateTime.TryParse(RegGet(RegNajkasnijiDatum), out var nk) ? nk.Date : pravi;
        var efektivni = pravi > najkasniji ? pravi : najkasniji;
        if (efektivni != najkasniji) RegSet(RegNajkasnijiDatum, efektivni.ToString("yyyy-MM-dd"));
        return efektivni;
    }

    // Hardverski ID (MachineGuid) koji se šalje serveru.
    private static string HardverId()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return k?.GetValue("MachineGuid")?.ToString() ?? "";
        }
        catch { return ""; }
    }

    // Stabilan ID instalacije (instalacija_id u postavkama).
    private static string InstalacijaId()
    {
        var id = SettingsRepository.Get("instalacija_id", "");
        if (!string.IsNullOrWhiteSpace(id)) return id;
        // This is 12 upper-case hex characters of a new GUID. It is stored so later calls return
        // the same ID.
        id = Guid.NewGuid().ToString("N")[..12].ToUpper();
        SettingsRepository.Set("instalacija_id", id);
        return id;
    }

    // Provjera na serveru jednim GET zahtjevom. Ne baca izuzetak.
    public static void PokusajProvjeru()
    {
        try
        {
            var bazaUrl = LicencaUrl; 
            var bazaApi = LicencaKljuc; 
            var bazaId = InstalacijaId();
            // With no URL or key, no request is sent, so the launch counter is never reset here.
            if (string.IsNullOrWhiteSpace(bazaUrl) || string.IsNullOrWhiteSpace(bazaApi)) return;
            string firma = "", mjesto = "";
            // A failure to read company data still lets the check run, with empty firma and
            // mjesto.
            try { var c = CompanyRepository.Get(); firma = c.Name ?? ""; mjesto = c.City ?? ""; } catch { }
            var url = bazaUrl.TrimEnd('/') + "/licenca.php?"
                + $"id={Uri.EscapeDataString(bazaId)}&app={Uri.EscapeDataString(NazivProizvoda)}&apiKey={Uri.EscapeDataString(bazaApi)}&firma={Uri.EscapeDataString(firma)}&mjesto={Uri.EscapeDataString(mjesto)}&hw={Uri.EscapeDataString(HardverId())}&cpu={Uri.EscapeDataString(CpuId())}&disk={Uri.EscapeDataString(DiskId())}";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // Send is synchronous, so the calling thread waits up to the 15-second timeout.
            using var resp = Http.Send(req);
            var tijelo = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // A non-success status leaves every stored value untouched, including the counter.
            if (!resp.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(tijelo);
            // The server date is preferred. The local date is used only when serverDatum is
            // missing or cannot be parsed.
            DateTime danasServer = DateTime.Now.Date;
            if (doc.RootElement.TryGetProperty("serverDatum", out var sd) && sd.ValueKind == JsonValueKind.String && DateTime.TryParse(sd.GetString(), out var sdV))
                danasServer = sdV.Date;
            SettingsRepository.Set("licenca_zadnja_provjera", danasServer.ToString("yyyy-MM-dd"));
            // uspješno javljanje serveru
            RegSet(RegIkadKontaktirano, "1");
            RegSet(RegBrojPokretanja, "0");
            
            // f9 only moves forward. A later server date can raise it, but an earlier one never
            // lowers it.
            var najkasnijiVal = DateTime.TryParse(RegGet(RegNajkasnijiDatum), out var nk2) ? nk2.Date : danasServer;
            var novaVrijednost = danasServer > najkasnijiVal ? danasServer : najkasnijiVal;
            RegSet(RegNajkasnijiDatum, novaVrijednost.ToString("yyyy-MM-dd"));
            // A stored install date later than the server date is pulled back to the server date.
            // A missing install date stays missing.
            if ((DateTime.TryParse(RegGet(RegDatumInstalacije), out var di2) ? di2.Date : danasServer) > danasServer)
                RegSet(RegDatumInstalacije, danasServer.ToString("yyyy-MM-dd"));
            // licenca_aktivna_do is overwritten only when aktivnaDo is a parsable string.
            // Otherwise the previous date stays.
            if (doc.RootElement.TryGetProperty("aktivnaDo", out var podatiDo) && podatiDo.ValueKind == JsonValueKind.String && DateTime.TryParse(podatiDo.GetString(), out var pretDo))
                SettingsRepository.Set("licenca_aktivna_do", pretDo.ToString("yyyy-MM-dd"));
            // Only a JSON true blocks. Any other value or a missing field clears an earlier block.
            var blokirano = doc.RootElement.TryGetProperty("blokirano", out var blok) && blok.ValueKind == JsonValueKind.True;
            SettingsRepository.Set("licenca_blokirano", blokirano ? "1" : "0");
        }
        catch { /* bez mreže ostaje prethodno stanje */ }
    }

    // Pretplata je aktivirana kada postoji datum licenca_aktivna_do.
    public static bool JeAktivirano
    {
        get
        {
            DateTime datum;
            return DateTime.TryParse(SettingsRepository.Get("licenca_aktivna_do", ""), out datum);
        }
    }

    // Ručno blokiranje sa servera.
    public static bool JeRucnoBlokirano => SettingsRepository.Get("licenca_blokirano", "") == "1";

    // Datum instalacije iz registra; ako ga nema, upisuje se današnji.
    private static DateTime DatumInstalacije()
    {
        var di = RegGet(RegDatumInstalacije);
        // The first call stores the real local date, not Danas().
        if (DateTime.TryParse(di, out var V)) return V.Date;
        var danas = DateTime.Today;
        RegSet(RegDatumInstalacije, danas.ToString("yyyy-MM-dd"));
        return danas;
    }

    // Datum do kojeg je pretplata aktivna; inače datum instalacije plus probni rad.
    public static DateTime AktivnaDo()
    {
        var dbDo = SettingsRepository.Get("licenca_aktivna_do", "");
        // The stored time of day is kept here. Callers take .Date before comparing.
        if (DateTime.TryParse(dbDo, out var V)) return V;
        return DatumInstalacije().AddDays(DanaProbniRad);
    }

    // Status: OK · skoro ističe · istekao (meko) · istekao (tvrdo, >30 dana).
    public static StatusLicence Status()
    {
        // Order matters. A server block wins over everything, and the no-contact counter is
        // checked before any date, so it can restrict even a licence that is paid far ahead.
        if (JeRucnoBlokirano) return StatusLicence.IsteklaTvrdo;
        if (PredugoBezKontakta()) return StatusLicence.IsteklaMeko;
        if (UskoroBezKontakta()) return StatusLicence.UskoroIstice;
        // Danas() is never earlier than the date stored under f9, so setting the clock back cannot
        // lengthen the period. Example: AktivnaDo on the 10th and Danas on the 5th gives 5 days,
        // which is UskoroIstice because 5 < 7. At -3 it is IsteklaMeko; at -31 it is IsteklaTvrdo.
        var ističeDo = (AktivnaDo().Date - Danas()).Days;
        if (ističeDo >= DanaUpozorenje) return StatusLicence.Ok;
        if (ističeDo >= 0) return StatusLicence.UskoroIstice;
        var dana = -ističeDo;
        return dana <= DanaMekoOgranicenje ? StatusLicence.IsteklaMeko : StatusLicence.IsteklaTvrdo;
    }

    // Tekst za prikaz korisniku.
    public static string Poruka()
    {
        if (JeRucnoBlokirano)
            return "⛔ Pristup je privremeno onemogućen. Molimo kontaktirajte OBROTIA.";
        if (PredugoBezKontakta())
            return "⚠ Program se predugo nije javio na internet radi provjere pretplate — dodatne funkcije su privremeno ograničene. Poveži internet bar na kratko da se provjera obavi.";
        if (UskoroBezKontakta())
            return $"ℹ Program se nije javio na internet već duže vrijeme (još {PreostaloPokretanjaBezKontakta()} pokretanja prije ograničenja). Poveži internet bar na kratko da se izbjegne ograničenje.";
        var danaDo = AktivnaDo().Date;
        var istice = (danaDo - Danas()).Days;
        var ProbniRad = !JeAktivirano;
        return Status() switch
        {
            StatusLicence.Ok => ProbniRad ? $"ℹ Probni rad — preostalo {istice} dana (do {danaDo:dd.MM.yyyy.})." : "",
            StatusLicence.UskoroIstice => ProbniRad
                ? $"⚠ Probni rad ističe za {istice} dana ({danaDo:dd.MM.yyyy.}). Za nastavak rada kontaktirajte OBROTIA radi aktivacije."
                : $"⚠ Pretplata ističe {danaDo:dd.MM.yyyy.} (za {istice} dana). Molimo obnovite na vrijeme.",
            StatusLicence.IsteklaMeko => ProbniRad
                ? $"⚠ Probni rad je istekao {danaDo:dd.MM.yyyy.} — dodatne funkcije (Kalkulacija, Knjige, TKM, Sinhronizacija, Zaključenje godine) su privremeno ograničene dok se ne aktivira pretplata. Prodaja radi normalno."
                : $"⚠ Pretplata je istekla {danaDo:dd.MM.yyyy.} — dodatne funkcije (Kalkulacija, Knjige, TKM, Sinhronizacija, Zaključenje godine) su privremeno ograničene dok se ne obnovi. Prodaja radi normalno.",
            StatusLicence.IsteklaTvrdo => ProbniRad
                ? $"⛔ Probni rad je istekao {danaDo:dd.MM.yyyy.} — molimo kontaktirajte OBROTIA radi aktivacije."
                : $"⛔ Pretplata je istekla {danaDo:dd.MM.yyyy.} — molimo kontaktirajte OBROTIA radi obnove.",
            _ => ""
        };
    }
}
