/*
 * Builds a SELECT from a report's structure alone, with no model call. Tables, then join tables,
 * get aliases; the first table heads FROM, and each join brings in its side not yet present. With
 * both dimensions and metrics, it selects them and groups by the dimensions and bare metric
 * columns. Otherwise it selects the displayed columns, or * when nothing is selected.
 */
using PeltaVel.Reporting.Enums;
using PeltaVel.Reporting.Interfaces;
using PeltaVel.Reporting.Models;

namespace PeltaVel.Reporting.Services;

/// <summary>
/// The basic, deterministic SQL generator that the AI generators fall back to. It selects the
/// report's displayed columns over its tables and joins, or, where the report has dimensions,
/// its metrics grouped by them. Identifiers are quoted for the report's SourceProvider.
/// </summary>
public class ReportSqlGenerator : IReportSqlGenerator
{
    /// <summary>
    /// Completes synchronously. A null report throws, and a report naming no table yields empty
    /// SqlText rather than an error.
    /// </summary>
    public Task<QueryTemplateDefinition> GenerateSqlAsync(ReportOpportunity reportOpportunity)
    {
        if (reportOpportunity == null)
            throw new ArgumentNullException(nameof(reportOpportunity));

        // A blank SourceProvider counts as SQLite, which also drops schema prefixes.
        string providerName = string.IsNullOrWhiteSpace(reportOpportunity.SourceProvider) ? "SQLite" : reportOpportunity.SourceProvider;

        // Each table is known by its alias; a table that only a join names gets the next free one.
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Both maps are keyed by table name, ignoring case, so a name met twice keeps its first
        // schema and alias.
        var tableSchemas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Ordering by IsPrimaryTable adds primary tables ahead of the rest, because the first key
        // is read below as the FROM table.
        foreach (var table in reportOpportunity.Tables.OrderByDescending(t => t.IsPrimaryTable))
            AddTable(aliases, tableSchemas, table.SchemaName, table.TableName, table.Alias);

        // Join tables not already listed get numbered aliases; with two tables known, the next one
        // is t3.
        foreach (var join in reportOpportunity.Joins)
        {
            AddTable(aliases, tableSchemas, join.LeftSchema, join.LeftTable, null);
            AddTable(aliases, tableSchemas, join.RightSchema, join.RightTable, null);
        }

        if (aliases.Count == 0)
        {
            return Task.FromResult(new QueryTemplateDefinition
            {
                SqlText = string.Empty,
                ProviderName = providerName,
                Notes = "Basic generator: the report names no table."
            });
        }

        string firstTable = aliases.Keys.First();
        var fromLines = new List<string> { "FROM " + QuoteFullTableName(providerName, tableSchemas[firstTable], firstTable) + " " + aliases[firstTable] };
        var joined = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { firstTable };

        // Joins are read in list order. A join whose two tables are both present already adds
        // neither a table nor its ON clause.
        foreach (var join in reportOpportunity.Joins)
        {
            // The side not yet in the FROM clause is the one joined in.
            string newTable = joined.Contains(join.LeftTable) ? join.RightTable : join.LeftTable;
            if (!joined.Add(newTable))
                continue;

            // The value is trimmed and upper-cased, so "left" gives LEFT JOIN; a blank value gives
            // INNER JOIN.
            string joinType = string.IsNullOrWhiteSpace(join.JoinType) ? "INNER" : join.JoinType.Trim().ToUpperInvariant();
            fromLines.Add(joinType + " JOIN " + QuoteFullTableName(providerName, tableSchemas[newTable], newTable) + " " + aliases[newTable]);
            // ON matches the left column of the left table to the right column of the right table,
            // for example t1."CustomerId" = t2."Id".
            fromLines.Add("    ON " + aliases[join.LeftTable] + "." + QuoteIdentifier(providerName, join.LeftColumn) +
                " = " + aliases[join.RightTable] + "." + QuoteIdentifier(providerName, join.RightColumn));
        }

        // Tables that no join links stay out of the FROM clause, and so do their columns.
        string ColumnExpression(string tableName, string columnName) =>
            (tableName != null && aliases.TryGetValue(tableName, out var alias) && joined.Contains(tableName) ? alias : aliases[firstTable]) +
            "." + QuoteIdentifier(providerName, columnName);

        var selectColumns = new List<string>();
        var groupBy = new List<string>();

        // The grouped form needs both lists; dimensions without metrics, or metrics without
        // dimensions, fall back to displayed columns.
        if (reportOpportunity.Dimensions.Count > 0 && reportOpportunity.Metrics.Count > 0)
        {
            foreach (var dimension in reportOpportunity.Dimensions)
            {
                string expression = ColumnExpression(dimension.SourceTable, dimension.SourceColumn);
                selectColumns.Add(expression + " AS " + QuoteIdentifier(providerName, string.IsNullOrWhiteSpace(dimension.Name) ? dimension.SourceColumn : dimension.Name));
                groupBy.Add(expression);
            }

            foreach (var metric in reportOpportunity.Metrics)
            {
                // "*" stays unquoted and unprefixed, so a Count metric on it gives COUNT(*).
                string column = metric.SourceColumn == "*" ? "*" : ColumnExpression(metric.SourceTable, metric.SourceColumn);
                string expression = metric.AggregateFunction switch
                {
                    AggregateFunction.Count => "COUNT(" + column + ")",
                    AggregateFunction.CountDistinct => "COUNT(DISTINCT " + column + ")",
                    AggregateFunction.Sum => "SUM(" + column + ")",
                    AggregateFunction.Avg => "AVG(" + column + ")",
                    AggregateFunction.Min => "MIN(" + column + ")",
                    AggregateFunction.Max => "MAX(" + column + ")",
                    _ => column
                };

                // A metric with no aggregate is selected bare, so it must be grouped as well.
                if (metric.AggregateFunction == AggregateFunction.None && column != "*")
                    groupBy.Add(column);

                selectColumns.Add(expression + " AS " + QuoteIdentifier(providerName, string.IsNullOrWhiteSpace(metric.Name) ? metric.SourceColumn : metric.Name));
            }
        }
        else
        {
            // Only IsDisplayed columns are selected, each named by Alias or else ColumnName; this
            // form has no GROUP BY.
            foreach (var column in reportOpportunity.Columns.Where(c => c.IsDisplayed))
            {
                selectColumns.Add(ColumnExpression(column.TableName, column.ColumnName) + " AS " +
                    QuoteIdentifier(providerName, string.IsNullOrWhiteSpace(column.Alias) ? column.ColumnName : column.Alias));
            }
        }

        if (selectColumns.Count == 0)
            selectColumns.Add("*");

        // Example: with SQL Server, table Sales with alias t1, dimension Region and a Sum metric
        // Amount, this gives SELECT t1.[Region] AS [Region], SUM(t1.[Amount]) AS [Amount] FROM
        // [Sales] t1 GROUP BY t1.[Region];
        string sql =
            "SELECT\n" +
            "    " + string.Join("," + Environment.NewLine + "    ", selectColumns) + "\n" +
            string.Join("\n", fromLines) +
            (groupBy.Count > 0 ? "\nGROUP BY " + string.Join(", ", groupBy) : string.Empty) + ";";

        // IsParameterized only records that the report has filters; this SQL holds no WHERE clause
        // or parameter.
        return Task.FromResult(new QueryTemplateDefinition
        {
            SqlText = sql,
            ProviderName = providerName,
            IsParameterized = reportOpportunity.Filters.Any(),
            ReferencedObjects = joined.Select(t => QuoteFullTableName(providerName, tableSchemas[t], t)).ToList(),
            Notes = "Generated by the basic SQL generator"
        });
    }

    /// <summary>
    /// A blank or already-known table name is ignored, so the first mention fixes its alias and
    /// schema. A blank or taken alias becomes t plus the next count, so the third table gets t3.
    /// </summary>
    private static void AddTable(Dictionary<string, string> aliases, Dictionary<string, string> tableSchemas, string schemaName, string tableName, string? alias)
    {
        if (string.IsNullOrWhiteSpace(tableName) || aliases.ContainsKey(tableName))
            return;

        if (string.IsNullOrWhiteSpace(alias) || aliases.ContainsValue(alias))
            alias = "t" + (aliases.Count + 1);

        aliases[tableName] = alias;
        tableSchemas[tableName] = schemaName;
    }

    /// <summary>
    /// SQLite, or a blank schema, gives the quoted table alone; otherwise schema and table are
    /// quoted separately and joined by a dot.
    /// </summary>
    private static string QuoteFullTableName(string providerName, string schemaName, string tableName)
    {
        if (string.Equals(providerName, "SQLite", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(schemaName))
            return QuoteIdentifier(providerName, tableName);

        return QuoteIdentifier(providerName, schemaName) + "." + QuoteIdentifier(providerName, tableName);
    }

    /// <summary>
    /// MySQL and MariaDB use backticks, SQLServer uses brackets, and other providers use double
    /// quotes. The closing character is doubled inside, so a]b becomes [a]]b]. A null identifier
    /// gives an empty quoted name.
    /// </summary>
    private static string QuoteIdentifier(string providerName, string identifier)
    {
        var value = identifier ?? string.Empty;

        if (string.Equals(providerName, "MySQL", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(providerName, "MariaDB", StringComparison.OrdinalIgnoreCase))
        {
            return "`" + value.Replace("`", "``") + "`";
        }

        if (string.Equals(providerName, "SQLServer", StringComparison.OrdinalIgnoreCase))
        {
            return "[" + value.Replace("]", "]]") + "]";
        }

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
