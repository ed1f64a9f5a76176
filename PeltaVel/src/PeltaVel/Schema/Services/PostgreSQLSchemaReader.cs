/*
 * Reads the structure of a PostgreSQL database into a DatabaseSchema: its name, default schema,
 * base tables with their columns, foreign-key column pairs and index key columns. ReadSchemaAsync
 * opens one connection and runs the helper queries on it in sequence; each helper fills one list
 * of the result. After all lists are loaded, two passes mark key columns by matching the
 * foreign-key and index lists against every column, so those passes must run last. Type strings
 * come from information_schema and are reshaped for arrays and for sized character and numeric
 * types.
 */
using PeltaVel.Schema.Interfaces;
using PeltaVel.Schema.Models;
using Npgsql;

namespace PeltaVel.Schema.Services;

public class PostgreSQLSchemaReader : IDatabaseSchemaReader
{
    public async Task<DatabaseSchema> ReadSchemaAsync(string connectionString)
    {
        DatabaseSchema databaseSchema = new DatabaseSchema
        {
            ProviderName = "PostgreSQL"
        };

        // The connection is shared by every helper and disposed when this method returns; each
        // helper disposes its own reader before returning, so the next command can run on the same
        // connection.
        await using NpgsqlConnection connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();

        databaseSchema.DatabaseName = connection.Database;
        // Tables are read before the foreign keys and indexes, but nothing links them until the
        // two passes below.
        databaseSchema.DefaultSchema = await ReadDefaultSchemaAsync(connection);
        databaseSchema.Tables = await ReadTablesAsync(connection);
        databaseSchema.ForeignKeys = await ReadForeignKeysAsync(connection);
        databaseSchema.Indexes = await ReadIndexesAsync(connection);

        // These passes need Tables, Indexes and ForeignKeys already filled; calling them earlier
        // would find empty or unset lists.
        ApplyPrimaryKeysToColumns(databaseSchema);
        ApplyForeignKeysToColumns(databaseSchema);

        return databaseSchema;
    }

    private async Task<string> ReadDefaultSchemaAsync(NpgsqlConnection connection)
    {
        await using NpgsqlCommand command = new NpgsqlCommand(
            @"SELECT current_schema();",
            connection);

        // current_schema() gives NULL when no schema on the search path exists, and the cast then
        // yields null, so "public" is used instead.
        object result = await command.ExecuteScalarAsync();
        return result as string ?? "public";
    }

    private async Task<List<TableSchema>> ReadTablesAsync(NpgsqlConnection connection)
    {
        // Keys are "schema.table" compared with case, so tables whose quoted names differ only in
        // case stay apart.
        var tables = new Dictionary<string, TableSchema>(
            StringComparer.Ordinal);

        // Produces one row per column of each base table outside the system schemas, joined to
        // primary-key constraint columns so is_primary_key is 1 or 0. Rows are sorted by schema,
        // table and ordinal position, so each table's Columns list ends up in column order.
        await using var command = new NpgsqlCommand(
            @"
SELECT
    c.table_schema,
    c.table_name,
    c.column_name,
    c.ordinal_position,
    c.data_type,
    c.is_nullable,
    c.character_maximum_length,
    c.numeric_precision,
    c.numeric_scale,
    c.column_default,
    c.udt_name,
    c.is_identity,
    CASE
        WHEN pk.column_name IS NOT NULL THEN 1
        ELSE 0
    END AS is_primary_key
FROM information_schema.columns c
INNER JOIN information_schema.tables t
    ON t.table_schema = c.table_schema
   AND t.table_name = c.table_name
LEFT JOIN
(
    SELECT
        ku.table_schema,
        ku.table_name,
        ku.column_name
    FROM information_schema.table_constraints tc
    INNER JOIN information_schema.key_column_usage ku
        ON tc.constraint_name = ku.constraint_name
       AND tc.constraint_schema = ku.constraint_schema
       AND tc.table_schema = ku.table_schema
       AND tc.table_name = ku.table_name
    WHERE tc.constraint_type = 'PRIMARY KEY'
) pk
    ON c.table_schema = pk.table_schema
   AND c.table_name = pk.table_name
   AND c.column_name = pk.column_name
WHERE t.table_type = 'BASE TABLE'
  AND c.table_schema NOT IN ('pg_catalog', 'information_schema')
ORDER BY c.table_schema, c.table_name, c.ordinal_position;",
            connection);

        await using var reader = await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            string schemaName = reader["table_schema"]?.ToString() ?? string.Empty;
            string tableName = reader["table_name"]?.ToString() ?? string.Empty;
            string tableKey = $"{schemaName}.{tableName}";

            // The first row of a table creates its TableSchema; later rows for the same key only
            // add columns to it.
            if (!tables.TryGetValue(tableKey, out TableSchema table))
            {
                table = new TableSchema
                {
                    SchemaName = schemaName,
                    TableName = tableName,
                    TableType = "TABLE"
                };

                tables[tableKey] = table;
            }

            string dataType = reader["data_type"]?.ToString() ?? string.Empty;
            string udtName = reader["udt_name"]?.ToString() ?? string.Empty;

            // Length, precision and scale are NULL for types that lack them and stay null here
            // instead of becoming 0.
            int? maxLength = reader["character_maximum_length"] == DBNull.Value
                ? null
                : Convert.ToInt32(reader["character_maximum_length"]);

            int? precision = reader["numeric_precision"] == DBNull.Value
                ? null
                : Convert.ToInt32(reader["numeric_precision"]);

            int? scale = reader["numeric_scale"] == DBNull.Value
                ? null
                : Convert.ToInt32(reader["numeric_scale"]);

            // A missing default stays null rather than an empty string, which the identity check
            // below relies on.
            string defaultValue = reader["column_default"] == DBNull.Value
                ? null
                : reader["column_default"]?.ToString();

            // A column counts as identity when information_schema reports it as one, or when its
            // default calls a sequence, as serial columns do, e.g. a default beginning "nextval("
            // followed by the sequence name.
            bool isIdentityColumn =
                string.Equals(reader["is_identity"]?.ToString(), "YES", StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(defaultValue) &&
                 defaultValue.StartsWith("nextval(", StringComparison.OrdinalIgnoreCase));

            table.Columns.Add(new ColumnSchema
            {
                SchemaName = schemaName,
                TableName = tableName,
                ColumnName = reader["column_name"]?.ToString() ?? string.Empty,
                DataType = NormalizePostgreSQLDataType(dataType, udtName),
                FullDataType = BuildFullDataType(dataType, udtName, maxLength, precision, scale),
                IsNullable = string.Equals(reader["is_nullable"]?.ToString(), "YES", StringComparison.OrdinalIgnoreCase),
                IsPrimaryKey = Convert.ToInt32(reader["is_primary_key"]) == 1,
                IsForeignKey = false,
                IsIdentity = isIdentityColumn,
                OrdinalPosition = Convert.ToInt32(reader["ordinal_position"]),
                MaxLength = maxLength,
                Precision = precision,
                Scale = scale,
                DefaultValue = defaultValue
            });
        }

        return new List<TableSchema>(tables.Values);
    }

    private async Task<List<ForeignKeySchema>> ReadForeignKeysAsync(NpgsqlConnection connection)
    {
        List<ForeignKeySchema> foreignKeys = new List<ForeignKeySchema>();

        // Yields one row per column pair of each foreign key. Joining the referenced key's columns
        // on position_in_unique_constraint = ordinal_position pairs the n-th referencing column
        // with the n-th referenced column, so a two-column key gives two rows with the same name.
        await using NpgsqlCommand command = new NpgsqlCommand(
            @"
SELECT
    tc.constraint_name AS foreign_key_name,
    kcu.table_schema AS parent_schema_name,
    kcu.table_name AS parent_table_name,
    kcu.column_name AS parent_column_name,
    ccu.table_schema AS referenced_schema_name,
    ccu.table_name AS referenced_table_name,
    ccu.column_name AS referenced_column_name
FROM information_schema.table_constraints tc
INNER JOIN information_schema.key_column_usage kcu
    ON tc.constraint_name = kcu.constraint_name
   AND tc.constraint_schema = kcu.constraint_schema
INNER JOIN information_schema.referential_constraints rc
    ON tc.constraint_name = rc.constraint_name
   AND tc.constraint_schema = rc.constraint_schema
INNER JOIN information_schema.key_column_usage ccu
    ON rc.unique_constraint_name = ccu.constraint_name
   AND rc.unique_constraint_schema = ccu.constraint_schema
   AND kcu.position_in_unique_constraint = ccu.ordinal_position
WHERE tc.constraint_type = 'FOREIGN KEY'
  AND kcu.table_schema NOT IN ('pg_catalog', 'information_schema')
ORDER BY kcu.table_schema, kcu.table_name, tc.constraint_name, kcu.ordinal_position;",
            connection);

        await using NpgsqlDataReader reader = await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            foreignKeys.Add(new ForeignKeySchema
            {
                ForeignKeyName = reader["foreign_key_name"]?.ToString() ?? string.Empty,
                ParentSchemaName = reader["parent_schema_name"]?.ToString() ?? string.Empty,
                ParentTableName = reader["parent_table_name"]?.ToString() ?? string.Empty,
                ParentColumnName = reader["parent_column_name"]?.ToString() ?? string.Empty,
                ReferencedSchemaName = reader["referenced_schema_name"]?.ToString() ?? string.Empty,
                ReferencedTableName = reader["referenced_table_name"]?.ToString() ?? string.Empty,
                ReferencedColumnName = reader["referenced_column_name"]?.ToString() ?? string.Empty
            });
        }

        return foreignKeys;
    }

    private async Task<List<IndexSchema>> ReadIndexesAsync(NpgsqlConnection connection)
    {
        List<IndexSchema> indexes = new List<IndexSchema>();

        // Reads indexes straight from pg_catalog. relkind 'r' limits this to ordinary tables.
        // unnest(indkey) WITH ORDINALITY turns the key column list into one row per key column
        // numbered from 1. An expression key is stored as 0 in indkey and matches no pg_attribute
        // row, so it yields no row.
        await using NpgsqlCommand command = new NpgsqlCommand(
            @"
SELECT
    ns.nspname AS schema_name,
    tbl.relname AS table_name,
    idx.relname AS index_name,
    att.attname AS column_name,
    ind.indisunique AS is_unique,
    ind.indisprimary AS is_primary_key,
    ord.ordinal_position
FROM pg_class tbl
INNER JOIN pg_namespace ns
    ON ns.oid = tbl.relnamespace
INNER JOIN pg_index ind
    ON ind.indrelid = tbl.oid
INNER JOIN pg_class idx
    ON idx.oid = ind.indexrelid
INNER JOIN unnest(ind.indkey) WITH ORDINALITY AS ord(attnum, ordinal_position)
    ON TRUE
INNER JOIN pg_attribute att
    ON att.attrelid = tbl.oid
   AND att.attnum = ord.attnum
WHERE tbl.relkind = 'r'
  AND ns.nspname NOT IN ('pg_catalog', 'information_schema')
ORDER BY ns.nspname, tbl.relname, idx.relname, ord.ordinal_position;",
            connection);

        await using NpgsqlDataReader reader = await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            // Each entry is one key column, not one index; a three-column index adds three entries
            // sharing IndexName.
            indexes.Add(new IndexSchema
            {
                IndexName = reader["index_name"]?.ToString() ?? string.Empty,
                SchemaName = reader["schema_name"]?.ToString() ?? string.Empty,
                TableName = reader["table_name"]?.ToString() ?? string.Empty,
                ColumnName = reader["column_name"]?.ToString() ?? string.Empty,
                IsUnique = Convert.ToBoolean(reader["is_unique"]),
                IsPrimaryKey = Convert.ToBoolean(reader["is_primary_key"]),
                OrdinalPosition = Convert.ToInt32(reader["ordinal_position"])
            });
        }

        return indexes;
    }

    /// <summary>
    /// Only ever sets IsPrimaryKey to true, so a column already flagged by the column query stays
    /// flagged even when no primary-key index row matches it. Matching ignores case on schema,
    /// table and column names.
    /// </summary>
    private void ApplyPrimaryKeysToColumns(DatabaseSchema databaseSchema)
    {
        foreach (TableSchema table in databaseSchema.Tables)
        {
            foreach (ColumnSchema column in table.Columns)
            {
                // Scans the whole index list for every column, so the cost grows with columns
                // times index entries.
                bool isPrimaryKey = databaseSchema.Indexes.Exists(i =>
                    string.Equals(i.SchemaName, column.SchemaName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(i.TableName, column.TableName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(i.ColumnName, column.ColumnName, StringComparison.OrdinalIgnoreCase) &&
                    i.IsPrimaryKey);

                if (isPrimaryKey)
                {
                    column.IsPrimaryKey = true;
                }
            }
        }
    }

    /// <summary>
    /// Unlike the primary-key pass, this overwrites IsForeignKey for every column, so a column is a
    /// foreign key exactly when some foreign-key row names it as the referencing column, compared
    /// ignoring case.
    /// </summary>
    private void ApplyForeignKeysToColumns(DatabaseSchema databaseSchema)
    {
        foreach (TableSchema table in databaseSchema.Tables)
        {
            foreach (ColumnSchema column in table.Columns)
            {
                bool isForeignKey = databaseSchema.ForeignKeys.Exists(fk =>
                    string.Equals(fk.ParentSchemaName, column.SchemaName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(fk.ParentTableName, column.TableName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(fk.ParentColumnName, column.ColumnName, StringComparison.OrdinalIgnoreCase));

                column.IsForeignKey = isForeignKey;
            }
        }
    }

    /// <summary>
    /// Gives the base type name. information_schema reports every array column as "ARRAY", and the
    /// element type is in udt_name with a leading underscore, e.g. "ARRAY" with "_int4" becomes
    /// "int4[]". Without an underscore name, "ARRAY" is kept.
    /// </summary>
    private string NormalizePostgreSQLDataType(string dataType, string udtName)
    {
        // Empty or blank input yields an empty string rather than passing whitespace on.
        if (string.IsNullOrWhiteSpace(dataType))
        {
            return string.Empty;
        }

        if (string.Equals(dataType, "ARRAY", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(udtName) && udtName.StartsWith("_", StringComparison.Ordinal))
            {
                return udtName.Substring(1) + "[]";
            }

            return "ARRAY";
        }

        return dataType;
    }

    /// <summary>
    /// Adds size details to the type name as PostgreSQL writes them, e.g. numeric with precision 10
    /// and scale 2 gives "numeric(10,2)", and numeric with only precision 10 gives "numeric(10)".
    /// Other types come back unchanged apart from the array form.
    /// </summary>
    private string BuildFullDataType(
        string dataType,
        string udtName,
        int? maxLength,
        int? precision,
        int? scale)
    {
        if (string.IsNullOrWhiteSpace(dataType))
        {
            return string.Empty;
        }

        // Only the character family uses maxLength; a character column with no length set, such as
        // unbounded varchar, keeps the bare name.
        if (string.Equals(dataType, "character varying", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(dataType, "character", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(dataType, "varchar", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(dataType, "char", StringComparison.OrdinalIgnoreCase))
        {
            if (maxLength.HasValue)
            {
                return $"{dataType}({maxLength})";
            }

            return dataType;
        }

        if (string.Equals(dataType, "numeric", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(dataType, "decimal", StringComparison.OrdinalIgnoreCase))
        {
            // Both values present gives the two-part form; when neither is known the bare name is
            // returned, e.g. an unconstrained numeric.
            if (precision.HasValue && scale.HasValue)
            {
                return $"{dataType}({precision},{scale})";
            }

            if (precision.HasValue)
            {
                return $"{dataType}({precision})";
            }

            return dataType;
        }

        // Arrays get the same element-type form as NormalizePostgreSQLDataType, so DataType and
        // FullDataType are equal for array columns.
        if (string.Equals(dataType, "ARRAY", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(udtName) && udtName.StartsWith("_", StringComparison.Ordinal))
            {
                return udtName.Substring(1) + "[]";
            }

            return "ARRAY";
        }

        return dataType;
    }
}
