/*
 * Turns a ReportOpportunity into a SQL Server query template by asking a local language model for
 * T-SQL. When the model is not configured, or anything inside the generation step throws, it falls
 * back to the rule-based ReportSqlGenerator. GenerateSqlAsync builds two prompt sections from the
 * opportunity: a pseudo CREATE TABLE schema with join hints, and a request listing name, purpose,
 * filtered metrics and dimensions. It then asks the alias service for display names of the
 * distinct column names. The model's reply is stripped of markdown fences and of TOP, LIMIT,
 * OFFSET and FETCH clauses, then wrapped with the provider name, a parameterization flag and
 * bracketed table names.
 */
using PeltaVel.AI.Interfaces;   // Ensure IFieldAliasService is accessible
using PeltaVel.Reporting.Interfaces;
using PeltaVel.Reporting.Models;
using System.Text;
using System.Text.RegularExpressions;

namespace PeltaVel.Reporting.Services
{
    /// <summary>
    /// Implements IReportSqlGenerator. Both injected services are required and held in readonly
    /// fields, so each call works only from its argument.
    /// </summary>
    public class AiReportSqlServerGenerator : IReportSqlGenerator
    {
        /// <summary>
        /// Model client; its IsConfigured flag chooses between the AI path and the basic generator.
        /// </summary>
        private readonly ILocalLlmService _llmService;
        /// <summary>
        /// Maps physical column names to the display names listed in the prompt's alias section.
        /// </summary>
        private readonly IFieldAliasService _fieldAliasService;

        public AiReportSqlServerGenerator(ILocalLlmService llmService, IFieldAliasService fieldAliasService)
        {
            // Null dependencies fail at construction rather than at the first report.
            _llmService = llmService ?? throw new ArgumentNullException(nameof(llmService));
            _fieldAliasService = fieldAliasService ?? throw new ArgumentNullException(nameof(fieldAliasService));
        }

        public async Task<QueryTemplateDefinition> GenerateSqlAsync(ReportOpportunity reportOpportunity)
        {
            if (reportOpportunity == null)
                throw new ArgumentNullException(nameof(reportOpportunity));

            // When the model is unavailable, the basic generator's result is returned unchanged
            // with no note added, unlike the failure path below.
            if (!_llmService.IsConfigured)
            {
                var fallback = new ReportSqlGenerator();
                return await fallback.GenerateSqlAsync(reportOpportunity);
            }

            // Both sections are built before the try block, so an exception raised while building
            // them reaches the caller instead of triggering the fallback.
            var schemaSummary = BuildSchemaSummary(reportOpportunity);
            var reportRequest = BuildReportRequest(reportOpportunity);

            try
            {
                // Awaited inside the try block, so an exception from the alias service, or a null
                // answer, falls back like any other failure.
                var friendlyAliases = await GetFriendlyColumnAliases(reportOpportunity);

                // The schema, request and alias sections are spliced in verbatim, and each alias
                // becomes one line such as UnitPrice → Unit Price. Many of the rules overlap with
                // the name and type checks in IsSafeMetric, which has already removed unsafe
                // metrics from the request section.
                var prompt = $"""
You are an expert SQL Server T-SQL developer specialized in business intelligence and reporting.

Database provider: SQLServer (Microsoft SQL Server)

=== DATABASE SCHEMA ===
{schemaSummary}

=== REPORT REQUEST ===
{reportRequest}

=== FRIENDLY COLUMN ALIASES (use these in SELECT AS clauses where appropriate) ===
{string.Join("\n", friendlyAliases.Select(kvp => $"{kvp.Key} → {kvp.Value}"))}

=== STRICT REQUIREMENTS - FOLLOW EXACTLY ===
- Return ONLY the complete, valid SQL Server T-SQL query. No explanations, no markdown, no code fences, no extra text.
- Start with exactly one comment line: -- Report: [short description of the report]
- Use square brackets [ ] around EVERY identifier: tables, columns, schemas, aliases. Example: [dbo].[TableName], [ColumnName].
- Return EVERY record in the result set. Do NOT add TOP, LIMIT, OFFSET, FETCH, or ANY row-limiting clause whatsoever.
- Use proper SQL Server T-SQL syntax only: no LIMIT, no double quotes for identifiers, no backticks, and no MySQL/PostgreSQL-specific features.
- Use explicit column names only. NEVER use SELECT *.
- For aggregations, use GROUP BY correctly and alias aggregate columns properly.
- NEVER aggregate, SUM, AVG, MIN, or MAX any date, time, datetime, datetime2, datetimeoffset, smalldatetime, timestamp, or interval-style column.
- NEVER aggregate any column whose name contains Date, Time, Timestamp, Created, Modified, Updated, Birth, Hire, Start, End, Due, Ship, Delivery, Expiry, Expiration, Valid, or Posted.
- NEVER aggregate ID columns, primary keys, foreign keys, identity columns, CustomerId, InvoiceId, OrderId, EmployeeId, SupportRepId, ReportsTo, or any column ending in Id.
- NEVER aggregate system/audit/log columns such as CreatedBy, CreatedUtc, ModifiedBy, ModifiedUtc, UpdatedBy, UpdatedUtc, RowVersion, Timestamp, Guid, Uuid, Hash, Token, Key, Code, Status, Type, Category, Name, Title, Email, Phone, Fax, Address, City, State, Country, PostalCode, Zip, Description, Notes, or Comments.
- Only SUM true business amount/quantity columns such as Total, Amount, Subtotal, Tax, Freight, Price, UnitPrice, Cost, Revenue, Sales, Balance, Payment, Deposit, Debit, Credit, Quantity, Qty, Units, Hours, Rate, Weight, or Volume.
- If a column looks numeric but represents an ID, relationship, date/time, audit value, status/code/type/category, or descriptive attribute, do NOT aggregate it.
- If no safe business numeric metric exists, use COUNT(*) AS [Record Count] only.
- Use COALESCE for NULL handling when it improves readability, but do not wrap date/time columns in numeric expressions.
- Add spaces around operators: =, >, <, >=, <=, <>, AND, OR, etc.
- Make the query safe, performant, and executable on SQL Server.

Generate the SQL now:
""";

                // The request caps the reply at 1024 output tokens.
                var result = await _llmService.CompleteAsync(prompt, maxOutputTokens: 1024);

                var sql = result.Trim();
                // For a reply like ```sql, newline, SELECT ..., newline, ```, this check removes
                // the 6-character opener. The next check is skipped because the rest starts with a
                // newline, and the third drops the closing fence. A bare ``` opener is handled by
                // the second check alone, and the opener match ignores case, so ```SQL is removed
                // too.
                if (sql.StartsWith("```sql", StringComparison.OrdinalIgnoreCase))
                    sql = sql.Substring(6);
                if (sql.StartsWith("```", StringComparison.OrdinalIgnoreCase))
                    sql = sql.Substring(3);
                if (sql.EndsWith("```"))
                    sql = sql.Substring(0, sql.Length - 3);
                // Trims again to drop the newlines left by the removed fences before the row-limit
                // patterns run.
                sql = sql.Trim();
                sql = RemoveRowLimitClauses(sql);

                // Writes the final query to standard output on every successful generation.
                Console.WriteLine("=== GENERATED SQL SERVER SQL ===\n" + sql);

                // IsParameterized reflects only whether any filters exist; the SQL text is not
                // inspected for parameters. ReferencedObjects lists every table in the opportunity
                // in bracketed form, whether or not the model used it.
                return new QueryTemplateDefinition
                {
                    SqlText = sql,
                    ProviderName = "SQLServer",
                    IsParameterized = reportOpportunity.Filters.Any(),
                    ReferencedObjects = reportOpportunity.Tables.Select(t => BuildFullTableName(t)).ToList(),
                    Notes = "AI-generated by Phi-4-mini (SQL Server mode)"
                };
            }
            catch (Exception ex)
            {
                // Logs the message, builds the basic generator's result and appends a suffix to
                // its Notes marking it as a fallback. An exception from the basic generator itself
                // propagates to the caller.
                Console.WriteLine($"AI SQL generation failed: {ex.Message}");
                var fallback = new ReportSqlGenerator();
                var result = await fallback.GenerateSqlAsync(reportOpportunity);
                result.Notes += " (AI failed - using basic generator)";
                return result;
            }
        }

        /// <summary>
        /// Builds pseudo-DDL for the prompt: one CREATE TABLE block per table that has at least one
        /// column in report.Columns, in Tables order. Columns are matched by (schema, table) with a
        /// null schema read as empty, so a column whose SchemaName is null pairs with a table whose
        /// SchemaName is "". Tables with no matching columns are left out entirely.
        /// </summary>
        private string BuildSchemaSummary(ReportOpportunity report)
        {
            var sb = new StringBuilder();
            var columnsByTable = report.Columns
                .GroupBy(c => (c.SchemaName ?? "", c.TableName))
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var table in report.Tables)
            {
                var key = (table.SchemaName ?? "", table.TableName);
                if (columnsByTable.TryGetValue(key, out var cols) && cols.Any())
                {
                    sb.AppendLine($"CREATE TABLE {BuildFullTableName(table)} (");
                    foreach (var col in cols)
                    {
                        var pkNote = col.SemanticRole == "PrimaryKey" ? " PRIMARY KEY" : "";
                        var fkNote = col.SemanticRole == "ForeignKey" ? " /* FK */" : "";
                        sb.AppendLine($"    [{col.ColumnName}] /* type unknown */{pkNote}{fkNote},");
                    }
                    sb.AppendLine(");");
                    sb.AppendLine();
                }
            }

            // Joins are written as SQL comment lines naming both sides, the join type and the
            // reason, so the model reads them as hints rather than schema.
            if (report.Joins.Any())
            {
                sb.AppendLine("-- Inferred relationships:");
                foreach (var join in report.Joins)
                {
                    sb.AppendLine($"-- {join.LeftTable}.{join.LeftColumn} {join.JoinType} {join.RightTable}.{join.RightColumn}  ({join.Reason})");
                }
            }

            // TrimEnd removes the blank line after the last table block.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Lists only metrics that pass IsSafeMetric, each as Function(Column) AS Name, e.g.
        /// SUM(Total) AS Revenue. Dimensions appear by source column, and filters only as a count,
        /// so their conditions never reach the prompt.
        /// </summary>
        private string BuildReportRequest(ReportOpportunity report)
        {
            var sb = new StringBuilder();
            var safeMetrics = report.Metrics.Where(IsSafeMetric).ToList();

            sb.AppendLine($"Report Name: {report.Name}");
            sb.AppendLine($"Business Purpose: {report.BusinessPurpose}");
            sb.AppendLine($"Metrics: {string.Join(", ", safeMetrics.Select(m => $"{m.AggregateFunction}({m.SourceColumn}) AS {m.Name}"))}");
            sb.AppendLine($"Dimensions: {string.Join(", ", report.Dimensions.Select(d => d.SourceColumn))}");
            sb.AppendLine($"Filters: {report.Filters.Count}");

            return sb.ToString();
        }

        /// <summary>
        /// Sends each physical column name once. Distinct is case-sensitive, so Total and total are
        /// looked up separately, while the same name on two tables shares one alias.
        /// </summary>
        private async Task<Dictionary<string, string>> GetFriendlyColumnAliases(ReportOpportunity report)
        {
            var physicalNames = report.Columns.Select(c => c.ColumnName).Distinct().ToList();
            return await _fieldAliasService.GenerateAliasesAsync(physicalNames);
        }

        /// <summary>
        /// Brackets schema and table; a null, empty or whitespace schema yields only [Table].
        /// </summary>
        private string BuildFullTableName(ReportTableUsage table)
        {
            if (!string.IsNullOrWhiteSpace(table.SchemaName))
                return $"[{table.SchemaName}].[{table.TableName}]";

            return $"[{table.TableName}]";
        }

        /// <summary>
        /// Strips row-limiting clauses the model may still emit despite the prompt. Each pattern
        /// needs a literal digit count: SELECT TOP (10) [Name] becomes SELECT  [Name]. Surrounding
        /// whitespace stays in place, and only the ends of the whole text are trimmed.
        /// </summary>
        private string RemoveRowLimitClauses(string sql)
        {
            // A blank reply becomes an empty string, which is still returned as SqlText.
            if (string.IsNullOrWhiteSpace(sql))
                return string.Empty;

            sql = Regex.Replace(sql, @"\bTOP\s*\(?\s*\d+\s*\)?", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bLIMIT\s+\d+\b", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bOFFSET\s+\d+\s+ROWS\b", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bFETCH\s+NEXT\s+\d+\s+ROWS\s+ONLY\b", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bFETCH\s+FIRST\s+\d+\s+ROWS\s+ONLY\b", "", RegexOptions.IgnoreCase);
            return sql.Trim();
        }

        /// <summary>
        /// Decides whether a metric may be listed for aggregation in the prompt. Names are
        /// lowercased and then stripped of spaces, underscores and hyphens, so Unit_Price becomes
        /// unitprice and Customer Id becomes customerid.
        /// </summary>
        private bool IsSafeMetric(ReportMetricDefinition metric)
        {
            if (metric == null)
                return false;

            var column = (metric.SourceColumn ?? string.Empty).Trim().ToLowerInvariant();
            var normalizedColumn = column.Replace(" ", "").Replace("_", "").Replace("-", "");
            // DataType is lowercased but otherwise kept intact, so decimal(10,2) still matches
            // decimal in the last check.
            var dataType = (metric.DataType ?? string.Empty).Trim().ToLowerInvariant();

            // A name made only of spaces, underscores or hyphens is rejected.
            if (string.IsNullOrWhiteSpace(normalizedColumn))
                return false;

            // Count-style metrics pass before any name or type test, so COUNT(*) stays even with
            // no DataType.
            if (normalizedColumn == "*" || normalizedColumn == "recordcount")
                return true;

            // Suffix test rejects any name ending in "id" but "paid", so "void" columns are
            // rejected too.
            if ((normalizedColumn.EndsWith("id") && !normalizedColumn.EndsWith("paid")) || normalizedColumn == "id" || normalizedColumn.Contains("identifier"))
                return false;

            // Substring tests are broad: "time" matches "overtime", so such amount columns are
            // rejected. "end" counts only at the start, so "spend" and "dividend" pass.
            if (normalizedColumn.Contains("date") || normalizedColumn.Contains("time") || normalizedColumn.Contains("timestamp") ||
                normalizedColumn.Contains("created") || normalizedColumn.Contains("modified") || normalizedColumn.Contains("updated") ||
                normalizedColumn.Contains("birth") || normalizedColumn.Contains("hire") || normalizedColumn.Contains("start") ||
                normalizedColumn.StartsWith("end") || normalizedColumn.Contains("due") || normalizedColumn.Contains("ship") ||
                normalizedColumn.Contains("delivery") || normalizedColumn.Contains("expiry") || normalizedColumn.Contains("expiration") ||
                normalizedColumn.Contains("valid") || normalizedColumn.Contains("posted"))
            {
                return false;
            }

            // Interval is rejected here because it would otherwise match int in the final check.
            // Freight typed money(19,4) passes: no name rule matches, the type has no date or time
            // word, and it contains money.
            if (dataType.Contains("date") || dataType.Contains("time") || dataType.Contains("timestamp") || dataType.Contains("datetime") || dataType.Contains("interval"))
                return false;

            // Must positively match a decimal, floating or integer type; an empty or missing
            // DataType is rejected.
            return dataType.Contains("decimal") || dataType.Contains("numeric") || dataType.Contains("money") || dataType.Contains("real") || dataType.Contains("float") || dataType.Contains("double") || dataType.Contains("int");
        }
    }
}
