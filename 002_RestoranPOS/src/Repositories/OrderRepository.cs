/*
 * Reads and writes restaurant orders in SQLite: open table and takeaway orders, their line items,
 * customer and komitent data, payment with stock deduction, and storno. Every public method opens
 * its own connection through Database.GetConnection, so calls never share a transaction. Only
 * MarkSentToKitchen, ReplaceUnsentItems, PayAndClose and StornoOrder wrap their writes in one.
 * Each item change (AddItem, ReplaceUnsentItems, RemoveItem) ends in RecalculateTotal, which keeps
 * Orders.TotalAmount equal to the sum of the order's rows, and PayAndClose later charges that
 * stored total. Payment and storno commit stock movements, status flags and TKM entries together,
 * then pass the order to FiscalService after the commit.
 */
using Microsoft.Data.Sqlite;
using RestoranPOS.Data;
using RestoranPOS.Models;

namespace RestoranPOS.Repositories;

/// <summary>
/// Static class with no fields, so all state lives in the database and each call stands alone.
/// </summary>
public static class OrderRepository
{
    /// <summary>
    /// Finds the table's order with Status 'Otvoren' and loads it fully through GetById, which
    /// opens a second connection. Returns null when no such row exists. If the table has several
    /// open orders, LIMIT 1 without ORDER BY returns whichever row SQLite yields first.
    /// </summary>
    public static Order? GetOpenOrderForTable(int tableId)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT OrderId FROM Orders WHERE TableId=$t AND Status='Otvoren' LIMIT 1";
        cmd.Parameters.AddWithValue("$t", tableId);
        var result = cmd.ExecuteScalar();
        if (result == null || result is DBNull) return null;
        return GetById(Convert.ToInt32(result));
    }

    /// <summary>
    /// Lists open orders whose OrderType is 'Ponesi' or 'Dostava', oldest first. Only header fields
    /// are filled: Items stays empty and KomitentId/KomitentName are not read, unlike GetById. The
    /// inner join drops any order whose TableId has no RestaurantTables row.
    /// </summary>
    public static List<Order> GetOpenTakeawayOrders()
    {
        var list = new List<Order>();
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // OpenOrder writes OpenedAt as 'yyyy-MM-dd HH:mm:ss' text, so sorting the strings gives
        // time order. COALESCE on Storniran makes a NULL flag read as not storno. The COALESCE on
        // OrderType has no effect here, because the WHERE clause already excludes NULL types.
        cmd.CommandText = """
            SELECT o.OrderId, o.TableId, t.Name, o.UserId, o.OpenedAt, o.ClosedAt, o.Status, o.TotalAmount,
                   COALESCE(o.Storniran,0), o.StornoDate, o.StornoNote,
                   COALESCE(o.OrderType,'Sto'), o.CustomerName, o.CustomerPhone, o.CustomerAddress, o.DeliveryTime
            FROM Orders o JOIN RestaurantTables t ON t.TableId = o.TableId
            WHERE o.Status = 'Otvoren' AND o.OrderType IN ('Ponesi','Dostava')
            ORDER BY o.OpenedAt
            """;
        using var r = cmd.ExecuteReader();
        // Column indexes are positional and must stay in step with the SELECT list. Nullable
        // columns are checked with IsDBNull so they map to null. Storniran is true only when the
        // stored value is exactly 1.
        while (r.Read()) list.Add(new Order
        {
            OrderId = DbEx.GetIntSafe(r, 0), TableId = DbEx.GetIntSafe(r, 1), TableName = DbEx.GetStringSafe(r, 2),
            UserId = r.IsDBNull(3) ? null : DbEx.GetIntSafe(r, 3),
            OpenedAt = DbEx.GetStringSafe(r, 4), ClosedAt = r.IsDBNull(5) ? null : DbEx.GetStringSafe(r, 5),
            Status = DbEx.GetStringSafe(r, 6), TotalAmount = DbEx.GetDoubleSafe(r, 7),
            Storniran = DbEx.GetLongSafe(r, 8) == 1,
            StornoDate = r.IsDBNull(9) ? null : DbEx.GetStringSafe(r, 9),
            StornoNote = r.IsDBNull(10) ? null : DbEx.GetStringSafe(r, 10),
            OrderType = DbEx.GetStringSafe(r, 11),
            CustomerName = r.IsDBNull(12) ? null : DbEx.GetStringSafe(r, 12),
            CustomerPhone = r.IsDBNull(13) ? null : DbEx.GetStringSafe(r, 13),
            CustomerAddress = r.IsDBNull(14) ? null : DbEx.GetStringSafe(r, 14),
            DeliveryTime = r.IsDBNull(15) ? null : DbEx.GetStringSafe(r, 15)
        });
        return list;
    }

    /// <summary>
    /// Loads one order header and then its items, in two queries on the same connection. Returns
    /// null when no header matches, and the item query is then skipped.
    /// </summary>
    public static Order? GetById(int orderId)
    {
        using var conn = Database.GetConnection();
        Order? order = null;
        using (var cmd = conn.CreateCommand())
        {
            // The LEFT JOIN on Suppliers keeps orders without a komitent, with KomitentName null.
            // The inner join on RestaurantTables makes an order whose table row is missing read as
            // not found.
            cmd.CommandText = """
                    SELECT o.OrderId, o.TableId, t.Name, o.UserId, o.OpenedAt, o.ClosedAt, o.Status, o.TotalAmount,
                           COALESCE(o.Storniran,0), o.StornoDate, o.StornoNote,
                           COALESCE(o.OrderType,'Sto'), o.CustomerName, o.CustomerPhone, o.CustomerAddress, o.DeliveryTime,
                           o.KomitentId, k.Name
                    FROM Orders o JOIN RestaurantTables t ON t.TableId = o.TableId
                    LEFT JOIN Suppliers k ON k.SupplierId = o.KomitentId
                    WHERE o.OrderId = $id
                    """;
            cmd.Parameters.AddWithValue("$id", orderId);
            // The reader is scoped to this using block, so it is closed before the item query runs
            // on the same connection.
            using var r = cmd.ExecuteReader();
            if (r.Read())
                order = new Order
                {
                    OrderId = DbEx.GetIntSafe(r, 0), TableId = DbEx.GetIntSafe(r, 1), TableName = DbEx.GetStringSafe(r, 2),
                    UserId = r.IsDBNull(3) ? null : DbEx.GetIntSafe(r, 3),
                    OpenedAt = DbEx.GetStringSafe(r, 4),
                    ClosedAt = r.IsDBNull(5) ? null : DbEx.GetStringSafe(r, 5),
                    Status = DbEx.GetStringSafe(r, 6), TotalAmount = DbEx.GetDoubleSafe(r, 7),
                    Storniran = DbEx.GetLongSafe(r, 8) == 1,
                    StornoDate = r.IsDBNull(9) ? null : DbEx.GetStringSafe(r, 9),
                    StornoNote = r.IsDBNull(10) ? null : DbEx.GetStringSafe(r, 10),
                    OrderType = DbEx.GetStringSafe(r, 11),
                    CustomerName = r.IsDBNull(12) ? null : DbEx.GetStringSafe(r, 12),
                    CustomerPhone = r.IsDBNull(13) ? null : DbEx.GetStringSafe(r, 13),
                    CustomerAddress = r.IsDBNull(14) ? null : DbEx.GetStringSafe(r, 14),
                    DeliveryTime = r.IsDBNull(15) ? null : DbEx.GetStringSafe(r, 15),
                    KomitentId = r.IsDBNull(16) ? null : DbEx.GetIntSafe(r, 16),
                    KomitentName = r.IsDBNull(17) ? null : DbEx.GetStringSafe(r, 17)
                };
        }
        if (order == null) return null;

        using (var cmd = conn.CreateCommand())
        {
            // Items whose MenuItems row is missing are dropped by the join. Without ORDER BY the
            // rows come in no defined order. A NULL SentToKitchen reads as false.
            cmd.CommandText = """
                    SELECT oi.OrderItemId, oi.OrderId, oi.MenuItemId, m.Name, oi.Quantity, oi.UnitPrice, COALESCE(oi.SentToKitchen,0)
                    FROM OrderItems oi JOIN MenuItems m ON m.MenuItemId = oi.MenuItemId
                    WHERE oi.OrderId = $id
                    """;
            cmd.Parameters.AddWithValue("$id", orderId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                order.Items.Add(new OrderItem
                {
                    OrderItemId = DbEx.GetIntSafe(r, 0), OrderId = DbEx.GetIntSafe(r, 1), MenuItemId = DbEx.GetIntSafe(r, 2), MenuItemName = DbEx.GetStringSafe(r, 3), Quantity = DbEx.GetIntSafe(r, 4), UnitPrice = DbEx.GetDoubleSafe(r, 5), SentToKitchen = DbEx.GetLongSafe(r, 6) == 1
                });
        }
        return order;
    }

    /// <summary>
    /// Inserts a new 'Otvoren' order with a zero total, returns its rowid, then marks the table
    /// 'Zauzet'. The two writes are not in one transaction, so a failure in SetStatus leaves the
    /// order inserted. No check is made for an existing open order on the table.
    /// </summary>
    public static int OpenOrder(int tableId, int? userId)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // The INSERT and the SELECT of last_insert_rowid() share one command text on one
        // connection, so the returned id belongs to this insert.
        cmd.CommandText = """
                INSERT INTO Orders (TableId, UserId, OpenedAt, Status, TotalAmount)
                VALUES ($t, $u, $now, 'Otvoren', 0);
                SELECT last_insert_rowid();
                """;
        cmd.Parameters.AddWithValue("$t", tableId);
        // A null userId is stored as SQL NULL; the cast to object lets ?? combine int and DBNull.
        cmd.Parameters.AddWithValue("$u", userId ?? (object)DBNull.Value);
        // Uses local time, formatted so that text comparison and ORDER BY follow time order.
        cmd.Parameters.AddWithValue("$now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        var orderId = DbEx.ScalarInt(cmd);
        TableRepository.SetStatus(tableId, "Zauzet");
        return orderId;
    }

    /// <summary>
    /// Sets the order's KomitentId, or clears it when given null; GetById resolves it against
    /// Suppliers. An orderId that matches no row updates nothing and raises no error.
    /// </summary>
    public static void SetKomitent(int orderId, int? komitentId)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Orders SET KomitentId=$kid WHERE OrderId=$id";
        cmd.Parameters.AddWithValue("$kid", komitentId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$id", orderId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites the order type and all four customer fields at once. Null arguments are saved as
    /// empty strings, not NULL, so later reads return "" for these fields instead of null.
    /// </summary>
    public static void SetCustomerInfo(int orderId, string orderType, string? name, string? phone, string? address, string? deliveryTime)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE Orders SET OrderType=$type, CustomerName=$name, CustomerPhone=$phone,
                                        CustomerAddress=$addr, DeliveryTime=$time
                                WHERE OrderId=$id
            """;
        cmd.Parameters.AddWithValue("$type", orderType);
        cmd.Parameters.AddWithValue("$name", name ?? "");
        cmd.Parameters.AddWithValue("$phone", phone ?? "");
        cmd.Parameters.AddWithValue("$addr", address ?? "");
        cmd.Parameters.AddWithValue("$time", deliveryTime ?? "");
        cmd.Parameters.AddWithValue("$id", orderId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Always inserts a new row, even when the order already has one for the same menu item and
    /// price, then recomputes the total. The insert and the recalculation run without a
    /// transaction. SentToKitchen is not set here, and readers treat NULL as not sent.
    /// </summary>
    public static void AddItem(int orderId, int menuItemId, int quantity, double unitPrice)
    {
        using var conn = Database.GetConnection();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                    INSERT INTO OrderItems (OrderId, MenuItemId, Quantity, UnitPrice)
                    VALUES ($o, $m, $q, $p)
                    """;
            cmd.Parameters.AddWithValue("$o", orderId);
            cmd.Parameters.AddWithValue("$m", menuItemId);
            cmd.Parameters.AddWithValue("$q", quantity);
            cmd.Parameters.AddWithValue("$p", unitPrice);
            cmd.ExecuteNonQuery();
        }
        RecalculateTotal(conn, orderId);
    }

    /// <summary>
    /// Flags the given items as sent inside one transaction. If an update throws, disposing the
    /// uncommitted transaction rolls the earlier ones back. An empty list returns before a
    /// connection is opened, and ids that match no row are ignored.
    /// </summary>
    public static void MarkSentToKitchen(List<int> orderItemIds)
    {
        if (orderItemIds.Count == 0) return;
        using var conn = Database.GetConnection();
        using var tx = conn.BeginTransaction();
        foreach (var id in orderItemIds)
        {
            using var cmd = conn.CreateCommand();
            // Microsoft.Data.Sqlite requires every command on a connection with a pending
            // transaction to be enlisted in it.
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE OrderItems SET SentToKitchen = 1 WHERE OrderItemId = $id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // Re-sync order quantities on save: remove stale unsent rows, insert new items
    public static void ReplaceUnsentItems(int orderId, List<(int MenuItemId, int Quantity, double UnitPrice)> stavke)
    {
        // Rows already sent to the kitchen stay untouched, and stavke replaces the whole unsent
        // part. Example: the order has 2 sent coffees and 1 unsent juice, and stavke =
        // [(juice,3),(water,0)]. The juice row is deleted, juice ×3 is inserted, water is skipped,
        // and the total becomes 2 coffees plus 3 juices.
        using var conn = Database.GetConnection();
        using var tx = conn.BeginTransaction();
        try
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // COALESCE makes a NULL SentToKitchen count as unsent, matching how the readers
                // treat it.
                cmd.CommandText = "DELETE FROM OrderItems WHERE OrderId=$id AND COALESCE(SentToKitchen,0)=0";
                cmd.Parameters.AddWithValue("$id", orderId);
                cmd.ExecuteNonQuery();
            }
            foreach (var s in stavke)
            {
                // Zero or negative quantities are dropped, so passing quantity 0 removes that item
                // from the unsent part.
                if (s.Quantity <= 0) continue;
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO OrderItems (OrderId, MenuItemId, Quantity, UnitPrice)\n                                         VALUES ($o, $m, $q, $p)";
                cmd.Parameters.AddWithValue("$o", orderId);
                cmd.Parameters.AddWithValue("$m", s.MenuItemId);
                cmd.Parameters.AddWithValue("$q", s.Quantity);
                cmd.Parameters.AddWithValue("$p", s.UnitPrice);
                cmd.ExecuteNonQuery();
            }
            // Passing tx keeps the total update inside the same transaction, where it sees the new
            // rows. A failure anywhere rolls back the delete and the inserts together.
            RecalculateTotal(conn, orderId, tx);
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Deletes the row by OrderItemId alone, whether sent or not. orderId is used only to choose
    /// which order's total to recompute.
    /// </summary>
    public static void RemoveItem(int orderItemId, int orderId)
    {
        using var conn = Database.GetConnection();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM OrderItems WHERE OrderItemId=$id";
            cmd.Parameters.AddWithValue("$id", orderItemId);
            cmd.ExecuteNonQuery();
        }
        RecalculateTotal(conn, orderId);
    }

    /// <summary>
    /// Sets TotalAmount to the sum of Quantity*UnitPrice over every row of the order, sent or
    /// unsent, and COALESCE gives 0 when there are no rows. Example: rows 2×150 and 1×80 give 380.
    /// A caller holding an open transaction must pass it, or the command is not enlisted.
    /// </summary>
    private static void RecalculateTotal(SqliteConnection conn, int orderId, SqliteTransaction? tx = null)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
                UPDATE Orders SET TotalAmount = (
                    SELECT COALESCE(SUM(Quantity*UnitPrice),0) FROM OrderItems WHERE OrderId=$id
                ) WHERE OrderId=$id
                """;
        cmd.Parameters.AddWithValue("$id", orderId);
        cmd.ExecuteNonQuery();
    }

    // Check whether stock can cover this order's recipes.
    // Returns shortage messages; empty list = sve okej i plaćanje može da ide dalje.
    public static List<string> ProveriDovoljnostZaliheZaRacun(int orderId)
    {
        // Read-only pre-check that builds the same per-ingredient totals as PayAndClose, but
        // outside any transaction, so stock can change before payment. Needs add up across rows:
        // item A ×2 using 0.15 of ingredient 7 plus item B ×1 using 0.1 of it gives totalNeeded[7]
        // = 0.4. Menu items without recipe rows add nothing.
        using var conn = Database.GetConnection();
        var totalNeeded = new Dictionary<int, double>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT MenuItemId, Quantity FROM OrderItems WHERE OrderId=$id";
            cmd.Parameters.AddWithValue("$id", orderId);
            using var r = cmd.ExecuteReader();
            var stavke = new List<(int MenuItemId, int Quantity)>();
            while (r.Read())
            {
                stavke.Add((DbEx.GetIntSafe(r, 0), DbEx.GetIntSafe(r, 1)));
            }
            foreach (var (menuItemId, quantity) in stavke)
            {
                using var rCmd = conn.CreateCommand();
                rCmd.CommandText = "SELECT IngredientId, Quantity FROM Recipes WHERE MenuItemId=$id";
                rCmd.Parameters.AddWithValue("$id", menuItemId);
                using var rr = rCmd.ExecuteReader();
                while (rr.Read())
                {
                    var ingId = DbEx.GetIntSafe(rr, 0);
                    var recipeQty = DbEx.GetDoubleSafe(rr, 1);
                    // GetValueOrDefault returns 0 for an ingredient not seen yet, so its first
                    // recipe line starts the sum.
                    totalNeeded[ingId] = totalNeeded.GetValueOrDefault(ingId) + recipeQty * quantity;
                }
            }
        }
        return IngredientRepository.ProveriDovoljnostZalihe(totalNeeded);
    }

    /// <summary>
    /// Closes an order as paid in one transaction: stock check and deduction, payment row, order
    /// and table status, and the TKM entry either all commit or all roll back. A shortage throws
    /// InvalidOperationException. Otherwise it returns the fiscal result, or (true, null, null) if
    /// the reloaded order is missing.
    /// </summary>
    public static (bool ok, string? fiskalniBroj, string? greska) PayAndClose(int orderId, string method)
    {
        using var conn = Database.GetConnection();
        using var tx = conn.BeginTransaction();
        try
        {
            int tableId; double total;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The amount charged is the stored TotalAmount, not a sum recomputed here, so it
                // depends on RecalculateTotal having run after each item change.
                cmd.CommandText = "SELECT TableId, TotalAmount FROM Orders WHERE OrderId=$id";
                cmd.Parameters.AddWithValue("$id", orderId);
                using var r = cmd.ExecuteReader();
                r.Read();
                tableId = DbEx.GetIntSafe(r, 0); total = DbEx.GetDoubleSafe(r, 1);
            }

            // Sve stavke računa; iznos stavki čiji je ItemType = Trgovačka roba ide u TKM evidenciju prodaje.
            var stavke = new List<(int menuItemId, int quantity)>();
            double tkmIznosProdaje = 0;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                                        SELECT oi.MenuItemId, oi.Quantity, oi.UnitPrice, COALESCE(m.ItemType,'GP')
                                        FROM OrderItems oi
                                        JOIN MenuItems m ON m.MenuItemId = oi.MenuItemId
                                        WHERE oi.OrderId=$id
                                        """;
                cmd.Parameters.AddWithValue("$id", orderId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var menuItemId = DbEx.GetIntSafe(r, 0);
                    var quantity = DbEx.GetIntSafe(r, 1);
                    var unitPrice = DbEx.GetDoubleSafe(r, 2);
                    var itemType = DbEx.GetStringSafe(r, 3);
                    stavke.Add((menuItemId, quantity));
                    // The comparison is exact and case-sensitive. A NULL ItemType reads as 'GP'
                    // and never counts. Example: 3 × 120.0 of a matching item adds 360.0 to
                    // tkmIznosProdaje.
                    if (itemType == "Trgovacka roba")
                        tkmIznosProdaje += quantity * unitPrice;
                }
            }

            // Read all (ingredientId, recipeQty) for this order.
            var stavkeZaOtpis = new List<(int menuItemId, int quantity, List<(int ingId, double recipeQty)> recepti)>();
            // Recipes are kept per order row for the per-row deduction later, while totalNeeded
            // adds the same needs up per ingredient for the shortage check.
            var totalNeeded = new Dictionary<int, double>();
            foreach (var (menuItemId, quantity) in stavke)
            {
                var recepti = new List<(int ingId, double recipeQty)>();
                using (var rCmd = conn.CreateCommand())
                {
                    rCmd.Transaction = tx;
                    rCmd.CommandText = "SELECT IngredientId, Quantity FROM Recipes WHERE MenuItemId=$id";
                    rCmd.Parameters.AddWithValue("$id", menuItemId);
                    using var rr = rCmd.ExecuteReader();
                    while (rr.Read())
                    {
                        var ingId = DbEx.GetIntSafe(rr, 0);
                        var recipeQty = DbEx.GetDoubleSafe(rr, 1);
                        recepti.Add((ingId, recipeQty));
                    }
                }
                stavkeZaOtpis.Add((menuItemId, quantity, recepti));
                foreach (var (ingId, recipeQty) in recepti)
                {
                    var potrebno = recipeQty * quantity;
                    totalNeeded[ingId] = totalNeeded.GetValueOrDefault(ingId) + potrebno;
                }
            }

            // The check runs on the summed totals before any deduction. A non-empty result throws,
            // and the catch rolls back, so nothing is deducted or paid.
            var shortages = IngredientRepository.ProveriDovoljnostZalihe(totalNeeded);
            if (shortages.Count > 0)
                throw new InvalidOperationException("Nema dovoljno na zalihi (Postavke → 'Dozvoli da zaliha ide u minus' je isključeno):\n" + string.Join("\n", shortages));

            // Deduct each ingredient per-stavka with traceability
            foreach (var (_, quantity, recepti) in stavkeZaOtpis)
            foreach (var (ingId, recipeQty) in recepti)
            {
                // An ingredient used by two rows gets two separate DeductStock calls. Each
                // movement carries the order id as its reference and today's date without a time.
                var potrebno = recipeQty * quantity;
                IngredientRepository.DeductStock(conn, tx, ingId, potrebno,
                    DateTime.Now.ToString("yyyy-MM-dd"),
                    $"Prodaja - račun #{orderId}", "Order", refId: orderId);
            }

            int paymentId;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Only method 'Virman' is recorded as not yet paid, with Uplaceno 0 and
                // DatumUplate NULL. Any other method string counts as paid today.
                var uplaceno = (method == "Virman") ? 0 : 1;
                cmd.CommandText = """
                    INSERT INTO Payments (OrderId, Amount, Method, PaidAt, Uplaceno, DatumUplate)
                                         VALUES ($o, $amt, $m, $now, $upl, $datumUpl);
                                         SELECT last_insert_rowid();
                    """;
                cmd.Parameters.AddWithValue("$o", orderId);
                cmd.Parameters.AddWithValue("$amt", total);
                cmd.Parameters.AddWithValue("$m", method);
                cmd.Parameters.AddWithValue("$now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("$upl", uplaceno);
                cmd.Parameters.AddWithValue("$datumUpl", uplaceno == 1 ? DateTime.Now.ToString("yyyy-MM-dd") : (object)DBNull.Value);
                paymentId = DbEx.ScalarInt(cmd);
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Status becomes 'Placen' and Storniran is left as it is; StornoOrder later
                // requires exactly this status.
                cmd.CommandText = "UPDATE Orders SET Status='Placen', ClosedAt=$now WHERE OrderId=$id";
                cmd.Parameters.AddWithValue("$now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("$id", orderId);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The table becomes 'Rezervisan' if any of its reservations has Status 'Aktivna',
                // otherwise 'Slobodan'. This also runs for takeaway and delivery orders, on
                // whatever TableId they carry.
                cmd.CommandText = @"UPDATE RestaurantTables SET Status = CASE WHEN EXISTS
                    (SELECT 1 FROM Reservations WHERE TableId=$id AND Status='Aktivna') THEN 'Rezervisan' ELSE 'Slobodan' END
                    WHERE TableId=$id";
                cmd.Parameters.AddWithValue("$id", tableId);
                cmd.ExecuteNonQuery();
            }

            // Prodaja trgovačke robe → izlaz iz TKM.
            if (tkmIznosProdaje > 0)
            {
                // The sale is posted as a credit; StornoOrder posts the same kind of amount as a
                // debit with RefType 'Storno'.
                TkmRepository.Add(conn, tx, new TkmEntry
                {
                    EntryDate = DateTime.Now.ToString("yyyy-MM-dd"),
                    DocType = "Prodaja",
                    DocNumber = orderId.ToString(),
                    Description = $"Prodaja trgovačke robe — račun #{orderId}",
                    DebitMp = 0,
                    CreditMp = tkmIznosProdaje,
                    RefType = "Order",
                    RefId = orderId
                });
            }

            tx.Commit();

            // Fiskalizacija strogo nakon commit()-a, da njen neuspjeh ne može poništiti prodaju.
            var order = GetById(orderId);
            // GetById runs on a new connection after the commit, so it reads the committed paid
            // state with items. The Payment is built in memory from the values just inserted, not
            // read back.
            var payment = new Payment { PaymentId = paymentId, OrderId = orderId, Amount = total, Method = method };
            if (order != null)
                return RestoranPOS.Services.FiscalService.Fiskaliziraj(orderId, paymentId, order, payment, [.. order.Items]);
            return (true, null, null);
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // Stornira plaćeni račun: sastojci iz recepata se vraćaju na zalihu,
    // a prodaja trgovačke robe se poništava u TKM evidenciji.
    public static (bool ok, string? fiskalniStorno, string? greska) StornoOrder(int orderId, string? razlog)
    {
        // Checks run before the transaction, on separate connections: the order must exist, be
        // 'Placen', not already be storno, and have a payment. Each failed check throws
        // InvalidOperationException.
        var order = GetById(orderId);
        if (order == null) throw new InvalidOperationException("Račun nije nađen.");
        if (order.Status != "Placen") throw new InvalidOperationException("Samo naplaćen račun se može stornirati.");
        if (order.Storniran) throw new InvalidOperationException("Račun je već storniran.");

        var payment = PaymentRepository.GetByOrderId(orderId);
        if (payment == null) throw new InvalidOperationException("Plaćanje za ovaj račun nije nađeno.");

        using var conn = Database.GetConnection();
        using var tx = conn.BeginTransaction();
        try
        {
            double tkmIznosStorna = 0;
            // Loops over items loaded before the transaction began. ItemType and recipes are read
            // now, so a recipe changed since payment restores the current recipe amounts.
            foreach (var item in order.Items)
            {
                using (var tcmd = conn.CreateCommand())
                {
                    tcmd.Transaction = tx;
                    tcmd.CommandText = "SELECT COALESCE(ItemType,'GP') FROM MenuItems WHERE MenuItemId=$id";
                    tcmd.Parameters.AddWithValue("$id", item.MenuItemId);
                    // ExecuteScalar returns null for a missing menu item, and ?. turns that into a
                    // non-match.
                    if (tcmd.ExecuteScalar()?.ToString() == "Trgovacka roba")
                        tkmIznosStorna += item.Quantity * item.UnitPrice;
                }

                var recepti = new List<(int ingId, double recipeQty)>();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT IngredientId, Quantity FROM Recipes WHERE MenuItemId=$id";
                    cmd.Parameters.AddWithValue("$id", item.MenuItemId);
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        var ingId = DbEx.GetIntSafe(r, 0);
                        var recipeQty = DbEx.GetDoubleSafe(r, 1);
                        recepti.Add((ingId, recipeQty));
                    }
                }
                foreach (var (ingId, recipeQty) in recepti)
                {
                    // Example: a recipe using 0.2 of an ingredient on an item with quantity 3
                    // restores 0.6 through ReverseDeduction, with refType 'Storno'.
                    var restored = recipeQty * item.Quantity;
                    IngredientRepository.ReverseDeduction(conn, tx, ingId, restored,
                        DateTime.Now.ToString("yyyy-MM-dd"),
                        $"Storno računa #{orderId}", "Storno", refId: orderId);
                }
            }

            // Storno prodaje trgovačke robe = ulaz u TKM.
            if (tkmIznosStorna > 0)
            {
                // Computed the same way as the sale amount in PayAndClose, so for unchanged rows
                // this debit equals that credit.
                TkmRepository.Add(conn, tx, new TkmEntry
                {
                    EntryDate = DateTime.Now.ToString("yyyy-MM-dd"),
                    DocType = "Storno",
                    DocNumber = orderId.ToString(),
                    Description = $"Storno prodaje trgovačke robe — račun #{orderId}",
                    DebitMp = tkmIznosStorna,
                    CreditMp = 0,
                    RefType = "Storno",
                    RefId = orderId
                });
            }

            using var upd = conn.CreateCommand();
            upd.Transaction = tx;
            // Only the storno flag, date and note change, and Status stays 'Placen', so the
            // Storniran check above is what blocks a second storno. A null razlog is saved as an
            // empty string.
            upd.CommandText = "UPDATE Orders SET Storniran=1, StornoDate=$now, StornoNote=$note WHERE OrderId=$id";
            upd.Parameters.AddWithValue("$now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            upd.Parameters.AddWithValue("$note", razlog ?? "");
            upd.Parameters.AddWithValue("$id", orderId);
            upd.ExecuteNonQuery();

            // The order passed to Storniraj after the commit is the object read before this
            // update, so its Storniran is still false.
            tx.Commit();

            // Fiskalizacija storna strogo nakon commit()-a, da njen neuspjeh ne može poništiti storno u bazi.
            return RestoranPOS.Services.FiscalService.Storniraj(payment.PaymentId, order, payment, [.. order.Items]);
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

}
