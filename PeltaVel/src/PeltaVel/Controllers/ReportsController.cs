/*
 * Turns a database connection into a list of report definitions, and lets the user preview them,
 * save them, and add a date range to their SQL. Generate reads the schema through a
 * provider-specific reader and passes it to GenerateStrictRuleBasedReportsAsync. That method
 * builds one export per table, inner-join reports from foreign keys and matching ID-style columns,
 * and, for SQL Server, one report per stored procedure that can be called without arguments; a
 * single set of used names keeps names distinct across the three kinds. Preview finds a report in
 * the local SQLite saved-reports store, or rebuilds the list from the live schema and picks the
 * report by key or Id. It then swaps in default date bounds and fetches one page of rows through
 * the preview executor. SaveReport and several maintenance actions write to that same store.
 */
using PeltaVel.DataAccess;
using PeltaVel.Models;
using PeltaVel.Reporting.Enums;
using PeltaVel.Reporting.Interfaces;
using PeltaVel.Reporting.Models;
using PeltaVel.ReportViewer.Data;
using PeltaVel.ReportViewer.Models;
using PeltaVel.Schema.Interfaces;
using PeltaVel.Schema.Models;
using PeltaVel.Schema.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PeltaVel.Controllers
{
    public partial class ReportsController : Controller
    {
        /// <summary>
        /// The two injected schema readers serve SQL Server and SQLite; ResolveSchemaReader builds
        /// a new reader on each call for the other providers.
        /// </summary>
        private readonly SqlServerSchemaReader _sqlServerSchemaReader;
        private readonly SqliteSchemaReader _sqliteSchemaReader;
        private readonly IReportOpportunityEngine _reportOpportunityEngine;
        private readonly IReportSqlGenerator _reportSqlGenerator;
        private readonly IReportPreviewExecutor _reportPreviewExecutor;
        /// <summary>
        /// Used by PopulateDemoConnectionStrings, NormalizeConnectionString and
        /// ForceUpdateConnectionStrings to get the path of the SQLite demo database, which is
        /// created if it is absent.
        /// </summary>
        private readonly DemoDatabaseInitializer _demoDatabaseInitializer;

        public ReportsController(
            SqlServerSchemaReader sqlServerSchemaReader,
            SqliteSchemaReader sqliteSchemaReader,
            IReportOpportunityEngine reportOpportunityEngine,
            IReportSqlGenerator reportSqlGenerator,
            IReportPreviewExecutor reportPreviewExecutor)
        {
            _sqlServerSchemaReader = sqlServerSchemaReader;
            _sqliteSchemaReader = sqliteSchemaReader;
            _reportOpportunityEngine = reportOpportunityEngine;
            _reportSqlGenerator = reportSqlGenerator;
            _reportPreviewExecutor = reportPreviewExecutor;
            // The demo initializer is built here rather than injected, so every controller
            // instance has its own.
            _demoDatabaseInitializer = new DemoDatabaseInitializer();
        }

        /// <summary>
        /// Shows the connection form; a saved group id, when given, takes the place of the typed
        /// group name so a saved group can be reopened.
        /// </summary>
        [HttpGet]
        public IActionResult Index(
            string groupName,
            string savedGroupId = "",
            string providerName = "",
            string connectionString = "")
        {
            // Clearing model state drops binding errors for this GET and makes the form helpers
            // render the model's values rather than the raw query values.
            ModelState.Clear();

            // Example: groupName "Sales" with savedGroupId "Q1" gives "Q1"; with savedGroupId
            // blank it gives "Sales". The result is trimmed below, and null becomes empty.
            string resolvedGroupName =
                !string.IsNullOrWhiteSpace(savedGroupId)
                    ? savedGroupId
                    : groupName;

            // This also creates the demo database file when it does not exist yet, because the
            // path it returns is shown in the form.
            PopulateDemoConnectionStrings();

            ViewBag.ReportsName = (resolvedGroupName ?? string.Empty).Trim();
            ViewBag.ProviderName = providerName;
            ViewBag.ConnectionString = connectionString;

            var viewModel = new SchemaInputModel
            {
                ProviderName = providerName,
                ConnectionString = connectionString
            };

            return View(viewModel);
        }

        /// <summary>
        /// Checks provider, connection string and reports name in that order and stops at the first
        /// missing one, so the user sees one error at a time. Each failure path, and any exception
        /// later on, re-renders Index with the values the user typed.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Generate(
            string providerName,
            string connectionString,
            string groupName,
            bool useAdvancedLlm = false)
        {
            // The name is trimmed once, so the blank check and every view that shows it use the
            // same value.
            var normalizedReportsName = (groupName ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(providerName))
            {
                ModelState.AddModelError(string.Empty, "Provider name is required.");
                PopulateDemoConnectionStrings();
                ViewBag.ReportsName = normalizedReportsName;
                return View("Index", new SchemaInputModel
                {
                    ProviderName = providerName,
                    ConnectionString = connectionString
                });
            }

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                ModelState.AddModelError(string.Empty, "Connection string is required.");
                PopulateDemoConnectionStrings();
                ViewBag.ReportsName = normalizedReportsName;
                return View("Index", new SchemaInputModel
                {
                    ProviderName = providerName,
                    ConnectionString = connectionString
                });
            }

            if (string.IsNullOrWhiteSpace(normalizedReportsName))
            {
                ModelState.AddModelError(string.Empty, "Reports Name is required.");
                PopulateDemoConnectionStrings();
                ViewBag.ReportsName = normalizedReportsName;
                return View("Index", new SchemaInputModel
                {
                    ProviderName = providerName,
                    ConnectionString = connectionString
                });
            }

            try
            {
                // The connection string is normalized before use, and the normalized string is
                // what reaches the schema reader, the stored procedure lookup and the ReportList
                // view. Preview later gets that string posted back.
                connectionString = NormalizeConnectionString(providerName, connectionString);

                // An unknown provider name throws NotSupportedException here, which the catch
                // below turns into a form error.
                var schemaReader = ResolveSchemaReader(providerName);
                var schema = await schemaReader.ReadSchemaAsync(connectionString);

                // The provider name is passed along because stored procedure reports are built
                // only when it is "SQLServer".
                var reports = await GenerateStrictRuleBasedReportsAsync(schema, providerName, connectionString);

                var viewModel = new ReportListViewModel
                {
                    ProviderName = providerName,
                    ConnectionString = connectionString,
                    ReportsName = normalizedReportsName,
                    Reports = reports
                };

                return View("ReportList", viewModel);
            }
            catch (Exception ex)
            {
                // Any failure, whether in normalization, the schema read or the SQL Server
                // metadata queries, is shown as the exception message on the form.
                // connectionString holds the normalized value if normalization had finished.
                ModelState.AddModelError(string.Empty, ex.Message);
                PopulateDemoConnectionStrings();
                ViewBag.ReportsName = normalizedReportsName;

                return View("Index", new SchemaInputModel
                {
                    ProviderName = providerName,
                    ConnectionString = connectionString
                });
            }
        }

        /// <summary>
        /// Builds the full report list in a fixed order. Table exports come first, then join
        /// reports, then stored procedures, and all of them share usedReportNames, so an export
        /// claims a plain name before a join or procedure could. The result is then deduplicated by
        /// Key, keeping the first report, and sorted by bucket and name. Example: export_Orders
        /// (bucket 0) sorts before join_OrderLines_Orders (bucket 1), which sorts before
        /// sp_GetTotals (bucket 2).
        /// </summary>
        private async Task<List<ReportOpportunity>> GenerateStrictRuleBasedReportsAsync(
            DatabaseSchema schema,
            string providerName,
            string connectionString)
        {
            var reports = new List<ReportOpportunity>();

            // With no tables the method returns at once, so even a SQL Server connection gets no
            // stored procedure reports.
            if (schema == null || schema.Tables == null || schema.Tables.Count == 0)
            {
                return reports;
            }

            var usedReportNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Tables without columns are skipped because their export would have an empty SELECT
            // list. Schema-then-table order decides name collisions: of two tables named Orders,
            // the one in the alphabetically earlier schema keeps the name export_Orders.
            foreach (var table in schema.Tables
                         .Where(t => t.Columns != null && t.Columns.Count > 0)
                         .OrderBy(t => t.SchemaName)
                         .ThenBy(t => t.TableName))
            {
                reports.Add(BuildDirectTableExportReport(schema, table, usedReportNames));
            }

            reports.AddRange(BuildInnerJoinReports(schema, usedReportNames));

            // Stored procedure discovery opens its own SQL Server connection, so it runs only for
            // that provider name, matched without regard to case.
            if (string.Equals(providerName, "SQLServer", StringComparison.OrdinalIgnoreCase))
            {
                reports.AddRange(await BuildSqlServerStoredProcedureReportsAsync(connectionString, usedReportNames));
            }

            // Keys are compared without case. Because NormalizeKeyPart removes underscores,
            // hyphens and spaces, tables such as Order_Lines and OrderLines in one schema produce
            // the same key, and only the first of them survives.
            return reports
                .GroupBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(r => GetReportSortBucket(r.Name))
                .ThenBy(r => r.Name)
                .ToList();
        }

        /// <summary>
        /// Maps a report name to a sort group by prefix, ignoring case: export_ is 0, sp_ is 2, and
        /// everything else, including join_ names and a null name, is 1.
        /// </summary>
        private int GetReportSortBucket(string? reportName)
        {
            if ((reportName ?? string.Empty).StartsWith("export_", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if ((reportName ?? string.Empty).StartsWith("sp_", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            return 1;
        }

        /// <summary>
        /// Builds the export report for one table. Its key is built from the normalized schema and
        /// table, e.g. schema "dbo" and table "Order_Lines" give "export-dbo-orderlines". The Id is
        /// a hash of that key, so the same table gets the same Id on every request, and Preview
        /// relies on this to find a rebuilt report by Id.
        /// </summary>
        private ReportOpportunity BuildDirectTableExportReport(
            DatabaseSchema schema,
            TableSchema table,
            HashSet<string> usedReportNames)
        {
            // The name uses the raw table name; BuildUniqueReportName adds the schema name when
            // another table has already claimed it.
            var reportName = BuildUniqueReportName("export_" + table.TableName, table, usedReportNames);
            var key = "export-" + NormalizeKeyPart(table.SchemaName) + "-" + NormalizeKeyPart(table.TableName);

            var report = new ReportOpportunity
            {
                Id = CreateStableGuid(key),
                Key = key,
                Name = reportName,
                ShortDescription = "Direct export report for table " + table.FullName + ".",
                BusinessPurpose = "Returns every column from " + table.FullName + ".",
                Category = ReportCategory.Operations,
                Type = ReportType.Detail,
                Complexity = table.Columns.Count < 20 ? ReportComplexity.Simple : ReportComplexity.Moderate,
                Status = ReportStatus.Suggested,
                ConfidenceScore = 1.00m,
                BusinessValueScore = 1.00m,
                TechnicalFeasibilityScore = 1.00m,
                OverallPriorityScore = 1.00m,
                SourceProvider = schema.ProviderName,
                EngineVersion = "strict-rules-1.0"
            };

            report.WhySuggested.Add("Required direct export for table " + table.FullName + ".");
            report.WhySuggested.Add("Returns all " + table.Columns.Count + " column(s).");

            // The alias "t" must match the alias BuildDirectTableExportSql puts in the FROM
            // clause.
            report.Tables.Add(new ReportTableUsage
            {
                SchemaName = table.SchemaName,
                TableName = table.TableName,
                Alias = "t",
                IsPrimaryTable = true,
                Role = "Primary"
            });

            // Columns are added in ordinal order with the bare column name as alias, so this list
            // lines up one-to-one with the SELECT list and its AS names.
            foreach (var column in table.Columns.OrderBy(c => c.OrdinalPosition))
            {
                report.Columns.Add(BuildColumnUsage(column, column.ColumnName));
            }

            // The SQL is plain text with no parameters. ReferencedObjects holds the unquoted
            // display name, e.g. "dbo.Orders", or just "Orders" when the schema is blank.
            report.QueryTemplate = new QueryTemplateDefinition
            {
                SqlText = BuildDirectTableExportSql(schema.ProviderName, table),
                ProviderName = schema.ProviderName,
                IsParameterized = false,
                ReferencedObjects = new List<string>
                {
                    BuildFullObjectNameForDisplay(table.SchemaName, table.TableName)
                },
                Notes = "Direct table export. Explicit column list. No SELECT *."
            };

            report.Preview = new PreviewDefinition
            {
                CanPreview = true,
                DefaultRowLimit = 0,
                SupportsPaging = true,
                SupportsChartPreview = false,
                EmptyStateMessage = "No rows returned."
            };

            // All three report builders in this controller add the same four export formats.
            report.SupportedExports.Add(ExportFormat.Sql);
            report.SupportedExports.Add(ExportFormat.Csv);
            report.SupportedExports.Add(ExportFormat.Excel);
            report.SupportedExports.Add(ExportFormat.Json);

            return report;
        }

        /// <summary>
        /// Finds join pairs in two passes: declared foreign keys first, then a match on ID-style
        /// column names. Both passes share seenJoinKeys, so a pair found by both is added once,
        /// with the foreign-key reason, because that pass runs first. The name-matching pass
        /// compares every column of every table against every other table, so its cost grows with
        /// the square of the table count.
        /// </summary>
        private List<ReportOpportunity> BuildInnerJoinReports(
            DatabaseSchema schema,
            HashSet<string> usedReportNames)
        {
            var reports = new List<ReportOpportunity>();

            if (schema == null || schema.Tables == null || schema.Tables.Count == 0)
            {
                return reports;
            }

            var seenJoinKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (schema.ForeignKeys != null)
            {
                foreach (var fk in schema.ForeignKeys)
                {
                    // In this schema model the Parent* fields of a foreign key are the referencing
                    // (child) side and the Referenced* fields are the target, which is why the
                    // names look swapped here.
                    var childTable = FindTable(schema, fk.ParentSchemaName, fk.ParentTableName);
                    var parentTable = FindTable(schema, fk.ReferencedSchemaName, fk.ReferencedTableName);

                    var childColumn = childTable == null
                        ? null
                        : childTable.Columns.FirstOrDefault(c =>
                            string.Equals(c.ColumnName, fk.ParentColumnName, StringComparison.OrdinalIgnoreCase));

                    var parentColumn = parentTable == null
                        ? null
                        : parentTable.Columns.FirstOrDefault(c =>
                            string.Equals(c.ColumnName, fk.ReferencedColumnName, StringComparison.OrdinalIgnoreCase));

                    // A foreign key is skipped if either table or either column cannot be found in
                    // the schema that was read, for example when the referenced table is not among
                    // schema.Tables.
                    if (childTable != null && parentTable != null && childColumn != null && parentColumn != null)
                    {
                        AddInnerJoinReport(
                            reports,
                            seenJoinKeys,
                            schema,
                            childTable,
                            parentTable,
                            childColumn,
                            parentColumn,
                            usedReportNames,
                            "Foreign key " + childTable.TableName + "." + childColumn.ColumnName + " to " + parentTable.TableName + "." + parentColumn.ColumnName);
                    }
                }
            }

            // Only tables that have columns take part, matching the filter used for exports.
            var tables = schema.Tables
                .Where(t => t.Columns != null && t.Columns.Count > 0)
                .ToList();

            foreach (var sourceTable in tables)
            {
                // The table's own id column is found once per table, so IsRelationshipIdField can
                // exclude it for every column.
                var sourceOwnIdColumn = GetOwnIdColumn(sourceTable);

                // Example: in Orders, CustomerId passes the test below, while OrderId, the table's
                // own id, and columns without an ID-like name do not.
                foreach (var sourceColumn in sourceTable.Columns.OrderBy(c => c.OrdinalPosition))
                {
                    if (!IsRelationshipIdField(sourceColumn, sourceOwnIdColumn))
                    {
                        continue;
                    }

                    foreach (var candidateTable in tables)
                    {
                        // A table is never joined to itself; schema names compare as empty when
                        // null, and both parts ignore case.
                        if (string.Equals(sourceTable.SchemaName ?? string.Empty, candidateTable.SchemaName ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(sourceTable.TableName, candidateTable.TableName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Example: Orders.CustomerId against Customers returns
                        // Customers.CustomerId if it exists, or else the primary key, such as
                        // Customers.Id, because "customerid" is "customer" + "id". An exact name
                        // match also links sibling tables: if Invoices has its own CustomerId,
                        // Orders and Invoices are joined in both directions under separate keys.
                        var parentIdColumn = FindParentIdColumnForRelationship(sourceColumn, candidateTable);

                        if (parentIdColumn == null)
                        {
                            continue;
                        }

                        AddInnerJoinReport(
                            reports,
                            seenJoinKeys,
                            schema,
                            sourceTable,
                            candidateTable,
                            sourceColumn,
                            parentIdColumn,
                            usedReportNames,
                            "Matched ID field " + sourceTable.TableName + "." + sourceColumn.ColumnName + " to " + candidateTable.TableName + "." + parentIdColumn.ColumnName);
                    }
                }
            }

            return reports;
        }

        /// <summary>
        /// Adds one INNER JOIN report unless the same column pair was already added. The duplicate
        /// check runs before a name is reserved, so a repeated pair does not use up a report name
        /// and push a later report onto a suffixed one.
        /// </summary>
        private void AddInnerJoinReport(
            List<ReportOpportunity> reports,
            HashSet<string> seen,
            DatabaseSchema schema,
            TableSchema childTable,
            TableSchema parentTable,
            ColumnSchema childColumn,
            ColumnSchema parentColumn,
            HashSet<string> usedReportNames,
            string reason)
        {
            // The key contains both tables and both columns, so two different column pairs between
            // the same tables become two reports, e.g.
            // "join-sales-orders-customerid-sales-customers-id".
            var joinKey =
                "join-" +
                NormalizeKeyPart(childTable.SchemaName) + "-" +
                NormalizeKeyPart(childTable.TableName) + "-" +
                NormalizeKeyPart(childColumn.ColumnName) + "-" +
                NormalizeKeyPart(parentTable.SchemaName) + "-" +
                NormalizeKeyPart(parentTable.TableName) + "-" +
                NormalizeKeyPart(parentColumn.ColumnName);

            if (!seen.Add(joinKey))
            {
                return;
            }

            // The base name uses only the two table names, so a second column pair between the
            // same tables gets a suffixed name from BuildUniqueReportName, based on the child's
            // schema.
            var baseName = "join_" + childTable.TableName + "_" + parentTable.TableName;
            var reportName = BuildUniqueReportName(baseName, childTable, usedReportNames);

            var report = new ReportOpportunity
            {
                Id = CreateStableGuid(joinKey),
                Key = joinKey,
                Name = reportName,
                ShortDescription = "INNER JOIN report for " + childTable.FullName + " and " + parentTable.FullName + ".",
                BusinessPurpose = "Returns columns from " + childTable.FullName + " joined to " + parentTable.FullName + ".",
                Category = ReportCategory.Operations,
                Type = ReportType.Detail,
                Complexity = ReportComplexity.Moderate,
                Status = ReportStatus.Suggested,
                ConfidenceScore = 0.98m,
                BusinessValueScore = 0.95m,
                TechnicalFeasibilityScore = 1.00m,
                OverallPriorityScore = 0.97m,
                SourceProvider = schema.ProviderName,
                EngineVersion = "strict-rules-1.0"
            };

            report.WhySuggested.Add(reason);

            // The aliases t1 and t2 and the primary or joined roles must match the FROM and INNER
            // JOIN aliases in BuildInnerJoinSql.
            report.Tables.Add(new ReportTableUsage
            {
                SchemaName = childTable.SchemaName,
                TableName = childTable.TableName,
                Alias = "t1",
                IsPrimaryTable = true,
                Role = "Primary"
            });

            report.Tables.Add(new ReportTableUsage
            {
                SchemaName = parentTable.SchemaName,
                TableName = parentTable.TableName,
                Alias = "t2",
                IsPrimaryTable = false,
                Role = "Joined"
            });

            report.Joins.Add(new ReportJoinDefinition
            {
                LeftSchema = childTable.SchemaName,
                LeftTable = childTable.TableName,
                LeftColumn = childColumn.ColumnName,
                RightSchema = parentTable.SchemaName,
                RightTable = parentTable.TableName,
                RightColumn = parentColumn.ColumnName,
                JoinType = "INNER",
                IsInferred = true,
                Reason = reason
            });

            // Aliases are prefixed with the table name so columns with the same name on both sides
            // stay distinct, e.g. Orders.Id becomes Orders_Id and Customers.Id becomes
            // Customers_Id, the same AS names BuildInnerJoinSql writes.
            foreach (var column in childTable.Columns.OrderBy(c => c.OrdinalPosition))
            {
                report.Columns.Add(BuildColumnUsage(column, childTable.TableName + "_" + column.ColumnName));
            }

            foreach (var column in parentTable.Columns.OrderBy(c => c.OrdinalPosition))
            {
                report.Columns.Add(BuildColumnUsage(column, parentTable.TableName + "_" + column.ColumnName));
            }

            report.QueryTemplate = new QueryTemplateDefinition
            {
                SqlText = BuildInnerJoinSql(schema.ProviderName, childTable, parentTable, childColumn, parentColumn),
                ProviderName = schema.ProviderName,
                IsParameterized = false,
                ReferencedObjects = new List<string>
                {
                    BuildFullObjectNameForDisplay(childTable.SchemaName, childTable.TableName),
                    BuildFullObjectNameForDisplay(parentTable.SchemaName, parentTable.TableName)
                },
                Notes = "INNER JOIN report. Explicit column list. No SELECT *."
            };

            report.Preview = new PreviewDefinition
            {
                CanPreview = true,
                DefaultRowLimit = 0,
                SupportsPaging = true,
                SupportsChartPreview = false,
                EmptyStateMessage = "No rows returned."
            };

            report.SupportedExports.Add(ExportFormat.Sql);
            report.SupportedExports.Add(ExportFormat.Csv);
            report.SupportedExports.Add(ExportFormat.Excel);
            report.SupportedExports.Add(ExportFormat.Json);

            reports.Add(report);
        }

        /// <summary>
        /// Lists SQL Server procedures that need no arguments and makes a report for each one whose
        /// first result set can be described. A single connection serves the procedure list and
        /// every per-procedure metadata query. NormalizeSqlServerConnectionString adds its defaults
        /// only for keys that are not already present, so calling it again on an already normalized
        /// string changes nothing.
        /// </summary>
        private async Task<List<ReportOpportunity>> BuildSqlServerStoredProcedureReportsAsync(
            string connectionString,
            HashSet<string> usedReportNames)
        {
            var reports = new List<ReportOpportunity>();

            await using var connection = new SqlConnection(NormalizeSqlServerConnectionString(connectionString));
            await connection.OpenAsync();

            var procedures = new List<SqlServerProcedureInfo>();

            // Keeps user-created procedures (is_ms_shipped = 0) whose every non-output parameter
            // has a default, which is what lets the generated EXEC run without arguments.
            var procedureSql = @"
SELECT
    s.name AS SchemaName,
    p.name AS ProcedureName,
    p.object_id AS ObjectId
FROM sys.procedures p
INNER JOIN sys.schemas s ON p.schema_id = s.schema_id
WHERE p.is_ms_shipped = 0
AND NOT EXISTS
(
    SELECT 1
    FROM sys.parameters prm
    WHERE prm.object_id = p.object_id
      AND prm.is_output = 0
      AND prm.has_default_value = 0
)
ORDER BY s.name, p.name;";

            // The whole procedure list is read and its reader closed before any per-procedure
            // query runs on the same connection.
            await using (var procedureCommand = new SqlCommand(procedureSql, connection))
            await using (var reader = await procedureCommand.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    procedures.Add(new SqlServerProcedureInfo
                    {
                        SchemaName = reader.GetString(0),
                        ProcedureName = reader.GetString(1),
                        ObjectId = reader.GetInt32(2)
                    });
                }
            }

            foreach (var procedure in procedures)
            {
                // A procedure whose result columns cannot be found, or which returns no rows shape
                // at all, is left out instead of becoming a report with no columns.
                var resultColumns = await GetSqlServerProcedureResultColumnsAsync(connection, procedure);

                if (resultColumns.Count == 0)
                {
                    continue;
                }

                // Example: procedure GetTotals gives sp_GetTotals; a procedure already named
                // sp_Report gives sp_sp_Report. On a clash the schema is added, as in
                // sp_rpt_GetTotals.
                var reportName = BuildUniqueProcedureReportName("sp_" + procedure.ProcedureName, procedure.SchemaName, usedReportNames);
                var key = "sp-" + NormalizeKeyPart(procedure.SchemaName) + "-" + NormalizeKeyPart(procedure.ProcedureName);

                var report = new ReportOpportunity
                {
                    Id = CreateStableGuid(key),
                    Key = key,
                    Name = reportName,
                    ShortDescription = "Stored procedure report for " + procedure.SchemaName + "." + procedure.ProcedureName + ".",
                    BusinessPurpose = "Runs stored procedure " + procedure.SchemaName + "." + procedure.ProcedureName + " and displays the returned rows.",
                    Category = ReportCategory.Operations,
                    Type = ReportType.Detail,
                    Complexity = ReportComplexity.Simple,
                    Status = ReportStatus.Suggested,
                    ConfidenceScore = 1.00m,
                    BusinessValueScore = 1.00m,
                    TechnicalFeasibilityScore = 1.00m,
                    OverallPriorityScore = 1.00m,
                    SourceProvider = "SQLServer",
                    EngineVersion = "strict-rules-1.0"
                };

                report.WhySuggested.Add("SQL Server metadata confirmed " + procedure.SchemaName + "." + procedure.ProcedureName + " returns a result set.");

                var sortOrder = 1;

                foreach (var columnName in resultColumns)
                {
                    // The procedure name fills TableName, since result columns belong to no table.
                    // Unlike table columns, these are not marked as parameter candidates and carry
                    // no safe select expression.
                    report.Columns.Add(new ReportColumnUsage
                    {
                        SchemaName = procedure.SchemaName,
                        TableName = procedure.ProcedureName,
                        ColumnName = columnName,
                        Alias = columnName,
                        IsDisplayed = true,
                        IsFilterable = true,
                        IsSortable = true,
                        IsGroupable = true,
                        IsParameterCandidate = false,
                        SemanticRole = "StoredProcedureResultColumn"
                    });

                    sortOrder++;
                }

                // Both names are bracket-quoted with any ] doubled; e.g. schema "dbo" and name
                // "Get]X" give EXEC [dbo].[Get]]X];
                report.QueryTemplate = new QueryTemplateDefinition
                {
                    SqlText = "EXEC " + QuoteSqlServerObjectName(procedure.SchemaName) + "." + QuoteSqlServerObjectName(procedure.ProcedureName) + ";",
                    ProviderName = "SQLServer",
                    IsParameterized = false,
                    ReferencedObjects = new List<string>
                    {
                        procedure.SchemaName + "." + procedure.ProcedureName
                    },
                    Notes = "Stored procedure report. SQL Server confirmed a first result set."
                };

                // The script text is the same EXEC statement as the query template.
                report.StoredProcedure = new StoredProcedureDefinition
                {
                    ProcedureName = procedure.SchemaName + "." + procedure.ProcedureName,
                    ScriptText = report.QueryTemplate.SqlText,
                    IsGenerated = false
                };

                report.Preview = new PreviewDefinition
                {
                    CanPreview = true,
                    DefaultRowLimit = 0,
                    SupportsPaging = true,
                    SupportsChartPreview = false,
                    EmptyStateMessage = "No rows returned."
                };

                report.SupportedExports.Add(ExportFormat.Sql);
                report.SupportedExports.Add(ExportFormat.Csv);
                report.SupportedExports.Add(ExportFormat.Excel);
                report.SupportedExports.Add(ExportFormat.Json);

                reports.Add(report);
            }

            return reports;
        }

        /// <summary>
        /// Finds a procedure's result column names in two steps. First it asks SQL Server's
        /// describe-first-result-set function by object id. If that yields nothing or fails, it
        /// runs the procedure under FMTONLY and reads the column schema. An exception in either
        /// step empties the list, and an empty result makes the caller skip the procedure.
        /// </summary>
        private async Task<List<string>> GetSqlServerProcedureResultColumnsAsync(
            SqlConnection connection,
            SqlServerProcedureInfo procedure)
        {
            var columns = new List<string>();

            // When SQL Server cannot work out the result set, it reports that through
            // error_number; those rows, hidden columns and unnamed columns are dropped, so such a
            // procedure falls through to the FMTONLY attempt.
            var dmvSql = @"
SELECT name
FROM sys.dm_exec_describe_first_result_set_for_object(@ObjectId, NULL)
WHERE error_number IS NULL
  AND is_hidden = 0
  AND name IS NOT NULL
ORDER BY column_ordinal;";

            await using var command = new SqlCommand(dmvSql, connection);
            command.Parameters.AddWithValue("@ObjectId", procedure.ObjectId);

            try
            {
                await using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var columnName = reader.IsDBNull(0) ? null : reader.GetString(0);

                        if (!string.IsNullOrWhiteSpace(columnName))
                        {
                            columns.Add(columnName);
                        }
                    }
                }
            }
            catch
            {
                // Clearing the list throws away any partial result, so the fallback starts from an
                // empty list.
                columns.Clear();
            }

            if (columns.Count > 0)
            {
                return columns;
            }

            // With FMTONLY ON, SQL Server returns result metadata without running the procedure's
            // statements. The finally block turns it off again because the setting stays on the
            // session, and this connection is reused for the remaining procedures.
            try
            {
                await using (var fmtOnlyOnCommand = new SqlCommand("SET FMTONLY ON;", connection))
                {
                    await fmtOnlyOnCommand.ExecuteNonQueryAsync();
                }

                try
                {
                    var executableCommand =
                        "EXEC " + QuoteSqlServerObjectName(procedure.SchemaName) + "." + QuoteSqlServerObjectName(procedure.ProcedureName) + ";";

                    await using (var procedureCommand = new SqlCommand(executableCommand, connection))
                    await using (var reader = await procedureCommand.ExecuteReaderAsync())
                    {
                        // Walks the result sets and stops at the first one that yields columns.
                        // Names already added are skipped without regard to case, so each name
                        // appears at most once.
                        do
                        {
                            var schemaTable = reader.GetSchemaTable();

                            if (schemaTable != null && schemaTable.Rows.Count > 0)
                            {
                                foreach (System.Data.DataRow row in schemaTable.Rows)
                                {
                                    var columnName = row["ColumnName"]?.ToString();

                                    if (!string.IsNullOrWhiteSpace(columnName) &&
                                        !columns.Contains(columnName, StringComparer.OrdinalIgnoreCase))
                                    {
                                        columns.Add(columnName);
                                    }
                                }

                                if (columns.Count > 0)
                                {
                                    break;
                                }
                            }
                        }
                        while (await reader.NextResultAsync());
                    }
                }
                finally
                {
                    await using (var fmtOnlyOffCommand = new SqlCommand("SET FMTONLY OFF;", connection))
                    {
                        await fmtOnlyOffCommand.ExecuteNonQueryAsync();
                    }
                }
            }
            catch
            {
                // Any error, including one from turning FMTONLY off, ends with an empty list.
                columns.Clear();
            }

            return columns;
        }

        /// <summary>
        /// Example for SQL Server table dbo.Customers with columns Id and Name: SELECT, then t.[Id]
        /// AS [Id], and t.[Name] AS [Name] on separate lines, then FROM [dbo].[Customers] t; . For
        /// SQLite the schema is dropped from FROM.
        /// </summary>
        private string BuildDirectTableExportSql(string providerName, TableSchema table)
        {
            var columns = table.Columns
                .OrderBy(c => c.OrdinalPosition)
                .Select(c => "t." + QuoteIdentifier(providerName, c.ColumnName) + " AS " + QuoteIdentifier(providerName, c.ColumnName))
                .ToList();

            var selectColumns = string.Join("," + Environment.NewLine + "    ", columns);

            return
                "SELECT\n" +
                "    " + selectColumns + "\n" +
                "FROM " + QuoteFullTableName(providerName, table.SchemaName, table.TableName) + " t;";
        }

        /// <summary>
        /// Example: Orders.CustomerId joined to Customers.Id on SQL Server selects t1.[Id] AS
        /// [Orders_Id] and so on for every Orders column, then t2.[Id] AS [Customers_Id] and so on,
        /// FROM Orders t1 INNER JOIN Customers t2 ON t1.[CustomerId] = t2.[Id]. The aliases match
        /// the column usages built in AddInnerJoinReport.
        /// </summary>
        private string BuildInnerJoinSql(
            string providerName,
            TableSchema childTable,
            TableSchema parentTable,
            ColumnSchema childColumn,
            ColumnSchema parentColumn)
        {
            var columns = new List<string>();

            foreach (var column in childTable.Columns.OrderBy(c => c.OrdinalPosition))
            {
                columns.Add("t1." + QuoteIdentifier(providerName, column.ColumnName) + " AS " + QuoteIdentifier(providerName, childTable.TableName + "_" + column.ColumnName));
            }

            foreach (var column in parentTable.Columns.OrderBy(c => c.OrdinalPosition))
            {
                columns.Add("t2." + QuoteIdentifier(providerName, column.ColumnName) + " AS " + QuoteIdentifier(providerName, parentTable.TableName + "_" + column.ColumnName));
            }

            var selectColumns = string.Join("," + Environment.NewLine + "    ", columns);

            return
                "SELECT\n" +
                "    " + selectColumns + "\n" +
                "FROM " + QuoteFullTableName(providerName, childTable.SchemaName, childTable.TableName) + " t1\n" +
                "INNER JOIN " + QuoteFullTableName(providerName, parentTable.SchemaName, parentTable.TableName) + " t2\n" +
                "    ON t1." + QuoteIdentifier(providerName, childColumn.ColumnName) +
                " = t2." + QuoteIdentifier(providerName, parentColumn.ColumnName) + ";";
        }

        /// <summary>
        /// Marks a table column as shown, filterable, sortable, groupable and a parameter
        /// candidate. Its semantic role is PrimaryKey if the column is a primary key, else
        /// ForeignKey if it is a foreign key, else Attribute.
        /// </summary>
        private ReportColumnUsage BuildColumnUsage(ColumnSchema column, string alias)
        {
            return new ReportColumnUsage
            {
                SchemaName = column.SchemaName,
                TableName = column.TableName,
                ColumnName = column.ColumnName,
                Alias = alias,
                IsDisplayed = true,
                IsFilterable = true,
                IsSortable = true,
                IsGroupable = true,
                IsParameterCandidate = true,
                SemanticRole = column.IsPrimaryKey ? "PrimaryKey" : column.IsForeignKey ? "ForeignKey" : "Attribute",
                SafeSelectExpression = column.SafeSelectExpression
            };
        }

        /// <summary>
        /// Finds the column that identifies the table's own rows. The first ID-like primary key
        /// column wins. Failing that, it takes the first ID-like column named "id" or table name +
        /// "id", in singular or plural form. Example: table "Categories" matches Id, CategoryId,
        /// category_id or CategoriesId. Returns null when nothing matches or the table has no
        /// columns.
        /// </summary>
        private ColumnSchema GetOwnIdColumn(TableSchema table)
        {
            if (table.Columns == null || table.Columns.Count == 0)
            {
                return null!;
            }

            var primaryKeyId = table.Columns
                .OrderBy(c => c.OrdinalPosition)
                .FirstOrDefault(c => c.IsPrimaryKey && IsIdLikeColumnName(c.ColumnName));

            if (primaryKeyId != null)
            {
                return primaryKeyId;
            }

            var singularTableName = SingularizeName(NormalizeName(table.TableName));
            var pluralTableName = NormalizeName(table.TableName);

            return table.Columns
                .OrderBy(c => c.OrdinalPosition)
                .FirstOrDefault(c =>
                    IsIdLikeColumnName(c.ColumnName) &&
                    (NormalizeName(c.ColumnName) == "id" ||
                     NormalizeName(c.ColumnName) == singularTableName + "id" ||
                     NormalizeName(c.ColumnName) == pluralTableName + "id"));
        }

        /// <summary>
        /// A column counts as a link to another table only if its name and data type both look like
        /// an id and it is neither the table's own id column nor part of the primary key. Example:
        /// in Orders with primary key OrderId, an int column CustomerId qualifies and OrderId does
        /// not.
        /// </summary>
        private bool IsRelationshipIdField(ColumnSchema column, ColumnSchema ownIdColumn)
        {
            if (!IsIdLikeColumnName(column.ColumnName))
            {
                return false;
            }

            if (!IsIdDataType(column))
            {
                return false;
            }

            if (ownIdColumn != null && string.Equals(ownIdColumn.ColumnName, column.ColumnName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (column.IsPrimaryKey)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Picks the column in a possible parent table that a child id column points to. Candidates
        /// need an ID-like name and type, with primary keys first and then ordinal order. An exact
        /// match on the normalized name wins. Otherwise, if the child name is the parent's singular
        /// or plural name + "id", the first primary key candidate is taken, or else the first
        /// candidate. Example: child ProductID against Products with primary key Id gives Id;
        /// ProductID against Orders gives null.
        /// </summary>
        private ColumnSchema FindParentIdColumnForRelationship(ColumnSchema childColumn, TableSchema parentTable)
        {
            var childName = NormalizeName(childColumn.ColumnName);
            var singularParentName = SingularizeName(NormalizeName(parentTable.TableName));
            var pluralParentName = NormalizeName(parentTable.TableName);

            var candidates = parentTable.Columns
                .Where(c => IsIdLikeColumnName(c.ColumnName) && IsIdDataType(c))
                .OrderByDescending(c => c.IsPrimaryKey)
                .ThenBy(c => c.OrdinalPosition)
                .ToList();

            var exact = candidates.FirstOrDefault(c => NormalizeName(c.ColumnName) == childName);

            if (exact != null)
            {
                return exact;
            }

            if (childName == singularParentName + "id" || childName == pluralParentName + "id")
            {
                return candidates.FirstOrDefault(c => c.IsPrimaryKey) ?? candidates.FirstOrDefault();
            }

            return null!;
        }

        /// <summary>
        /// Finds a table by schema and name, ignoring case and treating a null schema as empty, so
        /// SQLite tables without a schema still match; returns null when absent.
        /// </summary>
        private TableSchema FindTable(DatabaseSchema schema, string schemaName, string tableName)
        {
            return schema.Tables.FirstOrDefault(t =>
                string.Equals(t.SchemaName ?? string.Empty, schemaName ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(t.TableName, tableName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Works on the normalized name, so Customer_ID becomes "customerid" and passes. A name
        /// passes if it is exactly "id", ends in "id", "guid" or "uuid", or contains "identifier".
        /// </summary>
        private bool IsIdLikeColumnName(string columnName)
        {
            var normalized = NormalizeName(columnName);

            return normalized == "id" ||
                   normalized.EndsWith("id") ||
                   normalized.EndsWith("guid") ||
                   normalized.EndsWith("uuid") ||
                   normalized.Contains("identifier");
        }

        /// <summary>
        /// Substring tests on both the short and the full type name, lower-cased, so "bigint",
        /// "smallint", "integer", "uniqueidentifier" and "NUMBER(10)" all pass.
        /// </summary>
        private bool IsIdDataType(ColumnSchema column)
        {
            var dataType = (column.DataType ?? string.Empty).Trim().ToLowerInvariant();
            var fullDataType = (column.FullDataType ?? string.Empty).Trim().ToLowerInvariant();

            return dataType.Contains("int") ||
                   dataType.Contains("uniqueidentifier") ||
                   dataType.Contains("uuid") ||
                   dataType.Contains("guid") ||
                   dataType.Contains("number") ||
                   dataType.Contains("numeric") ||
                   fullDataType.Contains("int") ||
                   fullDataType.Contains("uniqueidentifier") ||
                   fullDataType.Contains("uuid") ||
                   fullDataType.Contains("guid") ||
                   fullDataType.Contains("number") ||
                   fullDataType.Contains("numeric");
        }

        /// <summary>
        /// Returns the base name if it is free, otherwise adds the table's schema name. Example: if
        /// export_Orders is taken, a table in schema "sales" gets export_Orders_sales. HashSet.Add
        /// both tests the name and reserves it, so every name returned is already recorded.
        /// </summary>
        private string BuildUniqueReportName(string baseName, TableSchema table, HashSet<string> usedReportNames)
        {
            var reportName = baseName;

            if (!usedReportNames.Add(reportName))
            {
                reportName = baseName + "_" + table.SchemaName;
                // A third report on the same name gets a number, as the schema suffix is taken too.
                for (int number = 2; !usedReportNames.Add(reportName); number++)
                    reportName = baseName + "_" + table.SchemaName + "_" + number;
            }

            return reportName;
        }

        /// <summary>
        /// Tries one variant on a clash, putting the schema after the sp_ prefix. Substring(3)
        /// removes the "sp_" that the caller always adds, so sp_GetTotals in schema "rpt" becomes
        /// sp_rpt_GetTotals.
        /// </summary>
        private string BuildUniqueProcedureReportName(string baseName, string schemaName, HashSet<string> usedReportNames)
        {
            var reportName = baseName;

            if (!usedReportNames.Add(reportName))
            {
                reportName = "sp_" + schemaName + "_" + baseName.Substring(3);
                usedReportNames.Add(reportName);
            }

            return reportName;
        }

        /// <summary>
        /// Example: " Customer_ID-2 " becomes "customerid2"; null becomes empty. Every name
        /// comparison in the join logic goes through here, so a change affects both matching and
        /// keys.
        /// </summary>
        private string NormalizeName(string value)
        {
            return (value ?? string.Empty)
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Replace(" ", string.Empty)
                .Trim()
                .ToLowerInvariant();
        }

        /// <summary>
        /// Report keys, and the hash-based Ids derived from them, come from this normalization, so
        /// changing it changes every key. Saved reports looked up by their original key would then
        /// no longer match.
        /// </summary>
        private string NormalizeKeyPart(string value)
        {
            return NormalizeName(value);
        }

        /// <summary>
        /// Strips a plural ending from a name that is already normalized: "categories" becomes
        /// "category" and "orders" becomes "order". The length checks keep a bare "ies" or "s" from
        /// turning into an empty or odd stem.
        /// </summary>
        private string SingularizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            if (value.EndsWith("ies", StringComparison.OrdinalIgnoreCase) && value.Length > 3)
            {
                return value.Substring(0, value.Length - 3) + "y";
            }

            if (value.EndsWith("s", StringComparison.OrdinalIgnoreCase) && value.Length > 1)
            {
                return value.Substring(0, value.Length - 1);
            }

            return value;
        }

        /// <summary>
        /// SQLite names are never schema-qualified; other providers are qualified only when a
        /// schema is given, e.g. [dbo].[Orders] for SQL Server and "public"."orders" for
        /// PostgreSQL.
        /// </summary>
        private string QuoteFullTableName(string providerName, string schemaName, string tableName)
        {
            if (string.Equals(providerName, "SQLite", StringComparison.OrdinalIgnoreCase))
            {
                return QuoteIdentifier(providerName, tableName);
            }

            if (string.IsNullOrWhiteSpace(schemaName))
            {
                return QuoteIdentifier(providerName, tableName);
            }

            return QuoteIdentifier(providerName, schemaName) + "." + QuoteIdentifier(providerName, tableName);
        }

        /// <summary>
        /// MySQL and MariaDB get backticks, PostgreSQL and Oracle get double quotes, and every
        /// other provider name, including SQL Server and SQLite, gets square brackets. The closing
        /// quote character is doubled inside the name, e.g. a]b becomes [a]]b] and a`b becomes
        /// `a``b`.
        /// </summary>
        private string QuoteIdentifier(string providerName, string identifier)
        {
            var value = identifier ?? string.Empty;

            if (string.Equals(providerName, "MySQL", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(providerName, "MariaDB", StringComparison.OrdinalIgnoreCase))
            {
                return "`" + value.Replace("`", "``") + "`";
            }

            if (string.Equals(providerName, "PostgreSQL", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(providerName, "Oracle", StringComparison.OrdinalIgnoreCase))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return "[" + value.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Always uses SQL Server brackets, whatever the provider name, because it only builds EXEC
        /// statements for SQL Server procedures.
        /// </summary>
        private string QuoteSqlServerObjectName(string identifier)
        {
            return "[" + (identifier ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Produces the unquoted name used in ReferencedObjects and descriptions, with the schema
        /// included only when it is not blank.
        /// </summary>
        private string BuildFullObjectNameForDisplay(string schemaName, string objectName)
        {
            if (!string.IsNullOrWhiteSpace(schemaName))
            {
                return schemaName + "." + objectName;
            }

            return objectName;
        }

        /// <summary>
        /// Adds a default only when the key text is missing, so values the user set win. Example:
        /// "Server=x;Database=y" becomes
        /// "Server=x;Database=y;Encrypt=True;TrustServerCertificate=False;MultipleActiveResultSets=True;".
        /// Because of the key checks, running it twice gives the same string.
        /// </summary>
        private string NormalizeSqlServerConnectionString(string connectionString)
        {
            var value = (connectionString ?? string.Empty).Trim();

            if (!value.Contains("Encrypt=", StringComparison.OrdinalIgnoreCase))
            {
                value = value.TrimEnd(';') + ";Encrypt=True;";
            }

            if (!value.Contains("TrustServerCertificate=", StringComparison.OrdinalIgnoreCase))
            {
                value = value.TrimEnd(';') + ";TrustServerCertificate=False;";
            }

            if (!value.Contains("MultipleActiveResultSets=", StringComparison.OrdinalIgnoreCase))
            {
                value = value.TrimEnd(';') + ";MultipleActiveResultSets=True;";
            }

            return value;
        }

        /// <summary>
        /// Maps a report key to a fixed Guid: MD5 of the UTF-8 bytes is exactly 16 bytes, which
        /// become the Guid bytes. The same key therefore always yields the same Id across requests,
        /// and Preview can match a rebuilt report by Id. A blank key gets a random Guid instead.
        /// </summary>
        private Guid CreateStableGuid(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return Guid.NewGuid();
            }

            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                var guidBytes = new byte[16];

                Array.Copy(hash, 0, guidBytes, 0, 16);

                return new Guid(guidBytes);
            }
        }

        /// <summary>
        /// One row of the procedure query; ObjectId is what the describe-first-result-set query is
        /// keyed on.
        /// </summary>
        private class SqlServerProcedureInfo
        {
            public int ObjectId { get; set; }
            public string SchemaName { get; set; } = string.Empty;
            public string ProcedureName { get; set; } = string.Empty;
        }

        /// <summary>
        /// Returns true if either the column name or its data type suggests a date. The name test
        /// works on the lower-cased name with separators removed and matches substrings, so names
        /// like ShipCountry or ValidFlag count as dates whatever their type.
        /// </summary>
        private bool IsDateColumn(ColumnSchema column)
        {
            if (column == null)
            {
                return false;
            }

            var dataType = (column.DataType ?? string.Empty).Trim().ToLowerInvariant();
            var fullDataType = (column.FullDataType ?? string.Empty).Trim().ToLowerInvariant();
            var columnName = (column.ColumnName ?? string.Empty).Trim().ToLowerInvariant();

            string normalized = columnName.Replace(" ", "").Replace("_", "").Replace("-", "");

            if (normalized.Contains("date") ||
                normalized.Contains("time") ||
                normalized.Contains("timestamp") ||
                normalized.Contains("created") ||
                normalized.Contains("modified") ||
                normalized.Contains("updated") ||
                normalized.Contains("birth") ||
                normalized.Contains("hire") ||
                normalized.Contains("start") ||
                normalized.Contains("end") ||
                normalized.Contains("due") ||
                normalized.Contains("ship") ||
                normalized.Contains("delivery") ||
                normalized.Contains("expiry") ||
                normalized.Contains("valid"))
            {
                return true;
            }

            if (dataType.Contains("date") ||
                dataType.Contains("time") ||
                dataType.Contains("timestamp") ||
                dataType.Contains("datetime") ||
                dataType.Contains("smalldatetime") ||
                dataType.Contains("datetime2") ||
                dataType.Contains("datetimeoffset") ||
                dataType.Contains("interval") ||
                fullDataType.Contains("date") ||
                fullDataType.Contains("time") ||
                fullDataType.Contains("timestamp") ||
                fullDataType.Contains("datetime") ||
                fullDataType.Contains("smalldatetime") ||
                fullDataType.Contains("datetime2") ||
                fullDataType.Contains("datetimeoffset") ||
                fullDataType.Contains("interval"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shows one page of a report's rows. It first looks in the saved-reports store; if no
        /// saved report matches, it rebuilds the rule-based reports from the live schema and picks
        /// the one whose Key or Id equals reportKey. Page size defaults to 50 and is capped at 500,
        /// and page numbers start at 1. Example: page 3 with size 50 asks for 51 rows at offset
        /// 100.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Preview(
            string reportKey,
            string providerName,
            string connectionString,
            string groupName,
            int previewPageNumber = 1,
            int previewPageSize = 50,
            string columnConfigsJson = "",
            string columnFilterMode = "AND")
        {
            if (string.IsNullOrWhiteSpace(reportKey))
                return Content("Missing report Id/Key.");

            var pathManager = new PathManager();
            var savedReportsDb = pathManager.GetSavedReportsDatabasePath();

            SavedReport? saved = null;
            var normalizedReportKey = reportKey.Trim();
            var normalizedReportsName = (groupName ?? string.Empty).Trim();

            using (var conn = new SqliteConnection($"Data Source={savedReportsDb}"))
            {
                await conn.OpenAsync();

                using var cmd = conn.CreateCommand();
                // Matches the saved report's Id in any group, or its name or original key within
                // the given group. The CASE prefers an Id match, then a name match, then a key
                // match, and among ties the most recently modified row.
                cmd.CommandText = @"
        SELECT Id, Name, Description, ReportOpportunityId, OriginalKey, SqlText,
               ProviderName, ConnectionString, ParametersJson, IsParameterized,
               DisplaySettingsJson, ColumnConfigsJson, DefaultOrderJson,
               AiGenerated, EngineVersion, CreatedUtc, LastModifiedUtc,
               LastExecutedUtc, ExecutionCount, CreatedBy, GroupName
        FROM SavedReports
        WHERE Id = @Value
           OR (
                lower(GroupName) = lower(@GroupName)
                AND (
                    lower(Name) = lower(@Value)
                    OR lower(OriginalKey) = lower(@Value)
                )
           )
        ORDER BY
            CASE
                WHEN Id = @Value THEN 0
                WHEN lower(GroupName) = lower(@GroupName) AND lower(Name) = lower(@Value) THEN 1
                WHEN lower(GroupName) = lower(@GroupName) AND lower(OriginalKey) = lower(@Value) THEN 2
                ELSE 99
            END,
            datetime(COALESCE(LastModifiedUtc, CreatedUtc)) DESC
        LIMIT 1;";
                // Both values are trimmed; the name and key comparisons are case-insensitive
                // through lower() on both sides.
                cmd.Parameters.AddWithValue("@Value", normalizedReportKey);
                cmd.Parameters.AddWithValue("@GroupName", normalizedReportsName);

                using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    // The column order here must follow the SELECT list above. Stored timestamps
                    // are parsed as text with DateTime.Parse.
                    saved = new SavedReport
                    {
                        Id = reader.GetString(0),
                        Name = reader.GetString(1),
                        Description = reader.IsDBNull(2) ? null : reader.GetString(2),
                        ReportOpportunityId = reader.IsDBNull(3) ? null : reader.GetString(3),
                        OriginalKey = reader.IsDBNull(4) ? null : reader.GetString(4),
                        SqlText = reader.GetString(5),
                        ProviderName = reader.IsDBNull(6) ? null : reader.GetString(6),
                        ConnectionString = reader.IsDBNull(7) ? null : reader.GetString(7),
                        ParametersJson = reader.IsDBNull(8) ? null : reader.GetString(8),
                        IsParameterized = reader.GetInt32(9) == 1,
                        DisplaySettingsJson = reader.IsDBNull(10) ? null : reader.GetString(10),
                        ColumnConfigsJson = reader.IsDBNull(11) ? null : reader.GetString(11),
                        DefaultOrderJson = reader.IsDBNull(12) ? null : reader.GetString(12),
                        AiGenerated = reader.GetInt32(13) == 1,
                        EngineVersion = reader.GetString(14),
                        CreatedUtc = DateTime.Parse(reader.GetString(15)),
                        LastModifiedUtc = DateTime.Parse(reader.GetString(16)),
                        LastExecutedUtc = reader.IsDBNull(17) ? null : DateTime.Parse(reader.GetString(17)),
                        ExecutionCount = reader.GetInt32(18),
                        CreatedBy = reader.IsDBNull(19) ? null : reader.GetString(19),
                        GroupName = reader.IsDBNull(20) ? null : reader.GetString(20)
                    };
                }
            }

            // Values stored with a saved report override the posted ones; a missing provider
            // defaults to SQLite.
            string effectiveProvider = saved?.ProviderName ?? providerName ?? "SQLite";
            string effectiveConnection = saved?.ConnectionString ?? connectionString ?? string.Empty;

            if (string.IsNullOrWhiteSpace(effectiveConnection))
                return Content("Connection string is required for this report.");

            // This is the same normalization Generate applies, so a SQLite file path or a SQL
            // Server string is completed the same way.
            effectiveConnection = NormalizeConnectionString(effectiveProvider, effectiveConnection);

            int safePreviewPageSize = previewPageSize;
            if (safePreviewPageSize <= 0)
            {
                safePreviewPageSize = 50;
            }

            if (safePreviewPageSize > 500)
            {
                safePreviewPageSize = 500;
            }

            int safePreviewPageNumber = previewPageNumber;
            if (safePreviewPageNumber <= 0)
            {
                safePreviewPageNumber = 1;
            }

            // Offset is the number of rows on earlier pages, e.g. (3 − 1) × 50 = 100.
            int safePreviewRowOffset = (safePreviewPageNumber - 1) * safePreviewPageSize;

            ReportOpportunity report;

            if (saved != null)
            {
                // A saved report has only SQL text and basic fields. Its Id is parsed as a Guid
                // when possible (the "N" form written by SaveReport parses); otherwise a random
                // Guid is used.
                report = new ReportOpportunity
                {
                    Id = Guid.TryParse(saved.Id, out var g) ? g : Guid.NewGuid(),
                    Key = saved.OriginalKey,
                    Name = saved.Name,
                    ShortDescription = saved.Description ?? "Saved Report",
                    SourceProvider = effectiveProvider,
                    QueryTemplate = new QueryTemplateDefinition
                    {
                        SqlText = saved.SqlText,
                        ProviderName = effectiveProvider
                    }
                };
            }
            else
            {
                // With no saved match, the whole report list is rebuilt, which works because keys
                // and Ids depend only on schema names.
                try
                {
                    var schemaReader = ResolveSchemaReader(effectiveProvider);
                    var schema = await schemaReader.ReadSchemaAsync(effectiveConnection);
                    var opportunities = await GenerateStrictRuleBasedReportsAsync(schema, effectiveProvider, effectiveConnection);
                    report = opportunities.FirstOrDefault(r =>
                        string.Equals(r.Key, reportKey, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(r.Id.ToString(), reportKey, StringComparison.OrdinalIgnoreCase));

                    if (report == null)
                        return Content($"Report with key '{reportKey}' not found in current schema.");

                    // The SQL generator is asked for a query only when the matched report has no
                    // SQL text.
                    if (string.IsNullOrWhiteSpace(report.QueryTemplate?.SqlText))
                    {
                        report.QueryTemplate = await _reportSqlGenerator.GenerateSqlAsync(report);
                    }
                }
                catch (Exception ex)
                {
                    return Content("Error regenerating report: " + ex.Message);
                }
            }

            // Empty lists are set first so the view has them even when the schema read below
            // fails; its errors are ignored because date and total options are optional.
            ViewBag.ZDateColumns = new List<string>();
            ViewBag.SummableColumns = new List<string>();

            try
            {
                if (!string.IsNullOrWhiteSpace(effectiveConnection))
                {
                    var schemaReader = ResolveSchemaReader(effectiveProvider);
                    // The schema is read again whichever way the report was found, to list date
                    // columns named in this report's SQL and columns that can be summed.
                    var reportSchema = await schemaReader.ReadSchemaAsync(effectiveConnection);

                    ViewBag.ZDateColumns = GetValidDateColumnsForSql(reportSchema, report.QueryTemplate?.SqlText ?? string.Empty);
                    ViewBag.SummableColumns = GetSummableColumns(reportSchema, effectiveProvider);
                }
            }
            catch
            {
            }

            // Column configs posted by the page override the ones saved with the report, and "[]"
            // is used when neither exists.
            string columnConfigsToUse;
            if (!string.IsNullOrWhiteSpace(columnConfigsJson))
            {
                columnConfigsToUse = columnConfigsJson;
            }
            else
            {
                columnConfigsToUse = saved?.ColumnConfigsJson ?? "[]";
            }

            ViewBag.ColumnConfigsJson = columnConfigsToUse;

            // Only "OR", in any case, selects OR; anything else, including null, means AND.
            bool useOrLogic = columnFilterMode?.Equals("OR", StringComparison.OrdinalIgnoreCase) == true;
            ViewBag.ColumnFilterMode = useOrLogic ? "OR" : "AND";

            // The original SQL is kept so the model and the view show @StartDate and @EndDate as
            // placeholders, while the executed copy has literal dates.
            string originalSqlText = report.QueryTemplate?.SqlText ?? string.Empty;

            string sqlToExecute = ApplyDefaultDateRangeValuesForExecution(originalSqlText);

            // One extra row is requested so the page can tell whether a next page exists without
            // counting all rows.
            var executionRequest = new ReportExecutionRequest
            {
                ReportOpportunityId = report.Id,
                RowLimit = safePreviewPageSize + 1,
                RowOffset = safePreviewRowOffset,
                PreviewMode = true,
                ColumnConfigsJson = columnConfigsToUse,
                ColumnFilterMode = useOrLogic ? "OR" : "AND"
            };

            ReportExecutionResult executionResult;

            // The executor reads SQL from the report itself, so the date-filled text is swapped in
            // only for this call, and finally puts the original back even if the call throws.
            try
            {
                if (report.QueryTemplate != null)
                {
                    report.QueryTemplate.SqlText = sqlToExecute;
                }

                executionResult = await _reportPreviewExecutor.ExecutePreviewAsync(
                    report,
                    executionRequest,
                    effectiveConnection);
            }
            finally
            {
                if (report.QueryTemplate != null)
                {
                    report.QueryTemplate.SqlText = originalSqlText;
                }
            }

            bool previewHasNextPage = false;

            // Example: page size 50 and 51 rows returned sets the next-page flag, trims the list
            // to 50 and updates RowCount to match.
            if (executionResult.Success && executionResult.Rows != null && executionResult.Rows.Count > safePreviewPageSize)
            {
                previewHasNextPage = true;
                executionResult.Rows.RemoveRange(safePreviewPageSize, executionResult.Rows.Count - safePreviewPageSize);
                executionResult.RowCount = executionResult.Rows.Count;
            }

            var model = new ReportPreviewViewModel
            {
                Report = report,
                ExecutionResult = executionResult,
                SqlText = originalSqlText,
                ProviderName = effectiveProvider,
                ConnectionString = effectiveConnection
            };

            // Only saved reports can be flagged, by their original key or by text in their
            // parameters JSON; a report rebuilt from the schema never is.
            bool isAiInsightReport =
                saved != null &&
                (
                    string.Equals(saved.OriginalKey, "AiInsights.SeasonalSalesTurningPoints", StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(saved.OriginalKey) && saved.OriginalKey.Contains("AiInsights.", StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(saved.ParametersJson) && saved.ParametersJson.Contains("\"ReportKind\":\"AiInsight\"", StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(saved.ParametersJson) && saved.ParametersJson.Contains("SeasonalSalesTurningPoints", StringComparison.OrdinalIgnoreCase))
                );

            ViewBag.PreviewPageNumber = safePreviewPageNumber;
            ViewBag.PreviewPageSize = safePreviewPageSize;
            ViewBag.PreviewHasPreviousPage = safePreviewPageNumber > 1;
            ViewBag.PreviewHasNextPage = previewHasNextPage;
            // The key the page posts back prefers the saved Id, then the rule-based key, then the
            // Guid, so the next page finds the same report.
            ViewBag.PreviewReportKey = saved?.Id ?? report.Key ?? report.Id.ToString();
            ViewBag.ReportsName = saved?.GroupName ?? groupName ?? string.Empty;
            ViewBag.CurrentSavedReportId = saved?.Id ?? string.Empty;
            ViewBag.DisplaySettingsJson = saved?.DisplaySettingsJson ?? "{}";
            ViewBag.ParametersJson = saved?.ParametersJson;
            ViewBag.IsAiInsightReport = isAiInsightReport;
            ViewBag.AiInsightSqlLockedMessage = "This is an Ai Insights report. The SQL is used only to retrieve raw data. The finished report is created by the Ai Insights engine, so the SQL cannot be edited here.";

            return View("Preview", model);
        }
        /// <summary>
        /// Collects summable column names from every table in the schema, not only from the tables
        /// in the report's SQL. Names are kept once each, ignoring case.
        /// </summary>
        private List<string> GetSummableColumns(DatabaseSchema schema, string providerName)
        {
            if (schema?.Tables == null)
            {
                return new List<string>();
            }

            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var table in schema.Tables)
            {
                if (table.Columns == null)
                {
                    continue;
                }

                foreach (var column in table.Columns)
                {
                    if (IsSummableColumn(column, providerName))
                    {
                        columns.Add(column.ColumnName);
                    }
                }
            }

            return columns.ToList();
        }

        /// <summary>
        /// Applies three filters in turn. Columns whose name or type looks like a date are
        /// rejected, then columns that look like keys, codes, references or text. Integer columns
        /// pass only when the name speaks of a quantity or duration; decimal, money and float types
        /// pass. Example: Quantity smallint and UnitPrice money pass, while ReorderLevel smallint
        /// and CustomerName do not.
        /// </summary>
        private bool IsSummableColumn(ColumnSchema column, string providerName)
        {
            if (column == null)
            {
                return false;
            }

            var columnName = (column.ColumnName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(columnName))
            {
                return false;
            }

            var rawName = columnName.ToLowerInvariant();
            var normalizedName = rawName.Replace(" ", "").Replace("_", "").Replace("-", "");

            var rawDataType = (column.DataType ?? "").Trim().ToLowerInvariant();
            var rawFullDataType = (column.FullDataType ?? "").Trim().ToLowerInvariant();

            // Removes size arguments so exact type matching works, e.g. "decimal(18, 2)" and
            // "numeric (10,2)" become "decimal" and "numeric".
            rawDataType = System.Text.RegularExpressions.Regex.Replace(rawDataType, @"\s*\(.*?\)", "").Trim();
            rawFullDataType = System.Text.RegularExpressions.Regex.Replace(rawFullDataType, @"\s*\(.*?\)", "").Trim();

            // Besides IsDateColumn, the name list here also rejects "expiration" and "posted",
            // which IsDateColumn does not check.
            if (IsDateColumn(column) ||
                normalizedName.Contains("date") ||
                normalizedName.Contains("time") ||
                normalizedName.Contains("timestamp") ||
                normalizedName.Contains("created") ||
                normalizedName.Contains("modified") ||
                normalizedName.Contains("updated") ||
                normalizedName.Contains("birth") ||
                normalizedName.Contains("hire") ||
                normalizedName.Contains("start") ||
                normalizedName.Contains("end") ||
                normalizedName.Contains("due") ||
                normalizedName.Contains("ship") ||
                normalizedName.Contains("delivery") ||
                normalizedName.Contains("expiry") ||
                normalizedName.Contains("expiration") ||
                normalizedName.Contains("valid") ||
                normalizedName.Contains("posted"))
            {
                return false;
            }

            // Matching is by substring on the normalized name, so any name containing "name",
            // "code", "type" and the like is rejected, as is any name ending in "to", "from" or
            // "by".
            if (IsIdColumn(column) ||
                column.IsPrimaryKey ||
                column.IsForeignKey ||
                column.IsIdentity ||
                normalizedName == "id" ||
                normalizedName.EndsWith("id") ||
                normalizedName.Contains("identifier") ||
                normalizedName.Contains("key") ||
                normalizedName.Contains("code") ||
                normalizedName.Contains("status") ||
                normalizedName.Contains("type") ||
                normalizedName.Contains("category") ||
                normalizedName.Contains("parent") ||
                normalizedName.Contains("owner") ||
                normalizedName.Contains("user") ||
                normalizedName.Contains("employee") ||
                normalizedName.Contains("customer") ||
                normalizedName.Contains("vendor") ||
                normalizedName.Contains("supplier") ||
                normalizedName.Contains("account") ||
                normalizedName.Contains("reportsto") ||
                normalizedName.EndsWith("to") ||
                normalizedName.EndsWith("from") ||
                normalizedName.EndsWith("by") ||
                normalizedName.Contains("rep") ||
                normalizedName.Contains("manager") ||
                normalizedName.Contains("supervisor") ||
                normalizedName.Contains("name") ||
                normalizedName.Contains("title") ||
                normalizedName.Contains("email") ||
                normalizedName.Contains("phone") ||
                normalizedName.Contains("fax") ||
                normalizedName.Contains("address") ||
                normalizedName.Contains("city") ||
                normalizedName.Contains("state") ||
                normalizedName.Contains("country") ||
                normalizedName.Contains("postalcode") ||
                normalizedName.Contains("zipcode") ||
                normalizedName.Contains("zip") ||
                normalizedName.Contains("description") ||
                normalizedName.Contains("note") ||
                normalizedName.Contains("comment"))
            {
                return false;
            }

            // These are exact comparisons after size removal, so an integer type is recognized
            // only by its bare name.
            bool isIntegerType =
                rawDataType == "integer" || rawDataType == "int" || rawDataType == "bigint" || rawDataType == "smallint" || rawDataType == "tinyint" || rawDataType == "mediumint" ||
                rawFullDataType == "integer" || rawFullDataType == "int" || rawFullDataType == "bigint" || rawFullDataType == "smallint" || rawFullDataType == "tinyint" || rawFullDataType == "mediumint";

            if (isIntegerType)
            {
                // An integer column that passed the earlier filters is summable only if its name
                // refers to a count of items, units or time; other integer columns return false
                // here.
                return normalizedName.Contains("quantity") ||
                       normalizedName == "qty" ||
                       normalizedName.Contains("units") ||
                       normalizedName.Contains("hours") ||
                       normalizedName.Contains("minutes") ||
                       normalizedName.Contains("seconds") ||
                       normalizedName.Contains("itemcount") ||
                       normalizedName.Contains("seatcount") ||
                       normalizedName.Contains("unitcount") ||
                       normalizedName.Contains("linecount");
            }

            bool isDecimalOrNumericType =
                rawDataType == "decimal" || rawDataType == "numeric" || rawDataType == "money" ||
                rawDataType == "float" || rawDataType == "fixed" || rawDataType == "smallmoney" ||
                rawDataType == "real" || rawDataType == "double" || rawDataType == "number" ||
                rawDataType == "double precision" || rawDataType == "binary_float" || rawDataType == "binary_double" || rawDataType == "dec" ||
                rawFullDataType == "decimal" || rawFullDataType == "numeric" || rawFullDataType == "money" ||
                rawFullDataType == "float" || rawFullDataType == "fixed" || rawFullDataType == "smallmoney" ||
                rawFullDataType == "real" || rawFullDataType == "double" || rawFullDataType == "number" ||
                rawFullDataType == "double precision" || rawFullDataType == "binary_float" || rawFullDataType == "binary_double" || rawFullDataType == "dec";

            return isDecimalOrNumericType;
        }

        /// <summary>
        /// True for any primary key column, and for any column whose normalized name is "id" or
        /// ends in "id".
        /// </summary>
        private bool IsIdColumn(ColumnSchema column)
        {
            if (column.IsPrimaryKey) return true;

            var name = (column.ColumnName ?? "").Trim().ToLowerInvariant();
            var normalized = name.Replace("_", "").Replace("-", "").Replace(" ", "");

            return normalized == "id" || normalized.EndsWith("id");
        }

        private static string ApplyDefaultDateRangeValuesForExecution(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
            {
                return sql;
            }

            string StartDatetime = "'1800-01-01 00:00:00'";
            string EndDatetime = $"'{DateTime.Now:yyyy-MM-dd} 23:59:59'";

            return sql
                .Replace("@StartDate", StartDatetime, StringComparison.OrdinalIgnoreCase)
                .Replace("@EndDate", EndDatetime, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stores a report in the local saved-reports database, using the insert statement and Id
        /// rules of SavedReportsController so both controllers write rows the same way. A name and
        /// SQL text are required.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> SaveReport(SavedReport savedReport)
        {
            if (savedReport == null || string.IsNullOrWhiteSpace(savedReport.Name) || string.IsNullOrWhiteSpace(savedReport.SqlText))
            {
                return Json(new { success = false, message = "Invalid report data." });
            }

            var pathManager = new PathManager();
            var savedReportsDb = pathManager.GetSavedReportsDatabasePath();
            string connectionString = $"Data Source={savedReportsDb}";

            using var connection = new SqliteConnection(connectionString);
            await connection.OpenAsync();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = SavedReportsController.SaveReportSql;

            // Ids are stored in the form SavedReportsController looks them up by.
            savedReport.Id = SavedReportsController.NormalizeReportId(savedReport.Id) ?? Guid.NewGuid().ToString("N");
            cmd.Parameters.AddWithValue("@Id", savedReport.Id);
            cmd.Parameters.AddWithValue("@Name", savedReport.Name);
            // Nullable fields are bound as DBNull.Value because a null parameter value will not
            // bind; the column then holds SQL NULL.
            cmd.Parameters.AddWithValue("@Description", (object?)savedReport.Description ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ReportOpportunityId", (object?)savedReport.ReportOpportunityId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@OriginalKey", (object?)savedReport.OriginalKey ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@SqlText", savedReport.SqlText);
            cmd.Parameters.AddWithValue("@ProviderName", (object?)savedReport.ProviderName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ConnectionString", (object?)savedReport.ConnectionString ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ParametersJson", (object?)savedReport.ParametersJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IsParameterized", savedReport.IsParameterized ? 1 : 0);
            cmd.Parameters.AddWithValue("@DisplaySettingsJson", (object?)savedReport.DisplaySettingsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ColumnConfigsJson", (object?)savedReport.ColumnConfigsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DefaultOrderJson", (object?)savedReport.DefaultOrderJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@AiGenerated", savedReport.AiGenerated ? 1 : 0);
            // An absent engine version is stored as "1.0.0", the same as the table's default.
            cmd.Parameters.AddWithValue("@EngineVersion", savedReport.EngineVersion ?? "1.0.0");
            cmd.Parameters.AddWithValue("@GroupName", (object?)savedReport.GroupName ?? DBNull.Value);

            await cmd.ExecuteNonQueryAsync();

            // The Id returned is the normalized or newly made one, which the client needs in order
            // to refer to the row later.
            return Json(new
            {
                success = true,
                reportId = savedReport.Id,
                message = "Report saved successfully to SavedReports.aibd"
            });
        }

        /// <summary>
        /// Creates the demo database if needed on each call and exposes its path. SQLite is the
        /// only provider with a demo connection string; the others get empty strings.
        /// </summary>
        private void PopulateDemoConnectionStrings()
        {
            var demoDatabasePath = _demoDatabaseInitializer.EnsureDemoDatabaseExists();

            ViewBag.SqlServerDemoConnectionString = string.Empty;
            ViewBag.SqliteDemoConnectionString = $"Data Source={demoDatabasePath};";
            ViewBag.OracleDemoConnectionString = string.Empty;
            ViewBag.MySqlDemoConnectionString = string.Empty;
            ViewBag.MariaDbDemoConnectionString = string.Empty;
            ViewBag.PostgreSQLDemoConnectionString = string.Empty;

            ViewBag.SqliteDemoDatabasePath = demoDatabasePath;
        }

        /// <summary>
        /// Provider names match without regard to case. SQL Server and SQLite reuse the injected
        /// readers, and the other four providers get a new reader each call. Any other name throws
        /// NotSupportedException.
        /// </summary>
        private IDatabaseSchemaReader ResolveSchemaReader(string providerName)
        {
            if (string.Equals(providerName, "SQLServer", StringComparison.OrdinalIgnoreCase))
            {
                return _sqlServerSchemaReader;
            }

            if (string.Equals(providerName, "SQLite", StringComparison.OrdinalIgnoreCase))
            {
                return _sqliteSchemaReader;
            }

            if (string.Equals(providerName, "Oracle", StringComparison.OrdinalIgnoreCase))
            {
                return new OracleSchemaReader();
            }

            if (string.Equals(providerName, "MySQL", StringComparison.OrdinalIgnoreCase))
            {
                return new MySQLSchemaReader();
            }

            if (string.Equals(providerName, "MariaDB", StringComparison.OrdinalIgnoreCase))
            {
                return new MariaDBSchemaReader();
            }

            if (string.Equals(providerName, "PostgreSQL", StringComparison.OrdinalIgnoreCase))
            {
                return new PostgreSQLSchemaReader();
            }

            throw new NotSupportedException($"Provider '{providerName}' is not supported.");
        }

        /// <summary>
        /// SQL Server strings get the default keys added. Non-SQLite strings are only trimmed. A
        /// SQLite string that already has "Data Source=" is kept; a bare path is wrapped, e.g.
        /// "app.db" becomes "Data Source=app.db;"; an empty string points at the demo database.
        /// </summary>
        private string NormalizeConnectionString(string providerName, string cs)
        {
            var trimmedCs = (cs ?? string.Empty).Trim();

            if (string.Equals(providerName, "SQLServer", StringComparison.OrdinalIgnoreCase))
            {
                return NormalizeSqlServerConnectionString(trimmedCs);
            }

            if (!string.Equals(providerName, "SQLite", StringComparison.OrdinalIgnoreCase))
            {
                return trimmedCs;
            }

            if (trimmedCs.Contains("Data Source=", StringComparison.OrdinalIgnoreCase))
            {
                return trimmedCs;
            }

            if (!string.IsNullOrWhiteSpace(trimmedCs))
            {
                return $"Data Source={trimmedCs};";
            }

            var demoDatabasePath = _demoDatabaseInitializer.EnsureDemoDatabaseExists();
            return $"Data Source={demoDatabasePath};";
        }

        /// <summary>
        /// Finds a saved group by exact group name and returns the provider and connection string
        /// of one of its rows; the query sets no order. A NULL value comes back as an empty string.
        /// </summary>
        [HttpGet]
        public IActionResult GetSavedReportGroup(string savedGroupId)
        {
            if (string.IsNullOrWhiteSpace(savedGroupId))
            {
                return Json(new { success = false, message = "Saved Group ID is required." });
            }

            var pathManager = new PathManager();
            var savedReportsDb = pathManager.GetSavedReportsDatabasePath();
            string connectionString = $"Data Source={savedReportsDb}";

            using var connection = new SqliteConnection(connectionString);
            connection.Open();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
                SELECT ProviderName, ConnectionString, GroupName
                FROM SavedReports
                WHERE GroupName = @GroupName
                LIMIT 1;";

            cmd.Parameters.AddWithValue("@GroupName", savedGroupId);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                return Json(new
                {
                    success = true,
                    providerName = reader["ProviderName"]?.ToString() ?? "",
                    connectionString = reader["ConnectionString"]?.ToString() ?? "",
                    reportsName = savedGroupId
                });
            }

            return Json(new { success = false, message = "Saved report group not found." });
        }
        /// <summary>
        /// Creates the SavedReports table only when it does not exist; an existing table keeps its
        /// columns. FixSavedReportsTableSchema adds the later columns to an older table.
        /// </summary>
        [HttpGet]
        public IActionResult CreateSavedReportsTable()
        {
            string connectionString = $"Data Source={new PathManager().GetSavedReportsDatabasePath()};";

            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = @"
        CREATE TABLE IF NOT EXISTS SavedReports (
            Id TEXT NOT NULL PRIMARY KEY,
            Name TEXT NOT NULL,
            Description TEXT,
            ReportOpportunityId TEXT,
            OriginalKey TEXT,
            SqlText TEXT NOT NULL,
            ProviderName TEXT,
            ConnectionString TEXT,
            ParametersJson TEXT,
            IsParameterized INTEGER NOT NULL DEFAULT 0,
            DisplaySettingsJson TEXT,
            ColumnConfigsJson TEXT,
            DefaultOrderJson TEXT,
            AiGenerated INTEGER NOT NULL DEFAULT 0,
            EngineVersion TEXT DEFAULT '1.0.0',
            CreatedUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
            LastModifiedUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
            LastExecutedUtc TEXT,
            ExecutionCount INTEGER NOT NULL DEFAULT 0,
            CreatedBy TEXT,
            GroupName TEXT,
            TotalsConfigJson TEXT,
            PageLength INTEGER DEFAULT 50,
            ShowTotalsRow INTEGER DEFAULT 0,
            ShowLegend INTEGER DEFAULT 0
        );";

                    command.ExecuteNonQuery();

                    return Content("✅ SavedReports table recreated with ALL columns (including TotalsConfigJson, PageLength, etc.).<br><br>Go back to /Reports/Viewer and test 'Enable Date Range'.");
                }
            }
        }

        /// <summary>
        /// Splices a new Data Source value over the text from keyIndex up to valueEndIndex.
        /// Example: "Data Source=a.db;Mode=ReadOnly" with keyIndex 0 and valueEndIndex 16 gives
        /// "Data Source=b.db;Mode=ReadOnly". A negative end index drops everything after the key.
        /// </summary>
        private string ReplaceDataSource(string connectionString, int keyIndex, int valueEndIndex, string newDataSourceValue)
        {
            var replacement = "Data Source=" + newDataSourceValue;

            if (valueEndIndex >= 0)
            {
                return connectionString.Substring(0, keyIndex) + replacement + connectionString.Substring(valueEndIndex);
            }

            return connectionString.Substring(0, keyIndex) + replacement;
        }

        /// <summary>
        /// Lists saved reports in the named group together with reports that have no group, ordered
        /// by name. The group test uses SQLite's default equality, which is case-sensitive.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Viewer(string groupName = "Default")
        {
            PathManager pathManager = new PathManager();
            var savedReportsDb = pathManager.GetSavedReportsDatabasePath();

            var reports = new List<ReportListItem>();

            using (var connection = new SqliteConnection($"Data Source={savedReportsDb}"))
            {
                await connection.OpenAsync();
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = @"
                    SELECT Id, Name
                    FROM SavedReports
                    WHERE (GroupName = @group OR GroupName IS NULL OR GroupName = '')
                    ORDER BY Name";
                    cmd.Parameters.AddWithValue("@group", groupName);

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            reports.Add(new ReportListItem
                            {
                                Id = reader.GetString(0),
                                Name = reader.GetString(1)
                            });
                        }
                    }
                }
            }

            var model = new ReportViewerModel
            {
                GroupName = groupName,
                Reports = reports
            };

            return View("~/Views/Shared/ReportViewer.cshtml", model);
        }

        [HttpGet]
        public async Task<IActionResult> LoadSavedReport(string reportId)
        {
            PathManager pathManager = new PathManager();
            var savedReportsDb = pathManager.GetSavedReportsDatabasePath();

            // Hands the request to the Viewer action of the ReportViewer controller with the same
            // report id.
            return RedirectToAction("Viewer", "ReportViewer", new { reportId = reportId });
        }
        /// <summary>
        /// Expects the saved-reports database connection string; it adds one to ExecutionCount and
        /// stamps LastExecutedUtc for the row with that Id.
        /// </summary>
        private async Task IncrementExecutionCountAsync(string reportId, string connectionString)
        {
            using var connection = new SqliteConnection(connectionString);
            await connection.OpenAsync();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"UPDATE SavedReports SET ExecutionCount = ExecutionCount + 1, LastExecutedUtc = CURRENT_TIMESTAMP WHERE Id = @Id;";
            cmd.Parameters.AddWithValue("@Id", reportId);
            await cmd.ExecuteNonQueryAsync();
        }

        [HttpGet]
        public async Task<IActionResult> ForceUpdateConnectionStrings()
        {
            // Reports without connection data get the shipped SQLite demo, a database that exists.
            string realProvider = "SQLite";
            string realConnectionString = $"Data Source={_demoDatabaseInitializer.EnsureDemoDatabaseExists()};";

            PathManager pathManager = new PathManager();
            var savedReportsDb = pathManager.GetSavedReportsDatabasePath();
            int updatedCount = 0;

            using (var conn = new SqliteConnection($"Data Source={savedReportsDb}"))
            {
                await conn.OpenAsync();
                using var cmd = conn.CreateCommand();
                // A row missing either value gets both replaced, so a row that had a provider but
                // no connection string ends up marked as SQLite as well. The count shown is the
                // number of rows updated.
                cmd.CommandText = @"
            UPDATE SavedReports 
            SET ProviderName = @Provider, 
                ConnectionString = @Connection
            WHERE ProviderName IS NULL OR ProviderName = '' 
               OR ConnectionString IS NULL OR ConnectionString = '';";
                cmd.Parameters.AddWithValue("@Provider", realProvider);
                cmd.Parameters.AddWithValue("@Connection", realConnectionString);
                updatedCount = await cmd.ExecuteNonQueryAsync();
            }

            return Content($@"
        <h2>✅ Connection strings forced into all saved reports!</h2>
        <p>Updated <strong>{updatedCount}</strong> rows.</p>
        <p><a href='/Reports/Viewer'>→ Go to Report Viewer and test Preview now</a></p>
        <p><small>You can delete this action after it works.</small></p>
    ");
        }

        [HttpGet]
        public async Task<IActionResult> FixSavedReportsTableSchema()
        {
            PathManager pathManager = new PathManager();
            var savedReportsDb = pathManager.GetSavedReportsDatabasePath();
            int columnsAdded = 0;

            using (var conn = new SqliteConnection($"Data Source={savedReportsDb}"))
            {
                await conn.OpenAsync();

                // Helper to check if a column exists
                async Task<bool> ColumnExistsAsync(string columnName)
                {
                    using var check = conn.CreateCommand();
                    check.CommandText = "PRAGMA table_info(SavedReports);";
                    using var r = await check.ExecuteReaderAsync();
                    while (await r.ReadAsync())
                    {
                        if (string.Equals(r.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    return false;
                }

                // Add missing columns one by one (safe — won’t crash if they already exist)
                if (!await ColumnExistsAsync("TotalsConfigJson"))
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "ALTER TABLE SavedReports ADD COLUMN TotalsConfigJson TEXT;";
                    await cmd.ExecuteNonQueryAsync();
                    columnsAdded++;
                }

                if (!await ColumnExistsAsync("PageLength"))
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "ALTER TABLE SavedReports ADD COLUMN PageLength INTEGER DEFAULT 50;";
                    await cmd.ExecuteNonQueryAsync();
                    columnsAdded++;
                }

                if (!await ColumnExistsAsync("ShowTotalsRow"))
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "ALTER TABLE SavedReports ADD COLUMN ShowTotalsRow INTEGER DEFAULT 0;";
                    await cmd.ExecuteNonQueryAsync();
                    columnsAdded++;
                }

                if (!await ColumnExistsAsync("ShowLegend"))
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "ALTER TABLE SavedReports ADD COLUMN ShowLegend INTEGER DEFAULT 0;";
                    await cmd.ExecuteNonQueryAsync();
                    columnsAdded++;
                }
            }

            return Content($@"
        <h2>✅ Table schema fixed!</h2>
        <p>Added <strong>{columnsAdded}</strong> missing column(s).</p>
        <p><a href='/Reports/Viewer'>→ Go back to Report Viewer and test</a></p>
        <p>You can delete the FixSavedReportsTableSchema action after this works.</p>
    ");
        }

        /// <summary>
        /// Same update as ForceUpdateConnectionStrings, but with the values given in the query
        /// string. They are stored as given, without normalization, and echoed back in the
        /// response.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> FixMissingConnectionStrings(string providerName, string connectionString)
        {
            if (string.IsNullOrWhiteSpace(providerName) || string.IsNullOrWhiteSpace(connectionString))
            {
                return Content("❌ Provide ?providerName=SQLServer&connectionString=your-full-cs-here in the URL");
            }

            PathManager pathManager = new PathManager();
            var savedReportsDb = pathManager.GetSavedReportsDatabasePath();

            using var conn = new SqliteConnection($"Data Source={savedReportsDb}");
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
        UPDATE SavedReports
        SET ProviderName = @ProviderName,
            ConnectionString = @ConnectionString
        WHERE ProviderName IS NULL OR ProviderName = '' OR ConnectionString IS NULL OR ConnectionString = '';";

            cmd.Parameters.AddWithValue("@ProviderName", providerName);
            cmd.Parameters.AddWithValue("@ConnectionString", connectionString);

            int updated = await cmd.ExecuteNonQueryAsync();

            return Content($@"
        ✅ FIXED {updated} saved reports!<br><br>
        Provider: {providerName}<br>
        ConnectionString: {connectionString}<br><br>
        <a href='/Reports/Viewer'>→ Go back to Report Viewer and try Preview again</a><br>
        <small>(You can delete this FixMissingConnectionStrings action after you’re done)</small>
    ");
        }

        /// <summary>
        /// Returns the date-like columns, from any table in the schema, whose name appears in the
        /// report's SQL. Both the SQL and each column name pass through NormalizeColumnName, and
        /// the test is a substring match on the results. Each name is listed once, ignoring case.
        /// </summary>
        private List<string> GetValidDateColumnsForSql(DatabaseSchema schema, string sql)
        {
            var zDateColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var normalizedSql = NormalizeColumnName(sql);

            if (schema?.Tables == null || string.IsNullOrWhiteSpace(normalizedSql))
            {
                return zDateColumns.ToList();
            }

            foreach (var table in schema.Tables)
            {
                if (table.Columns == null)
                {
                    continue;
                }

                foreach (var column in table.Columns)
                {
                    if (!IsDateColumn(column) || string.IsNullOrWhiteSpace(column.ColumnName))
                    {
                        continue;
                    }

                    var normalizedColumn = NormalizeColumnName(column.ColumnName);

                    if (string.IsNullOrWhiteSpace(normalizedColumn))
                    {
                        continue;
                    }

                    if (normalizedSql.Contains(normalizedColumn))
                    {
                        zDateColumns.Add(column.ColumnName);
                    }
                }
            }

            return zDateColumns.ToList();
        }

        private string AddDateRangeFilter(string originalSql, string dateColumn, bool enableDateRange, string providerName)
        {
            if (!enableDateRange || string.IsNullOrWhiteSpace(dateColumn) || string.IsNullOrWhiteSpace(originalSql))
            {
                return originalSql.Trim().TrimEnd(';').Trim();
            }

            string sql = originalSql.Trim().TrimEnd(';').TrimEnd();
            string upperSql = sql.ToUpperInvariant();

            int whereIndex = upperSql.LastIndexOf(" WHERE ");
            int groupByIndex = upperSql.LastIndexOf(" GROUP BY ");
            int orderByIndex = upperSql.LastIndexOf(" ORDER BY ");
            int havingIndex = upperSql.LastIndexOf(" HAVING ");

            int insertPosition = sql.Length;

            if (whereIndex >= 0)
            {
                insertPosition = whereIndex + " WHERE ".Length;
            }
            else if (groupByIndex >= 0)
            {
                insertPosition = groupByIndex;
            }
            else if (havingIndex >= 0)
            {
                insertPosition = havingIndex;
            }
            else if (orderByIndex >= 0)
            {
                insertPosition = orderByIndex;
            }

            // The column is quoted for the provider but not prefixed with a table alias, so it
            // must be unambiguous in the query.
            string qualifiedColumn = QuoteIdentifier(providerName, dateColumn);
            string dateFilter = qualifiedColumn + " BETWEEN @StartDate AND @EndDate";

            if (whereIndex >= 0)
            {
                // The existing condition is wrapped in parentheses, so an OR in it cannot bypass
                // the date range.
                int whereEnd = new[] { groupByIndex, havingIndex, orderByIndex }.Where(i => i > whereIndex).DefaultIfEmpty(sql.Length).Min();
                sql = sql.Insert(whereEnd, ")").Insert(insertPosition, dateFilter + " AND (");
            }
            else
            {
                // Example: "SELECT a FROM T GROUP BY a" becomes "SELECT a FROM T WHERE [OrderDate]
                // BETWEEN @StartDate AND @EndDate GROUP BY a".
                sql = sql.Insert(insertPosition, " WHERE " + dateFilter);
            }

            return sql;
        }

        /// <summary>
        /// Returns the rewritten SQL to the page for display or saving. Nothing is stored here;
        /// only sqlText, dateColumn, enableDateRange and providerName affect the result.
        /// </summary>
        [HttpPost]
        public IActionResult UpdateSqlWithDateRange(
            string sqlText,
            string dateColumn,
            bool enableDateRange,
            string currentSavedReportId,
            string providerName)
        {
            if (string.IsNullOrWhiteSpace(sqlText))
            {
                return Json(new { success = false, message = "No SQL provided" });
            }

            string finalSql = AddDateRangeFilter(sqlText, dateColumn, enableDateRange, providerName);

            return Json(new
            {
                success = true,
                sqlText = finalSql,
                message = enableDateRange
                    ? $"✅ Date range added on {dateColumn}"
                    : "✅ Date range removed"
            });
        }
    }
}
