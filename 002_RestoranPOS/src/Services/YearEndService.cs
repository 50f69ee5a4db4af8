/*
 * Closes a business year in the SQLite database. GetPreview counts what will be carried over and
 * cleared. CloseYear copies the live database file to a new archive file, then in one transaction
 * empties the year's transactional tables, frees every table and re-enters each positive stock as
 * an opening entry dated 1 January of the next year. GetArchives lists the archive files that
 * CloseYear produces, newest first.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using RestoranPOS.Data;
namespace RestoranPOS.Services;

public class ArchiveInfo
{
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Label    { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

public static class YearEndService
{
    public static (int ingredients, double stockValue, int orders, int purchases) GetPreview()
    {
        using var conn = Database.GetConnection();
        using var cmd  = conn.CreateCommand();
        // Only ingredients with positive stock are counted and valued; for example 10 units at an
        // average price of 2.5 add 25. COALESCE returns 0 when no row qualifies.
        cmd.CommandText = @"
            SELECT COUNT(*), COALESCE(SUM(CurrentStock*AvgPurchasePrice),0)
            FROM Ingredients WHERE CurrentStock > 0";
        using var r  = cmd.ExecuteReader(); r.Read();
        // The reader is closed explicitly so it is not still open while cmd2 and cmd3 run; its
        // using declaration would only dispose it at the end of the method.
        int ingCount = r.GetIntSafe(0); double stockVal = r.GetDoubleSafe(1); r.Close();

        using var cmd2 = conn.CreateCommand();
        cmd2.CommandText = "SELECT COUNT(*) FROM Orders";
        int orders    = cmd2.ScalarInt();

        using var cmd3 = conn.CreateCommand();
        cmd3.CommandText = "SELECT COUNT(*) FROM Purchases";
        int purchases = cmd3.ScalarInt();

        return (ingCount, stockVal, orders, purchases);
    }

    public static string CloseYear(int closingYear)
    {
        // Closing from an archive view is refused before any file is copied or row changed.
        if (Database.IsViewingArchive)
            throw new InvalidOperationException("Ne može se zaključiti godina dok se gleda arhiva. Vrati se na tekuću bazu prvo.");

        int    newYear     = closingYear + 1;
        string archiveName = $"restoran_{closingYear}_arhiva.db";
        string archivePath = Path.Combine(Database.Folder, archiveName);
        int    suffix = 2;
        // The name is made unique by adding a suffix. Closing 2024 tries restoran_2024_arhiva.db,
        // then restoran_2024_arhiva_2.db, _3 and so on until no file with that name exists.
        while (File.Exists(archivePath))
        {
            archiveName = $"restoran_{closingYear}_arhiva_{suffix}.db";
            archivePath = Path.Combine(Database.Folder, archiveName);
            suffix++;
        }
        // The copy is taken before the transaction starts and is not removed by the rollback
        // below, so a failed close leaves the archive file in place and the live data unchanged.
        File.Copy(Database.LiveDbPath, archivePath);

        using var conn = Database.GetConnection();
        using var tx   = conn.BeginTransaction();
        try
        {
            // For a closingYear of 2024 this gives "2025-01-01".
            string novoStanjeDate = new DateTime(newYear, 1, 1).ToString("yyyy-MM-dd");

            // Stock is captured before the deletes below. The article type is read but ignored
            // when the rows are re-inserted.
            var currentStocks = new List<(int id, double qty, double price, string artType)>();
            using var csCmd = conn.CreateCommand();
            csCmd.Transaction = tx;
            csCmd.CommandText = "SELECT IngredientId, CurrentStock, AvgPurchasePrice, ArticleType FROM Ingredients WHERE CurrentStock > 0";
            using (var csR = csCmd.ExecuteReader())
                while (csR.Read()) currentStocks.Add((csR.GetIntSafe(0), csR.GetDoubleSafe(1), csR.GetDoubleSafe(2), csR.GetStringSafe(3)));

            double initialMpValue = 0;
            using var invCmd = conn.CreateCommand();
            invCmd.Transaction = tx;
            // Only 'Trgovacka roba' items are valued here, at MpPrice rather than the average
            // purchase price; this total becomes the opening TKM debit.
            invCmd.CommandText = "SELECT COALESCE(SUM(CurrentStock * MpPrice),0) FROM Ingredients WHERE ArticleType='Trgovacka roba' AND CurrentStock > 0";
            initialMpValue = invCmd.ScalarDouble();

            // Each table listed is emptied completely. Line-item tables come before their header
            // tables: OrderItems before Orders and PurchaseItems before Purchases.
            var deleteTables = new[] { "Payments", "OrderItems", "Orders", "PurchaseItems",
                                       "Purchases", "StockMovements", "TkmEntries", "Reservations", "Inventories" };
            foreach (string table in deleteTables)
            {
                using var del = conn.CreateCommand();
                del.Transaction    = tx;
                del.CommandText    = $"DELETE FROM {table}";
                del.ExecuteNonQuery();
            }

            // Reset autoincrement counters so IDs restart from 1 in the new year
            using var resetAI = conn.CreateCommand();
            resetAI.Transaction = tx;
            // When its sqlite_sequence row is removed, SQLite AUTOINCREMENT numbering starts again
            // after the largest rowid still present, and that is 0 once the table has been emptied
            // above.
            resetAI.CommandText = @"DELETE FROM sqlite_sequence WHERE name IN
                        ('OrderItems','Orders','Payments','PurchaseItems','Purchases',
                         'StockMovements','TkmEntries','Reservations','Inventories')";
            resetAI.ExecuteNonQuery();

            using var resetT = conn.CreateCommand();
            resetT.Transaction = tx;
            resetT.CommandText = "UPDATE RestaurantTables SET Status='Slobodan'";
            resetT.ExecuteNonQuery();

            // StockMovements was just emptied, so these 'Ulaz' rows at the average price become
            // the only movements in the new year.
            foreach (var (id, qty, price, _) in currentStocks)
            {
                using var ins = conn.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = @"INSERT INTO StockMovements
                        (IngredientId, MovementDate, MovementType, Quantity, UnitPrice, Note, RefType, RefId)
                        VALUES ($id, $date, 'Ulaz', $qty, $price, 'Početno stanje nove poslovne godine', 'PocetnoStanje', NULL)";
                ins.Parameters.AddWithValue("$id",    id);
                ins.Parameters.AddWithValue("$date",  novoStanjeDate);
                ins.Parameters.AddWithValue("$qty",   qty);
                ins.Parameters.AddWithValue("$price", price);
                ins.ExecuteNonQuery();
            }
            // A zero total writes no TKM opening entry.
            if (initialMpValue > 0)
            {
                using var tkmInit = conn.CreateCommand();
                tkmInit.Transaction = tx;
                tkmInit.CommandText = @"INSERT INTO TkmEntries
                        (EntryDate, DocType, DocNumber, Description, DebitMp, CreditMp, Note, RefType, RefId)
                        VALUES ($date, 'PocetnoStanje', NULL, 'Početno stanje nove poslovne godine', $debit, 0, '', 'PocetnoStanje', NULL)";
                tkmInit.Parameters.AddWithValue("$date",  novoStanjeDate);
                tkmInit.Parameters.AddWithValue("$debit", initialMpValue);
                tkmInit.ExecuteNonQuery();
            }

            // Either every step above takes effect or none does; any exception rolls back the
            // transaction and is rethrown to the caller.
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }

        return archivePath;
    }

    public static List<ArchiveInfo> GetArchives()
    {
        var list = new List<ArchiveInfo>();
        if (!Directory.Exists(Database.Folder)) return list;
        // The wildcard also matches the suffixed names that CloseYear creates.
        foreach (var f in Directory.GetFiles(Database.Folder, "restoran_*_arhiva*.db"))
        {
            var fi = new FileInfo(f);
            list.Add(new ArchiveInfo
            {
                FilePath  = f,
                FileName  = fi.Name,
                Label     = fi.Name.Replace("restoran_","").Replace(".db","").Replace("_arhiva"," (arhiva)").Replace("_"," "),
                CreatedAt = fi.CreationTime
            });
        }
        // Archives are sorted by file creation time, not by the year in their name.
        return [.. list.OrderByDescending(a => a.CreatedAt)];
    }
}
