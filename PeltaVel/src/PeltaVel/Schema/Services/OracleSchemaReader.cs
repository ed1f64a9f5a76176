/*
 * Reads the tables, columns, foreign keys and index columns of one Oracle schema from the data
 * dictionary views into a DatabaseSchema. ReadSchemaAsync opens a single connection and hands it
 * to each reader in turn, and each query is filtered to the schema that GetCurrentSchemaAsync
 * returns. ReadTablesAsync runs ReadColumnsAsync for each table while its own reader is still
 * open, so two readers share the connection at once. After loading, two in-memory passes set the
 * column flags: foreign-key flags come from the foreign-key rows, and primary-key flags come from
 * index rows tied to a primary-key constraint.
 */
using PeltaVel.Schema.Interfaces;
using PeltaVel.Schema.Models;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PeltaVel.Schema.Services
{
    /// <summary>
    /// Has no fields, so each call builds its own connection and result and shares nothing with
    /// other calls.
    /// </summary>
    public class OracleSchemaReader : IDatabaseSchemaReader
    {
        /// <summary>
        /// Returns a complete schema or lets the first exception from opening or querying
        /// propagate. ExtractDatabaseName runs before the connection opens, so the database name
        /// comes only from parsing the string.
        /// </summary>
        public async Task<DatabaseSchema> ReadSchemaAsync(string connectionString)
        {
            // DefaultSchema stays empty until the connection is open and the current schema has
            // been queried.
            var databaseSchema = new DatabaseSchema
            {
                ProviderName = "Oracle",
                DatabaseName = ExtractDatabaseName(connectionString),
                DefaultSchema = string.Empty
            };
            // The connection is disposed in the finally block, so it is released even when a query
            // throws partway through.
            var connection = new OracleConnection(connectionString);
            try
            {
                await connection.OpenAsync();
                // The current schema is read first because every later query uses it as the owner
                // filter. Tables owned by other users are never included.
                databaseSchema.DefaultSchema = await GetCurrentSchemaAsync(connection);
                // Every column comes back from this step with IsPrimaryKey and IsForeignKey set to
                // false, so the flag passes below decide both values.
                databaseSchema.Tables = await ReadTablesAsync(connection, databaseSchema.DefaultSchema);
                // Foreign keys for the whole owner come from one query, not one query per table.
                databaseSchema.ForeignKeys = await ReadForeignKeysAsync(connection, databaseSchema.Tables, databaseSchema.DefaultSchema);
                // Each indexed column is its own entry, so an index on two columns adds two
                // entries with the same IndexName.
                databaseSchema.Indexes = await ReadIndexesAsync(connection, databaseSchema.Tables, databaseSchema.DefaultSchema);
                // These two steps must run after the foreign keys and indexes are loaded, because
                // they only match against those lists.
                ApplyForeignKeysToColumns(databaseSchema);
                // Columns start as false, so a column ends up true only when a primary-key index
                // row matches it.
                ApplyPrimaryKeysFromColumns(databaseSchema);
                return databaseSchema;
            }
            finally
            {
                // Disposing the connection also closes it, whether the method returned or threw.
                await connection.DisposeAsync();
            }
        }
        /// <summary>
        /// Reads the session's current schema, which can differ from the login user if the session
        /// has switched schema.
        /// </summary>
        private async Task<string> GetCurrentSchemaAsync(OracleConnection connection)
        {
            // DUAL has exactly one row, so ExecuteScalarAsync gets a single value.
            var cmd = new OracleCommand("SELECT SYS_CONTEXT('USERENV', 'CURRENT_SCHEMA') FROM DUAL", connection);
            try
            {
                var owner = await cmd.ExecuteScalarAsync();
                // A null result becomes "UNKNOWN". That value is then used as the owner filter, so
                // the later queries would match no rows.
                return owner?.ToString() ?? "UNKNOWN";
            }
            finally
            {
                await cmd.DisposeAsync();
            }
        }
        /// <summary>
        /// ALL_TABLES lists only real tables and no views, which is why TableType is fixed to
        /// "TABLE". ORDER BY keeps the returned list sorted by table name.
        /// </summary>
        private async Task<List<TableSchema>> ReadTablesAsync(OracleConnection connection, string owner)
        {
            var tables = new List<TableSchema>();
            var cmd = new OracleCommand(@"
                SELECT OWNER, TABLE_NAME 
                FROM ALL_TABLES 
                WHERE OWNER = :owner 
                ORDER BY TABLE_NAME", connection);
            try
            {
                // The owner is bound as a parameter, not concatenated into the SQL text.
                cmd.Parameters.Add(new OracleParameter(":owner", owner));
                var reader = await cmd.ExecuteReaderAsync();
                try
                {
                    while (await reader.ReadAsync())
                    {
                        // The column query runs for each table row before the next row is read, so
                        // a schema with N tables costs N + 1 queries.
                        var table = new TableSchema
                        {
                            SchemaName = reader["OWNER"]?.ToString() ?? string.Empty,
                            TableName = reader["TABLE_NAME"]?.ToString() ?? string.Empty,
                            TableType = "TABLE",
                            Columns = await ReadColumnsAsync(connection, reader["OWNER"]?.ToString() ?? string.Empty, reader["TABLE_NAME"]?.ToString() ?? string.Empty)
                        };
                        tables.Add(table);
                    }
                    return tables;
                }
                finally
                {
                    await reader.DisposeAsync();
                }
            }
            finally
            {
                await cmd.DisposeAsync();
            }
        }
        /// <summary>
        /// Rows are ordered by COLUMN_ID, so the list follows the order in which the columns were
        /// declared.
        /// </summary>
        private async Task<List<ColumnSchema>> ReadColumnsAsync(OracleConnection connection, string schemaName, string tableName)
        {
            var columns = new List<ColumnSchema>();
            var cmd = new OracleCommand(@"
                SELECT COLUMN_ID, COLUMN_NAME, DATA_TYPE, NULLABLE, DATA_LENGTH, DATA_PRECISION, DATA_SCALE, DATA_DEFAULT
                FROM ALL_TAB_COLUMNS 
                WHERE OWNER = :owner AND TABLE_NAME = :tableName 
                ORDER BY COLUMN_ID", connection);
            try
            {
                cmd.Parameters.Add(new OracleParameter(":owner", schemaName));
                cmd.Parameters.Add(new OracleParameter(":tableName", tableName));
                var reader = await cmd.ExecuteReaderAsync();
                try
                {
                    while (await reader.ReadAsync())
                    {
                        var colName = reader["COLUMN_NAME"]?.ToString() ?? string.Empty;
                        // DATA_TYPE holds the base type name only. For example, NUMBER(10,2)
                        // arrives as "NUMBER", with 10 and 2 in DATA_PRECISION and DATA_SCALE.
                        var fullType = reader["DATA_TYPE"]?.ToString() ?? string.Empty;
                        // Oracle reports nullability as "Y" or "N". Any other value, including
                        // null, is treated as not nullable.
                        var isNullable = reader["NULLABLE"]?.ToString() == "Y";

                        // Dictionary nulls in length, precision and scale become null rather than
                        // zero. For example, a VARCHAR2 column has no precision or scale, and a
                        // NUMBER declared without precision leaves Precision null.
                        columns.Add(new ColumnSchema
                        {
                            SchemaName = schemaName,
                            TableName = tableName,
                            ColumnName = colName,
                            DataType = NormalizeOracleDataType(fullType),
                            FullDataType = fullType,
                            IsNullable = isNullable,
                            IsPrimaryKey = false,
                            IsForeignKey = false,
                            IsIdentity = false,
                            OrdinalPosition = Convert.ToInt32(reader["COLUMN_ID"]),
                            MaxLength = reader["DATA_LENGTH"] != DBNull.Value ? Convert.ToInt32(reader["DATA_LENGTH"]) : (int?)null,
                            Precision = reader["DATA_PRECISION"] != DBNull.Value ? Convert.ToInt32(reader["DATA_PRECISION"]) : (int?)null,
                            Scale = reader["DATA_SCALE"] != DBNull.Value ? Convert.ToInt32(reader["DATA_SCALE"]) : (int?)null,
                            DefaultValue = reader["DATA_DEFAULT"] == DBNull.Value ? null : reader["DATA_DEFAULT"]?.ToString()
                        });
                    }
                    return columns;
                }
                finally
                {
                    await reader.DisposeAsync();
                }
            }
            finally
            {
                await cmd.DisposeAsync();
            }
        }
        /// <summary>
        /// Builds one row per column of each referential ('R') constraint. Alias b gives the
        /// constraint's own columns, and alias c gives the columns of the key it references, joined
        /// on POSITION so that composite keys pair up in order. A key on (A, B) that references (X,
        /// Y) yields two rows: A to X and B to Y.
        /// </summary>
        private async Task<List<ForeignKeySchema>> ReadForeignKeysAsync(OracleConnection connection, List<TableSchema> tables, string owner)
        {
            var foreignKeys = new List<ForeignKeySchema>();
            var cmd = new OracleCommand(@"
                SELECT 
                    a.CONSTRAINT_NAME,
                    a.TABLE_NAME AS PARENT_TABLE,
                    b.COLUMN_NAME AS PARENT_COLUMN,
                    c.OWNER AS REFERENCED_OWNER,
                    c.TABLE_NAME AS REFERENCED_TABLE,
                    c.COLUMN_NAME AS REFERENCED_COLUMN
                FROM ALL_CONSTRAINTS a
                JOIN ALL_CONS_COLUMNS b ON a.CONSTRAINT_NAME = b.CONSTRAINT_NAME AND a.OWNER = b.OWNER
                JOIN ALL_CONS_COLUMNS c ON a.R_CONSTRAINT_NAME = c.CONSTRAINT_NAME AND a.R_OWNER = c.OWNER AND b.POSITION = c.POSITION
                WHERE a.OWNER = :owner 
                  AND a.CONSTRAINT_TYPE = 'R'", connection);
            try
            {
                cmd.Parameters.Add(new OracleParameter(":owner", owner));
                var reader = await cmd.ExecuteReaderAsync();
                try
                {
                    while (await reader.ReadAsync())
                    {
                        // ParentSchemaName is the filter owner because the WHERE clause admits
                        // only constraints of that owner. The referenced owner comes from the row,
                        // since the target table may belong to another schema.
                        foreignKeys.Add(new ForeignKeySchema
                        {
                            ForeignKeyName = reader["CONSTRAINT_NAME"]?.ToString() ?? string.Empty,
                            ParentSchemaName = owner,
                            ParentTableName = reader["PARENT_TABLE"]?.ToString() ?? string.Empty,
                            ParentColumnName = reader["PARENT_COLUMN"]?.ToString() ?? string.Empty,
                            ReferencedSchemaName = reader["REFERENCED_OWNER"]?.ToString() ?? string.Empty,
                            ReferencedTableName = reader["REFERENCED_TABLE"]?.ToString() ?? string.Empty,
                            ReferencedColumnName = reader["REFERENCED_COLUMN"]?.ToString() ?? string.Empty
                        });
                    }
                    return foreignKeys;
                }
                finally
                {
                    await reader.DisposeAsync();
                }
            }
            finally
            {
                await cmd.DisposeAsync();
            }
        }
        /// <summary>
        /// Returns one entry per indexed column of tables owned by the owner, filtered on
        /// TABLE_OWNER, so an index owned by another user on these tables is still included. The
        /// query has no ORDER BY, so the order of entries is whatever Oracle returns.
        /// </summary>
        private async Task<List<IndexSchema>> ReadIndexesAsync(OracleConnection connection, List<TableSchema> tables, string owner)
        {
            var indexes = new List<IndexSchema>();
            var cmd = new OracleCommand(@"
                SELECT ic.INDEX_NAME, ic.TABLE_NAME, ic.COLUMN_NAME, ic.COLUMN_POSITION, i.UNIQUENESS, pk.CONSTRAINT_TYPE
                FROM ALL_IND_COLUMNS ic
                JOIN ALL_INDEXES i ON i.OWNER = ic.INDEX_OWNER AND i.INDEX_NAME = ic.INDEX_NAME
                LEFT JOIN ALL_CONSTRAINTS pk ON pk.OWNER = ic.TABLE_OWNER AND pk.TABLE_NAME = ic.TABLE_NAME
                    AND pk.CONSTRAINT_TYPE = 'P' AND pk.INDEX_NAME = ic.INDEX_NAME
                WHERE ic.TABLE_OWNER = :owner", connection);
            try
            {
                // The LEFT JOIN yields a null CONSTRAINT_TYPE for indexes that back no primary
                // key, and that null makes IsPrimaryKey false below.
                cmd.Parameters.Add(new OracleParameter(":owner", owner));
                var reader = await cmd.ExecuteReaderAsync();
                try
                {
                    while (await reader.ReadAsync())
                    {
                        indexes.Add(new IndexSchema
                        {
                            IndexName = reader["INDEX_NAME"]?.ToString() ?? string.Empty,
                            SchemaName = owner,
                            TableName = reader["TABLE_NAME"]?.ToString() ?? string.Empty,
                            ColumnName = reader["COLUMN_NAME"]?.ToString() ?? string.Empty,
                            IsUnique = reader["UNIQUENESS"]?.ToString() == "UNIQUE",
                            IsPrimaryKey = reader["CONSTRAINT_TYPE"]?.ToString() == "P",
                            OrdinalPosition = Convert.ToInt32(reader["COLUMN_POSITION"])
                        });
                    }
                    return indexes;
                }
                finally
                {
                    await reader.DisposeAsync();
                }
            }
            finally
            {
                await cmd.DisposeAsync();
            }
        }
        /// <summary>
        /// Scans the whole foreign-key list for each column, so the work grows with columns times
        /// foreign-key rows.
        /// </summary>
        private void ApplyForeignKeysToColumns(DatabaseSchema databaseSchema)
        {
            foreach (var table in databaseSchema.Tables)
            {
                foreach (var column in table.Columns)
                {
                    // Matching uses table and column name only, ignoring case. Schema names are
                    // not compared, so a key on a same-named table elsewhere would also mark this
                    // column.
                    var isFk = databaseSchema.ForeignKeys.Exists(fk =>
                        string.Equals(fk.ParentTableName, column.TableName, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(fk.ParentColumnName, column.ColumnName, StringComparison.OrdinalIgnoreCase));
                    // This overwrites the flag on every column. A column with no matching key ends
                    // up false.
                    column.IsForeignKey = isFk;
                }
            }
        }
        /// <summary>
        /// Uses the same name-only, case-insensitive matching as the foreign-key pass, but against
        /// index rows whose IsPrimaryKey is set. A primary key on (ORDER_ID, LINE_NO) produces two
        /// such rows, so both columns are marked.
        /// </summary>
        private void ApplyPrimaryKeysFromColumns(DatabaseSchema databaseSchema)
        {
            foreach (var table in databaseSchema.Tables)
            {
                foreach (var column in table.Columns)
                {
                    // This step only ever sets the flag to true and never clears it. A column
                    // already marked keeps its mark.
                    if (!column.IsPrimaryKey)
                    {
                        var isPk = databaseSchema.Indexes.Exists(i =>
                            string.Equals(i.TableName, column.TableName, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(i.ColumnName, column.ColumnName, StringComparison.OrdinalIgnoreCase) &&
                            i.IsPrimaryKey);
                        if (isPk)
                        {
                            column.IsPrimaryKey = true;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only parses the string and never connects. A data source that ends in a slash, such as
        /// "dbhost/", yields an empty name.
        /// </summary>
        private string ExtractDatabaseName(string connectionString)
        {
            try
            {
                var builder = new OracleConnectionStringBuilder(connectionString);
                // The name is taken after the last slash. For example, "dbhost:1521/ORCL" gives
                // "ORCL", and a data source with no slash is returned whole.
                return string.IsNullOrWhiteSpace(builder.DataSource)
                    ? "OracleDB"
                    : builder.DataSource.Split('/').LastOrDefault() ?? "OracleDB";
            }
            catch
            {
                // Any parse failure falls back to the same fixed name, so reading the schema is
                // never blocked by an odd connection string.
                return "OracleDB";
            }
        }
        /// <summary>
        /// Maps Oracle type names to generic names, while the caller keeps the raw name in
        /// FullDataType. Null or whitespace input returns an empty string.
        /// </summary>
        private string NormalizeOracleDataType(string dataType)
        {
            if (string.IsNullOrWhiteSpace(dataType))
                return string.Empty;
            // Input is trimmed and upper-cased before matching. For example, " varchar2" maps to
            // "VARCHAR".
            var normalized = dataType.Trim().ToUpperInvariant();
            // The constant cases are checked before the guarded TIMESTAMP( case. "TIMESTAMP(6)
            // WITH TIME ZONE" also starts with "TIMESTAMP(", so it maps to "DATETIME". Types not
            // listed, such as "RAW" or "FLOAT", come back upper-cased and otherwise unchanged.
            return normalized switch
            {
                "NUMBER" => "DECIMAL",
                "VARCHAR2" or "NVARCHAR2" or "CHAR" or "NCHAR" => "VARCHAR",
                "CLOB" or "NCLOB" => "TEXT",
                "TIMESTAMP" or "DATE" => "DATETIME",
                // The dictionary reports timestamps with their precision, as in "TIMESTAMP(6)".
                _ when normalized.StartsWith("TIMESTAMP(") => "DATETIME",
                "BLOB" => "BLOB",
                _ => normalized
            };
        }
    }
}
