namespace PeltaVel.Reporting.Models;

/// <summary>
/// What a preview run asks for: paging and column filters.
/// </summary>
public class ReportExecutionRequest
{
    public Guid ReportOpportunityId { get; set; }
    public int? RowLimit { get; set; }
    public int RowOffset { get; set; }
    public bool PreviewMode { get; set; }
    public string? ColumnConfigsJson { get; set; }
    public string? ColumnFilterMode { get; set; }
    public Dictionary<string, object?> ParameterValues { get; set; } = new();
}
