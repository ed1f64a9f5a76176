using PeltaVel.Reporting.Models;

namespace PeltaVel.Models;

/// <summary>
/// The suggested reports of a group.
/// </summary>
public class ReportListViewModel
{
    public string ProviderName { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    public string ReportsName { get; set; } = string.Empty;
    public List<ReportOpportunity> Reports { get; set; } = new();
}
