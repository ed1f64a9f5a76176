/*
 * Decides, for each column of a schema, whether it can be shown and which SELECT expression reads
 * it. ApplySafetyRules hands every column, with the schema's provider name, to ApplyToColumn. That
 * method first resets the column to safe with a plain bracketed name. Provider-specific type
 * checks then either swap in a cast to text or mark the column unsafe, and unsafe columns finally
 * lose their expression.
 */
using PeltaVel.Schema.Models;

namespace PeltaVel.Schema.Services
{
    public class ColumnTypeSafetyService
    {
        public void ApplySafetyRules(DatabaseSchema schema)
        {
            // A null schema or a null table list leaves nothing to change, so the call returns
            // without touching any column.
            if (schema?.Tables == null)
                return;

            foreach (var table in schema.Tables)
            {
                foreach (var column in table.Columns)
                {
                    ApplyToColumn(column, schema.ProviderName);
                }
            }
        }

        /// <summary>
        /// Every call overwrites both IsSafeForDisplay and SafeSelectExpression, so earlier values
        /// never survive and running the rules twice gives the same result.
        /// </summary>
        private void ApplyToColumn(ColumnSchema column, string providerName)
        {
            // FullDataType wins over DataType, and both null give an empty string, which matches
            // no rule and keeps the default. Upper-casing lets the checks use upper-case names,
            // e.g. MariaDB's "longblob" becomes "LONGBLOB".
            var dataType = (column.FullDataType ?? column.DataType ?? "").ToUpperInvariant().Trim();
            column.IsSafeForDisplay = true;
            column.SafeSelectExpression = $"[{column.ColumnName}]";

            // The provider name is compared upper-cased, so "MariaDB" from the MariaDB reader
            // lands in the MARIADB case, and a provider with no case keeps the safe default.
            switch (providerName.ToUpperInvariant())
            {
                case "SQLSERVER":
                    // Geography/Geometry
                    if (dataType.Contains("GEOMETRY") || dataType.Contains("GEOGRAPHY"))
                    {
                        // Example: a geography column Shape becomes CAST([Shape].STAsText() AS
                        // NVARCHAR(MAX)) AS [Shape], so the result column keeps its original name.
                        column.SafeSelectExpression = $"CAST([{column.ColumnName}].STAsText() AS NVARCHAR(MAX)) AS [{column.ColumnName}]";
                    }
                    // HierarchyId
                    else if (dataType.Contains("HIERARCHYID"))
                    {
                        column.SafeSelectExpression = $"CAST([{column.ColumnName}] AS NVARCHAR(MAX)) AS [{column.ColumnName}]";
                    }
                    // XML
                    else if (dataType == "XML")
                    {
                        column.SafeSelectExpression = $"CAST([{column.ColumnName}] AS NVARCHAR(MAX)) AS [{column.ColumnName}]";
                    }
                    // Mark large legacy LOB types as unsafe
                    else if ((dataType == "IMAGE" || dataType == "TEXT" || dataType == "NTEXT" || 
                              dataType == "TIMESTAMP" || dataType == "SQL_VARIANT" || 
                              dataType == "VARBINARY(MAX)") && column.MaxLength > 1000000)
                    {
                        // These types stay safe unless MaxLength exceeds 1,000,000. With MaxLength
                        // null, the lifted comparison is false and the column is still shown.
                        column.IsSafeForDisplay = false;
                    }
                    break;

                case "POSTGRESQL":
                    // Binary/Bytea, PostGIS, Geometric, and Array
                    if (dataType.Contains("BYTEA") || 
                        dataType.Contains("GEOMETRY") || dataType.Contains("GEOGRAPHY") ||
                        dataType.StartsWith("POINT") || dataType.StartsWith("LINE") || 
                        dataType.StartsWith("BOX") || dataType.StartsWith("PATH") || 
                        dataType.StartsWith("POLYGON") || dataType.StartsWith("CIRCLE") ||
                        (dataType.Contains("ARRAY") && dataType.Length > 10))
                    {
                        // Contains and StartsWith also catch longer names, e.g. POLYGON matches
                        // any type starting with it. An array type counts only when the whole type
                        // string is over 10 characters.
                        column.IsSafeForDisplay = false; // Too complex for UI
                    }
                    // Advanced types
                    else if (dataType == "HSTORE" || dataType == "TSVECTOR" || 
                             dataType == "TSQUERY" || dataType == "CIDR" || 
                             dataType == "INET" || dataType == "MACADDR")
                    {
                        column.IsSafeForDisplay = false;
                    }
                    // JSON/JSONB
                    else if (dataType == "JSON" || dataType == "JSONB")
                    {
                        column.SafeSelectExpression = $"[{column.ColumnName}]::TEXT AS [{column.ColumnName}]";
                    }
                    break;

                case "ORACLE":
                    // Binary, long and complex types are unsafe
                    if (dataType switch 
                    { 
                        "BLOB" or "LONG" or "LONG RAW" or "RAW" or "SDO_GEOMETRY" or "ANYDATA" or "ANYTYPE" => true,
                        _ => false 
                    })
                    {
                        // Only exact names are unsafe here. Any type merely containing CLOB, such
                        // as NCLOB, reaches the TO_CHAR branch.
                        column.IsSafeForDisplay = false;
                    }
                    else if (dataType.Contains("CLOB"))
                    {
                        column.SafeSelectExpression = $"TO_CHAR([{column.ColumnName}]) AS [{column.ColumnName}]";
                    }
                    break;

                case "MYSQL":
                case "MARIADB":
                    // Mark BLOB type as unsafe
                    if (dataType.Contains("BLOB") && !dataType.Contains("TEXT"))
                    {
                        // A type holding both BLOB and TEXT skips this branch. Because the spatial
                        // test uses Contains, MULTIPOINT and LINESTRING also get ST_AsText.
                        column.IsSafeForDisplay = false;
                    }
                    // Spatial
                    else if (dataType.Contains("GEOMETRY") || dataType.Contains("POINT") || 
                             dataType.Contains("LINE") || dataType.Contains("POLYGON") || 
                             dataType.Contains("GEOGRAPHY"))
                    {
                        column.SafeSelectExpression = $"ST_AsText([{column.ColumnName}]) AS [{column.ColumnName}]";
                    }
                    // JSON
                    else if (dataType == "JSON")
                    {
                        column.SafeSelectExpression = $"JSON_UNQUOTE(JSON_EXTRACT([{column.ColumnName}], '$')) AS [{column.ColumnName}]";
                    }
                    break;

                case "SQLITE":
                    // SQLite is relatively safe
                    if (dataType == "BLOB" && column.MaxLength > 500000)
                    {
                        // Only an exact BLOB type with MaxLength over 500,000 is unsafe; every
                        // other SQLite type keeps the plain column reference.
                        column.IsSafeForDisplay = false;
                    }
                    break;
            }

            // Final check: unsafe columns get no select expression
            if (!column.IsSafeForDisplay)
            {
                column.SafeSelectExpression = null; // Exclude from SELECT
            }
        }
    }
}
