/*
 * Builds a SQLite report query by prompting a local language model with a schema summary, a
 * filtered metric list and column aliases, then heavily rewrites the reply. Requests with joins,
 * and calls made while the model is unconfigured, go straight to the basic ReportSqlGenerator.
 * Otherwise the reply loses its code fences, extra comment lines, literal-count LIMIT clauses and
 * any text from a fixed marker phrase onward, and aggregate spacing is adjusted. An exception
 * during alias lookup, completion or cleanup is printed, and the basic generator's result is
 * returned with a note appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PeltaVel.Reporting.Interfaces;
using PeltaVel.Reporting.Models;
using PeltaVel.AI.Interfaces;

namespace PeltaVel.Reporting.Services;

/// <summary>
/// AI-powered SQL generator specifically for SQLite.
/// Injects friendly column aliases from the field alias service and cleans up the generated SQL.
/// </summary>
public class AiReportSqliteGenerator : IReportSqlGenerator
{
    private readonly ILocalLlmService _llmService;
    private readonly IFieldAliasService _fieldAliasService;

    /// <summary>
    /// Both dependencies are required, so a null one throws here rather than at the first
    /// generation.
    /// </summary>
    public AiReportSqliteGenerator(ILocalLlmService llmService, IFieldAliasService fieldAliasService)
    {
        _llmService = llmService ?? throw new ArgumentNullException(nameof(llmService));
        _fieldAliasService = fieldAliasService ?? throw new ArgumentNullException(nameof(fieldAliasService));
    }

    public async Task<QueryTemplateDefinition> GenerateSqlAsync(ReportOpportunity reportOpportunity)
    {
        if (reportOpportunity == null)
            throw new ArgumentNullException(nameof(reportOpportunity));

        // Any join routes to the basic generator even when the model is configured. A null Joins
        // list counts as no joins.
        if (reportOpportunity.Joins != null && reportOpportunity.Joins.Count > 0)
        {
            var deterministicSqlite = new ReportSqlGenerator();
            return await deterministicSqlite.GenerateSqlAsync(reportOpportunity);
        }

        if (!_llmService.IsConfigured)
        {
            // The result is returned unchanged, with no note, unlike the failure path below.
            var fallback = new ReportSqlGenerator();
            return await fallback.GenerateSqlAsync(reportOpportunity);
        }

        // These builders run outside the try block, so their exceptions reach the caller instead
        // of triggering the fallback.
        var schemaSummary = BuildSchemaSummary(reportOpportunity);
        var reportRequest = BuildReportRequest(reportOpportunity);

        try
        {
            // Get friendly aliases from the alias service; a failure here falls back too
            var friendlyColumnAliases = await GetFriendlyColumnAliases(reportOpportunity);

            // In this verbatim string each doubled quote becomes one quote character. Each alias
            // appears on its own line as "Key → Value".
            var prompt = $@"You are an expert SQLite SQL developer for business reporting apps.
Database provider: SQLite

=== DATABASE SCHEMA ===
{schemaSummary}

=== REPORT REQUEST ===
{reportRequest}

=== FRIENDLY COLUMN ALIASES (use these in SELECT AS) ===
{string.Join("\n", friendlyColumnAliases.Select(kvp => $"{kvp.Key} → {kvp.Value}"))}

=== REQUIREMENTS ===
- Return ONLY the complete SQLite SQL query. No explanations, no markdown, no code fences, no repeated comments.
- Use double quotes "" for ALL identifiers: tables, columns, and aliases. Example: ""Customer"", ""InvoiceDate"", ""Total"".
- Return EVERY record in the result set. Do NOT add LIMIT, TOP, OFFSET, FETCH, or ANY row-limiting clause whatsoever.
- Start with exactly one comment line: -- Report: [short title].
- Use explicit column names only. NEVER use SELECT *.
- For aggregations, use GROUP BY correctly and alias aggregate columns properly.
- NEVER aggregate, SUM, AVG, MIN, or MAX any date, time, datetime, timestamp, or interval-style column.
- NEVER aggregate any column whose name contains Date, Time, Timestamp, Created, Modified, Updated, Birth, Hire, Start, End, Due, Ship, Delivery, Expiry, Expiration, Valid, or Posted.
- NEVER aggregate ID columns, primary keys, foreign keys, identity columns, CustomerId, InvoiceId, OrderId, EmployeeId, SupportRepId, ReportsTo, or any column ending in Id.
- NEVER aggregate system/audit/log/descriptive columns such as CreatedBy, CreatedUtc, ModifiedBy, ModifiedUtc, UpdatedBy, UpdatedUtc, RowVersion, Timestamp, Guid, Uuid, Hash, Token, Key, Code, Status, Type, Category, Name, Title, Email, Phone, Fax, Address, City, State, Country, PostalCode, Zip, Description, Notes, or Comments.
- Only SUM true business amount/quantity columns such as Total, Amount, Subtotal, Tax, Freight, Price, UnitPrice, Cost, Revenue, Sales, Balance, Payment, Deposit, Debit, Credit, Quantity, Qty, Units, Hours, Rate, Weight, or Volume.
- If a column looks numeric but represents an ID, relationship, date/time, audit value, status/code/type/category, or descriptive attribute, do NOT aggregate it.
- If no safe business numeric metric exists, use COUNT(*) AS ""Record Count"" only.
- Use proper SQLite syntax only.
- Add spaces around operators: =, >, <, >=, <=, <>, AND, OR, etc.
- Make it clean, safe, and valid SQLite.

Generate the SQL now:";

            // A null reply would throw on Trim below, so it would be caught and answered by the
            // fallback.
            var generatedSql = await _llmService.CompleteAsync(prompt, 512);

            // Aggressive cleanup for SQLite output
            generatedSql = generatedSql.Trim();
            // Fences are removed anywhere in the text, not just at the ends.
            generatedSql = generatedSql.Replace("```sql", "").Replace("```", "");
            // This inserts a space after the colon even when one is present, so "-- Report: Sales"
            // becomes "-- Report:  Sales".
            generatedSql = generatedSql.Replace("-- Report:", "-- Report: ").Trim();

            // Remove any duplicate comment lines (keep only the first); the SQL around them stays
            while (generatedSql.Contains("\n-- ") && generatedSql.IndexOf("\n-- ") != generatedSql.LastIndexOf("\n-- "))
            {
                // The comment on the first line has no preceding line break, so it is never
                // counted. The loop deletes the last "\n-- " line until only the earliest one
                // remains. For "-- Report: X\nSELECT a\n-- n1\nFROM t\n-- n2", it removes "\n--
                // n2" and stops.
                int commentStart = generatedSql.LastIndexOf("\n-- ");
                int commentEnd = generatedSql.IndexOf('\n', commentStart + 1);
                // The removal stops before the next line break, so the lines around the deleted
                // comment stay separated. With no later break, it cuts to the end.
                generatedSql = generatedSql.Remove(commentStart, (commentEnd < 0 ? generatedSql.Length : commentEnd) - commentStart);
            }

            // Force consistent spacing
            generatedSql = generatedSql.Replace("COUNT(*)", "COUNT (*)").Replace("COUNT (", "COUNT(");
            // After the COUNT pair of replaces, both "COUNT(*)" and "COUNT (" end as "COUNT(",
            // while SUM, AVG, MIN and MAX gain a space before the parenthesis. The matches are
            // case-sensitive, so lowercase "sum(" is untouched.
            generatedSql = generatedSql.Replace("SUM(", "SUM (").Replace("AVG(", "AVG (").Replace("MIN(", "MIN (").Replace("MAX(", "MAX (");

            // Safety: remove any LIMIT the AI might have added despite instructions
            if (Regex.IsMatch(generatedSql, @"\bLIMIT\b", RegexOptions.IgnoreCase))
            {
                // Removes "LIMIT n" with a literal count, together with an "OFFSET n" or ", n"
                // after it; a parameter after LIMIT is left in place.
                generatedSql = Regex.Replace(generatedSql, @"\bLIMIT\b\s+\d+(\s+OFFSET\s+\d+|\s*,\s*\d+)?", "", RegexOptions.IgnoreCase);
            }

            // Final cleanup
            if (generatedSql.Contains("-- clean data selection and counting"))
            {
                // Everything from the marker phrase to the end is dropped, including any SQL after
                // it.
                generatedSql = generatedSql.Substring(0, generatedSql.IndexOf("-- clean data selection and counting"));
            }

            generatedSql = generatedSql.Trim();

            Console.WriteLine("=== CLEANED SQLITE SQL ===\n" + generatedSql);

            // IsParameterized comes from the presence of filters alone. ReferencedObjects lists
            // every input table quoted.
            return new QueryTemplateDefinition
            {
                SqlText = generatedSql,
                ProviderName = "SQLite",
                IsParameterized = reportOpportunity.Filters.Any(),
                ReferencedObjects = reportOpportunity.Tables.Select(t => BuildFullTableName(t)).ToList(),
                Notes = "AI-generated by Phi-4-mini (SQLite mode - cleaned)"
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine("AI SQL generation failed: " + ex.Message);
            var fallback = new ReportSqlGenerator();
            var fb = await fallback.GenerateSqlAsync(reportOpportunity);
            // If the fallback's Notes is null, concatenation yields just the suffix.
            fb.Notes += " (AI failed - using basic generator)";
            return fb;
        }
    }

    /// <summary>
    /// Columns are matched to tables by table name only, ignoring case and schema. A key column
    /// prints as "   - InvoiceId [PrimaryKey]  PK".
    /// </summary>
    private string BuildSchemaSummary(ReportOpportunity report)
    {
        var sb = new StringBuilder();
        foreach (var table in report.Tables)
        {
            sb.AppendLine($"Table: {BuildFullTableName(table)}");
            var cols = report.Columns.Where(c =>
                string.Equals(c.TableName, table.TableName, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var col in cols)
            {
                string roleTag = (col.SemanticRole == "PrimaryKey" ? " PK" : "") +
                                 (col.SemanticRole == "ForeignKey" ? " FK" : "");
                sb.AppendLine($"   - {col.ColumnName} [{col.SemanticRole}] {roleTag}");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only metrics passing IsSafeMetric are listed, each as "SUM(Total) AS TotalSales". All
    /// dimensions are listed, and filters appear only as a count.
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

    private async Task<Dictionary<string, string>> GetFriendlyColumnAliases(ReportOpportunity report)
    {
        // Distinct compares names exactly, so a name shared by several tables is sent once.
        var uniqueColumns = report.Columns.Select(c => c.ColumnName).Distinct().ToList();
        return await _fieldAliasService.GenerateAliasesAsync(uniqueColumns);
    }

    /// <summary>
    /// Schema "main" with table "Track" gives "main"."Track"; a blank schema gives just "Track".
    /// </summary>
    private string BuildFullTableName(ReportTableUsage table)
    {
        return !string.IsNullOrWhiteSpace(table.SchemaName)
            ? $"\"{table.SchemaName}\".\"{table.TableName}\""
            : $"\"{table.TableName}\"";
    }

    /// <summary>
    /// Name rules run before type rules. "Posted_Amount" becomes "postedamount" and fails on
    /// "posted". "Amount_Paid" becomes "amountpaid", escapes the ID rule through the "paid"
    /// exception, and passes with type "REAL". "InvoiceId" fails as an ID.
    /// </summary>
    private bool IsSafeMetric(ReportMetricDefinition metric)
    {
        if (metric == null) return false;
        string col = (metric.SourceColumn ?? string.Empty).Trim().ToLowerInvariant();
        string normalized = col.Replace(" ", "").Replace("_", "").Replace("-", "");
        string dataType = (metric.DataType ?? string.Empty).Trim().ToLowerInvariant();

        // A name made only of spaces, underscores or hyphens normalizes to empty and is rejected.
        if (string.IsNullOrWhiteSpace(normalized)) return false;
        // These count markers are accepted before any type check, so they pass even with an empty
        // data type.
        if (normalized == "*" || normalized == "recordcount") return true;

        // Block IDs
        if ((normalized.EndsWith("id") && !normalized.EndsWith("paid")) || normalized == "id" || normalized.Contains("identifier"))
            return false;

        // Block dates/times
        if (normalized.Contains("date") || normalized.Contains("time") || normalized.Contains("timestamp") ||
            normalized.Contains("created") || normalized.Contains("modified") || normalized.Contains("updated") ||
            normalized.Contains("birth") || normalized.Contains("hire") || normalized.Contains("start") ||
            normalized.StartsWith("end") || normalized.Contains("due") || normalized.Contains("ship") ||
            normalized.Contains("delivery") || normalized.Contains("expiry") || normalized.Contains("expiration") ||
            normalized.Contains("valid") || normalized.Contains("posted"))
            return false;

        // Block temporal data types such as "DateTime"
        if (dataType.Contains("date") || dataType.Contains("time") || dataType.Contains("timestamp") ||
            dataType.Contains("datetime") || dataType.Contains("interval"))
            return false;

        // Decimal, floating and integer types are kept; an empty type is rejected.
        return dataType.Contains("decimal") || dataType.Contains("numeric") || dataType.Contains("money") ||
               dataType.Contains("real") || dataType.Contains("float") || dataType.Contains("double") ||
               dataType.Contains("int");
    }
}
