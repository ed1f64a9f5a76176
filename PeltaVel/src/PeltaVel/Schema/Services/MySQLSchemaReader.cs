/*
 * Reads the structure of one MySQL database from information_schema into a DatabaseSchema, all
 * over a single open connection. ReadSchemaAsync sets the order: tables, with each table's columns
 * read right after the table list, then foreign keys, then indexes. Two in-memory passes then set
 * column flags from those lists. Every query filters on the database name taken from the
 * connection string. Each column keeps its raw MySQL type next to a coarser normalized one.
 */
using PeltaVel.Schema.Interfaces;
using PeltaVel.Schema.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PeltaVel.Schema.Services
{
    /// <summary>
    /// Reads tables, columns, foreign keys and indexes for the single database named in the
    /// connection string.
    /// </summary>
    public class MySQLSchemaReader : IDatabaseSchemaReader
    {
        /// <summary>
        /// Connection or query errors are not caught here and reach the caller. The await using
        /// declaration still disposes the connection when that happens.
        /// </summary>
        public async Task<DatabaseSchema> ReadSchemaAsync(string connectionString)
        {
            // In MySQL a database and a schema are the same thing, so the database name also
            // serves as the schema that every information_schema query filters on.
            var databaseSchema = new DatabaseSchema
            {
                ProviderName = "MySQL",
                DatabaseName = ExtractDatabaseName(connectionString),
                DefaultSchema = ExtractDatabaseName(connectionString)
            };

            await using var connection = new MySqlConnection(connectionString);
            await connection.OpenAsync();

            // The reads are awaited one after another, not run together, because they all share
            // this one connection.
            databaseSchema.Tables = await ReadTablesAsync(connection, databaseSchema.DefaultSchema);
            databaseSchema.ForeignKeys = await ReadForeignKeysAsync(connection, databaseSchema.Tables, databaseSchema.DefaultSchema);
            databaseSchema.Indexes = await ReadIndexesAsync(connection, databaseSchema.Tables, databaseSchema.DefaultSchema);

            // Column flags are applied only after tables, foreign keys and indexes are all loaded,
            // because each pass matches columns against those lists by name.
            ApplyForeignKeysToColumns(databaseSchema);
            // ApplyPrimaryKeysFromColumns only turns flags on, so a column marked from COLUMN_KEY
            // keeps its flag. The PRIMARY index can add a flag that COLUMN_KEY missed, but it
            // never clears one.
            ApplyPrimaryKeysFromColumns(databaseSchema);

            return databaseSchema;
        }

        /// <summary>
        /// Only rows of type 'BASE TABLE' are kept, so views are left out. Tables come back sorted
        /// by name, each tagged with the type "TABLE". A database with no tables yields an empty
        /// list, and no column queries are run.
        /// </summary>
        private async Task<List<TableSchema>> ReadTablesAsync(MySqlConnection connection, string schema)
        {
            var tables = new List<TableSchema>();

            await using var cmd = new MySqlCommand(@"
                SELECT TABLE_NAME 
                FROM information_schema.tables 
                WHERE TABLE_SCHEMA = @schema 
                  AND TABLE_TYPE = 'BASE TABLE'
                ORDER BY TABLE_NAME", connection);

            cmd.Parameters.AddWithValue("@schema", schema);

            await using var reader = await cmd.ExecuteReaderAsync();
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

            // Closed before the column queries because a MySqlConnection allows only one open data
            // reader at a time, and each table's columns are read on this same connection.
            await reader.CloseAsync();

            // Each table gets its own column query, so a database with 20 tables costs 21 queries
            // in all.
            foreach (var table in tables)
            {
                table.Columns = await ReadColumnsAsync(connection, schema, table.TableName);
            }

            return tables;
        }

        /// <summary>
        /// Columns come back in ORDINAL_POSITION order, which is their order in the table
        /// definition. MaxLength, Precision and Scale are always left null. FullDataType holds the
        /// bare DATA_TYPE value, with no length or precision attached.
        /// </summary>
        private async Task<List<ColumnSchema>> ReadColumnsAsync(MySqlConnection connection, string schema, string tableName)
        {
            var columns = new List<ColumnSchema>();

            await using var cmd = new MySqlCommand(@"
                SELECT COLUMN_NAME, DATA_TYPE, IS_NULLABLE, COLUMN_DEFAULT, ORDINAL_POSITION, COLUMN_KEY, EXTRA
                FROM information_schema.columns 
                WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = @tableName 
                ORDER BY ORDINAL_POSITION", connection);

            cmd.Parameters.AddWithValue("@schema", schema);
            cmd.Parameters.AddWithValue("@tableName", tableName);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // A null name becomes an empty string rather than null. The same applies to the
                // raw data type and the column key.
                var columnName = reader["COLUMN_NAME"]?.ToString() ?? string.Empty;
                var rawDataType = reader["DATA_TYPE"]?.ToString() ?? string.Empty;
                // Any value other than "YES", including null, counts as not nullable.
                var isNullable = string.Equals(reader["IS_NULLABLE"]?.ToString(), "YES", StringComparison.OrdinalIgnoreCase);
                // Only "PRI" in COLUMN_KEY marks a primary key. Other values such as "UNI" or
                // "MUL", and the empty string, give false.
                var columnKey = reader["COLUMN_KEY"]?.ToString() ?? string.Empty;
                // EXTRA holds flags such as auto_increment; a null EXTRA means not an identity.
                bool isIdentity = reader["EXTRA"]?.ToString()?.Contains("auto_increment", StringComparison.OrdinalIgnoreCase) ?? false;

                // IsForeignKey always starts false here. ApplyForeignKeysToColumns fills it in
                // once every foreign key has been read. A DBNull default becomes null, so a
                // missing default can be told apart from a default that is an empty string.
                columns.Add(new ColumnSchema
                {
                    SchemaName = schema,
                    TableName = tableName,
                    ColumnName = columnName,
                    DataType = NormalizeMySqlDataType(rawDataType),
                    FullDataType = rawDataType,
                    IsNullable = isNullable,
                    IsPrimaryKey = string.Equals(columnKey, "PRI", StringComparison.OrdinalIgnoreCase),
                    IsForeignKey = false,
                    IsIdentity = isIdentity,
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
        /// key_column_usage holds one row per column of every key constraint. Primary and unique
        /// keys have no referenced table, so the two IS NOT NULL filters leave only foreign key
        /// columns. A two-column foreign key therefore gives two entries that share one
        /// ForeignKeyName. No ORDER BY is given, so the order of the rows is not fixed.
        /// </summary>
        private async Task<List<ForeignKeySchema>> ReadForeignKeysAsync(MySqlConnection connection, List<TableSchema> tables, string schema)
        {
            var foreignKeys = new List<ForeignKeySchema>();

            await using var cmd = new MySqlCommand(@"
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
                  AND REFERENCED_TABLE_NAME IS NOT NULL", connection);

            cmd.Parameters.AddWithValue("@schema", schema);

            await using var reader = await cmd.ExecuteReaderAsync();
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
        /// information_schema.statistics has one row per column of each index, and SEQ_IN_INDEX is
        /// that column's 1-based place in the index. A composite index on (a, b) gives two entries:
        /// a with position 1 and b with position 2.
        /// </summary>
        private async Task<List<IndexSchema>> ReadIndexesAsync(MySqlConnection connection, List<TableSchema> tables, string schema)
        {
            var indexes = new List<IndexSchema>();

            await using var cmd = new MySqlCommand(@"
                SELECT INDEX_NAME, TABLE_NAME, COLUMN_NAME, NON_UNIQUE, SEQ_IN_INDEX
                FROM information_schema.statistics
                WHERE TABLE_SCHEMA = @schema", connection);

            cmd.Parameters.AddWithValue("@schema", schema);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // A NON_UNIQUE of 0 sets IsUnique to true, and 1 sets it to false. IsPrimaryKey is
                // an exact, case-sensitive match on the index name "PRIMARY".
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
        /// Every column's IsForeignKey is overwritten, not just set when a match is found. Each
        /// column scans the whole foreign key list, so the work grows with the number of columns
        /// times the number of foreign key rows.
        /// </summary>
        private void ApplyForeignKeysToColumns(DatabaseSchema databaseSchema)
        {
            foreach (var table in databaseSchema.Tables)
            {
                foreach (var column in table.Columns)
                {
                    // The referenced side of each foreign key is not checked. A column is flagged
                    // only when it is the referencing column in its own table.
                    var isForeignKey = databaseSchema.ForeignKeys.Exists(fk =>
                        string.Equals(fk.ParentTableName, column.TableName, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(fk.ParentColumnName, column.ColumnName, StringComparison.OrdinalIgnoreCase));

                    // Matches on table and column name only, ignoring case, so each column of a
                    // multi-column foreign key is flagged on its own.
                    column.IsForeignKey = isForeignKey;
                }
            }
        }

        /// <summary>
        /// Adds primary key flags from the indexes for columns that COLUMN_KEY did not already
        /// mark. Like the foreign key pass, it matches on table and column name, ignoring case.
        /// </summary>
        private void ApplyPrimaryKeysFromColumns(DatabaseSchema databaseSchema)
        {
            foreach (var table in databaseSchema.Tables)
            {
                foreach (var column in table.Columns)
                {
                    // This pass only adds the flag; columns already marked from COLUMN_KEY are
                    // kept as they are.
                    if (column.IsPrimaryKey)
                        continue;

                    // Every column of a composite PRIMARY index is matched, so each column of a
                    // multi-column key gets flagged.
                    var isPrimaryKey = databaseSchema.Indexes.Exists(i =>
                        string.Equals(i.TableName, column.TableName, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(i.ColumnName, column.ColumnName, StringComparison.OrdinalIgnoreCase) &&
                        i.IsPrimaryKey);

                    if (isPrimaryKey)
                        column.IsPrimaryKey = true;
                }
            }
        }

        /// <summary>
        /// ReadSchemaAsync calls this twice, once for DatabaseName and once for DefaultSchema, and
        /// the string is parsed each time. The bare catch turns any parse error into the fallback
        /// name. The invalid string then fails later, when the connection is opened.
        /// </summary>
        private string ExtractDatabaseName(string connectionString)
        {
            try
            {
                var builder = new MySqlConnectionStringBuilder(connectionString);
                // A missing or blank Database, or a string that cannot be parsed, falls back to
                // "MySQLDB", which then becomes the schema filter.
                return string.IsNullOrWhiteSpace(builder.Database) ? "MySQLDB" : builder.Database;
            }
            catch
            {
                return "MySQLDB";
            }
        }

        /// <summary>
        /// Folds MySQL type names into a few broad groups. For example, "tinyint" becomes
        /// "INTEGER", "double" becomes "DECIMAL", "longtext" becomes "VARCHAR" and "timestamp"
        /// becomes "DATETIME".
        /// </summary>
        private string NormalizeMySqlDataType(string dataType)
        {
            // A null, empty or whitespace type gives an empty string instead of throwing.
            if (string.IsNullOrWhiteSpace(dataType))
                return string.Empty;

            // DATA_TYPE carries no length, so "varchar" maps straight to "VARCHAR"; types not
            // listed come back trimmed and upper-cased, for example "json" becomes "JSON".
            return dataType.Trim().ToUpperInvariant() switch
            {
                "INT" or "BIGINT" or "SMALLINT" or "TINYINT" or "MEDIUMINT" => "INTEGER",
                "DECIMAL" or "NUMERIC" or "DOUBLE" or "FLOAT" => "DECIMAL",
                "VARCHAR" or "CHAR" or "TEXT" or "MEDIUMTEXT" or "TINYTEXT" or "LONGTEXT" => "VARCHAR",
                "DATETIME" or "TIMESTAMP" or "DATE" => "DATETIME",
                "BLOB" or "MEDIUMBLOB" or "LONGBLOB" or "TINYBLOB" => "BLOB",
                _ => dataType.Trim().ToUpperInvariant()
            };
        }
    }
}
