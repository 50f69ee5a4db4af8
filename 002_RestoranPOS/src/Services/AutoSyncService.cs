/*
 * Runs ERP synchronisation on a timer, but only when the sync_auto setting is "1". Each cycle
 * pulls articles and then sends receipts, using either the API or the SQL service depending on
 * sync_nacin. Start reads the settings and creates the timer. Both timer ticks and RunCycleNow go
 * through RunCycle, which uses a static flag under a lock so overlapping cycles are skipped. Each
 * cycle that actually runs saves its time and result text to settings.
 */
using RestoranPOS.Repositories;

namespace RestoranPOS.Services;

public static class AutoSyncService
{
    private static Timer? _timer;
    private static bool _running;
    private static readonly object Lock = new();

    public static bool IsActive => _timer != null;

    public static void Start()
    {
        // Disposing any existing timer first keeps a restart from leaving two timers firing.
        Stop();
        if (SettingsRepository.Get("sync_auto", "0") != "1") return;
        // A non-numeric or non-positive setting falls back to 5, so "abc" or "0" both give a
        // 5-minute interval.
        if (!int.TryParse(SettingsRepository.Get("sync_interval_min", "5"), out int min) || min <= 0) min = 5;
        var interval = TimeSpan.FromMinutes(min);
        // The due time equals the period, so the first cycle fires one interval after Start, not
        // immediately.
        _timer = new Timer(_ => RunCycle(), null, interval, interval);
    }

    public static void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>Pokreće jedan ciklus odmah (preskače ako je prethodni još u toku)</summary>
    public static string RunCycleNow() => RunCycle();

    private static string RunCycle()
    {
        lock (Lock)
        {
            // A skipped call returns early, so it leaves the stored time and result untouched.
            if (_running) return "Prethodni ciklus je još u toku - preskočeno.";
            _running = true;
        }
        string rezultat;
        try
        {
            int artikli, racuni;
            if (SettingsRepository.Get("sync_nacin", "SQL") == "API")
            {
                artikli = ErpApiSyncService.PreuzmiArtikle();
                racuni = ErpApiSyncService.PosaljiRacune();
            }
            else
            {
                artikli = ErpSqlSyncService.PreuzmiArtikle();
                racuni = ErpSqlSyncService.PosaljiRacune();
            }
            rezultat = $"OK — artikli: {artikli}, računi: {racuni}";
        }
        catch (Exception ex)
        {
            rezultat = "GREŠKA — " + ex.Message;
        }
        finally
        {
            // Clearing the flag in finally makes sure a failed cycle does not block later ones.
            lock (Lock) _running = false;
        }
        SettingsRepository.Set("sync_zadnje_vrijeme", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
        SettingsRepository.Set("sync_zadnji_rezultat", rezultat);
        return rezultat;
    }
}
