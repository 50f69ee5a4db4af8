/*
 * Base class for every test. Constructing it resets the program to a fresh seeded database. It
 * also provides lookups by code or name, helpers that build orders and purchases, and a free-port
 * finder for the HTTP tests. Tests run one at a time because the database, settings and API server
 * are static state shared by the whole process.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using RestoranPOS.Data;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RestoranPOS.Tests;

/// <summary>
/// Svaki test počinje od nove baze sa početnim podacima (Database.Initialize), kao prvo pokretanje programa.
/// Baza je u ApplicationData (na Linuxu $XDG_CONFIG_HOME) — prazan privremeni folder, postavljen prije
/// nego što iko dotakne Database.
/// </summary>
public abstract class TestBaza
{
    /// <summary>
    /// Runs when the test assembly loads, before any test touches Database.
    /// </summary>
    [ModuleInitializer]
    internal static void Folder()
    {
        // A unique folder for each run keeps separate runs from sharing a database.
        var folder = Path.Combine(Path.GetTempPath(), "restoranpos-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    }

    protected TestBaza()
    {
        // A previous test may have left an archive open. Switching back first makes LiveDbPath the
        // file that is reset.
        Database.SwitchToLive();
        // Pooled connections can keep the file open. Clearing the pools lets File.Delete remove it
        // before Initialize recreates it.
        SqliteConnection.ClearAllPools();
        File.Delete(Database.LiveDbPath);
        Database.Initialize();
    }

    protected static string Danas => DateTime.Today.ToString("yyyy-MM-dd");

    protected static MenuItem Jelo(string code) => MenuItemRepository.GetAll().First(m => m.Code == code);
    protected static Ingredient Artikal(string code) => IngredientRepository.GetAll().First(i => i.Code == code);
    protected static RestaurantTable Sto(string name) => TableRepository.GetAll(true).First(t => t.Name == name);

    /// <summary>Otvori narudžbu na stolu, dodaj stavke (šifra, količina) po prodajnoj cijeni.</summary>
    protected static int Narudzba(string sto, params (string code, int qty)[] stavke)
    {
        int orderId = OrderRepository.OpenOrder(Sto(sto).TableId, null);
        foreach (var (code, qty) in stavke)
        {
            var m = Jelo(code);
            OrderRepository.AddItem(orderId, m.MenuItemId, qty, m.SellingPrice);
        }
        return orderId;
    }

    protected static int Kalkulacija(string date, params (string code, double qty, double price, double ruc)[] stavke)
    {
        // Every purchase uses the first supplier and the next free calculation number.
        var p = new Purchase { SupplierId = SupplierRepository.GetAll()[0].SupplierId, CalcNumber = PurchaseRepository.GetNextCalcNumber(), InvoiceNumber = "F-1", Date = date };
        foreach (var (code, qty, price, ruc) in stavke)
        {
            var a = Artikal(code);
            // VAT is fixed at 17%, so the retail price is price × (1 + ruc/100) × 1.17.
            p.Items.Add(new PurchaseItem { IngredientId = a.IngredientId, ArticleType = a.ArticleType, Quantity = qty, UnitPrice = price, RucPercent = ruc, VatRate = 17 });
        }
        return PurchaseRepository.SavePurchase(p);
    }

    protected static int SlobodanPort()
    {
        // Port 0 asks the OS for any free port. The listener is stopped straight away, and only
        // the port number is returned.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
