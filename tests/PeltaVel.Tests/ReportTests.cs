/*
 * Tests the report pages end to end through the shared app, and also runs ReportPreviewExecutor
 * directly against temporary SQLite files. The first test follows a group through naming,
 * generating, previewing two pages, saving, linking back to its original key, renaming, listing
 * and deleting. Other tests check the refusals when naming a group and that a repeat save keeps
 * creation time and run count. They also check how a date range is merged into an existing WHERE,
 * and how the executor pages rows and applies column filters.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using PeltaVel.Reporting.Models;
using PeltaVel.Reporting.Services;

namespace PeltaVel.Tests;

[Collection("app")]
public class ReportTests(AppFactory factory)
{
    /// <summary>
    /// Takes key-value tuples rather than a dictionary, so fields keep their order and a key may
    /// repeat.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

    [Fact]
    public async Task AGroupIsNamedSuggestedPreviewedAndItsReportSavedRenamedAndDeleted()
    {
        var client = factory.CreateClient();
        string group = "Group " + Guid.NewGuid().ToString("N")[..8];

        var named = await client.PostAsync("/BuildReports/Index", Form(("groupName", group)));
        // The client follows the redirect, so RequestMessage holds the final URI, which must be
        // under /Reports.
        Assert.Contains("/Reports", named.RequestMessage!.RequestUri!.AbsolutePath);
        string demo = "Data Source=" + Path.Combine(factory.WritableFolder("DemoDatabases"), "SQLite", "Chinook_Sqlite.aidb");

        var list = await (await client.PostAsync("/Reports/Generate", Form(("providerName", "SQLite"), ("connectionString", demo), ("groupName", group)))).Content.ReadAsStringAsync();
        // The generated list carries report keys such as the single-table export and the
        // Invoice-to-Customer join.
        Assert.Contains("export_Invoice", list);
        Assert.Contains("join_Invoice_Customer", list);

        // Each call previews the list report export--invoice at the given page number.
        var preview = (string page) => client.PostAsync("/Reports/Preview", Form(("reportKey", "export--invoice"), ("providerName", "SQLite"),
            ("connectionString", demo), ("groupName", group), ("previewPageNumber", page)));
        var first = await (await preview("1")).Content.ReadAsStringAsync();
        var second = await (await preview("2")).Content.ReadAsStringAsync();
        Assert.Contains("50 row(s)", first);
        Assert.Contains("Page 2", second);
        // A full first page shows 50 rows; the second page must show its number and fewer rows.
        Assert.DoesNotContain("50 row(s)", second);

        // OriginalKey ties the saved report to the list entry it came from.
        var saved = await (await client.PostAsync("/Reports/SaveReport", Form(("Name", "Invoices"), ("SqlText", "SELECT * FROM Invoice"),
            ("ProviderName", "SQLite"), ("ConnectionString", demo), ("GroupName", group), ("OriginalKey", "export--invoice")))).Content.ReadFromJsonAsync<JsonElement>();
        string id = saved.GetProperty("reportId").GetString()!;

        // Save on the saved report's Preview page sends back its original key, so the list's Preview still finds it.
        var savedPage = await (await client.PostAsync("/Reports/Preview", Form(("reportKey", id)))).Content.ReadAsStringAsync();
        // The key is read as a JSON string literal from the page script and deserialized so any
        // escapes are undone.
        string originalKey = JsonSerializer.Deserialize<string>(Regex.Match(savedPage, "originalKey: (\".*?\")").Groups[1].Value)!;
        await client.PostAsJsonAsync("/SavedReports/UpdateReport", new { Id = id, Name = "Invoices", GroupName = group, OriginalKey = originalKey,
            SqlText = "SELECT * FROM Invoice", ProviderName = "SQLite", ConnectionString = demo });
        // With the original key stored, previewing the list entry now carries the saved report's
        // id.
        Assert.Contains("savedId: '" + id + "'", await (await preview("1")).Content.ReadAsStringAsync());

        var renamed = await client.PostAsJsonAsync("/SavedReports/RenameReport", new { Id = id, NewName = "All invoices" });
        Assert.True((await renamed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
        var groups = await client.GetStringAsync("/SavedReports/GetGroupNames");
        Assert.Contains(group, groups);
        // Escaped because the group name contains a space.
        var reports = await client.GetStringAsync("/SavedReports/GetReportsByReportsName?groupName=" + Uri.EscapeDataString(group));
        Assert.Contains("All invoices", reports);
        // The listings never hand the stored connection string to the browser.
        Assert.DoesNotContain("connectionString", reports);
        Assert.DoesNotContain("connectionString", await client.GetStringAsync("/BuildReports/GetSavedReportsByReportsNamePage?groupName=" + Uri.EscapeDataString(group)));

        var deleted = await client.PostAsJsonAsync("/SavedReports/DeleteReport", new { Id = id });
        Assert.True((await deleted.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task NamingAGroupRefusesAnEmptyAndAnExistingName()
    {
        var client = factory.CreateClient();
        string group = "Taken " + Guid.NewGuid().ToString("N")[..8];
        // Saving one report is enough to make the group name exist.
        await client.PostAsJsonAsync("/SavedReports/SaveReport", new { Name = "One", GroupName = group, SqlText = "SELECT 1", ProviderName = "SQLite" });

        Assert.Contains("Please enter a name for this group of reports.", await (await client.PostAsync("/BuildReports/Index", Form(("groupName", " ")))).Content.ReadAsStringAsync());
        // The existing name sent in upper case is still refused, so group names are compared
        // ignoring case.
        Assert.Contains("That Reports Name already exists.", await (await client.PostAsync("/BuildReports/Index", Form(("groupName", group.ToUpperInvariant())))).Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("Reports", "reportId")]
    [InlineData("AiInsights", "savedId")]
    public async Task SavingAReportAgainKeepsItsCreationTimeAndRunCount(string controller, string idProperty)
    {
        var client = factory.CreateClient();
        // Both controllers take the same form; an empty Id creates a report and a known Id saves
        // over it. The name of the returned id property differs per controller and comes from the
        // theory data.
        Task<HttpResponseMessage> Save(string id) => client.PostAsync("/" + controller + "/SaveReport",
            Form(("Id", id), ("Name", "Kept"), ("SqlText", "SELECT 1"), ("ProviderName", "SQLite"), ("GroupName", "Kept " + controller)));

        string id = (await (await Save("")).Content.ReadFromJsonAsync<JsonElement>()).GetProperty(idProperty).GetString()!;
        // Count and creation time are changed directly in the file, so the second save is checked
        // against values it did not write itself.
        TestDatabases.ExecuteSqlite(factory.SavedReports, $"UPDATE SavedReports SET ExecutionCount = 7, CreatedUtc = '2020-01-01 00:00:00' WHERE Id = '{id}'");
        await Save(id);

        Assert.Equal("7 2020-01-01 00:00:00", TestDatabases.ExecuteSqlite(factory.SavedReports, $"SELECT ExecutionCount || ' ' || CreatedUtc FROM SavedReports WHERE Id = '{id}'"));
    }

    [Theory]
    [InlineData("Reports")]
    [InlineData("AiInsights")]
    public async Task ADateRangeIsAndedWithTheWholeConditionAndQuotedForTheProvider(string controller)
    {
        var response = await factory.CreateClient().PostAsync("/" + controller + "/UpdateSqlWithDateRange", Form(("sqlText", "SELECT * FROM Sale WHERE City = 'Oslo' OR City = 'Rome' ORDER BY SaleId"),
            ("dateColumn", "SaleDate"), ("enableDateRange", "true"), ("providerName", "PostgreSQL")));

        // The range comes first and is joined by AND to the whole old condition in brackets, so
        // the OR cannot widen it. The column is double-quoted for PostgreSQL, and ORDER BY stays
        // at the end.
        Assert.Equal("SELECT * FROM Sale WHERE \"SaleDate\" BETWEEN @StartDate AND @EndDate AND (City = 'Oslo' OR City = 'Rome') ORDER BY SaleId",
            (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sqlText").GetString());
    }

    private static async Task<ReportExecutionResult> Run(string sql, string connectionString, ReportExecutionRequest request)
    {
        // Only the provider and the SQL are set on the report; paging and filters come from the
        // request.
        var report = new ReportOpportunity { SourceProvider = "SQLite", QueryTemplate = new QueryTemplateDefinition { SqlText = sql } };
        return await new ReportPreviewExecutor().ExecutePreviewAsync(report, request, connectionString);
    }

    [Fact]
    public async Task PreviewExecutorPagesAndAppliesOnlyActiveValueFilters()
    {
        // Five sales with mixed Code text, plus a Number table filled with 1 to 200 by a recursive
        // CTE.
        string cs = TestDatabases.CreateSqliteFile(@"
            CREATE TABLE Sale (SaleId INTEGER PRIMARY KEY, City TEXT, Amount REAL, SaleDate TEXT, Code TEXT);
            INSERT INTO Sale VALUES (1,'Oslo',10,'2024-01-01','007'),(2,'Rome',20,'2024-02-01','7'),(3,'Oslo',30,'2024-03-01','x'),(4,'Lima',40,'2024-04-01',''),(5,'Rome',50,'2024-05-01','');
            CREATE TABLE Number (N INTEGER);
            WITH RECURSIVE c(n) AS (SELECT 1 UNION ALL SELECT n + 1 FROM c WHERE n < 200) INSERT INTO Number SELECT n FROM c;");
        const string sql = "SELECT SaleId, City, Amount, SaleDate FROM Sale ORDER BY SaleId;";

        // RowLimit 2 with RowOffset 2 skips ids 1 and 2 and returns 3 and 4.
        var page = await Run(sql, cs, new ReportExecutionRequest { RowLimit = 2, RowOffset = 2 });
        Assert.Equal(new long[] { 3, 4 }, page.Rows.Select(r => (long)r["SaleId"]));
        // A query that cannot be wrapped is paged while it is read; a wrapped one keeps its whole limit.
        var withPage = await Run("WITH s AS (SELECT SaleId FROM Sale) SELECT SaleId FROM s ORDER BY SaleId", cs, new ReportExecutionRequest { RowLimit = 2, RowOffset = 2 });
        Assert.Equal(new long[] { 3, 4 }, withPage.Rows.Select(r => (long)r["SaleId"]));
        // 150 of the 200 numbers come back.
        Assert.Equal(150, (await Run("SELECT N FROM Number", cs, new ReportExecutionRequest { RowLimit = 150 })).Rows.Count);

        string Filters(params object[] filters) => JsonSerializer.Serialize(filters);
        // Without ColumnFilterMode the filters combine with AND: City Oslo keeps 1 and 3, Amount
        // above 15 keeps 2 to 5, so only 3 is left.
        var and = await Run(sql, cs, new ReportExecutionRequest { ColumnConfigsJson = Filters(
            new { name = "City", filterState = "Active", filterOperator = "Equals", filterValue = "Oslo" },
            new { name = "Amount", filterState = "Active", filterOperator = "Greater Than", filterValue = "15" }) });
        Assert.Equal(new long[] { 3 }, and.Rows.Select(r => (long)r["SaleId"]));

        // In OR mode, City starting with Li gives 4 and Amount below 15 gives 1, so the result is
        // 1 and 4.
        var or = await Run(sql, cs, new ReportExecutionRequest { ColumnFilterMode = "OR", ColumnConfigsJson = Filters(
            new { name = "City", filterState = "Active", filterOperator = "Starts With", filterValue = "Li" },
            new { name = "Amount", filterState = "Active", filterOperator = "Less Than", filterValue = "15" }) });
        Assert.Equal(new long[] { 1, 4 }, or.Rows.Select(r => (long)r["SaleId"]));

        // Equals compares a number-like value as typed against a text column.
        var code = await Run("SELECT SaleId, Code FROM Sale", cs, new ReportExecutionRequest { ColumnConfigsJson = Filters(
            new { name = "Code", filterState = "Active", filterOperator = "Equals", filterValue = "007" }) });
        // Row 2 holds 7 and is not matched; only the exact text 007 of row 1 is.
        Assert.Equal(new long[] { 1 }, code.Rows.Select(r => (long)r["SaleId"]));

        // Id and date columns, inactive filters and filters without a value are left out.
        var ignored = await Run(sql, cs, new ReportExecutionRequest { ColumnConfigsJson = Filters(
            new { name = "SaleId", filterState = "Active", filterOperator = "Equals", filterValue = "1" },
            new { name = "Sale_Date", filterState = "Active", filterOperator = "Equals", filterValue = "x" },
            new { name = "City", filterState = "Inactive", filterOperator = "Equals", filterValue = "Rome" },
            new { name = "City", filterState = "Active", filterOperator = "Contains", filterValue = "" }) });
        // All four filters are dropped: an id column, a date-named column, an inactive filter and
        // an empty value, so all five rows come back.
        Assert.Equal(5, ignored.Rows.Count);
    }
}
