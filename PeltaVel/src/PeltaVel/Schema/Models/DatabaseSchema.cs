namespace PeltaVel.Schema.Models;

/// <summary>
/// One database as a schema reader finds it: its tables, foreign keys and indexes.
/// </summary>
public class DatabaseSchema
{
    public string ProviderName { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
    public string DefaultSchema { get; set; } = string.Empty;
    public List<TableSchema> Tables { get; set; } = new();
    public List<ForeignKeySchema> ForeignKeys { get; set; } = new();
    public List<IndexSchema> Indexes { get; set; } = new();
}
