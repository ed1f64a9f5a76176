/*
 * Builds a PostgreSQL report query by prompting a local language model with a schema summary, a
 * filtered metric list and column aliases. It then strips code fences and literal-count LIMIT
 * clauses from the reply. GenerateSqlAsync rejects a null argument and defers to the basic
 * ReportSqlGenerator when the model is not configured. Otherwise it builds the prompt text,
 * fetches aliases and calls the model. An exception during alias lookup, completion or cleanup is
 * printed, and the basic generator's result is returned with a note appended.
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
/// AI-powered SQL generator specifically for PostgreSQL.
/// Injects friendly column aliases from the field alias service into the prompt.
/// </summary>
public class AiReportPostgreSQLGenerator : IReportSqlGenerator
{
    private readonly ILocalLlmService _llmService;
    private readonly IFieldAliasService _fieldAliasService;

    /// <summary>
    /// Both dependencies are required, so a null one throws here rather than at the first
    /// generation.
    /// </summary>
    public AiReportPostgreSQLGenerator(ILocalLlmService llmService, IFieldAliasService fieldAliasService)
    {
        _llmService = llmService ?? throw new ArgumentNullException(nameof(llmService));
        _fieldAliasService = fieldAliasService ?? throw new ArgumentNullException(nameof(fieldAliasService));
    }

    public async Task<QueryTemplateDefinition> GenerateSqlAsync(ReportOpportunity reportOpportunity)
    {
        if (reportOpportunity == null)
            throw new ArgumentNullException(nameof(reportOpportunity));

        // Fallback if AI is not available
        if (!_llmService.IsConfigured)
        {
            // With no configured model, the basic generator's result is returned unchanged; unlike
            // the failure path below, no note is added.
            var fallback = new ReportSqlGenerator();
            return await fallback.GenerateSqlAsync(reportOpportunity);
        }

        // These two builders run outside the try block. An exception from them, such as one from a
        // null Tables or Metrics collection, reaches the caller instead of triggering the
        // fallback.
        var schemaSummary = BuildSchemaSummary(reportOpportunity);
        var reportRequest = BuildReportRequest(reportOpportunity);

        try
        {
            // Get friendly aliases from the alias service; a failure here falls back too
            var friendlyColumnAliases = await GetFriendlyColumnAliases(reportOpportunity);

            // In this verbatim string each doubled quote becomes one quote character, so the model
            // sees "Customer". Each alias appears on its own line as "Key → Value".
            var prompt = $@"You are an expert PostgreSQL SQL developer for business reporting apps.
Database provider: PostgreSQL

=== DATABASE SCHEMA ===
{schemaSummary}

=== REPORT REQUEST ===
{reportRequest}

=== FRIENDLY COLUMN ALIASES (use these in SELECT AS) ===
{string.Join("\n", friendlyColumnAliases.Select(kvp => $"{kvp.Key} → {kvp.Value}"))}

=== REQUIREMENTS ===
- Return ONLY the complete PostgreSQL SQL query. No explanations, no markdown, no code fences.
- Use double quotes "" for ALL identifiers: tables, columns, schemas, and aliases. Example: ""Customer"", ""InvoiceDate"", ""Total"".
- Always double any "" inside names.
- Return EVERY record in the result set. Do NOT add LIMIT, TOP, OFFSET, FETCH, or ANY row-limiting clause whatsoever.
- Start with exactly one comment line: -- Report: [brief description].
- Use explicit column names only. NEVER use SELECT *.
- For aggregations, use GROUP BY correctly and alias aggregate columns properly.
- NEVER aggregate, SUM, AVG, MIN, or MAX any date, time, timestamp, timestamptz, timetz, or interval column.
- NEVER aggregate any column whose name contains Date, Time, Timestamp, Created, Modified, Updated, Birth, Hire, Start, End, Due, Ship, Delivery, Expiry, Expiration, Valid, or Posted.
- NEVER aggregate ID columns, primary keys, foreign keys, identity columns, CustomerId, InvoiceId, OrderId, EmployeeId, SupportRepId, ReportsTo, or any column ending in Id.
- NEVER aggregate system/audit/log/descriptive columns such as CreatedBy, CreatedUtc, ModifiedBy, ModifiedUtc, UpdatedBy, UpdatedUtc, RowVersion, Timestamp, Guid, Uuid, Hash, Token, Key, Code, Status, Type, Category, Name, Title, Email, Phone, Fax, Address, City, State, Country, PostalCode, Zip, Description, Notes, or Comments.
- Only SUM true business amount/quantity columns such as Total, Amount, Subtotal, Tax, Freight, Price, UnitPrice, Cost, Revenue, Sales, Balance, Payment, Deposit, Debit, Credit, Quantity, Qty, Units, Hours, Rate, Weight, or Volume.
- If a column looks numeric but represents an ID, relationship, date/time, audit value, status/code/type/category, or descriptive attribute, do NOT aggregate it.
- If no safe business numeric metric exists, use COUNT(*) AS ""Record Count"" only.
- Use COALESCE for NULL handling when it improves readability, but do not wrap date/time columns in numeric expressions.
- Use proper PostgreSQL syntax only.
- Add spaces around operators: =, >, <, >=, <=, <>, AND, OR, etc.
- Make it safe and valid PostgreSQL.

Generate the SQL now:";

            // A null reply would throw on Trim below, so it would be caught and answered by the
            // fallback generator.
            var generatedSql = await _llmService.CompleteAsync(prompt, 512);

            // Cleanup
            generatedSql = generatedSql.Trim();
            // The "```sql" test must run before the plain "```" test, or the language tag would
            // survive. For "```sql\nSELECT 1\n```", the first strip leaves "\nSELECT 1\n```", the
            // end strip leaves "\nSELECT 1\n", and Trim gives "SELECT 1".
            if (generatedSql.StartsWith("```sql", StringComparison.OrdinalIgnoreCase))
                generatedSql = generatedSql.Substring(6);
            if (generatedSql.StartsWith("```", StringComparison.OrdinalIgnoreCase))
                generatedSql = generatedSql.Substring(3);
            if (generatedSql.EndsWith("```"))
                generatedSql = generatedSql.Substring(0, generatedSql.Length - 3);
            generatedSql = generatedSql.Trim();

            // Safety: remove any LIMIT the AI might have added despite instructions
            if (Regex.IsMatch(generatedSql, @"\bLIMIT\b", RegexOptions.IgnoreCase))
            {
                // Removes "LIMIT n" with a literal count, together with an "OFFSET n" or ", n"
                // after it; a parameter after LIMIT is left in place.
                generatedSql = Regex.Replace(generatedSql, @"\bLIMIT\b\s+\d+(\s+OFFSET\s+\d+|\s*,\s*\d+)?", "", RegexOptions.IgnoreCase);
            }

            Console.WriteLine("=== GENERATED POSTGRESQL SQL ===\n" + generatedSql);

            // IsParameterized comes from the presence of filters alone, not from the generated
            // text. ReferencedObjects lists every input table in quoted form.
            return new QueryTemplateDefinition
            {
                SqlText = generatedSql,
                ProviderName = "PostgreSQL",
                IsParameterized = reportOpportunity.Filters.Any(),
                ReferencedObjects = reportOpportunity.Tables.Select(t => BuildFullTableName(t)).ToList(),
                Notes = "AI-generated by Phi-4-mini (PostgreSQL mode)"
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine("AI SQL generation failed: " + ex.Message);
            var fallback = new ReportSqlGenerator();
            var fb = await fallback.GenerateSqlAsync(reportOpportunity);
            // If the fallback's Notes is null, string concatenation yields just the suffix.
            fb.Notes += " (AI failed - using basic generator)";
            return fb;
        }
    }

    /// <summary>
    /// Columns are matched to tables by table name only, ignoring case and schema, so same-named
    /// tables in different schemas each list both sets of columns. A key column prints as "   -
    /// InvoiceId [PrimaryKey]  PK", with two spaces before the tag.
    /// </summary>
    private string BuildSchemaSummary(ReportOpportunity report)
    {
        var sb = new StringBuilder();
        foreach (var table in report.Tables)
        {
            sb.AppendLine($"Table: {BuildFullTableName(table)}");
            var cols = report.Columns.Where(c => string.Equals(c.TableName, table.TableName, StringComparison.OrdinalIgnoreCase)).ToList();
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
        // Distinct compares names exactly, so a name shared by several tables is sent once, while
        // "Total" and "total" are both sent.
        var uniqueColumns = report.Columns.Select(c => c.ColumnName).Distinct().ToList();
        return await _fieldAliasService.GenerateAliasesAsync(uniqueColumns);
    }

    /// <summary>
    /// Schema "public" with table "Invoice" gives "public"."Invoice"; a null, empty or whitespace
    /// schema gives just "Invoice".
    /// </summary>
    private string BuildFullTableName(ReportTableUsage table)
    {
        return !string.IsNullOrWhiteSpace(table.SchemaName)
            ? $"\"{table.SchemaName}\".\"{table.TableName}\""
            : $"\"{table.TableName}\"";
    }

    /// <summary>
    /// Name rules run before type rules, so a rejected name loses even with a numeric type.
    /// "Customer_Id" normalizes to "customerid" and is rejected as an ID. "Amount_Paid" becomes
    /// "amountpaid", escapes through the "paid" exception, and passes with type "decimal(10,2)".
    /// "ShipCost" fails because it contains "ship".
    /// </summary>
    private bool IsSafeMetric(ReportMetricDefinition metric)
    {
        if (metric == null) return false;
        string col = (metric.SourceColumn ?? string.Empty).Trim().ToLowerInvariant();
        string normalized = col.Replace(" ", "").Replace("_", "").Replace("-", "");
        string dataType = (metric.DataType ?? string.Empty).Trim().ToLowerInvariant();

        // A name made only of spaces, underscores or hyphens normalizes to empty and is rejected.
        if (string.IsNullOrWhiteSpace(normalized)) return false;

        // Always allow COUNT(*) and record counts
        if (normalized == "*" || normalized == "recordcount")
            return true;

        // Block IDs and anything that looks like an identifier
        if ((normalized.EndsWith("id") && !normalized.EndsWith("paid")) || normalized == "id" || normalized.Contains("identifier"))
            return false;

        // Block dates, times, and anything temporal
        if (normalized.Contains("date") || normalized.Contains("time") || normalized.Contains("timestamp") ||
            normalized.Contains("created") || normalized.Contains("modified") || normalized.Contains("updated") ||
            normalized.Contains("birth") || normalized.Contains("hire") || normalized.Contains("start") ||
            normalized.StartsWith("end") || normalized.Contains("due") || normalized.Contains("ship") ||
            normalized.Contains("delivery") || normalized.Contains("expiry") || normalized.Contains("valid"))
            return false;

        // Block by data type if it reports a temporal type
        if (dataType.Contains("date") || dataType.Contains("time") || dataType.Contains("timestamp") ||
            dataType.Contains("datetime") || dataType.Contains("interval"))
            return false;

        // Only allow actual numeric business metrics
        return dataType.Contains("decimal") || dataType.Contains("numeric") || dataType.Contains("money") ||
               dataType.Contains("real") || dataType.Contains("float") || dataType.Contains("double") ||
               dataType.Contains("int");
    }
}
