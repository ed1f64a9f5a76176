namespace PeltaVel.Reporting.Models;

/// <summary>
/// The SQL of a report, for one provider.
/// </summary>
public class QueryTemplateDefinition
{
    public string SqlText { get; set; } = string.Empty;
    public string ProviderName { get; set; } = string.Empty;
    public bool IsParameterized { get; set; }
    public string Notes { get; set; } = string.Empty;
    public List<string> ReferencedObjects { get; set; } = new();
}
