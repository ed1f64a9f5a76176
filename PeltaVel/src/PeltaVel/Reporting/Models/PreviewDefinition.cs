namespace PeltaVel.Reporting.Models;

/// <summary>
/// How a report is previewed.
/// </summary>
public class PreviewDefinition
{
    public bool CanPreview { get; set; }
    public int DefaultRowLimit { get; set; }
    public bool SupportsPaging { get; set; }
    public bool SupportsChartPreview { get; set; }
    public string EmptyStateMessage { get; set; } = string.Empty;
}
