/*
 * Reads payments from SQLite that the ERP still has to receive, and flags them once they have been
 * sent. There are two kinds of pending work: a sale that has not been sent yet, and a storno of a
 * sale that was already sent. Each kind is loaded with its order lines into SyncSale objects. The
 * same rows come back on every read until the caller marks that payment id with MarkSynced or
 * MarkStornoSynced. CountUnsynced adds up both pending sets using the same conditions as the two
 * readers, and every method opens its own connection.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using RestoranPOS.Data;

namespace RestoranPOS.Repositories
{
    /// <summary>
    /// One payment to send to the ERP, with its order lines; for a storno, PaidAt holds the storno
    /// date and the line quantities are negative.
    /// </summary>
    public class SyncSale
    {
        public int PaymentId { get; set; }
        public int OrderId { get; set; }
        public string PaidAt { get; set; } = "";
        public double Amount { get; set; }
        public List<SyncSaleLine> Lines { get; set; } = new List<SyncSaleLine>();
    }

    public class SyncSaleLine
    {
        /// <summary>
        /// Holds the menu item code, or the menu item id as text when the code is null or empty;
        /// for example, item 17 with an empty code gives "17".
        /// </summary>
        public string Code { get; set; } = "";
        public double Quantity { get; set; }
        public double UnitPrice { get; set; }
    }

    /// <summary>
    /// Sinhronizacija POS → ERP.
    /// Prodaja: Payments.SyncedToErp = 0.  Storniranje prodaje: Payments.StornoSyncedToErp = 0.
    /// </summary>
    public static class ErpSyncRepository
    {
        /// <summary>
        /// Returns payments with SyncedToErp = 0 whose order is not stornirano (a null Storniran
        /// counts as 0), oldest PaymentId first, at most limit rows; an empty list means nothing is
        /// pending.
        /// </summary>
        public static List<SyncSale> GetUnsyncedSales(int limit = 200)
        {
            var result = new List<SyncSale>();
            using (var con = Database.GetConnection())
            {
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = @"
                    SELECT p.PaymentId, p.OrderId, p.PaidAt, p.Amount
                    FROM Payments p
                    JOIN Orders o ON o.OrderId = p.OrderId
                    WHERE p.SyncedToErp = 0 AND COALESCE(o.Storniran,0) = 0
                    ORDER BY p.PaymentId
                    LIMIT $limit";
                    // The cap is bound as a parameter, so a call with limit 50 returns at most the
                    // 50 lowest pending PaymentIds.
                    cmd.Parameters.AddWithValue("$limit", limit);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            result.Add(new SyncSale
                            {
                                PaymentId = r.GetIntSafe(0),
                                OrderId = r.GetIntSafe(1),
                                PaidAt = r.GetStringSafe(2),
                                Amount = r.GetDoubleSafe(3)
                            });
                }
                // Lines are loaded in a second pass, one query per sale, after the header reader
                // has been disposed, and all of it runs on the same open connection.
                foreach (var s in result)
                {
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = @"
                    SELECT COALESCE(NULLIF(m.Code, ''), CAST(oi.MenuItemId AS TEXT)), oi.Quantity, oi.UnitPrice
                    FROM OrderItems oi
                    JOIN MenuItems m ON m.MenuItemId = oi.MenuItemId
                    WHERE oi.OrderId = $id";
                        cmd.Parameters.AddWithValue("$id", s.OrderId);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                                s.Lines.Add(new SyncSaleLine
                                {
                                    Code = r.GetStringSafe(0),
                                    Quantity = r.GetDoubleSafe(1),
                                    UnitPrice = r.GetDoubleSafe(2)
                                });
                    }
                }
                return result;
            }
        }

        /// <summary>Stornirane uplate koje ERP još nije evidentirao (storno na strani ERP-a).</summary>
        public static List<SyncSale> GetUnsyncedStornos(int limit = 200)
        {
            var result = new List<SyncSale>();
            using (var con = Database.GetConnection())
            {
                using (var cmd = con.CreateCommand())
                {
                    // A storno is picked up only once the sale itself has SyncedToErp = 1, so an
                    // order stornirano before its sale was sent appears in neither this list nor
                    // GetUnsyncedSales.
                    cmd.CommandText = @"
                    SELECT p.PaymentId, p.OrderId, o.StornoDate, p.Amount
                    FROM Payments p
                    JOIN Orders o ON o.OrderId = p.OrderId
                    WHERE p.SyncedToErp = 1 AND COALESCE(o.Storniran,0) = 1 AND COALESCE(p.StornoSyncedToErp,0) = 0
                    ORDER BY p.PaymentId
                    LIMIT $limit";
                    cmd.Parameters.AddWithValue("$limit", limit);
                    // PaidAt is filled from o.StornoDate rather than the payment time, and becomes
                    // "" when StornoDate is null.
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            result.Add(new SyncSale
                            {
                                PaymentId = r.GetIntSafe(0),
                                OrderId = r.GetIntSafe(1),
                                PaidAt = r.IsDBNull(2) ? "" : r.GetStringSafe(2),
                                Amount = r.GetDoubleSafe(3)
                            });
                }
                foreach (var s in result)
                {
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = @"
                    SELECT COALESCE(NULLIF(m.Code, ''), CAST(oi.MenuItemId AS TEXT)), oi.Quantity, oi.UnitPrice
                    FROM OrderItems oi
                    JOIN MenuItems m ON m.MenuItemId = oi.MenuItemId
                    WHERE oi.OrderId = $id";
                        cmd.Parameters.AddWithValue("$id", s.OrderId);
                        // Quantity is negated while the price is kept, so a line of 2 at 350 is
                        // sent as -2 at 350, a line total of -700 that reverses the sale.
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                                s.Lines.Add(new SyncSaleLine
                                {
                                    Code = r.GetStringSafe(0),
                                    Quantity = -r.GetDoubleSafe(1),
                                    UnitPrice = r.GetDoubleSafe(2)
                                });
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Sets the sale flag, which removes the payment from GetUnsyncedSales and makes it
        /// eligible for GetUnsyncedStornos once its order is stornirano; an unknown id updates no
        /// row and raises no error.
        /// </summary>
        public static void MarkSynced(int paymentId)
        {
            using (var con = Database.GetConnection())
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "UPDATE Payments SET SyncedToErp = 1 WHERE PaymentId = $id";
                cmd.Parameters.AddWithValue("$id", paymentId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets the storno flag, which removes the payment from GetUnsyncedStornos; it has no
        /// effect on SyncedToErp.
        /// </summary>
        public static void MarkStornoSynced(int paymentId)
        {
            using (var con = Database.GetConnection())
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "UPDATE Payments SET StornoSyncedToErp = 1 WHERE PaymentId = $id";
                cmd.Parameters.AddWithValue("$id", paymentId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Counts both pending sets with no limit, so the result can exceed 200; for example, 3
        /// pending sales plus 2 pending stornos returns 5.
        /// </summary>
        public static int CountUnsynced()
        {
            using (var con = Database.GetConnection())
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"
                SELECT
                  (SELECT COUNT(*) FROM Payments p JOIN Orders o ON o.OrderId=p.OrderId
                   WHERE p.SyncedToErp=0 AND COALESCE(o.Storniran,0)=0)
                +
                  (SELECT COUNT(*) FROM Payments p JOIN Orders o ON o.OrderId=p.OrderId
                   WHERE p.SyncedToErp=1 AND COALESCE(o.Storniran,0)=1 AND COALESCE(p.StornoSyncedToErp,0)=0)";
                return cmd.ScalarInt();
            }
        }
    }
}
