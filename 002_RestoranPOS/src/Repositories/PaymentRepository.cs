/*
 * Static data access for the Payments table in SQLite. Each query method opens its own connection
 * from Database.GetConnection, runs one parameterised statement and disposes the command and
 * connection when it returns. Writers record the fiscal result, the fiscal storno number and the
 * paid flag with its date. Readers map rows into Payment objects, and the period report also
 * builds an Order with its table, waiter and komitent names. RetryFiscal reloads a payment and its
 * order and hands both back to FiscalService.Fiskaliziraj. No transaction spans two calls, so each
 * update commits on its own.
 */
using Microsoft.Data.Sqlite;
using RestoranPOS.Data;
using RestoranPOS.Models;
using RestoranPOS.Services;

namespace RestoranPOS.Repositories;

public static class PaymentRepository
{
    /// <summary>
    /// Overwrites all three fiscal columns in one UPDATE, so a null number or note writes SQL NULL
    /// and clears any earlier value. An unknown paymentId matches no row and changes nothing; the
    /// affected-row count from ExecuteNonQuery is ignored, so no error is raised.
    /// </summary>
    public static void SetFiscalResult(int paymentId, string status,
        string? fiscalNumber, string? note)
    {
        using var conn = Database.GetConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE Payments SET FiscalStatus=$status, FiscalNumber=$num, FiscalNote=$note\n                                WHERE PaymentId=$id";
        cmd.Parameters.AddWithValue("$status", status);
        // The cast to object gives string and DBNull a common type, which the ?? operator needs.
        cmd.Parameters.AddWithValue("$num",    fiscalNumber ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$note",   note         ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$id",     paymentId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes only FiscalStornoNumber and leaves FiscalStatus, FiscalNumber and FiscalNote as they
    /// are. Passing null stores NULL.
    /// </summary>
    public static void SetFiscalStornoResult(int paymentId, string? fiscalStornoNumber)
    {
        using var conn = Database.GetConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE Payments SET FiscalStornoNumber=$num WHERE PaymentId=$id";
        cmd.Parameters.AddWithValue("$num", fiscalStornoNumber ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$id",  paymentId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Plaćanja čiji fiskalni zahtjev nije uspio (status=Neuspjesno).</summary>
    public static List<(int PaymentId, int OrderId, string PaidAt, double Amount, string? Note)> GetFailedFiscal()
    {
        var list = new List<(int, int, string, double, string?)>();
        using var conn = Database.GetConnection();
        using var cmd  = conn.CreateCommand();
        // Matches the exact literal 'Neuspjesno', so rows whose FiscalStatus is NULL are not
        // returned. PaidAt is sorted as stored, newest first.
        cmd.CommandText = "SELECT PaymentId, OrderId, PaidAt, Amount, FiscalNote\n                                FROM Payments WHERE FiscalStatus = 'Neuspjesno'\n                                ORDER BY PaidAt DESC";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add((
                DbEx.GetIntSafe(r, 0),
                DbEx.GetIntSafe(r, 1),
                DbEx.GetStringSafe(r, 2),
                DbEx.GetDoubleSafe(r, 3),
                r.IsDBNull(4) ? null : DbEx.GetStringSafe(r, 4)));
        return list;
    }

    /// <summary>
    /// Setting uplaceno to true stores 1 and stamps the current local date as yyyy-MM-dd. Setting
    /// it to false stores 0 and sets DatumUplate back to NULL, so the date is only present on paid
    /// rows.
    /// </summary>
    public static void SetUplaceno(int paymentId, bool uplaceno)
    {
        using var conn = Database.GetConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE Payments SET Uplaceno=$upl, DatumUplate=$datum WHERE PaymentId=$id";
        cmd.Parameters.AddWithValue("$upl",   uplaceno ? 1 : 0);
        cmd.Parameters.AddWithValue("$datum", uplaceno ? (object)DateTime.Now.ToString("yyyy-MM-dd") : DBNull.Value);
        cmd.Parameters.AddWithValue("$id",    paymentId);
        cmd.ExecuteNonQuery();
    }

    public static Payment? GetById(int paymentId)
    {
        using var conn = Database.GetConnection();
        using var cmd  = conn.CreateCommand();
        // COALESCE supplies defaults: a NULL FiscalStatus reads as 'Nema' and a NULL Uplaceno
        // reads as 1, so such rows come back as paid. The column order must match the ordinals 0
        // to 10 used below.
        cmd.CommandText = @"SELECT PaymentId, OrderId, Amount, Method, PaidAt,
                                       COALESCE(FiscalStatus,'Nema'), FiscalNumber, FiscalNote, FiscalStornoNumber,
                                       COALESCE(Uplaceno,1), DatumUplate
                                FROM Payments WHERE PaymentId = $id";
        cmd.Parameters.AddWithValue("$id", paymentId);
        using var r = cmd.ExecuteReader();
        // Returns null when no payment has this id.
        if (!r.Read()) return null;
        return new Payment
        {
            PaymentId          = DbEx.GetIntSafe(r, 0),
            OrderId            = DbEx.GetIntSafe(r, 1),
            Amount             = DbEx.GetDoubleSafe(r, 2),
            Method             = DbEx.GetStringSafe(r, 3),
            PaidAt             = DbEx.GetStringSafe(r, 4),
            FiscalStatus       = DbEx.GetStringSafe(r, 5),
            FiscalNumber       = r.IsDBNull(6) ? null : DbEx.GetStringSafe(r, 6),
            FiscalNote         = r.IsDBNull(7) ? null : DbEx.GetStringSafe(r, 7),
            FiscalStornoNumber = r.IsDBNull(8) ? null : DbEx.GetStringSafe(r, 8),
            Uplaceno           = DbEx.GetLongSafe(r, 9) == 1,
            DatumUplate        = r.IsDBNull(10) ? null : DbEx.GetStringSafe(r, 10),
        };
    }

    public static Payment? GetByOrderId(int orderId)
    {
        using var conn = Database.GetConnection();
        using var cmd  = conn.CreateCommand();
        // One order can have several payment rows. Ordering by PaymentId descending with LIMIT 1
        // returns only the one inserted most recently, or null if there is none.
        cmd.CommandText = @"SELECT PaymentId, OrderId, Amount, Method, PaidAt,
                                       COALESCE(FiscalStatus,'Nema'), FiscalNumber, FiscalNote, FiscalStornoNumber,
                                       COALESCE(Uplaceno,1), DatumUplate
                                FROM Payments WHERE OrderId = $id
                                ORDER BY PaymentId DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$id", orderId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new Payment
        {
            PaymentId          = DbEx.GetIntSafe(r, 0),
            OrderId            = DbEx.GetIntSafe(r, 1),
            Amount             = DbEx.GetDoubleSafe(r, 2),
            Method             = DbEx.GetStringSafe(r, 3),
            PaidAt             = DbEx.GetStringSafe(r, 4),
            FiscalStatus       = DbEx.GetStringSafe(r, 5),
            FiscalNumber       = r.IsDBNull(6) ? null : DbEx.GetStringSafe(r, 6),
            FiscalNote         = r.IsDBNull(7) ? null : DbEx.GetStringSafe(r, 7),
            FiscalStornoNumber = r.IsDBNull(8) ? null : DbEx.GetStringSafe(r, 8),
            Uplaceno           = DbEx.GetLongSafe(r, 9) == 1,
            DatumUplate        = r.IsDBNull(10) ? null : DbEx.GetStringSafe(r, 10),
        };
    }

    public static List<(Payment Payment, Order Order, string WaiterName)> GetForPeriod(
        string dateFrom, string dateTo)
    {
        var results = new List<(Payment, Order, string)>();
        using var conn = Database.GetConnection();
        using var cmd  = conn.CreateCommand();
        // The inner joins drop payments whose order or table row is missing. The left joins keep
        // orders with no user or komitent. The waiter name falls back from FullName to Username to
        // an empty string. Both bounds and PaidAt go through date(), so the range covers whole
        // days inclusively: equal dateFrom and dateTo return every payment of that day, whatever
        // its time. A bound that date() cannot parse becomes NULL, and then no row matches.
        cmd.CommandText = @"
                SELECT p.PaymentId, p.OrderId, p.Amount, p.Method, p.PaidAt,
                       COALESCE(p.FiscalStatus,'Nema'), p.FiscalNumber, p.FiscalNote, p.FiscalStornoNumber,
                       o.TableId, t.Name, o.UserId, o.OpenedAt, o.ClosedAt, o.Status, o.TotalAmount,
                       COALESCE(o.Storniran,0), o.StornoDate, o.StornoNote,
                       COALESCE(u.FullName, u.Username, ''),
                       o.KomitentId, k.Name,
                       COALESCE(p.Uplaceno,1), p.DatumUplate
                FROM Payments p
                JOIN Orders o ON o.OrderId = p.OrderId
                JOIN RestaurantTables t ON t.TableId = o.TableId
                LEFT JOIN Users u ON u.UserId = o.UserId
                LEFT JOIN Suppliers k ON k.SupplierId = o.KomitentId
                WHERE date(p.PaidAt) BETWEEN date($from) AND date($to)
                ORDER BY p.PaidAt DESC";
        cmd.Parameters.AddWithValue("$from", dateFrom);
        cmd.Parameters.AddWithValue("$to",   dateTo);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Uplaceno and DatumUplate are read at ordinals 22 and 23, not 9 and 10 as in GetById,
            // because the order columns sit between them in this SELECT.
            var payment = new Payment
            {
                PaymentId          = DbEx.GetIntSafe(r, 0),
                OrderId            = DbEx.GetIntSafe(r, 1),
                Amount             = DbEx.GetDoubleSafe(r, 2),
                Method             = DbEx.GetStringSafe(r, 3),
                PaidAt             = DbEx.GetStringSafe(r, 4),
                FiscalStatus       = DbEx.GetStringSafe(r, 5),
                FiscalNumber       = r.IsDBNull(6) ? null : DbEx.GetStringSafe(r, 6),
                FiscalNote         = r.IsDBNull(7) ? null : DbEx.GetStringSafe(r, 7),
                FiscalStornoNumber = r.IsDBNull(8) ? null : DbEx.GetStringSafe(r, 8),
                Uplaceno           = DbEx.GetLongSafe(r, 22) == 1,
                DatumUplate        = r.IsDBNull(23) ? null : DbEx.GetStringSafe(r, 23),
            };
            // Only the header columns are filled here; Items is not loaded. OrderId is copied from
            // the payment, since the join guarantees they match.
            var order = new Order
            {
                OrderId      = payment.OrderId,
                TableId      = DbEx.GetIntSafe(r, 9),
                TableName    = DbEx.GetStringSafe(r, 10),
                UserId       = r.IsDBNull(11) ? null : DbEx.GetIntSafe(r, 11),
                OpenedAt     = DbEx.GetStringSafe(r, 12),
                ClosedAt     = r.IsDBNull(13) ? null : DbEx.GetStringSafe(r, 13),
                Status       = DbEx.GetStringSafe(r, 14),
                TotalAmount  = DbEx.GetDoubleSafe(r, 15),
                Storniran    = DbEx.GetLongSafe(r, 16) == 1,
                StornoDate   = r.IsDBNull(17) ? null : DbEx.GetStringSafe(r, 17),
                StornoNote   = r.IsDBNull(18) ? null : DbEx.GetStringSafe(r, 18),
                KomitentId   = r.IsDBNull(20) ? null : DbEx.GetIntSafe(r, 20),
                KomitentName = r.IsDBNull(21) ? null : DbEx.GetStringSafe(r, 21),
            };
            // Ordinal 19 is never NULL because of the COALESCE chain, so no null check is needed
            // here.
            string waiterName = DbEx.GetStringSafe(r, 19);
            results.Add((payment, order, waiterName));
        }
        return results;
    }

    /// <summary>
    /// Returns a failure tuple with a user-facing message when the payment or its order cannot be
    /// loaded. Otherwise the result of FiscalService.Fiskaliziraj is returned unchanged.
    /// </summary>
    public static (bool Success, string? FiscalNumber, string? Message) RetryFiscal(int paymentId)
    {
        var payment = GetById(paymentId);
        if (payment == null) return (false, null, "Plaćanje nije nađeno.");
        var order = OrderRepository.GetById(payment.OrderId);
        if (order == null) return (false, null, "Račun nije nađen.");
        // A new list is built from order.Items, so the service gets its own list object while the
        // OrderItem instances stay shared.
        return FiscalService.Fiskaliziraj(
            payment.OrderId, paymentId, order, payment,
            new List<OrderItem>(order.Items));
    }
}
