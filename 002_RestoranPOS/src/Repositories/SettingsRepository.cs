/*
 * Key-value settings kept in the Settings table, each call on its own connection: Get reads a
 * value with a fallback, and Set inserts or overwrites it.
 */
using Microsoft.Data.Sqlite;
using RestoranPOS.Data;

namespace RestoranPOS.Repositories;

public static class SettingsRepository
{
    public static string Get(string key, string fallback = "")
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT SettingValue FROM Settings WHERE SettingKey = $key";
        cmd.Parameters.AddWithValue("$key", key);
        var val = cmd.ExecuteScalar();
        // Returns fallback both when no row has the key (ExecuteScalar gives null) and when the
        // stored value is NULL.
        return val == null || val == DBNull.Value ? fallback : val.ToString() ?? fallback;
    }

    public static void Set(string key, string value)
    {
        using var conn = Database.GetConnection();
        using var cmd = conn.CreateCommand();
        // An upsert. SQLite accepts this ON CONFLICT target only if SettingKey has a unique index
        // or primary key. A null value is stored as an empty string.
        cmd.CommandText = @"INSERT INTO Settings (SettingKey, SettingValue) VALUES ($key, $value)
                                 ON CONFLICT(SettingKey) DO UPDATE SET SettingValue = $value";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value ?? "");
        cmd.ExecuteNonQuery();
    }
}
