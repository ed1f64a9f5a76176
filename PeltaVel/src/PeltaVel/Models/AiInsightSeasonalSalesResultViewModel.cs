/*
 * Holds the seasonal-sales insight for a view. It carries the group and connection, and the sales
 * table with its date and amount columns. It also holds whether the input passed, with a message,
 * and the SQL with its run's success or error, row count, timing, columns and rows.
 */
namespace PeltaVel.Models;

/// <summary>
/// The seasonal-sales insight: its SQL and signal rows.
/// </summary>
public class AiInsightSeasonalSalesResultViewModel
{
    public string ReportsName { get; set; } = string.Empty;
    public string ProviderName { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    public string SalesTable { get; set; } = string.Empty;
    public string SalesDateColumn { get; set; } = string.Empty;
    public string SalesAmountColumn { get; set; } = string.Empty;
    public bool IsValid { get; set; }
    public string Message { get; set; } = string.Empty;
    public string SqlText { get; set; } = string.Empty;
    public bool ExecutionSuccess { get; set; }
    public string ExecutionErrorMessage { get; set; } = string.Empty;
    public int RowCount { get; set; }
    public long DurationMilliseconds { get; set; }
    public List<string> ResultColumns { get; set; } = new();
    public List<Dictionary<string, object>> ResultRows { get; set; } = new();
}
