/*
 * Edits and saves the settings for synchronizing with the ERP system, and runs sync actions by
 * hand. The constructor copies each stored value into its field, falling back to a default when
 * the key is missing. Every action button first saves the current fields, then passes a single
 * service call to Izvrsi. Izvrsi runs that call on a worker thread, disables the window until it
 * ends, and logs either the result or the error. Afterwards it refreshes the count of unsent
 * receipts. A radio button picks whether the SQL or the API service handles each action.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using RestoranPOS.Repositories;
using RestoranPOS.Services;

namespace RestoranPOS.Views;

public partial class SyncDialog : Window
{
    public SyncDialog()
    {
        InitializeComponent();

        SqlServerBox.Text = SettingsRepository.Get("sql_server", "");
        SqlBazaBox.Text   = SettingsRepository.Get("sql_baza", "");
        SqlUserBox.Text   = SettingsRepository.Get("sql_user", "");
        SqlPasswordBox.Password = SettingsRepository.Get("sql_lozinka", "");
        SqlSifObjBox.Text = SettingsRepository.Get("sql_sifobj", "");
        SqlUpitBox.Text   = SettingsRepository.Get("sync_upit_artikli", "");
        // Only the stored string "1" checks the box; "0", an empty value or any other text leaves
        // it unchecked.
        SyncGroupsCheck.IsChecked = SettingsRepository.Get("sync_menja_grupe", "0") == "1";

        ApiUrlBox.Text = SettingsRepository.Get("api_url", "");
        ApiKeyBox.Password = SettingsRepository.Get("api_kljuc", "");
        ApiKasaIdBox.Text = SettingsRepository.Get("api_kasa_id", "");

        // Any stored value other than exactly "API" selects SQL mode, including the "SQL" default
        // used when the key is missing.
        var mode = SettingsRepository.Get("sync_nacin", "SQL");
        ModeApiRadio.IsChecked = mode == "API";
        ModeSqlRadio.IsChecked = mode != "API";
        // The explicit call sets panel visibility even when setting the radios raised no change
        // event.
        UpdatePanels();

        AutoSyncCheck.IsChecked = SettingsRepository.Get("sync_auto", "0") == "1";
        // The interval is shown as raw stored text here; it is only validated when the settings
        // are saved.
        IntervalBox.Text = SettingsRepository.Get("sync_interval_min", "5");
        UpdateLastRunText();

        RefreshStatus();
    }

    private void UpdateLastRunText()
    {
        // Both keys are only read here; RunCycleNow_Click calls this again after a cycle so the
        // line shows the new run.
        var last = SettingsRepository.Get("sync_zadnje_vrijeme", "");
        var rezultat = SettingsRepository.Get("sync_zadnji_rezultat", "");
        LastRunText.Text = string.IsNullOrWhiteSpace(last)
            ? "Automatska sinhronizacija se još nije pokretala."
            : $"Zadnje pokretanje: {last} — {rezultat}";
    }

    /// <summary>
    /// IsChecked is a nullable bool, so comparing with true treats an unset radio as SQL mode.
    /// </summary>
    private bool IsApiMode => ModeApiRadio.IsChecked == true;

    private void Mode_Changed(object sender, RoutedEventArgs e) => UpdatePanels();

    private void UpdatePanels()
    {
        // If this runs before both panel fields exist, it does nothing; the constructor's later
        // call sets the visibility.
        if (PanelSql is null || PanelApi is null) return;
        PanelSql.Visibility = IsApiMode ? Visibility.Collapsed : Visibility.Visible;
        PanelApi.Visibility = IsApiMode ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshStatus()
    {
        // The count decides the message: zero gives the "all sent" text, and anything else shows a
        // warning with the number.
        int n = ErpSyncRepository.CountUnsynced();
        StatusText.Text = n == 0
            ? "Sve je poslato — nema neposlatih računa."
            : $"⚠ Neposlatih računa (uključujući storno reversale): {n}";
    }

    private void Log(string poruka)
    {
        // Each entry is prepended, so the newest line is always at the top; only the time of day
        // is recorded.
        LogBox.Text = $"[{DateTime.Now:HH:mm:ss}] {poruka}\n" + LogBox.Text;
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        SettingsRepository.Set("sql_server", SqlServerBox.Text.Trim());
        SettingsRepository.Set("sql_baza",   SqlBazaBox.Text.Trim());
        SettingsRepository.Set("sql_user",   SqlUserBox.Text.Trim());
        SettingsRepository.Set("sql_lozinka", SqlPasswordBox.Password);
        SettingsRepository.Set("sql_sifobj", SqlSifObjBox.Text.Trim());
        SettingsRepository.Set("sync_upit_artikli", SqlUpitBox.Text.Trim());
        SettingsRepository.Set("sync_menja_grupe", SyncGroupsCheck.IsChecked == true ? "1" : "0");
        SettingsRepository.Set("api_url", ApiUrlBox.Text.Trim());
        SettingsRepository.Set("api_kljuc", ApiKeyBox.Password);
        SettingsRepository.Set("api_kasa_id", ApiKasaIdBox.Text.Trim());
        SettingsRepository.Set("sync_nacin", IsApiMode ? "API" : "SQL");
        SettingsRepository.Set("sync_auto", AutoSyncCheck.IsChecked == true ? "1" : "0");
        // Worked example: " 10 " becomes 10, while "abc", "0" or "-3" all become 5. The value is
        // written back to the box so the field matches what was stored.
        if (!int.TryParse(IntervalBox.Text.Trim(), out int min) || min <= 0) min = 5;
        SettingsRepository.Set("sync_interval_min", min.ToString());
        IntervalBox.Text = min.ToString();
        AutoSyncService.Start(); // primijeni (ili ugasi) interval odmah
        Log("Postavke snimljene ✔");
    }

    /// <summary>
    /// This is async void, so callers do not wait for it. Disabling the whole window blocks a
    /// second click until the work ends. Exceptions thrown by akcija come back through the await
    /// and only their message is logged. After the await, the code resumes on the UI thread, so the
    /// finally block can touch controls.
    /// </summary>
    private async void Izvrsi(string opis, Func<string> akcija)
    {
        Log($"{opis} — u toku...");
        IsEnabled = false;
        try
        {
            string rezultat = await Task.Run(akcija); // blokirajući rad van UI thread-a
            Log($"{opis}: {rezultat} ✔");
        }
        catch (Exception ex)
        {
            Log($"{opis} NIJE USPJELO: {ex.Message}");
        }
        finally
        {
            IsEnabled = true;
            RefreshStatus();
        }
    }

    private void Test_Click(object sender, RoutedEventArgs e)
    {
        // Saving first also logs the save and restarts AutoSyncService before the test runs.
        SaveSettings_Click(sender, e);
        if (IsApiMode)
            Izvrsi("Test veze (API)", () => ErpApiSyncService.TestKonekcije());
        else
            Izvrsi("Test veze (SQL)", () => ErpSqlSyncService.TestVeze());
    }

    private void PullArticles_Click(object sender, RoutedEventArgs e)
    {
        SaveSettings_Click(sender, e);
        if (IsApiMode)
            Izvrsi("Preuzimanje artikala (API)", () => $"obrađeno {ErpApiSyncService.PreuzmiArtikle()} artikala");
        else
            Izvrsi("Preuzimanje artikala (SQL)", () => $"obrađeno {ErpSqlSyncService.PreuzmiArtikle()} artikala");
    }

    private void PushSales_Click(object sender, RoutedEventArgs e)
    {
        SaveSettings_Click(sender, e);
        if (IsApiMode)
            Izvrsi("Slanje prometa (API)", () =>
            {
                int n = ErpApiSyncService.PosaljiRacune();
                // A count of zero is reported as "nothing to send" rather than "0 documents sent".
                return n == 0 ? "nema neposlatih računa" : $"poslano {n} dokumenata";
            });
        else
            Izvrsi("Slanje prometa (SQL)", () =>
            {
                int n = ErpSqlSyncService.PosaljiRacune();
                return n == 0 ? "nema neposlatih računa" : $"poslano {n} dokumenata";
            });
    }

    private void RunCycleNow_Click(object sender, RoutedEventArgs e)
    {
        SaveSettings_Click(sender, e);
        Izvrsi("Ciklus sinhronizacije (isto kao automatski)", () =>
        {
            string rezultat = AutoSyncService.RunCycleNow();
            // This lambda runs on a thread-pool thread, so the update of LastRunText must go
            // through the Dispatcher. Touching the control directly from here would throw.
            Dispatcher.Invoke(UpdateLastRunText);
            return rezultat;
        });
    }

    private void InsertExampleQuery_Click(object sender, RoutedEventArgs e)
    {
        // The {SIFOBJ} placeholder stays literal in the text and is not substituted here. The
        // query is only put in the box; it is stored once the user saves the settings.
        SqlUpitBox.Text =
            "SELECT r.SIFROB AS Sifra, r.BARKOD AS Barkod, r.NAZIV AS Naziv, r.JMJ AS JM, " +
            "rk.CIJENA AS Cijena, t.PPP AS PdvStopa, rk.KOLICINA AS Zaliha " +
            "FROM dbo.Robe r " +
            "JOIN dbo.RobaKolicina rk ON r.SIFROB = rk.SIFROB " +
            "JOIN dbo.Tarife t ON r.TARID = t.SIFTAR " +
            "WHERE rk.TIPOBJ='M' AND rk.SIFOBJ = {SIFOBJ}";
        Log("Primjer upita (sa PDV/tarifom) ubačen - provjeri i klikni 'Snimi postavke'.");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
