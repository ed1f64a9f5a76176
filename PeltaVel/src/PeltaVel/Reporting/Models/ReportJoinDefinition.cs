/*
 * Describes an equality join of two report tables on one column each. The basic SQL generator
 * writes JoinType upper-cased, or INNER when it is blank, and brings in whichever side is not yet
 * in FROM.
 */
namespace PeltaVel.Reporting.Models;

/// <summary>
/// A join between two of a report's tables.
/// </summary>
public class ReportJoinDefinition
{
    public string LeftSchema { get; set; } = string.Empty;
    public string LeftTable { get; set; } = string.Empty;
    public string LeftColumn { get; set; } = string.Empty;
    public string RightSchema { get; set; } = string.Empty;
    public string RightTable { get; set; } = string.Empty;
    public string RightColumn { get; set; } = string.Empty;
    public string JoinType { get; set; } = string.Empty;
    public bool IsInferred { get; set; }
    public string Reason { get; set; } = string.Empty;
}
