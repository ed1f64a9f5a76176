/*
 * Names one foreign key, with its parent schema, table and column on one side and the referenced
 * schema, table and column on the other, each as a plain string.
 */
namespace PeltaVel.Schema.Models;

/// <summary>
/// A foreign key column and the column it references.
/// </summary>
public class ForeignKeySchema
{
    public string ForeignKeyName { get; set; } = string.Empty;
    public string ParentSchemaName { get; set; } = string.Empty;
    public string ParentTableName { get; set; } = string.Empty;
    public string ParentColumnName { get; set; } = string.Empty;
    public string ReferencedSchemaName { get; set; } = string.Empty;
    public string ReferencedTableName { get; set; } = string.Empty;
    public string ReferencedColumnName { get; set; } = string.Empty;
}
