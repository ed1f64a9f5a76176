/*
 * Reads a SQL Server catalog into one DatabaseSchema over a single open connection.
 * ReadSchemaAsync runs four queries one after another: default schema, table columns, foreign key
 * columns and index columns. Each query has its own command and reader, and both are disposed
 * before the next query starts. Columns are first built with IsForeignKey false. Only after both
 * tables and foreign keys are loaded does a pass flag each column that appears as a foreign key's
 * parent column. The finished schema then goes to the type safety service, which sees the complete
 * table, key and index lists.
 */
using PeltaVel.Schema.Interfaces;
using PeltaVel.Schema.Models;
using Microsoft.Data.SqlClient;

namespace PeltaVel.Schema.Services;

/// <summary>
/// Builds a single DatabaseSchema from a SQL Server database, covering the user tables of every
/// schema, from the sys catalog views.
/// </summary>
public class SqlServerSchemaReader : IDatabaseSchemaReader
{
    /// <summary>
    /// One instance per reader, applied once per ReadSchemaAsync call to the fully built schema.
    /// </summary>
    private readonly ColumnTypeSafetyService _columnTypeSafetyService = new ColumnTypeSafetyService();

    /// <summary>
    /// Reads the whole schema over one connection that is opened here and disposed on return.
    /// </summary>
    public async Task<DatabaseSchema> ReadSchemaAsync(string connectionString)
    {
        // The provider name is fixed here; the database name and the lists are filled in from the
        // open connection below.
        DatabaseSchema databaseSchema = new DatabaseSchema
        {
            ProviderName = "SQLServer"
        };

        // await using disposes the connection when the method leaves, also when a query throws, so
        // a failed read leaves no open connection behind.
        await using SqlConnection connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        // After OpenAsync, Database names the database the connection is in, which is the catalog
        // the sys queries below read.
        databaseSchema.DatabaseName = connection.Database;
        databaseSchema.DefaultSchema = await ReadDefaultSchemaAsync(connection);
        databaseSchema.Tables = await ReadTablesAsync(connection);
        databaseSchema.ForeignKeys = await ReadForeignKeysAsync(connection);
        databaseSchema.Indexes = await ReadIndexesAsync(connection);

        // Must run after both Tables and ForeignKeys are set: column rows were created with
        // IsForeignKey false and get their real flag only here.
        ApplyForeignKeysToColumns(databaseSchema);

        // Marks the types that reports cannot show (geography, xml, ...) and sets their
        // bracketed select expressions.
        _columnTypeSafetyService.ApplySafetyRules(databaseSchema);

        return databaseSchema;
    }

    private async Task<string> ReadDefaultSchemaAsync(SqlConnection connection)
    {
        await using SqlCommand command = new SqlCommand(@"SELECT SCHEMA_NAME();", connection);

        // ExecuteScalarAsync returns the first column of the first row; SCHEMA_NAME() with no
        // argument names the caller's default schema.
        object result = await command.ExecuteScalarAsync();
        // Only a null result falls back to dbo.
        return result?.ToString() ?? "dbo";
    }

    private async Task<List<TableSchema>> ReadTablesAsync(SqlConnection connection)
    {
        // Rows arrive one per column, so the dictionary groups them by "schema.table"; with the
        // ignore-case comparer, keys that differ only in case land in one TableSchema.
        var tables = new Dictionary<string, TableSchema>(StringComparer.OrdinalIgnoreCase);

        // Only sys.tables rows with is_ms_shipped = 0 are read, so views and shipped system tables
        // are left out. The left joins keep columns that have no default or are outside the
        // primary key. The ORDER BY delivers each table's columns by column_id.
        await using var command = new SqlCommand(
            @"
SELECT
    s.name AS table_schema,
    t.name AS table_name,
    c.name AS column_name,
    c.column_id AS ordinal_position,
    ty.name AS data_type,
    c.is_nullable,
    c.max_length,
    c.precision,
    c.scale,
    c.is_identity,
    dc.definition AS column_default,
    CASE WHEN pk.column_id IS NOT NULL THEN 1 ELSE 0 END AS is_primary_key
FROM sys.tables t
INNER JOIN sys.schemas s
    ON s.schema_id = t.schema_id
INNER JOIN sys.columns c
    ON c.object_id = t.object_id
INNER JOIN sys.types ty
    ON ty.user_type_id = c.user_type_id
LEFT JOIN sys.default_constraints dc
    ON dc.object_id = c.default_object_id
LEFT JOIN
(
    SELECT ic.object_id, ic.column_id
    FROM sys.indexes i
    INNER JOIN sys.index_columns ic
        ON ic.object_id = i.object_id
       AND ic.index_id = i.index_id
    WHERE i.is_primary_key = 1
) pk
    ON pk.object_id = c.object_id
   AND pk.column_id = c.column_id
WHERE t.is_ms_shipped = 0
ORDER BY s.name, t.name, c.column_id;",
            connection);

        await using var reader = await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            // ?. guards a null cell; a DBNull cell becomes an empty string through ToString.
            string schemaName = reader["table_schema"]?.ToString() ?? string.Empty;
            string tableName = reader["table_name"]?.ToString() ?? string.Empty;
            string tableKey = $"{schemaName}.{tableName}";

            // The first row of a table creates its entry; TableType is always TABLE because only
            // sys.tables is queried.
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
            // These stay null unless the type falls into one of the two branches below; for int or
            // datetime all three remain null and BuildFullDataType returns the bare name.
            int? precision = null;
            int? scale = null;
            int? maxLength = null;

            // max_length is in bytes and -1 for (max); the n-types hold two bytes a character.
            int rawLength = Convert.ToInt32(reader["max_length"]);
            if (IsCharacterType(dataType))
            {
                // Worked: nvarchar(50) has max_length 100, halved to 50; varchar(50) has 50 and
                // keeps it; nvarchar(max) has -1, kept so BuildFullDataType writes (max). binary
                // and varbinary fail the n-test and keep their byte count.
                maxLength = rawLength < 0 || !dataType.StartsWith("n", StringComparison.OrdinalIgnoreCase)
                    ? rawLength
                    : rawLength / 2;
            }
            else if (IsDecimalType(dataType))
            {
                // Only decimal and numeric take precision and scale, e.g. decimal(10,2) gives 10
                // and 2; other numeric types keep both null.
                precision = Convert.ToInt32(reader["precision"]);
                scale = Convert.ToInt32(reader["scale"]);
            }

            // DefaultValue keeps the stored definition text of the default, or null when the
            // column has no default constraint.
            table.Columns.Add(new ColumnSchema
            {
                SchemaName = schemaName,
                TableName = tableName,
                ColumnName = reader["column_name"]?.ToString() ?? string.Empty,
                DataType = dataType,
                FullDataType = BuildFullDataType(dataType, maxLength, precision, scale),
                IsNullable = Convert.ToBoolean(reader["is_nullable"]),
                IsPrimaryKey = Convert.ToInt32(reader["is_primary_key"]) == 1,
                IsForeignKey = false,
                IsIdentity = Convert.ToBoolean(reader["is_identity"]),
                OrdinalPosition = Convert.ToInt32(reader["ordinal_position"]),
                MaxLength = maxLength,
                Precision = precision,
                Scale = scale,
                DefaultValue = reader["column_default"] == DBNull.Value ? null : reader["column_default"]?.ToString()
            });
        }

        return new List<TableSchema>(tables.Values);
    }

    /// <summary>
    /// One row per column pair of each foreign key, so a two-column key yields two entries with the
    /// same name, in constraint_column_id order. The inner joins to sys.tables on both sides keep
    /// only keys whose parent and referenced objects are tables.
    /// </summary>
    private async Task<List<ForeignKeySchema>> ReadForeignKeysAsync(SqlConnection connection)
    {
        List<ForeignKeySchema> foreignKeys = new List<ForeignKeySchema>();

        await using SqlCommand command = new SqlCommand(
            @"
SELECT
    fk.name AS foreign_key_name,
    ps.name AS parent_schema_name,
    pt.name AS parent_table_name,
    pc.name AS parent_column_name,
    rs.name AS referenced_schema_name,
    rt.name AS referenced_table_name,
    rc.name AS referenced_column_name
FROM sys.foreign_keys fk
INNER JOIN sys.foreign_key_columns fkc
    ON fkc.constraint_object_id = fk.object_id
INNER JOIN sys.tables pt
    ON pt.object_id = fkc.parent_object_id
INNER JOIN sys.schemas ps
    ON ps.schema_id = pt.schema_id
INNER JOIN sys.columns pc
    ON pc.object_id = fkc.parent_object_id
   AND pc.column_id = fkc.parent_column_id
INNER JOIN sys.tables rt
    ON rt.object_id = fkc.referenced_object_id
INNER JOIN sys.schemas rs
    ON rs.schema_id = rt.schema_id
INNER JOIN sys.columns rc
    ON rc.object_id = fkc.referenced_object_id
   AND rc.column_id = fkc.referenced_column_id
ORDER BY ps.name, pt.name, fk.name, fkc.constraint_column_id;",
            connection);

        await using SqlDataReader reader = await command.ExecuteReaderAsync();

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

    /// <summary>
    /// One row per column of each named index; i.name IS NOT NULL drops heap entries, which have no
    /// name. Included columns also appear, with key_ordinal 0.
    /// </summary>
    private async Task<List<IndexSchema>> ReadIndexesAsync(SqlConnection connection)
    {
        List<IndexSchema> indexes = new List<IndexSchema>();

        await using SqlCommand command = new SqlCommand(
            @"
SELECT
    s.name AS schema_name,
    t.name AS table_name,
    i.name AS index_name,
    c.name AS column_name,
    i.is_unique,
    i.is_primary_key,
    ic.key_ordinal AS ordinal_position
FROM sys.indexes i
INNER JOIN sys.tables t
    ON t.object_id = i.object_id
INNER JOIN sys.schemas s
    ON s.schema_id = t.schema_id
INNER JOIN sys.index_columns ic
    ON ic.object_id = i.object_id
   AND ic.index_id = i.index_id
INNER JOIN sys.columns c
    ON c.object_id = ic.object_id
   AND c.column_id = ic.column_id
WHERE t.is_ms_shipped = 0
  AND i.name IS NOT NULL
ORDER BY s.name, t.name, i.name, ic.key_ordinal;",
            connection);

        await using SqlDataReader reader = await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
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
    /// For every column, Exists scans the whole foreign key list and matches schema, table and
    /// column ignoring case, so the work grows with columns times foreign key rows. Each column of
    /// a composite key is flagged on its own; a column that is only referenced by other tables
    /// stays false.
    /// </summary>
    private void ApplyForeignKeysToColumns(DatabaseSchema databaseSchema)
    {
        foreach (TableSchema table in databaseSchema.Tables)
        {
            foreach (ColumnSchema column in table.Columns)
            {
                column.IsForeignKey = databaseSchema.ForeignKeys.Exists(fk =>
                    string.Equals(fk.ParentSchemaName, column.SchemaName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(fk.ParentTableName, column.TableName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(fk.ParentColumnName, column.ColumnName, StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    /// <summary>
    /// binary and varbinary are counted here so their byte length lands in MaxLength;
    /// ToLowerInvariant makes the match ignore case.
    /// </summary>
    private static bool IsCharacterType(string dataType)
    {
        return dataType.ToLowerInvariant() is "char" or "varchar" or "nchar" or "nvarchar" or "binary" or "varbinary";
    }

    private static bool IsDecimalType(string dataType)
    {
        return dataType.ToLowerInvariant() is "decimal" or "numeric";
    }

    /// <summary>
    /// The type with its length, "(max)", or precision and scale, as in "nvarchar(50)" or
    /// "decimal(10,2)".
    /// </summary>
    private string BuildFullDataType(string dataType, int? maxLength, int? precision, int? scale)
    {
        // A length wins over precision and scale; a negative length is the -1 that the catalog
        // reports for (max).
        if (maxLength.HasValue)
        {
            return maxLength.Value < 0 ? $"{dataType}(max)" : $"{dataType}({maxLength})";
        }

        // Both are set only for decimal and numeric, giving e.g. decimal(10,2); any other type,
        // such as int, comes back as its bare name.
        if (precision.HasValue && scale.HasValue)
        {
            return $"{dataType}({precision},{scale})";
        }

        return dataType;
    }
}
