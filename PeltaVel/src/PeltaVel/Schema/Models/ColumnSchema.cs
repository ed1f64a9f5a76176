/*
 * Describes one column of a database table. It holds the column's schema, table and position, and
 * its type with length, precision and scale. It also holds nullability, primary-key, foreign-key
 * and identity flags, the default value, a display flag and an optional select expression.
 */
namespace PeltaVel.Schema.Models;

/// <summary>
/// A column of a table, with its type and key flags.
/// </summary>
public class ColumnSchema
{
    public string SchemaName { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public string FullDataType { get; set; } = string.Empty;
    public bool IsNullable { get; set; }
    public bool IsPrimaryKey { get; set; }
    public bool IsForeignKey { get; set; }
    public bool IsIdentity { get; set; }
    public int OrdinalPosition { get; set; }
    public int? MaxLength { get; set; }
    public int? Precision { get; set; }
    public int? Scale { get; set; }
    public string? DefaultValue { get; set; }
    public bool IsSafeForDisplay { get; set; }
    public string? SafeSelectExpression { get; set; }
}
