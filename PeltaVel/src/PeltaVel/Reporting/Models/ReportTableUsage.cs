namespace PeltaVel.Reporting.Models;

/// <summary>
/// A table that a report reads.
/// </summary>
public class ReportTableUsage
{
    public string SchemaName { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string Alias { get; set; } = string.Empty;
    public bool IsPrimaryTable { get; set; }
    public string Role { get; set; } = string.Empty;
}
