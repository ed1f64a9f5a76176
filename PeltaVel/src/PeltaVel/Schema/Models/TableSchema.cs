namespace PeltaVel.Schema.Models;

/// <summary>
/// A table or view and its columns.
/// </summary>
public class TableSchema
{
    public string SchemaName { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string TableType { get; set; } = string.Empty;
    public List<ColumnSchema> Columns { get; set; } = new();

    /// <summary>
    /// Schema.Table, or Table alone where there is no schema.
    /// </summary>
    public string FullName => string.IsNullOrWhiteSpace(SchemaName) ? TableName : $"{SchemaName}.{TableName}";
}
