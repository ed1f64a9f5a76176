/*
 * Describes one grouping column of a report. The basic SQL generator selects SourceColumn of
 * SourceTable under Name, or under SourceColumn when Name is blank, and groups by it.
 */
namespace PeltaVel.Reporting.Models;

/// <summary>
/// A column that a report groups by.
/// </summary>
public class ReportDimensionDefinition
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string SourceSchema { get; set; } = string.Empty;
    public string SourceTable { get; set; } = string.Empty;
    public string SourceColumn { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public bool IsDateDimension { get; set; }
    public bool IsPrimaryDimension { get; set; }
}
