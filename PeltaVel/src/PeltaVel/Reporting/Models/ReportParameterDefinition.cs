namespace PeltaVel.Reporting.Models;

/// <summary>
/// A parameter that a report asks the user for.
/// </summary>
public class ReportParameterDefinition
{
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
    public string UiControlType { get; set; } = string.Empty;
    public string MapsToFilterKey { get; set; } = string.Empty;
}
