namespace PeltaVel.Reporting.Models;

/// <summary>
/// A default sort of a report.
/// </summary>
public class ReportSortDefinition
{
    public string ColumnOrMetricKey { get; set; } = string.Empty;
    public bool Descending { get; set; }
    public int SortOrder { get; set; }
}
