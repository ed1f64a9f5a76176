namespace PeltaVel.Reporting.Models;

/// <summary>
/// A stored procedure script made from a report's SQL.
/// </summary>
public class StoredProcedureDefinition
{
    public string ProcedureName { get; set; } = string.Empty;
    public string ScriptText { get; set; } = string.Empty;
    public bool IsGenerated { get; set; }
}
