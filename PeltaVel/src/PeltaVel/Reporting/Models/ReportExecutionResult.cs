namespace PeltaVel.Reporting.Models;

/// <summary>
/// The outcome of a run: its columns and rows, or its error.
/// </summary>
public class ReportExecutionResult
{
    public Guid ReportOpportunityId { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string ExecutedSql { get; set; } = string.Empty;
    public DateTime ExecutedUtc { get; set; }
    public long DurationMilliseconds { get; set; }
    public int RowCount { get; set; }
    public List<string> Columns { get; set; } = new();
    public List<Dictionary<string, object>> Rows { get; set; } = new();
}
