/*
 * Builds read-only report figures for a date range: sales per menu item, payment totals, order
 * count and average, sales per user, cancelled-order counts, a cash/card split and a
 * per-department ingredient stock book. Every method opens its own connection and binds $from and
 * $to as strings. It compares them through SQLite's date(), so both ends of the range are whole
 * days and are included, whatever time part the stored timestamps carry. Sales figures come from
 * orders with Status 'Placen' filtered by ClosedAt, while payment figures come from Payments
 * filtered by PaidAt, so the two kinds of total can differ for the same range.
 */
using Microsoft.Data.Sqlite;
using RestoranPOS.Data;
using RestoranPOS.Models;

namespace RestoranPOS.Repositories;

public static class ReportRepository
{
    public static List<SalesReportLine> GetSalesReport(string dateFrom, string dateTo)
    {
        var list = new List<SalesReportLine>();
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // One row per menu item sold. Revenue uses the price stored on each order item, while Cost
        // uses the menu item's current CostPrice; for example, 3 units sold at 5.00 with a
        // CostPrice of 2.00 give Qty 3, Revenue 15 and Cost 6. If SQLite's date() cannot parse
        // $from or $to, it returns NULL, BETWEEN is then never true, and the list comes back
        // empty.
        cmd.CommandText = @"
                SELECT m.Name,
                       SUM(oi.Quantity) as Qty,
                       SUM(oi.Quantity * oi.UnitPrice) as Revenue,
                       SUM(oi.Quantity * m.CostPrice) as Cost
                FROM OrderItems oi
                JOIN Orders o ON o.OrderId = oi.OrderId
                JOIN MenuItems m ON m.MenuItemId = oi.MenuItemId
                WHERE o.Status = 'Placen'
                  AND date(o.ClosedAt) BETWEEN date($from) AND date($to)
                GROUP BY m.MenuItemId
                ORDER BY Revenue DESC";
        cmd.Parameters.AddWithValue("$from", dateFrom);
        cmd.Parameters.AddWithValue("$to", dateTo);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new SalesReportLine
            {
                MenuItemName = DbEx.GetStringSafe(reader, 0),
                QuantitySold = DbEx.GetIntSafe(reader, 1),
                Revenue = DbEx.GetDoubleSafe(reader, 2),
                Cost = DbEx.GetDoubleSafe(reader, 3)
            });
        }
        return list;
    }

    /// <summary>
    /// Sums every payment whose PaidAt falls in the range, with no order-status filter. COALESCE
    /// turns the NULL that SUM gives over no rows into 0.
    /// </summary>
    public static double GetTotalRevenue(string dateFrom, string dateTo)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                SELECT COALESCE(SUM(Amount),0) FROM Payments
                WHERE date(PaidAt) BETWEEN date($from) AND date($to)";
        cmd.Parameters.AddWithValue("$from", dateFrom);
        cmd.Parameters.AddWithValue("$to", dateTo);
        return DbEx.ScalarDouble(cmd);
    }

    public static (int orderCount, double avg) GetOrderStats(string dateFrom, string dateTo)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // An aggregate with no GROUP BY always returns exactly one row, so a single Read is
        // enough. AVG over no rows is NULL and is coalesced to 0; for example, two closed orders
        // of 10 and 20 give (2, 15).
        cmd.CommandText = @"
                SELECT COUNT(*), COALESCE(AVG(TotalAmount),0) FROM Orders
                WHERE Status='Placen' AND date(ClosedAt) BETWEEN date($from) AND date($to)";
        cmd.Parameters.AddWithValue("$from", dateFrom);
        cmd.Parameters.AddWithValue("$to", dateTo);
        using var r = cmd.ExecuteReader();
        r.Read();
        return (DbEx.GetIntSafe(r, 0), DbEx.GetDoubleSafe(r, 1));
    }

    public static List<BookLine> GetDepartmentBook(string department, string dateFrom, string dateTo)
    {
        var list = new List<BookLine>();
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // For each ingredient in the department, Opening is the net of all movements dated before
        // $from. A 'Ulaz' movement adds its quantity and any other MovementType subtracts it, so
        // Ulaz 10 and Izlaz 3 before the range give 7. StockIn counts only 'Ulaz' and StockOut
        // only 'Izlaz' inside the range. UnitPrice is the ingredient's current AvgPurchasePrice,
        // not a price for the period.
        cmd.CommandText = @"
                SELECT i.Name,
                       i.Unit,
                       i.AvgPurchasePrice,
                       -- Početno stanje: sve prije početnog datuma
                       COALESCE((SELECT SUM(CASE WHEN sm.MovementType='Ulaz' THEN sm.Quantity ELSE -sm.Quantity END)
                                 FROM StockMovements sm
                                 WHERE sm.IngredientId = i.IngredientId
                                   AND date(sm.MovementDate) < date($from)), 0) AS Opening,
                       -- Ulaz u periodu
                       COALESCE((SELECT SUM(sm.Quantity) FROM StockMovements sm
                                 WHERE sm.IngredientId = i.IngredientId
                                   AND sm.MovementType='Ulaz'
                                   AND date(sm.MovementDate) BETWEEN date($from) AND date($to)), 0) AS StockIn,
                       -- Izlaz u periodu
                       COALESCE((SELECT SUM(sm.Quantity) FROM StockMovements sm
                                 WHERE sm.IngredientId = i.IngredientId
                                   AND sm.MovementType='Izlaz'
                                   AND date(sm.MovementDate) BETWEEN date($from) AND date($to)), 0) AS StockOut
                FROM Ingredients i
                WHERE i.Department = $dep
                ORDER BY i.Name";
        cmd.Parameters.AddWithValue("$dep", department);
        cmd.Parameters.AddWithValue("$from", dateFrom);
        cmd.Parameters.AddWithValue("$to", dateTo);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new BookLine
            {
                IngredientName = DbEx.GetStringSafe(r, 0),
                Unit = DbEx.GetStringSafe(r, 1),
                UnitPrice = DbEx.GetDoubleSafe(r, 2),
                OpeningStock = DbEx.GetDoubleSafe(r, 3),
                StockIn = DbEx.GetDoubleSafe(r, 4),
                StockOut = DbEx.GetDoubleSafe(r, 5)
            });
        }
        return list;
    }

    public static List<SalesReportLine> GetSalesByDepartment(string department, string dateFrom, string dateTo)
    {
        var list = new List<SalesReportLine>();
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // Same aggregation as GetSalesReport, restricted to menu items of one department. ORDER BY
        // 3 sorts by the third column, the revenue sum, highest first.
        cmd.CommandText = @"
                SELECT m.Name,
                       SUM(oi.Quantity),
                       SUM(oi.Quantity * oi.UnitPrice),
                       SUM(oi.Quantity * m.CostPrice)
                FROM OrderItems oi
                JOIN Orders o ON o.OrderId = oi.OrderId
                JOIN MenuItems m ON m.MenuItemId = oi.MenuItemId
                WHERE o.Status = 'Placen'
                  AND m.Department = $dep
                  AND date(o.ClosedAt) BETWEEN date($from) AND date($to)
                GROUP BY m.MenuItemId
                ORDER BY 3 DESC";
        cmd.Parameters.AddWithValue("$dep", department);
        cmd.Parameters.AddWithValue("$from", dateFrom);
        cmd.Parameters.AddWithValue("$to", dateTo);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new SalesReportLine
            {
                MenuItemName = DbEx.GetStringSafe(r, 0),
                QuantitySold = DbEx.GetIntSafe(r, 1),
                Revenue = DbEx.GetDoubleSafe(r, 2),
                Cost = DbEx.GetDoubleSafe(r, 3)
            });
        }
        return list;
    }

    public static List<SalesReportLine> GetSalesByUser(string dateFrom, string dateTo)
    {
        var list = new List<SalesReportLine>();
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // Reuses SalesReportLine with different meanings: the name column holds the user's
        // FullName, else Username, else 'Nepoznat'. Quantity holds the number of orders and
        // Revenue holds the sum of TotalAmount. The LEFT JOIN keeps orders with no matching user,
        // and orders with a NULL UserId form a single group. Orders with Storniran = 1 are left
        // out; a NULL Storniran counts as 0.
        cmd.CommandText = @"
                SELECT COALESCE(u.FullName, u.Username, 'Nepoznat'),
                       COUNT(*),
                       COALESCE(SUM(o.TotalAmount), 0),
                       0
                FROM Orders o
                LEFT JOIN Users u ON u.UserId = o.UserId
                WHERE o.Status = 'Placen' AND COALESCE(o.Storniran,0) = 0
                  AND date(o.ClosedAt) BETWEEN date($from) AND date($to)
                GROUP BY o.UserId
                ORDER BY 3 DESC";
        cmd.Parameters.AddWithValue("$from", dateFrom);
        cmd.Parameters.AddWithValue("$to", dateTo);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new SalesReportLine
            {
                MenuItemName = DbEx.GetStringSafe(r, 0),
                QuantitySold = DbEx.GetIntSafe(r, 1),
                Revenue = DbEx.GetDoubleSafe(r, 2),
                Cost = 0
            });
        }
        return list;
    }

    public static int GetStorniranoCount(string dateFrom, string dateTo)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // Counts orders with Storniran = 1 by StornoDate, not ClosedAt, and with no Status filter,
        // so an order closed outside the range still counts if it was cancelled inside it.
        cmd.CommandText = @"SELECT COUNT(*) FROM Orders
                                WHERE COALESCE(Storniran,0) = 1
                                  AND date(StornoDate) BETWEEN date($from) AND date($to)";
        cmd.Parameters.AddWithValue("$from", dateFrom);
        cmd.Parameters.AddWithValue("$to", dateTo);
        return DbEx.ScalarInt(cmd);
    }

    public static (double cash, double card) GetRevenueByMethod(string dateFrom, string dateTo)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // Conditional sums split payments by Method in one pass. A payment whose Method is neither
        // 'Gotovina' nor 'Kartica' falls in neither column, so cash plus card can be less than
        // GetTotalRevenue for the same range. The query always yields one row.
        cmd.CommandText = @"
                SELECT COALESCE(SUM(CASE WHEN Method='Gotovina' THEN Amount ELSE 0 END),0),
                       COALESCE(SUM(CASE WHEN Method='Kartica' THEN Amount ELSE 0 END),0)
                FROM Payments
                WHERE date(PaidAt) BETWEEN date($from) AND date($to)";
        cmd.Parameters.AddWithValue("$from", dateFrom);
        cmd.Parameters.AddWithValue("$to", dateTo);
        using var r = cmd.ExecuteReader();
        r.Read();
        return (DbEx.GetDoubleSafe(r, 0), DbEx.GetDoubleSafe(r, 1));
    }
}
