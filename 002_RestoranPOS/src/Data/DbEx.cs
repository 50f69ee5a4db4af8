/*
 * Extension methods that read SQLite reader columns and scalar results, turning database NULL into
 * 0, an empty string or null instead of throwing. Other values pass through Convert with the
 * invariant culture.
 */
using System;
using System.Data;
using Microsoft.Data.Sqlite;

namespace RestoranPOS.Data;

/// <summary>
/// Ekstenzije za čitanje rezultata iz SQLite-a koje su otporne na NULL.
/// Microsoft.Data.Sqlite VRAĆA GREŠKU "data requested is null" za GetInt32/GetInt64 ako je red NULL.
/// </summary>
internal static class DbEx
{
    /// <summary>
    /// Reading through GetValue rather than a typed getter lets an integer-stored column come back
    /// as a double.
    /// </summary>
    public static double GetDoubleSafe(this SqliteDataReader r, int ordinal) =>
        r.IsDBNull(ordinal) ? 0 : Convert.ToDouble(r.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);

    public static int GetIntSafe(this SqliteDataReader r, int ordinal) =>
        r.IsDBNull(ordinal) ? 0 : Convert.ToInt32(r.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);

    public static long GetLongSafe(this SqliteDataReader r, int ordinal) =>
        r.IsDBNull(ordinal) ? 0 : Convert.ToInt64(r.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A NULL column yields string.Empty, so callers cannot tell NULL apart from empty text.
    /// </summary>
    public static string GetStringSafe(this SqliteDataReader r, int ordinal) =>
        r.IsDBNull(ordinal) ? string.Empty : r.GetValue(ordinal)?.ToString() ?? string.Empty;

    // Za ExecuteScalar() rezultate koristiti ove (NULL scalar -> 0):
    public static double ScalarDouble(this SqliteCommand cmd)
    {
        var v = cmd.ExecuteScalar();
        // ExecuteScalar gives null for no rows and DBNull for a NULL first column; both become 0.
        return (v == null || v is DBNull) ? 0 : Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
    }

    public static long ScalarLong(this SqliteCommand cmd)
    {
        var v = cmd.ExecuteScalar();
        return (v == null || v is DBNull) ? 0 : Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture);
    }

    public static int ScalarInt(this SqliteCommand cmd) => (int)ScalarLong(cmd);

    public static long? ScalarLongOrNull(this SqliteCommand cmd)
    {
        var v = cmd.ExecuteScalar();
        // Unlike ScalarLong, this keeps NULL or a missing row distinguishable from a stored 0.
        return (v == null || v is DBNull) ? null : Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture);
    }
}
