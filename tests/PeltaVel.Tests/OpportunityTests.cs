/*
 * Unit tests that build schemas in memory and call the opportunity engines and the decision
 * service directly, without the web app.
 */
using PeltaVel.AI.Services;
using PeltaVel.Reporting.Interfaces;
using PeltaVel.Reporting.Models;
using PeltaVel.Reporting.Services;
using PeltaVel.Schema.Models;

namespace PeltaVel.Tests;

public class OpportunityTests
{
    /// <summary>
    /// Every column is INTEGER and the first is the primary key; no schema name and no foreign keys
    /// are set, so any join must come from column names alone.
    /// </summary>
    private static TableSchema Table(string name, params string[] columns)
    {
        var table = new TableSchema { TableName = name };
        for (int i = 0; i < columns.Length; i++)
            table.Columns.Add(new ColumnSchema { TableName = name, ColumnName = columns[i], DataType = "INTEGER", OrdinalPosition = i + 1, IsPrimaryKey = i == 0 });
        return table;
    }

    [Fact]
    public async Task SiblingTablesAreNotJoinedOnTheirSharedParentId()
    {
        var schema = new DatabaseSchema { ProviderName = "SQLite" };
        schema.Tables.Add(Table("Customer", "CustomerId", "Points"));
        schema.Tables.Add(Table("Invoice", "InvoiceId", "CustomerId"));
        // Invoice and Account both carry CustomerId and no key is declared; both engines must join
        // each of them to Customer and never to each other.
        schema.Tables.Add(Table("Account", "AccountId", "CustomerId"));

        foreach (var engine in new IReportOpportunityEngine[] { new AiReportOpportunityEngine(new ZeroTrainingDecisionService()), new ReportOpportunityEngine() })
        {
            var reports = await engine.GenerateReportOpportunitiesAsync(schema);
            // Joins are reduced to "Left>Right" strings and sorted, so the check ignores report
            // order.
            var joins = reports.SelectMany(r => r.Joins).Select(j => j.LeftTable + ">" + j.RightTable).OrderBy(j => j);
            Assert.Equal(new[] { "Account>Customer", "Invoice>Customer" }, joins);
        }
    }

    [Fact]
    public async Task ASelfReferenceGetsItsOwnAliasAndItsColumnsOnce()
    {
        var schema = new DatabaseSchema { ProviderName = "SQLite" };
        schema.Tables.Add(Table("Employee", "EmployeeId", "ReportsTo"));
        schema.ForeignKeys.Add(new ForeignKeySchema { ParentTableName = "Employee", ParentColumnName = "ReportsTo", ReferencedTableName = "Employee", ReferencedColumnName = "EmployeeId" });

        // Single throws if no report or more than one report has a join.
        var joined = (await new ReportOpportunityEngine().GenerateReportOpportunitiesAsync(schema)).Single(r => r.Joins.Count > 0);

        // Employee joins to itself, so its two uses get aliases t1 and t2, and its two columns
        // appear once each with distinct aliases.
        Assert.Equal(new[] { "t1", "t2" }, joined.Tables.Select(t => t.Alias));
        Assert.Equal(2, joined.Columns.Select(c => c.Alias).Distinct().Count());
        Assert.Equal(2, joined.Columns.Count);
    }

    [Fact]
    public void TheDecisionServiceRanksJoinedAndRicherReportsHigher()
    {
        ReportOpportunity Report(string name, int metrics, bool joined)
        {
            // Every report gets the same priority score of 0.9, so only metric count and join
            // decide; the expected order puts three metrics (C) ahead of a join (B) ahead of
            // neither (A).
            var report = new ReportOpportunity { Name = name, OverallPriorityScore = 0.9m };
            for (int i = 0; i < metrics; i++)
                report.Metrics.Add(new ReportMetricDefinition { Name = "Metric" + i });
            if (joined)
                report.Joins.Add(new ReportJoinDefinition());
            return report;
        }

        var ranked = new ZeroTrainingDecisionService().EnhanceOpportunities(
            new List<ReportOpportunity> { Report("A", 1, false), Report("B", 1, true), Report("C", 3, false) }, new DatabaseSchema());

        Assert.Equal(new[] { "C", "B", "A" }, ranked.Select(r => r.Name));
    }
}
