/*
 * Carries the reports name, provider and connection string, plus the lists of sales tables, date
 * columns and amount columns offered for mapping, and a schema message.
 */
namespace PeltaVel.Models;

/// <summary>
/// The tables and columns offered for the seasonal-sales insight.
/// </summary>
public class AiInsightSeasonalSalesMappingViewModel
{
    public string ReportsName { get; set; } = string.Empty;
    public string ProviderName { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    public List<string> SalesTables { get; set; } = new();
    public List<string> SalesDateColumns { get; set; } = new();
    public List<string> SalesAmountColumns { get; set; } = new();
    public string SchemaMessage { get; set; } = string.Empty;
}
