using System.Windows;

namespace KasaUpdater
{
    // =====================================================================
    // Restoran POS — Updater (mali program koji radi PRIJE kase)
    //
    // Šta radi:
    //   1. Provjeri koja je verzija RestoranPos.exe trenutno instalirana
    //   2. Pita server da li postoji novija verzija
    //   3. Ako postoji — preuzme novi exe i DLL, zamijeni stare, pokrene
    //   4. Ako ne postoji — odmah pokrene postojeću kasu
    //
    // Sve radnje zapisuje u updater_log.txt pored programa.
    // =====================================================================
    public partial class App : Application
    {
    }
}
