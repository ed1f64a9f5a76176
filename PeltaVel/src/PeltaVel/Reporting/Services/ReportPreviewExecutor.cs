/*
 * Runs a report's stored SQL against SQLite or SQL Server and fills a result with column names,
 * rows, timing and the SQL that was actually sent. ExecutePreviewAsync chooses the provider, and
 * both provider paths follow the same order: adjust the connection string, open it, read active
 * column filters from the request's JSON, wrap the SELECT in a filtering subquery, wrap that again
 * for paging, bind request, filter and paging parameters, then read columns and rows. Filter
 * columns are screened and quoted per provider, while filter values and paging values are bound as
 * parameters. Each read value is unwrapped and turned into a display-friendly scalar before it
 * goes into a row dictionary keyed by column name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using PeltaVel.DataAccess;
using PeltaVel.Reporting.Interfaces;
using PeltaVel.Reporting.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace PeltaVel.Reporting.Services;

public partial class ReportPreviewExecutor : IReportPreviewExecutor
{
    /// <summary>
    /// Created once per executor and asked for the demo database path each time a SQLite connection
    /// string is resolved.
    /// </summary>
    private readonly DemoDatabaseInitializer _demoDatabaseInitializer;
    /// <summary>
    /// One usable filter taken from the column configuration JSON, with the unique parameter name
    /// its value is bound under.
    /// </summary>
    private sealed class RuntimeColumnFilter
    {
        public string ColumnName { get; set; } = string.Empty;
        public string Operator { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string ParameterName { get; set; } = string.Empty;
    }

    public ReportPreviewExecutor()
    {
        _demoDatabaseInitializer = new DemoDatabaseInitializer();
    }

    /// <summary>
    /// Never throws for execution problems: any exception from either provider path is caught and
    /// reported through Success and ErrorMessage. The finally block also runs on the early return
    /// for empty SQL, so DurationMilliseconds and ExecutedUtc are set on every returned result.
    /// </summary>
    public async Task<ReportExecutionResult> ExecutePreviewAsync(
    ReportOpportunity reportOpportunity,
    ReportExecutionRequest request,
    string connectionString)
    {
        if (reportOpportunity == null) throw new ArgumentNullException(nameof(reportOpportunity));
        if (request == null) throw new ArgumentNullException(nameof(request));

        var result = new ReportExecutionResult
        {
            ReportOpportunityId = request.ReportOpportunityId
        };

        var stopwatch = Stopwatch.StartNew();

        try
        {
            var sql = reportOpportunity.QueryTemplate?.SqlText ?? string.Empty;

            if (string.IsNullOrWhiteSpace(sql))
            {
                result.Success = false;
                result.ErrorMessage = "No SQL was defined for this report.";
                return result;
            }

            // Set to the stored SQL first, so a failure before the provider rewrites it still
            // shows what was meant to run; the provider paths then overwrite it with the wrapped
            // SQL.
            result.ExecutedSql = sql;

            // Only a case-insensitive "SQLite" selects SQLite; any other value, including null,
            // goes to SQL Server.
            if (string.Equals(reportOpportunity.SourceProvider, "SQLite", StringComparison.OrdinalIgnoreCase))
            {
                await ExecuteSqliteAsync(sql, request, connectionString, result);
            }
            else
            {
                await ExecuteSqlServerAsync(sql, request, connectionString, result);
            }

            // Reached only when the provider path finished without throwing, so a query that
            // returns no rows still counts as success.
            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }
        finally
        {
            stopwatch.Stop();
            result.DurationMilliseconds = stopwatch.ElapsedMilliseconds;
            result.ExecutedUtc = DateTime.UtcNow;
        }

        return result;
    }

    private async Task ExecuteSqlServerAsync(
        string sql,
        ReportExecutionRequest request,
        string connectionString,
        ReportExecutionResult result)
    {
        // Encryption settings are added only when missing, before the connection is created from
        // the string.
        connectionString = NormalizeSqlServerConnectionString(connectionString);

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        var activeFilters = GetActiveColumnFilters(request.ColumnConfigsJson);

        // Filtering is applied before paging, so the paging wrapper counts rows that already
        // passed the filters.
        var filteredSql = BuildFilteredSql(sql, request, activeFilters, "sqlserver");

        bool serverPaged;
        // serverPaged reports whether the paging wrapper was applied; it decides both whether
        // paging parameters are bound and whether rows are skipped while reading.
        var executableSql = BuildSqlServerPagedSql(filteredSql, request, out serverPaged);
        result.ExecutedSql = executableSql;

        await using var command = new SqlCommand(executableSql, connection);
        // Request parameters, filter parameters and paging parameters share one collection, so
        // their names must not collide; the filter and paging names use the reserved __PeltaVel
        // prefix.
        AddSqlServerParameters(command, request.ParameterValues);
        AddSqlServerColumnFilterParameters(command, activeFilters);
        AddSqlServerPagingParameters(command, request, serverPaged);

        await using var reader = await command.ExecuteReaderAsync();

        ReadColumns(reader, result);
        // With server paging the database already limits and skips the rows. Without it, the
        // request's RowOffset and RowLimit are applied while reading here.
        await ReadRowsAsync(reader, result, rowLimit: request.RowLimit, rowOffset: serverPaged ? 0 : request.RowOffset);
    }

    /// <summary>
    /// Returns an empty list for empty or non-array JSON and when parsing throws, so a bad
    /// configuration runs the report unfiltered. Entries are kept only when active, named with
    /// letters, digits, underscores or spaces, not date-like or ID-like, and carrying a value
    /// unless their operator is a blank check.
    /// </summary>
    private List<RuntimeColumnFilter> GetActiveColumnFilters(string? columnConfigsJson)
    {
        var activeFilters = new List<RuntimeColumnFilter>();

        if (string.IsNullOrWhiteSpace(columnConfigsJson))
            return activeFilters;

        try
        {
            using var document = JsonDocument.Parse(columnConfigsJson);

            if (document.RootElement.ValueKind != JsonValueKind.Array)
                return activeFilters;

            // Advanced only for kept entries, so parameter names run without gaps: the first kept
            // filter is __PeltaVelColumnFilter0, the second __PeltaVelColumnFilter1, whatever
            // entries were skipped between them.
            var parameterIndex = 0;

            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;

                var name = GetJsonString(item, "name", "Name");
                var filterState = GetJsonString(item, "filterState", "FilterState");
                var filterOperator = GetJsonString(item, "filterOperator", "FilterOperator");
                var filterValue = GetJsonString(item, "filterValue", "FilterValue");

                if (!string.Equals(filterState, "Active", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (string.IsNullOrWhiteSpace(name))
                    continue;

                if (IsUnsafeFilterColumnName(name))
                    continue;

                // ID-like and date/time columns are never filtered here.
                if (IsDateLikeColumnName(name))
                    continue;

                if (IsIdLikeColumnName(name))
                    continue;

                // A missing operator defaults to Contains, which needs a value, so such an entry
                // is kept only if it has one.
                if (string.IsNullOrWhiteSpace(filterOperator))
                    filterOperator = "Contains";

                if (!OperatorDoesNotRequireValue(filterOperator)
                    && string.IsNullOrWhiteSpace(filterValue))
                    continue;

                activeFilters.Add(new RuntimeColumnFilter
                {
                    ColumnName = name.Trim(),
                    Operator = filterOperator.Trim(),
                    Value = filterValue ?? string.Empty,
                    ParameterName = $"__PeltaVelColumnFilter{parameterIndex}"
                });

                parameterIndex++;
            }
        }
        catch
        {
            // If column configuration JSON is invalid, ignore active filters.
            // Preview should still work rather than failing the report.
            return new List<RuntimeColumnFilter>();
        }

        return activeFilters;
    }

    /// <summary>
    /// Reads a property under its camelCase name first and falls back to PascalCase; a camelCase
    /// match wins even when both exist. Non-string values are rendered as their JSON text, so a
    /// number 5 becomes "5", and a missing property gives an empty string.
    /// </summary>
    private string GetJsonString(JsonElement item, string camelName, string pascalName)
    {
        if (item.TryGetProperty(camelName, out var camelElement))
            return camelElement.ValueKind == JsonValueKind.String
                ? camelElement.GetString() ?? string.Empty
                : camelElement.ToString();

        if (item.TryGetProperty(pascalName, out var pascalElement))
            return pascalElement.ValueKind == JsonValueKind.String
                ? pascalElement.GetString() ?? string.Empty
                : pascalElement.ToString();

        return string.Empty;
    }

    /// <summary>
    /// These four operators are the blank checks; they produce predicates with no parameter, so
    /// their filters are kept without a value and never get a bound parameter.
    /// </summary>
    private bool OperatorDoesNotRequireValue(string filterOperator)
    {
        return string.Equals(filterOperator, "Blank", StringComparison.OrdinalIgnoreCase)
            || string.Equals(filterOperator, "Is Blank", StringComparison.OrdinalIgnoreCase)
            || string.Equals(filterOperator, "Not Blank", StringComparison.OrdinalIgnoreCase)
            || string.Equals(filterOperator, "Is Not Blank", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any character other than a letter, digit, underscore or space rejects the name, so "Order
    /// Total" passes and "Total-Net" is skipped. Because ']' and '"' are rejected here, the quoting
    /// in EscapeColumnName never meets them for filter columns.
    /// </summary>
    private bool IsUnsafeFilterColumnName(string columnName)
    {
        if (string.IsNullOrWhiteSpace(columnName))
            return true;

        foreach (var ch in columnName)
        {
            if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != ' ')
                return true;
        }

        return false;
    }

    /// <summary>
    /// Works on the name as returned by NormalizeFilterName, matching any name that contains "date"
    /// or "time".
    /// </summary>
    private bool IsDateLikeColumnName(string columnName)
    {
        var normalized = NormalizeFilterName(columnName);

        return normalized.Contains("date")
            || normalized.Contains("time")
            || normalized.Contains("timestamp");
    }

    /// <summary>
    /// Matches a normalized name equal to "id" or ending in "id".
    /// </summary>
    private bool IsIdLikeColumnName(string columnName)
    {
        var normalized = NormalizeFilterName(columnName);

        return normalized == "id"
            || normalized.EndsWith("id");
    }

    /// <summary>
    /// Returns the SQL unchanged when there are no filters, when the query is not a wrappable
    /// SELECT, or when no filter produced a predicate. Otherwise the cleaned query becomes a
    /// subquery aliased PeltaVelFilteredSource and the predicates are joined in a WHERE clause.
    /// </summary>
    private string BuildFilteredSql(
        string sql,
        ReportExecutionRequest request,
        List<RuntimeColumnFilter> activeFilters,
        string normalizedProvider)
    {
        if (activeFilters == null || activeFilters.Count == 0)
            return sql;

        var cleanSql = RemoveTrailingSqlTerminators(sql);

        if (!CanWrapSelectForPaging(cleanSql))
            return sql;

        // Only a case-insensitive "OR" joins predicates with OR; any other mode, including null,
        // joins them with AND.
        var combineMode = string.Equals(request.ColumnFilterMode, "OR", StringComparison.OrdinalIgnoreCase)
            ? " OR "
            : " AND ";

        var predicates = new List<string>();

        foreach (var filter in activeFilters)
        {
            var predicate = BuildColumnFilterPredicate(filter, normalizedProvider);

            if (!string.IsNullOrWhiteSpace(predicate))
                predicates.Add(predicate);
        }

        if (predicates.Count == 0)
            return sql;

        return $"""

SELECT *
FROM (
{cleanSql}
) AS PeltaVelFilteredSource
WHERE {string.Join(combineMode, predicates)}
""";
    }

    /// <summary>
    /// Builds one WHERE predicate for a filter. Contains, Starts With and Ends With all produce the
    /// same LIKE text; the wildcard placement comes from the bound value in
    /// GetColumnFilterParameterValue. LIKE and blank checks compare the column cast to text, while
    /// Equals, Greater Than and Less Than compare the column as stored.
    /// </summary>
    private string BuildColumnFilterPredicate(RuntimeColumnFilter filter, string normalizedProvider)
    {
        var columnExpression = EscapeColumnName(filter.ColumnName, normalizedProvider);
        // SQLite parameters are written with a '$' prefix and SQL Server ones with '@', matching
        // the names bound by the two Add…ColumnFilterParameters methods.
        var parameterExpression = normalizedProvider == "sqlite"
            ? $"${filter.ParameterName}"
            : $"@{filter.ParameterName}";

        var textExpression = normalizedProvider == "sqlite"
            ? $"CAST({columnExpression} AS TEXT)"
            : $"CAST({columnExpression} AS NVARCHAR(MAX))";

        var filterOperator = (filter.Operator ?? string.Empty).Trim();

        if (string.Equals(filterOperator, "Equals", StringComparison.OrdinalIgnoreCase))
            return $"{columnExpression} = {parameterExpression}";

        if (string.Equals(filterOperator, "Contains", StringComparison.OrdinalIgnoreCase))
            return $"{textExpression} LIKE {parameterExpression}";

        if (string.Equals(filterOperator, "Starts With", StringComparison.OrdinalIgnoreCase))
            return $"{textExpression} LIKE {parameterExpression}";

        if (string.Equals(filterOperator, "Ends With", StringComparison.OrdinalIgnoreCase))
            return $"{textExpression} LIKE {parameterExpression}";

        if (string.Equals(filterOperator, "Greater Than", StringComparison.OrdinalIgnoreCase))
            return $"{columnExpression} > {parameterExpression}";

        if (string.Equals(filterOperator, "Less Than", StringComparison.OrdinalIgnoreCase))
            return $"{columnExpression} < {parameterExpression}";

        if (string.Equals(filterOperator, "Blank", StringComparison.OrdinalIgnoreCase)
            || string.Equals(filterOperator, "Is Blank", StringComparison.OrdinalIgnoreCase))
        {
            return $"({columnExpression} IS NULL OR {textExpression} = '')";
        }

        if (string.Equals(filterOperator, "Not Blank", StringComparison.OrdinalIgnoreCase)
            || string.Equals(filterOperator, "Is Not Blank", StringComparison.OrdinalIgnoreCase))
        {
            return $"({columnExpression} IS NOT NULL AND {textExpression} <> '')";
        }

        // An unrecognised operator yields null, which BuildFilteredSql drops, so that filter adds
        // no condition.
        return default!;
    }

    /// <summary>
    /// SQLite names are wrapped in double quotes with inner quotes doubled; SQL Server names are
    /// wrapped in square brackets with each ']' doubled, so "a]b" becomes [a]]b].
    /// </summary>
    private string EscapeColumnName(string columnName, string normalizedProvider)
    {
        if (normalizedProvider == "sqlite")
            return $"\"{columnName.Replace("\"", "\"\"")}\"";

        return $"[{columnName.Replace("]", "]] ").Replace("]] ", "]]")}]";
    }

    /// <summary>
    /// Wildcards are added for the three LIKE operators, so "ab" with Starts With binds "ab%".
    /// </summary>
    private object GetColumnFilterParameterValue(RuntimeColumnFilter filter)
    {
        var filterOperator = filter.Operator ?? string.Empty;
        var value = filter.Value ?? string.Empty;

        if (string.Equals(filterOperator, "Contains", StringComparison.OrdinalIgnoreCase))
            return $"%{value}%";

        if (string.Equals(filterOperator, "Starts With", StringComparison.OrdinalIgnoreCase))
            return $"{value}%";

        if (string.Equals(filterOperator, "Ends With", StringComparison.OrdinalIgnoreCase))
            return $"%{value}";

        // Comparison values are typed in a fixed order: boolean words first, then
        // invariant-culture decimals, then text. For example, "1,234.5" becomes 1234.5 and "abc"
        // stays text. Equals keeps a number as its text, so a text column is compared as text and
        // the database converts it for a numeric column.
        if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.Equals(filterOperator, "Equals", StringComparison.OrdinalIgnoreCase)
            && decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var decimalValue))
            return decimalValue;

        return value;
    }

    private void AddSqlServerColumnFilterParameters(SqlCommand command, List<RuntimeColumnFilter> activeFilters)
    {
        foreach (var filter in activeFilters)
        {
            if (OperatorDoesNotRequireValue(filter.Operator))
                continue;

            // The '@' prefix matches the parameter text written by BuildColumnFilterPredicate for
            // SQL Server.
            command.Parameters.AddWithValue($"@{filter.ParameterName}", GetColumnFilterParameterValue(filter));
        }
    }

    private void AddSqliteColumnFilterParameters(SqliteCommand command, List<RuntimeColumnFilter> activeFilters)
    {
        foreach (var filter in activeFilters)
        {
            if (OperatorDoesNotRequireValue(filter.Operator))
                continue;

            // The '$' prefix matches the SQLite predicate text built by
            // BuildColumnFilterPredicate.
            command.Parameters.AddWithValue($"${filter.ParameterName}", GetColumnFilterParameterValue(filter));
        }
    }

    /// <summary>
    /// Appends Encrypt=True and TrustServerCertificate=False only when the string names neither
    /// setting. For example "Server=x;" becomes
    /// "Server=x;Encrypt=True;TrustServerCertificate=False;", with trailing semicolons trimmed
    /// before each append so none are doubled.
    /// </summary>
    private string NormalizeSqlServerConnectionString(string connectionString)
    {
        var cleanConnectionString = (connectionString ?? string.Empty).Trim();

        if (!cleanConnectionString.Contains("Encrypt=", StringComparison.OrdinalIgnoreCase))
            cleanConnectionString = cleanConnectionString.TrimEnd(';') + ";Encrypt=True;";

        if (!cleanConnectionString.Contains("TrustServerCertificate=", StringComparison.OrdinalIgnoreCase)
            && !cleanConnectionString.Contains("Trust Server Certificate=", StringComparison.OrdinalIgnoreCase))
        {
            cleanConnectionString = cleanConnectionString.TrimEnd(';') + ";TrustServerCertificate=False;";
        }

        return cleanConnectionString;
    }

    /// <summary>
    /// Paging is applied only for a positive RowLimit and a wrappable SELECT; otherwise the SQL is
    /// returned as given and serverPaged stays false.
    /// </summary>
    private string BuildSqlServerPagedSql(
        string sql,
        ReportExecutionRequest request,
        out bool serverPaged)
    {
        serverPaged = false;

        if (!request.RowLimit.HasValue || request.RowLimit.Value <= 0)
            return sql;

        var cleanSql = RemoveTrailingSqlTerminators(sql);

        if (!CanWrapSelectForPaging(cleanSql))
            return sql;

        serverPaged = true;

        // With no offset a TOP clause is enough, so only the limit parameter is referenced.
        if (request.RowOffset <= 0)
        {
            return $"""

SELECT TOP (@__PeltaVelRowLimit) *
FROM (
{cleanSql}
) AS PeltaVelPagedSource;
""";
        }

        // SQL Server requires ORDER BY before OFFSET/FETCH; ORDER BY (SELECT NULL) meets that rule
        // without sorting on any column.
        return $"""

SELECT *
FROM (
{cleanSql}
) AS PeltaVelPagedSource
ORDER BY (SELECT NULL)
OFFSET @__PeltaVelRowOffset ROWS
FETCH NEXT @__PeltaVelRowLimit ROWS ONLY;
""";
    }

    /// <summary>
    /// Same rules as the SQL Server version, but a single LIMIT/OFFSET form covers both the zero
    /// and non-zero offset cases.
    /// </summary>
    private string BuildSqlitePagedSql(
        string sql,
        ReportExecutionRequest request,
        out bool serverPaged)
    {
        serverPaged = false;

        if (!request.RowLimit.HasValue || request.RowLimit.Value <= 0)
            return sql;

        var cleanSql = RemoveTrailingSqlTerminators(sql);

        if (!CanWrapSelectForPaging(cleanSql))
            return sql;

        serverPaged = true;

        return $"""

SELECT *
FROM (
{cleanSql}
) AS PeltaVelPagedSource
LIMIT @__PeltaVelRowLimit OFFSET @__PeltaVelRowOffset;
""";
    }

    /// <summary>
    /// Strips every trailing semicolon and the whitespace around it, so "SELECT 1 ; ;" becomes
    /// "SELECT 1", which can then sit inside a subquery.
    /// </summary>
    private string RemoveTrailingSqlTerminators(string sql)
    {
        var cleanSql = (sql ?? string.Empty).Trim();

        while (cleanSql.EndsWith(";", StringComparison.Ordinal))
        {
            cleanSql = cleanSql[..^1].TrimEnd();
        }

        return cleanSql;
    }

    /// <summary>
    /// Only text starting with SELECT and without " INTO " counts as wrappable, so queries starting
    /// with WITH or other statements are run unwrapped.
    /// </summary>
    private bool CanWrapSelectForPaging(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return false;

        var trimmedStart = sql.TrimStart();

        if (!trimmedStart.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
            return false;

        if (trimmedStart.Contains(" INTO ", StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    /// <summary>
    /// Offset is clamped to at least 0 and limit to at least 1 before binding them as Int
    /// parameters.
    /// </summary>
    private void AddSqlServerPagingParameters(
        SqlCommand command,
        ReportExecutionRequest request,
        bool serverPaged)
    {
        if (!serverPaged)
            return;

        var offset = Math.Max(0, request.RowOffset);
        var limit = Math.Max(1, request.RowLimit ?? 50);

        command.Parameters.Add("@__PeltaVelRowOffset", System.Data.SqlDbType.Int).Value = offset;
        command.Parameters.Add("@__PeltaVelRowLimit", System.Data.SqlDbType.Int).Value = limit;
    }

    private void AddSqlitePagingParameters(
        SqliteCommand command,
        ReportExecutionRequest request,
        bool serverPaged)
    {
        if (!serverPaged)
            return;

        var offset = Math.Max(0, request.RowOffset);
        var limit = Math.Max(1, request.RowLimit ?? 50);

        command.Parameters.AddWithValue("@__PeltaVelRowOffset", offset);
        command.Parameters.AddWithValue("@__PeltaVelRowLimit", limit);
    }

    /// <summary>
    /// Follows the same order as the SQL Server path, with SQLite quoting, parameter prefixes and
    /// LIMIT/OFFSET paging.
    /// </summary>
    private async Task ExecuteSqliteAsync(
        string sql,
        ReportExecutionRequest request,
        string connectionString,
        ReportExecutionResult result)
    {
        connectionString = ResolveSqliteConnectionString(connectionString);

        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync();

        var activeFilters = GetActiveColumnFilters(request.ColumnConfigsJson);

        var filteredSql = BuildFilteredSql(sql, request, activeFilters, "sqlite");

        bool serverPaged;
        var executableSql = BuildSqlitePagedSql(filteredSql, request, out serverPaged);
        result.ExecutedSql = executableSql;

        await using var command = new SqliteCommand(executableSql, connection);
        AddSqliteParameters(command, request.ParameterValues);
        AddSqliteColumnFilterParameters(command, activeFilters);
        AddSqlitePagingParameters(command, request, serverPaged);

        await using var reader = await command.ExecuteReaderAsync();

        ReadColumns(reader, result);
        await ReadRowsAsync(reader, result, rowLimit: request.RowLimit, rowOffset: serverPaged ? 0 : request.RowOffset);
    }

    /// <summary>
    /// The demo database path is requested before any branch, so it is available for every
    /// replacement below. Only the first "Data Source=" is inspected, and its value runs to the
    /// next ';' or the end. A string without that key is returned unchanged.
    /// </summary>
    private string ResolveSqliteConnectionString(string connectionString)
    {
        // Preview execution must use the physical demo database file.
        var demoDatabasePath = _demoDatabaseInitializer.EnsureDemoDatabaseExists();

        if (string.IsNullOrWhiteSpace(connectionString))
            return $"Data Source={demoDatabasePath};";

        const string key = "Data Source=";

        var keyIndex = connectionString.IndexOf(key, StringComparison.OrdinalIgnoreCase);

        if (keyIndex < 0)
            return connectionString;

        var valueStartIndex = keyIndex + key.Length;
        var valueEndIndex = connectionString.IndexOf(';', valueStartIndex);

        var dataSourceValue = valueEndIndex >= 0
            ? connectionString.Substring(valueStartIndex, valueEndIndex - valueStartIndex)
            : connectionString.Substring(valueStartIndex);

        // Surrounding spaces and double quotes are dropped before the checks, so
        // "\"PeltaVelDemo.db\"" is still recognised as the default file name.
        dataSourceValue = dataSourceValue.Trim().Trim('"');

        if (string.IsNullOrWhiteSpace(dataSourceValue))
            return ReplaceDataSource(connectionString, keyIndex, valueEndIndex, demoDatabasePath);

        // If the stored report/provider still points at the default filename,
        // but auto-deploy has moved the DB somewhere else, force the deployed path.
        if (string.Equals(Path.GetFileName(dataSourceValue), "PeltaVelDemo.db", StringComparison.OrdinalIgnoreCase))
            return ReplaceDataSource(connectionString, keyIndex, valueEndIndex, demoDatabasePath);

        if (string.Equals(dataSourceValue, ":memory:", StringComparison.OrdinalIgnoreCase))
            return connectionString;

        // Leave explicit absolute external SQLite file connections alone.
        if (Path.IsPathRooted(dataSourceValue))
            return connectionString;

        // Convert relative SQLite paths to an absolute path under the application folder.
        var resolvedPath = Path.GetFullPath(
            Path.Combine(AppContext.BaseDirectory, dataSourceValue));

        return ReplaceDataSource(connectionString, keyIndex, valueEndIndex, resolvedPath);
    }

    /// <summary>
    /// Rebuilds the string around the old value: text before the key and from the next ';' onward
    /// stay as they were. The key is always written as "Data Source=", and the new value is
    /// inserted without quotes.
    /// </summary>
    private string ReplaceDataSource(
        string connectionString,
        int keyIndex,
        int valueEndIndex,
        string newDataSourceValue)
    {
        var newValue = $"{"Data Source="}{newDataSourceValue}";

        if (valueEndIndex >= 0)
            return connectionString[..keyIndex] + newValue + connectionString[valueEndIndex..];

        return connectionString[..keyIndex] + newValue;
    }

    private void AddSqlServerParameters(SqlCommand command, Dictionary<string, object?> parameterValues)
    {
        if (parameterValues == null || parameterValues.Count == 0)
            return;

        foreach (var parameter in parameterValues)
        {
            var parameterName = parameter.Key.StartsWith("@", StringComparison.Ordinal)
                ? parameter.Key
                : "@" + parameter.Key;

            command.Parameters.AddWithValue(parameterName, parameter.Value ?? DBNull.Value);
        }
    }

    /// <summary>
    /// Uses the same '@' naming and DBNull handling as the SQL Server version.
    /// </summary>
    private void AddSqliteParameters(SqliteCommand command, Dictionary<string, object?> parameterValues)
    {
        if (parameterValues == null || parameterValues.Count == 0)
            return;

        foreach (var parameter in parameterValues)
        {
            var parameterName = parameter.Key.StartsWith("@", StringComparison.Ordinal)
                ? parameter.Key
                : "@" + parameter.Key;

            command.Parameters.AddWithValue(parameterName, parameter.Value ?? DBNull.Value);
        }
    }

    /// <summary>
    /// Column names are recorded in reader order before any row is read, so an empty result still
    /// reports its columns.
    /// </summary>
    private void ReadColumns(IDataReader reader, ReportExecutionResult result)
    {
        for (var i = 0; i < reader.FieldCount; i++)
            result.Columns.Add(reader.GetName(i));
    }

    /// <summary>
    /// The loop stops at the limit before calling ReadAsync again, so no extra row is pulled from
    /// the reader. With rowLimit 10 and rowOffset 20, rows 1–20 are skipped and rows 21–30 are
    /// kept. A limit of zero or less yields no rows.
    /// </summary>
    private async Task ReadRowsAsync(IDataReader reader, ReportExecutionResult result, int? rowLimit, int rowOffset)
    {
        // A null limit falls back to 100 rows. The first rowOffset rows are read and skipped.
        var limited = rowLimit ?? 100;
        var skipped = 0;

        // IDataReader has no ReadAsync, so the call is made through dynamic and resolves at run
        // time on the concrete reader.
        while (result.Rows.Count < limited && await ((dynamic)reader).ReadAsync())
        {
            if (skipped++ < rowOffset)
                continue;

            var row = new Dictionary<string, object?>();

            for (var i = 0; i < reader.FieldCount; i++)
            {
                var value = GetSafeValue(reader, i);
                // Rows are keyed by column name, so when two columns share a name the later value
                // overwrites the earlier one.
                row[reader.GetName(i)] = value;
            }

            result.Rows.Add(row);
        }

        result.RowCount = result.Rows.Count;
    }

    /// <summary>
    /// Database nulls become null, and every other value passes through
    /// FormatDatabaseValueForDisplay, including values unwrapped from SqlTypes.
    /// </summary>
    private object? GetSafeValue(IDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
            return null;

        var raw = reader.GetValue(ordinal);

        // SQL Server returns nullable ADO/SqlTypes wrappers, e.g. SqlString, SqlInt32.
        // A null wrapper is not the same as a real .NET null. Convert it explicitly
        // before any further handling so the UI/API returns a clean scalar/null value.
        if (raw is System.Data.SqlTypes.INullable nullableSqlType)
        {
            if (nullableSqlType.IsNull)
                return null;

            object? unwrapped = raw switch
            {
                System.Data.SqlTypes.SqlString value => value.Value,
                System.Data.SqlTypes.SqlDateTime value => value.Value,
                System.Data.SqlTypes.SqlDecimal value => value.Value,
                System.Data.SqlTypes.SqlInt32 value => value.Value,
                System.Data.SqlTypes.SqlInt64 value => value.Value,
                System.Data.SqlTypes.SqlBoolean value => value.Value,
                System.Data.SqlTypes.SqlDouble value => value.Value,
                System.Data.SqlTypes.SqlSingle value => value.Value,
                System.Data.SqlTypes.SqlMoney value => value.Value,
                System.Data.SqlTypes.SqlGuid value => value.Value,
                System.Data.SqlTypes.SqlBinary value => value.Value,
                _ => raw
            };

            // Unwrapped values such as a Guid from SqlGuid or a byte[] from SqlBinary are
            // formatted the same way as plain values.
            return FormatDatabaseValueForDisplay(unwrapped);
        }

        return FormatDatabaseValueForDisplay(raw);
    }

    private object? FormatDatabaseValueForDisplay(object? value)
    {
        if (value == null || value == DBNull.Value)
            return null;

        // SQL Server uniqueidentifier is returned by ADO.NET as a Guid.
        // Convert it to a friendly display/API string instead of exposing
        // the raw .NET object to the report grid.
        if (value is Guid guid)
            return guid.ToString("D");

        // A 16-byte array is shown as Guid text. Other byte arrays are shown
        // as readable UTF-8 text when possible, otherwise as hex.
        if (value is byte[] bytes)
        {
            if (bytes.Length == 16)
            {
                try
                {
                    var convertedGuid = new Guid(bytes);
                    return convertedGuid.ToString("D");
                }
                catch
                {
                    // Fall back to text or hex display.
                }
            }

            var readableText = TryGetReadableUtf8Text(bytes);
            if (!string.IsNullOrWhiteSpace(readableText))
                return readableText;

            // An empty array reaches this point because its empty text counts as blank, so it is
            // shown as "0x".
            return "0x" + Convert.ToHexString(bytes);
        }

        return value;
    }

    /// <summary>
    /// Returns the decoded text when at least 90% of its characters are printable, treating
    /// carriage return, newline and tab as printable; 18 printable characters out of 20 gives 0.90
    /// and passes. An empty array gives an empty string.
    /// </summary>
    private string? TryGetReadableUtf8Text(byte[] bytes)
    {
        if (bytes.Length == 0)
            return string.Empty;

        try
        {
            var text = System.Text.Encoding.UTF8.GetString(bytes);
            var printable = 0;

            foreach (var ch in text)
            {
                if (!char.IsControl(ch) || ch == '\r' || ch == '\n' || ch == '\t')
                    printable++;
            }

            var readableRatio = (double)printable / Math.Max(1, text.Length);
            return readableRatio >= 0.90 ? text : null;
        }
        catch
        {
            return null;
        }
    }
}
