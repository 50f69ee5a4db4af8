/*
 * Guarantees a single running copy through a named mutex, then installs handlers for unhandled
 * exceptions on the UI thread, on other threads and in unobserved tasks. Database initialization
 * and the licence launch record must both succeed, or the app shows the error and shuts down.
 * After that, the licence check, the optional local API server and auto-sync start in the
 * background, and their failures are swallowed. On exit, the API and sync are stopped and the
 * mutex is released.
 */
using System;
using System.Threading;
using System.Windows;
using RestoranPOS.Data;
using RestoranPOS.Repositories;
using RestoranPOS.Services;
using RestoranPOS.Services.Api;

namespace RestoranPOS
{
    public partial class App : Application
    {
        // Mutex osigurava da od RestoranPOS.exe može postojati samo jedna instanca u isto vrijeme.
        // Ime je jedinstveno po aplikaciji; "local\" (default) prefiks znači da se vezuje za trenutnu
        // Windows sesiju — dovoljno širok opseg za single-user desktop POS.
        private static Mutex? _jedinstvenaInstanca;

        protected override void OnStartup(StartupEventArgs e)
        {
            // When createdNew comes back false, another process already owns this name. The mutex
            // is kept in a static field so OnExit can release it.
            _jedinstvenaInstanca = new Mutex(initiallyOwned: true, name: "RestoranPOS_Rq52341_JedinstvenaInstanca", createdNew: out bool novaInstanca);
            if (!novaInstanca)
            {
                MessageBox.Show(
                    "RestoranPOS je već pokrenut (vidi traku zadataka ili Task Manager).\n\n" +
                    "Ako misliš da nije, ali se ovo i dalje javlja, otvori Task Manager i ručno ugasi sve " +
                    "'RestoranPOS.exe' procese, pa pokušaj ponovo.",
                    "RestoranPOS je već pokrenut",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                // Returning here means the second copy never registers handlers or starts any
                // services.
                Shutdown();
                return;
            }

            // These are registered before initialization, but failures during initialization are
            // caught locally below and end the app.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += App_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += App_UnobservedTaskException;

            base.OnStartup(e);
            try
            {
                // Both calls run before any setting is read below. Any exception shows the full
                // exception text and stops startup.
                Database.Initialize();
                LicencaService.RegistrujPokretanje();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Greška pri pokretanju (inicijalizacija baze/licence):\n\n" + ex,
                    "RestoranPOS — greška pri pokretanju",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown();
                return;
            }

            // Ne-blocking provjera licence u pozadini.
            System.Threading.Tasks.Task.Run(() => { try { LicencaService.PokusajProvjeru(); } catch { } });

            // Auto-start lokalnog API-ja za Web konobar ako je uključen u postavkama.
            try
            {
                // The API stays off unless the stored value is exactly "1".
                if (SettingsRepository.Get("api_enabled", "0") == "1")
                {
                    // A failed parse leaves port at 0, so "abc" becomes 0 and then 5000. A value
                    // like "-1" also falls back to 5000.
                    int.TryParse(SettingsRepository.Get("api_port", "5000"), out int port);
                    if (port <= 0) port = 5000;
                    // Runs on the thread pool so that starting the server does not delay the first
                    // window.
                    System.Threading.Tasks.Task.Run(() => { try { ApiServerService.Start(port, false); } catch { } });
                }
            }
            catch { }

            // Auto-sync u pozadini (vidi AutoSyncService).
            try { AutoSyncService.Start(); } catch { }
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(
                "Neočekivana greška:\n\n" + e.Exception,
                "RestoranPOS — greška",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking the exception as handled keeps the app running after the message is shown.
            e.Handled = true;
        }

        private void App_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // This may run off the UI thread while the process is ending. The event cannot
                // stop termination, so showing a message is all it does.
                MessageBox.Show(
                    "Ozbiljna greška (van glavne niti):\n\n" + e.ExceptionObject,
                    "RestoranPOS — kritična greška",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch { }
        }

        private void App_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            // Bez Shutdown-a: pozadinski taskovi (licenca, mreža) ne bi trebali srušiti app.
            e.SetObserved();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            ApiServerService.Stop();
            AutoSyncService.Stop();
            // OnExit also runs after the second-copy Shutdown, where this process never owned the
            // mutex, so the release can throw and is caught.
            try { _jedinstvenaInstanca?.ReleaseMutex(); } catch { /* best-effort */ }
            base.OnExit(e);
        }
    }
}
