/*
 * Tests report SQL generation in two ways. First, the registered generator builds SQL from a
 * report description, and the result is run on the app's demo SQLite database. Second, the
 * model-backed generators are fed canned answers through the in-file ILocalLlmService and
 * IFieldAliasService classes, so their clean-up and fallback can be checked without a real model.
 * The demo database must exist before the first way can run, which a request to /Reports arranges.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using PeltaVel.AI.Interfaces;
using PeltaVel.Reporting.Enums;
using PeltaVel.Reporting.Interfaces;
using PeltaVel.Reporting.Models;
using PeltaVel.Reporting.Services;

namespace PeltaVel.Tests;

[Collection("app")]
public class SqlGeneratorTests(AppFactory factory)
{
    /// <summary>
    /// Invoice is joined to Customer on CustomerId, with two displayed columns and a hidden Email
    /// column that must not reach the SQL.
    /// </summary>
    private static ReportOpportunity InvoicesWithCustomers()
    {
        var report = new ReportOpportunity { SourceProvider = "SQLite" };
        report.Tables.Add(new ReportTableUsage { TableName = "Invoice", Alias = "t1", IsPrimaryTable = true });
        report.Tables.Add(new ReportTableUsage { TableName = "Customer", Alias = "t2" });
        report.Joins.Add(new ReportJoinDefinition { LeftTable = "Invoice", LeftColumn = "CustomerId", RightTable = "Customer", RightColumn = "CustomerId", JoinType = "INNER" });
        report.Columns.Add(new ReportColumnUsage { TableName = "Invoice", ColumnName = "InvoiceId", Alias = "Invoice Id", IsDisplayed = true });
        report.Columns.Add(new ReportColumnUsage { TableName = "Customer", ColumnName = "Country", Alias = "Country", IsDisplayed = true });
        report.Columns.Add(new ReportColumnUsage { TableName = "Customer", ColumnName = "Email", Alias = "Email", IsDisplayed = false });
        return report;
    }

    /// <summary>
    /// Runs SQL on the deployed demo database and returns every row as an array of its column
    /// values, filled by GetValues.
    /// </summary>
    private List<object[]> Run(string sql)
    {
        using var connection = new SqliteConnection("Data Source=" + Path.Combine(factory.WritableFolder("DemoDatabases"), "SQLite", "Chinook_Sqlite.aidb"));
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    [Fact]
    public async Task AJoinedReportSelectsItsDisplayedColumnsOrGroupsItsMetricsByItsDimensions()
    {
        await factory.CreateClient().GetAsync("/Reports"); // deploys the demo
        // The generator is resolved from a scope so that it gets the app's own registrations.
        using var scope = factory.Services.CreateScope();
        var generator = scope.ServiceProvider.GetRequiredService<IReportSqlGenerator>();

        var detail = await generator.GenerateSqlAsync(InvoicesWithCustomers());
        Assert.Equal("SQLite", detail.ProviderName);
        Assert.DoesNotContain("Email", detail.SqlText);
        var rows = Run(detail.SqlText);
        // The detail report must give one row per invoice (94) and carry only the two displayed
        // columns.
        Assert.Equal(94, rows.Count);
        Assert.Equal(2, rows[0].Length);

        var grouped = InvoicesWithCustomers();
        grouped.Dimensions.Add(new ReportDimensionDefinition { Name = "Country", SourceTable = "Customer", SourceColumn = "Country" });
        grouped.Metrics.Add(new ReportMetricDefinition { Name = "Sales", SourceTable = "Invoice", SourceColumn = "Total", AggregateFunction = AggregateFunction.Sum });
        // A Count metric with SourceColumn * counts rows rather than a column's values.
        grouped.Metrics.Add(new ReportMetricDefinition { Name = "Invoices", SourceColumn = "*", AggregateFunction = AggregateFunction.Count });
        var byCountry = Run((await generator.GenerateSqlAsync(grouped)).SqlText);

        // A hand-written query over the same join is the reference. Counts must sum to the 94
        // invoices, and sales totals must match to six decimal places because the sums are
        // floating point.
        var expected = Run("SELECT c.Country, SUM(i.Total), COUNT(*) FROM Invoice i JOIN Customer c ON c.CustomerId = i.CustomerId GROUP BY c.Country");
        Assert.Equal(expected.Count, byCountry.Count);
        Assert.Equal(94L, byCountry.Sum(r => (long)r[2]));
        Assert.Equal(expected.Sum(r => Convert.ToDouble(r[1])), byCountry.Sum(r => Convert.ToDouble(r[1])), 6);
    }

    /// <summary>
    /// A configured model that answers with the given text and keeps the prompt it was sent.
    /// </summary>
    private sealed class Model(string answer) : ILocalLlmService
    {
        /// <summary>
        /// Holds the last prompt so the test can read what the generator sent.
        /// </summary>
        public string Prompt = string.Empty;
        public string ModelName => "test";
        public bool IsConfigured => true;
        public Task<string> CompleteAsync(string prompt, int maxOutputTokens = 256, CancellationToken cancellationToken = default)
        {
            Prompt = prompt;
            return Task.FromResult(answer);
        }
        /// <summary>
        /// Forwards to CompleteAsync, so the JSON path records the prompt too. The token limit and
        /// cancellation token are not passed on.
        /// </summary>
        public Task<string> CompleteJsonAsync(string prompt, int maxOutputTokens = 512, CancellationToken cancellationToken = default) => CompleteAsync(prompt);
    }

    private sealed class Aliases(bool fail) : IFieldAliasService
    {
        /// <summary>
        /// With fail set, the call throws at once instead of returning a faulted task. Otherwise
        /// each field keeps its own name as its alias.
        /// </summary>
        public Task<Dictionary<string, string>> GenerateAliasesAsync(IEnumerable<string> fieldNames, CancellationToken cancellationToken = default) =>
            fail ? throw new InvalidOperationException("alias service down") : Task.FromResult(fieldNames.ToDictionary(n => n, n => n));
    }

    [Fact]
    public async Task TheModelGeneratorsKeepTheWholeQueryDropRowLimitsAndFallBackWhenAliasesFail()
    {
        var report = new ReportOpportunity { SourceProvider = "SQLite", Name = "Sales" };
        report.Tables.Add(new ReportTableUsage { TableName = "Sale", Alias = "t1", IsPrimaryTable = true });
        report.Columns.Add(new ReportColumnUsage { TableName = "Sale", ColumnName = "City", IsDisplayed = true });
        // The metrics have different data types, but the prompt must still list each one as
        // Function(Column) AS Name.
        report.Metrics.Add(new ReportMetricDefinition { Name = "Units", SourceColumn = "Quantity", DataType = "integer", AggregateFunction = AggregateFunction.Sum });
        report.Metrics.Add(new ReportMetricDefinition { Name = "Paid", SourceColumn = "AmountPaid", DataType = "decimal", AggregateFunction = AggregateFunction.Sum });

        // The canned answer mixes comment lines into the query and ends with LIMIT and OFFSET. The
        // cleaned SQL must keep the FROM and GROUP BY part that follows the comments and drop both
        // row limits.
        var sqlite = new Model("-- Report: Sales\nSELECT City,\n-- units\nSUM(Quantity)\n-- grouping\nFROM Sale GROUP BY City\nLIMIT 10 OFFSET 5");
        string cleaned = (await new AiReportSqliteGenerator(sqlite, new Aliases(false)).GenerateSqlAsync(report)).SqlText;
        Assert.Contains("FROM Sale GROUP BY City", cleaned);
        Assert.DoesNotContain("LIMIT", cleaned);
        Assert.DoesNotContain("OFFSET", cleaned);
        Assert.Contains("Metrics: Sum(Quantity) AS Units, Sum(AmountPaid) AS Paid", sqlite.Prompt);

        // The PostgreSQL generator must also drop a trailing LIMIT.
        var postgres = new AiReportPostgreSQLGenerator(new Model("SELECT \"City\" FROM \"Sale\"\nLIMIT 10"), new Aliases(false));
        Assert.DoesNotContain("LIMIT", (await postgres.GenerateSqlAsync(report)).SqlText);

        // The throwing alias service drives the SQL Server generator onto its fallback, whose
        // notes must say AI failed.
        var fallback = await new AiReportSqlServerGenerator(new Model("SELECT 1"), new Aliases(true)).GenerateSqlAsync(report);
        Assert.Contains("AI failed", fallback.Notes);
    }
}
