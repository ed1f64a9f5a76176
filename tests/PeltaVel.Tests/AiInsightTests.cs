/*
 * Drives the insight pages end to end through the shared test app against the demo SQLite database
 * in the writable data folder. One test walks the whole flow: the mapping page, building the
 * seasonal sales result from Invoice, saving the SQL it shows into a fresh group, then loading
 * that saved report in the viewer. A theory checks that a non-date column or an unknown table is
 * refused with a message on the page.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace PeltaVel.Tests;

/// <summary>
/// Every class in the "app" collection shares one AppFactory, and xUnit runs a collection's tests
/// one after another, so they share one data folder without running at the same time.
/// </summary>
[Collection("app")]
public class AiInsightTests(AppFactory factory)
{
    private string Demo => "Data Source=" + Path.Combine(factory.WritableFolder("DemoDatabases"), "SQLite", "Chinook_Sqlite.aidb");

    /// <summary>
    /// The amount column is always Invoice.Total; only the table and the date column change between
    /// tests.
    /// </summary>
    private FormUrlEncodedContent Form(string salesTable, string dateColumn) => new(new Dictionary<string, string>
    {
        ["providerName"] = "SQLite",
        ["connectionString"] = Demo,
        ["groupName"] = "Insights",
        ["salesTable"] = salesTable,
        ["salesDateColumn"] = dateColumn,
        ["salesAmountColumn"] = "Invoice.Total"
    });

    [Fact]
    public async Task TheDemoInvoicesGiveMonthlySignalsThatAreSavedIntoTheGroup()
    {
        var client = factory.CreateClient();
        // A random eight-character suffix keeps the group apart from groups left by earlier runs
        // in the shared store.
        string group = "Insights " + Guid.NewGuid().ToString("N")[..8];

        var mapping = await (await client.PostAsync("/AiInsights/Generate", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["providerName"] = "SQLite", ["connectionString"] = Demo, ["groupName"] = group
        }))).Content.ReadAsStringAsync();
        Assert.Contains("<option>Invoice</option>", mapping);
        Assert.Contains("<option>Invoice.InvoiceDate</option>", mapping);
        Assert.Contains("<option>Invoice.Total</option>", mapping);

        var created = await (await client.PostAsync("/AiInsights/CreateSeasonalSales", Form("Invoice", "Invoice.InvoiceDate"))).Content.ReadAsStringAsync();
        Assert.Contains("24 period(s) scanned", created);
        Assert.Contains("<th>SalesSignal</th>", created);
        Assert.Contains("<th>BusinessQuestion</th>", created);

        // The SQL is taken from the hidden sqlText input's value and HTML-decoded, so entities
        // such as &quot; turn back into the original characters before it is posted to the save
        // call.
        string sql = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(created, "name=\"sqlText\" value=\"([^\"]*)\"").Groups[1].Value);
        var saved = await (await client.PostAsync("/AiInsights/SaveSeasonalSalesReport", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["groupName"] = group, ["reportName"] = "Seasonal", ["providerName"] = "SQLite", ["connectionString"] = Demo,
            ["sqlText"] = sql, ["salesTable"] = "Invoice", ["salesDateColumn"] = "Invoice.InvoiceDate", ["salesAmountColumn"] = "Invoice.Total"
        }))).Content.ReadFromJsonAsync<JsonElement>();
        string id = saved.GetProperty("savedId").GetString()!;

        var viewer = await client.GetFromJsonAsync<JsonElement>("/ReportViewer/LoadReportData?reportId=" + id);
        Assert.Equal("ai-insight-seasonal-sales", viewer.GetProperty("outputBiDtrTag").GetString());
        // The saved report returns one row per scanned period, matching the 24 announced by the
        // create page.
        Assert.Equal(24, viewer.GetProperty("rows").GetArrayLength());
    }

    [Theory]
    [InlineData("Invoice", "Invoice.BillingCity", "does not look like a valid date column")]
    [InlineData("Sales", "Invoice.InvoiceDate", "was not found in the schema")]
    public async Task AMappingThatDoesNotFitIsRefused(string table, string dateColumn, string message)
    {
        var page = await (await factory.CreateClient().PostAsync("/AiInsights/CreateSeasonalSales", Form(table, dateColumn))).Content.ReadAsStringAsync();

        Assert.Contains(message, page);
    }
}
