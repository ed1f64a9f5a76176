/*
 * Drives the AI insight flow of a reporting web app. Index takes a provider and connection, and
 * Generate reads that database's schema and offers candidate date and amount columns.
 * CreateSeasonalSales builds a monthly sales query, previews it and scores each month with fixed
 * rules, and SaveSeasonalSalesReport stores the result. Provider and connection travel between
 * these steps through form posts and ViewBag. Other actions read and write the SavedReports table
 * in a local SQLite file located by PathManager, preview stored reports and patch that table. For
 * SQLite, NormalizeConnectionString redirects every connection to the demo database, and
 * IsDateColumn and IsSummableColumn shape every column list and check.
 */
using PeltaVel.DataAccess;
using PeltaVel.Models;
using PeltaVel.Reporting.Interfaces;
using PeltaVel.Reporting.Models;
using PeltaVel.Schema.Interfaces;
using PeltaVel.Schema.Models;
using PeltaVel.Schema.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using MySql.Data.MySqlClient;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using PeltaVel.ReportViewer.Data;
using PeltaVel.ReportViewer.Models;
using System.Text.Json;
using System.Text.RegularExpressions;
using Oracle.ManagedDataAccess.Client;

namespace PeltaVel.Controllers
{
    public partial class AiInsightsController : Controller
    {
        /// <summary>
        /// The SQL Server and SQLite readers come from dependency injection, and
        /// ResolveSchemaReader returns them as they are; readers for the other four providers are
        /// created fresh on each call there.
        /// </summary>
        private readonly SqlServerSchemaReader _sqlServerSchemaReader;
        private readonly SqliteSchemaReader _sqliteSchemaReader;
        /// <summary>
        /// Used only by Preview, to rebuild a report from the live schema when no saved row matches
        /// the requested key.
        /// </summary>
        private readonly IReportOpportunityEngine _reportOpportunityEngine;
        /// <summary>
        /// Used only by Preview, to fill in SQL for a regenerated report that came back without
        /// query text.
        /// </summary>
        private readonly IReportSqlGenerator _reportSqlGenerator;
        /// <summary>
        /// Runs the generated or saved SQL; CreateSeasonalSales caps the run at 1000 rows, while
        /// Preview sets no limit.
        /// </summary>
        private readonly IReportPreviewExecutor _reportPreviewExecutor;
        /// <summary>
        /// Created in the constructor rather than injected. Its EnsureDemoDatabaseExists path feeds
        /// the demo connection string in ViewBag, the SQLite rewrite in NormalizeConnectionString
        /// and the bulk update in ForceUpdateConnectionStrings.
        /// </summary>
        private readonly DemoDatabaseInitializer _demoDatabaseInitializer;

        public AiInsightsController(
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
            _demoDatabaseInitializer = new DemoDatabaseInitializer();
        }

        // Redirect anything that hits /AiInsights/SeasonalSalesMapping directly to Index
        [HttpGet]
        public IActionResult SeasonalSalesMapping()
        {
            // In this controller the SeasonalSalesMapping view is rendered only by Generate, with
            // a model built from a live schema.
            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// Renders the empty connection form. The values passed in are only echoed back through
        /// ViewBag and the model; no schema is read here.
        /// </summary>
        [HttpGet]
        public IActionResult Index(
        string groupName,
        string savedGroupId = "",
        string providerName = "",
        string connectionString = "")
        {
            // Clear old ModelState so stale form values are not reused.
            ModelState.Clear();

            // Use savedGroupId for smart restore, fallback to groupName
            string groupNameToSave = !string.IsNullOrWhiteSpace(savedGroupId) ? savedGroupId : groupName;

            PopulateDemoConnectionStrings();
            // ReportsName is trimmed and never null, so it is an empty string when both groupName
            // and savedGroupId are missing.
            ViewBag.ReportsName = (groupNameToSave ?? string.Empty).Trim();
            ViewBag.ProviderName = providerName;
            ViewBag.ConnectionString = connectionString;

            return View(new SchemaInputModel
            {
                ProviderName = providerName,
                ConnectionString = connectionString
            });
        }

        /// <summary>
        /// First step of the mapping flow. The three inputs are checked in order, so only the first
        /// missing one is reported. It then reads the schema and renders the mapping page with
        /// candidate tables and columns.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Generate(
    string providerName,
    string connectionString,
    string groupName,
    bool useAdvancedLlm = false)
        {
            // Trimmed before the check, so a name made only of spaces counts as missing and the
            // trimmed form is what the next page carries.
            groupName = (groupName ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(providerName))
            {
                ModelState.AddModelError(string.Empty, "Database Provider is required.");
                // Each error branch repeats the ViewBag setup from Index, because returning
                // View("Index") directly bypasses the Index action; without it the demo connection
                // strings and echoed inputs would be absent from ViewBag.
                PopulateDemoConnectionStrings();
                ViewBag.ReportsName = groupName;
                ViewBag.ProviderName = providerName;
                ViewBag.ConnectionString = connectionString;

                return View("Index", new SchemaInputModel
                {
                    ProviderName = providerName,
                    ConnectionString = connectionString
                });
            }

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                ModelState.AddModelError(string.Empty, "Connection String is required.");
                PopulateDemoConnectionStrings();
                ViewBag.ReportsName = groupName;
                ViewBag.ProviderName = providerName;
                ViewBag.ConnectionString = connectionString;

                return View("Index", new SchemaInputModel
                {
                    ProviderName = providerName,
                    ConnectionString = connectionString
                });
            }

            if (string.IsNullOrWhiteSpace(groupName))
            {
                ModelState.AddModelError(string.Empty, "Ai Insight Report is required.");
                PopulateDemoConnectionStrings();
                ViewBag.ReportsName = groupName;
                ViewBag.ProviderName = providerName;
                ViewBag.ConnectionString = connectionString;

                return View("Index", new SchemaInputModel
                {
                    ProviderName = providerName,
                    ConnectionString = connectionString
                });
            }

            try
            {
                // Normalized before reading, so the mapping page, and later CreateSeasonalSales,
                // receive the rewritten string. For SQLite that is the demo database path; for
                // other providers it is the input unchanged.
                connectionString = NormalizeConnectionString(providerName, connectionString);

                // An unknown provider throws NotSupportedException here and lands in the catch
                // below, which shows its message on the Index form.
                var schemaReader = ResolveSchemaReader(providerName);
                var schema = await schemaReader.ReadSchemaAsync(connectionString);

                // Null-safe counts for the status message: a schema with no tables reports 0
                // table(s) and 0 column(s) instead of failing.
                var tableCount = schema?.Tables?.Count ?? 0;
                var columnCount = schema?.Tables?.Sum(t => t.Columns?.Count ?? 0) ?? 0;

                // Tables, date columns and amount columns are gathered independently from the
                // whole schema. The date and amount lists are therefore 'Table.Column' strings
                // spanning every table, not only the table the user later picks.
                var model = new AiInsightSeasonalSalesMappingViewModel
                {
                    ReportsName = groupName,
                    ProviderName = providerName,
                    ConnectionString = connectionString,
                    SalesTables = GetAiSalesTables(schema),
                    SalesDateColumns = GetAiSalesDateColumns(schema),
                    SalesAmountColumns = GetAiSalesAmountColumns(schema, providerName),
                    SchemaMessage = $"Schema loaded successfully. Found {tableCount} table(s) and {columnCount} column(s)."
                };

                return View("SeasonalSalesMapping", model);
            }
            catch (Exception ex)
            {
                // Any failure from normalization, schema reading or list building returns to the
                // Index form, with the exception text shown as a model-level error.
                ModelState.AddModelError(string.Empty, ex.Message);
                PopulateDemoConnectionStrings();
                ViewBag.ReportsName = groupName;
                ViewBag.ProviderName = providerName;
                ViewBag.ConnectionString = connectionString;

                return View("Index", new SchemaInputModel
                {
                    ProviderName = providerName,
                    ConnectionString = connectionString
                });
            }
        }

        /// <summary>
        /// Classifies a column as date-like by name first, then by type, and the name test wins. A
        /// column of any type whose normalized name holds one of the fragments counts: 'Ship_Via'
        /// becomes 'shipvia', contains 'ship', and returns true. A null column is never a date.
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
            // Spaces, underscores and hyphens are removed, so 'Order_Date', 'Order Date' and
            // 'OrderDate' all normalize to 'orderdate'.
            var normalizedName = columnName.Replace(" ", "").Replace("_", "").Replace("-", "");

            // 'end' counts only at the start of the name here, so 'Weekend' does not match on that
            // fragment, whereas IsSummableColumn looks for 'end' anywhere in the name.
            if (normalizedName.Contains("date") ||
                normalizedName.Contains("time") ||
                normalizedName.Contains("timestamp") ||
                normalizedName.Contains("created") ||
                normalizedName.Contains("modified") ||
                normalizedName.Contains("updated") ||
                normalizedName.Contains("birth") ||
                normalizedName.Contains("hire") ||
                normalizedName.Contains("start") ||
                normalizedName.StartsWith("end") ||
                normalizedName.Contains("due") ||
                normalizedName.Contains("ship") ||
                normalizedName.Contains("delivery") ||
                normalizedName.Contains("expiry") ||
                normalizedName.Contains("valid"))
            {
                return true;
            }

            // Types are matched as substrings of both DataType and FullDataType, so 'datetime2(7)'
            // or 'timestamp with time zone' match through 'date' or 'time'; 'interval' types also
            // count as dates.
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
        /// Candidate sales tables are the schema's table names with blanks dropped. Names that
        /// differ only in case are merged, keeping the first spelling, and the result is sorted
        /// with the default string comparison.
        /// </summary>
        private List<string> GetAiSalesTables(DatabaseSchema schema)
        {
            if (schema?.Tables == null)
            {
                return new List<string>();
            }

            return schema.Tables
                .Where(t => !string.IsNullOrWhiteSpace(t.TableName))
                .Select(t => t.TableName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(t => t)
                .ToList();
        }

        /// <summary>
        /// Collects every IsDateColumn match across all tables as 'Table.Column', the form the
        /// mapping page offers and CreateSeasonalSales later splits back with
        /// GetUnqualifiedColumnName. Tables without a column list are skipped, and duplicates are
        /// removed ignoring case.
        /// </summary>
        private List<string> GetAiSalesDateColumns(DatabaseSchema schema)
        {
            if (schema?.Tables == null)
            {
                return new List<string>();
            }

            var result = new List<string>();

            foreach (var table in schema.Tables)
            {
                if (table.Columns == null)
                {
                    continue;
                }

                foreach (var column in table.Columns)
                {
                    if (!IsDateColumn(column))
                    {
                        continue;
                    }

                    // The table name is not quoted here. A schema-qualified table name adds
                    // another dot, and only the text after the last dot is later used as the
                    // column.
                    result.Add($"{table.TableName}.{column.ColumnName}");
                }
            }

            return result
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x)
                .ToList();
        }

        /// <summary>
        /// Same walk as the date list, but filtered by IsSummableColumn. The result is sorted
        /// 'Table.Column' strings with duplicates removed ignoring case.
        /// </summary>
        private List<string> GetAiSalesAmountColumns(DatabaseSchema schema, string providerName)
        {
            if (schema?.Tables == null)
            {
                return new List<string>();
            }

            var result = new List<string>();

            foreach (var table in schema.Tables)
            {
                if (table.Columns == null)
                {
                    continue;
                }

                foreach (var column in table.Columns)
                {
                    if (!IsSummableColumn(column, providerName))
                    {
                        continue;
                    }

                    result.Add($"{table.TableName}.{column.ColumnName}");
                }
            }

            return result
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x)
                .ToList();
        }

        // =========================================================
        // Create report from the dynamic Seasonal Sales & Turning Points model
        // =========================================================
        [HttpPost]
        public async Task<IActionResult> CreateSeasonalSales(
    string providerName,
    string connectionString,
    string groupName,
    string salesTable,
    string salesDateColumn,
    string salesAmountColumn)
        {
            // Every input is trimmed and null becomes empty, so the required-field check below and
            // the later case-insensitive lookups all see the same text.
            string normalizedGroupName = (groupName ?? string.Empty).Trim();
            string normalizedSalesTable = (salesTable ?? string.Empty).Trim();
            string normalizedSalesDateColumn = (salesDateColumn ?? string.Empty).Trim();
            string normalizedSalesAmountColumn = (salesAmountColumn ?? string.Empty).Trim();
            string normalizedProviderName = (providerName ?? string.Empty).Trim();
            string normalizedConnectionString = (connectionString ?? string.Empty).Trim();

            // The result model starts invalid with every input echoed, so each early return below
            // renders SeasonalSalesCreated showing what was posted, with the reason in Message.
            var resultModel = new AiInsightSeasonalSalesResultViewModel
            {
                ReportsName = normalizedGroupName,
                ProviderName = normalizedProviderName,
                ConnectionString = normalizedConnectionString,
                SalesTable = normalizedSalesTable,
                SalesDateColumn = normalizedSalesDateColumn,
                SalesAmountColumn = normalizedSalesAmountColumn,
                IsValid = false,
                Message = string.Empty,
                SqlText = string.Empty,
                ExecutionSuccess = false,
                ExecutionErrorMessage = string.Empty,
                RowCount = 0,
                DurationMilliseconds = 0
            };

            // All six trimmed values must be non-blank; any blank one stops the action before any
            // database work.
            if (string.IsNullOrWhiteSpace(normalizedProviderName) ||
                string.IsNullOrWhiteSpace(normalizedConnectionString) ||
                string.IsNullOrWhiteSpace(normalizedGroupName) ||
                string.IsNullOrWhiteSpace(normalizedSalesTable) ||
                string.IsNullOrWhiteSpace(normalizedSalesDateColumn) ||
                string.IsNullOrWhiteSpace(normalizedSalesAmountColumn))
            {
                resultModel.Message = "Sales Table, Sales Date Column, and Sales Amount Column are required.";
                return View("SeasonalSalesCreated", resultModel);
            }

            try
            {
                // Normalized here as well, so the preview runs against the same database Generate
                // read. For SQLite the posted path is replaced by the demo path, and the model
                // shows the rewritten string.
                normalizedConnectionString = NormalizeConnectionString(normalizedProviderName, normalizedConnectionString);
                resultModel.ConnectionString = normalizedConnectionString;

                var schemaReader = ResolveSchemaReader(normalizedProviderName);
                // The schema is read again, so the posted selections are checked against the live
                // database rather than taken from the form as they are.
                var schema = await schemaReader.ReadSchemaAsync(normalizedConnectionString);

                // The table lookup ignores case, and the first match wins if the schema lists the
                // same name twice.
                var tableSchema = schema?.Tables?.FirstOrDefault(t =>
                    string.Equals(t.TableName, normalizedSalesTable, StringComparison.OrdinalIgnoreCase));

                if (tableSchema == null)
                {
                    resultModel.Message = $"Sales table '{normalizedSalesTable}' was not found in the schema.";
                    return View("SeasonalSalesCreated", resultModel);
                }

                // The mapping page offers 'Table.Column' strings, so the qualifier is removed and
                // only the column part must exist in the chosen table. For example,
                // 'Orders.OrderDate' with table 'Orders' looks up 'OrderDate'.
                var salesDateColumnOnly = GetUnqualifiedColumnName(normalizedSalesDateColumn);
                var salesAmountColumnOnly = GetUnqualifiedColumnName(normalizedSalesAmountColumn);

                var selectedDateColumn = tableSchema.Columns?.FirstOrDefault(c =>
                    string.Equals(c.ColumnName, salesDateColumnOnly, StringComparison.OrdinalIgnoreCase));

                var selectedAmountColumn = tableSchema.Columns?.FirstOrDefault(c =>
                    string.Equals(c.ColumnName, salesAmountColumnOnly, StringComparison.OrdinalIgnoreCase));

                if (selectedDateColumn == null)
                {
                    resultModel.Message = $"Sales Date Column '{normalizedSalesDateColumn}' was not found in table '{normalizedSalesTable}'.";
                    return View("SeasonalSalesCreated", resultModel);
                }

                if (selectedAmountColumn == null)
                {
                    resultModel.Message = $"Sales Amount Column '{normalizedSalesAmountColumn}' was not found in table '{normalizedSalesTable}'.";
                    return View("SeasonalSalesCreated", resultModel);
                }

                // The same classifiers that built the mapping lists must accept the chosen
                // columns, so a value posted outside those lists is held to the same tests.
                if (!IsDateColumn(selectedDateColumn))
                {
                    resultModel.Message = $"Sales Date Column '{normalizedSalesDateColumn}' does not look like a valid date column.";
                    return View("SeasonalSalesCreated", resultModel);
                }

                if (!IsSummableColumn(selectedAmountColumn, normalizedProviderName))
                {
                    resultModel.Message = $"Sales Amount Column '{normalizedSalesAmountColumn}' does not look like a valid sales amount column.";
                    return View("SeasonalSalesCreated", resultModel);
                }

                // Receives the table as stored and the column values still qualified;
                // BuildSeasonalSalesSql strips and quotes them itself.
                var generatedSql = BuildSeasonalSalesSql(
                    normalizedProviderName,
                    normalizedSalesTable,
                    normalizedSalesDateColumn,
                    normalizedSalesAmountColumn);

                resultModel.SqlText = generatedSql;

                // A throwaway opportunity with a new Guid, used only to carry the SQL and provider
                // to the executor. Nothing is persisted here; SaveSeasonalSalesReport stores the
                // SQL later.
                var reportOpportunity = new ReportOpportunity
                {
                    Id = Guid.NewGuid(),
                    Name = "Seasonal Sales & Turning Points",
                    ShortDescription = "Scans sales over time and identifies spikes, drops, breakouts, collapses, recoveries, and seasonal patterns.",
                    SourceProvider = normalizedProviderName,
                    QueryTemplate = new QueryTemplateDefinition
                    {
                        SqlText = generatedSql,
                        ProviderName = normalizedProviderName
                    }
                };

                // The preview run is capped at 1000 result rows. Because the query returns one row
                // per month, that means 1000 year-month periods.
                var executionRequest = new ReportExecutionRequest
                {
                    ReportOpportunityId = reportOpportunity.Id,
                    RowLimit = 1000,
                    PreviewMode = true
                };

                var executionResult = await _reportPreviewExecutor.ExecutePreviewAsync(
                    reportOpportunity,
                    executionRequest,
                    normalizedConnectionString);

                // IsValid records that the fields passed and SQL was built. ExecutionSuccess
                // separately reports whether the database ran it, so a SQL error still shows the
                // generated text.
                resultModel.IsValid = true;
                resultModel.ExecutionSuccess = executionResult.Success;
                resultModel.ExecutionErrorMessage = executionResult.ErrorMessage ?? string.Empty;
                resultModel.RowCount = executionResult.RowCount;
                resultModel.DurationMilliseconds = executionResult.DurationMilliseconds;
                resultModel.ResultColumns = executionResult.Columns ?? new List<string>();
                // Null columns or rows from the executor are replaced with empty lists, so neither
                // the view nor the signal engine receives null.
                resultModel.ResultRows = executionResult.Rows ?? new List<Dictionary<string, object>>();

                // Signals are computed only for a successful run. An exception inside the engine,
                // such as a double too large for decimal, is caught below and reported as a
                // creation error.
                if (executionResult.Success)
                {
                    // Deterministic signal scoring
                    ApplyZeroTrainingSalesSignalEngine(resultModel);

                    // The count reported is the number of rows after scoring. It equals the rows
                    // returned, because the engine reorders rows but does not drop any.
                    resultModel.Message =
                        $"Seasonal Sales & Turning Points was generated successfully. {resultModel.ResultRows.Count} period(s) scanned in {executionResult.DurationMilliseconds} ms.";
                }
                else
                {
                    resultModel.Message =
                        "The selected fields are valid and SQL was generated, but the SQL failed when executed.";
                }

                ViewBag.ReportsName = normalizedGroupName;
                return View("SeasonalSalesCreated", resultModel);
            }
            catch (Exception ex)
            {
                // Any exception from normalization, schema reading, SQL building, execution or
                // scoring resets both flags, so the view shows only the error message and the
                // inputs.
                resultModel.IsValid = false;
                resultModel.ExecutionSuccess = false;
                resultModel.Message = "Error creating Seasonal Sales & Turning Points: " + ex.Message;
                return View("SeasonalSalesCreated", resultModel);
            }
        }

        // ==================================
        // Build dynamic seasonal sales SQL
        // ==================================
        private string BuildSeasonalSalesSql(
                                                string providerName,
                                                string salesTable,
                                                string salesDateColumn,
                                                string salesAmountColumn)
        {
            // Builds one monthly aggregation query for the chosen table. Each provider branch
            // supplies only the year, month and amount expressions, and the shared template groups
            // by year and month. For SQLServer with table 'Orders' and date 'Orders.OrderDate',
            // the source becomes [Orders] t, the date becomes t.[OrderDate], and the year
            // expression is YEAR(t.[OrderDate]).
            string normalizedProvider = (providerName ?? string.Empty).Trim();
            string quotedTable = QuoteTableName(salesTable, normalizedProvider);
            string dateColumnOnly = GetUnqualifiedColumnName(salesDateColumn);
            string amountColumnOnly = GetUnqualifiedColumnName(salesAmountColumn);

            // Columns are prefixed with the alias t that the template gives the table in FROM, so
            // the expressions stay unambiguous whatever the table is called.
            string quotedDateColumn = "t." + QuoteIdentifier(dateColumnOnly, normalizedProvider);
            string quotedAmountColumn = "t." + QuoteIdentifier(amountColumnOnly, normalizedProvider);

            string yearExpr;
            string monthExpr;
            string amountExpr;

            // Provider names are compared ignoring case. MySQL, MariaDB and any unrecognized
            // provider share the SQL Server style YEAR and MONTH functions and differ only in the
            // spelling of the cast type.
            if (string.Equals(normalizedProvider, "SQLite", StringComparison.OrdinalIgnoreCase))
            {
                // strftime returns text, hence the casts to INTEGER. It yields NULL for values it
                // cannot read as a date or time, and such rows then group under a NULL year and
                // month.
                yearExpr = "CAST(strftime('%Y', " + quotedDateColumn + ") AS INTEGER)";
                monthExpr = "CAST(strftime('%m', " + quotedDateColumn + ") AS INTEGER)";
                // Amounts are cast so SUM and AVG work on numbers even when SQLite stores the
                // column as text. In the other branches the cast fixes each amount at two decimal
                // places before summing.
                amountExpr = "CAST(" + quotedAmountColumn + " AS REAL)";
            }
            else if (string.Equals(normalizedProvider, "SQLServer", StringComparison.OrdinalIgnoreCase))
            {
                yearExpr = "YEAR(" + quotedDateColumn + ")";
                monthExpr = "MONTH(" + quotedDateColumn + ")";
                amountExpr = "CAST(" + quotedAmountColumn + " AS decimal(18, 2))";
            }
            else if (string.Equals(normalizedProvider, "PostgreSQL", StringComparison.OrdinalIgnoreCase))
            {
                // EXTRACT does not return an integer type in PostgreSQL, so it is cast to INTEGER
                // to give whole year and month numbers.
                yearExpr = "CAST(EXTRACT(YEAR FROM " + quotedDateColumn + ") AS INTEGER)";
                monthExpr = "CAST(EXTRACT(MONTH FROM " + quotedDateColumn + ") AS INTEGER)";
                amountExpr = "CAST(" + quotedAmountColumn + " AS numeric(18, 2))";
            }
            else if (string.Equals(normalizedProvider, "Oracle", StringComparison.OrdinalIgnoreCase))
            {
                yearExpr = "CAST(EXTRACT(YEAR FROM " + quotedDateColumn + ") AS NUMBER(10))";
                monthExpr = "CAST(EXTRACT(MONTH FROM " + quotedDateColumn + ") AS NUMBER(10))";
                amountExpr = "CAST(" + quotedAmountColumn + " AS NUMBER(18, 2))";
            }
            else if (string.Equals(normalizedProvider, "MySQL", StringComparison.OrdinalIgnoreCase))
            {
                yearExpr = "YEAR(" + quotedDateColumn + ")";
                monthExpr = "MONTH(" + quotedDateColumn + ")";
                amountExpr = "CAST(" + quotedAmountColumn + " AS DECIMAL(18, 2))";
            }
            else if (string.Equals(normalizedProvider, "MariaDB", StringComparison.OrdinalIgnoreCase))
            {
                yearExpr = "YEAR(" + quotedDateColumn + ")";
                monthExpr = "MONTH(" + quotedDateColumn + ")";
                amountExpr = "CAST(" + quotedAmountColumn + " AS DECIMAL(18, 2))";
            }
            else
            {
                yearExpr = "YEAR(" + quotedDateColumn + ")";
                monthExpr = "MONTH(" + quotedDateColumn + ")";
                amountExpr = "CAST(" + quotedAmountColumn + " AS decimal(18, 2))";
            }

            // The CTE drops rows with a NULL date or amount before aggregating, so COUNT(*) counts
            // only usable sales. Season is derived from the month; December, January and February
            // are Winter. It is repeated in GROUP BY rather than referenced by alias because SQL
            // Server rejects SELECT aliases there. Since it depends only on the month it adds no
            // groups, so each year-month yields one row, ordered chronologically.
            var sql = $@"
WITH SalesRows AS
(
    SELECT
        {yearExpr} AS PeriodYear,
        {monthExpr} AS PeriodMonth,
        {amountExpr} AS SalesAmount
    FROM {quotedTable} t
    WHERE {quotedDateColumn} IS NOT NULL
      AND {quotedAmountColumn} IS NOT NULL
)
SELECT
    PeriodYear,
    PeriodMonth,
    CASE
        WHEN PeriodMonth IN (12, 1, 2) THEN 'Winter'
        WHEN PeriodMonth IN (3, 4, 5) THEN 'Spring'
        WHEN PeriodMonth IN (6, 7, 8) THEN 'Summer'
        WHEN PeriodMonth IN (9, 10, 11) THEN 'Fall'
        ELSE 'Unknown'
    END AS Season,
    SUM(SalesAmount) AS TotalSales,
    COUNT(*) AS NumberOfSales,
    AVG(SalesAmount) AS AverageSale
FROM SalesRows
GROUP BY
    PeriodYear,
    PeriodMonth,
    CASE
        WHEN PeriodMonth IN (12, 1, 2) THEN 'Winter'
        WHEN PeriodMonth IN (3, 4, 5) THEN 'Spring'
        WHEN PeriodMonth IN (6, 7, 8) THEN 'Summer'
        WHEN PeriodMonth IN (9, 10, 11) THEN 'Fall'
        ELSE 'Unknown'
    END
ORDER BY PeriodYear, PeriodMonth;";

            return sql;
        }
        /// <summary>
        /// Enriches the executed rows in place. It sorts them chronologically and computes the
        /// whole-history average, max and min of TotalSales. For each month it then derives the
        /// prior-period change, trailing averages and record flags, asks
        /// ResolveZeroTrainingSalesSignalDecision for a signal, and writes ten extra keys into that
        /// row's dictionary. Finally ResultColumns is replaced so the view shows SQL and derived
        /// columns in a fixed order.
        /// </summary>
        private void ApplyZeroTrainingSalesSignalEngine(AiInsightSeasonalSalesResultViewModel resultModel)
        {
            // With no rows there are no signals, and the model is left untouched, including its
            // column list.
            if (resultModel == null || resultModel.ResultRows == null || resultModel.ResultRows.Count == 0)
            {
                return;
            }

            if (resultModel.ResultColumns == null)
            {
                resultModel.ResultColumns = new List<string>();
            }

            // Rows are re-sorted even though the SQL already orders them, so the index-based
            // prior-period and trailing-window lookups are chronological whatever order the
            // executor returns. A missing year or month sorts as 0, which means first.
            var rows = resultModel.ResultRows
                .OrderBy(r => GetRowInt(r, "PeriodYear") ?? 0)
                .ThenBy(r => GetRowInt(r, "PeriodMonth") ?? 0)
                .ToList();

            // The sorted list replaces ResultRows. It holds the same dictionary objects, so the
            // keys written below appear in the model's rows.
            resultModel.ResultRows = rows;

            // Rows whose TotalSales is missing or unparseable are left out of these whole-history
            // figures. They still get a signal, with their total read as 0.
            var salesValues = rows
                .Select(r => GetRowDecimal(r, "TotalSales"))
                .Where(v => v.HasValue)
                .Select(v => v.Value)
                .ToList();

            if (salesValues.Count == 0)
            {
                return;
            }

            // Totals 100, 300 and 200 give average 200, max 300 and min 100. The max feeds the New
            // High and Far Below Peak rules, and the average is the fallback baseline.
            var averageSales = salesValues.Average();
            var maxSales = salesValues.Max();
            var minSales = salesValues.Min();

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];

                int periodYear = GetRowInt(row, "PeriodYear") ?? 0;
                int periodMonth = GetRowInt(row, "PeriodMonth") ?? 0;
                decimal totalSales = GetRowDecimal(row, "TotalSales") ?? 0;

                // The prior period is simply the previous row, with no check that it is the
                // adjacent calendar month. After a gap of months with no sales, the comparison is
                // with the last month that had sales.
                decimal? priorSales = i > 0 ? GetRowDecimal(rows[i - 1], "TotalSales") : null;
                decimal? changeAmount = priorSales.HasValue ? totalSales - priorSales.Value : null;
                // Percent change is null for the first row and when the prior total is 0, which
                // avoids dividing by zero. For example, prior 200 and current 250 give a change of
                // 50 and 25%.
                decimal? changePercent = priorSales.HasValue && priorSales.Value != 0
                    ? ((totalSales - priorSales.Value) * 100m / priorSales.Value)
                    : null;

                // Both windows cover only earlier rows, never the current one, so each month is
                // judged against its own past; see GetRollingAverage.
                decimal rollingAverage3 = GetRollingAverage(rows, i, 3);
                decimal rollingAverage6 = GetRollingAverage(rows, i, 6);

                // Both flags rescan every earlier row, so the work of this loop grows with the
                // square of the number of months.
                bool isNewHigh = IsNewHigh(rows, i, totalSales);
                bool isNewLow = IsNewLow(rows, i, totalSales);

                var decision = ResolveZeroTrainingSalesSignalDecision(
                    periodYear,
                    periodMonth,
                    totalSales,
                    priorSales,
                    changeAmount,
                    changePercent,
                    rollingAverage3,
                    rollingAverage6,
                    averageSales,
                    maxSales,
                    minSales,
                    isNewHigh,
                    isNewLow);

                // The indexer adds or overwrites keys, so a SQL column already named, say,
                // 'ChangePercent' would be replaced by the computed value.
                row["PeriodLabel"] = BuildPeriodLabel(periodYear, periodMonth);
                row["PriorPeriodSales"] = priorSales;
                row["ChangeAmount"] = changeAmount;
                row["ChangePercent"] = changePercent;
                row["RollingAverage3"] = rollingAverage3;
                row["RollingAverage6"] = rollingAverage6;
                row["SalesSignal"] = decision.SalesSignal;
                row["SeverityScore"] = decision.SeverityScore;
                row["Insight"] = decision.Insight;
                row["BusinessQuestion"] = decision.BusinessQuestion;
            }

            // Replaces whatever columns the executor reported with this fixed order. Only these
            // sixteen names are listed, so any other column stays in the row dictionaries but is
            // left out of the column list.
            resultModel.ResultColumns = new List<string>
    {
        "PeriodLabel",
        "PeriodYear",
        "PeriodMonth",
        "Season",
        "TotalSales",
        "NumberOfSales",
        "AverageSale",
        "PriorPeriodSales",
        "RollingAverage3",
        "RollingAverage6",
        "ChangeAmount",
        "ChangePercent",
        "SalesSignal",
        "SeverityScore",
        "Insight",
        "BusinessQuestion"
    };
        }

        /// <summary>
        /// Holds the outcome of the rule cascade for one month. Every return in
        /// ResolveZeroTrainingSalesSignalDecision sets all four properties, so the defaults here
        /// are never what reaches the rows.
        /// </summary>
        private sealed class ZeroTrainingSalesSignalDecision
        {
            public string SalesSignal { get; set; } = "Normal Range";
            public int SeverityScore { get; set; }
            public string Insight { get; set; } = string.Empty;
            public string BusinessQuestion { get; set; } = string.Empty;
        }

        /// <summary>
        /// A rule cascade in which the first matching rule returns, so order, not SeverityScore,
        /// decides which signal wins; Collapse (99) is tested only after New High (98). The
        /// baseline is the six-month trailing average, or the whole-history average when that is
        /// not positive, as for the first month.
        /// </summary>
        private ZeroTrainingSalesSignalDecision ResolveZeroTrainingSalesSignalDecision(
    int periodYear,
    int periodMonth,
    decimal totalSales,
    decimal? priorSales,
    decimal? changeAmount,
    decimal? changePercent,
    decimal rollingAverage3,
    decimal rollingAverage6,
    decimal averageSales,
    decimal maxSales,
    decimal minSales,
    bool isNewHigh,
    bool isNewLow)
        {
            // With a trailing six-month average of 1000 and a current total of 400,
            // ratioToBaseline is 0.4. Any ratio whose denominator is 0 or negative defaults to 1,
            // which no threshold below matches, and the rules also check the denominator directly.
            decimal baseline = rollingAverage6 > 0 ? rollingAverage6 : averageSales;
            decimal ratioToBaseline = baseline > 0 ? totalSales / baseline : 1m;
            decimal ratioToLastPeriod = priorSales.HasValue && priorSales.Value > 0
                ? totalSales / priorSales.Value
                : 1m;
            decimal ratioToPeak = maxSales > 0 ? totalSales / maxSales : 1m;

            string periodLabel = BuildPeriodLabel(periodYear, periodMonth);

            // New High needs both a strict record so far and equality with the overall maximum, so
            // only the first month that reaches the history's peak qualifies. With totals 100, 300
            // and 200 only the 300 month does; the opening 100 is a record so far but not the
            // peak.
            if (isNewHigh && maxSales > 0 && totalSales == maxSales)
            {
                return new ZeroTrainingSalesSignalDecision
                {
                    SalesSignal = "New High",
                    SeverityScore = 98,
                    Insight = $"{periodLabel} produced the highest sales level in the selected sales history.",
                    BusinessQuestion = "What caused this record sales period, and can it be repeated?"
                };
            }

            // Prior-period rules require a positive prior total. With prior 1000 and current 200,
            // the ratio 0.2 is at most 0.25, which gives Collapse.
            if (priorSales.HasValue && priorSales.Value > 0 && ratioToLastPeriod <= 0.25m)
            {
                return new ZeroTrainingSalesSignalDecision
                {
                    SalesSignal = "Collapse",
                    SeverityScore = 99,
                    Insight = $"{periodLabel} sales collapsed by more than 75% compared with the prior period.",
                    BusinessQuestion = "Did advertising stop, did a product or offer change, or did demand suddenly weaken?"
                };
            }

            // Trace with prior 1000, current 400 and baseline 1000: the ratio to last, 0.4, misses
            // Collapse, and the ratio to baseline, 0.4, is above 0.35, so this rule misses too.
            // The next two rules also miss, and Sharp Drop below matches.
            if (baseline > 0 && ratioToBaseline <= 0.35m)
            {
                return new ZeroTrainingSalesSignalDecision
                {
                    SalesSignal = "Severe Underperformance",
                    SeverityScore = 94,
                    Insight = $"{periodLabel} sales were more than 65% below the recent sales baseline.",
                    BusinessQuestion = "Was this caused by seasonality, supply issues, lost traffic, advertising cuts, or market change?"
                };
            }

            // Rising rules come after the severe falling ones, so a month cannot be labelled both
            // ways. A ratio of 2.0 or more to the prior month, such as 500 after 250, is a
            // Breakout.
            if (priorSales.HasValue && priorSales.Value > 0 && ratioToLastPeriod >= 2.00m)
            {
                return new ZeroTrainingSalesSignalDecision
                {
                    SalesSignal = "Breakout",
                    SeverityScore = 92,
                    Insight = $"{periodLabel} sales more than doubled compared with the prior period.",
                    BusinessQuestion = "What changed before this breakout: advertising, pricing, promotion, product, channel, or market demand?"
                };
            }

            // Checked after Breakout, so a month that doubled its prior month is labelled Breakout
            // even when it is also 1.75 times the baseline.
            if (baseline > 0 && ratioToBaseline >= 1.75m)
            {
                return new ZeroTrainingSalesSignalDecision
                {
                    SalesSignal = "Unusual Spike",
                    SeverityScore = 88,
                    Insight = $"{periodLabel} sales were far above the recent sales baseline.",
                    BusinessQuestion = "Was this spike caused by a campaign, special event, promotion, season, or one-time transaction?"
                };
            }

            // Catches ratios to the prior month above 0.25 and up to 0.5; the lower end was
            // already taken by Collapse.
            if (priorSales.HasValue && priorSales.Value > 0 && ratioToLastPeriod <= 0.50m)
            {
                return new ZeroTrainingSalesSignalDecision
                {
                    SalesSignal = "Sharp Drop",
                    SeverityScore = 86,
                    Insight = $"{periodLabel} sales dropped by at least 50% compared with the prior period.",
                    BusinessQuestion = "Did customer demand fall, did advertising change, or did a prior sales spike end?"
                };
            }

            // Catches ratios to the baseline above 0.35 and up to 0.6; the lower part was already
            // taken by Severe Underperformance.
            if (baseline > 0 && ratioToBaseline <= 0.60m)
            {
                return new ZeroTrainingSalesSignalDecision
                {
                    SalesSignal = "Unusual Drop",
                    SeverityScore = 78,
                    Insight = $"{periodLabel} sales were materially below the recent sales baseline.",
                    BusinessQuestion = "Is this a normal seasonal slowdown or an early warning sign?"
                };
            }

            // Compares the month with the single best month of the whole history, later months
            // included, so the early months of a growing series can land here. For example, 300
            // against a peak of 1000 gives 0.3.
            if (ratioToPeak <= 0.40m && maxSales > 0)
            {
                return new ZeroTrainingSalesSignalDecision
                {
                    SalesSignal = "Far Below Peak",
                    SeverityScore = 75,
                    Insight = $"{periodLabel} sales were less than 40% of the strongest period in the selected history.",
                    BusinessQuestion = "Has the business lost momentum compared with its strongest sales period?"
                };
            }

            // Milder thresholds follow in order. A rise to 1.35 times the prior month is Momentum
            // Up and a fall to 0.75 times is Momentum Down; after those, 1.25 and 0.8 times the
            // baseline give Strong Period and Weak Period.
            if (priorSales.HasValue && priorSales.Value > 0 && ratioToLastPeriod >= 1.35m)
            {
                return new ZeroTrainingSalesSignalDecision
                {
                    SalesSignal = "Momentum Up",
                    SeverityScore = 68,
                    Insight = $"{periodLabel} sales increased meaningfully compared with the prior period.",
                    BusinessQuestion = "Is this the start of a stronger sales run?"
                };
            }

            if (priorSales.HasValue && priorSales.Value > 0 && ratioToLastPeriod <= 0.75m)
            {
                return new ZeroTrainingSalesSignalDecision
                {
                    SalesSignal = "Momentum Down",
                    SeverityScore = 66,
                    Insight = $"{periodLabel} sales declined meaningfully compared with the prior period.",
                    BusinessQuestion = "Is this a temporary dip or the start of a weaker sales run?"
                };
            }

            if (baseline > 0 && ratioToBaseline >= 1.25m)
            {
                return new ZeroTrainingSalesSignalDecision
                {
                    SalesSignal = "Strong Period",
                    SeverityScore = 55,
                    Insight = $"{periodLabel} sales were above the recent baseline.",
                    BusinessQuestion = "What helped this period perform better than normal?"
                };
            }

            if (baseline > 0 && ratioToBaseline <= 0.80m)
            {
                return new ZeroTrainingSalesSignalDecision
                {
                    SalesSignal = "Weak Period",
                    SeverityScore = 52,
                    Insight = $"{periodLabel} sales were below the recent baseline.",
                    BusinessQuestion = "Is this weakness expected for this time period?"
                };
            }

            // Applies when no rule matched. An example is a month at 0.9 times its baseline that
            // moved less than 35% up and less than 25% down from the prior month and is above 40%
            // of the peak.
            return new ZeroTrainingSalesSignalDecision
            {
                SalesSignal = "Normal Range",
                SeverityScore = 20,
                Insight = $"{periodLabel} sales were within the normal range for the selected sales history.",
                BusinessQuestion = "No major sales signal was detected for this period."
            };
        }

        /// <summary>
        /// Returns the trailing mean of TotalSales over up to periodCount rows before currentIndex,
        /// excluding the current row. Index 4 with 3 averages rows 1 to 3, and index 1 with 6 uses
        /// row 0 only. It returns 0 for the first row or when no earlier value parses; for the
        /// six-month window, that makes the decision fall back to the whole-history average.
        /// </summary>
        private decimal GetRollingAverage(List<Dictionary<string, object>> rows, int currentIndex, int periodCount)
        {
            int startIndex = Math.Max(0, currentIndex - periodCount);
            int count = currentIndex - startIndex;

            if (count <= 0)
            {
                return 0m;
            }

            var values = new List<decimal>();

            for (int i = startIndex; i < currentIndex; i++)
            {
                // Missing totals are skipped rather than counted as 0, so the divisor is the
                // number of readable values, not periodCount.
                var value = GetRowDecimal(rows[i], "TotalSales");
                if (value.HasValue)
                {
                    values.Add(value.Value);
                }
            }

            if (values.Count == 0)
            {
                return 0m;
            }

            return values.Average();
        }

        /// <summary>
        /// True when the current total is strictly above every earlier total, with missing totals
        /// read as 0. Ties are not new highs, and the first row always is one.
        /// </summary>
        private bool IsNewHigh(List<Dictionary<string, object>> rows, int currentIndex, decimal totalSales)
        {
            if (currentIndex == 0)
            {
                return true;
            }

            for (int i = 0; i < currentIndex; i++)
            {
                var previousValue = GetRowDecimal(rows[i], "TotalSales") ?? 0m;
                if (previousValue >= totalSales)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Mirrors IsNewHigh: strictly below every earlier total, ties excluded, and true for the
        /// first row. A missing earlier total reads as 0, so no positive month after one can be a
        /// new low.
        /// </summary>
        private bool IsNewLow(List<Dictionary<string, object>> rows, int currentIndex, decimal totalSales)
        {
            if (currentIndex == 0)
            {
                return true;
            }

            for (int i = 0; i < currentIndex; i++)
            {
                var previousValue = GetRowDecimal(rows[i], "TotalSales") ?? 0m;
                if (previousValue <= totalSales)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Month names are indexed from 1, with an empty slot at 0, so month 3 gives 'Mar' followed
        /// by a space and the year. A month outside 1 to 12, including the 0 used for missing
        /// values, yields the year alone.
        /// </summary>
        private string BuildPeriodLabel(int year, int month)
        {
            string[] monthNames = { "", "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
            if (month < 1 || month > 12)
            {
                return year.ToString();
            }

            return $"{monthNames[month]} {year}";
        }

        /// <summary>
        /// Reads a row value as an int. It tries the exact key first, then scans ignoring case, so
        /// 'PERIODYEAR' from a provider that upper-cases unquoted aliases still matches. Null,
        /// DBNull and unparseable values give null.
        /// </summary>
        private int? GetRowInt(Dictionary<string, object> row, string columnName)
        {
            if (row == null || string.IsNullOrWhiteSpace(columnName))
            {
                return null;
            }

            object value = null;

            if (!row.TryGetValue(columnName, out value))
            {
                foreach (var pair in row)
                {
                    if (string.Equals(pair.Key, columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        value = pair.Value;
                        break;
                    }
                }
            }

            if (value == null || value is DBNull)
            {
                return null;
            }

            if (value is int intValue)
            {
                return intValue;
            }

            // Convert.ToInt32 throws OverflowException outside int range. It rounds fractional
            // decimal and double values to the nearest whole number with ties to even, so 2.5
            // becomes 2.
            if (value is long longValue)
            {
                return Convert.ToInt32(longValue);
            }

            if (value is decimal decimalValue)
            {
                return Convert.ToInt32(decimalValue);
            }

            if (value is double doubleValue)
            {
                return Convert.ToInt32(doubleValue);
            }

            // Strings and any other types are parsed in the current culture, first as an integer
            // and then as a decimal that is rounded as above.
            string stringValue = value.ToString() ?? string.Empty;

            if (int.TryParse(stringValue, out int parsedInt))
            {
                return parsedInt;
            }

            if (decimal.TryParse(stringValue, out decimal parsedDecimal))
            {
                return Convert.ToInt32(parsedDecimal);
            }

            return null;
        }

        /// <summary>
        /// Uses the same key lookup as GetRowInt but returns a decimal. Float and double go through
        /// Convert.ToDecimal, which throws OverflowException for NaN, infinity or values beyond the
        /// decimal range.
        /// </summary>
        private decimal? GetRowDecimal(Dictionary<string, object> row, string columnName)
        {
            if (row == null || string.IsNullOrWhiteSpace(columnName))
            {
                return null;
            }

            object value = null;

            if (!row.TryGetValue(columnName, out value))
            {
                foreach (var pair in row)
                {
                    if (string.Equals(pair.Key, columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        value = pair.Value;
                        break;
                    }
                }
            }

            if (value == null || value is DBNull)
            {
                return null;
            }

            if (value is decimal decimalValue)
            {
                return decimalValue;
            }

            if (value is double doubleValue)
            {
                return Convert.ToDecimal(doubleValue);
            }

            if (value is float floatValue)
            {
                return Convert.ToDecimal(floatValue);
            }

            if (value is int intValue)
            {
                return intValue;
            }

            if (value is long longValue)
            {
                return longValue;
            }

            if (value is short shortValue)
            {
                return shortValue;
            }

            string stringValue = value.ToString() ?? string.Empty;

            // The invariant parse with thousands separators disallowed runs first, so '1234.5'
            // always reads as 1234.5. '1,234.5' fails here and falls to the current-culture parse
            // below, which accepts group separators and, in a culture that groups with ',', gives
            // 1234.5.
            if (decimal.TryParse(stringValue, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out decimal parsedInvariant))
            {
                return parsedInvariant;
            }

            if (decimal.TryParse(stringValue, out decimal parsed))
            {
                return parsed;
            }

            return null;
        }

        /// <summary>
        /// Turns a dotted, possibly quoted name into its last bare part.
        /// '[dbo].[Orders].[OrderDate]' splits on dots to '[OrderDate]' and loses its brackets,
        /// giving 'OrderDate'. Null or blank input gives an empty string.
        /// </summary>
        private string GetUnqualifiedColumnName(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName))
            {
                return string.Empty;
            }

            var value = columnName.Trim();

            if (value.Contains("."))
            {
                // RemoveEmptyEntries lets a doubled or trailing dot, as in 'Orders..OrderDate',
                // still yield the last real part.
                value = value.Split('.', StringSplitOptions.RemoveEmptyEntries).Last().Trim();
            }

            // Strip SQL Server square brackets
            value = value.Trim().Trim('[', ']');

            // Strip quotes and backticks
            value = value.Trim('"').Trim('`');

            return value;
        }

        /// <summary>
        /// Quotes each dot-separated part on its own, so 'dbo.Orders' becomes [dbo].[Orders] for
        /// SQLServer and "dbo"."Orders" for PostgreSQL. Blank parts are dropped, and blank input is
        /// returned as given.
        /// </summary>
        private string QuoteTableName(string tableName, string providerName)
        {
            if (string.IsNullOrWhiteSpace(tableName))
            {
                return tableName;
            }

            var value = tableName.Trim();
            var parts = value.Split('.')
                             .Select(p => p.Trim())
                             .Where(p => !string.IsNullOrWhiteSpace(p))
                             .ToArray();

            if (parts.Length == 0)
            {
                return value;
            }

            return string.Join(".", parts.Select(p => QuoteIdentifier(p, providerName)));
        }

        /// <summary>
        /// Wraps a name in the provider's delimiter: brackets for SQLServer, backticks for MySQL
        /// and MariaDB, and double quotes for everything else, including unknown or empty provider
        /// names. Existing brackets, double quotes or backticks are first stripped from both ends
        /// only; characters inside the name are kept as they are.
        /// </summary>
        private string QuoteIdentifier(string identifier, string providerName)
        {
            if (string.IsNullOrWhiteSpace(identifier))
            {
                return identifier;
            }

            // Stripping first stops already-quoted input from being wrapped twice, so
            // '[OrderDate]' comes out as [OrderDate], not [[OrderDate]].
            var cleanIdentifier = identifier.Trim()
                .Trim('[', ']')
                .Trim('"')
                .Trim('`');

            if (string.Equals(providerName, "SQLServer", StringComparison.OrdinalIgnoreCase))
            {
                return $"[{cleanIdentifier}]";
            }

            if (string.Equals(providerName, "MySQL", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(providerName, "MariaDB", StringComparison.OrdinalIgnoreCase))
            {
                return $"`{cleanIdentifier}`";
            }

            // SQLite / PostgreSQL / Oracle use double quotes
            return $"\"{cleanIdentifier}\"";
        }


        /// <summary>
        /// Loads a report by key from the saved-reports database, or regenerates it from the live
        /// schema when no row matches. It then executes the report with default date-range values
        /// and renders Preview. Saved provider and connection override the posted ones, and the
        /// displayed SQL keeps its date placeholders while the executed SQL has them replaced.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Preview(string reportKey, string providerName, string connectionString, string groupName)
        {
            if (string.IsNullOrWhiteSpace(reportKey))
                return Content("Missing report Id/Key.");

            // The saved reports live in a SQLite file separate from the database being reported
            // on, and this connection is not passed through NormalizeConnectionString.
            var pathManager = new PathManager();
            string dbPath = pathManager.GetSavedReportsDatabasePath();

            SavedReport? saved = null;

            // Query from the saved reports database
            using (var conn = new SqliteConnection($"Data Source={dbPath}"))
            {
                await conn.OpenAsync();

                using var cmd = conn.CreateCommand();
                // The key may be an Id, a Name or an OriginalKey. With no ORDER BY, which of
                // several matching rows LIMIT 1 returns is not defined.
                cmd.CommandText = @"
            SELECT Id, Name, Description, ReportOpportunityId, OriginalKey, SqlText,
                   ProviderName, ConnectionString, ParametersJson, IsParameterized,
                   DisplaySettingsJson, ColumnConfigsJson, DefaultOrderJson,
                   AiGenerated, EngineVersion, CreatedUtc, LastModifiedUtc,
                   LastExecutedUtc, ExecutionCount, CreatedBy, GroupName
            FROM SavedReports WHERE Id = @Value OR Name = @Value OR OriginalKey = @Value LIMIT 1;";
                cmd.Parameters.AddWithValue("@Value", reportKey);

                using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    // Columns are read by position, so this mapping follows the order of the
                    // SELECT list above, not of the table. Non-nullable reads such as Name,
                    // SqlText and EngineVersion throw on NULL, and the timestamps are parsed from
                    // their stored text.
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

            // Stored values win over posted ones, and only null falls through, so a stored empty
            // ProviderName stays empty. SQLite is the provider of last resort.
            var effectiveProvider = saved?.ProviderName ?? providerName ?? "SQLite";
            var effectiveConnection = saved?.ConnectionString ?? connectionString ?? string.Empty;

            if (string.IsNullOrWhiteSpace(effectiveConnection))
                return Content("Connection string is required for this report.");

            // For SQLite this points the connection at the demo database, even for a saved report
            // that stored another file path.
            effectiveConnection = NormalizeConnectionString(effectiveProvider, effectiveConnection);

            ReportOpportunity report;

            if (saved != null)
            {
                // Ids stored in 32-digit 'N' form parse as Guids here. Any other Id gets a fresh
                // Guid for the execution request, while the stored Id still reaches the view
                // through ViewBag.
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
                // With no saved row, candidate reports are rebuilt from the current schema, and
                // one is picked whose Key or Id text matches the request, ignoring case.
                try
                {
                    var schemaReader = ResolveSchemaReader(effectiveProvider);
                    var schema = await schemaReader.ReadSchemaAsync(effectiveConnection);

                    var opportunities = await _reportOpportunityEngine.GenerateReportOpportunitiesAsync(schema, false);
                    var found = opportunities.FirstOrDefault(r =>
                        string.Equals(r.Key, reportKey, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(r.Id.ToString(), reportKey, StringComparison.OrdinalIgnoreCase));

                    // A key that matches neither a saved row nor a live opportunity returns plain
                    // text, not the Preview view.
                    if (found == null)
                        return Content($"Report with key '{reportKey}' not found in current schema.");

                    report = found;

                    // SQL is filled in only when the regenerated report has none, and the
                    // generated template replaces the whole QueryTemplate object.
                    if (string.IsNullOrWhiteSpace(report.QueryTemplate?.SqlText))
                    {
                        var generated = await _reportSqlGenerator.GenerateSqlAsync(report);
                        report.QueryTemplate = generated;
                    }
                }
                catch (Exception ex)
                {
                    return Content("Error regenerating report: " + ex.Message);
                }
            }

            // Set first so the view gets empty lists whenever the schema read below fails.
            ViewBag.ZDateColumns = new List<string>();
            ViewBag.SummableColumns = new List<string>();

            // The schema is read again here, for saved reports too. Any failure is swallowed, so
            // the preview still runs without the column lists.
            try
            {
                if (!string.IsNullOrWhiteSpace(effectiveConnection))
                {
                    var schemaReader = ResolveSchemaReader(effectiveProvider);
                    var reportSchema = await schemaReader.ReadSchemaAsync(effectiveConnection);

                    // Date columns offered for a range are the ones IsDateColumn accepts whose
                    // names appear in the report's SQL. Amount columns are every summable column
                    // name in the schema, unqualified and deduplicated.
                    ViewBag.ZDateColumns = GetValidDateColumnsForSql(reportSchema, report.QueryTemplate?.SqlText ?? string.Empty);
                    ViewBag.SummableColumns = this.GetSummableColumns(reportSchema, effectiveProvider);
                }
            }
            catch { /* silent fallback */ }

            // '[]' stands for no stored column configuration.
            ViewBag.ColumnConfigsJson = saved?.ColumnConfigsJson ?? "[]";

            string originalSqlText = report.QueryTemplate?.SqlText ?? string.Empty;
            // Execution gets literal default dates in place of @StartDate and @EndDate, while
            // originalSqlText keeps the placeholders for display and further editing.
            string sqlForExecution = ApplyDefaultDateRangeValuesForExecution(originalSqlText);

            // No row limit is set here, unlike the 1000 used by CreateSeasonalSales.
            var executionRequest = new ReportExecutionRequest
            {
                ReportOpportunityId = report.Id,
                RowLimit = null,
                PreviewMode = true
            };

            ReportExecutionResult executionResult;
            try
            {
                // The query text is swapped on the report object itself because the executor reads
                // it from there. The finally block restores it even if execution throws, so the
                // view model's Report shows the placeholder SQL.
                if (report.QueryTemplate != null)
                    report.QueryTemplate.SqlText = sqlForExecution;

                // An exception from the executor is not caught in this action; it propagates once
                // the finally block has run.
                executionResult = await _reportPreviewExecutor.ExecutePreviewAsync(report, executionRequest, effectiveConnection);
            }
            finally
            {
                if (report.QueryTemplate != null)
                    report.QueryTemplate.SqlText = originalSqlText;
            }

            var viewModel = new ReportPreviewViewModel
            {
                Report = report,
                ExecutionResult = executionResult,
                SqlText = originalSqlText,
                ProviderName = effectiveProvider,
                ConnectionString = effectiveConnection
            };

            // CurrentSavedReportId is null when the report came from the live schema rather than
            // the saved table.
            ViewBag.ReportsName = groupName ?? string.Empty;
            ViewBag.CurrentSavedReportId = saved?.Id ?? null;
            ViewBag.DisplaySettingsJson = saved?.DisplaySettingsJson ?? "{}";
            ViewBag.ParametersJson = saved?.ParametersJson;

            return View("Preview", viewModel);
        }

        /// <summary>
        /// Unlike GetAiSalesAmountColumns, this returns bare column names merged across tables
        /// ignoring case, so two tables that each have an 'Amount' column yield one entry. The
        /// HashSet order is not sorted.
        /// </summary>
        private List<string> GetSummableColumns(DatabaseSchema schema, string providerName)
        {
            if (schema?.Tables == null)
            {
                return new List<string>();
            }

            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var table in schema.Tables)
            {
                if (table.Columns == null)
                {
                    continue;
                }

                foreach (var column in table.Columns)
                {
                    if (!IsSummableColumn(column, providerName))
                    {
                        continue;
                    }

                    result.Add(column.ColumnName);
                }
            }

            return result.ToList();
        }

        /// <summary>
        /// Decides by elimination whether a column can be totalled. Date-like names or types are
        /// rejected first, then identifier, key, code and descriptive names, then integer types
        /// unless they are named as quantities or durations. What remains counts only if its type
        /// is a decimal, money or floating type. 'Freight' typed 'money' passes every exclusion and
        /// returns true, while 'OrderID' fails at step 2.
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

            string lowerName = columnName.ToLowerInvariant();
            // Uses the same normalization as IsDateColumn, so 'Unit_Price' is tested as
            // 'unitprice'.
            string normalizedName = lowerName.Replace(" ", "").Replace("_", "").Replace("-", "");
            string rawDataType = (column.DataType ?? "").Trim().ToLowerInvariant();
            string rawFullDataType = (column.FullDataType ?? "").Trim().ToLowerInvariant();

            // Strip lengths (e.g. "numeric(10,2)" -> "numeric")
            rawDataType = Regex.Replace(rawDataType, @"\s*\(.*?\)", "").Trim();
            // The lazy pattern removes each parenthesized size, so 'numeric(10,2)' and 'decimal
            // (18, 2)' both reduce to the bare type name compared in steps 3 and 4.
            rawFullDataType = Regex.Replace(rawFullDataType, @"\s*\(.*?\)", "").Trim();

            // 1. DATES ARE NEVER SUMMABLE
            if (IsDateColumn(column) ||
                normalizedName.Contains("date") || normalizedName.Contains("time") || normalizedName.Contains("timestamp") ||
                normalizedName.Contains("created") || normalizedName.Contains("modified") || normalizedName.Contains("updated") ||
                normalizedName.Contains("birth") || normalizedName.Contains("hire") ||
                normalizedName.Contains("start") || normalizedName.Contains("end") || normalizedName.Contains("due") ||
                normalizedName.Contains("ship") || normalizedName.Contains("delivery") ||
                normalizedName.Contains("expiry") || normalizedName.Contains("expiration") || normalizedName.Contains("valid") ||
                normalizedName.Contains("posted"))
            {
                // This list is broader than the name test in IsDateColumn: 'end' matches anywhere,
                // and 'expiration' and 'posted' are added. A name such as 'Dividend' is therefore
                // never summable.
                return false;
            }

            // 2. ID / KEY / CODE COLUMNS ARE NEVER SUMMABLE
            if (IsIdColumn(column) || column.IsPrimaryKey || column.IsForeignKey || column.IsIdentity ||
                normalizedName == "id" || normalizedName.EndsWith("id") || normalizedName.Contains("identifier") ||
                normalizedName.Contains("key") || normalizedName.Contains("code") || normalizedName.Contains("status") ||
                normalizedName.Contains("type") || normalizedName.Contains("category") ||
                normalizedName.Contains("parent") || normalizedName.Contains("owner") || normalizedName.Contains("user") ||
                normalizedName.Contains("employee") || normalizedName.Contains("customer") || normalizedName.Contains("vendor") ||
                normalizedName.Contains("supplier") || normalizedName.Contains("account") ||
                normalizedName.Contains("reportsto") || normalizedName.EndsWith("to") || normalizedName.EndsWith("from") ||
                normalizedName.EndsWith("by") || normalizedName.Contains("rep") || normalizedName.Contains("manager") ||
                normalizedName.Contains("supervisor") ||
                normalizedName.Contains("name") || normalizedName.Contains("title") || normalizedName.Contains("email") ||
                normalizedName.Contains("phone") || normalizedName.Contains("fax") || normalizedName.Contains("address") ||
                normalizedName.Contains("city") || normalizedName.Contains("state") || normalizedName.Contains("country") ||
                normalizedName.Contains("postalcode") || normalizedName.Contains("zipcode") || normalizedName.Contains("zip") ||
                normalizedName.Contains("description") || normalizedName.Contains("note") || normalizedName.Contains("comment"))
            {
                // Substring matches make this step wide: a name containing 'rep', 'type', 'state'
                // or 'name', or ending in 'to', 'from' or 'by', is rejected. For example,
                // 'RepairCost' is rejected because it contains 'rep'.
                return false;
            }

            // 3. INTEGER-TYPED BUSINESS COLUMNS ARE NEVER SUMMABLE unless they are explicit business quantities/hours/minutes.
            bool isIntegerType = rawDataType == "integer" || rawDataType == "int" || rawDataType == "bigint" ||
                                   rawDataType == "smallint" || rawDataType == "tinyint" || rawDataType == "mediumint" ||
                                   rawFullDataType == "integer" || rawFullDataType == "int" || rawFullDataType == "bigint" ||
                                   rawFullDataType == "smallint" || rawFullDataType == "tinyint" || rawFullDataType == "mediumint";

            // Integer columns return here either way, so step 4 is reached only by non-integer
            // types. 'Quantity' typed int is summable; 'Discount' typed int is not.
            if (isIntegerType)
            {
                return normalizedName.Contains("quantity") || normalizedName == "qty" ||
                       normalizedName.Contains("units") ||
                       normalizedName.Contains("hours") ||
                       normalizedName.Contains("minutes") ||
                       normalizedName.Contains("seconds") ||
                       normalizedName.Contains("itemcount") ||
                       normalizedName.Contains("seatcount") ||
                       normalizedName.Contains("unitcount") ||
                       normalizedName.Contains("linecount");
            }

            // 4. ONLY TRUE MONETARY / DECIMAL TYPES
            bool isTrueMoneyOrDecimal = rawDataType is "decimal" or "numeric" or "money" or "float" or "fixed" or
                                         "smallmoney" or "real" or "double" or "number" or "double precision" or
                                         "binary_float" or "binary_double" or "dec";

            // After size stripping, the type must equal one of these names exactly, checked on
            // DataType and FullDataType separately. Text, bit or boolean columns therefore return
            // false here.
            bool isTrueMoneyOrDecimalFull = rawFullDataType is "decimal" or "numeric" or "money" or "float" or "fixed" or
                                             "smallmoney" or "real" or "double" or "number" or "double precision" or
                                             "binary_float" or "binary_double" or "dec";

            return isTrueMoneyOrDecimal || isTrueMoneyOrDecimalFull;
        }

        /// <summary>
        /// Treats a column as an identifier when it is a primary key or its normalized name is 'id'
        /// or ends in 'id'; the suffix test also catches names such as 'Paid'. A null column
        /// throws, but IsSummableColumn has already excluded null.
        /// </summary>
        private bool IsIdColumn(ColumnSchema column)
        {
            if (column.IsPrimaryKey)
            {
                return true;
            }

            var columnName = (column.ColumnName ?? "").Trim().ToLowerInvariant();
            var normalized = columnName.Replace("_", "").Replace("-", "").Replace(" ", "");

            return normalized == "id" || normalized.EndsWith("id");
        }

        // Replaces the date-range placeholders with the default range
        // (1800-01-01 through the end of today).
        private static string ApplyDefaultDateRangeValuesForExecution(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
            {
                return sql;
            }

            const string defaultStart = "'1800-01-01 00:00:00'";
            // Uses the server's local date, not UTC, so the default end is 23:59:59 of the
            // server's current day.
            string defaultEnd = $"'{DateTime.Now.ToString("yyyy-MM-dd")} 23:59:59'";

            // A plain, case-insensitive text replacement: every occurrence of @StartDate or
            // @EndDate becomes a quoted date literal, so the query runs with no date parameters
            // bound.
            return sql
                .Replace("@StartDate", defaultStart, StringComparison.OrdinalIgnoreCase)
                .Replace("@EndDate", defaultEnd, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Stores a report posted by the client using the shared insert statement from
        /// SavedReportsController. Only Name and SqlText are required, and the outcome is returned
        /// as JSON with the saved Id.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> SaveReport(SavedReport savedReport)
        {
            if (savedReport == null ||
                string.IsNullOrWhiteSpace(savedReport.Name) ||
                string.IsNullOrWhiteSpace(savedReport.SqlText))
            {
                return Json(new { success = false, message = "Invalid report data." });
            }

            var pathManager = new PathManager();
            string dbPath = pathManager.GetSavedReportsDatabasePath();
            string connectionString = $"Data Source={dbPath}";

            using var connection = new SqliteConnection(connectionString);
            await connection.OpenAsync();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = SavedReportsController.SaveReportSql;

            // Ids are stored in the form SavedReportsController looks them up by.
            savedReport.Id = SavedReportsController.NormalizeReportId(savedReport.Id) ?? Guid.NewGuid().ToString("N");
            // When NormalizeReportId yields null, a new 32-digit Guid without hyphens is used. The
            // Id is echoed back as savedId so the client can refer to the same row later.
            cmd.Parameters.AddWithValue("@Id", savedReport.Id);
            cmd.Parameters.AddWithValue("@Name", savedReport.Name);
            // Optional fields are sent as DBNull.Value, so the column receives SQL NULL instead of
            // a parameter with a null value.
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
            // A missing EngineVersion defaults to 1.0.0, the same value the table definition and
            // SaveSeasonalSalesReport use.
            cmd.Parameters.AddWithValue("@EngineVersion", savedReport.EngineVersion ?? "1.0.0");
            cmd.Parameters.AddWithValue("@GroupName", (object?)savedReport.GroupName ?? DBNull.Value);

            await cmd.ExecuteNonQueryAsync();

            return Json(new { success = true, savedId = savedReport.Id, message = "Report saved successfully to SavedReports.aibd" });
        }

        /// <summary>
        /// Fills the demo connection strings that Index and the error branches of Generate put in
        /// ViewBag. Only SQLite gets a value, built from the demo database path; the others are set
        /// to empty strings so every entry exists.
        /// </summary>
        private void PopulateDemoConnectionStrings()
        {
            var sqliteDemoPath = _demoDatabaseInitializer.EnsureDemoDatabaseExists();

            ViewBag.SqlServerDemoConnectionString = string.Empty;
            ViewBag.SqliteDemoConnectionString = $"Data Source={sqliteDemoPath};";
            ViewBag.OracleDemoConnectionString = string.Empty;
            ViewBag.MySqlDemoConnectionString = string.Empty;
            ViewBag.MariaDbDemoConnectionString = string.Empty;
            ViewBag.PostgreSQLDemoConnectionString = string.Empty;
            ViewBag.SqliteDemoDatabasePath = sqliteDemoPath;
        }

        /// <summary>
        /// Maps a provider name to a schema reader, ignoring case. Null, empty or unknown names
        /// throw NotSupportedException, which every caller in this controller catches.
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
                return new OracleSchemaReader();

            if (string.Equals(providerName, "MySQL", StringComparison.OrdinalIgnoreCase))
                return new MySQLSchemaReader();

            if (string.Equals(providerName, "MariaDB", StringComparison.OrdinalIgnoreCase))
                return new MariaDBSchemaReader();

            if (string.Equals(providerName, "PostgreSQL", StringComparison.OrdinalIgnoreCase))
                return new PostgreSQLSchemaReader();

            throw new NotSupportedException($"Provider '{providerName}' is not supported.");
        }

        /// <summary>
        /// For SQLite only, forces the Data Source to the demo database path and keeps the other
        /// keys, so 'Data Source=sales.db;Cache=Shared' becomes the demo path followed by
        /// ';Cache=Shared'. A blank string, or one without the exact text 'Data Source=', becomes
        /// Data Source set to the demo path. Other providers get the string back unchanged.
        /// providerName must not be null.
        /// </summary>
        private string NormalizeConnectionString(string providerName, string cs)
        {
            if (!providerName.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
                return cs;

            var targetPath = _demoDatabaseInitializer.EnsureDemoDatabaseExists();

            if (string.IsNullOrWhiteSpace(cs) || !cs.Contains("Data Source=", StringComparison.OrdinalIgnoreCase))
                return $"Data Source={targetPath};";

            // Only the first 'Data Source=' is rewritten; its value runs to the next semicolon, or
            // to the end when there is none.
            int keyIndex = cs.IndexOf("Data Source=", StringComparison.OrdinalIgnoreCase);
            if (keyIndex >= 0)
            {
                int valueEnd = cs.IndexOf(';', keyIndex);
                return ReplaceDataSource(cs, keyIndex, valueEnd, targetPath);
            }

            return cs;
        }

        /// <summary>
        /// Lets the client restore a saved group by name: it returns the provider and connection
        /// string of one row in that group as JSON. Matching uses SQLite's default comparison,
        /// which is case-sensitive for text, and with no ORDER BY any row of the group may be
        /// chosen.
        /// </summary>
        [HttpGet]
        public IActionResult GetSavedReportGroup(string savedGroupId)
        {
            if (string.IsNullOrWhiteSpace(savedGroupId))
            {
                return Json(new { success = false, message = "Saved Group ID is required." });
            }

            var pathManager = new PathManager();
            string dbPath = pathManager.GetSavedReportsDatabasePath();

            using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath}");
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
                // DBNull values print as empty strings, and the requested name is echoed back as
                // reportsName.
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
        /// Creates SavedReports with every column this controller reads or writes, plus
        /// TotalsConfigJson, PageLength, ShowTotalsRow and ShowLegend. IF NOT EXISTS leaves an
        /// existing table as it is, so an older table gains the four later columns only through the
        /// column-adding action further down.
        /// </summary>
        [HttpGet]
        public IActionResult CreateSavedReportsTable()
        {
            string connectionString = $"Data Source={new PathManager().GetSavedReportsDatabasePath()};";

            using var conn = new SqliteConnection(connectionString);
            conn.Open();

            using var cmd = conn.CreateCommand();
            // Timestamps default to SQLite's CURRENT_TIMESTAMP, a UTC text value that Preview
            // later reads back with DateTime.Parse.
            cmd.CommandText = @"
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

            cmd.ExecuteNonQuery();

            return Content("✅ SavedReports table recreated with ALL columns (including TotalsConfigJson, PageLength, etc.).<br><br>Go back to /Reports/Viewer and test 'Enable Date Range'.");
        }
        /// <summary>
        /// Splices a new Data Source value into the string. It keeps everything before keyIndex,
        /// writes the new key and value, then resumes at valueEndIndex, the semicolon itself, so
        /// the separator survives. For 'Mode=ReadOnly;Data Source=a.db;Cache=Shared', keyIndex is
        /// 14 and the semicolon is at 30, which keeps 'Mode=ReadOnly;' and ';Cache=Shared'. A
        /// negative valueEndIndex drops everything after the key.
        /// </summary>
        private string ReplaceDataSource(string connectionString, int keyIndex, int valueEndIndex, string newDataSourceValue)
        {
            var keyString = "Data Source=" + newDataSourceValue;

            return valueEndIndex >= 0
                ? connectionString.Substring(0, keyIndex) + keyString + connectionString.Substring(valueEndIndex)
                : connectionString.Substring(0, keyIndex) + keyString;
        }

        /// <summary>
        /// Lists the saved reports of the requested group together with reports that have no group
        /// (NULL or empty), sorted by name, and renders the shared report viewer page. The group
        /// defaults to 'Default'.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Viewer(string groupName = "Default")
        {
            var pathManager = new PathManager();
            string dbPath = pathManager.GetSavedReportsDatabasePath();
            string connectionString = $"Data Source={dbPath}";

            var reports = new List<ReportListItem>();

            using (var connection = new SqliteConnection(connectionString))
            {
                await connection.OpenAsync();

                using var cmd = connection.CreateCommand();
                cmd.CommandText = @"
                    SELECT Id, Name
                    FROM SavedReports
                    WHERE (GroupName = @group OR GroupName IS NULL OR GroupName = '')
                    ORDER BY Name";
                cmd.Parameters.AddWithValue("@group", groupName);

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    reports.Add(new ReportListItem
                    {
                        Id = reader.GetString(0),
                        Name = reader.GetString(1)
                    });
                }
            }

            var viewModel = new ReportViewerModel
            {
                GroupName = groupName,
                Reports = reports
            };

            return View("~/Views/Shared/ReportViewer.cshtml", viewModel);
        }

        /// <summary>
        /// Sends the browser to the Viewer action of the ReportViewer controller with the report
        /// Id; nothing is loaded here.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> LoadSavedReport(string reportId)
        {
            var pathManager = new PathManager();
            string dbPath = pathManager.GetSavedReportsDatabasePath();

            // Delegate to the ReportViewer controller.
            return RedirectToAction("Viewer", "ReportViewer", new { reportId = reportId });
        }

        /// <summary>
        /// Increments ExecutionCount and stamps LastExecutedUtc with SQLite's UTC CURRENT_TIMESTAMP
        /// for one report. The caller supplies the saved-reports connection string, and an unknown
        /// Id changes no rows and raises no error.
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

        // ==================== ONE-TIME FIX ACTION ====================
        [HttpGet]
        public async Task<IActionResult> ForceUpdateConnectionStrings()
        {
            // Reports without connection data get the shipped SQLite demo, a database that exists.
            string realProvider = "SQLite";
            // Builds the demo connection string in the same form PopulateDemoConnectionStrings
            // offers, with a trailing semicolon.
            string realConnectionString = $"Data Source={_demoDatabaseInitializer.EnsureDemoDatabaseExists()};";

            var pathManager = new PathManager();
            string dbPath = pathManager.GetSavedReportsDatabasePath();

            int updated = 0;
            using (var conn = new SqliteConnection($"Data Source={dbPath}"))
            {
                await conn.OpenAsync();

                using var cmd = conn.CreateCommand();
                // A row missing either value gets both replaced, so a report with a provider but
                // no connection string is switched to SQLite and the demo database.
                cmd.CommandText = @"
            UPDATE SavedReports 
            SET ProviderName = @Provider, 
                ConnectionString = @Connection
            WHERE ProviderName IS NULL OR ProviderName = '' 
               OR ConnectionString IS NULL OR ConnectionString = '';";

                cmd.Parameters.AddWithValue("@Provider", realProvider);
                cmd.Parameters.AddWithValue("@Connection", realConnectionString);

                // The page reports the number of rows changed; a second run finds none and reports
                // 0.
                updated = await cmd.ExecuteNonQueryAsync();
            }

            return Content($@"
        <h2>✅ Connection strings forced into all saved reports!</h2>
        <p>Updated <strong>{updated}</strong> rows.</p>
        <p><a href='/Reports/Viewer'>→ Go to Report Viewer and test Preview now</a></p>
        <p><small>You can delete this action after it works.</small></p>
    ");
        }



        /// <summary>
        /// Adds the four later columns to an existing SavedReports table one by one, each only if
        /// it is absent, so running it again adds nothing and reports 0.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> FixSavedReportsTableSchema()
        {
            var pathManager = new PathManager();
            string dbPath = pathManager.GetSavedReportsDatabasePath();
            string connectionString = $"Data Source={dbPath}";

            int columnsAdded = 0;

            using (var conn = new SqliteConnection(connectionString))
            {
                await conn.OpenAsync();

                // Local helper function to check if column exists
                async Task<bool> ColumnExists(string columnName)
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

                // === TotalsConfigJson ===
                if (!await ColumnExists("TotalsConfigJson"))
                {
                    using var cmd = conn.CreateCommand();
                    // SQLite's ADD COLUMN appends at the end of the table, and existing rows read
                    // NULL or the declared default, such as 50 for PageLength.
                    cmd.CommandText = "ALTER TABLE SavedReports ADD COLUMN TotalsConfigJson TEXT;";
                    await cmd.ExecuteNonQueryAsync();
                    columnsAdded++;
                }

                // === PageLength ===
                if (!await ColumnExists("PageLength"))
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "ALTER TABLE SavedReports ADD COLUMN PageLength INTEGER DEFAULT 50;";
                    await cmd.ExecuteNonQueryAsync();
                    columnsAdded++;
                }

                // === ShowTotalsRow ===
                if (!await ColumnExists("ShowTotalsRow"))
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "ALTER TABLE SavedReports ADD COLUMN ShowTotalsRow INTEGER DEFAULT 0;";
                    await cmd.ExecuteNonQueryAsync();
                    columnsAdded++;
                }

                // === ShowLegend ===
                if (!await ColumnExists("ShowLegend"))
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


        // ==================== ONE-TIME FIX ACTION ====================
        [HttpGet]
        public async Task<IActionResult> FixMissingConnectionStrings(string? providerName, string? connectionString)
        {
            // Performs the same bulk update as ForceUpdateConnectionStrings, but with values from
            // the query string. Both must be non-blank, and they are stored exactly as given,
            // without NormalizeConnectionString.
            if (string.IsNullOrWhiteSpace(providerName) || string.IsNullOrWhiteSpace(connectionString))
            {
                return Content("❌ Provide ?providerName=SQLServer&connectionString=your-full-cs-here in the URL");
            }

            var pathManager = new PathManager();
            string dbPath = pathManager.GetSavedReportsDatabasePath();
            string connectionStringSaved = $"Data Source={dbPath}";

            using var conn = new SqliteConnection(connectionStringSaved);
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
        /// Offers date-range candidates: every IsDateColumn column, from any table, whose
        /// normalized name occurs in the normalized SQL. Both sides pass through
        /// NormalizeColumnName so like is compared with like. The test is substring containment,
        /// not a word match, and results are bare names deduplicated ignoring case.
        /// </summary>
        private List<string> GetValidDateColumnsForSql(DatabaseSchema schema, string sql)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var sqlUpper = NormalizeColumnName(sql);
            if (schema?.Tables == null || string.IsNullOrWhiteSpace(sqlUpper))
                return result.ToList();

            foreach (var table in schema.Tables)
            {
                if (table.Columns == null) continue;

                foreach (var col in table.Columns)
                {
                    if (!IsDateColumn(col)) continue;
                    if (string.IsNullOrWhiteSpace(col.ColumnName)) continue;

                    string colNormalized = NormalizeColumnName(col.ColumnName);

                    // The column name appears somewhere in the SQL
                    if (!string.IsNullOrWhiteSpace(colNormalized) && sqlUpper.Contains(colNormalized))
                    {
                        result.Add(col.ColumnName);
                    }
                }
            }

            return result.ToList();
        }

        private string AddDateRangeFilter(string originalSql, string dateColumn, bool enableDateRange, string providerName)
        {
            if (!enableDateRange || string.IsNullOrWhiteSpace(dateColumn) || string.IsNullOrWhiteSpace(originalSql))
            {
                return originalSql.Trim().TrimEnd(';').Trim();
            }

            // Trailing semicolons are removed first, so a clause appended at the end does not land
            // after the statement terminator.
            string sql = originalSql.Trim().TrimEnd(';').TrimEnd();
            string upperSql = sql.ToUpperInvariant();

            // Find insert position (after WHERE, before GROUP BY / HAVING / ORDER BY, or at end)
            int whereIndex = upperSql.LastIndexOf(" WHERE ");
            // LastIndexOf picks the last occurrence, so when the SQL has a subquery the clause
            // nearest the end is used. Keywords are recognised only after upper-casing and only
            // with a single space on each side.
            int groupByIndex = upperSql.LastIndexOf(" GROUP BY ");
            int orderByIndex = upperSql.LastIndexOf(" ORDER BY ");
            int havingIndex = upperSql.LastIndexOf(" HAVING ");

            int insertPos = sql.Length;
            // whereIndex + 7 is just past ' WHERE ', the start of the existing condition. Without
            // a WHERE, the new clause goes before GROUP BY, otherwise before HAVING, otherwise
            // before ORDER BY, otherwise at the end.
            if (whereIndex >= 0) insertPos = whereIndex + 7;
            else if (groupByIndex >= 0) insertPos = groupByIndex;
            else if (havingIndex >= 0) insertPos = havingIndex;
            else if (orderByIndex >= 0) insertPos = orderByIndex;

            // dateColumn should be a bare column name; a dotted value is quoted as one identifier,
            // giving [t.OrderDate] for SQLServer.
            string rangeCondition = $"{QuoteIdentifier(dateColumn, providerName)} BETWEEN @StartDate AND @EndDate";

            if (whereIndex >= 0)
            {
                // The existing condition is wrapped in parentheses, so an OR in it cannot bypass
                // the date range.
                int whereEnd = new[] { groupByIndex, havingIndex, orderByIndex }.Where(i => i > whereIndex).DefaultIfEmpty(sql.Length).Min();
                // The closing parenthesis goes in first, at whereEnd, which lies after insertPos,
                // so the earlier index stays valid. On SQLServer with column D, 'SELECT * FROM T
                // WHERE a = 1 OR b = 2 ORDER BY x' becomes 'SELECT * FROM T WHERE [D] BETWEEN
                // @StartDate AND @EndDate AND (a = 1 OR b = 2) ORDER BY x'.
                sql = sql.Insert(whereEnd, ")").Insert(insertPos, rangeCondition + " AND (");
            }
            else
            {
                // The leading space is needed because insertPos points at the space before the
                // next clause, or at the end of the text. 'SELECT * FROM T ORDER BY x' becomes
                // 'SELECT * FROM T WHERE [D] BETWEEN @StartDate AND @EndDate ORDER BY x'.
                sql = sql.Insert(insertPos, " WHERE " + rangeCondition);
            }

            return sql;
        }


        /// <summary>
        /// Returns the rewritten SQL as JSON without storing it; saving the result is left to the
        /// caller.
        /// </summary>
        [HttpPost]
        public IActionResult UpdateSqlWithDateRange(string sqlText, string dateColumn, bool enableDateRange, string? currentSavedReportId, string providerName)
        {
            if (string.IsNullOrWhiteSpace(sqlText))
            {
                return Json(new { success = false, message = "No SQL provided" });
            }

            string updatedSql = this.AddDateRangeFilter(sqlText, dateColumn, enableDateRange, providerName);

            return Json(new
            {
                success = true,
                sqlText = updatedSql,
                message = enableDateRange ? $"✅ Date range added on {dateColumn}" : "✅ Date range removed"
            });
        }

        /// <summary>
        /// Upserts the seasonal report into SavedReports, keyed by group name plus a fixed
        /// OriginalKey. Through this action each group holds at most one such report, and saving
        /// again overwrites it, name included. The sales mapping goes into ParametersJson and the
        /// description; those three fields are not required.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> SaveSeasonalSalesReport(
    string groupName,
    string reportName,
    string providerName,
    string connectionString,
    string sqlText,
    string salesTable,
    string salesDateColumn,
    string salesAmountColumn)
        {
            string normalizedGroupName = (groupName ?? string.Empty).Trim();
            string normalizedReportName = (reportName ?? string.Empty).Trim();
            string normalizedProviderName = (providerName ?? string.Empty).Trim();
            string normalizedConnectionString = (connectionString ?? string.Empty).Trim();
            string normalizedSqlText = (sqlText ?? string.Empty).Trim();
            string normalizedSalesTable = (salesTable ?? string.Empty).Trim();
            string normalizedSalesDateColumn = (salesDateColumn ?? string.Empty).Trim();
            string normalizedSalesAmountColumn = (salesAmountColumn ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(normalizedGroupName))
            {
                return Json(new { success = false, message = "Report Group Name is required." });
            }

            if (string.IsNullOrWhiteSpace(normalizedReportName))
            {
                return Json(new { success = false, message = "Report Name is required." });
            }

            if (string.IsNullOrWhiteSpace(normalizedProviderName))
            {
                return Json(new { success = false, message = "Provider Name is required." });
            }

            if (string.IsNullOrWhiteSpace(normalizedConnectionString))
            {
                return Json(new { success = false, message = "Connection String is required." });
            }

            if (string.IsNullOrWhiteSpace(normalizedSqlText))
            {
                return Json(new { success = false, message = "SQL text is required." });
            }

            try
            {
                var pathManager = new PathManager();
                string dbPath = pathManager.GetSavedReportsDatabasePath();

                const string originalKey = "AiInsights.SeasonalSalesTurningPoints";
                string description = $"Ai Insight report generated from {normalizedSalesTable} using {normalizedSalesDateColumn} and {normalizedSalesAmountColumn}.";
                // ParametersJson records how the report was built; System.Text.Json writes the
                // property names as declared, such as SalesTable.
                string parametersJson = System.Text.Json.JsonSerializer.Serialize(new
                {
                    Type = "AiInsight",
                    ReportKey = "SeasonalSalesTurningPoints",
                    ReportName = "SeasonalSalesTurningPoints",
                    Engine = "SalesSignalEngine",
                    SummaryView = "Monthly",
                    SalesTable = normalizedSalesTable,
                    SalesDateColumn = normalizedSalesDateColumn,
                    SalesAmountColumn = normalizedSalesAmountColumn
                });

                using var connection = new SqliteConnection($"Data Source={dbPath}");
                await connection.OpenAsync();

                string savedReportId = string.Empty;

                using (var findCmd = connection.CreateCommand())
                {
                    findCmd.CommandText = @"
        SELECT Id
        FROM SavedReports
        WHERE GroupName = @GroupName
          AND OriginalKey = @OriginalKey
        LIMIT 1;";
                    findCmd.Parameters.AddWithValue("@GroupName", normalizedGroupName);
                    findCmd.Parameters.AddWithValue("@OriginalKey", originalKey);

                    // ExecuteScalar returns null when no row matches, which leaves the Id empty
                    // and leads to the insert path.
                    var existingId = await findCmd.ExecuteScalarAsync();
                    savedReportId = existingId != null ? existingId.ToString() : string.Empty;
                }

                // UPDATE existing Ai Insight in same Report Group
                if (!string.IsNullOrWhiteSpace(savedReportId))
                {
                    using (var findCmd = connection.CreateCommand())
                    {
                        findCmd.CommandText = @"
        UPDATE SavedReports
        SET Name = @Name,
            Description = @Description,
            ReportOpportunityId = @ReportOpportunityId,
            OriginalKey = @OriginalKey,
            SqlText = @SqlText,
            ProviderName = @ProviderName,
            ConnectionString = @ConnectionString,
            ParametersJson = @ParametersJson,
            IsParameterized = @IsParameterized,
            DisplaySettingsJson = @DisplaySettingsJson,
            ColumnConfigsJson = @ColumnConfigsJson,
            DefaultOrderJson = @DefaultOrderJson,
            AiGenerated = @AiGenerated,
            EngineVersion = @EngineVersion,
            LastModifiedUtc = CURRENT_TIMESTAMP,
            GroupName = @GroupName
        WHERE Id = @Id;";
                        findCmd.Parameters.AddWithValue("@Id", savedReportId);
                        findCmd.Parameters.AddWithValue("@Name", normalizedReportName);
                        findCmd.Parameters.AddWithValue("@Description", description);
                        // ReportOpportunityId is set to the saved row's own Id, in both the update
                        // and the insert.
                        findCmd.Parameters.AddWithValue("@ReportOpportunityId", savedReportId);
                        findCmd.Parameters.AddWithValue("@OriginalKey", originalKey);
                        findCmd.Parameters.AddWithValue("@SqlText", normalizedSqlText);
                        findCmd.Parameters.AddWithValue("@ProviderName", normalizedProviderName);
                        findCmd.Parameters.AddWithValue("@ConnectionString", normalizedConnectionString);
                        findCmd.Parameters.AddWithValue("@ParametersJson", parametersJson);
                        findCmd.Parameters.AddWithValue("@IsParameterized", 0);
                        // The update resets display settings, column configs and default order to
                        // empty JSON, replacing whatever the stored row held; CreatedUtc is left
                        // as it was.
                        findCmd.Parameters.AddWithValue("@DisplaySettingsJson", "{}");
                        findCmd.Parameters.AddWithValue("@ColumnConfigsJson", "[]");
                        findCmd.Parameters.AddWithValue("@DefaultOrderJson", "[]");
                        findCmd.Parameters.AddWithValue("@AiGenerated", 1);
                        findCmd.Parameters.AddWithValue("@EngineVersion", "1.0.0");
                        findCmd.Parameters.AddWithValue("@GroupName", normalizedGroupName);

                        await findCmd.ExecuteNonQueryAsync();
                    }

                    return Json(new
                    {
                        success = true,
                        savedId = savedReportId,
                        groupName = normalizedGroupName,
                        reportName = normalizedReportName,
                        message = $"Updated '{normalizedReportName}' in Report Group '{normalizedGroupName}'."
                    });
                }

                // INSERT (no matching record found in target group)
                savedReportId = Guid.NewGuid().ToString("N");

                // The insert leaves CreatedUtc, LastModifiedUtc and ExecutionCount to the table
                // defaults.
                using (var findCmd = connection.CreateCommand())
                {
                    findCmd.CommandText = @"
        INSERT INTO SavedReports
        (Id, Name, Description, ReportOpportunityId, OriginalKey, SqlText, ProviderName,
         ConnectionString, ParametersJson, IsParameterized, DisplaySettingsJson,
         ColumnConfigsJson, DefaultOrderJson, AiGenerated, EngineVersion, GroupName)
        VALUES
        (@Id, @Name, @Description, @ReportOpportunityId, @OriginalKey, @SqlText, @ProviderName,
         @ConnectionString, @ParametersJson, @IsParameterized, @DisplaySettingsJson,
         @ColumnConfigsJson, @DefaultOrderJson, @AiGenerated, @EngineVersion, @GroupName);";
                    findCmd.Parameters.AddWithValue("@Id", savedReportId);
                    findCmd.Parameters.AddWithValue("@Name", normalizedReportName);
                    findCmd.Parameters.AddWithValue("@Description", description);
                    findCmd.Parameters.AddWithValue("@ReportOpportunityId", savedReportId);
                    findCmd.Parameters.AddWithValue("@OriginalKey", originalKey);
                    findCmd.Parameters.AddWithValue("@SqlText", normalizedSqlText);
                    findCmd.Parameters.AddWithValue("@ProviderName", normalizedProviderName);
                    findCmd.Parameters.AddWithValue("@ConnectionString", normalizedConnectionString);
                    findCmd.Parameters.AddWithValue("@ParametersJson", parametersJson);
                    findCmd.Parameters.AddWithValue("@IsParameterized", 0);
                    findCmd.Parameters.AddWithValue("@DisplaySettingsJson", "{}");
                    findCmd.Parameters.AddWithValue("@ColumnConfigsJson", "[]");
                    findCmd.Parameters.AddWithValue("@DefaultOrderJson", "[]");
                    findCmd.Parameters.AddWithValue("@AiGenerated", 1);
                    findCmd.Parameters.AddWithValue("@EngineVersion", "1.0.0");
                    findCmd.Parameters.AddWithValue("@GroupName", normalizedGroupName);

                    await findCmd.ExecuteNonQueryAsync();
                }

                return Json(new
                {
                    success = true,
                    savedId = savedReportId,
                    groupName = normalizedGroupName,
                    reportName = normalizedReportName,
                    message = $"Saved '{normalizedReportName}' to Report Group '{normalizedGroupName}'."
                });
            }
            catch (Exception ex)
            {
                // A failure anywhere in opening, lookup or writing comes back as JSON with success
                // false instead of an error page.
                return Json(new { success = false, message = "Save failed: " + ex.Message });
            }
        }
    }
}
