/*
 * Saves reports through the saved-reports endpoint and reads them back through the viewer. The
 * viewer is checked for group listing, metadata, server-side pages, column filters, the 500-row
 * cap and static assets, and the export of viewer files is checked too. Group names get a random
 * suffix so each test sees only its own reports.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace PeltaVel.Tests;

[Collection("app")]
public class ViewerTests(AppFactory factory)
{
    /// <summary>
    /// The /Reports request deploys the demo database before a report pointing at it is saved. The
    /// returned id is used by each later viewer call.
    /// </summary>
    private async Task<string> SaveDemoReport(HttpClient client, string group, string sql)
    {
        string demo = "Data Source=" + Path.Combine(factory.WritableFolder("DemoDatabases"), "SQLite", "Chinook_Sqlite.aidb");
        await client.GetAsync("/Reports"); // deploys the demo
        var saved = await client.PostAsJsonAsync("/SavedReports/SaveReport", new { Name = "Report", GroupName = group, SqlText = sql, ProviderName = "SQLite", ConnectionString = demo });
        return (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    [Fact]
    public async Task TheViewerListsAGroupAndLoadsItsReportInFullAndInPages()
    {
        var client = factory.CreateClient();
        string group = "Viewer " + Guid.NewGuid().ToString("N")[..8];
        string id = await SaveDemoReport(client, group, "SELECT InvoiceId, BillingCountry, Total FROM Invoice");

        Assert.Contains(id, await client.GetStringAsync("/ReportViewer/Viewer?groupName=" + Uri.EscapeDataString(group)));

        // metadataOnly returns the column list and the paging mode without any rows.
        var metadata = await client.GetFromJsonAsync<JsonElement>($"/ReportViewer/LoadReportData?reportId={id}&metadataOnly=true");
        Assert.True(metadata.GetProperty("serverSide").GetBoolean());
        Assert.Equal(3, metadata.GetProperty("columns").GetArrayLength());

        // start=10 and length=5 ask for rows 11 to 15. recordsTotal still counts every invoice,
        // and the first row returned is invoice 11.
        var page = await client.GetFromJsonAsync<JsonElement>($"/ReportViewer/LoadReportData?reportId={id}&draw=2&start=10&length=5");
        Assert.Equal(94, page.GetProperty("recordsTotal").GetInt32());
        Assert.Equal(5, page.GetProperty("data").GetArrayLength());
        Assert.Equal(11, page.GetProperty("data")[0].GetProperty("InvoiceId").GetInt32());

        // Vendor scripts are served through the viewer's own Asset endpoint with a JavaScript
        // content type.
        var asset = await client.GetAsync("/ReportViewer/Asset?path=lib/vendor/jquery.dataTables.min.js");
        Assert.Equal("text/javascript", asset.Content.Headers.ContentType!.MediaType);
        Assert.Contains("DataTable", await asset.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("PostgreSQL", TestDatabases.PostgreSql)]
    [InlineData("MariaDB", TestDatabases.MariaDb)]
    public async Task ColumnFiltersNarrowAPagedPostgreSqlOrMariaDbReport(string provider, string connectionString)
    {
        // The SQL is plain enough for both servers to accept, and the table is dropped first so
        // each run starts from the same three rows.
        const string sales = "DROP TABLE IF EXISTS viewer_sales; CREATE TABLE viewer_sales (city VARCHAR(20), amount DECIMAL(10,2));" +
            "INSERT INTO viewer_sales VALUES ('Oslo', 10), ('Rome', 20), ('Lisbon', 1);";
        if (provider == "PostgreSQL")
            TestDatabases.ExecutePostgreSql(sales);
        else
            TestDatabases.ExecuteMariaDb(sales);
        var client = factory.CreateClient();
        var saved = await client.PostAsJsonAsync("/SavedReports/SaveReport", new { Name = "Sales", GroupName = "Filters " + Guid.NewGuid().ToString("N")[..8],
            SqlText = "SELECT city, amount FROM viewer_sales", ProviderName = provider, ConnectionString = connectionString });
        string id = (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        // Applied together, city containing s keeps Oslo and Lisbon, then amount above 5 drops
        // Lisbon (1), leaving only Oslo, so recordsFiltered is 1.
        string filters = JsonSerializer.Serialize(new object[]
        {
            new { name = "city", filterState = "Active", filterOperator = "Contains", filterValue = "s" },
            new { name = "amount", filterState = "Active", filterOperator = "Greater Than", filterValue = "5" }
        });

        var page = await client.GetFromJsonAsync<JsonElement>($"/ReportViewer/LoadReportData?reportId={id}&draw=1&start=0&length=10&columnConfigsJson={Uri.EscapeDataString(filters)}");

        Assert.Equal(1, page.GetProperty("recordsFiltered").GetInt32());
        Assert.Equal("Oslo", page.GetProperty("data")[0].GetProperty("city").GetString());
    }

    [Fact]
    public async Task TheFreeViewerStopsAt500Rows()
    {
        var client = factory.CreateClient();
        // The cross join of invoice lines with genres yields far more than 500 rows.
        string id = await SaveDemoReport(client, "Big " + Guid.NewGuid().ToString("N")[..8], "SELECT l.InvoiceLineId, g.Name FROM InvoiceLine l CROSS JOIN Genre g");

        var full = await client.GetFromJsonAsync<JsonElement>($"/ReportViewer/LoadReportData?reportId={id}");
        var paged = await client.GetFromJsonAsync<JsonElement>($"/ReportViewer/LoadReportData?reportId={id}&draw=1&start=0&length=50");

        // The full load stops at 500 rows and reports that it was limited. The paged load gives
        // 500 as its total, so the cap applies before paging.
        Assert.Equal(500, full.GetProperty("rows").GetArrayLength());
        Assert.True(full.GetProperty("license").GetProperty("wasLimited").GetBoolean());
        Assert.Equal(500, paged.GetProperty("recordsTotal").GetInt32());
    }

    [Fact]
    public async Task ExportCopiesBothFilesAndRefusesAnEmptyFolder()
    {
        var client = factory.CreateClient();
        string folder = Path.Combine(Path.GetTempPath(), "peltavel-export-" + Guid.NewGuid().ToString("N"));

        // The export targets a folder that does not exist yet, and both files must appear in it.
        var exported = await client.PostAsJsonAsync("/Export/ExportFiles", new { DestinationFolder = folder });
        Assert.Equal(HttpStatusCode.OK, exported.StatusCode);
        Assert.True(File.Exists(Path.Combine(folder, "SavedReports.aidb")));
        Assert.True(File.Exists(Path.Combine(folder, "PeltaVel.ReportViewer.dll")));

        // A folder name that is only whitespace is refused with 400.
        var refused = await client.PostAsJsonAsync("/Export/ExportFiles", new { DestinationFolder = " " });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }
}
