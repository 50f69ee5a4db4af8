/*
 * Locates the SQLite database file under the user's application-data folder, hands out configured
 * connections to it, and builds or upgrades its schema at startup. All state is static: the static
 * constructor points DbPath and ConnectionString at the live file, and
 * SwitchToArchive/SwitchToLive later repoint them. Connections opened afterwards through
 * GetConnection follow the current choice, while connections that are already open keep their
 * file. Initialize runs against whatever file is current: it executes the CREATE script, then
 * RunMigrations adds the columns, tables and rows an older file lacks, then SeedIfEmpty fills a
 * brand-new database, and HashPlainPasswords replaces plain-text passwords last, including the
 * seeded ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace RestoranPOS.Data
{
    /// <summary>
    /// Process-wide state; the live/archive switch below changes it for every caller at once, so
    /// anything that opens a connection after a switch reads from the newly selected file.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// Set once in the static constructor and never reassigned, so the live file always sits in
        /// this folder even while an archive is being viewed.
        /// </summary>
        public static string Folder { get; }
        // Glavna (live) baza.
        public static string LiveDbPath { get; }
        // DbPath se mijenja kad se korisnik prebaci u pregled arhiviranog perioda (read-only).
        public static string DbPath { get; private set; }
        /// <summary>
        /// Always rebuilt from DbPath in the same step that changes DbPath, so the two never
        /// disagree; GetConnection reads this value on every call.
        /// </summary>
        public static string ConnectionString { get; private set; } = "";

        // Da li korisnik trenutno gleda arhivirani (stari) period, a ne live bazu.
        public static bool IsViewingArchive { get; private set; }
        // Naziv arhive koja se gleda (npr "Period 01.07.2025 - 31.12.2025").
        public static string? ArchiveLabel { get; private set; }

        /// <summary>
        /// Runs once, before the first use of any member, so Folder, LiveDbPath, DbPath and
        /// ConnectionString are set before GetConnection or Initialize can run.
        /// </summary>
        static Database()
        {
            // Combines the roaming application-data folder with the app subfolder, giving the
            // per-user location shared by the live file and the connection string.
            Folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RestoranPOS");
            // Creates the folder if it is missing and does nothing if it exists; without it SQLite
            // could not create restoran.db on first start.
            Directory.CreateDirectory(Folder);
            LiveDbPath = Path.Combine(Folder, "restoran.db");
            // The application starts on the live database; IsViewingArchive keeps its default
            // false and ArchiveLabel stays null until SwitchToArchive runs.
            DbPath = LiveDbPath;
            ConnectionString = $"Data Source={DbPath}";
        }

        // Prebacuje aplikaciju da čita sa arhivirane baze (read-only pregled).
        public static void SwitchToArchive(string archivePath, string label)
        {
            // The path is taken as given, with no existence check; the next GetConnection opens
            // whatever file it names. Connections opened before this call still point at the
            // previous file.
            DbPath = archivePath;
            ConnectionString = $"Data Source={DbPath}";
            IsViewingArchive = true;
            ArchiveLabel = label;
        }

        // Vraća aplikaciju na glavnu bazu.
        public static void SwitchToLive()
        {
            // Restores exactly the state the static constructor set up, and clears the label so
            // nothing keeps showing the old archive's name.
            DbPath = LiveDbPath;
            ConnectionString = $"Data Source={DbPath}";
            IsViewingArchive = false;
            ArchiveLabel = null;
        }

        // Jedina fabrika konekcija u aplikaciji.
        // foreign_keys = ON je PER-CONNECTION pragma u SQLite-u - mora biti
        // svaki put ukljucen, ne samo pri pravljenju baze.
        public static SqliteConnection GetConnection()
        {
            // Each call opens a new connection that the caller owns and must dispose; the class
            // keeps no reference to it.
            var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA foreign_keys = ON;";
                cmd.ExecuteNonQuery();
            }
            // Busy timeout: kad dvije konekcije pišu u isto vrijeme, SQLite po defaultu
            // odmah baca "database is locked" (SQLITE_BUSY). 5s omogućava da sam sačeka
            // oslobađanje bez posebnog handlinga na svakom mjestu poziva.
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA busy_timeout = 5000;";
                cmd.ExecuteNonQuery();
            }
            return conn;
        }

        // Pravi šemu, izvršava migracije i puni početne podatke ako je baza prazna.
        public static void Initialize()
        {
            // Opens on the current ConnectionString, so calling this while an archive is selected
            // would create and migrate tables in the archive file.
            using var conn = GetConnection();
            using (var cmd = conn.CreateCommand())
            {
                // All CREATE TABLE / CREATE INDEX statements run from one command; IF NOT EXISTS
                // makes this a no-op for tables that already exist, even if their columns are
                // outdated.
                cmd.CommandText = SchemaSql;
                cmd.ExecuteNonQuery();
            }
            // Must follow the CREATE script, because AddColumnIfMissing quietly skips tables that
            // do not exist yet.
            RunMigrations(conn);
            // Runs after the migrations, so on a fresh file the two virtual tables from
            // EnsureVirtualTables are inserted before the seeded dining tables and get the first
            // TableIds.
            SeedIfEmpty(conn);
            // Must come after seeding: SeedIfEmpty inserts plain passwords, and this step converts
            // them during the same startup.
            HashPlainPasswords(conn);
        }

        /// <summary>
        /// Describes the full current shape of every table for a new database; any column added
        /// here must also get an AddColumnIfMissing call in RunMigrations, or existing files will
        /// not get it.
        /// </summary>
        private const string SchemaSql = @"
CREATE TABLE IF NOT EXISTS Users (
    UserId INTEGER PRIMARY KEY AUTOINCREMENT,
    Username TEXT NOT NULL UNIQUE,
    Password TEXT NOT NULL,
    FullName TEXT,
    Role TEXT NOT NULL DEFAULT 'Konobar',
    LoginCode TEXT                         -- opciona šifra za prijavu kodom (skeniranje)
);

-- Generička tabela postavki (ključ/vrijednost) - fiskalizacija, način prijave, itd.
CREATE TABLE IF NOT EXISTS Settings (
    SettingKey TEXT PRIMARY KEY,
    SettingValue TEXT
);

-- Dobavljači I Komitenti su ISTI registar (jedna firma može biti oboje - dobavljač
-- za nabavku i komitent kojem se izdaje A4 faktura za prodaju). Dodatna polja
-- (City/Jib/PdvNumber/Phone/Email/Note) su potrebna za formalnu fakturu.
CREATE TABLE IF NOT EXISTS Suppliers (
    SupplierId INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Contact TEXT,
    Address TEXT,
    City TEXT,
    Jib TEXT,
    PdvNumber TEXT,
    Phone TEXT,
    Email TEXT,
    Note TEXT
);

CREATE TABLE IF NOT EXISTS Ingredients (
    IngredientId INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Unit TEXT NOT NULL,
    CurrentStock REAL NOT NULL DEFAULT 0.0,
    AvgPurchasePrice REAL NOT NULL DEFAULT 0.0,
    MinStock REAL NOT NULL DEFAULT 0.0,
    Department TEXT NOT NULL DEFAULT 'Kuhinja',
    ArticleType TEXT NOT NULL DEFAULT 'Materijal',   -- 'Materijal' | 'Trgovacka roba'
    Code TEXT,
    Barcode TEXT,
    VatRate REAL NOT NULL DEFAULT 17.0,
    RucPercent REAL NOT NULL DEFAULT 0.0,
    MpPrice REAL NOT NULL DEFAULT 0.0,
    VatRateId INTEGER                                 -- referenca ka VatRates (opciono)
);

CREATE TABLE IF NOT EXISTS Purchases (
    PurchaseId INTEGER PRIMARY KEY AUTOINCREMENT,
    SupplierId INTEGER NOT NULL,
    InvoiceNumber TEXT,
    CalcNumber TEXT,
    DocType TEXT NOT NULL DEFAULT 'Kalkulacija',
    Date TEXT NOT NULL,
    TotalAmount REAL NOT NULL DEFAULT 0.0,
    Placeno INTEGER NOT NULL DEFAULT 0,             -- ulazna faktura - da li je dobavljaču plaćeno
    DatumPlacanja TEXT,                             -- kad je stvarno plaćeno (ručno se markira)
    RokPlacanja TEXT,                               -- opcioni rok/dospijeće (informativno)
    FOREIGN KEY (SupplierId) REFERENCES Suppliers(SupplierId)
);

CREATE TABLE IF NOT EXISTS PurchaseItems (
    PurchaseItemId INTEGER PRIMARY KEY AUTOINCREMENT,
    PurchaseId INTEGER NOT NULL,
    IngredientId INTEGER NOT NULL,
    Quantity REAL NOT NULL,
    UnitPrice REAL NOT NULL,                          -- fakturna cijena bez PDV-a
    VatRate REAL NOT NULL DEFAULT 17.0,
    DependentCost REAL NOT NULL DEFAULT 0.0,          -- zavisni troškovi
    RucPercent REAL NOT NULL DEFAULT 0.0,             -- stopa RUC-a (marža)
    MpPriceWithVat REAL NOT NULL DEFAULT 0.0,         -- maloprodajna cijena sa PDV-om
    VatRateId INTEGER,                                -- referenca ka VatRates (opciono)
    FOREIGN KEY (PurchaseId) REFERENCES Purchases(PurchaseId) ON DELETE CASCADE,
    FOREIGN KEY (IngredientId) REFERENCES Ingredients(IngredientId)
);

-- Evidencija svakog kretanja zaliha (ulaz, izlaz, popis).
-- Ova tabela je osnova za Knjigu šanka i Knjigu kuhinje.
CREATE TABLE IF NOT EXISTS StockMovements (
    MovementId INTEGER PRIMARY KEY AUTOINCREMENT,
    IngredientId INTEGER NOT NULL,
    MovementDate TEXT NOT NULL,
    MovementType TEXT NOT NULL,          -- 'Ulaz', 'Izlaz', 'Popis'
    Quantity REAL NOT NULL,              -- uvijek pozitivan broj; smjer određuje MovementType
    UnitPrice REAL NOT NULL DEFAULT 0.0,
    Note TEXT,
    RefType TEXT,                        -- 'Purchase' | 'Order' | 'Popis'
    RefId INTEGER,                       -- id izvornog dokumenta (za storno/ispravku)
    FOREIGN KEY (IngredientId) REFERENCES Ingredients(IngredientId)
);

CREATE INDEX IF NOT EXISTS IX_StockMovements_Date ON StockMovements(MovementDate);
CREATE INDEX IF NOT EXISTS IX_StockMovements_Ingredient ON StockMovements(IngredientId);

-- TRGOVAČKA KNJIGA NA MALO (obrazac TKM).
-- Zaduženje = MP vrijednost ulaza (kalkulacija), Razduženje = MP vrijednost prodaje.
CREATE TABLE IF NOT EXISTS TkmEntries (
    TkmId INTEGER PRIMARY KEY AUTOINCREMENT,
    EntryDate TEXT NOT NULL,
    DocType TEXT NOT NULL,            -- 'Kalkulacija', 'Prodaja', 'Nivelacija', 'Popis'
    DocNumber TEXT,
    Description TEXT,
    DebitMp REAL NOT NULL DEFAULT 0.0,  -- zaduženje (ulaz po MP cijeni)
    CreditMp REAL NOT NULL DEFAULT 0.0, -- razduženje (prodaja po MP cijeni)
    Note TEXT,
    RefType TEXT,                       -- 'Purchase' | 'Order' | 'Manual'
    RefId INTEGER
);

CREATE INDEX IF NOT EXISTS IX_Tkm_Date ON TkmEntries(EntryDate);

-- Podaci o firmi za štampu dokumenata
CREATE TABLE IF NOT EXISTS CompanyInfo (
    CompanyId INTEGER PRIMARY KEY CHECK (CompanyId = 1),
    Name TEXT NOT NULL DEFAULT 'Naziv firme d.o.o.',
    Address TEXT,
    City TEXT,
    Jib TEXT,
    PdvNumber TEXT,
    StoreName TEXT DEFAULT 'Maloprodaja 1',
    DefaultVatRate REAL NOT NULL DEFAULT 17.0,
    Iban TEXT,                                     -- žiro/transakcijski račun - za A4 fakturu
    BankName TEXT                                  -- naziv banke
);

-- Šifarnik stopa PDV-a. Umjesto slobodnog unosa procenta na svakom artiklu,
-- artikli/stavke biraju stopu odavde - promjena zakona = jedna izmjena ovdje.
CREATE TABLE IF NOT EXISTS VatRates (
    VatRateId INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Percent REAL NOT NULL DEFAULT 0.0,
    IsActive INTEGER NOT NULL DEFAULT 1,
    SortOrder INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Categories (
    CategoryId INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Color TEXT,                       -- hex boja dugmeta na kasi, npr. '#2563EB'
    ImagePath TEXT,
    SortOrder INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS MenuItems (
    MenuItemId INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    CategoryId INTEGER,
    SellingPrice REAL NOT NULL DEFAULT 0.0,
    CostPrice REAL NOT NULL DEFAULT 0.0,
    IsActive INTEGER NOT NULL DEFAULT 1,
    Department TEXT NOT NULL DEFAULT 'Kuhinja',
    ItemType TEXT NOT NULL DEFAULT 'GP',              -- 'GP' | 'Trgovacka roba'
    Code TEXT,
    ImagePath TEXT,
    Color TEXT,
    FOREIGN KEY (CategoryId) REFERENCES Categories(CategoryId)
);

CREATE TABLE IF NOT EXISTS Recipes (
    RecipeId INTEGER PRIMARY KEY AUTOINCREMENT,
    MenuItemId INTEGER NOT NULL,
    IngredientId INTEGER NOT NULL,
    Quantity REAL NOT NULL,
    FOREIGN KEY (MenuItemId) REFERENCES MenuItems(MenuItemId) ON DELETE CASCADE,
    FOREIGN KEY (IngredientId) REFERENCES Ingredients(IngredientId)
);

CREATE TABLE IF NOT EXISTS RestaurantTables (
    TableId INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Capacity INTEGER NOT NULL DEFAULT 2,
    PosX REAL NOT NULL DEFAULT 0.0,
    PosY REAL NOT NULL DEFAULT 0.0,
    Status TEXT NOT NULL DEFAULT 'Slobodan',
    AssignedUserId INTEGER,                     -- konobar zadužen za sto (opciono)
    IsVirtual INTEGER NOT NULL DEFAULT 0,        -- 1 = Ponesi/Dostava (ne prikazuje se na ekranu Stolovi)
    FOREIGN KEY (AssignedUserId) REFERENCES Users(UserId)
);

CREATE TABLE IF NOT EXISTS Reservations (
    ReservationId INTEGER PRIMARY KEY AUTOINCREMENT,
    TableId INTEGER NOT NULL,
    GuestName TEXT NOT NULL,
    Phone TEXT,
    GuestCount INTEGER NOT NULL DEFAULT 2,
    ReservationTime TEXT NOT NULL,
    Note TEXT,
    Status TEXT NOT NULL DEFAULT 'Aktivna',
    FOREIGN KEY (TableId) REFERENCES RestaurantTables(TableId)
);

CREATE TABLE IF NOT EXISTS Orders (
    OrderId INTEGER PRIMARY KEY AUTOINCREMENT,
    TableId INTEGER NOT NULL,
    UserId INTEGER,
    OpenedAt TEXT NOT NULL,
    ClosedAt TEXT,
    Status TEXT NOT NULL DEFAULT 'Otvoren',
    TotalAmount REAL NOT NULL DEFAULT 0.0,
    Storniran INTEGER NOT NULL DEFAULT 0,
    StornoDate TEXT,
    StornoNote TEXT,
    OrderType TEXT NOT NULL DEFAULT 'Sto',       -- 'Sto' | 'Ponesi' | 'Dostava'
    CustomerName TEXT,
    CustomerPhone TEXT,
    CustomerAddress TEXT,
    DeliveryTime TEXT,
    KomitentId INTEGER,                          -- opciono - firma kojoj se izdaje A4 faktura
    FOREIGN KEY (TableId) REFERENCES RestaurantTables(TableId),
    FOREIGN KEY (UserId) REFERENCES Users(UserId)
);

CREATE TABLE IF NOT EXISTS OrderItems (
    OrderItemId INTEGER PRIMARY KEY AUTOINCREMENT,
    OrderId INTEGER NOT NULL,
    MenuItemId INTEGER NOT NULL,
    Quantity INTEGER NOT NULL DEFAULT 1,
    UnitPrice REAL NOT NULL,
    SentToKitchen INTEGER NOT NULL DEFAULT 0,    -- 1 = već poslato u kuhinju/šank (spriječava dupli ispis)
    FOREIGN KEY (OrderId) REFERENCES Orders(OrderId) ON DELETE CASCADE,
    FOREIGN KEY (MenuItemId) REFERENCES MenuItems(MenuItemId)
);

CREATE TABLE IF NOT EXISTS Payments (
    PaymentId INTEGER PRIMARY KEY AUTOINCREMENT,
    OrderId INTEGER NOT NULL,
    Amount REAL NOT NULL,
    Method TEXT NOT NULL DEFAULT 'Gotovina',
    PaidAt TEXT NOT NULL,
    FiscalNumber TEXT,                             -- broj fiskalnog računa (ako je fiskalizovano)
    FiscalStatus TEXT NOT NULL DEFAULT 'Nema',      -- 'Nema' | 'Uspjesno' | 'Neuspjesno'
    FiscalNote TEXT,                                -- poruka o grešci ako fiskalizacija ne uspije
    FiscalStornoNumber TEXT,                        -- broj fiskalnog storna (ako je račun storniran)
    SyncedToErp INTEGER NOT NULL DEFAULT 0,          -- 1 = poslano u knjigovodstveni sistem (SQL/API sync)
    StornoSyncedToErp INTEGER NOT NULL DEFAULT 0,    -- 1 = storno reversal poslan (negativan dokument)
    Uplaceno INTEGER NOT NULL DEFAULT 1,             -- Gotovina/Kartica = odmah uplaćeno; Virman = ne, dok se ne markira ručno
    DatumUplate TEXT,                                -- kad je stvarno stiglo (za Virman)
    FOREIGN KEY (OrderId) REFERENCES Orders(OrderId)
);
";

        // SQLite CREATE TABLE IF NOT EXISTS ne mijenja postojecu tabelu - za
        // novu kolonu na vec postojecu bazu mora se eksplicitno uraditi ALTER TABLE.
        private static void RunMigrations(SqliteConnection conn)
        {
            // Each call is idempotent: it reads the table's current columns and alters the table
            // only when the column is absent. This makes it safe to run the whole list on every
            // startup. SQLite requires a non-null DEFAULT when adding a NOT NULL column to a table
            // that already has rows, which is why every NOT NULL definition here carries one.
            AddColumnIfMissing(conn, "Ingredients", "Department", "TEXT NOT NULL DEFAULT 'Kuhinja'");
            AddColumnIfMissing(conn, "MenuItems", "Department", "TEXT NOT NULL DEFAULT 'Kuhinja'");
            AddColumnIfMissing(conn, "Ingredients", "ArticleType", "TEXT NOT NULL DEFAULT 'Materijal'");
            AddColumnIfMissing(conn, "Ingredients", "Barcode", "TEXT");
            AddColumnIfMissing(conn, "Ingredients", "Code", "TEXT");
            AddColumnIfMissing(conn, "Ingredients", "VatRate", "REAL NOT NULL DEFAULT 17");
            AddColumnIfMissing(conn, "Ingredients", "RucPercent", "REAL NOT NULL DEFAULT 0");
            AddColumnIfMissing(conn, "Ingredients", "MpPrice", "REAL NOT NULL DEFAULT 0");
            AddColumnIfMissing(conn, "MenuItems", "ItemType", "TEXT NOT NULL DEFAULT 'GP'");
            AddColumnIfMissing(conn, "MenuItems", "Code", "TEXT");

            // Example: an older Purchases table without CalcNumber gets ALTER TABLE Purchases ADD
            // COLUMN CalcNumber TEXT. A database created from SchemaSql already has the column, so
            // the call returns without altering anything.
            AddColumnIfMissing(conn, "Purchases", "CalcNumber", "TEXT");
            AddColumnIfMissing(conn, "Purchases", "DocType", "TEXT NOT NULL DEFAULT 'Kalkulacija'");
            AddColumnIfMissing(conn, "PurchaseItems", "DependentCost", "REAL NOT NULL DEFAULT 0");
            AddColumnIfMissing(conn, "PurchaseItems", "RucPercent", "REAL NOT NULL DEFAULT 0");
            AddColumnIfMissing(conn, "PurchaseItems", "MpPriceWithVat", "REAL NOT NULL DEFAULT 0");

            // Kategorije - svaka moze imati svoju boju i sliku na kasi
            AddColumnIfMissing(conn, "Categories", "Color", "TEXT");
            AddColumnIfMissing(conn, "Categories", "ImagePath", "TEXT");
            AddColumnIfMissing(conn, "Categories", "SortOrder", "INTEGER NOT NULL DEFAULT 0");
            // Artikli - slika i boja na kasi
            AddColumnIfMissing(conn, "MenuItems", "ImagePath", "TEXT");
            AddColumnIfMissing(conn, "MenuItems", "Color", "TEXT");

            AddColumnIfMissing(conn, "StockMovements", "RefType", "TEXT");
            AddColumnIfMissing(conn, "StockMovements", "RefId", "INTEGER");
            AddColumnIfMissing(conn, "TkmEntries", "RefType", "TEXT");
            AddColumnIfMissing(conn, "TkmEntries", "RefId", "INTEGER");

            // The optional VatRateId link columns come first, then the VatRates table is filled.
            // The table itself already exists because the CREATE script ran before this method.
            AddColumnIfMissing(conn, "Ingredients", "VatRateId", "INTEGER");
            AddColumnIfMissing(conn, "PurchaseItems", "VatRateId", "INTEGER");
            // Runs on every startup but inserts only when VatRates has no rows at all, so a table
            // whose rates were all deleted is refilled with the two defaults.
            SeedVatRatesIfEmpty(conn);

            AddColumnIfMissing(conn, "Users", "LoginCode", "TEXT");

            AddColumnIfMissing(conn, "Payments", "FiscalNumber", "TEXT");
            AddColumnIfMissing(conn, "Payments", "FiscalStatus", "TEXT NOT NULL DEFAULT 'Nema'");
            AddColumnIfMissing(conn, "Payments", "FiscalNote", "TEXT");
            AddColumnIfMissing(conn, "Payments", "FiscalStornoNumber", "TEXT");
            AddColumnIfMissing(conn, "Payments", "SyncedToErp", "INTEGER NOT NULL DEFAULT 0");
            AddColumnIfMissing(conn, "Payments", "StornoSyncedToErp", "INTEGER NOT NULL DEFAULT 0");
            AddColumnIfMissing(conn, "Payments", "Uplaceno", "INTEGER NOT NULL DEFAULT 1");
            AddColumnIfMissing(conn, "Payments", "DatumUplate", "TEXT");
            // When this column is added to an older database, existing purchase rows receive 1,
            // while a Purchases table created from SchemaSql gives new rows 0 by default.
            AddColumnIfMissing(conn, "Purchases", "Placeno", "INTEGER NOT NULL DEFAULT 1");
            AddColumnIfMissing(conn, "Purchases", "DatumPlacanja", "TEXT");
            AddColumnIfMissing(conn, "Purchases", "RokPlacanja", "TEXT");
            // Existing order items on an older database receive 0 here, meaning they count as not
            // yet sent.
            AddColumnIfMissing(conn, "OrderItems", "SentToKitchen", "INTEGER NOT NULL DEFAULT 0");

            AddColumnIfMissing(conn, "Suppliers", "City", "TEXT");
            AddColumnIfMissing(conn, "Suppliers", "Jib", "TEXT");
            AddColumnIfMissing(conn, "Suppliers", "PdvNumber", "TEXT");
            AddColumnIfMissing(conn, "Suppliers", "Phone", "TEXT");
            AddColumnIfMissing(conn, "Suppliers", "Email", "TEXT");
            AddColumnIfMissing(conn, "Suppliers", "Note", "TEXT");
            AddColumnIfMissing(conn, "Orders", "KomitentId", "INTEGER");
            AddColumnIfMissing(conn, "CompanyInfo", "Iban", "TEXT");
            AddColumnIfMissing(conn, "CompanyInfo", "BankName", "TEXT");

            // Storno - TotalAmount originala ostaje kakav je bio, Storniran flag +
            // StornoDate/StornoNote označavaju storniran račun.
            AddColumnIfMissing(conn, "Orders", "Storniran", "INTEGER NOT NULL DEFAULT 0");
            AddColumnIfMissing(conn, "Orders", "StornoDate", "TEXT");
            AddColumnIfMissing(conn, "Orders", "StornoNote", "TEXT");
            AddColumnIfMissing(conn, "RestaurantTables", "AssignedUserId", "INTEGER");
            // Inventories is created only here, not in SchemaSql, so every database, old or new,
            // gets it through the migration path.
            EnsureInventoriesTable(conn);

            // Ponesi / Dostava narudžbe - ne vežu se za fizički sto, imaju vlastite
            // podatke kupca. POS koristi 2 virtualna stola ("Ponesi" i "Dostava")
            // koji se dodaju jednom.
            AddColumnIfMissing(conn, "Orders", "OrderType", "TEXT NOT NULL DEFAULT 'Sto'");
            AddColumnIfMissing(conn, "Orders", "CustomerName", "TEXT");
            AddColumnIfMissing(conn, "Orders", "CustomerPhone", "TEXT");
            AddColumnIfMissing(conn, "Orders", "CustomerAddress", "TEXT");
            AddColumnIfMissing(conn, "Orders", "DeliveryTime", "TEXT");
            // IsVirtual has to exist before EnsureVirtualTables, because its INSERT names that
            // column.
            AddColumnIfMissing(conn, "RestaurantTables", "IsVirtual", "INTEGER NOT NULL DEFAULT 0");
            // Runs after the IsVirtual column is guaranteed, and before SeedIfEmpty when
            // Initialize is called on a fresh file.
            EnsureVirtualTables(conn);

            // Runs last, because its UPDATE statements name columns (VatRate, RucPercent, MpPrice,
            // DependentCost and others) that only exist after the ALTERs above.
            NormalizeNumericColumns(conn);
        }

        // Prebacuje postojece brojčane vrijednosti na REAL tip (množenjem sa 1.0),
        // kako je definisano u šemi.
        private static void NormalizeNumericColumns(SqliteConnection conn)
        {
            // Multiplying by 1.0 makes SQLite produce a floating value, so a stored 17 comes back
            // as 17.0 and NULL stays NULL. The Categories line instead replaces NULL SortOrder
            // with 0. Each statement rewrites every row of its table on every startup.
            var statements = new[]
            {
                "UPDATE Ingredients SET CurrentStock = CurrentStock * 1.0, AvgPurchasePrice = AvgPurchasePrice * 1.0, MinStock = MinStock * 1.0, VatRate = VatRate * 1.0, RucPercent = RucPercent * 1.0, MpPrice = MpPrice * 1.0",
                "UPDATE PurchaseItems SET Quantity = Quantity * 1.0, UnitPrice = UnitPrice * 1.0, VatRate = VatRate * 1.0, DependentCost = DependentCost * 1.0, RucPercent = RucPercent * 1.0, MpPriceWithVat = MpPriceWithVat * 1.0",
                "UPDATE Purchases SET TotalAmount = TotalAmount * 1.0",
                "UPDATE MenuItems SET SellingPrice = SellingPrice * 1.0, CostPrice = CostPrice * 1.0",
                "UPDATE Categories SET SortOrder = COALESCE(SortOrder, 0)",
                "UPDATE Recipes SET Quantity = Quantity * 1.0",
                "UPDATE Orders SET TotalAmount = TotalAmount * 1.0",
                "UPDATE OrderItems SET UnitPrice = UnitPrice * 1.0",
                "UPDATE Payments SET Amount = Amount * 1.0",
                "UPDATE StockMovements SET Quantity = Quantity * 1.0, UnitPrice = UnitPrice * 1.0",
                "UPDATE TkmEntries SET DebitMp = DebitMp * 1.0, CreditMp = CreditMp * 1.0",
                "UPDATE RestaurantTables SET PosX = PosX * 1.0, PosY = PosY * 1.0",
                "UPDATE CompanyInfo SET DefaultVatRate = DefaultVatRate * 1.0",
                "UPDATE VatRates SET Percent = Percent * 1.0",
            };
            // Each statement runs in its own try, so a failure in one table, such as a missing
            // column, does not stop the rest from running.
            foreach (var sql in statements)
            {
                // Errors are swallowed with no logging, so a statement that keeps failing leaves
                // that table's values as they were.
                try
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
                catch
                {
                    // migracija je best-effort - greška se preskače bez pucanja pri pokretanju
                }
            }
        }

        private static void EnsureVirtualTables(SqliteConnection conn)
        {
            // Adds the two tables that carry take-away and delivery orders, because Orders.TableId
            // is NOT NULL and must point at some RestaurantTables row.
            foreach (var name in new[] { "Ponesi", "Dostava" })
            {
                using var check = conn.CreateCommand();
                // Matches on Name only, so any existing table already called "Ponesi" or
                // "Dostava", virtual or not, stops the insert.
                check.CommandText = "SELECT COUNT(*) FROM RestaurantTables WHERE Name = $name";
                check.Parameters.AddWithValue("$name", name);
                // The count returned through DbEx.ScalarLong decides the skip; with a row already
                // present, the loop moves on to the next name, which makes repeated startups add
                // nothing.
                if (DbEx.ScalarLong(check) > 0) continue;

                using var ins = conn.CreateCommand();
                // Capacity 999 and position (0,0) are fixed values for these rows; IsVirtual = 1
                // marks them, which the schema comment says keeps them off the Stolovi screen.
                ins.CommandText = @"INSERT INTO RestaurantTables (Name, Capacity, PosX, PosY, Status, IsVirtual)
                                       VALUES ($name, 999, 0, 0, 'Slobodan', 1)";
                ins.Parameters.AddWithValue("$name", name);
                ins.ExecuteNonQuery();
            }
        }

        private static void EnsureInventoriesTable(SqliteConnection conn)
        {
            using var cmd = conn.CreateCommand();
            // Called from RunMigrations on every startup; IF NOT EXISTS leaves an existing
            // Inventories table and its data untouched.
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS Inventories (
                    InventoryId INTEGER PRIMARY KEY AUTOINCREMENT,
                    DocNumber TEXT,
                    Date TEXT NOT NULL,
                    Department TEXT,
                    ArticleType TEXT,
                    Note TEXT
                );";
            cmd.ExecuteNonQuery();
        }

        private static void AddColumnIfMissing(SqliteConnection conn, string table, string column, string definition)
        {
            // Učitava nazive postojećih kolona tabele i dodaje kolonu samo ako je nema.
            var exists = new List<string>();
            using (var checkCmd = conn.CreateCommand())
            {
                checkCmd.CommandText = $"PRAGMA table_info({table})";
                using var r = checkCmd.ExecuteReader();
                while (r.Read()) exists.Add(DbEx.GetStringSafe(r, 1));
            }
            // An empty column list means the table does not exist, so the call quietly does
            // nothing instead of failing the ALTER.
            if (exists.Count == 0) return; // ne postoji tabela uopste
            // Contains is an ordinal, case-sensitive comparison against the names SQLite reports.
            if (exists.Contains(column)) return;

            using var alterCmd = conn.CreateCommand();
            // Example: table "Orders", column "KomitentId", definition "INTEGER" produces ALTER
            // TABLE Orders ADD COLUMN KomitentId INTEGER; existing rows get NULL or the DEFAULT
            // the definition gives.
            alterCmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
            alterCmd.ExecuteNonQuery();
        }

        // Lozinke početnih korisnika i starijih baza (čist tekst) prelaze u hash.
        private static void HashPlainPasswords(SqliteConnection conn)
        {
            // Any stored password that does not start with the pbkdf2$ prefix is treated as plain
            // text.
            var plain = new List<(long Id, string Password)>();
            // All matching rows are read into the list, and the reader is disposed, before any
            // UPDATE runs on the same connection.
            using (var sel = conn.CreateCommand())
            {
                sel.CommandText = "SELECT UserId, Password FROM Users WHERE Password NOT LIKE 'pbkdf2$%'";
                using var r = sel.ExecuteReader();
                while (r.Read()) plain.Add((DbEx.GetLongSafe(r, 0), DbEx.GetStringSafe(r, 1)));
            }
            // An empty list (every password already prefixed) means no updates run, so repeated
            // startups leave converted users alone as long as HashPassword's output carries that
            // prefix.
            foreach (var (id, password) in plain)
            {
                using var upd = conn.CreateCommand();
                upd.CommandText = "UPDATE Users SET Password = $p WHERE UserId = $id";
                // The plain value read from the row is passed to UserRepository.HashPassword, and
                // its result overwrites the row; the plain text is not kept anywhere by this
                // method.
                upd.Parameters.AddWithValue("$p", Repositories.UserRepository.HashPassword(password));
                upd.Parameters.AddWithValue("$id", id);
                upd.ExecuteNonQuery();
            }
        }

        // Standardni šifarnik PDV stopa: dodaje se samo ako je tabela prazna.
        private static void SeedVatRatesIfEmpty(SqliteConnection conn)
        {
            // Called from RunMigrations rather than SeedIfEmpty, so older databases that already
            // have users still get the rate table filled.
            using (var check = conn.CreateCommand())
            {
                check.CommandText = "SELECT COUNT(*) FROM VatRates";
                // A single existing row of any kind is enough to skip seeding; individual default
                // rates are never re-added.
                if (DbEx.ScalarLong(check) > 0) return;
            }

            using var seed = conn.CreateCommand();
            // Two rates in one INSERT: 17.0 with SortOrder 1 and 0.0 with SortOrder 2, both
            // active.
            seed.CommandText = @"
                INSERT INTO VatRates (Name, Percent, IsActive, SortOrder) VALUES
                    ('Opšta stopa', 17.0, 1, 1),
                    ('Oslobođeno / izuzeto', 0.0, 1, 2);";
            seed.ExecuteNonQuery();
        }

        private static void SeedIfEmpty(SqliteConnection conn)
        {
            // Fills a brand-new database with default users, categories, suppliers, company data,
            // settings, articles, dining tables, menu items and recipes.
            using (var check = conn.CreateCommand())
            {
                check.CommandText = "SELECT COUNT(*) FROM Users";
                // The only gate is whether Users has any row; the other tables are not checked
                // individually.
                if (DbEx.ScalarLong(check) > 0) return;
            }

            // All seed inserts share one transaction; if any statement throws, the transaction is
            // disposed without Commit and nothing from this batch stays.
            using var tx = conn.BeginTransaction();
            using (var cmd = conn.CreateCommand())
            {
                // Microsoft.Data.Sqlite requires a command to be linked to the connection's open
                // transaction, otherwise executing it throws.
                cmd.Transaction = tx;
                // Menu items refer to categories by fixed ids (2, 3, 4, 5), which assumes the six
                // categories above were numbered 1 to 6 in insert order, as on a fresh file. The
                // CompanyInfo row must use CompanyId 1 because of the table's CHECK. Inside the
                // settings query text, doubled single quotes store as one quote.
                cmd.CommandText = @"
                    INSERT INTO Users (Username, Password, FullName, Role) VALUES
                        ('admin', 'admin123', 'Administrator', 'Admin'),
                        ('konobar1', '1234', 'Marko Marković', 'Konobar');

                    INSERT INTO Categories (Name, Color, SortOrder) VALUES
                        ('Predjela',     '#0EA5E9', 1),
                        ('Glavna jela',  '#DC2626', 2),
                        ('Salate',       '#16A34A', 3),
                        ('Pića',         '#2563EB', 4),
                        ('Topli napici', '#B45309', 5),
                        ('Deserti',      '#DB2777', 6);

                    INSERT INTO Suppliers (Name, Contact, Address) VALUES
                        ('AgroTrade d.o.o.', '061-111-222', 'Industrijska bb'),
                        ('Mesnica Zlatibor', '062-333-444', 'Zanatski centar 5'),
                        ('Pivara / distribucija', '063-555-666', 'Magistralni put 12');

                    INSERT INTO CompanyInfo (CompanyId, Name, Address, City, Jib, PdvNumber, StoreName, DefaultVatRate)
                        VALUES (1, 'Restoran d.o.o.', 'Ulica bb', 'Gradačac', '4209876543210', '', 'Maloprodaja 1', 17);

                    INSERT INTO Settings (SettingKey, SettingValue) VALUES
                        ('fiskalni_sistem', 'NEMA'),
                        ('tring_http_adresa', 'http://127.0.0.1:8085'),
                        ('tring_operator', '0'),
                        ('tring_lozinka', '0'),
                        ('nacin_prijave', 'STANDARD'),
                        ('api_enabled', '0'),
                        ('api_port', '5000'),
                        ('nacin_slanja_kuhinji', 'NAPLATOM'),
                        ('stampac_kuhinje', ''),
                        ('stampac_sanka', ''),
                        ('sync_nacin', 'SQL'),
                        ('sql_server', ''),
                        ('sql_baza', ''),
                        ('sql_user', ''),
                        ('sql_lozinka', ''),
                        ('sql_sifobj', ''),
                        ('sync_upit_artikli', 'SELECT r.SIFROB AS Sifra, r.BARKOD AS Barkod, r.NAZIV AS Naziv, r.JMJ AS JM, rk.CIJENA AS Cijena, t.PPP AS PdvStopa, rk.KOLICINA AS Zaliha FROM dbo.Robe r JOIN dbo.RobaKolicina rk ON r.SIFROB = rk.SIFROB JOIN dbo.Tarife t ON r.TARID = t.SIFTAR WHERE rk.TIPOBJ=''M'' AND rk.SIFOBJ = {SIFOBJ}'),
                        ('api_url', ''),
                        ('api_kljuc', ''),
                        ('api_kasa_id', ''),
                        ('sync_auto', '0'),
                        ('sync_interval_min', '5'),
                        ('sync_zadnje_vrijeme', ''),
                        ('sync_zadnji_rezultat', ''),
                        ('sync_menja_grupe', '0'),
                        ('dozvoli_minus_zalihu', '1'),
                        ('salji_kuhinji', '1'),
                        ('salji_sanku', '1'),
                        ('je_pdv_obveznik', '1'),
                        ('rok_placanja_dana', '15');

                    -- Materijal (sirovine koje idu kroz normativ)
                    INSERT INTO Ingredients (Name, Unit, CurrentStock, AvgPurchasePrice, MinStock, Department, ArticleType, Code) VALUES
                        ('Juneći biftek', 'kg', 0, 0, 5, 'Kuhinja', 'Materijal', 'M001'),
                        ('Krompir', 'kg', 0, 0, 10, 'Kuhinja', 'Materijal', 'M002'),
                        ('Luk', 'kg', 0, 0, 5, 'Kuhinja', 'Materijal', 'M003'),
                        ('Ulje', 'l', 0, 0, 3, 'Kuhinja', 'Materijal', 'M004'),
                        ('Paradajz', 'kg', 0, 0, 5, 'Kuhinja', 'Materijal', 'M005'),
                        ('Krastavac', 'kg', 0, 0, 3, 'Kuhinja', 'Materijal', 'M006'),
                        ('Sir', 'kg', 0, 0, 2, 'Kuhinja', 'Materijal', 'M007'),
                        ('Kafa (zrno)', 'kg', 0, 0, 2, 'Šank', 'Materijal', 'M008');

                    -- Trgovačka roba (kupuje se i prodaje na komad, bez obrade)
                    INSERT INTO Ingredients (Name, Unit, CurrentStock, AvgPurchasePrice, MinStock, Department, ArticleType, Code, VatRate) VALUES
                        ('Coca-Cola 0.25l', 'kom', 0, 0, 24, 'Šank', 'Trgovacka roba', 'TR001', 17),
                        ('Pivo 0.33l', 'kom', 0, 0, 24, 'Šank', 'Trgovacka roba', 'TR002', 17),
                        ('Mineralna voda 0.5l', 'kom', 0, 0, 24, 'Šank', 'Trgovacka roba', 'TR003', 17);

                    INSERT INTO RestaurantTables (Name, Capacity, PosX, PosY, Status) VALUES
                        ('Sto 1', 4, 20, 20, 'Slobodan'),
                        ('Sto 2', 2, 160, 20, 'Slobodan'),
                        ('Sto 3', 4, 300, 20, 'Slobodan'),
                        ('Sto 4', 6, 20, 140, 'Slobodan'),
                        ('Sto 5', 2, 160, 140, 'Slobodan'),
                        ('Terasa 1', 4, 300, 140, 'Slobodan');

                    INSERT INTO MenuItems (Name, CategoryId, SellingPrice, CostPrice, Department, ItemType, Code) VALUES
                        ('Biftek na žaru', 2, 18.00, 0, 'Kuhinja', 'GP', 'GP001'),
                        ('Pomfrit', 2, 3.50, 0, 'Kuhinja', 'GP', 'GP002'),
                        ('Šopska salata', 3, 4.50, 0, 'Kuhinja', 'GP', 'GP003'),
                        ('Espresso', 5, 1.50, 0, 'Šank', 'GP', 'GP004'),
                        ('Coca-Cola 0.25l', 4, 2.50, 0, 'Šank', 'Trgovacka roba', 'TR001'),
                        ('Pivo 0.33l', 4, 3.00, 0, 'Šank', 'Trgovacka roba', 'TR002');

                    -- Normativ 1:1 za trgovačku robu: prodaja artikla skida robu sa lagera šanka
                    INSERT INTO Recipes (MenuItemId, IngredientId, Quantity)
                        SELECT m.MenuItemId, i.IngredientId, 1
                        FROM MenuItems m
                        JOIN Ingredients i ON i.Code = m.Code
                        WHERE m.ItemType = 'Trgovacka roba';
                ";
                // The closing Recipes insert joins on matching Code and gives each trade-goods
                // menu item a recipe of quantity 1. TR001 and TR002 get one, while TR003 has no
                // menu item and so gets none.
                cmd.ExecuteNonQuery();
            }
            // Only this commit makes the seed data permanent; without it, disposing tx at the end
            // of the method would roll the inserts back.
            tx.Commit();
        }
    }
}
