/*
 * Describes one aggregated value of a report: its source column, its aggregate, its type and
 * format, and whether it is the main one.
 */
using PeltaVel.Reporting.Enums;

namespace PeltaVel.Reporting.Models;

/// <summary>
/// An aggregated value of a report.
/// </summary>
public class ReportMetricDefinition
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string SourceSchema { get; set; } = string.Empty;
    public string SourceTable { get; set; } = string.Empty;
    public string SourceColumn { get; set; } = string.Empty;
    /// <summary>
    /// In the basic SQL generator, None selects the column bare and adds it to GROUP BY.
    /// </summary>
    public AggregateFunction AggregateFunction { get; set; }
    public string DataType { get; set; } = string.Empty;
    public string FormatString { get; set; } = string.Empty;
    public bool IsPrimaryMetric { get; set; }
}
