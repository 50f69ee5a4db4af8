/*
 * Decides whether to update the installed executable and then hands control to it. At window load
 * it reads the executable's file version and asks a server over HTTP GET for the newest version.
 * If the server reports a higher version, it downloads the new executable, and optionally a DLL,
 * to the temp folder, checks the MZ header, and swaps the file in place. The previous file is kept
 * with a ".stara" suffix. Each outcome after the executable is found passes through
 * ZavrsiIliCekaj, which starts the executable and shuts the updater down; a missing executable
 * instead shows the diagnostic panel. The path fields set in the constructor and the URL fields
 * set during the check are state that later steps read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace KasaUpdater
{
    public partial class MainWindow : Window
    {
        // ─── KONSTANTE ──────────────────────────────────────────────────────
        private const string ServerUrl = "https://obrotia.ba/licenca";
        /// <summary>
        /// Sent in the query string of the version request; MaskirajKljuc removes it from anything
        /// written to the log.
        /// </summary>
        private const string ApiKljuc  = "YOUR_API_KEY";
        /// <summary>
        /// Sent as the 'app' query parameter so the server can answer for this application.
        /// </summary>
        private const string NazivAplikacije = "RestoranPos";   // ← samo ovo među aplikacijama
        private const string NazivExe        = "RestoranPos.exe";
        /// <summary>
        /// Only replaced when the server response carries an 'urlDll' field.
        /// </summary>
        private const string NazivDll        = "RestoranPos.dll";

        // Dijagnostički prekidač.
        private const bool Dijagnostika = false;

        // Log ne smije rasti u beskonačnost. Iznad ovog limita log se briše i počinje iznova.
        private const long MaxVelicinaLoga = 256 * 1024;

        /// <summary>
        /// One client serves the version check and both downloads; the 20-second limit is what
        /// produces the TaskCanceledException handled in ProvjeriIOdluci when the server stays
        /// silent.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Holds every line of this run with only the time of day, for LogBox and the copy button;
        /// unlike the file it is never trimmed.
        /// </summary>
        private readonly StringBuilder _log = new();

        /// <summary>
        /// Filled from the server's 'url' field in ProvjeriIOdluci and read by PreuzmiIInstaliraj;
        /// empty means there is nothing to download.
        /// </summary>
        private string _noviUrl = "";
        private string _folder    = "";
        private string _putanjaExe = "";
        private string _putanjaLoga = "";
        private string _putanjaDll = "";
        /// <summary>
        /// Filled from 'urlDll'; empty makes PreuzmiIInstaliraj skip the DLL step.
        /// </summary>
        private string _noviUrlDll = "";

        // ─── INICIJALIZACIJA ────────────────────────────────────────────────
        public MainWindow()
        {
            InitializeComponent();

            // If the location yields no directory the folder is empty, and Path.Combine then gives
            // bare file names that resolve against the current working directory.
            _folder     = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            _putanjaExe = Path.Combine(_folder, NazivExe);
            _putanjaDll = Path.Combine(_folder, NazivDll);
            _putanjaLoga = Path.Combine(_folder, "updater_log.txt");

            // The check starts only once the window is loaded, so StatusText, Progres and the
            // other controls exist before any status is written to them.
            Loaded += async (_, _) => await ProvjeriIOdluci();
        }

        // ─── LOGOVANJE ──────────────────────────────────────────────────────
        // Piše u fajl na disku i u memoriju (za dugme "Kopiraj").
        private void Log(string poruka)
        {
            // The in-memory line carries only the time; the file line below also gets the date.
            var red = $"[{DateTime.Now:HH:mm:ss}] {poruka}";
            _log.AppendLine(red);

            // Any disk failure while trimming or appending is swallowed, so logging can never
            // interrupt the update flow.
            try
            {
                // Ako je log narastao, obriši ga i počni iznova — da fajl
                // ne poraste beskonačno i ne pojede disk.
                if (File.Exists(_putanjaLoga) && new FileInfo(_putanjaLoga).Length > MaxVelicinaLoga)
                    File.Delete(_putanjaLoga);

                // The size check runs before appending, so the file may exceed the limit by one
                // line before the next call deletes it. Example: at exactly 262,144 bytes it is
                // kept, at 262,145 it is deleted.
                File.AppendAllText(_putanjaLoga, $"[{DateTime.Now:dd.MM.yyyy HH:mm:ss}] {poruka}{Environment.NewLine}", Encoding.UTF8);
            }
            catch { /* log na disk je dodatna informacija, ne smije srušiti updater */ }
        }

        private void OsvjeziLogBox()
        {
            // Copies the whole buffer as a snapshot; it is called from OmoguciRucnoPokretanje, so
            // later log lines do not appear in LogBox.
            LogBox.Text = _log.ToString();
            LogBox.ScrollToEnd();
        }

        // Pun tekst greške iz cijelog lanca InnerException — tanka tekstualna
        // poruka često maskira pravi uzrok (npr. "An error occurred" skriva SSL grešku).
        private void LogGreska(string gdje, Exception ex)
        {
            Log($"GREŠKA — {gdje}: {ex.GetType().Name}: {ex.Message}");

            // Walks at most three levels of InnerException; a deeper cause is dropped. Example:
            // five nested exceptions give the main line plus "uzrok 1" to "uzrok 3".
            var inner = ex.InnerException;
            int dubina = 1;
            while (inner != null && dubina <= 3)
            {
                Log($"    uzrok {dubina}: {inner.GetType().Name}: {inner.Message}");
                inner = inner.InnerException;
                dubina++;
            }
        }

        // Maskiramo ključ da se ne bi slučajno našao u logu
        // ako neko pošalje log podršci. Prikazuje se samo prva 4 znaka.
        private static string MaskirajKljuc(string tekst)
        {
            // A key that is empty or shorter than four characters is not masked at all; the text
            // comes back unchanged.
            if (string.IsNullOrEmpty(ApiKljuc) || ApiKljuc.Length < 4)
                return tekst;

            var pocetak = ApiKljuc.Substring(0, Math.Min(4, ApiKljuc.Length));
            // The escaped form is replaced first because that is how the key appears inside the
            // request URL; the raw replace covers response bodies that echo it unescaped.
            return tekst.Replace(Uri.EscapeDataString(ApiKljuc), pocetak + "***")
                        .Replace(ApiKljuc, pocetak + "***");
        }

        // Server može vratiti i HTML stranicu grešku — tada tijelo izgleda nečitljivo.
        // Skraćujemo da log ne postane kilometarska stranica.
        private static string Skrati(string tekst, int maks = 1500)
        {
            // Null or empty input is shown as "(prazno)", so an empty response body is still
            // visible in the log.
            if (string.IsNullOrEmpty(tekst)) return "(prazno)";

            // U log red-dova ne smije biti — razbijaju čitljivost.
            tekst = tekst.Replace("\r", "").Replace("\n", " ⏎ ");

            // The limit counts characters after newline replacement. Example: a 2,000-character
            // body keeps its first 1,500 characters plus a note giving the total of 2,000.
            return tekst.Length <= maks
                ? tekst
                : tekst.Substring(0, maks) + $" …(skraćeno, ukupno {tekst.Length} znakova)";
        }

        // ─── GLAVNA LOGIKA ──────────────────────────────────────────────────
        private async Task ProvjeriIOdluci()
        {
            Log("═══ Pokretanje Updatera ═══");
            Log("Folder: " + _folder);
            Log("Traženi exe: " + _putanjaExe);
            Log($"Log fajl: {_putanjaLoga}");

            // This is the only exit that does not go through ZavrsiIliCekaj; it leaves the updater
            // open with the diagnostic panel instead of launching anything.
            if (!File.Exists(_putanjaExe))
            {
                Log("PREKID — RestoranPos.exe ne postoji u istom folderu kao Updater.");
                StatusText.Text = "Nije pronađen RestoranPos.exe u istom folderu kao Updater. Ne mogu pokrenuti kasu.";
                OmoguciRucnoPokretanje();
                return;
            }

            // 1. Lokalna verzija — čita se iz izvršnog fajla, dakle ne može "lagati"
            //    kao što bi to mogao config.txt ili bilo koji tekstualni fajl.
            Version lokalna;
            try
            {
                var info = FileVersionInfo.GetVersionInfo(_putanjaExe);
                Log($"FileVersion iz exe-a: '{info.FileVersion}'   ProductVersion: '{info.ProductVersion}'");
                lokalna = new Version(NormalizujVerziju(info.FileVersion ?? "0.0.0.0"));
            }
            catch (Exception ex)
            {
                LogGreska("čitanje lokalne verzije", ex);
                lokalna = new Version(0, 0, 0, 0);
            }
            Log($"Lokalna verzija: {lokalna}");

            // Only a warning; the request is still sent with whatever key is set.
            if (ApiKljuc.StartsWith("UPIŠI", StringComparison.OrdinalIgnoreCase) || ApiKljuc == "YOUR_API_KEY")
                Log("UPOZORENJE — API ključ je još uvijek zamjenski tekst iz koda. Server će skoro sigurno odbiti zahtjev (success=false). Upiši pravi ključ prije builda.");

            // 2. Pitaj server
            var url = $"{ServerUrl.TrimEnd('/')}/verzija.php" +
                      $"?app={Uri.EscapeDataString(NazivAplikacije)}" +
                      $"&apiKey={Uri.EscapeDataString(ApiKljuc)}" +
                      $"&verzija={Uri.EscapeDataString(lokalna.ToString())}";

            // The URL is logged with the key masked, so the log can be shared.
            Log("Zovem: " + MaskirajKljuc(url));
            StatusText.Text = "Provjera novih verzija...";

            string? rawJson = null;
            // Stays null unless the server answers with a parseable object whose 'success' is
            // accepted; null sends the flow to the fallback launch at the check after the try
            // block.
            JsonElement? podaci = null;

            // GetAsync with its default option reads the whole body before returning, so the
            // measured time includes the download of the response.
            var sat = Stopwatch.StartNew();
            try
            {
                using var resp = await Http.GetAsync(url);
                sat.Stop();
                Log($"HTTP odgovor: {(int)resp.StatusCode} {resp.StatusCode}   za {sat.ElapsedMilliseconds} ms");
                Log("Content-Type: " + (resp.Content.Headers.ContentType?.ToString() ?? "(nema)"));

                rawJson = await resp.Content.ReadAsStringAsync();
                Log("Tijelo odgovora: " + MaskirajKljuc(Skrati(rawJson)));

                // On a non-2xx status the body has already been logged but is not parsed, and
                // podaci stays null.
                if (!resp.IsSuccessStatusCode)
                {
                    // HTML stranica greške dolazi sa statusom 2xx? Nije uvijek tačno —
                    // nekad PHP vrati 200 sa HTML-om. Zato ove provjere rade PRIJE JSON.Parse.
                    Log("Server nije vratio uspješan status — preskačem ažuriranje.");
                }
                else
                {
                    try
                    {
                        // The document is disposed when this block ends, which is why a successful
                        // root is cloned before leaving it.
                        using var doc = JsonDocument.Parse(rawJson);
                        var root = doc.RootElement;

                        if (root.ValueKind != JsonValueKind.Object)
                        {
                            Log($"JSON nije objekat nego {root.ValueKind} — server vjerovatno vraća nešto drugo.");
                        }
                        else
                        {
                            var imaSuccess = root.TryGetProperty("success", out var successVal);
                            Log("Polje 'success' " + (imaSuccess ? "postoji, vrijednost: " + successVal.ToString() : "NE POSTOJI u odgovoru"));

                            if (root.TryGetProperty("poruka", out var porukaPolje))
                                Log("Poruka servera: " + porukaPolje.GetString());
                            else if (root.TryGetProperty("message", out var msgPolje))
                                Log("Poruka servera: " + msgPolje.GetString());
                            else if (root.TryGetProperty("error", out var errPolje))
                                Log("Greška servera: " + errPolje.ToString());

                            // Accepted forms are JSON true, the number 1, or the exact string
                            // "true"; "True" or "1" as strings are rejected. A number that does
                            // not fit Int32 makes GetInt32 throw a FormatException, which lands in
                            // the general catch and leaves podaci null.
                            var uspjeh = imaSuccess && (
                                successVal.ValueKind == JsonValueKind.True ||
                                (successVal.ValueKind == JsonValueKind.Number && successVal.GetInt32() == 1) ||
                                (successVal.ValueKind == JsonValueKind.String && successVal.GetString() == "true"));

                            if (uspjeh)
                            {
                                // Clone gives an element independent of the disposed document, so
                                // it can be read after the using block.
                                podaci = root.Clone();
                            }
                            else
                            {
                                Log("success nije true — server odbija zahtjev ili nema podataka o verziji.");
                            }
                        }
                    }
                    catch (JsonException jex)
                    {
                        Log("Odgovor NIJE ispravan JSON — najčešće znači da je server vratio HTML (stranica greške, PHP warning, redirect na login ili 404).");
                        LogGreska("parsiranje JSON-a", jex);
                    }
                }
            }
            catch (TaskCanceledException tex)
            {
                // Tipično: nema internet konekcije ili server ne odgovara.
                sat.Stop();
                Log($"Isteklo vrijeme čekanja ({Http.Timeout.TotalSeconds}s) — server ne odgovara.");
                LogGreska("HTTP zahtjev (timeout)", tex);
            }
            catch (HttpRequestException hex)
            {
                sat.Stop();
                Log("Mrežna greška — nema interneta, DNS ne razrješava obrotia.ba, ili SSL certifikat nije prihvaćen.");
                LogGreska("HTTP zahtjev", hex);
            }
            catch (Exception ex)
            {
                sat.Stop();
                LogGreska("HTTP zahtjev", ex);
            }

            // Timeout, network error, bad status, invalid JSON and a rejected 'success' all end
            // here with no update.
            if (podaci == null)
            {
                Log("ZAKLJUČAK: nema upotrebljivog odgovora — pokrećem postojeću verziju bez ažuriranja.");
                // Like every ZavrsiIliCekaj call, this still ends by starting the existing
                // executable and closing the updater.
                ZavrsiIliCekaj("Ažuriranje preskočeno — pokrećem postojeću verziju.", autoPokreni: false);
                return;
            }

            var p = podaci.Value;

            // 3. Verzija na serveru
            if (!p.TryGetProperty("verzija", out var v))
            {
                Log("Odgovor nema polje 'verzija' — ne znam s čim da poredim. Preskačem ažuriranje.");
                ZavrsiIliCekaj("Server nije poslao broj verzije.");
                return;
            }

            // A numeric 'verzija' uses its raw JSON text, so 8.7 sent as a number becomes "8.7"
            // just like the string form.
            var novaVerzijaString = v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
            Log($"Verzija na serveru: '{novaVerzijaString}'");

            // Version needs two to four numeric parts. Example: "v8.7-beta3" normalizes to "8.7",
            // while "8.7.0.0.1" or "abc" fail here and skip the update.
            if (!Version.TryParse(NormalizujVerziju(novaVerzijaString ?? ""), out var novaVerzija))
            {
                Log($"Ne mogu pročitati '{novaVerzijaString}' kao broj verzije (očekujem npr. 8.7 ili 8.7.0.0).");
                ZavrsiIliCekaj("Neispravan format verzije sa servera.");
                return;
            }

            // 4. URL za preuzimanje
            _noviUrl = p.TryGetProperty("url",   out var u) ? u.GetString() ?? "" : "";
            Log("URL za preuzimanje: " + (string.IsNullOrWhiteSpace(_noviUrl) ? "(prazan — server nije poslao 'url')" : _noviUrl));

            Log($"Poređenje: server {novaVerzija}  vs  lokalno {lokalna}  →  " +
                (novaVerzija > lokalna ? "IMA NOVIJA VERZIJA" : "lokalna je jednaka ili novija"));

            // 5. DLL (opcionalno)
            _noviUrlDll = p.TryGetProperty("urlDll", out var d) ? d.GetString() ?? "" : "";
            Log("URL za DLL: " + (string.IsNullOrWhiteSpace(_noviUrlDll) ? "(prazan — server nije poslao 'urlDll', preskačem DLL)" : _noviUrlDll));

            if (novaVerzija <= lokalna)
            {
                ZavrsiIliCekaj($"Verzija {lokalna} je aktuelna.");
                return;
            }

            await PreuzmiIInstaliraj(novaVerzija: novaVerzijaString!, staraVerzija: lokalna.ToString());
        }

        // Normalizuje svašta što server može poslati umjesto "8.7" ili "8.7.0.0":
        //   "v8.7"        → "8.7"
        //   "8.7-beta3"   → "8.7"
        //   "8"           → "8.0"
        //   "  8.7.0.0 "  → "8.7.0.0"
        private static string NormalizujVerziju(string v)
        {
            // Null input is tolerated and treated as empty.
            v = (v ?? "").Trim();

            if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                v = v.Substring(1);

            // Only a dash after the first character cuts the string; a leading dash stays and the
            // later parse fails.
            var dash = v.IndexOf('-');
            if (dash > 0) v = v.Substring(0, dash);

            var dijelovi = v.Split('.');
            // A lone number gets ".0" appended because Version rejects a single component: "8"
            // becomes "8.0".
            if (dijelovi.Length == 1) return v + ".0";

            return v;
        }

        private async Task PreuzmiIInstaliraj(string novaVerzija, string staraVerzija)
        {
            if (string.IsNullOrWhiteSpace(_noviUrl))
            {
                Log("PREKID — nema adrese za preuzimanje. U verzija.php mora postojati polje 'url' sa punom putanjom do novog RestoranPos.exe.");
                ZavrsiIliCekaj("Server javlja novu verziju, ali nije poslao adresu fajla.");
                return;
            }

            StatusText.Text = $"Pronađena nova verzija {novaVerzija} (trenutna: {staraVerzija}).\nPreuzimanje u toku...";
            Progres.Visibility = Visibility.Visible;
            Log($"Preuzimam {novaVerzija} sa {_noviUrl}");

            // The Guid in "N" format gives each run its own temp file name, so leftovers from
            // failed runs cannot collide.
            var privremeni = Path.Combine(Path.GetTempPath(), $"RestoranPos_novo_{Guid.NewGuid():N}.exe");

            try
            {
                // Preuzimanje sa napretkom
                using (var resp = await Http.GetAsync(_noviUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    Log($"HTTP preuzimanje: {(int)resp.StatusCode} {resp.StatusCode}");
                    // A non-success status throws HttpRequestException, which the outer catch
                    // handles by deleting the temp file and launching the existing version.
                    resp.EnsureSuccessStatusCode();

                    // Without a Content-Length the total is -1, and the progress bar is simply
                    // never advanced.
                    var ukupno = resp.Content.Headers.ContentLength ?? -1L;
                    Log("Veličina fajla: " + (ukupno > 0 ? (ukupno / 1024) + " KB" : "nepoznata"));

                    await using var ulazni   = await resp.Content.ReadAsStreamAsync();
                    await using var izlazni  = File.Create(privremeni);

                    var bafer = new byte[81920];
                    long preuzeto = 0;
                    int procitano;

                    while ((procitano = await ulazni.ReadAsync(bafer, 0, bafer.Length)) > 0)
                    {
                        await izlazni.WriteAsync(bafer, 0, procitano);
                        preuzeto += procitano;

                        if (ukupno > 0)
                        {
                            // Multiplying before dividing keeps integer math exact. Example:
                            // 40,960 of 81,920 bytes gives 50.
                            var procenat = (int)(preuzeto * 100 / ukupno);
                            // Invoke runs the update on the window's thread; when the loop already
                            // runs there, it executes directly.
                            Dispatcher.Invoke(() => Progres.Value = procenat);
                        }
                    }

                    // Leaving this block disposes both streams, so the temp file is complete and
                    // released before JeExe opens it and File.Move renames it.
                    Log($"Preuzeto {preuzeto / 1024} KB u {privremeni}");
                }

                // Sigurnosna provjera — neko je možda u serveru podmetnuo HTML umjesto exe-a.
                if (!JeExe(privremeni))
                {
                    Log("PREKID — preuzeti fajl nije Windows .exe (nedostaje 'MZ' potpis). Vjerovatno je server vratio HTML stranicu greške umjesto programa.");
                    // The invalid download is removed; if the delete fails the leftover is ignored
                    // and the current executable stays untouched.
                    try { File.Delete(privremeni); } catch { }
                    ZavrsiIliCekaj("Preuzeti fajl nije ispravan program — ažuriranje otkazano.");
                    return;
                }

                StatusText.Text = "Instaliranje nove verzije...";

                // Any earlier backup is deleted first because File.Move without overwrite throws
                // when the target exists.
                var stara = _putanjaExe + ".stara";
                if (File.Exists(stara)) File.Delete(stara);

                if (File.Exists(_putanjaExe))
                    File.Move(_putanjaExe, stara);

                // If moving the new file in fails, the backup is moved back over the target and
                // the exception is rethrown. The outer catch then logs it, removes the temp file
                // and launches whatever executable is in place.
                try { File.Move(privremeni, _putanjaExe); }
                catch { if (File.Exists(stara)) File.Move(stara, _putanjaExe, true); throw; } // vrati staru verziju
                Log($"Zamijenjen exe. Prethodna verzija sačuvana kao {Path.GetFileName(stara)}");

                // The DLL is fetched only after the executable has been replaced; a DLL failure
                // does not undo the new executable.
                if (!string.IsNullOrWhiteSpace(_noviUrlDll))
                    await PreuzmiIZamijeniDll();

                ZavrsiIliCekaj($"Ažurirano na verziju {novaVerzija}.");
            }
            catch (Exception ex)
            {
                // Errors from any step above, including a failed restore of the backup, end here,
                // and the flow still continues to launch.
                LogGreska("preuzimanje/instalacija", ex);
                try { if (File.Exists(privremeni)) File.Delete(privremeni); }
                catch { /* privremeni fajl nakon neuspjeha nije kritičan */ }
                ZavrsiIliCekaj("Ažuriranje nije uspjelo — pokrećem postojeću verziju.");
            }
        }

        private async Task PreuzmiIZamijeniDll()
        {
            Log("Preuzimam DLL sa " + _noviUrlDll);

            // Uses the same unique temp naming as the executable download, with its own prefix and
            // extension.
            var privremeniDll = Path.Combine(Path.GetTempPath(), $"RestoranPos_dll_{Guid.NewGuid():N}.dll");

            try
            {
                using (var resp = await Http.GetAsync(_noviUrlDll, HttpCompletionOption.ResponseHeadersRead))
                {
                    Log($"HTTP preuzimanje DLL-a: {(int)resp.StatusCode} {resp.StatusCode}");
                    resp.EnsureSuccessStatusCode();

                    var ukupno = resp.Content.Headers.ContentLength ?? -1L;
                    Log("Veličina DLL-a: " + (ukupno > 0 ? (ukupno / 1024) + " KB" : "nepoznata"));

                    await using var ulazni  = await resp.Content.ReadAsStreamAsync();
                    await using var izlazni = File.Create(privremeniDll);
                    // Copies the whole body without progress reporting; the bar keeps the value
                    // left by the executable download.
                    await ulazni.CopyToAsync(izlazni);
                }

                // DLLs start with the same MZ header as executables, so the same check applies.
                if (!JeExe(privremeniDll))
                {
                    Log("PREKID (DLL) — preuzeti fajl nije ispravan (nedostaje 'MZ' potpis). DLL nije zamijenjen.");
                    try { File.Delete(privremeniDll); } catch { /* bez efekta na dalji tok */ }
                    // Returns without touching the installed DLL; the caller still reports the
                    // update as done because the executable was already replaced.
                    return;
                }

                // Same backup-and-restore sequence as for the executable, kept as
                // RestoranPos.dll.stara.
                var stara = _putanjaDll + ".stara";
                if (File.Exists(stara)) File.Delete(stara);
                if (File.Exists(_putanjaDll)) File.Move(_putanjaDll, stara);
                try { File.Move(privremeniDll, _putanjaDll); }
                catch { if (File.Exists(stara)) File.Move(stara, _putanjaDll, true); throw; } // vrati stari DLL
                Log($"Zamijenjen DLL. Prethodna verzija sačuvana kao {Path.GetFileName(stara)}");
            }
            catch (Exception ex)
            {
                // Failures are only logged, never rethrown, so PreuzmiIInstaliraj goes on to its
                // success message.
                LogGreska("preuzimanje/instalacija DLL-a", ex);
                try { if (File.Exists(privremeniDll)) File.Delete(privremeniDll); }
                catch { /* bez efekta na dalji tok */ }
                Log("DLL nije ažuriran — nastavljam sa postojećim.");
            }
        }

        // 'MZ' su prva dva bajta svakog Windows izvršnog fajla (MS-DOS header magic).
        // Ako nema — nije pravi exe — nikako ne puštamo to u produkciju.
        private static bool JeExe(string putanja)
        {
            try
            {
                using var fs = File.OpenRead(putanja);
                // At least three bytes are required, and the first two must be the ASCII letters M
                // and Z; a file that cannot be opened also counts as invalid.
                return fs.Length > 2 && fs.ReadByte() == 'M' && fs.ReadByte() == 'Z';
            }
            catch
            {
                return false;
            }
        }

        // ─── ZAVRŠETAK ──────────────────────────────────────────────────────
        private void ZavrsiIliCekaj(string poruka, bool autoPokreni = false)
        {
            // Writes the conclusion to the log, the status text and hides the progress bar before
            // launching.
            Log("ZAKLJUČAK: " + poruka);
            StatusText.Text = poruka;
            Progres.Visibility = Visibility.Collapsed;

            if (autoPokreni)
            {
                // Kasa se pokreće odmah, bez čekanja na klik.
                Log("Ažuriranje uspješno — pokrećem kasu odmah, bez čekanja na klik.");
                PokreniIZatvori();
                return;
            }

            // Both branches end in PokreniIZatvori, so every call closes the updater.
            PokreniIZatvori();
        }

        private void OmoguciRucnoPokretanje()
        {
            DiagPanel.Visibility = Visibility.Visible;
            // The window is enlarged to fit the diagnostic panel only when it is shorter than 500
            // pixels.
            if (Height < 500) { Height = 620; Width = 760; WindowStyle = WindowStyle.SingleBorderWindow; }
            // The manual start button is enabled only if the executable exists at the moment the
            // panel opens.
            BtnPokreni.IsEnabled = File.Exists(_putanjaExe);
            OsvjeziLogBox();
        }

        private void Pokreni_Click(object sender, RoutedEventArgs e) => PokreniIZatvori();

        private void Kopiraj_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the in-memory log, whose lines carry the time without the date.
                Clipboard.SetText(_log.ToString());
                MessageBox.Show("Log je kopiran — možeš ga zalijepiti gdje treba.", "Restoran POS Updater");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kopiranje nije uspjelo: " + ex.Message, "Restoran POS Updater");
            }
        }

        private void OtvoriLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (File.Exists(_putanjaLoga))
                    Process.Start(new ProcessStartInfo(_putanjaLoga) { UseShellExecute = true });
                else
                    MessageBox.Show($"Log fajl još ne postoji: {_putanjaLoga}", "Restoran POS Updater");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ne mogu otvoriti log: " + ex.Message, "Restoran POS Updater");
            }
        }

        private void PokreniIZatvori()
        {
            try
            {
                if (File.Exists(_putanjaExe))
                {
                    Log("Pokrećem " + _putanjaExe);
                    // The working directory is set to the install folder, so relative paths used
                    // by the launched program resolve there rather than where the updater was
                    // started.
                    Process.Start(new ProcessStartInfo(_putanjaExe)
                    {
                        WorkingDirectory = _folder,
                        UseShellExecute = true
                    });
                }
                else
                {
                    Log("Ne mogu pokrenuti — exe ne postoji.");
                }
            }
            catch (Exception ex)
            {
                LogGreska("pokretanje kase", ex);
                MessageBox.Show("Nije moguće pokrenuti Restoran POS: " + ex.Message,
                    "Restoran POS Updater", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The updater exits whether the launch succeeded, failed or found no executable;
                // after an error it exits only once the modal message box is dismissed.
                Application.Current.Shutdown();
            }
        }
    }
}
