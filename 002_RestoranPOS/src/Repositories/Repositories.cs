/*
 * Static repositories over SQLite. Each method that touches the database opens its own connection
 * through Database.GetConnection, runs one parameterized command and maps reader columns by
 * position through the DbEx helpers. CompanyRepository keeps a single company row with id 1.
 * UserRepository stores passwords as salted PBKDF2 strings and signs users in either by username
 * and password or by a login code. VatRateRepository lists, adds, edits and toggles VAT rates, and
 * its lookups filter the result of GetAll in memory.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using RestoranPOS.Data;
using RestoranPOS.Models;

namespace RestoranPOS.Repositories;

/// <summary>
/// Reads and writes the one CompanyInfo row whose CompanyId is fixed at 1.
/// </summary>
public static class CompanyRepository
{
    /// <summary>
    /// Nullable text columns come back as "" rather than null, so a loaded CompanyInfo has empty
    /// strings where nothing was saved.
    /// </summary>
    public static CompanyInfo Get()
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT Name, Address, City, Jib, PdvNumber, StoreName, DefaultVatRate, Iban, BankName
                                FROM CompanyInfo WHERE CompanyId = 1";
        using var r = cmd.ExecuteReader();
        if (r.Read())
        {
            return new CompanyInfo
            {
                Name = DbEx.GetStringSafe(r, 0),
                Address = r.IsDBNull(1) ? "" : DbEx.GetStringSafe(r, 1),
                City = r.IsDBNull(2) ? "" : DbEx.GetStringSafe(r, 2),
                Jib = r.IsDBNull(3) ? "" : DbEx.GetStringSafe(r, 3),
                PdvNumber = r.IsDBNull(4) ? "" : DbEx.GetStringSafe(r, 4),
                StoreName = r.IsDBNull(5) ? "" : DbEx.GetStringSafe(r, 5),
                DefaultVatRate = DbEx.GetDoubleSafe(r, 6),
                Iban = r.IsDBNull(7) ? "" : DbEx.GetStringSafe(r, 7),
                BankName = r.IsDBNull(8) ? "" : DbEx.GetStringSafe(r, 8)
            };
        }
        // With no row yet, returns the model defaults: empty Name, null optional fields and
        // DefaultVatRate 17.
        return new CompanyInfo();
    }

    /// <summary>
    /// Upsert on CompanyId 1: the first call inserts and later calls update the same row. ON
    /// CONFLICT needs a unique constraint on CompanyId in SQLite. Null fields are written as "",
    /// matching what Get returns.
    /// </summary>
    public static void Save(CompanyInfo info)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO CompanyInfo (CompanyId, Name, Address, City, Jib, PdvNumber, StoreName, DefaultVatRate, Iban, BankName)
                                 VALUES (1, $name, $addr, $city, $jib, $pdv, $store, $vat, $iban, $bank)
                                 ON CONFLICT(CompanyId) DO UPDATE SET
                                    Name=$name, Address=$addr, City=$city, Jib=$jib,
                                    PdvNumber=$pdv, StoreName=$store, DefaultVatRate=$vat, Iban=$iban, BankName=$bank";
        cmd.Parameters.AddWithValue("$name", info.Name);
        cmd.Parameters.AddWithValue("$addr", info.Address ?? "");
        cmd.Parameters.AddWithValue("$city", info.City ?? "");
        cmd.Parameters.AddWithValue("$jib", info.Jib ?? "");
        cmd.Parameters.AddWithValue("$pdv", info.PdvNumber ?? "");
        cmd.Parameters.AddWithValue("$store", info.StoreName ?? "");
        cmd.Parameters.AddWithValue("$vat", info.DefaultVatRate);
        cmd.Parameters.AddWithValue("$iban", info.Iban ?? "");
        cmd.Parameters.AddWithValue("$bank", info.BankName ?? "");
        cmd.ExecuteNonQuery();
    }
}

/// <summary>
/// Upravljanje korisnicima programa.
/// Role: Admin, Sanker, Konobar, Kuhar.
/// </summary>
public static class UserRepository
{
    /// <summary>
    /// COALESCE turns a null LoginCode into '', so every returned user has a non-null LoginCode.
    /// Password holds the stored hash string, not plain text.
    /// </summary>
    public static List<User> GetAll()
    {
        var list = new List<User>();
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT UserId, Username, Password, FullName, Role, COALESCE(LoginCode,'')
                                FROM Users ORDER BY FullName";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new User
            {
                UserId = DbEx.GetIntSafe(r, 0),
                Username = DbEx.GetStringSafe(r, 1),
                Password = DbEx.GetStringSafe(r, 2),
                FullName = DbEx.GetStringSafe(r, 3),
                Role = DbEx.GetStringSafe(r, 4),
                LoginCode = DbEx.GetStringSafe(r, 5)
            });
        }
        return list;
    }

    /// <summary>
    /// The insert and last_insert_rowid run as one command batch on the same connection, so the
    /// scalar is the new UserId. A null LoginCode is stored as "".
    /// </summary>
    public static int Add(User user)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO Users (Username, Password, FullName, Role, LoginCode)
                                 VALUES ($u, $p, $full, $role, $code);
                                 SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$u", user.Username);
        cmd.Parameters.AddWithValue("$p", HashPassword(user.Password));
        cmd.Parameters.AddWithValue("$full", user.FullName);
        cmd.Parameters.AddWithValue("$role", user.Role);
        cmd.Parameters.AddWithValue("$code", user.LoginCode ?? "");
        return DbEx.ScalarInt(cmd);
    }

    /// <summary>
    /// The password again goes through HashPassword. Passing back the hash loaded by GetAll keeps
    /// it unchanged, while any other text is hashed with a new salt. Username is never hashed.
    /// </summary>
    public static void Update(User user)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE Users SET Username=$u, Password=$p, FullName=$full, Role=$role, LoginCode=$code
                                WHERE UserId=$id";
        cmd.Parameters.AddWithValue("$u", user.Username);
        cmd.Parameters.AddWithValue("$p", HashPassword(user.Password));
        cmd.Parameters.AddWithValue("$full", user.FullName);
        cmd.Parameters.AddWithValue("$role", user.Role);
        cmd.Parameters.AddWithValue("$code", user.LoginCode ?? "");
        cmd.Parameters.AddWithValue("$id", user.UserId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deleting an id that does not exist changes no rows and raises no error.
    /// </summary>
    public static void Delete(int userId)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Users WHERE UserId=$id";
        cmd.Parameters.AddWithValue("$id", userId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Autentikacija username/password. Vraća null ako ne postoji ili je pogrešno.</summary>
    public static User? Login(string username, string password)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // Only the first row matching the username is read, and the password is checked in C#, not
        // in SQL.
        cmd.CommandText = @"SELECT UserId, Username, Password, FullName, Role, COALESCE(LoginCode,'')
                                FROM Users WHERE Username = $u";
        cmd.Parameters.AddWithValue("$u", username);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        var pwd = DbEx.GetStringSafe(r, 2);
        // VerifyPassword rejects any stored value that is not in the pbkdf2$salt$hash form, so
        // such accounts cannot sign in here.
        if (!VerifyPassword(pwd, password)) return null;
        return new User
        {
            UserId = DbEx.GetIntSafe(r, 0),
            Username = DbEx.GetStringSafe(r, 1),
            Password = pwd,
            FullName = DbEx.GetStringSafe(r, 3),
            Role = DbEx.GetStringSafe(r, 4),
            LoginCode = DbEx.GetStringSafe(r, 5)
        };
    }

    /// <summary>Prijava putem 4-cifrenog koda. Vraća null ako kod nije pronađen.</summary>
    public static User? LoginByCode(string code)
    {
        // Null or blank codes return before querying. The SQL also skips empty codes, so users
        // saved with "" (the value Add and Update write for null) never match a code login.
        if (string.IsNullOrWhiteSpace(code)) return null;
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT UserId, Username, Password, FullName, Role, COALESCE(LoginCode,'')
                                FROM Users WHERE LoginCode = $code AND LoginCode IS NOT NULL AND LoginCode <> ''";
        cmd.Parameters.AddWithValue("$code", code);
        using var r = cmd.ExecuteReader();
        // Only the first matching row is used, and no password check follows: the code alone is
        // the credential.
        if (!r.Read()) return null;
        return new User
        {
            UserId = DbEx.GetIntSafe(r, 0),
            Username = DbEx.GetStringSafe(r, 1),
            Password = DbEx.GetStringSafe(r, 2),
            FullName = DbEx.GetStringSafe(r, 3),
            Role = DbEx.GetStringSafe(r, 4),
            LoginCode = DbEx.GetStringSafe(r, 5)
        };
    }

    // Lozinke se čuvaju kao PBKDF2 hash ("pbkdf2$so$hash"), nikad kao čist tekst.
    // Već hashirana vrijednost (lozinka neizmijenjena u formi korisnika) ostaje kakva jeste.
    public static string HashPassword(string password)
    {
        // Strings already starting with "pbkdf2$" are returned as is. A null password throws on
        // StartsWith.
        if (password.StartsWith("pbkdf2$")) return password;
        // A new 16-byte random salt per call means the same password gives a different stored
        // string each time.
        var salt = RandomNumberGenerator.GetBytes(16);
        return "pbkdf2$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(Pbkdf2(password, salt));
    }

    private static bool VerifyPassword(string stored, string password)
    {
        // The Base64 alphabet has no '$', so a string built by HashPassword splits into exactly
        // three parts: "pbkdf2", the salt and the hash.
        var parts = stored.Split('$');
        if (parts.Length != 3 || parts[0] != "pbkdf2") return false;
        // FixedTimeEquals takes the same time whatever the byte contents and returns false when
        // the lengths differ. Malformed Base64 in either part makes Convert.FromBase64String throw
        // FormatException instead of returning false.
        return CryptographicOperations.FixedTimeEquals(Pbkdf2(password, Convert.FromBase64String(parts[1])), Convert.FromBase64String(parts[2]));
    }

    /// <summary>
    /// SHA-256 with 100 000 iterations and 32 output bytes. Changing any of these makes all
    /// existing stored hashes fail verification.
    /// </summary>
    private static byte[] Pbkdf2(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}

/// <summary>Upravljanje stopama PDV-a koje su dostupne u šifarniku artikala.</summary>
public static class VatRateRepository
{
    /// <summary>
    /// activeOnly adds the WHERE clause; results are sorted by SortOrder, then Name. IsActive
    /// counts as true only when the stored value is exactly 1.
    /// </summary>
    public static List<VatRate> GetAll(bool activeOnly = false)
    {
        var list = new List<VatRate>();
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT VatRateId, Name, Percent, IsActive, SortOrder FROM VatRates"
            + (activeOnly ? " WHERE IsActive = 1" : "")
            + " ORDER BY SortOrder, Name";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new VatRate
            {
                VatRateId = DbEx.GetIntSafe(r, 0),
                Name = DbEx.GetStringSafe(r, 1),
                Percent = DbEx.GetDoubleSafe(r, 2),
                IsActive = DbEx.GetLongSafe(r, 3) == 1,
                SortOrder = DbEx.GetIntSafe(r, 4)
            });
        }
        return list;
    }

    /// <summary>
    /// Loads all rates, inactive ones included, and filters in memory. Returns null when no id
    /// matches.
    /// </summary>
    public static VatRate? GetById(int vatRateId)
        => GetAll().FirstOrDefault(v => v.VatRateId == vatRateId);

    /// <summary>
    /// Picks the rate closest to the given percent, including inactive rates. For rates 0 and 17
    /// and input 16, the distances are 16 and 1, so 17 wins. OrderBy is stable, so on a tie the
    /// earlier rate by SortOrder and Name wins. Returns null only when the table is empty.
    /// </summary>
    public static VatRate? FindByPercent(double percent)
        => GetAll().OrderBy(v => Math.Abs(v.Percent - percent)).FirstOrDefault();

    /// <summary>
    /// Returns the new VatRateId from last_insert_rowid in the same batch. IsActive is stored as 1
    /// or 0, the form GetAll reads back.
    /// </summary>
    public static int Add(VatRate rate)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO VatRates (Name, Percent, IsActive, SortOrder)
                                 VALUES ($name, $pct, $active, $sort);
                                 SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$name", rate.Name);
        cmd.Parameters.AddWithValue("$pct", rate.Percent);
        cmd.Parameters.AddWithValue("$active", rate.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("$sort", rate.SortOrder);
        return DbEx.ScalarInt(cmd);
    }

    public static void Update(VatRate rate)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE VatRates SET Name=$name, Percent=$pct, IsActive=$active, SortOrder=$sort
                                WHERE VatRateId=$id";
        cmd.Parameters.AddWithValue("$name", rate.Name);
        cmd.Parameters.AddWithValue("$pct", rate.Percent);
        cmd.Parameters.AddWithValue("$active", rate.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("$sort", rate.SortOrder);
        cmd.Parameters.AddWithValue("$id", rate.VatRateId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only clears the flag. The row stays, so GetById still resolves it for records that point to
    /// this VatRateId, while GetAll(true) hides it.
    /// </summary>
    public static void Deactivate(int vatRateId)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE VatRates SET IsActive = 0 WHERE VatRateId = $id";
        cmd.Parameters.AddWithValue("$id", vatRateId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Sets the flag back to 1, which is the only value GetAll reads as active.
    /// </summary>
    public static void Activate(int vatRateId)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE VatRates SET IsActive = 1 WHERE VatRateId = $id";
        cmd.Parameters.AddWithValue("$id", vatRateId);
        cmd.ExecuteNonQuery();
    }
}
