/*
 * Describes one suggested report in full: its identity and text, its classification, four scores,
 * the provider it targets, and the structure its SQL is built from. That structure is its tables,
 * columns, joins, metrics, dimensions, filters, parameters and default sorts. The nullable parts
 * at the end hold how it is previewed and charted, its SQL for one provider, and any stored
 * procedure script.
 */
using PeltaVel.Reporting.Enums;

namespace PeltaVel.Reporting.Models;

/// <summary>
/// A suggested report: what it shows, why, and the SQL that runs it.
/// </summary>
public class ReportOpportunity
{
    public Guid Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ShortDescription { get; set; } = string.Empty;
    public string BusinessPurpose { get; set; } = string.Empty;
    public ReportCategory Category { get; set; }
    public ReportType Type { get; set; }
    public ReportComplexity Complexity { get; set; }
    public ReportStatus Status { get; set; }
    public decimal ConfidenceScore { get; set; }
    public decimal BusinessValueScore { get; set; }
    public decimal TechnicalFeasibilityScore { get; set; }
    public decimal OverallPriorityScore { get; set; }
    /// <summary>
    /// The basic SQL generator treats a blank value as SQLite.
    /// </summary>
    public string SourceProvider { get; set; } = string.Empty;
    public string EngineVersion { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public List<string> WhySuggested { get; set; } = new();
    /// <summary>
    /// The basic generator selects Columns only when Dimensions or Metrics is empty, and it adds
    /// join tables that it does not find here.
    /// </summary>
    public List<ReportTableUsage> Tables { get; set; } = new();
    public List<ReportColumnUsage> Columns { get; set; } = new();
    public List<ReportJoinDefinition> Joins { get; set; } = new();
    public List<ReportMetricDefinition> Metrics { get; set; } = new();
    public List<ReportDimensionDefinition> Dimensions { get; set; } = new();
    public List<ReportFilterDefinition> Filters { get; set; } = new();
    public List<ReportParameterDefinition> Parameters { get; set; } = new();
    public List<ReportSortDefinition> DefaultSorts { get; set; } = new();
    public List<ExportFormat> SupportedExports { get; set; } = new();
    public PreviewDefinition? Preview { get; set; }
    public ChartRecommendation? RecommendedChart { get; set; }
    public QueryTemplateDefinition? QueryTemplate { get; set; }
    public StoredProcedureDefinition? StoredProcedure { get; set; }
}
