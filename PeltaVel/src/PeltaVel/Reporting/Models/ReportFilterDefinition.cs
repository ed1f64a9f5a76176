/*
 * Describes one filter a report offers on a source column, with its operator and its required and
 * visibility flags; the basic SQL generator only checks whether any filter exists.
 */
using PeltaVel.Reporting.Enums;

namespace PeltaVel.Reporting.Models;

/// <summary>
/// A filter that a report offers.
/// </summary>
public class ReportFilterDefinition
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string SourceSchema { get; set; } = string.Empty;
    public string SourceTable { get; set; } = string.Empty;
    public string SourceColumn { get; set; } = string.Empty;
    public FilterOperator Operator { get; set; }
    public bool IsRequired { get; set; }
    public bool IsUserVisible { get; set; }
}
