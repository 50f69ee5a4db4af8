/*
 * Static repositories that read and write suppliers, stock-count documents, menu categories, menu
 * items and recipes in a SQLite database, mapping rows to model objects through the DbEx read
 * helpers. Most methods open their own connection through Database.GetConnection and run
 * parameterized SQL. Recipe changes drive menu item cost: RecipeRepository.AddOrUpdate and Delete
 * both finish by calling MenuItemRepository.RecalculateCostPrice, which stores the sum of recipe
 * quantity times ingredient average purchase price. InventoryRepository.Commit writes a count
 * header, overwrites stock for differing lines and logs one movement per line tagged "Inventura"
 * with the header id, which GetLines reads back. AddTradeGood chains these, creating a menu item
 * and a 1:1 recipe from an ingredient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using RestoranPOS.Data;
using RestoranPOS.Models;

namespace RestoranPOS.Repositories
{
    /// <summary>
    /// CRUD over the Suppliers table, one connection per call.
    /// </summary>
    public static class SupplierRepository
    {
        public static List<Supplier> GetAll()
        {
            var list = new List<Supplier>();
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            // Ordering by Name returns suppliers alphabetically for display lists.
            cmd.CommandText = @"SELECT SupplierId, Name, Contact, Address, City, Jib, PdvNumber, Phone, Email, Note
                                FROM Suppliers ORDER BY Name";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Optional columns map SQL NULL to null, but Add and Update write "" in place of
                // null, so suppliers saved through this class come back with empty strings rather
                // than null.
                list.Add(new Supplier
                {
                    SupplierId = DbEx.GetIntSafe(r, 0),
                    Name = DbEx.GetStringSafe(r, 1),
                    Contact = r.IsDBNull(2) ? null : DbEx.GetStringSafe(r, 2),
                    Address = r.IsDBNull(3) ? null : DbEx.GetStringSafe(r, 3),
                    City = r.IsDBNull(4) ? null : DbEx.GetStringSafe(r, 4),
                    Jib = r.IsDBNull(5) ? null : DbEx.GetStringSafe(r, 5),
                    PdvNumber = r.IsDBNull(6) ? null : DbEx.GetStringSafe(r, 6),
                    Phone = r.IsDBNull(7) ? null : DbEx.GetStringSafe(r, 7),
                    Email = r.IsDBNull(8) ? null : DbEx.GetStringSafe(r, 8),
                    Note = r.IsDBNull(9) ? null : DbEx.GetStringSafe(r, 9),
                });
            }
            return list;
        }

        public static int Add(Supplier s)
        {
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            // The INSERT and SELECT last_insert_rowid() run as one command, so the only row
            // produced is the new SupplierId, which DbEx.ScalarInt returns to the caller.
            cmd.CommandText = @"INSERT INTO Suppliers (Name, Contact, Address, City, Jib, PdvNumber, Phone, Email, Note)
                                 VALUES ($name, $contact, $addr, $city, $jib, $pdv, $phone, $email, $note);
                                 SELECT last_insert_rowid();";
            // Name is passed as given; every other optional field falls back to "" when null.
            cmd.Parameters.AddWithValue("$name", s.Name);
            cmd.Parameters.AddWithValue("$contact", s.Contact ?? "");
            cmd.Parameters.AddWithValue("$addr", s.Address ?? "");
            cmd.Parameters.AddWithValue("$city", s.City ?? "");
            cmd.Parameters.AddWithValue("$jib", s.Jib ?? "");
            cmd.Parameters.AddWithValue("$pdv", s.PdvNumber ?? "");
            cmd.Parameters.AddWithValue("$phone", s.Phone ?? "");
            cmd.Parameters.AddWithValue("$email", s.Email ?? "");
            cmd.Parameters.AddWithValue("$note", s.Note ?? "");
            return DbEx.ScalarInt(cmd);
        }

        public static void Update(Supplier s)
        {
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            // Every column is overwritten from the object, so a caller must pass a fully loaded
            // Supplier; an unknown SupplierId matches no row and nothing changes, with no error
            // raised here.
            cmd.CommandText = @"UPDATE Suppliers SET Name=$name, Contact=$contact, Address=$addr,
                                        City=$city, Jib=$jib, PdvNumber=$pdv, Phone=$phone, Email=$email, Note=$note
                                WHERE SupplierId=$id";
            cmd.Parameters.AddWithValue("$name", s.Name);
            cmd.Parameters.AddWithValue("$contact", s.Contact ?? "");
            cmd.Parameters.AddWithValue("$addr", s.Address ?? "");
            cmd.Parameters.AddWithValue("$city", s.City ?? "");
            cmd.Parameters.AddWithValue("$jib", s.Jib ?? "");
            cmd.Parameters.AddWithValue("$pdv", s.PdvNumber ?? "");
            cmd.Parameters.AddWithValue("$phone", s.Phone ?? "");
            cmd.Parameters.AddWithValue("$email", s.Email ?? "");
            cmd.Parameters.AddWithValue("$note", s.Note ?? "");
            cmd.Parameters.AddWithValue("$id", s.SupplierId);
            cmd.ExecuteNonQuery();
        }

        public static void Delete(int id)
        {
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            // Only the Suppliers row is removed; no other table is touched by this method.
            cmd.CommandText = "DELETE FROM Suppliers WHERE SupplierId=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
    }

    public static class InventoryRepository
    {
        /// <summary>Sljedeći redni broj inventure.</summary>
        public static string GetNextDocNumber()
        {
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            // The next number is the current row count plus one, returned as text; with 4
            // inventories stored the result is "5".
            cmd.CommandText = "SELECT COUNT(*) FROM Inventories";
            return (DbEx.ScalarLong(cmd) + 1).ToString();
        }

        /// <summary>Učitava trenutne zalihe kao redove za unos popisa.</summary>
        public static List<InventoryLine> LoadLines(string? department, string? articleType)
            => IngredientRepository.GetAll(department, articleType).Select(i => new InventoryLine
            {
                IngredientId = i.IngredientId,
                Name = i.Name,
                Unit = i.Unit,
                UnitPrice = i.AvgPurchasePrice,
                ExpectedQty = i.CurrentStock,
                CountedQty = i.CurrentStock,
            }).ToList();

        /// <summary>Snima inventuru: za svaki red sa razlikom podešava zalihu i bilježi kretanje.</summary>
        public static int Commit(string? department, string? articleType, string? note,
                                  List<InventoryLine> lines)
        {
            // Only lines whose Difference exceeds 0.0001 in magnitude are applied, which ignores
            // floating-point noise such as 0.00005; when no line differs the header is still saved
            // but no stock or movement changes follow.
            var withDiff = lines.Where(l => Math.Abs(l.Difference) > 0.0001).ToList();
            using var conn = Database.GetConnection();
            // Header insert, stock updates and movement logging share one transaction so they are
            // committed or rolled back together.
            using var tx = conn.BeginTransaction();
            try
            {
                int id;
                using (var cmd = conn.CreateCommand())
                {
                    // Microsoft.Data.Sqlite requires each command on a connection with an open
                    // transaction to have that transaction assigned, otherwise execution throws.
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO Inventories (DocNumber, Date, Department, ArticleType, Note)
                                         VALUES ($num, $date, $dep, $type, $note);
                                         SELECT last_insert_rowid();";
                    // The number is computed from the rows present before this header is inserted.
                    cmd.Parameters.AddWithValue("$num", GetNextDocNumber());
                    cmd.Parameters.AddWithValue("$date", DateTime.Now.ToString("yyyy-MM-dd"));
                    // A null filter is stored as the fixed label string instead of NULL, so GetAll
                    // always returns text for these columns.
                    cmd.Parameters.AddWithValue("$dep", department ?? "Sva odjeljenja");
                    cmd.Parameters.AddWithValue("$type", articleType ?? "Sve vrste");
                    cmd.Parameters.AddWithValue("$note", note ?? "");
                    id = DbEx.ScalarInt(cmd);
                }

                // The movement date uses the same local yyyy-MM-dd format as the header date.
                string date = DateTime.Now.ToString("yyyy-MM-dd");
                foreach (var l in withDiff)
                {
                    using var upd = conn.CreateCommand();
                    upd.Transaction = tx;
                    // Stock is set to the counted quantity outright rather than adjusted by the
                    // difference.
                    upd.CommandText = "UPDATE Ingredients SET CurrentStock = $stock WHERE IngredientId = $id";
                    upd.Parameters.AddWithValue("$stock", l.CountedQty);
                    upd.Parameters.AddWithValue("$id", l.IngredientId);
                    upd.ExecuteNonQuery();

                    // A non-negative difference is logged as "Ulaz" and a negative one as "Izlaz",
                    // always with the absolute quantity; a difference of -2.5 becomes an "Izlaz"
                    // movement of 2.5. RefType "Inventura" and RefId id link the movement to this
                    // header for GetLines.
                    string type = l.Difference >= 0 ? "Ulaz" : "Izlaz";
                    IngredientRepository.LogMovement(conn, tx, l.IngredientId, type,
                        Math.Abs(l.Difference), l.UnitPrice, date,
                        $"Inventura br. {id}: {l.DifferenceLabel}", "Inventura", id);
                }

                tx.Commit();
                return id;
            }
            catch
            {
                // Any failure undoes all writes of this count, then the original exception is
                // rethrown unchanged.
                tx.Rollback();
                throw;
            }
        }

        public static List<InventoryDoc> GetAll()
        {
            var list = new List<InventoryDoc>();
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT InventoryId, DocNumber, Date, Department, ArticleType, Note
                                FROM Inventories ORDER BY date(Date) DESC, InventoryId DESC";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new InventoryDoc
                {
                    InventoryId = DbEx.GetIntSafe(r, 0),
                    DocNumber = DbEx.GetStringSafe(r, 1),
                    Date = DbEx.GetStringSafe(r, 2),
                    Department = DbEx.GetStringSafe(r, 3),
                    ArticleType = DbEx.GetStringSafe(r, 4),
                    Note = DbEx.GetStringSafe(r, 5),
                });
            return list;
        }

        public static List<StockMovement> GetLines(int inventoryId)
        {
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            // Returns the movements Commit logged for one count, so only ingredients that had a
            // difference appear; the inner JOIN also drops movements whose ingredient row no
            // longer exists.
            cmd.CommandText = @"
                SELECT sm.MovementId, sm.IngredientId, i.Name, i.Unit, sm.MovementDate,
                       sm.MovementType, sm.Quantity, sm.UnitPrice, COALESCE(sm.Note,'')
                FROM StockMovements sm
                JOIN Ingredients i ON i.IngredientId = sm.IngredientId
                WHERE sm.RefType = 'Inventura' AND sm.RefId = $id
                ORDER BY i.Name";
            cmd.Parameters.AddWithValue("$id", inventoryId);
            var list = new List<StockMovement>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new StockMovement
                {
                    MovementId = DbEx.GetIntSafe(r, 0),
                    IngredientId = DbEx.GetIntSafe(r, 1),
                    IngredientName = DbEx.GetStringSafe(r, 2),
                    Unit = DbEx.GetStringSafe(r, 3),
                    MovementDate = DbEx.GetStringSafe(r, 4),
                    MovementType = DbEx.GetStringSafe(r, 5),
                    Quantity = DbEx.GetDoubleSafe(r, 6),
                    UnitPrice = DbEx.GetDoubleSafe(r, 7),
                    Note = DbEx.GetStringSafe(r, 8),
                });
            return list;
        }
    }

    public static class CategoryRepository
    {
        /// <summary>
        /// Categories come back sorted by SortOrder then Name; in SQLite NULL sort orders come
        /// first in ascending order and are read as 0 by the COALESCE.
        /// </summary>
        public static List<Category> GetAll()
        {
            var list = new List<Category>();
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT CategoryId, Name, Color, ImagePath, COALESCE(SortOrder,0)
                                FROM Categories ORDER BY SortOrder, Name";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new Category
                {
                    CategoryId = DbEx.GetIntSafe(r, 0),
                    Name = DbEx.GetStringSafe(r, 1),
                    Color = DbEx.GetStringSafe(r, 2),
                    ImagePath = DbEx.GetStringSafe(r, 3),
                    SortOrder = DbEx.GetIntSafe(r, 4),
                });
            }
            return list;
        }

        public static int Add(Category category)
        {
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            // Same insert-then-last_insert_rowid pattern as suppliers; null Color and ImagePath
            // are stored as "".
            cmd.CommandText = @"INSERT INTO Categories (Name, Color, ImagePath, SortOrder)
                                 VALUES ($n, $c, $img, $sort);
                                 SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$n", category.Name);
            cmd.Parameters.AddWithValue("$c", category.Color ?? "");
            cmd.Parameters.AddWithValue("$img", category.ImagePath ?? "");
            cmd.Parameters.AddWithValue("$sort", category.SortOrder);
            return DbEx.ScalarInt(cmd);
        }

        /// <summary>
        /// Convenience overload that saves a category with only a name, leaving other fields at the
        /// model defaults.
        /// </summary>
        public static int Add(string name) => Add(new Category { Name = name });

        public static void Update(Category category)
        {
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            // Overwrites name, color, image and sort order together; an unknown CategoryId changes
            // nothing.
            cmd.CommandText = @"UPDATE Categories SET Name=$n, Color=$c, ImagePath=$img, SortOrder=$sort
                                WHERE CategoryId=$id";
            cmd.Parameters.AddWithValue("$n", category.Name);
            cmd.Parameters.AddWithValue("$c", category.Color ?? "");
            cmd.Parameters.AddWithValue("$img", category.ImagePath ?? "");
            cmd.Parameters.AddWithValue("$sort", category.SortOrder);
            cmd.Parameters.AddWithValue("$id", category.CategoryId);
            cmd.ExecuteNonQuery();
        }

        public static void Delete(int categoryId)
        {
            using var conn = Database.GetConnection();
            using (var cmd0 = conn.CreateCommand())
            {
                // Menu items in the category are first detached by setting CategoryId to NULL, so
                // they survive the delete and still appear in MenuItemRepository.GetAll through
                // its LEFT JOIN with an empty category name.
                cmd0.CommandText = "UPDATE MenuItems SET CategoryId = NULL WHERE CategoryId = $id";
                cmd0.Parameters.AddWithValue("$id", categoryId);
                cmd0.ExecuteNonQuery();
            }
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM Categories WHERE CategoryId=$id";
            cmd.Parameters.AddWithValue("$id", categoryId);
            cmd.ExecuteNonQuery();
        }
    }

    public static class MenuItemRepository
    {
        public static List<MenuItem> GetAll()
        {
            var list = new List<MenuItem>();
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            // The LEFT JOIN keeps items without a category; NULL ItemType reads as "GP" and other
            // optional text as "". Items are grouped by category sort order (0 when uncategorized)
            // and then by name.
            cmd.CommandText = @"
                SELECT m.MenuItemId, m.Name, m.CategoryId, COALESCE(c.Name,''), m.SellingPrice, m.CostPrice, m.IsActive, m.Department,
                       COALESCE(m.ItemType,'GP'), COALESCE(m.Code,''), COALESCE(m.ImagePath,''), COALESCE(m.Color,''),
                       COALESCE(c.Color,''), COALESCE(c.SortOrder,0)
                FROM MenuItems m
                LEFT JOIN Categories c ON c.CategoryId = m.CategoryId
                ORDER BY COALESCE(c.SortOrder,0), m.Name";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new MenuItem
                {
                    MenuItemId = DbEx.GetIntSafe(r, 0),
                    Name = DbEx.GetStringSafe(r, 1),
                    CategoryId = r.IsDBNull(2) ? null : DbEx.GetIntSafe(r, 2),
                    CategoryName = DbEx.GetStringSafe(r, 3),
                    SellingPrice = DbEx.GetDoubleSafe(r, 4),
                    CostPrice = DbEx.GetDoubleSafe(r, 5),
                    IsActive = DbEx.GetLongSafe(r, 6) == 1,
                    Department = DbEx.GetStringSafe(r, 7),
                    ItemType = DbEx.GetStringSafe(r, 8),
                    Code = DbEx.GetStringSafe(r, 9),
                    ImagePath = DbEx.GetStringSafe(r, 10),
                    Color = DbEx.GetStringSafe(r, 11),
                    CategoryColor = DbEx.GetStringSafe(r, 12),
                });
            }
            return list;
        }

        public static int Add(MenuItem item)
        {
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            // New items are always inserted with CostPrice 0 and IsActive 1 regardless of the
            // object's values; cost is filled in later by RecalculateCostPrice when a recipe line
            // is added.
            cmd.CommandText = @"INSERT INTO MenuItems (Name, CategoryId, SellingPrice, CostPrice, IsActive, Department, ItemType, Code, ImagePath, Color)
                                 VALUES ($name, $cat, $price, 0, 1, $dep, $itype, $code, $img, $color);
                                 SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$img", item.ImagePath ?? "");
            cmd.Parameters.AddWithValue("$color", item.Color ?? "");
            cmd.Parameters.AddWithValue("$dep", item.Department);
            cmd.Parameters.AddWithValue("$itype", item.ItemType);
            cmd.Parameters.AddWithValue("$code", item.Code ?? "");
            cmd.Parameters.AddWithValue("$name", item.Name);
            // A missing category is sent as DBNull so the column holds SQL NULL rather than 0.
            cmd.Parameters.AddWithValue("$cat", (object?)item.CategoryId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$price", item.SellingPrice);
            return DbEx.ScalarInt(cmd);
        }

        public static void Update(MenuItem item)
        {
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            // CostPrice is deliberately absent here; it is written only by RecalculateCostPrice.
            cmd.CommandText = @"UPDATE MenuItems SET Name=$name, CategoryId=$cat, SellingPrice=$price,
                                        IsActive=$active, Department=$dep, ItemType=$itype, Code=$code,
                                        ImagePath=$img, Color=$color
                                 WHERE MenuItemId=$id";
            cmd.Parameters.AddWithValue("$img", item.ImagePath ?? "");
            cmd.Parameters.AddWithValue("$color", item.Color ?? "");
            cmd.Parameters.AddWithValue("$dep", item.Department);
            cmd.Parameters.AddWithValue("$itype", item.ItemType);
            cmd.Parameters.AddWithValue("$code", item.Code ?? "");
            cmd.Parameters.AddWithValue("$name", item.Name);
            cmd.Parameters.AddWithValue("$cat", (object?)item.CategoryId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$price", item.SellingPrice);
            cmd.Parameters.AddWithValue("$active", item.IsActive ? 1 : 0);
            cmd.Parameters.AddWithValue("$id", item.MenuItemId);
            cmd.ExecuteNonQuery();
        }

        public static void Delete(int id)
        {
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            // Only the MenuItems row is removed; Recipes rows for this item are not touched by
            // this method.
            cmd.CommandText = "DELETE FROM MenuItems WHERE MenuItemId=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Dodaje artikal trgovačke robe kao jelo na meniju:
        /// prodajna cijena = MP cijena magacinskog artikla, recept = 1:1.
        /// </summary>
        public static int AddTradeGood(int ingredientId, int? categoryId)
        {
            // All ingredients are loaded without filters and searched in memory; an unknown id
            // raises ArgumentException before anything is written.
            var ing = IngredientRepository.GetAll(null, null)
                .FirstOrDefault(x => x.IngredientId == ingredientId)
                ?? throw new ArgumentException("Roba nije nađena.");

            // The menu item copies the ingredient's name, department and code, takes its MpPrice
            // as the selling price and is typed "Trgovacka roba".
            int id = Add(new MenuItem
            {
                Name = ing.Name,
                CategoryId = categoryId,
                SellingPrice = ing.MpPrice,
                Department = ing.Department,
                ItemType = "Trgovacka roba",
                Code = ing.Code,
            });
            // A recipe quantity of 1 ties each sale to one unit of the ingredient; AddOrUpdate
            // also recalculates cost, so CostPrice becomes the ingredient's average purchase
            // price.
            RecipeRepository.AddOrUpdate(id, ingredientId, 1);
            return id;
        }

        /// <summary>Ponovo izračunava trošak jela iz aktuelnih cijena sirovina.</summary>
        public static double RecalculateCostPrice(int menuItemId)
        {
            // Cost is the sum of recipe quantity times average purchase price; 0.2 kg at 10 plus
            // 0.05 kg at 40 gives 2 + 2 = 4. An item with no recipe rows is stored with cost 0.
            double cost = 0;
            using (var conn = Database.GetConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                    SELECT r.Quantity, i.AvgPurchasePrice
                    FROM Recipes r
                    JOIN Ingredients i ON i.IngredientId = r.IngredientId
                    WHERE r.MenuItemId = $id";
                    cmd.Parameters.AddWithValue("$id", menuItemId);
                    // The reader lives inside this inner block, so it is closed before the UPDATE
                    // runs on the same connection.
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                        cost += DbEx.GetDoubleSafe(r, 0) * DbEx.GetDoubleSafe(r, 1);
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE MenuItems SET CostPrice = $cost WHERE MenuItemId = $id";
                    cmd.Parameters.AddWithValue("$cost", cost);
                    cmd.Parameters.AddWithValue("$id", menuItemId);
                    cmd.ExecuteNonQuery();
                }
            }
            return cost;
        }
    }

    public static class RecipeRepository
    {
        public static List<Recipe> GetForMenuItem(int menuItemId)
        {
            var list = new List<Recipe>();
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT r.RecipeId, r.MenuItemId, r.IngredientId, i.Name, i.Unit, r.Quantity, i.AvgPurchasePrice
                FROM Recipes r
                JOIN Ingredients i ON i.IngredientId = r.IngredientId
                WHERE r.MenuItemId = $id
                ORDER BY i.Name";
            cmd.Parameters.AddWithValue("$id", menuItemId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new Recipe
                {
                    RecipeId = DbEx.GetIntSafe(r, 0),
                    MenuItemId = DbEx.GetIntSafe(r, 1),
                    IngredientId = DbEx.GetIntSafe(r, 2),
                    IngredientName = DbEx.GetStringSafe(r, 3),
                    Unit = DbEx.GetStringSafe(r, 4),
                    Quantity = DbEx.GetDoubleSafe(r, 5),
                    IngredientPrice = DbEx.GetDoubleSafe(r, 6),
                });
            }
            return list;
        }

        /// <summary>
        /// Keeps at most one recipe row per menu item and ingredient: an existing row's quantity is
        /// replaced, not added to, so calls with 0.1 and then 0.3 leave 0.3.
        /// </summary>
        public static void AddOrUpdate(int menuItemId, int ingredientId, double quantity)
        {
            using var conn = Database.GetConnection();
            int existing = 0;
            using (var check = conn.CreateCommand())
            {
                check.CommandText = "SELECT RecipeId FROM Recipes WHERE MenuItemId=$m AND IngredientId=$i LIMIT 1";
                check.Parameters.AddWithValue("$m", menuItemId);
                check.Parameters.AddWithValue("$i", ingredientId);
                object? r = check.ExecuteScalar();
                // ExecuteScalar gives null when no row matches, leaving existing at 0, which
                // selects the INSERT branch below.
                if (r != null && r != DBNull.Value)
                    existing = Convert.ToInt32(r);
            }

            using (var cmd = conn.CreateCommand())
            {
                if (existing > 0)
                {
                    cmd.CommandText = "UPDATE Recipes SET Quantity=$q WHERE RecipeId=$id";
                    cmd.Parameters.AddWithValue("$q", quantity);
                    cmd.Parameters.AddWithValue("$id", existing);
                }
                else
                {
                    cmd.CommandText = "INSERT INTO Recipes (MenuItemId, IngredientId, Quantity) VALUES ($m, $i, $q)";
                    cmd.Parameters.AddWithValue("$m", menuItemId);
                    cmd.Parameters.AddWithValue("$i", ingredientId);
                    cmd.Parameters.AddWithValue("$q", quantity);
                }
                cmd.ExecuteNonQuery();
            }
            // Cost is recalculated after every recipe change; RecalculateCostPrice opens its own
            // connection once this command has finished.
            MenuItemRepository.RecalculateCostPrice(menuItemId);
        }

        public static void Delete(int recipeId, int menuItemId)
        {
            using var conn = Database.GetConnection();
            using var cmd = conn.CreateCommand();
            // The row is deleted by RecipeId alone; menuItemId is needed only to recalculate that
            // item's cost afterwards.
            cmd.CommandText = "DELETE FROM Recipes WHERE RecipeId=$id";
            cmd.Parameters.AddWithValue("$id", recipeId);
            cmd.ExecuteNonQuery();
            MenuItemRepository.RecalculateCostPrice(menuItemId);
        }
    }
}
