/*
 * Reads and writes purchase documents (supplier invoices with their line items) in the SQLite
 * database. Each purchase has a header row in Purchases and line rows in PurchaseItems. Saving a
 * purchase also posts stock receipts, updates ingredient pricing and writes a TKM entry, all
 * tagged with RefType 'Purchase' and the new id. Deleting a purchase removes those tagged rows,
 * then rebuilds stock and cached prices from the purchases that remain. Correcting a purchase
 * deletes it and saves it again, so the corrected purchase gets a new id.
 */
using Microsoft.Data.Sqlite;
using RestoranPOS.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using RestoranPOS.Data;

namespace RestoranPOS.Repositories
{
    /// <summary>
    /// One row of a sales report: what one menu item sold, what it earned and what it cost.
    /// </summary>
    public class SalesReportLine
    {
        public string MenuItemName { get; set; } = "";
        public int QuantitySold { get; set; }
        public double Revenue { get; set; }
        public double Cost { get; set; }
        /// <summary>
        /// Derived on each read, never stored. For example, Revenue 200 and Cost 150 give Profit
        /// 50.
        /// </summary>
        public double Profit => Revenue - Cost;
        /// <summary>
        /// With Revenue 200 and Cost 150 this gives 50 / 200 * 100 = 25. When Revenue is zero or
        /// negative it returns 0, which also avoids dividing by zero.
        /// </summary>
        public double MarginPercent => Revenue > 0 ? Profit / Revenue * 100 : 0;
    }

    public static class PurchaseRepository
    {
        // ===== UČITAVANJE =====
        public static List<Purchase> GetAll()
        {
            var list = new List<Purchase>();
            using (var conn = Database.GetConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Newest purchases come first, and among purchases with the same Date the higher
                // id comes first. A NULL Placeno is read as 1, so a purchase with no stored status
                // counts as paid. A NULL DocType reads as 'Kalkulacija'.
                cmd.CommandText = @"
                SELECT p.PurchaseId, p.SupplierId, s.Name, p.InvoiceNumber, p.Date, p.TotalAmount,
                       COALESCE(p.CalcNumber,''), COALESCE(p.DocType,'Kalkulacija'),
                       COALESCE(p.Placeno,1), p.DatumPlacanja, p.RokPlacanja
                FROM Purchases p
                JOIN Suppliers s ON s.SupplierId = p.SupplierId
                ORDER BY p.Date DESC, p.PurchaseId DESC";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // A NULL invoice number becomes an empty string. Payment date and due date
                    // stay null, so callers can tell "not set" apart from an empty value.
                    list.Add(new Purchase
                    {
                        PurchaseId = r.GetIntSafe(0),
                        SupplierId = r.GetIntSafe(1),
                        SupplierName = r.GetStringSafe(2),
                        InvoiceNumber = r.IsDBNull(3) ? "" : r.GetStringSafe(3),
                        Date = r.GetStringSafe(4),
                        TotalAmount = r.GetDoubleSafe(5),
                        CalcNumber = r.GetStringSafe(6),
                        DocType = r.GetStringSafe(7),
                        Placeno = r.GetLongSafe(8) == 1,
                        DatumPlacanja = r.IsDBNull(9) ? null : r.GetStringSafe(9),
                        RokPlacanja = r.IsDBNull(10) ? null : r.GetStringSafe(10)
                    });
                }
                return list;
            }
        }

        /// <summary>Izmjena statusa plaćanja ulazne fakture (Da/Ne).</summary>
        public static void SetPlaceno(int purchaseId, bool placeno)
        {
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            // Marking a purchase paid stamps today's local date. Marking it unpaid clears the
            // date. If no row has this id, nothing is updated and no error is raised.
            cmd.CommandText = "UPDATE Purchases SET Placeno=$pl, DatumPlacanja=$datum WHERE PurchaseId=$id";
            cmd.Parameters.AddWithValue("$pl", placeno ? 1 : 0);
            cmd.Parameters.AddWithValue("$datum", placeno ? DateTime.Now.ToString("yyyy-MM-dd") : DBNull.Value);
            cmd.Parameters.AddWithValue("$id", purchaseId);
            cmd.ExecuteNonQuery();
        }

        public static Purchase? GetById(int purchaseId)
        {
            // Loads the full list of purchase headers and filters it in memory, then attaches the
            // lines from GetItems. If the id is not found it returns null and the lines are not
            // queried.
            var p = GetAll().FirstOrDefault(x => x.PurchaseId == purchaseId);
            if (p == null) return null;
            foreach (var it in GetItems(purchaseId)) p.Items.Add(it);
            return p;
        }

        public static List<PurchaseItem> GetItems(int purchaseId)
        {
            var list = new List<PurchaseItem>();
            using (var conn = Database.GetConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Article name, unit, code, barcode and type come from the current Ingredients
                // row, not from the purchase line. Lines keep their insertion order.
                cmd.CommandText = @"
                SELECT pi.PurchaseItemId, pi.IngredientId, i.Name, i.Unit, pi.Quantity, pi.UnitPrice, pi.VatRate,
                       COALESCE(pi.DependentCost,0), COALESCE(pi.RucPercent,0), COALESCE(pi.MpPriceWithVat,0),
                       COALESCE(i.Code,''), COALESCE(i.Barcode,''), i.ArticleType, pi.VatRateId
                FROM PurchaseItems pi
                JOIN Ingredients i ON i.IngredientId = pi.IngredientId
                WHERE pi.PurchaseId = $pid
                ORDER BY pi.PurchaseItemId";
                cmd.Parameters.AddWithValue("$pid", purchaseId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    list.Add(new PurchaseItem
                    {
                        PurchaseItemId = r.GetIntSafe(0),
                        PurchaseId = purchaseId,
                        IngredientId = r.GetIntSafe(1),
                        IngredientName = r.GetStringSafe(2),
                        Unit = r.GetStringSafe(3),
                        Quantity = r.GetDoubleSafe(4),
                        UnitPrice = r.GetDoubleSafe(5),
                        VatRate = r.GetDoubleSafe(6),
                        DependentCost = r.GetDoubleSafe(7),
                        RucPercent = r.GetDoubleSafe(8),
                        MpPriceWithVat = r.GetDoubleSafe(9),
                        Code = r.GetStringSafe(10),
                        Barcode = r.GetStringSafe(11),
                        ArticleType = r.GetStringSafe(12),
                        VatRateId = r.IsDBNull(13) ? null : r.GetIntSafe(13)
                    });
                }
                return list;
            }
        }

        /// <summary>
        /// Used to prefill pricing for an ingredient from its most recent purchase line. When the
        /// ingredient has never been purchased, it returns Found = false and leaves the other
        /// fields unset.
        /// </summary>
        public static LastPriceInfo GetLastPriceInfo(int ingredientId)
        {
            using (var conn = Database.GetConnection())
            using (var cmd = conn.CreateCommand())
            {
                // date(p.Date) sorts by the calendar date. Several lines on the same date are
                // ordered by PurchaseItemId, so the most recently inserted line wins.
                cmd.CommandText = @"
                SELECT pi.UnitPrice, COALESCE(pi.DependentCost,0), COALESCE(pi.RucPercent,0), pi.VatRate,
                       COALESCE(pi.MpPriceWithVat,0), p.Date, s.Name, COALESCE(p.CalcNumber,''), pi.VatRateId
                FROM PurchaseItems pi
                JOIN Purchases p ON p.PurchaseId = pi.PurchaseId
                JOIN Suppliers s ON s.SupplierId = p.SupplierId
                WHERE pi.IngredientId = $id
                ORDER BY date(p.Date) DESC, pi.PurchaseItemId DESC
                LIMIT 1";
                cmd.Parameters.AddWithValue("$id", ingredientId);
                using var r = cmd.ExecuteReader();
                if (!r.Read()) return new LastPriceInfo { Found = false };
                return new LastPriceInfo
                {
                    Found = true,
                    UnitPrice = r.GetDoubleSafe(0),
                    DependentCost = r.GetDoubleSafe(1),
                    RucPercent = r.GetDoubleSafe(2),
                    VatRate = r.GetDoubleSafe(3),
                    MpPrice = r.GetDoubleSafe(4),
                    Date = r.GetStringSafe(5),
                    SupplierName = r.GetStringSafe(6),
                    CalcNumber = r.GetStringSafe(7),
                    VatRateId = r.IsDBNull(8) ? null : r.GetIntSafe(8)
                };
            }
        }

        public static void DeletePurchase(int purchaseId)
        {
            using var conn = Database.GetConnection();
            using var tx = conn.BeginTransaction();
            try
            {
                // Ingredijenti koji su bili dio ove kalkulacije (za naknadni recalc + LastKnown povratak)
                var affectedIds = new List<int>();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT DISTINCT IngredientId FROM PurchaseItems WHERE PurchaseId = $id";
                    cmd.Parameters.AddWithValue("$id", purchaseId);
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) affectedIds.Add(r.GetIntSafe(0));
                }

                // Deletes run from dependent rows to the header. Stock movements and TKM entries
                // are matched on RefType 'Purchase' and the purchase id, the same tags
                // SavePurchase writes.
                string[] sqls = {
                "DELETE FROM StockMovements WHERE RefType='Purchase' AND RefId=$id",
                "DELETE FROM TkmEntries WHERE RefType='Purchase' AND RefId=$id",
                "DELETE FROM PurchaseItems WHERE PurchaseId=$id",
                "DELETE FROM Purchases WHERE PurchaseId=$id"
            };
                foreach (var sql in sqls)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("$id", purchaseId);
                    cmd.ExecuteNonQuery();
                }

                // Runs inside the same transaction, after the deletes. That way stock is
                // recomputed from the movements that are left, and prices come from the remaining
                // purchases.
                foreach (var ingId in affectedIds)
                {
                    IngredientRepository.RecalculateStockFromMovements(conn, tx, ingId);
                    RestoreLastKnownPrices(conn, tx, ingId);
                }
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Po brisanju kalkulacije, ažurira cache cijene na zadnju preostalu nabavku za ovaj artikal.
        /// Ako nema više nabavki, cijene se vraćaju na nulu, a PDV na 17%.
        /// </summary>
        private static void RestoreLastKnownPrices(SqliteConnection conn, SqliteTransaction? tx, int ingredientId)
        {
            // These defaults apply when no purchase line is left for the ingredient: all prices
            // become zero and VAT becomes 17.
            double unitPrice = 0;
            double dep = 0;
            double qty = 0;
            double ruc = 0;
            double vat = 17;
            double mp = 0;
            int? vatRateId = null;
            bool found = false;

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
                    SELECT pi.UnitPrice, COALESCE(pi.DependentCost,0), pi.Quantity,
                           COALESCE(pi.RucPercent,0), pi.VatRate, COALESCE(pi.MpPriceWithVat,0), pi.VatRateId
                    FROM PurchaseItems pi
                    JOIN Purchases p ON p.PurchaseId = pi.PurchaseId
                    WHERE pi.IngredientId = $id
                    ORDER BY date(p.Date) DESC, pi.PurchaseItemId DESC
                    LIMIT 1";
                cmd.Parameters.AddWithValue("$id", ingredientId);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    found = true;
                    unitPrice = r.GetDoubleSafe(0);
                    dep = r.GetDoubleSafe(1);
                    qty = r.GetDoubleSafe(2);
                    ruc = r.GetDoubleSafe(3);
                    vat = r.GetDoubleSafe(4);
                    mp = r.GetDoubleSafe(5);
                    vatRateId = r.IsDBNull(6) ? null : r.GetIntSafe(6);
                }
            }

            // Per-unit cost with dependent costs spread over the quantity. For example, UnitPrice
            // 2, Quantity 10 and DependentCost 5 give (20 + 5) / 10 = 2.5. When no line is found,
            // or the quantity is zero, the average stays 0.
            double avg = 0;
            if (found && qty > 0)
                avg = (unitPrice * qty + dep) / qty;

            using var upd = conn.CreateCommand();
            upd.Transaction = tx;
            upd.CommandText = @"UPDATE Ingredients SET AvgPurchasePrice=$avg, RucPercent=$ruc, VatRate=$vat, MpPrice=$mp, VatRateId=$vatid
                                WHERE IngredientId=$id";
            upd.Parameters.AddWithValue("$avg", avg);
            upd.Parameters.AddWithValue("$ruc", found ? ruc : 0);
            upd.Parameters.AddWithValue("$vat", found ? vat : 17);
            upd.Parameters.AddWithValue("$mp", found ? mp : 0);
            upd.Parameters.AddWithValue("$vatid", (object?)(found ? vatRateId : null) ?? DBNull.Value);
            upd.Parameters.AddWithValue("$id", ingredientId);
            upd.ExecuteNonQuery();
        }

        /// <summary>
        /// Ispravka zaglavlja/stavki kalkulacije: briše staru i snima novu (istom logikom).
        /// </summary>
        public static int UpdatePurchase(int purchaseId, Purchase corrected)
        {
            // Ispravka ne mijenja status plaćanja dobavljaču.
            var stara = GetById(purchaseId);
            // A correction does not change payment status or payment date; both come from the
            // stored purchase. If the old purchase is missing, the status becomes unpaid. A due
            // date is kept from the old purchase only when the correction does not set one.
            corrected.Placeno = stara?.Placeno ?? false;
            corrected.DatumPlacanja = stara?.DatumPlacanja;
            corrected.RokPlacanja ??= stara?.RokPlacanja;
            // The delete and the save run in separate transactions. If the save throws, the old
            // purchase, loaded with its lines by GetById, is saved again so its stock and TKM
            // postings are rebuilt. The restored purchase receives a new id. The value returned is
            // also the new id, not purchaseId.
            DeletePurchase(purchaseId);
            try { return SavePurchase(corrected); }
            catch { if (stara != null) SavePurchase(stara); throw; } // nova verzija nije snimljena: vraća se stara
        }

        // ===== BROJ KALKULACIJE =====
        public static string GetNextCalcNumber()
        {
            using (var conn = Database.GetConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Takes the larger of the row count and the highest CalcNumber that reads as an
                // integer, then adds one. With 5 rows and a highest number of 12, the result is
                // "13". An empty table gives "1". In SQLite, text that is not numeric casts to 0.
                cmd.CommandText = "SELECT MAX(COUNT(*), COALESCE(MAX(CAST(CalcNumber AS INTEGER)), 0)) FROM Purchases";
                return (DbEx.ScalarLong(cmd) + 1).ToString();
            }
        }

        // ===== SPREMANJE =====
        public static int SavePurchase(Purchase purchase)
        {
            using var conn = Database.GetConnection();
            using var tx = conn.BeginTransaction();
            try
            {
                // The header total is the sum of the lines' InvoiceValue. It is computed here
                // rather than taken from the caller.
                double total = purchase.Items.Sum(i => i.InvoiceValue);
                int pId;


                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The insert and last_insert_rowid() run in one command on the same
                    // connection, so pId is the id of this header row.
                    cmd.CommandText = @"INSERT INTO Purchases (SupplierId, InvoiceNumber, Date, TotalAmount, CalcNumber, DocType, Placeno, DatumPlacanja, RokPlacanja)
                                         VALUES ($sup, $inv, $date, $total, $calc, $doctype, $placeno, $datpl, $rok);
                                         SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("$sup", purchase.SupplierId);
                    cmd.Parameters.AddWithValue("$inv", purchase.InvoiceNumber ?? "");
                    cmd.Parameters.AddWithValue("$date", purchase.Date);
                    cmd.Parameters.AddWithValue("$total", total);
                    cmd.Parameters.AddWithValue("$calc", purchase.CalcNumber ?? "");
                    cmd.Parameters.AddWithValue("$doctype", purchase.DocType);
                    cmd.Parameters.AddWithValue("$placeno", purchase.Placeno ? 1 : 0);
                    cmd.Parameters.AddWithValue("$datpl", (object?)purchase.DatumPlacanja ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("$rok", (object?)purchase.RokPlacanja ?? DBNull.Value);
                    pId = DbEx.ScalarInt(cmd);
                }

                foreach (var item in purchase.Items)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO PurchaseItems
                                             (PurchaseId, IngredientId, Quantity, UnitPrice, VatRate,
                                              DependentCost, RucPercent, MpPriceWithVat, VatRateId)
                                             VALUES ($pid, $ing, $qty, $price, $vat, $dep, $ruc, $mp, $vatid)";
                    cmd.Parameters.AddWithValue("$pid", pId);
                    cmd.Parameters.AddWithValue("$ing", item.IngredientId);
                    cmd.Parameters.AddWithValue("$qty", item.Quantity);
                    cmd.Parameters.AddWithValue("$price", item.UnitPrice);
                    cmd.Parameters.AddWithValue("$vat", item.VatRate);
                    cmd.Parameters.AddWithValue("$dep", item.DependentCost);
                    cmd.Parameters.AddWithValue("$ruc", item.RucPercent);
                    // The stored MpPriceWithVat is the item's calculated retail unit price. The
                    // same value is passed to UpdatePricing below.
                    cmd.Parameters.AddWithValue("$mp", item.CalculatedMpUnitPrice);
                    cmd.Parameters.AddWithValue("$vatid", (object?)item.VatRateId ?? DBNull.Value);
                    cmd.ExecuteNonQuery();

                    // The movement is tagged with "Purchase" and pId so that DeletePurchase can
                    // find and remove it later.
                    IngredientRepository.ReceiveStock(
                        conn, tx, item.IngredientId, item.Quantity,
                        item.PurchaseUnitPrice, purchase.Date,
                        $"Kalkulacija br. {purchase.CalcNumber} / faktura {purchase.InvoiceNumber}",
                        "Purchase", pId);

                    IngredientRepository.UpdatePricing(
                        conn, tx, item.IngredientId,
                        item.RucPercent, item.VatRate, item.CalculatedMpUnitPrice, item.VatRateId);
                }

                // TKM: robna razlika po kalkulaciji (zaduživanje magacina)
                double mpTotal = purchase.Items.Where(i => i.ArticleType == "Trgovacka roba").Sum(i => i.MpValue);
                if (mpTotal > 0)
                {
                    TkmRepository.Add(conn, tx, new TkmEntry
                    {
                        EntryDate = purchase.Date,
                        DocType = "Kalkulacija",
                        DocNumber = purchase.CalcNumber,
                        Description = $"Ulaz robe — {purchase.SupplierName}, faktura {purchase.InvoiceNumber}",
                        DebitMp = mpTotal,
                        CreditMp = 0,
                        RefType = "Purchase",
                        RefId = pId
                    });
                }

                // The header, the lines, the stock receipts, the pricing updates and the TKM entry
                // are committed together. Any exception rolls all of them back.
                tx.Commit();
                return pId;
            }
            catch { tx.Rollback(); throw; }
        }
    }
}
