using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Threading.Tasks;
using PeltaVel.Schema.Interfaces;
using PeltaVel.Schema.Models;
using Microsoft.Data.Sqlite;

namespace PeltaVel.Schema.Services;

public class SqliteSchemaReader : IDatabaseSchemaReader
{
    /// <summary>
    /// The order of steps matters here. Columns are flagged only after both the foreign key list
    /// and the index list are complete, and the primary key pass depends on Indexes having been
    /// read.
    /// </summary>
    public async Task<DatabaseSchema> ReadSchemaAsync(string connectionString)
    {
        var databaseSchema = new DatabaseSchema
        {
            ProviderName = "SQLite",
            DatabaseName = ExtractDatabaseName(connectionString),
            DefaultSchema = string.Empty
        };

        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync();

        databaseSchema.Tables = await ReadTablesAsync(connection);
        databaseSchema.ForeignKeys = await ReadForeignKeysAsync(connection, databaseSchema.Tables);
        databaseSchema.Indexes = await ReadIndexesAsync(connection, databaseSchema.Tables);

        ApplyForeignKeysToColumns(databaseSchema);
        ApplyPrimaryKeysFromColumns(databaseSchema);

        return databaseSchema;
    }

    private async Task<List<TableSchema>> ReadTablesAsync(SqliteConnection connection)
    {
        var tables = new List<TableSchema>();

        // The underscore is escaped because LIKE otherwise treats it as a one-character wildcard.
        // With the escape, only names that literally start with "sqlite_" (SQLite's internal
        // tables) are dropped, while a table such as "sqliteX" is kept.
        await using var command = new SqliteCommand(@"
SELECT name
FROM sqlite_master
WHERE type = 'table'
  AND name NOT LIKE 'sqlite\_%' ESCAPE '\'
ORDER BY name;", connection);

        await using var reader = await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            var tableName = reader["name"]?.ToString() ?? string.Empty;

            var table = new TableSchema
            {
                SchemaName = string.Empty,
                TableName = tableName,
                TableType = "TABLE",
                Columns = await ReadColumnsAsync(connection, tableName)
            };

            tables.Add(table);
        }

        return tables;
    }

    private async Task<List<ColumnSchema>> ReadColumnsAsync(SqliteConnection connection, string tableName)
    {
        var columns = new List<ColumnSchema>();

        var escapedTableName = tableName.Replace("\"", "\"\"");
        var sql = $"PRAGMA table_info(\"{escapedTableName}\");";

        await using var command = new SqliteCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            var columnName = reader["name"]?.ToString() ?? string.Empty;
            var dataType = reader["type"]?.ToString() ?? string.Empty;
            var notNull = Convert.ToInt32(reader["notnull"]);
            // The pk value is 0 for columns outside the primary key and the column's 1-based
            // position within it otherwise, so any value above zero means membership.
            var isPrimaryKey = Convert.ToInt32(reader["pk"]);

            // IsIdentity requires the declared type to be exactly INTEGER, ignoring case, so a
            // primary key declared INT or BIGINT is not marked. The cid value is 0-based, so the
            // first column gets OrdinalPosition 1.
            columns.Add(new ColumnSchema
            {
                SchemaName = string.Empty,
                TableName = tableName,
                ColumnName = columnName,
                DataType = NormalizeSqliteDataType(dataType),
                FullDataType = dataType,
                IsNullable = notNull == 0,
                IsPrimaryKey = isPrimaryKey > 0,
                IsForeignKey = false,
                IsIdentity = isPrimaryKey > 0 && string.Equals(dataType, "INTEGER", StringComparison.OrdinalIgnoreCase),
                OrdinalPosition = Convert.ToInt32(reader["cid"]) + 1,
                MaxLength = null,
                Precision = null,
                Scale = null,
                DefaultValue = reader["dflt_value"] == DBNull.Value
                    ? null
                    : reader["dflt_value"]?.ToString()
            });
        }

        // Only a single-column INTEGER primary key aliases the rowid and counts as identity.
        if (columns.Count(c => c.IsPrimaryKey) > 1)
            columns.ForEach(c => c.IsIdentity = false);

        return columns;
    }

    /// <summary>
    /// Emits one entry per row of foreign_key_list, so a composite foreign key yields one entry per
    /// column. Each name is built from the referencing table, the referenced table and the local
    /// column; for example, Orders.CustomerId referencing Customers gives
    /// FK_Orders_Customers_CustomerId. When "to" is NULL (a reference to the implicit primary key),
    /// ToString on DBNull gives an empty ReferencedColumnName.
    /// </summary>
    private async Task<List<ForeignKeySchema>> ReadForeignKeysAsync(
        SqliteConnection connection,
        List<TableSchema> tables)
    {
        var foreignKeys = new List<ForeignKeySchema>();

        foreach (var table in tables)
        {
            var escapedTableName = table.TableName.Replace("\"", "\"\"");
            var sql = $"PRAGMA foreign_key_list(\"{escapedTableName}\");";

            await using var command = new SqliteCommand(sql, connection);
            await using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                foreignKeys.Add(new ForeignKeySchema
                {
                    ForeignKeyName = $"FK_{table.TableName}_{reader["table"]}_{reader["from"]}",
                    ParentSchemaName = string.Empty,
                    ParentTableName = table.TableName,
                    ParentColumnName = reader["from"]?.ToString() ?? string.Empty,
                    ReferencedSchemaName = string.Empty,
                    ReferencedTableName = reader["table"]?.ToString() ?? string.Empty,
                    ReferencedColumnName = reader["to"]?.ToString() ?? string.Empty
                });
            }
        }

        return foreignKeys;
    }

    private async Task<List<IndexSchema>> ReadIndexesAsync(
        SqliteConnection connection,
        List<TableSchema> tables)
    {
        var indexes = new List<IndexSchema>();

        foreach (var table in tables)
        {
            var indexListSql = $"PRAGMA index_list(\"{table.TableName.Replace("\"", "\"\"")}\");";
            await using var indexListCommand = new SqliteCommand(indexListSql, connection);

            await using var indexListReader = await indexListCommand.ExecuteReaderAsync();

            // The index names are buffered first, so the per-index index_info queries below run
            // from a complete list.
            var tableIndexes = new List<(string IndexName, bool IsUnique, bool IsPrimaryKey)>();

            while (await indexListReader.ReadAsync())
            {
                var indexName = indexListReader["name"]?.ToString() ?? string.Empty;
                var unique = Convert.ToInt32(indexListReader["unique"]) == 1;
                var origin = indexListReader["origin"]?.ToString() ?? string.Empty;
                // An origin of "pk" marks an index that SQLite created for a PRIMARY KEY
                // constraint. Other origins leave IsPrimaryKey false even when the index is
                // unique.
                var isPrimaryKey = string.Equals(origin, "pk", StringComparison.OrdinalIgnoreCase);

                tableIndexes.Add((indexName, unique, isPrimaryKey));
            }

            foreach (var tableIndex in tableIndexes)
            {
                var indexInfoSql = $"PRAGMA index_info(\"{tableIndex.IndexName.Replace("\"", "\"\"")}\");";
                await using var indexInfoCommand = new SqliteCommand(indexInfoSql, connection);

                await using var indexInfoReader = await indexInfoCommand.ExecuteReaderAsync();

                // Each column of the index becomes its own IndexSchema row that repeats the index
                // name. Because seqno is 0-based, the leading column gets position 1. A column
                // with a NULL name (such as an expression) gets an empty ColumnName.
                while (await indexInfoReader.ReadAsync())
                {
                    indexes.Add(new IndexSchema
                    {
                        IndexName = tableIndex.IndexName,
                        SchemaName = string.Empty,
                        TableName = table.TableName,
                        ColumnName = indexInfoReader["name"]?.ToString() ?? string.Empty,
                        IsUnique = tableIndex.IsUnique,
                        IsPrimaryKey = tableIndex.IsPrimaryKey,
                        OrdinalPosition = Convert.ToInt32(indexInfoReader["seqno"]) + 1
                    });
                }
            }
        }

        return indexes;
    }

    /// <summary>
    /// Overwrites the false set during column reading. A column counts as a foreign key if any
    /// entry of the foreign key list names its table and column, ignoring case.
    /// </summary>
    private void ApplyForeignKeysToColumns(DatabaseSchema databaseSchema)
    {
        foreach (var table in databaseSchema.Tables)
        {
            foreach (var column in table.Columns)
            {
                var isForeignKey = databaseSchema.ForeignKeys.Exists(fk =>
                    string.Equals(fk.ParentTableName, column.TableName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(fk.ParentColumnName, column.ColumnName, StringComparison.OrdinalIgnoreCase));

                column.IsForeignKey = isForeignKey;
            }
        }
    }

    /// <summary>
    /// Adds the primary key flag for columns covered by a "pk"-origin index, and skips columns that
    /// table_info already flagged. It never clears a flag that is already set.
    /// </summary>
    private void ApplyPrimaryKeysFromColumns(DatabaseSchema databaseSchema)
    {
        foreach (var table in databaseSchema.Tables)
        {
            foreach (var column in table.Columns)
            {
                if (column.IsPrimaryKey)
                    continue;

                var isPrimaryKey = databaseSchema.Indexes.Exists(i =>
                    string.Equals(i.TableName, column.TableName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(i.ColumnName, column.ColumnName, StringComparison.OrdinalIgnoreCase)
                    && i.IsPrimaryKey);

                if (isPrimaryKey)
                    column.IsPrimaryKey = true;
            }
        }
    }

    /// <summary>
    /// Uses the file name without its extension as the database name; for example, Data
    /// Source=/data/app.db gives "app". A blank data source falls back to "SQLite".
    /// </summary>
    private string ExtractDatabaseName(string connectionString)
    {
        var builder = new SqliteConnectionStringBuilder(connectionString);

        if (string.IsNullOrWhiteSpace(builder.DataSource))
            return "SQLite";

        return Path.GetFileNameWithoutExtension(builder.DataSource);
    }

    /// <summary>
    /// Maps a declared type to a storage class by substring checks in a fixed order, and the first
    /// match wins. For example, BIGINT gives INTEGER, VARCHAR(50) gives TEXT, DOUBLE PRECISION
    /// gives REAL, and DECIMAL(10,2) matches none of the checks and gives NUMERIC. Because INT is
    /// checked first, a type containing both INT and CHAR maps to INTEGER. An empty declared type
    /// returns an empty string rather than a class.
    /// </summary>
    private string NormalizeSqliteDataType(string dataType)
    {
        if (string.IsNullOrWhiteSpace(dataType))
            return string.Empty;

        var normalized = dataType.Trim().ToUpperInvariant();

        if (normalized.Contains("INT"))
            return "INTEGER";

        if (normalized.Contains("CHAR") || normalized.Contains("CLOB") || normalized.Contains("TEXT"))
            return "TEXT";

        if (normalized.Contains("BLOB"))
            return "BLOB";

        if (normalized.Contains("REAL") || normalized.Contains("FLOA") || normalized.Contains("DOUB"))
            return "REAL";

        return "NUMERIC";
    }
}
