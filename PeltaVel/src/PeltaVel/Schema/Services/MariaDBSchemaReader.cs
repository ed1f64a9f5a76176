/*
 * Reads one MariaDB database's tables, columns, foreign keys and indexes from information_schema
 * into a DatabaseSchema. ReadSchemaAsync opens a single MySqlConnection and takes the database
 * name from the connection string as both DatabaseName and the schema filter. It then reads tables
 * with their columns, then foreign keys, then indexes. Two final passes set each column's
 * IsForeignKey and fill in IsPrimaryKey from the PRIMARY index, so they must run after Tables,
 * ForeignKeys and Indexes are assigned. Each query finishes before the next starts on the same
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PeltaVel.Schema.Interfaces;
using PeltaVel.Schema.Models;
using MySql.Data.MySqlClient;

namespace PeltaVel.Schema.Services
{
    public class MariaDBSchemaReader : IDatabaseSchemaReader
    {
        public async Task<DatabaseSchema> ReadSchemaAsync(string connectionString)
        {
            // ExtractDatabaseName falls back to "MariaDB" when the connection string names no
            // database, and that value then becomes the TABLE_SCHEMA filter of every query.
            var databaseSchema = new DatabaseSchema
            {
                ProviderName = "MariaDB",
                DatabaseName = ExtractDatabaseName(connectionString),
                DefaultSchema = ExtractDatabaseName(connectionString)
            };

            // The connection is disposed when the method ends, after all reads finish; a failure
            // to open or to query propagates to the caller.
            using var connection = new MySqlConnection(connectionString);
            await connection.OpenAsync();

            databaseSchema.Tables = await ReadTablesAsync(connection, databaseSchema.DefaultSchema);
            databaseSchema.ForeignKeys = await ReadForeignKeysAsync(connection, databaseSchema.Tables, databaseSchema.DefaultSchema);
            databaseSchema.Indexes = await ReadIndexesAsync(connection, databaseSchema.Tables, databaseSchema.DefaultSchema);
            ApplyForeignKeysToColumns(databaseSchema);
            ApplyPrimaryKeysFromColumns(databaseSchema);

            return databaseSchema;
        }

        /// <summary>
        /// Only BASE TABLE rows are read, so views are left out. Tables come back sorted by name,
        /// and each one gets its columns through its own separate query.
        /// </summary>
        private async Task<List<TableSchema>> ReadTablesAsync(MySqlConnection connection, string schema)
        {
            var tables = new List<TableSchema>();
            var query = @"
                SELECT TABLE_NAME 
                FROM information_schema.tables 
                WHERE TABLE_SCHEMA = @schema 
                  AND TABLE_TYPE = 'BASE TABLE'
                ORDER BY TABLE_NAME";

            using var cmd = new MySqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@schema", schema);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var table = new TableSchema
                {
                    SchemaName = schema,
                    TableName = reader["TABLE_NAME"]?.ToString() ?? string.Empty,
                    TableType = "TABLE"
                };
                tables.Add(table);
            }
            // A MySqlConnection allows one open data reader, and the columns are read on it.
            reader.Close();
            foreach (var table in tables)
                table.Columns = await ReadColumnsAsync(connection, schema, table.TableName);
            return tables;
        }

        /// <summary>
        /// Columns come back in ORDINAL_POSITION order. DATA_TYPE holds the bare type name without
        /// length, e.g. "varchar" for varchar(255), so FullDataType carries no size and MaxLength,
        /// Precision and Scale stay null.
        /// </summary>
        private async Task<List<ColumnSchema>> ReadColumnsAsync(MySqlConnection connection, string schema, string tableName)
        {
            var columns = new List<ColumnSchema>();
            var query = @"
                SELECT COLUMN_NAME, DATA_TYPE, IS_NULLABLE, COLUMN_DEFAULT, ORDINAL_POSITION, COLUMN_KEY, EXTRA
                FROM information_schema.columns 
                WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = @tableName 
                ORDER BY ORDINAL_POSITION";

            using var cmd = new MySqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@schema", schema);
            cmd.Parameters.AddWithValue("@tableName", tableName);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var columnName = reader["COLUMN_NAME"]?.ToString() ?? string.Empty;
                var fullDataType = reader["DATA_TYPE"]?.ToString() ?? string.Empty;
                // Any other IS_NULLABLE value, including a missing one, counts as not nullable.
                var isNullable = string.Equals(reader["IS_NULLABLE"]?.ToString(), "YES", StringComparison.OrdinalIgnoreCase);
                var key = reader["COLUMN_KEY"]?.ToString() ?? string.Empty;

                // IsPrimaryKey starts from COLUMN_KEY = PRI and IsForeignKey starts false, and
                // ApplyPrimaryKeysFromColumns and ApplyForeignKeysToColumns settle both later. A
                // column whose EXTRA mentions auto_increment is flagged as identity. A DBNull
                // default becomes null rather than an empty string.
                columns.Add(new ColumnSchema
                {
                    SchemaName = schema,
                    TableName = tableName,
                    ColumnName = columnName,
                    DataType = NormalizeMariaDbDataType(fullDataType),
                    FullDataType = fullDataType,
                    IsNullable = isNullable,
                    IsPrimaryKey = string.Equals(key, "PRI", StringComparison.OrdinalIgnoreCase),
                    IsForeignKey = false,
                    IsIdentity = reader["EXTRA"]?.ToString()?.Contains("auto_increment", StringComparison.OrdinalIgnoreCase) ?? false,
                    OrdinalPosition = Convert.ToInt32(reader["ORDINAL_POSITION"]),
                    MaxLength = null,
                    Precision = null,
                    Scale = null,
                    DefaultValue = reader["COLUMN_DEFAULT"] == DBNull.Value ? null : reader["COLUMN_DEFAULT"]?.ToString()
                });
            }
            return columns;
        }

        /// <summary>
        /// key_column_usage holds one row per constrained column, and the rows with a referenced
        /// table are foreign-key columns. So a two-column foreign key yields two entries sharing
        /// one ForeignKeyName. The referenced schema is read per row and may differ from the parent
        /// schema.
        /// </summary>
        private async Task<List<ForeignKeySchema>> ReadForeignKeysAsync(MySqlConnection connection, List<TableSchema> tables, string schema)
        {
            var foreignKeys = new List<ForeignKeySchema>();
            var query = @"
                SELECT 
                    CONSTRAINT_NAME,
                    TABLE_NAME AS PARENT_TABLE,
                    COLUMN_NAME AS PARENT_COLUMN,
                    REFERENCED_TABLE_SCHEMA AS REFERENCED_SCHEMA,
                    REFERENCED_TABLE_NAME AS REFERENCED_TABLE,
                    REFERENCED_COLUMN_NAME AS REFERENCED_COLUMN
                FROM information_schema.key_column_usage
                WHERE TABLE_SCHEMA = @schema 
                  AND REFERENCED_TABLE_SCHEMA IS NOT NULL
                  AND REFERENCED_TABLE_NAME IS NOT NULL";

            using var cmd = new MySqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@schema", schema);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                foreignKeys.Add(new ForeignKeySchema
                {
                    ForeignKeyName = reader["CONSTRAINT_NAME"]?.ToString() ?? string.Empty,
                    ParentSchemaName = schema,
                    ParentTableName = reader["PARENT_TABLE"]?.ToString() ?? string.Empty,
                    ParentColumnName = reader["PARENT_COLUMN"]?.ToString() ?? string.Empty,
                    ReferencedSchemaName = reader["REFERENCED_SCHEMA"]?.ToString() ?? string.Empty,
                    ReferencedTableName = reader["REFERENCED_TABLE"]?.ToString() ?? string.Empty,
                    ReferencedColumnName = reader["REFERENCED_COLUMN"]?.ToString() ?? string.Empty
                });
            }
            return foreignKeys;
        }

        /// <summary>
        /// information_schema.statistics has one row per column of each index, so a composite index
        /// yields one IndexSchema per column. The query has no ORDER BY, so rows arrive in no set
        /// order.
        /// </summary>
        private async Task<List<IndexSchema>> ReadIndexesAsync(MySqlConnection connection, List<TableSchema> tables, string schema)
        {
            var indexes = new List<IndexSchema>();
            var query = @"
                SELECT INDEX_NAME, TABLE_NAME, COLUMN_NAME, NON_UNIQUE, SEQ_IN_INDEX
                FROM information_schema.statistics
                WHERE TABLE_SCHEMA = @schema";

            using var cmd = new MySqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@schema", schema);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // OrdinalPosition is the column's 1-based place in its index. MySQL names every
                // primary key index "PRIMARY".
                indexes.Add(new IndexSchema
                {
                    IndexName = reader["INDEX_NAME"]?.ToString() ?? string.Empty,
                    SchemaName = schema,
                    TableName = reader["TABLE_NAME"]?.ToString() ?? string.Empty,
                    ColumnName = reader["COLUMN_NAME"]?.ToString() ?? string.Empty,
                    IsUnique = Convert.ToInt32(reader["NON_UNIQUE"]) == 0,
                    IsPrimaryKey = reader["INDEX_NAME"]?.ToString() == "PRIMARY",
                    OrdinalPosition = Convert.ToInt32(reader["SEQ_IN_INDEX"])
                });
            }
            return indexes;
        }

        /// <summary>
        /// Matches on table and column name, case-insensitively and ignoring schema names, and
        /// overwrites every column's flag. Each column scans the whole foreign-key list.
        /// </summary>
        private void ApplyForeignKeysToColumns(DatabaseSchema databaseSchema)
        {
            foreach (var table in databaseSchema.Tables)
            {
                foreach (var column in table.Columns)
                {
                    var isForeignKey = databaseSchema.ForeignKeys.Exists(fk =>
                        string.Equals(fk.ParentTableName, column.TableName, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(fk.ParentColumnName, column.ColumnName, StringComparison.OrdinalIgnoreCase));

                    column.IsForeignKey = isForeignKey;
                }
            }
        }

        /// <summary>
        /// This only ever sets IsPrimaryKey to true. A column already marked from COLUMN_KEY is
        /// skipped, and one listed in the PRIMARY index is added, so the result is the union of
        /// both sources.
        /// </summary>
        private void ApplyPrimaryKeysFromColumns(DatabaseSchema databaseSchema)
        {
            foreach (var table in databaseSchema.Tables)
            {
                foreach (var column in table.Columns)
                {
                    if (!column.IsPrimaryKey)
                    {
                        var isPrimaryKeyInIndex = databaseSchema.Indexes.Exists(i =>
                            string.Equals(i.TableName, column.TableName, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(i.ColumnName, column.ColumnName, StringComparison.OrdinalIgnoreCase) &&
                            i.IsPrimaryKey);

                        if (isPrimaryKeyInIndex)
                        {
                            column.IsPrimaryKey = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// MySqlConnectionStringBuilder throws on a malformed connection string. Both that case and
        /// a missing or blank Database give "MariaDB".
        /// </summary>
        private string ExtractDatabaseName(string connectionString)
        {
            try
            {
                var csb = new MySqlConnectionStringBuilder(connectionString);
                return !string.IsNullOrWhiteSpace(csb.Database) ? csb.Database : "MariaDB";
            }
            catch
            {
                return "MariaDB";
            }
        }

        /// <summary>
        /// Collapses type families into one name: "tinyint" becomes INTEGER, "double" DECIMAL,
        /// "longtext" VARCHAR, "timestamp" DATETIME and "mediumblob" BLOB. Anything else, such as
        /// "json", comes back trimmed and upper-cased, and blank input gives an empty string.
        /// </summary>
        private string NormalizeMariaDbDataType(string dataType)
        {
            if (string.IsNullOrWhiteSpace(dataType)) return string.Empty;

            var normalizedType = dataType.Trim().ToUpperInvariant();
            return normalizedType switch
            {
                "INT" or "BIGINT" or "SMALLINT" or "TINYINT" or "MEDIUMINT" => "INTEGER",
                "DOUBLE" or "DECIMAL" or "NUMERIC" or "FLOAT" => "DECIMAL",
                "TINYTEXT" or "LONGTEXT" or "VARCHAR" or "CHAR" or "TEXT" or "MEDIUMTEXT" => "VARCHAR",
                "DATETIME" or "TIMESTAMP" or "DATE" => "DATETIME",
                "TINYBLOB" or "LONGBLOB" or "BLOB" or "MEDIUMBLOB" => "BLOB",
                _ => normalizedType
            };
        }
    }
}
