using Microsoft.Data.Sqlite;
using MySql.Data.MySqlClient;
using Npgsql;

namespace PeltaVel.Tests;

/// <summary>
/// The PostgreSQL and MariaDB test databases that tests/run.sh starts and creates.
/// </summary>
public static class TestDatabases
{
    public const string PostgreSql = "Host=127.0.0.1;Username=postgres;Password=peltavel;Database=peltavel_test";
    public const string MariaDb = "Server=127.0.0.1;User ID=peltavel;Password=peltavel;Database=peltavel_test";

    public static void ExecutePostgreSql(string sql)
    {
        using var connection = new NpgsqlConnection(PostgreSql);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    public static void ExecuteMariaDb(string sql)
    {
        using var connection = new MySqlConnection(MariaDb);
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs SQL on a SQLite file and returns the first value it selects.
    /// </summary>
    public static object? ExecuteSqlite(string connectionString, string sql)
    {
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    /// <summary>
    /// A new SQLite file holding the given SQL; returns its connection string.
    /// </summary>
    public static string CreateSqliteFile(string sql)
    {
        string connectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), "peltavel-" + Guid.NewGuid().ToString("N") + ".aidb");
        ExecuteSqlite(connectionString, sql);
        return connectionString;
    }
}
