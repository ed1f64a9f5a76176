/*
 * Names the chart type for a report, the field keys for its category and value, and a title and
 * reason to show.
 */
using PeltaVel.Reporting.Enums;

namespace PeltaVel.Reporting.Models;

/// <summary>
/// The chart suggested for a report.
/// </summary>
public class ChartRecommendation
{
    public ChartType ChartType { get; set; }
    public string CategoryFieldKey { get; set; } = string.Empty;
    public string ValueFieldKey { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}
