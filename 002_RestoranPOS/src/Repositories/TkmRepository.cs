/*
 * Writes and reads TkmEntries rows with a debit and credit amount each. One Add works on a
 * connection and optional transaction owned by the caller, so entries can be written alongside
 * other work; the other opens its own connection. GetEntries first computes the opening balance of
 * everything before the range, then adds debit minus credit entry by entry to fill each Balance.
 */
using Microsoft.Data.Sqlite;
using RestoranPOS.Data;
using RestoranPOS.Models;

namespace RestoranPOS.Repositories;

public static class TkmRepository
{
    /// <summary>
    /// Upisuje stavku; ako je tx zadan, komanda se izvršava u toj transakciji.
    /// </summary>
    public static void Add(SqliteConnection conn, SqliteTransaction? tx, TkmEntry entry)
    {
        using var cmd = conn.CreateCommand();
        // The caller owns conn and tx; this method neither commits nor disposes them.
        // Microsoft.Data.Sqlite requires a command to carry the connection's pending transaction,
        // so tx must be the one active on conn.
        if (tx != null) cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO TkmEntries (EntryDate, DocType, DocNumber, Description, DebitMp, CreditMp, Note, RefType, RefId)
                                 VALUES ($date, $type, $num, $desc, $debit, $credit, $note, $reftype, $refid)";
        // A null RefType or RefId is stored as NULL, while a null DocNumber, Description or Note
        // is stored as ''. On read, NULL refs come back as '' and 0.
        cmd.Parameters.AddWithValue("$reftype", (object?)entry.RefType ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$refid", (object?)entry.RefId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$date", entry.EntryDate);
        cmd.Parameters.AddWithValue("$type", entry.DocType);
        cmd.Parameters.AddWithValue("$num", entry.DocNumber ?? "");
        cmd.Parameters.AddWithValue("$desc", entry.Description ?? "");
        cmd.Parameters.AddWithValue("$debit", entry.DebitMp);
        cmd.Parameters.AddWithValue("$credit", entry.CreditMp);
        cmd.Parameters.AddWithValue("$note", entry.Note ?? "");
        cmd.ExecuteNonQuery();
    }

    public static void Add(TkmEntry entry)
    {
        using var conn = Database.GetConnection();
        Add(conn, null, entry);
    }

    public static double GetOpeningBalance(string dateFrom)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // Net balance of all entries dated strictly before dateFrom. For example, an earlier debit
        // of 100 and credit of 30 give 70, and no earlier entries give 0.
        cmd.CommandText = @"SELECT COALESCE(SUM(DebitMp - CreditMp), 0) FROM TkmEntries
                                WHERE date(EntryDate) < date($from)";
        cmd.Parameters.AddWithValue("$from", dateFrom);
        return DbEx.ScalarDouble(cmd);
    }

    public static List<TkmEntry> GetEntries(string dateFrom, string dateTo)
    {
        var list = new List<TkmEntry>();
        double opening = GetOpeningBalance(dateFrom);

        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT TkmId, EntryDate, DocType, DocNumber, Description, DebitMp, CreditMp, Note,
                                       COALESCE(RefType,''), COALESCE(RefId,0)
                                FROM TkmEntries
                                WHERE date(EntryDate) BETWEEN date($from) AND date($to)
                                ORDER BY date(EntryDate), TkmId";
        cmd.Parameters.AddWithValue("$from", dateFrom);
        cmd.Parameters.AddWithValue("$to", dateTo);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var entry = new TkmEntry
            {
                TkmId = DbEx.GetIntSafe(r, 0),
                EntryDate = DbEx.GetStringSafe(r, 1),
                DocType = DbEx.GetStringSafe(r, 2),
                DocNumber = r.IsDBNull(3) ? "" : DbEx.GetStringSafe(r, 3),
                Description = r.IsDBNull(4) ? "" : DbEx.GetStringSafe(r, 4),
                DebitMp = DbEx.GetDoubleSafe(r, 5),
                CreditMp = DbEx.GetDoubleSafe(r, 6),
                Note = r.IsDBNull(7) ? "" : DbEx.GetStringSafe(r, 7),
                RefType = DbEx.GetStringSafe(r, 8),
                RefId = DbEx.GetIntSafe(r, 9)
            };
            // Balance is the total after this entry. With an opening of 70, a debit of 50 gives
            // 120, and a following credit of 20 gives 100.
            opening += entry.DebitMp - entry.CreditMp;
            entry.Balance = opening;
            list.Add(entry);
        }
        return list;
    }
}
