/*
 * Keeps the Ingredients stock table and its StockMovements ledger in step. Plain CRUD methods open
 * their own connection per call. The stock methods (ReceiveStock, DeductStock, ReverseDeduction)
 * take a caller's connection and optional transaction, so several changes can commit together.
 * Each one reads the row, writes CurrentStock (and, on receipt, AvgPurchasePrice), then appends a
 * movement through LogMovement. Ledger readers rebuild balances by counting 'Ulaz' rows as
 * positive and every other movement type as negative.
 */
using Microsoft.Data.Sqlite;
using RestoranPOS.Data;
using RestoranPOS.Models;

namespace RestoranPOS.Repositories;

public static class IngredientRepository
{
    /// <summary>
    /// Returns ingredients sorted by ArticleType, then Name. Each non-null argument adds one AND
    /// condition; with both null, every row comes back.
    /// </summary>
    public static List<Ingredient> GetAll(string? department = null, string? articleType = null)
    {
        var rows = new List<Ingredient>();
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        var where = new List<string>();
        // The WHERE text is built only from these fixed fragments. Filter values are always bound
        // as parameters, never spliced into the SQL.
        if (department != null) where.Add("Department = $dep");
        if (articleType != null) where.Add("ArticleType = $type");
        cmd.CommandText = $@"SELECT IngredientId, Name, Unit, CurrentStock, AvgPurchasePrice, MinStock, Department,
                                       ArticleType, Code, Barcode, VatRate, RucPercent, MpPrice, VatRateId
                                FROM Ingredients{(where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", where))} ORDER BY ArticleType, Name";
        // Parameters are added only for conditions that were put into the WHERE list, so
        // placeholders and bindings always match.
        if (department != null) cmd.Parameters.AddWithValue("$dep", department);
        if (articleType != null) cmd.Parameters.AddWithValue("$type", articleType);
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(new Ingredient
        {
            IngredientId = DbEx.GetIntSafe(r, 0), Name = DbEx.GetStringSafe(r, 1), Unit = DbEx.GetStringSafe(r, 2),
            CurrentStock = DbEx.GetDoubleSafe(r, 3), AvgPurchasePrice = DbEx.GetDoubleSafe(r, 4),
            MinStock = DbEx.GetDoubleSafe(r, 5), Department = DbEx.GetStringSafe(r, 6),
            ArticleType = DbEx.GetStringSafe(r, 7),
            Code = r.IsDBNull(8) ? "" : DbEx.GetStringSafe(r, 8),
            Barcode = r.IsDBNull(9) ? "" : DbEx.GetStringSafe(r, 9),
            VatRate = DbEx.GetDoubleSafe(r, 10),
            RucPercent = DbEx.GetDoubleSafe(r, 11),
            MpPrice = DbEx.GetDoubleSafe(r, 12),
            VatRateId = r.IsDBNull(13) ? null : DbEx.GetIntSafe(r, 13),
        });
        return rows;
    }

    /// <summary>
    /// Inserts the row and returns its new IngredientId. The INSERT and last_insert_rowid() run in
    /// one command on the same connection, so the scalar read is the id of this insert.
    /// </summary>
    public static int Add(Ingredient ing)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO Ingredients (Name, Unit, CurrentStock, AvgPurchasePrice, MinStock, Department,
                                                          ArticleType, Code, Barcode, VatRate, RucPercent, MpPrice, VatRateId)
                                 VALUES ($name, $unit, $stock, $price, $min, $dep,
                                         $type, $code, $barcode, $vat, $ruc, $mp, $vatid);
                                 SELECT last_insert_rowid();";
        // Parameters are bound by name, so the order here need not follow the placeholder order in
        // the SQL.
        cmd.Parameters.AddWithValue("$type", ing.ArticleType);
        cmd.Parameters.AddWithValue("$code", ing.Code ?? "");
        cmd.Parameters.AddWithValue("$barcode", ing.Barcode ?? "");
        cmd.Parameters.AddWithValue("$vat", ing.VatRate);
        cmd.Parameters.AddWithValue("$ruc", ing.RucPercent);
        cmd.Parameters.AddWithValue("$mp", ing.MpPrice);
        // A null VatRateId is stored as SQL NULL rather than 0, keeping "no rate linked" distinct
        // from a real id.
        cmd.Parameters.AddWithValue("$vatid", (object?)ing.VatRateId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$name", ing.Name);
        cmd.Parameters.AddWithValue("$unit", ing.Unit);
        cmd.Parameters.AddWithValue("$stock", ing.CurrentStock);
        cmd.Parameters.AddWithValue("$price", ing.AvgPurchasePrice);
        cmd.Parameters.AddWithValue("$min", ing.MinStock);
        cmd.Parameters.AddWithValue("$dep", ing.Department);
        return DbEx.ScalarInt(cmd);
    }

    /// <summary>
    /// Rewrites descriptive and pricing columns only. CurrentStock and AvgPurchasePrice are left
    /// alone; they change only through the stock methods, which also write a ledger row.
    /// </summary>
    public static void Update(Ingredient ing)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE Ingredients SET Name=$name, Unit=$unit, MinStock=$min, Department=$dep,
                                       ArticleType=$type, Code=$code, Barcode=$barcode,
                                       VatRate=$vat, RucPercent=$ruc, MpPrice=$mp, VatRateId=$vatid
                                WHERE IngredientId=$id";
        cmd.Parameters.AddWithValue("$type", ing.ArticleType);
        cmd.Parameters.AddWithValue("$code", ing.Code ?? "");
        cmd.Parameters.AddWithValue("$barcode", ing.Barcode ?? "");
        cmd.Parameters.AddWithValue("$vat", ing.VatRate);
        cmd.Parameters.AddWithValue("$ruc", ing.RucPercent);
        cmd.Parameters.AddWithValue("$mp", ing.MpPrice);
        cmd.Parameters.AddWithValue("$vatid", (object?)ing.VatRateId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$name", ing.Name);
        cmd.Parameters.AddWithValue("$unit", ing.Unit);
        cmd.Parameters.AddWithValue("$min", ing.MinStock);
        cmd.Parameters.AddWithValue("$dep", ing.Department);
        cmd.Parameters.AddWithValue("$id", ing.IngredientId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes only the Ingredients row. StockMovements rows for this id are not touched here.
    /// </summary>
    public static void Delete(int id)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Ingredients WHERE IngredientId=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Appends one ledger row. It does not change CurrentStock, so callers must update stock
    /// themselves and pass the same connection and transaction, so both writes commit or roll back
    /// together.
    /// </summary>
    public static void LogMovement(SqliteConnection conn, SqliteTransaction? tx,
        int ingredientId, string movementType, double quantity, double unitPrice, string date,
        string? note = null, string? refType = null, int? refId = null)
    {
        using var cmd = conn.CreateCommand();
        // The transaction is attached only when one is given; otherwise the insert commits on its
        // own.
        if (tx != null) cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO StockMovements (IngredientId, MovementDate, MovementType, Quantity, UnitPrice, Note, RefType, RefId)
                                 VALUES ($ing, $date, $type, $qty, $price, $note, $reftype, $refid)";
        // Null refType and refId are stored as SQL NULL. Readers turn them back into '' and 0 with
        // COALESCE.
        cmd.Parameters.AddWithValue("$reftype", (object?)refType ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$refid", (object?)refId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ing", ingredientId);
        cmd.Parameters.AddWithValue("$date", date);
        cmd.Parameters.AddWithValue("$type", movementType);
        cmd.Parameters.AddWithValue("$qty", quantity);
        cmd.Parameters.AddWithValue("$price", unitPrice);
        cmd.Parameters.AddWithValue("$note", note ?? "");
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Books a purchase into stock and recomputes the moving average price. If the ingredient row
    /// does not exist, it returns before any update or ledger entry.
    /// </summary>
    public static void ReceiveStock(SqliteConnection conn, SqliteTransaction? tx,
        int ingredientId, double quantity, double unitPrice, string date,
        string? note = null, string? refType = null, int? refId = null)
    {
        double oldStock, oldPrice;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT CurrentStock, AvgPurchasePrice FROM Ingredients WHERE IngredientId=$id";
            cmd.Parameters.AddWithValue("$id", ingredientId);
            using var r = cmd.ExecuteReader();
            // The reader is disposed at the end of this block, before the UPDATE below runs on the
            // same connection.
            if (!r.Read()) return;
            oldStock = DbEx.GetDoubleSafe(r, 0);
            oldPrice = DbEx.GetDoubleSafe(r, 1);
        }

        // Zaliha u minusu je već prodata po staroj cijeni: u prosjek ulazi samo zaliha iznad nule.
        double oldValue = Math.Max(oldStock, 0) * oldPrice;
        // Worked example: stock 5 at 100, receive 5 at 120 gives (500 + 600) / 10 = 110. With
        // stock -2 at 100 and the same receipt, old value is 0 and valued quantity is 10, so the
        // average is 120 while stock becomes 8.
        double newValue = quantity * unitPrice;
        double newTotal = oldStock + quantity;
        double valuedQty = Math.Max(oldStock, 0) + quantity;
        // Valued quantity is zero only when stock was at or below zero and the quantity received
        // is zero. The average is then set to 0 instead of dividing by zero.
        double newAvgPrice = valuedQty == 0 ? 0 : (oldValue + newValue) / valuedQty;

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"UPDATE Ingredients SET CurrentStock=$stock, AvgPurchasePrice=$price WHERE IngredientId=$id";
            cmd.Parameters.AddWithValue("$stock", newTotal);
            cmd.Parameters.AddWithValue("$price", newAvgPrice);
            cmd.Parameters.AddWithValue("$id", ingredientId);
            cmd.ExecuteNonQuery();
        }

        // The receipt is logged at the actual purchase price, not the new average.
        LogMovement(conn, tx, ingredientId, "Ulaz", quantity, unitPrice, date, note, refType, refId);
    }

    /// <summary>
    /// Overwrites only the four pricing columns. Stock and average purchase price are left
    /// unchanged.
    /// </summary>
    public static void UpdatePricing(SqliteConnection conn, SqliteTransaction? tx,
        int ingredientId, double rucPercent, double vatRate, double mpPrice, int? vatRateId = null)
    {
        using var cmd = conn.CreateCommand();
        if (tx != null) cmd.Transaction = tx;
        cmd.CommandText = @"UPDATE Ingredients SET RucPercent=$ruc, VatRate=$vat, MpPrice=$mp, VatRateId=$vatid
                                WHERE IngredientId=$id";
        cmd.Parameters.AddWithValue("$ruc", rucPercent);
        cmd.Parameters.AddWithValue("$vat", vatRate);
        cmd.Parameters.AddWithValue("$mp", mpPrice);
        cmd.Parameters.AddWithValue("$vatid", (object?)vatRateId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", ingredientId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes quantity from stock without checking availability, so stock can go negative. The
    /// ledger row is priced at the current average purchase price, read before the update.
    /// </summary>
    public static void DeductStock(SqliteConnection conn, SqliteTransaction? tx,
        int ingredientId, double quantity, string date, string? note = null,
        string? refType = null, int? refId = null)
    {
        double avgPrice = 0;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT AvgPurchasePrice FROM Ingredients WHERE IngredientId=$id";
            cmd.Parameters.AddWithValue("$id", ingredientId);
            var o = cmd.ExecuteScalar();
            // When no row matches, ExecuteScalar returns null and the movement is logged at price
            // 0.
            if (o != null) avgPrice = Convert.ToDouble(o);
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // The subtraction is done in SQL, so it applies to the stored value at execution time
            // rather than to a value read earlier.
            cmd.CommandText = "UPDATE Ingredients SET CurrentStock = CurrentStock - $qty WHERE IngredientId=$id";
            cmd.Parameters.AddWithValue("$qty", quantity);
            cmd.Parameters.AddWithValue("$id", ingredientId);
            cmd.ExecuteNonQuery();
        }

        LogMovement(conn, tx, ingredientId, "Izlaz", quantity, avgPrice, date, note, refType, refId);
    }

    /// <summary>Poništava prethodni izlaz —
    /// vraća količinu nazad u zalihu i beleži ulaz.</summary>
    public static void ReverseDeduction(SqliteConnection conn, SqliteTransaction? tx,
        int ingredientId, double quantity, string date, string? note = null,
        string? refType = null, int? refId = null)
    {
        // Mirrors DeductStock with the opposite sign. The returned quantity is valued at the
        // current average and does not change AvgPurchasePrice, unlike ReceiveStock.
        double avgPrice = 0;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT AvgPurchasePrice FROM Ingredients WHERE IngredientId=$id";
            cmd.Parameters.AddWithValue("$id", ingredientId);
            var o = cmd.ExecuteScalar();
            if (o != null) avgPrice = Convert.ToDouble(o);
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // The addition is done in SQL, so it applies to the stored value at execution time.
            cmd.CommandText = "UPDATE Ingredients SET CurrentStock = CurrentStock + $qty WHERE IngredientId=$id";
            cmd.Parameters.AddWithValue("$qty", quantity);
            cmd.Parameters.AddWithValue("$id", ingredientId);
            cmd.ExecuteNonQuery();
        }

        // Logged as 'Ulaz', so ledger sums treat a reversal the same as any receipt.
        LogMovement(conn, tx, ingredientId, "Ulaz", quantity, avgPrice, date, note, refType, refId);
    }

    /// <summary>
    /// Writes off spoiled or lost stock in its own transaction. The quantity is capped at what is
    /// on hand.
    /// </summary>
    public static void WriteOff(int ingredientId, double quantity, string reason)
    {
        using var conn = Database.GetConnection();
        using var tx = conn.BeginTransaction();
        // Reads the ingredient through GetAll, which opens a separate connection, to learn current
        // stock.
        var ing = GetAll().Find(i => i.IngredientId == ingredientId);
        if (ing == null) { tx.Rollback(); return; }
        // Worked example: stock 3 and a request of 5 gives quantity 3. Stock -1 gives max(0, -1) =
        // 0, which the next check rejects.
        if (quantity > ing.CurrentStock) quantity = Math.Max(0, ing.CurrentStock);
        // Zero or negative quantities, and items with no stock left, roll back without writing
        // anything.
        if (quantity <= 0) { tx.Rollback(); return; }

        DeductStock(conn, tx, ingredientId, quantity,
            DateTime.Now.ToString("yyyy-MM-dd"), "Otpis: " + reason, "Otpis");
        tx.Commit();
    }

    /// <summary>
    /// Books surplus stock found on hand. It goes through ReverseDeduction, so the extra quantity
    /// is valued at the current average and the average does not change. No upper limit or
    /// existence check is applied.
    /// </summary>
    public static void AddSurplus(int ingredientId, double quantity, string reason)
    {
        using var conn = Database.GetConnection();
        using var tx = conn.BeginTransaction();
        ReverseDeduction(conn, tx, ingredientId, quantity,
            DateTime.Now.ToString("yyyy-MM-dd"), "Višak: " + reason, "Visak");
        tx.Commit();
    }

    /// <summary>
    /// Sets stock to a counted value and logs the difference as one movement at the current average
    /// price. The ledger sum and CurrentStock then move by the same amount.
    /// </summary>
    public static void AdjustStock(int ingredientId, double actualStock, string note)
    {
        using var conn = Database.GetConnection();
        using var tx = conn.BeginTransaction();
        double currentStock = 0, avgPrice = 0;
        using (var c = conn.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "SELECT CurrentStock, AvgPurchasePrice FROM Ingredients WHERE IngredientId=$id";
            c.Parameters.AddWithValue("$id", ingredientId);
            using var r = c.ExecuteReader();
            // If no row is found, current stock and price stay 0. The difference is then the whole
            // counted amount.
            if (r.Read()) { currentStock = DbEx.GetDoubleSafe(r, 0); avgPrice = DbEx.GetDoubleSafe(r, 1); }
        }

        // Worked example: stored 12, counted 9 gives diff -3, logged as 'Izlaz' 3. Stored 4,
        // counted 6 gives 'Ulaz' 2.
        double diff = actualStock - currentStock;

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE Ingredients SET CurrentStock=$stock WHERE IngredientId=$id";
            cmd.Parameters.AddWithValue("$stock", actualStock);
            cmd.Parameters.AddWithValue("$id", ingredientId);
            cmd.ExecuteNonQuery();
        }

        string date = DateTime.Now.ToString("yyyy-MM-dd");
        // A zero difference is still logged, as an 'Ulaz' of 0. RefType is "Popis" and RefId is
        // the ingredient id.
        LogMovement(conn, tx, ingredientId, diff >= 0 ? "Ulaz" : "Izlaz",
            Math.Abs(diff), avgPrice, date, "Popis: " + note, "Popis", ingredientId);
        tx.Commit();
    }

    /// <summary>
    /// Provera dostupnosti zaliha za listu sirovina koja se planira potrositi.
    /// Vraća listu opisa sirovina kojima nema dovoljno zalihe (prazna ako je sve ok ili
    /// kad je dozvoljen minus).
    /// </summary>
    public static List<string> ProveriDovoljnostZalihe(Dictionary<int, double> potrebnoPoSirovini)
    {
        var problemi = new List<string>();
        // When the setting equals "1", which is also the default passed here, no check is made and
        // the list is empty.
        if (SettingsRepository.Get("dozvoli_minus_zalihu", "1") == "1") return problemi;
        // An empty request skips the GetAll query.
        if (potrebnoPoSirovini.Count == 0) return problemi;

        var svi = GetAll();
        foreach (var (ingredientId, potrebno) in potrebnoPoSirovini)
        {
            // Ids that match no ingredient are skipped and never reported.
            var ing = svi.Find(i => i.IngredientId == ingredientId);
            // The 0.0001 tolerance absorbs floating-point rounding. With need 2.5, stock 2.49995
            // passes, while stock 2.4 is reported.
            if (ing != null && ing.CurrentStock < potrebno - 0.0001)
                problemi.Add($"{ing.Name}: potrebno {potrebno:0.###} {ing.Unit}, na stanju {ing.CurrentStock:0.###} {ing.Unit}");
        }
        return problemi;
    }

    /// <summary>
    /// Returns ledger rows joined to their ingredient, newest first, with MovementId breaking ties
    /// within the same date.
    /// </summary>
    public static List<StockMovement> GetMovements(string dateFrom, string dateTo, string? department = null)
    {
        var rows = new List<StockMovement>();
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $@"
                SELECT sm.MovementId, sm.IngredientId, i.Name, i.Unit, sm.MovementDate,
                       sm.MovementType, sm.Quantity, sm.UnitPrice, sm.Note,
                       COALESCE(sm.RefType,''), COALESCE(sm.RefId,0)
                FROM StockMovements sm
                JOIN Ingredients i ON i.IngredientId = sm.IngredientId
                WHERE date(sm.MovementDate) BETWEEN date($from) AND date($to){(department == null ? "" : " AND i.Department = $dep")}
                ORDER BY sm.MovementDate DESC, sm.MovementId DESC";
        cmd.Parameters.AddWithValue("$from", dateFrom);
        cmd.Parameters.AddWithValue("$to", dateTo);
        if (department != null) cmd.Parameters.AddWithValue("$dep", department);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            rows.Add(new StockMovement
            {
                MovementId = DbEx.GetIntSafe(r, 0), IngredientId = DbEx.GetIntSafe(r, 1),
                IngredientName = DbEx.GetStringSafe(r, 2), Unit = DbEx.GetStringSafe(r, 3),
                MovementDate = DbEx.GetStringSafe(r, 4), MovementType = DbEx.GetStringSafe(r, 5),
                Quantity = DbEx.GetDoubleSafe(r, 6), UnitPrice = DbEx.GetDoubleSafe(r, 7),
                Note = r.IsDBNull(8) ? "" : DbEx.GetStringSafe(r, 8),
                RefType = DbEx.GetStringSafe(r, 9), RefId = DbEx.GetIntSafe(r, 10),
            });
        }
        return rows;
    }

    /// <summary>Lična kartica robe: početno stanje + hronološki spisak promena sa tekućim stanjem.</summary>
    public static (double PocetnoStanje, List<StockMovement> Promene) GetArticleCard(int ingredientId, string dateFrom, string dateTo)
    {
        using var conn = Database.GetConnection();

        double pocetno;
        using (var cmd = conn.CreateCommand())
        {
            // Every movement before dateFrom is summed: 'Ulaz' is positive, any other type is
            // negative. No earlier rows gives 0. Example: earlier Ulaz 20 and Izlaz 8 give an
            // opening balance of 12.
            cmd.CommandText = @"SELECT COALESCE(SUM(CASE WHEN MovementType='Ulaz' THEN Quantity ELSE -Quantity END), 0)
                                    FROM StockMovements
                                    WHERE IngredientId = $id AND date(MovementDate) < date($from)";
            cmd.Parameters.AddWithValue("$id", ingredientId);
            cmd.Parameters.AddWithValue("$from", dateFrom);
            pocetno = DbEx.ScalarDouble(cmd);
        }

        var lista = new List<StockMovement>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"
                    SELECT sm.MovementId, sm.IngredientId, i.Name, i.Unit, sm.MovementDate,
                           sm.MovementType, sm.Quantity, sm.UnitPrice, COALESCE(sm.Note,''),
                           COALESCE(sm.RefType,''), COALESCE(sm.RefId,0)
                    FROM StockMovements sm
                    JOIN Ingredients i ON i.IngredientId = sm.IngredientId
                    WHERE sm.IngredientId = $id
                      AND date(sm.MovementDate) BETWEEN date($from) AND date($to)
                    ORDER BY date(sm.MovementDate), sm.MovementId";
            cmd.Parameters.AddWithValue("$id", ingredientId);
            cmd.Parameters.AddWithValue("$from", dateFrom);
            cmd.Parameters.AddWithValue("$to", dateTo);
            using var r = cmd.ExecuteReader();
            double balans = pocetno;
            while (r.Read())
            {
                var m = new StockMovement
                {
                    MovementId = DbEx.GetIntSafe(r, 0), IngredientId = DbEx.GetIntSafe(r, 1),
                    IngredientName = DbEx.GetStringSafe(r, 2), Unit = DbEx.GetStringSafe(r, 3),
                    MovementDate = DbEx.GetStringSafe(r, 4), MovementType = DbEx.GetStringSafe(r, 5),
                    Quantity = DbEx.GetDoubleSafe(r, 6), UnitPrice = DbEx.GetDoubleSafe(r, 7),
                    Note = DbEx.GetStringSafe(r, 8), RefType = DbEx.GetStringSafe(r, 9), RefId = DbEx.GetIntSafe(r, 10),
                };
                // Each row stores the balance after its own movement, starting from the opening
                // balance, so the last row shows the balance at dateTo.
                balans += m.SignedQuantity;
                m.RunningBalance = balans;
                lista.Add(m);
            }
        }

        return (pocetno, lista);
    }

    /// <summary>
    /// Returns null when no row matches. Code and Barcode NULLs are turned into '' in SQL rather
    /// than through IsDBNull checks.
    /// </summary>
    public static Ingredient? GetById(int ingredientId)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT IngredientId, Name, Unit, CurrentStock, AvgPurchasePrice, MinStock, Department,
                                       ArticleType, COALESCE(Code,''), COALESCE(Barcode,''), VatRate, RucPercent, MpPrice, VatRateId
                                FROM Ingredients WHERE IngredientId = $id";
        cmd.Parameters.AddWithValue("$id", ingredientId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new Ingredient
        {
            IngredientId = DbEx.GetIntSafe(r, 0), Name = DbEx.GetStringSafe(r, 1), Unit = DbEx.GetStringSafe(r, 2),
            CurrentStock = DbEx.GetDoubleSafe(r, 3), AvgPurchasePrice = DbEx.GetDoubleSafe(r, 4),
            MinStock = DbEx.GetDoubleSafe(r, 5), Department = DbEx.GetStringSafe(r, 6),
            ArticleType = DbEx.GetStringSafe(r, 7),
            Code = DbEx.GetStringSafe(r, 8),
            Barcode = DbEx.GetStringSafe(r, 9),
            VatRate = DbEx.GetDoubleSafe(r, 10),
            RucPercent = DbEx.GetDoubleSafe(r, 11),
            MpPrice = DbEx.GetDoubleSafe(r, 12),
            VatRateId = r.IsDBNull(13) ? null : DbEx.GetIntSafe(r, 13),
        };
    }

    /// <summary>
    /// Postavlja stanje artikla prema stvarnom zbiru hronologije (StockMovements).
    /// </summary>
    public static void RecalculateStockFromMovements(SqliteConnection conn, SqliteTransaction? tx, int ingredientId)
    {
        double stanje;
        using (var cmd = conn.CreateCommand())
        {
            if (tx != null) cmd.Transaction = tx;
            // The sign rule is the same as in GetArticleCard: only 'Ulaz' adds; every other type
            // subtracts. An ingredient with no movements is set to 0.
            cmd.CommandText = @"SELECT COALESCE(SUM(CASE WHEN MovementType='Ulaz' THEN Quantity ELSE -Quantity END), 0)
                                    FROM StockMovements WHERE IngredientId = $id";
            cmd.Parameters.AddWithValue("$id", ingredientId);
            stanje = DbEx.ScalarDouble(cmd);
        }

        using (var cmd = conn.CreateCommand())
        {
            if (tx != null) cmd.Transaction = tx;
            // Only CurrentStock is rewritten. AvgPurchasePrice keeps whatever value it had.
            cmd.CommandText = "UPDATE Ingredients SET CurrentStock = $stock WHERE IngredientId = $id";
            cmd.Parameters.AddWithValue("$stock", stanje);
            cmd.Parameters.AddWithValue("$id", ingredientId);
            cmd.ExecuteNonQuery();
        }
    }
}
