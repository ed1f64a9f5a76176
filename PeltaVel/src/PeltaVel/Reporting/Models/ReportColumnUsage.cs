namespace PeltaVel.Reporting.Models;

/// <summary>
/// A column that a report reads, and what it may be used for.
/// </summary>
public class ReportColumnUsage
{
    public string SchemaName { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public string Alias { get; set; } = string.Empty;
    public bool IsDisplayed { get; set; }
    public bool IsFilterable { get; set; }
    public bool IsSortable { get; set; }
    public bool IsGroupable { get; set; }
    public bool IsParameterCandidate { get; set; }
    public string SemanticRole { get; set; } = string.Empty;
    public string? SafeSelectExpression { get; set; }
}
