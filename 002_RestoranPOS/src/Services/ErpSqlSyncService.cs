/*
 * Keeps the POS and an external SQL Server database in step, with the connection, object code and
 * article query all read from stored settings. PreuzmiArtikle runs the configured query and passes
 * each usable row to ErpArticleImport.UpsertTradeGood. PosaljiRacune gathers unsent sales and
 * stornos, writes each as a header plus lines inside its own transaction, and marks it sent
 * locally once that commits. Every entry point opens a new connection through ConnectionString,
 * which throws before connecting when the server or database is blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using RestoranPOS.Repositories;

namespace RestoranPOS.Services
{
    public static class ErpSqlSyncService
    {
        /// <summary>
        /// Missing settings come back as an empty string rather than null, which is why callers
        /// test with IsNullOrWhiteSpace.
        /// </summary>
        static string Get(string k) => SettingsRepository.Get(k, "");
        static string SifObj => Get("sql_sifobj");

        static string ConnectionString()
        {
            var server = Get("sql_server");
            var baza = Get("sql_baza");
            var user = Get("sql_user");
            var loz = Get("sql_lozinka");
            // Only server and database are required; a blank user or password still produces a
            // connection string.
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(baza))
                throw new InvalidOperationException("Adresa SQL servera i baza nisu podešeni (Sinhronizacija).");
            return $"Server={server};Database={baza};User Id={user};Password={loz};TrustServerCertificate=True";
        }

        public static string TestVeze()
        {
            using var sql = new SqlConnection(ConnectionString());
            sql.Open();
            using var cmd = new SqlCommand("SELECT @@SERVERNAME + ' / ' + DB_NAME();", sql);
            // When the scalar comes back null, the fixed message is returned instead.
            return cmd.ExecuteScalar()?.ToString() ?? "Veza uspostavljena.";
        }

        public static int PreuzmiArtikle()
        {
            var sifObj = SifObj;
            if (string.IsNullOrWhiteSpace(sifObj)) throw new InvalidOperationException("Šifra objekta (SIFOBJ) nije podešena.");
            var upit = Get("sync_upit_artikli");
            if (string.IsNullOrWhiteSpace(upit)) throw new InvalidOperationException("SQL upit za artikle nije podešen (Sinhronizacija).");
            // The quoted form is replaced first so that '{SIFOBJ}' becomes a bare parameter, e.g.
            // WHERE SIFOBJ='{SIFOBJ}' turns into WHERE SIFOBJ=@sifobj. Replacing the unquoted form
            // first would leave '@sifobj' as a string literal.
            upit = upit.Replace("'{SIFOBJ}'", "@sifobj").Replace("{SIFOBJ}", "@sifobj");

            using var sql = new SqlConnection(ConnectionString());
            sql.Open();
            using var cmd = new SqlCommand(upit, sql) { CommandTimeout = 120 };
            cmd.Parameters.AddWithValue("@sifobj", sifObj);
            using var r = cmd.ExecuteReader();
            // Column names are matched case-insensitively, so SIFRA or sifra both satisfy the
            // required-column check, and optional columns absent from the result read as null
            // through S and D.
            var kolone = new HashSet<string>(Enumerable.Range(0, r.FieldCount).Select(r.GetName), StringComparer.OrdinalIgnoreCase);
            foreach (var obavezna in new[] { "Sifra", "Naziv", "Cijena" })
                if (!kolone.Contains(obavezna))
                    throw new InvalidOperationException($"Upit za artikle ne vraća obaveznu kolonu '{obavezna}'.");

            int n = 0;
            while (r.Read())
            {
                // S and D return null when the column is missing or holds DBNull; D throws if the
                // value is not numeric, which aborts the whole import.
                string? S(string kol) => kolone.Contains(kol) && r[kol] != DBNull.Value ? r[kol]?.ToString()?.Trim() : null;
                double? D(string kol) => kolone.Contains(kol) && r[kol] != DBNull.Value ? Convert.ToDouble(r[kol]) : null;
                var sifra = S("Sifra"); var naziv = S("Naziv"); var cijena = D("Cijena") ?? 0;
                // Rows without a code or name, or with a price of zero or less (a missing price
                // counts as 0), are skipped and not counted.
                if (string.IsNullOrWhiteSpace(sifra) || string.IsNullOrWhiteSpace(naziv) || cijena <= 0) continue;
                if (ErpArticleImport.UpsertTradeGood(sifra, naziv, cijena, S("Barkod"), S("JM"), D("PdvStopa"), D("Zaliha"), S("Kategorija"))) n++;
            }
            return n;
        }

        /// Šalje neposlane račune i neposlane stornirane račune u glavnu bazu.
        public static int PosaljiRacune()
        {
            var sifObj = SifObj;
            // The object code must parse as an integer because it fills integer parameters in
            // every document query.
            if (string.IsNullOrWhiteSpace(sifObj) || !int.TryParse(sifObj, out int sifObjInt))
                throw new InvalidOperationException("Šifra objekta (SIFOBJ) nije podešena ili nije broj.");

            // Documents with no lines are dropped here and never marked, so later runs fetch them
            // again.
            var racuni = ErpSyncRepository.GetUnsyncedSales(200).Where(s => s.Lines.Count > 0).ToList();
            var storna = ErpSyncRepository.GetUnsyncedStornos(200).Where(s => s.Lines.Count > 0).ToList();
            // Returning before the connection is built means an empty queue needs neither a
            // reachable server nor complete settings.
            if (racuni.Count == 0 && storna.Count == 0) return 0;

            using var sql = new SqlConnection(ConnectionString());
            sql.Open();

            int n = 0;
            foreach (var dokument in racuni)
            {
                PosaljiJedanDokument(sql, sifObjInt, dokument, $"RestoranPOS račun #{dokument.OrderId}");
                // Marking happens only after the document's transaction commits; an exception ends
                // the loop, leaving this and later documents unmarked while earlier ones stay
                // marked.
                ErpSyncRepository.MarkSynced(dokument.PaymentId);
                n++;
            }
            foreach (var s in storna)
            {
                PosaljiJedanDokument(sql, sifObjInt, s, $"RestoranPOS STORNO računa #{s.OrderId}");
                ErpSyncRepository.MarkStornoSynced(s.PaymentId);
                n++;
            }
            return n;
        }

        // Fiskal račun (tip 101) + stavke (kartice) + skidanje zalihe.
        static void PosaljiJedanDokument(SqlConnection sql, int sifObjInt, SyncSale dokument, string opis)
        {
            using var tx = sql.BeginTransaction();
            try
            {
                // The description carries the order id and differs for sales and stornos, so a
                // matching existing document means this one was already written; the transaction
                // then commits with no changes and the caller still marks and counts it.
                using (var c = new SqlCommand(
                    "SELECT COUNT(*) FROM dbo.RobaDokument\n                      WHERE TIPOBJ='M' AND SIFOBJ=@s AND TIPDOK=101 AND OPIS=@o;", sql, tx))
                {
                    c.Parameters.AddWithValue("@s", sifObjInt);
                    c.Parameters.AddWithValue("@o", opis);
                    if (Convert.ToInt32(c.ExecuteScalar()) > 0) { tx.Commit(); return; }
                }
                int brdok;
                // The next number is the highest existing one for this object and type 101 plus
                // one, e.g. 41 gives 42 and no rows give 1.
                using (var c = new SqlCommand(
                    "SELECT ISNULL(MAX(BRDOK),0)+1 FROM dbo.RobaDokument\n                      WHERE TIPOBJ='M' AND SIFOBJ=@s AND TIPDOK=101;", sql, tx))
                {
                    c.Parameters.AddWithValue("@s", sifObjInt);
                    brdok = Convert.ToInt32(c.ExecuteScalar());
                }
                // A blank PaidAt yields today's date at midnight, while an unparsable one falls
                // back to DateTime.Now including the time of day.
                var datum = DateTime.TryParse(string.IsNullOrWhiteSpace(dokument.PaidAt)
                    ? DateTime.Now.ToString("yyyy-MM-dd") : dokument.PaidAt, out var d) ? d : DateTime.Now;
                using (var cmd = new SqlCommand(
                    "INSERT INTO dbo.RobaDokument\n                      (TIPOBJ, SIFOBJ, TIPDOK, BRDOK, DATUM, TIPKOM, KOMITID, VOZILOID,\n                       FAKDAT, DOPDAT, BROJNIV, KNJIZENO, OPIS, PLACENO, ROKPL, SYNC)\n                      VALUES ('M',@s,101,@brdok,@dat,'K',0,0,@dat,@dat,-1,0,@opis,1,0,0);", sql, tx))
                {
                    cmd.Parameters.AddWithValue("@s", sifObjInt);
                    cmd.Parameters.AddWithValue("@brdok", brdok);
                    cmd.Parameters.AddWithValue("@dat", datum);
                    cmd.Parameters.AddWithValue("@opis", opis);
                    cmd.ExecuteNonQuery();
                }

                // rbr advances only for inserted lines, because lines with non-integer codes are
                // skipped first; codes 12, "A7", 15 become rows 1 and 2.
                int rbr = 1;
                foreach (var l in dokument.Lines)
                {
                    if (!int.TryParse(l.Code, out int sifRob)) continue;
                    // Both cost values start at the sale price and are replaced by the stock row's
                    // NC and FC when that row exists, with ISNULL substituting the sale price for
                    // null columns.
                    double nc = l.UnitPrice, fc = l.UnitPrice;
                    using (var c = new SqlCommand(
                        "SELECT ISNULL(NC, @cij), ISNULL(FC, @cij) FROM dbo.RobaKolicina\n                          WHERE TIPOBJ='M' AND SIFOBJ=@s AND SIFROB=@sifrob;", sql, tx))
                    {
                        c.Parameters.AddWithValue("@s", sifObjInt);
                        c.Parameters.AddWithValue("@sifrob", l.Code);
                        c.Parameters.AddWithValue("@cij", l.UnitPrice);
                        using var rd = c.ExecuteReader();
                        // The reader is disposed at the end of this block, which must happen
                        // before the next command can run on the same connection.
                        if (rd.Read()) { nc = Convert.ToDouble(rd.GetValue(0)); fc = Convert.ToDouble(rd.GetValue(1)); }
                    }
                    using (var cmd = new SqlCommand(
                        "INSERT INTO dbo.RobaKartica\n                          (TIPOBJ, SIFOBJ, TIPDOK, BRDOK, RBR, SIFROB, KOLICINA, CIJENA, DUZCIJENA, MULT, RABAT, NC, FC)\n                          VALUES ('M',@s,101,@brdok,@rbr,@sifrob,@kol,@cij,@cij,-1,0,@nc,@fc);", sql, tx))
                    {
                        cmd.Parameters.AddWithValue("@s", sifObjInt);
                        cmd.Parameters.AddWithValue("@brdok", brdok);
                        cmd.Parameters.AddWithValue("@rbr", rbr++);
                        cmd.Parameters.AddWithValue("@sifrob", l.Code);
                        cmd.Parameters.AddWithValue("@kol", l.Quantity);
                        cmd.Parameters.AddWithValue("@cij", l.UnitPrice);
                        cmd.Parameters.AddWithValue("@nc", nc);
                        cmd.Parameters.AddWithValue("@fc", fc);
                        cmd.ExecuteNonQuery();
                    }
                    // When no stock row matches the code, this update changes nothing and no stock
                    // row is created.
                    using var up = new SqlCommand(
                        "UPDATE dbo.RobaKolicina SET KOLICINA = ISNULL(KOLICINA,0) - @kol\n                          WHERE TIPOBJ='M' AND SIFOBJ=@s AND SIFROB=@sifrob;", sql, tx);
                    up.Parameters.AddWithValue("@s", sifObjInt);
                    up.Parameters.AddWithValue("@sifrob", l.Code);
                    up.Parameters.AddWithValue("@kol", l.Quantity);
                    up.ExecuteNonQuery();
                }

                tx.Commit();
            }
            catch
            {
                // A failing rollback is ignored so that the original exception is the one
                // rethrown.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        public static int BrojNeposlanih() => ErpSyncRepository.CountUnsynced();
    }
}
