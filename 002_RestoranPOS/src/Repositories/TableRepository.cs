/*
 * Data access for restaurant tables and for reservations. Reservations also drive the table's
 * Status field. Adding a reservation marks the table 'Rezervisan' unless it is 'Zauzet'. Finishing
 * or cancelling one ('Zavrsena' or 'Otkazana') moves a table that is not 'Zauzet' to 'Rezervisan'
 * if another 'Aktivna' reservation remains, otherwise to 'Slobodan'. Each call opens its own
 * connection, so a reservation write and the table status change that follows it do not share a
 * transaction.
 */
using Microsoft.Data.Sqlite;
using RestoranPOS.Models;
using RestoranPOS.Data;

namespace RestoranPOS.Repositories;

public static class TableRepository
{
    /// <summary>Vraća redovne stolove; virtuelni stolovi se vraćaju samo uz includeVirtual.</summary>
    public static List<RestaurantTable> GetAll(bool includeVirtual = false)
    {
        var list = new List<RestaurantTable>();
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // The LEFT JOIN keeps tables with no assigned user, and the name then falls back to ''.
        // The virtual-table filter is appended only when includeVirtual is false, and a NULL
        // IsVirtual counts as a regular table. Only constant fragments are concatenated here.
        cmd.CommandText = @"
                SELECT t.TableId, t.Name, t.Capacity, t.PosX, t.PosY, t.Status,
                       t.AssignedUserId, COALESCE(u.FullName, u.Username, ''), COALESCE(t.IsVirtual,0)
                FROM RestaurantTables t
                LEFT JOIN Users u ON u.UserId = t.AssignedUserId"
                + (includeVirtual ? "" : " WHERE COALESCE(t.IsVirtual,0) = 0")
                + " ORDER BY t.Name";
        using var r = cmd.ExecuteReader();
        // AssignedUserId is checked for NULL first so an unassigned table stays null. IsVirtual is
        // true only when the stored value is exactly 1.
        while (r.Read())
            list.Add(new RestaurantTable
            {
                TableId = DbEx.GetIntSafe(r, 0),
                Name = DbEx.GetStringSafe(r, 1),
                Capacity = DbEx.GetIntSafe(r, 2),
                PosX = DbEx.GetDoubleSafe(r, 3),
                PosY = DbEx.GetDoubleSafe(r, 4),
                Status = DbEx.GetStringSafe(r, 5),
                AssignedUserId = r.IsDBNull(6) ? null : DbEx.GetIntSafe(r, 6),
                AssignedUserName = DbEx.GetStringSafe(r, 7)
                , IsVirtual = DbEx.GetLongSafe(r, 8) == 1
            });
        return list;
    }

    /// <summary>ID virtuelnog stola po imenu.</summary>
    public static int GetVirtualTableId(string name)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // Matches only rows with IsVirtual = 1, so a regular table with the same name is ignored.
        // LIMIT 1 takes a single row if names repeat.
        cmd.CommandText = "SELECT TableId FROM RestaurantTables WHERE Name = $name AND IsVirtual = 1 LIMIT 1";
        cmd.Parameters.AddWithValue("$name", name);
        var result = cmd.ExecuteScalar();
        // ExecuteScalar returns null when no row matches, which is turned into an
        // InvalidOperationException instead of a default id.
        if (result is null) throw new InvalidOperationException($"Virtuelni sto '{name}' nije nađen - baza možda nije migrirana.");
        return Convert.ToInt32(result);
    }

    public static void SetAssignedUser(int tableId, int? userId)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE RestaurantTables SET AssignedUserId=$uid WHERE TableId=$id";
        // Passing a null userId binds DBNull, which clears the table's assignment.
        cmd.Parameters.AddWithValue("$uid", userId as object ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", tableId);
        cmd.ExecuteNonQuery();
    }

    public static int Add(RestaurantTable t)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // New tables always start as 'Slobodan'. The id comes from the trailing
        // last_insert_rowid(), which SQLite keeps per connection, so it is the row inserted just
        // above.
        cmd.CommandText = @"INSERT INTO RestaurantTables (Name, Capacity, PosX, PosY, Status)
                                 VALUES ($name, $cap, $x, $y, 'Slobodan');
                                 SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$name", t.Name);
        cmd.Parameters.AddWithValue("$cap", t.Capacity);
        cmd.Parameters.AddWithValue("$x", t.PosX);
        cmd.Parameters.AddWithValue("$y", t.PosY);
        return DbEx.ScalarInt(cmd);
    }

    public static void Update(RestaurantTable t)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // Only Name and Capacity change; position, status and assignment are left as they are.
        cmd.CommandText = "UPDATE RestaurantTables SET Name=$name, Capacity=$cap WHERE TableId=$id";
        cmd.Parameters.AddWithValue("$name", t.Name);
        cmd.Parameters.AddWithValue("$cap", t.Capacity);
        cmd.Parameters.AddWithValue("$id", t.TableId);
        cmd.ExecuteNonQuery();
    }

    public static void SetStatus(int tableId, string status)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // The status string is written as given, and an unknown tableId updates nothing.
        cmd.CommandText = "UPDATE RestaurantTables SET Status=$s WHERE TableId=$id";
        cmd.Parameters.AddWithValue("$s", status);
        cmd.Parameters.AddWithValue("$id", tableId);
        cmd.ExecuteNonQuery();
    }

    public static void Delete(int id)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM RestaurantTables WHERE TableId=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
}

public static class ReservationRepository
{
    public static List<Reservation> GetAll()
    {
        var result = new List<Reservation>();
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // The inner JOIN drops reservations whose table row no longer exists. Rows are sorted
        // descending by the stored ReservationTime value.
        cmd.CommandText = @"
                SELECT r.ReservationId, r.TableId, t.Name, r.GuestName, r.Phone, r.GuestCount, r.ReservationTime, r.Note, r.Status
                FROM Reservations r
                JOIN RestaurantTables t ON t.TableId = r.TableId
                ORDER BY r.ReservationTime DESC";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            result.Add(new Reservation
            {
                ReservationId = DbEx.GetIntSafe(r, 0),
                TableId = DbEx.GetIntSafe(r, 1),
                TableName = DbEx.GetStringSafe(r, 2),
                GuestName = DbEx.GetStringSafe(r, 3),
                Phone = r.IsDBNull(4) ? "" : DbEx.GetStringSafe(r, 4),
                GuestCount = DbEx.GetIntSafe(r, 5),
                ReservationTime = DbEx.GetStringSafe(r, 6),
                Note = r.IsDBNull(7) ? "" : DbEx.GetStringSafe(r, 7),
                Status = DbEx.GetStringSafe(r, 8)
            });
        return result;
    }

    public static int Add(Reservation res)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO Reservations (TableId, GuestName, Phone, GuestCount, ReservationTime, Note, Status)
                                 VALUES ($t, $g, $p, $c, $time, $note, 'Aktivna');
                                 SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$t", res.TableId);
        cmd.Parameters.AddWithValue("$g", res.GuestName);
        cmd.Parameters.AddWithValue("$p", res.Phone ?? "");
        cmd.Parameters.AddWithValue("$c", res.GuestCount);
        cmd.Parameters.AddWithValue("$time", res.ReservationTime);
        cmd.Parameters.AddWithValue("$note", res.Note ?? "");
        // The new id is read before the table status changes, which run afterwards on separate
        // connections. If they throw, the reservation row is already stored.
        int id = DbEx.ScalarInt(cmd);

        if (!JeZauzet(res.TableId)) TableRepository.SetStatus(res.TableId, "Rezervisan"); // gosti za stolom ostaju "Zauzet"
        return id;
    }

    public static void SetStatus(int reservationId, int tableId, string status)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Reservations SET Status=$s WHERE ReservationId=$id";
        cmd.Parameters.AddWithValue("$s", status);
        cmd.Parameters.AddWithValue("$id", reservationId);
        cmd.ExecuteNonQuery();

        // Zauzet sto ostaje zauzet; sa drugom aktivnom rezervacijom ostaje rezervisan.
        if ((status == "Zavrsena" || status == "Otkazana") && !JeZauzet(tableId))
        {
            // GetAll runs after the UPDATE above, so the reservation just closed no longer counts
            // as 'Aktivna'. For example, if a table has two active reservations and one is
            // cancelled, the remaining one keeps it 'Rezervisan'. Other statuses leave the table
            // untouched.
            TableRepository.SetStatus(tableId, GetAll().Any(r => r.TableId == tableId && r.Status == "Aktivna") ? "Rezervisan" : "Slobodan");
        }
    }

    /// <summary>
    /// Loads every table, virtual ones included, to check one id's status.
    /// </summary>
    private static bool JeZauzet(int tableId)
        => TableRepository.GetAll(true).Any(t => t.TableId == tableId && t.Status == "Zauzet");
}
