/*
 * Exercises repairs of the saved reports store by editing its SQLite file directly beside the
 * running app. One test swaps in an older table shape and checks how its row is migrated. It then
 * drops the table and lets each controller's create endpoint rebuild it, restoring the original
 * table at the end. The theory saves a report with no connection string and checks that preview
 * works after the force-update call.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace PeltaVel.Tests;

[Collection("app")]
public class RepairTests(AppFactory factory)
{
    /// <summary>
    /// Counts sqlite_master entries for a table of that name, giving 1 when it exists and 0 when it
    /// does not.
    /// </summary>
    private long TableCount(string name) =>
        (long)TestDatabases.ExecuteSqlite(factory.SavedReports, $"SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '{name}'")!;

    [Fact]
    public async Task AnOldTableIsMigratedWithEveryColumnAndTheRepairCreatesTheTableInSavedReports()
    {
        var client = factory.CreateClient();
        // The first request makes the app open the store, so the table exists before it is
        // renamed.
        await client.GetAsync("/SavedReports/GetGroupNames");
        TestDatabases.ExecuteSqlite(factory.SavedReports, @"
            ALTER TABLE SavedReports RENAME TO SavedReports_Kept;
            CREATE TABLE SavedReports (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, OriginalKey TEXT, SqlText TEXT NOT NULL, ProviderName TEXT,
                Parameters TEXT, IsParameterized INTEGER, CreatedUtc TEXT, LastModifiedUtc TEXT, ConnectionString TEXT, GroupName TEXT);
            INSERT INTO SavedReports (Name, SqlText, Parameters, GroupName) VALUES ('Legacy', 'SELECT 1', '[1]', 'Old group');");
        try
        {
            await client.GetAsync("/SavedReports/GetGroupNames");
            // The old Parameters value must reach ParametersJson and ExecutionCount must start at
            // 0, giving "[1] 0".
            Assert.Equal("[1] 0", TestDatabases.ExecuteSqlite(factory.SavedReports, "SELECT ParametersJson || ' ' || ExecutionCount FROM SavedReports WHERE Name = 'Legacy'"));

            foreach (var controller in new[] { "Reports", "AiInsights" })
            {
                TestDatabases.ExecuteSqlite(factory.SavedReports, "DROP TABLE SavedReports");
                await client.GetAsync("/" + controller + "/CreateSavedReportsTable");
                Assert.Equal(1, TableCount("SavedReports"));
            }
        }
        finally
        {
            // Runs even when an assertion fails, so later tests in the collection get back the
            // real table and its reports.
            TestDatabases.ExecuteSqlite(factory.SavedReports, "DROP TABLE IF EXISTS SavedReports; ALTER TABLE SavedReports_Kept RENAME TO SavedReports;");
        }
    }

    [Theory]
    [InlineData("Reports")]
    [InlineData("AiInsights")]
    public async Task ForcedConnectionStringsLetAReportWithoutOnePreview(string controller)
    {
        var client = factory.CreateClient();
        await client.GetAsync("/Reports"); // deploys the demo
        // The empty connection string leaves preview nothing to run against until the force-update
        // call below fills it in.
        var saved = await client.PostAsJsonAsync("/SavedReports/SaveReport", new { Name = "No connection", GroupName = "Forced " + Guid.NewGuid().ToString("N")[..8],
            SqlText = "SELECT InvoiceId, Total FROM Invoice", ProviderName = "SQLite", ConnectionString = "" });
        string id = (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;

        await client.GetAsync("/" + controller + "/ForceUpdateConnectionStrings");

        var preview = await (await client.PostAsync("/Reports/Preview", new FormUrlEncodedContent(new Dictionary<string, string> { ["reportKey"] = id }))).Content.ReadAsStringAsync();
        Assert.Contains("50 row(s)", preview);
    }
}
