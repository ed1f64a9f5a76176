/*
 * Holds one row per column of a named index: its table, whether the index is unique or a primary
 * key, and the column's position in the key.
 */
namespace PeltaVel.Schema.Models;

/// <summary>
/// One column of an index.
/// </summary>
public class IndexSchema
{
    public string IndexName { get; set; } = string.Empty;
    public string SchemaName { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public bool IsUnique { get; set; }
    public bool IsPrimaryKey { get; set; }
    public int OrdinalPosition { get; set; }
}
