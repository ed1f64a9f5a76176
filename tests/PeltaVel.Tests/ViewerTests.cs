using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace PeltaVel.Tests;

[Collection("app")]
public class ViewerTests(AppFactory factory)
{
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

        var metadata = await client.GetFromJsonAsync<JsonElement>($"/ReportViewer/LoadReportData?reportId={id}&metadataOnly=true");
        Assert.True(metadata.GetProperty("serverSide").GetBoolean());
        Assert.Equal(3, metadata.GetProperty("columns").GetArrayLength());

        var page = await client.GetFromJsonAsync<JsonElement>($"/ReportViewer/LoadReportData?reportId={id}&draw=2&start=10&length=5");
        Assert.Equal(94, page.GetProperty("recordsTotal").GetInt32());
        Assert.Equal(5, page.GetProperty("data").GetArrayLength());
        Assert.Equal(11, page.GetProperty("data")[0].GetProperty("InvoiceId").GetInt32());

        var asset = await client.GetAsync("/ReportViewer/Asset?path=lib/vendor/jquery.dataTables.min.js");
        Assert.Equal("text/javascript", asset.Content.Headers.ContentType!.MediaType);
        Assert.Contains("DataTable", await asset.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TheFreeViewerStopsAt500Rows()
    {
        var client = factory.CreateClient();
        string id = await SaveDemoReport(client, "Big " + Guid.NewGuid().ToString("N")[..8], "SELECT l.InvoiceLineId, g.Name FROM InvoiceLine l CROSS JOIN Genre g");

        var full = await client.GetFromJsonAsync<JsonElement>($"/ReportViewer/LoadReportData?reportId={id}");
        var paged = await client.GetFromJsonAsync<JsonElement>($"/ReportViewer/LoadReportData?reportId={id}&draw=1&start=0&length=50");

        Assert.Equal(500, full.GetProperty("rows").GetArrayLength());
        Assert.True(full.GetProperty("license").GetProperty("wasLimited").GetBoolean());
        Assert.Equal(500, paged.GetProperty("recordsTotal").GetInt32());
    }

    [Fact]
    public async Task ExportCopiesBothFilesAndRefusesAnEmptyFolder()
    {
        var client = factory.CreateClient();
        string folder = Path.Combine(Path.GetTempPath(), "peltavel-export-" + Guid.NewGuid().ToString("N"));

        var exported = await client.PostAsJsonAsync("/Export/ExportFiles", new { DestinationFolder = folder });
        Assert.Equal(HttpStatusCode.OK, exported.StatusCode);
        Assert.True(File.Exists(Path.Combine(folder, "SavedReports.aidb")));
        Assert.True(File.Exists(Path.Combine(folder, "PeltaVel.ReportViewer.dll")));

        var refused = await client.PostAsJsonAsync("/Export/ExportFiles", new { DestinationFolder = " " });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }
}
