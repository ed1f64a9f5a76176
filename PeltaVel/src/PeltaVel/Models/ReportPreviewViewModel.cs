using PeltaVel.Reporting.Models;

namespace PeltaVel.Models;

/// <summary>
/// A report with the result of its preview run.
/// </summary>
public class ReportPreviewViewModel
{
    public ReportOpportunity? Report { get; set; }
    public ReportExecutionResult? ExecutionResult { get; set; }
    public string SqlText { get; set; } = string.Empty;
    public string ProviderName { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
}
