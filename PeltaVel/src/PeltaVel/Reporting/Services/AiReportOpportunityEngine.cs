/*
 * Turns a database schema description into a ranked list of suggested reports, mostly by matching
 * table names, column names and data types against fixed word lists. The entry point checks the
 * schema, builds one overview report per table that has columns, then builds joined reports from
 * declared foreign keys and from ID columns whose names point at another table, and sorts the
 * merged list by OverallPriorityScore. Column tests (ID-like, metric, dimension, date, money) feed
 * the metric, dimension, filter, parameter and sort definitions attached to each report, and
 * report keys are hashed into stable GUIDs. With the advanced flag, the heuristic list is passed
 * to the injected ZeroTrainingDecisionService. A prompt builder and a JSON parser map
 * model-written report arrays into the same ReportOpportunity shape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using PeltaVel.Schema.Models;
using PeltaVel.Reporting.Models;
using PeltaVel.Reporting.Enums;
using PeltaVel.Reporting.Interfaces;
using PeltaVel.AI.Services;

namespace PeltaVel.Reporting.Services
{
    /// <summary>
    /// Its only instance state is the injected service, so each call builds fresh lists, and
    /// repeated calls on the same schema give the same keys, scores and IDs for the heuristic
    /// reports.
    /// </summary>
    public class AiReportOpportunityEngine : IReportOpportunityEngine
    {
        /// <summary>
        /// Read only in the advanced branch of the two-argument overload, and only when the
        /// heuristic pass returned at least one report.
        /// </summary>
        private readonly ZeroTrainingDecisionService _zeroTraining;

        /// <summary>
        /// The service is stored as given and is first used by an advanced call that has reports to
        /// enhance.
        /// </summary>
        public AiReportOpportunityEngine(ZeroTrainingDecisionService zeroTraining)
        {
            _zeroTraining = zeroTraining;
        }

        /// <summary>
        /// Both branches start from the same deterministic pass. With useAdvancedLlm false, that
        /// list is returned as is. With true, a non-empty list is replaced by whatever
        /// EnhanceOpportunities returns for it and the schema.
        /// </summary>
        public async Task<List<ReportOpportunity>> GenerateReportOpportunitiesAsync(
            DatabaseSchema databaseSchema,
            bool useAdvancedLlm = false)
        {
            // Default to high-speed deterministic patterns
            if (!useAdvancedLlm)
            {
                // This resolves to the one-parameter overload, not back to this method: C# prefers
                // a candidate whose parameters are all matched by arguments over one that needs
                // its optional parameter filled in.
                return await GenerateReportOpportunitiesAsync(databaseSchema);
            }

            var heuristicReports = await GenerateReportOpportunitiesAsync(databaseSchema);
            // An empty list skips enhancement. An empty schema still reaches EnhanceOpportunities,
            // because the one-parameter overload then returns the single fallback report, so Count
            // is 1.
            if (heuristicReports.Count > 0)
            {
                heuristicReports = _zeroTraining.EnhanceOpportunities(heuristicReports, databaseSchema);
            }
            return heuristicReports;
        }

        /// <summary>
        /// Returns the one-item fallback list when the schema or its Tables list is null or empty.
        /// Otherwise it concatenates single-table and joined reports and sorts them by
        /// OverallPriorityScore, descending. OrderByDescending is stable, so on equal scores the
        /// single-table reports stay ahead of the joined ones, and each group keeps its own name
        /// order.
        /// </summary>
        public async Task<List<ReportOpportunity>> GenerateReportOpportunitiesAsync(DatabaseSchema databaseSchema)
        {
            var opportunities = new List<ReportOpportunity>();

            if (databaseSchema == null || databaseSchema.Tables == null || databaseSchema.Tables.Count == 0)
            {
                // A null schema gives the placeholder the provider name "SQLite"; a schema with a
                // provider but no tables keeps its own provider name.
                return await GenerateFallbackOpportunitiesAsync(databaseSchema?.ProviderName ?? "SQLite");
            }

            // Generate single-table reports first
            var singleTableReports = GenerateSingleTableReports(databaseSchema);
            opportunities.AddRange(singleTableReports);

            // Generate joined reports using FK constraints AND inferred ID relationships
            var joinedReports = GenerateJoinedReports(databaseSchema);
            // Joined reports follow the single-table ones before the final sort. Single-table
            // priorities range from 0.725 (no keys, no dimensions, no money column) to 0.98, while
            // every joined report scores 0.9595, so a table with keys, metrics, dimensions and a
            // money column ranks above all joins.
            opportunities.AddRange(joinedReports);

            // Order by priority score
            return opportunities.OrderByDescending(r => r.OverallPriorityScore).ToList();
        }

        /// <summary>
        /// Renders each table as its FullName followed by "name type" pairs such as "(Id INTEGER,
        /// Name TEXT)", and each foreign key as a line like "Orders.CustomerId → Customers.Id". A
        /// placeholder line is used when the key list is null or empty. Expects Tables and every
        /// table's Columns to be non-null.
        /// </summary>
        private string BuildSchemaPrompt(DatabaseSchema schema)
        {
            var tablesDesc = string.Join("\n", schema.Tables.Select(t =>
                $"{t.FullName} ({string.Join(", ", t.Columns.Select(c => $"{c.ColumnName} {c.DataType}"))})"));

            var fksDesc = schema.ForeignKeys != null && schema.ForeignKeys.Count > 0
                ? string.Join("\n", schema.ForeignKeys.Select(fk => $"{fk.ParentTableName}.{fk.ParentColumnName} → {fk.ReferencedTableName}.{fk.ReferencedColumnName}"))
                : "(no foreign keys detected)";

            // The closing quotes sit at column zero, so no indentation is removed from the raw
            // literal. Single braces are interpolation holes, and the field names listed match the
            // keys ParseLlmReports reads.
            return $"""
You are an expert business intelligence developer for PeltaVel using SQLite.
Database schema:
{tablesDesc}
Foreign key relationships:
{fksDesc}
Generate EXACTLY 8 high-value reports as a JSON array only. Make full use of FK relationships with proper JOINs where they create useful business insight. Also include straight single-table reports.
Each report object must contain exactly these fields:
- name (business friendly)
- shortDescription
- businessPurpose
- category (Sales, Customer, Inventory, Finance, Operations, etc.)
- type (Aggregate, Detail, Summary)
- complexity (Simple, Moderate, Advanced)
- confidenceScore (0.0-1.0)
- businessValueScore (0.0-1.0)
- sqlText (valid SQLite SQL with no LIMIT/TOP clause at all - return every record, include -- comment at top, use INNER/LEFT JOIN when useful, proper aliases t1/t2)
- joins (array of objects with leftTable, leftColumn, rightTable, rightColumn, joinType)
Return ONLY the JSON array. No explanations, no markdown.
""";
        }

        /// <summary>
        /// Turns a JSON array of report objects into opportunities, giving each a position-based
        /// key and GUID, defaulted text and scores, a SQL template and any joins. Blank input, a
        /// JSON null or an empty array gives an empty list. Exceptions are logged to the console
        /// rather than thrown.
        /// </summary>
        private List<ReportOpportunity> ParseLlmReports(string jsonResponse, DatabaseSchema schema)
        {
            var opportunities = new List<ReportOpportunity>();

            if (string.IsNullOrWhiteSpace(jsonResponse))
                return opportunities;

            try
            {
                // With object as the value type, System.Text.Json stores each value as a
                // JsonElement. Its ToString yields the text of a JSON string and the raw JSON of a
                // number, which the ToString calls below and ParseDecimal depend on. A top-level
                // value that is not an array of objects throws JsonException.
                var reports = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(jsonResponse);

                if (reports == null || reports.Count == 0)
                    return opportunities;

                int index = 0;
                foreach (var r in reports)
                {
                    // Object-initializer assignments run in the order written, so Id hashes
                    // "phi-report-N" before Key's index++ advances the counter. The first entry
                    // therefore gets Key "phi-report-0" and the GUID of that same string, and the
                    // same position gets the same Id on every parse. Missing text falls back to
                    // the literals shown, missing scores to 0.85 and 0.80, and
                    // OverallPriorityScore stays 0 because no weighting is applied here.
                    var opp = new ReportOpportunity
                    {
                        Id = CreateDeterministicGuid($"phi-report-{index}"),
                        Key = $"phi-report-{index++}",
                        Name = r.TryGetValue("name", out var n) ? n?.ToString() ?? "Unnamed Report" : "Unnamed Report",
                        ShortDescription = r.TryGetValue("shortDescription", out var sd) ? sd?.ToString() : "",
                        BusinessPurpose = r.TryGetValue("businessPurpose", out var bp) ? bp?.ToString() : "",
                        Category = ParseEnum<ReportCategory>(r.TryGetValue("category", out var cat) ? cat?.ToString() ?? "Unknown" : "Unknown"),
                        Type = ParseEnum<ReportType>(r.TryGetValue("type", out var typ) ? typ?.ToString() ?? "Tabular" : "Tabular"),
                        Complexity = ParseEnum<ReportComplexity>(r.TryGetValue("complexity", out var cplx) ? cplx?.ToString() ?? "Simple" : "Simple"),
                        ConfidenceScore = ParseDecimal(r, "confidenceScore", 0.85m),
                        BusinessValueScore = ParseDecimal(r, "businessValueScore", 0.80m),
                        TechnicalFeasibilityScore = 0.90m,
                        OverallPriorityScore = 0m,
                        SourceProvider = schema?.ProviderName ?? "SQLite",
                        CreatedUtc = DateTime.UtcNow,
                        Status = ReportStatus.Suggested,
                        WhySuggested = new List<string> { "Generated by Phi-4 reasoning" }
                    };

                    // Set SQL query template
                    opp.QueryTemplate = new QueryTemplateDefinition
                    {
                        SqlText = r.TryGetValue("sqlText", out var sql) ? sql?.ToString()?.Trim() ?? "" : "",
                        ProviderName = schema?.ProviderName ?? "SQLite",
                        IsParameterized = false,
                        Notes = "AI-generated report query — review before production use",
                        ReferencedObjects = new List<string>()
                    };

                    // Add joins if provided
                    if (r.TryGetValue("joins", out var joinsObj) &&
                        joinsObj is IEnumerable<object> joinsList)
                    {
                        // Each element that is a string-keyed dictionary becomes one join, and
                        // other elements are skipped. Absent side fields become empty strings and
                        // an absent joinType becomes INNER; every such join is flagged as inferred
                        // with the same fixed reason.
                        foreach (var join in joinsList)
                        {
                            if (join is Dictionary<string, object> jd)
                            {
                                opp.Joins.Add(new ReportJoinDefinition
                                {
                                    LeftTable = jd.TryGetValue("leftTable", out var l1) ? l1?.ToString() ?? "" : "",
                                    LeftColumn = jd.TryGetValue("leftColumn", out var l2) ? l2?.ToString() ?? "" : "",
                                    RightTable = jd.TryGetValue("rightTable", out var r1) ? r1?.ToString() ?? "" : "",
                                    RightColumn = jd.TryGetValue("rightColumn", out var r2) ? r2?.ToString() ?? "" : "",
                                    JoinType = jd.TryGetValue("joinType", out var jt) ? jt?.ToString() ?? "INNER" : "INNER",
                                    IsInferred = true,
                                    Reason = "Phi discovered useful business relationship"
                                });
                            }
                        }
                    }

                    // The report is added only after its joins are attached, so a failure partway
                    // through an entry leaves that entry out.
                    opportunities.Add(opp);
                }
            }
            catch (JsonException jex)
            {
                // Deserialize is the only call here that throws JsonException, and it runs before
                // any report is added, so this path returns an empty list. The raw response is
                // written to the console next to the message.
                Console.WriteLine($"JSON parse failed: {jex.Message}\nRaw response:\n{jsonResponse}");
            }
            catch (Exception ex)
            {
                // Any other failure is logged by its message only, and reports added before it
                // stay in the returned list.
                Console.WriteLine($"Unexpected error parsing LLM response: {ex.Message}");
            }

            return opportunities;
        }

        /// <summary>
        /// Builds exactly one placeholder report whose SQL selects a single constant text column.
        /// Only the name, SQL, descriptions, provider and status are set: it has no Key, its Id is
        /// not derived, and its scores keep whatever defaults ReportOpportunity gives them.
        /// </summary>
        private async Task<List<ReportOpportunity>> GenerateFallbackOpportunitiesAsync(string provider)
        {
            var fallback = new List<ReportOpportunity>();

            // Fallback: ensure the report viewer never crashes
            fallback.Add(new ReportOpportunity
            {
                Name = "Quick Start — All Tables",
                QueryTemplate = new QueryTemplateDefinition
                {
                    SqlText = "SELECT 'Your DB connection is almost ready!' AS Message;"
                },
                ShortDescription = "Placeholder while connection is being fixed",
                BusinessPurpose = "Temporary fallback report",
                SourceProvider = provider,
                Status = ReportStatus.Suggested
            });

            return fallback;
        }
        /// <summary>
        /// Matches enum member names case-insensitively and, as Enum.TryParse does, also accepts
        /// numeric strings. A null, unknown or unparsable value gives default(T), the member with
        /// value zero if there is one.
        /// </summary>
        private static T ParseEnum<T>(string value) where T : struct, Enum
        {
            return Enum.TryParse<T>(value, ignoreCase: true, out var result) ? result : default;
        }

        /// <summary>
        /// Parses the value's text with any number style under the invariant culture, so "0.92"
        /// gives 0.92 regardless of machine locale. A missing key, a null value or text such as
        /// "high" yields the fallback. No range check is applied, so 1.5 is kept as 1.5.
        /// </summary>
        private static decimal ParseDecimal(Dictionary<string, object> dict, string key, decimal fallback)
        {
            if (dict.TryGetValue(key, out var v) && decimal.TryParse(v?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
                return d;
            return fallback;
        }

        /// <summary>
        /// Produces one overview report per table that has at least one column; tables with a null
        /// or empty column list are skipped without a placeholder. The result is sorted by
        /// priority, descending, then by Name, which fixes the order for equal scores.
        /// </summary>
        private List<ReportOpportunity> GenerateSingleTableReports(DatabaseSchema databaseSchema)
        {
            var opportunities = new List<ReportOpportunity>();
            if (databaseSchema == null || databaseSchema.Tables == null || databaseSchema.Tables.Count == 0)
                return opportunities;

            foreach (var table in databaseSchema.Tables)
            {
                if (table.Columns == null || table.Columns.Count == 0)
                    continue;

                // BuildMetricDefinitions never returns an empty list, because it adds a row-count
                // metric when no column qualifies. So every overview gets the metric bonuses in
                // both scores, and InferReportType returns Aggregate or Summary here, never
                // Detail.
                var metrics = BuildMetricDefinitions(table);
                var dimensions = BuildDimensionDefinitions(table);
                var filters = BuildFilterDefinitions(table);

                // The key depends only on the lower-cased table name: OrderItems gives
                // "orderitems-overview". The GUID is hashed from it after this initializer, so Id
                // follows the table name across restarts.
                var opportunity = new ReportOpportunity
                {
                    Key = BuildKey(table),
                    Name = BuildName(table),
                    ShortDescription = $"Auto-discovered report based on table {table.FullName}.",
                    BusinessPurpose = $"Provides a starting point for analyzing data stored in {table.FullName}.",
                    Category = InferCategory(table),
                    Type = InferReportType(metrics, dimensions),
                    Complexity = InferComplexity(table),
                    Status = ReportStatus.Suggested,
                    ConfidenceScore = CalculateConfidenceScore(table, metrics, dimensions),
                    BusinessValueScore = CalculateBusinessValueScore(table, metrics, dimensions),
                    TechnicalFeasibilityScore = 0.95m,
                    SourceProvider = databaseSchema.ProviderName,
                    EngineVersion = "2.0-Phi"
                };

                // Deterministic ID so saved/unsaved state survive app restart
                opportunity.Id = CreateDeterministicGuid(opportunity.Key);
                // Worked example: a table with a primary key, no foreign key, a decimal Amount and
                // a text Name has confidence 0.90 and business value 1.00, capped to 0.99. Its
                // priority is 0.90×0.35 + 0.99×0.40 + 0.95×0.25 = 0.9485.
                opportunity.OverallPriorityScore = CalculateOverallPriorityScore(
                    opportunity.ConfidenceScore,
                    opportunity.BusinessValueScore,
                    opportunity.TechnicalFeasibilityScore);

                // The metric count includes the fallback row-count metric, so a table with no
                // numeric columns still reads "Detected 1 metric candidate(s).".
                opportunity.WhySuggested.Add($"Table {table.FullName} contains {table.Columns.Count} columns.");
                opportunity.WhySuggested.Add($"Detected {metrics.Count} metric candidate(s).");
                opportunity.WhySuggested.Add($"Detected {dimensions.Count} dimension candidate(s).");

                // The key lines are added only when some column carries the flag, so the number of
                // reasons varies between tables.
                if (table.Columns.Any(c => c.IsPrimaryKey))
                {
                    opportunity.WhySuggested.Add("Primary key detected.");
                }

                if (table.Columns.Any(c => c.IsForeignKey))
                {
                    opportunity.WhySuggested.Add("Foreign key relationship(s) detected.");
                }

                // The single table is registered as the primary source under alias t.
                opportunity.Tables.Add(new ReportTableUsage
                {
                    SchemaName = table.SchemaName,
                    TableName = table.TableName,
                    Alias = "t",
                    IsPrimaryTable = true,
                    Role = "Primary"
                });

                // Columns are listed in the order the schema holds them, with the raw column name
                // as alias. Every column is displayed, filterable, sortable and a parameter
                // candidate, and only dimension columns are groupable.
                foreach (var column in table.Columns)
                {
                    opportunity.Columns.Add(new ReportColumnUsage
                    {
                        SchemaName = column.SchemaName,
                        TableName = column.TableName,
                        ColumnName = column.ColumnName,
                        Alias = column.ColumnName,
                        IsDisplayed = true,
                        IsFilterable = true,
                        IsSortable = true,
                        IsGroupable = IsGroupableColumn(column),
                        IsParameterCandidate = true,
                        SemanticRole = InferSemanticRole(column)
                    });
                }

                // The lists are appended after scoring, so the scores depend only on whether
                // metrics and dimensions exist, not on how many there are.
                opportunity.Metrics.AddRange(metrics);
                opportunity.Dimensions.AddRange(dimensions);
                opportunity.Filters.AddRange(filters);
                // Parameters are built one-to-one from the filters just gathered, and the default
                // sort picks the first metric.
                opportunity.Parameters.AddRange(BuildParameterDefinitions(filters));
                opportunity.DefaultSorts.AddRange(BuildDefaultSorts(metrics, dimensions));

                // Chart preview is offered only when the table has both a metric and a dimension,
                // the same test that decides the recommended chart below.
                opportunity.Preview = new PreviewDefinition
                {
                    CanPreview = true,
                    DefaultRowLimit = 0,
                    SupportsPaging = true,
                    SupportsChartPreview = metrics.Count > 0 && dimensions.Count > 0,
                    EmptyStateMessage = "No rows returned."
                };

                // Every heuristic report, single-table or joined, lists the same four export
                // formats.
                opportunity.SupportedExports.Add(ExportFormat.Sql);
                opportunity.SupportedExports.Add(ExportFormat.Csv);
                opportunity.SupportedExports.Add(ExportFormat.Excel);
                opportunity.SupportedExports.Add(ExportFormat.Json);

                // The first dimension and first metric are the ones flagged as primary, since each
                // builder sets that flag only while its list is still empty.
                if (metrics.Count > 0 && dimensions.Count > 0)
                {
                    opportunity.RecommendedChart = new ChartRecommendation
                    {
                        ChartType = ChartType.Bar,
                        CategoryFieldKey = dimensions.First().Key,
                        ValueFieldKey = metrics.First().Key,
                        Title = $"{opportunity.Name} Chart",
                        Reason = "Detected at least one dimension and one metric."
                    };
                }

                opportunities.Add(opportunity);
            }

            // Equal scores fall back to alphabetical Name order.
            return opportunities
                .OrderByDescending(r => r.OverallPriorityScore)
                .ThenBy(r => r.Name)
                .ToList();
        }

        /// <summary>
        /// Runs two passes over the schema that share one set of seen join keys: declared foreign
        /// keys first, then ID-named columns matched to other tables. Because the FK pass runs
        /// first, a join found by both passes keeps the foreign-key reason, and AddJoinedReport
        /// drops the inferred duplicate.
        /// </summary>
        private List<ReportOpportunity> GenerateJoinedReports(DatabaseSchema schema)
        {
            var opportunities = new List<ReportOpportunity>();
            if (schema == null || schema.Tables == null || schema.Tables.Count == 0)
                return opportunities;

            // Holds the child-to-parent column paths built by AddJoinedReport; once a path is
            // added, any later identical pair is a no-op.
            var seenJoinKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. Explicit FK-based joins
            if (schema.ForeignKeys != null)
            {
                foreach (var fk in schema.ForeignKeys)
                {
                    // Table lookups treat a null schema name as empty and compare names
                    // case-insensitively, so an FK with a null schema matches a table whose schema
                    // is "" or null. The first matching table wins.
                    var childTable = schema.Tables.FirstOrDefault(t =>
                        string.Equals(t.SchemaName ?? string.Empty, fk.ParentSchemaName ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(t.TableName, fk.ParentTableName, StringComparison.OrdinalIgnoreCase));

                    var parentTable = schema.Tables.FirstOrDefault(t =>
                        string.Equals(t.SchemaName ?? string.Empty, fk.ReferencedSchemaName ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(t.TableName, fk.ReferencedTableName, StringComparison.OrdinalIgnoreCase));

                    // A column lookup runs only when its table was found, and the FK's column
                    // names are matched case-insensitively.
                    var childColumn = childTable?.Columns.FirstOrDefault(c => string.Equals(c.ColumnName, fk.ParentColumnName, StringComparison.OrdinalIgnoreCase));
                    var parentColumn = parentTable?.Columns.FirstOrDefault(c => string.Equals(c.ColumnName, fk.ReferencedColumnName, StringComparison.OrdinalIgnoreCase));

                    // An FK that points at a table or column absent from this schema description
                    // is skipped rather than producing a half-filled join.
                    if (childTable == null || parentTable == null || childColumn == null || parentColumn == null)
                        continue;

                    // The reason text names only the two columns, e.g. "Foreign key CustomerId →
                    // Id".
                    AddJoinedReport(opportunities, seenJoinKeys, schema, childTable, parentTable, childColumn, parentColumn,
                        $"Foreign key {fk.ParentColumnName} → {fk.ReferencedColumnName}");
                }
            }

            // 2. Inferred ID relationships
            foreach (var childTable in schema.Tables)
            {
                // The inferred pass visits every table as the child side and skips tables with no
                // columns.
                if (childTable.Columns == null || childTable.Columns.Count == 0)
                    continue;

                // Computed once per child table so that the table's own identifier is never
                // treated as a reference to another table.
                var primaryIdentifierColumn = GetPrimaryIdentifierColumn(childTable);

                // Columns are visited by OrdinalPosition, so reports are added in column order;
                // the final sort by score and name decides the order callers see.
                foreach (var childColumn in childTable.Columns.OrderBy(c => c.OrdinalPosition))
                {
                    if (!IsRelationshipIdColumn(schema, childTable, childColumn, primaryIdentifierColumn))
                        continue;

                    // Every other table is tried as a parent, so one column can produce several
                    // joins, one per matching table. The cost grows with the number of tables
                    // squared times the number of columns.
                    foreach (var parentTable in schema.Tables)
                    {
                        // A table is never paired with itself here, so a self-reference such as
                        // ParentId in a tree table is found only through a declared foreign key.
                        if (string.Equals(childTable.SchemaName ?? string.Empty, parentTable.SchemaName ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(childTable.TableName, parentTable.TableName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Returns null unless the other table has a key column that matches by
                        // name, using the three tiers of FindMatchingParentIdentifierColumn.
                        var parentColumn = FindMatchingParentIdentifierColumn(childTable, childColumn, parentTable);
                        if (parentColumn == null)
                            continue;

                        // Worked example: Orders.CustomerId against Customers, whose primary key
                        // is Id. No candidate is named customerid, but customer + id equals the
                        // child name, so Customers.Id is returned and the reason reads "Inferred
                        // ID relationship Orders.CustomerId → Customers.Id".
                        AddJoinedReport(opportunities, seenJoinKeys, schema, childTable, parentTable, childColumn, parentColumn,
                            $"Inferred ID relationship {childTable.TableName}.{childColumn.ColumnName} → {parentTable.TableName}.{parentColumn.ColumnName}");
                    }
                }
            }

            // Every joined report has the same priority, so this order is in effect alphabetical
            // by Name.
            return opportunities
                .OrderByDescending(r => r.OverallPriorityScore)
                .ThenBy(r => r.Name)
                .ToList();
        }

        /// <summary>
        /// Appends one inner-join report for a child column that references a parent column, unless
        /// the same pair was already added. The scores are fixed rather than computed, and both
        /// tables contribute metrics, dimensions, filters and column usages.
        /// </summary>
        private void AddJoinedReport(
            List<ReportOpportunity> opportunities,
            HashSet<string> seenJoinKeys,
            DatabaseSchema schema,
            TableSchema childTable,
            TableSchema parentTable,
            ColumnSchema childColumn,
            ColumnSchema parentColumn,
            string reason)
        {
            // Schemas are part of this key. With null schemas, Orders.CustomerId to Customers.Id
            // becomes ".orders.customerid->.customers.id", since a null interpolates as an empty
            // string. The report Key below leaves the schemas out.
            var joinKeyText = $"{childTable.SchemaName}.{childTable.TableName}.{childColumn.ColumnName}->{parentTable.SchemaName}.{parentTable.TableName}.{parentColumn.ColumnName}".ToLowerInvariant();
            // HashSet.Add returns false for a key already present, so a repeated pair returns
            // before any work is done.
            if (!seenJoinKeys.Add(joinKeyText))
                return;

            // Each table's definitions are built separately. Keys are prefixed with the table
            // name, so Orders.Name and Customers.Name give distinct keys. Each call also marks its
            // own first entry as primary, so the merged lists can hold two primary metrics and two
            // primary dimensions.
            var metrics = BuildMetricDefinitions(childTable);
            var parentMetrics = BuildMetricDefinitions(parentTable);
            var dimensions = BuildDimensionDefinitions(childTable);
            var parentDimensions = BuildDimensionDefinitions(parentTable);
            var filters = BuildFilterDefinitions(childTable);
            var parentFilters = BuildFilterDefinitions(parentTable);

            // For the worked example, the key is "orders-customerid-customers-id-inner-join" and
            // the name is "Orders with Customers"; the category comes from the child table.
            var opportunity = new ReportOpportunity
            {
                Key = $"{childTable.TableName}-{childColumn.ColumnName}-{parentTable.TableName}-{parentColumn.ColumnName}-inner-join".ToLowerInvariant(),
                Name = $"{ToDisplayName(childTable.TableName)} with {ToDisplayName(parentTable.TableName)}",
                ShortDescription = $"Inner join report: {childTable.TableName}.{childColumn.ColumnName} → {parentTable.TableName}.{parentColumn.ColumnName}.",
                BusinessPurpose = $"Combines {childTable.TableName} rows with matching {parentTable.TableName} rows using {childColumn.ColumnName}.",
                Category = InferCategory(childTable),
                Type = ReportType.Detail,
                Complexity = ReportComplexity.Moderate,
                Status = ReportStatus.Suggested,
                ConfidenceScore = 0.96m,
                BusinessValueScore = 0.94m,
                TechnicalFeasibilityScore = 0.99m,
                SourceProvider = schema.ProviderName,
                EngineVersion = "2.1-Phi"
            };

            opportunity.Id = CreateDeterministicGuid(opportunity.Key);
            // This replaces any initial reason list with the single reason passed in for this
            // pass.
            opportunity.WhySuggested = new List<string> { reason };
            // The fixed scores give 0.96×0.35 + 0.94×0.40 + 0.99×0.25 = 0.9595 for every joined
            // report.
            opportunity.OverallPriorityScore = CalculateOverallPriorityScore(
                opportunity.ConfidenceScore,
                opportunity.BusinessValueScore,
                opportunity.TechnicalFeasibilityScore);

            // The child is the primary table under alias t1 and the parent is the lookup under t2,
            // matching the left and right sides of the join below.
            opportunity.Tables.Add(new ReportTableUsage
            {
                SchemaName = childTable.SchemaName,
                TableName = childTable.TableName,
                Alias = "t1",
                IsPrimaryTable = true,
                Role = "Primary"
            });

            opportunity.Tables.Add(new ReportTableUsage
            {
                SchemaName = parentTable.SchemaName,
                TableName = parentTable.TableName,
                Alias = "t2",
                IsPrimaryTable = false,
                Role = "Lookup"
            });

            // IsInferred is set for declared-key joins too, so only the Reason text tells the two
            // passes apart.
            opportunity.Joins.Add(new ReportJoinDefinition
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

            // Aliases are prefixed with the table's display name because both tables may share
            // column names: Name becomes "Orders Name" and "Customers Name".
            opportunity.Columns.AddRange(BuildColumnUsages(childTable, true));
            opportunity.Columns.AddRange(BuildColumnUsages(parentTable, true));

            opportunity.Metrics.AddRange(metrics);
            opportunity.Metrics.AddRange(parentMetrics);
            opportunity.Dimensions.AddRange(dimensions);
            opportunity.Dimensions.AddRange(parentDimensions);
            opportunity.Filters.AddRange(filters);
            opportunity.Filters.AddRange(parentFilters);
            // Parameters come from the combined filter list, so in the example both Name filters
            // yield @Name. The default sort uses the child table's first metric, since it comes
            // first in the merged list.
            opportunity.Parameters.AddRange(BuildParameterDefinitions(opportunity.Filters));
            opportunity.DefaultSorts.AddRange(BuildDefaultSorts(opportunity.Metrics, opportunity.Dimensions));

            // Metric lists are never empty, so chart preview here comes down to whether either
            // table has a dimension column.
            opportunity.Preview = new PreviewDefinition
            {
                CanPreview = true,
                DefaultRowLimit = 0,
                SupportsPaging = true,
                SupportsChartPreview = opportunity.Metrics.Count > 0 && opportunity.Dimensions.Count > 0,
                EmptyStateMessage = "No rows returned."
            };

            opportunity.SupportedExports.Add(ExportFormat.Sql);
            opportunity.SupportedExports.Add(ExportFormat.Csv);
            opportunity.SupportedExports.Add(ExportFormat.Excel);
            opportunity.SupportedExports.Add(ExportFormat.Json);

            opportunities.Add(opportunity);
        }

        /// <summary>
        /// Builds one usage per column in OrdinalPosition order. With prefixAliasWithTableName, the
        /// alias joins the table and column display names, so order_items.unit_price gives "order
        /// items unit price"; otherwise the raw column name is used. SafeSelectExpression is copied
        /// from the column schema.
        /// </summary>
        private List<ReportColumnUsage> BuildColumnUsages(TableSchema table, bool prefixAliasWithTableName)
        {
            var results = new List<ReportColumnUsage>();

            foreach (var column in table.Columns.OrderBy(c => c.OrdinalPosition))
            {
                var alias = prefixAliasWithTableName
                    ? $"{ToDisplayName(table.TableName)} {ToDisplayName(column.ColumnName)}"
                    : column.ColumnName;

                results.Add(new ReportColumnUsage
                {
                    SchemaName = column.SchemaName,
                    TableName = column.TableName,
                    ColumnName = column.ColumnName,
                    Alias = alias,
                    IsDisplayed = true,
                    IsFilterable = true,
                    IsSortable = true,
                    IsGroupable = IsGroupableColumn(column),
                    IsParameterCandidate = true,
                    SemanticRole = InferSemanticRole(column),
                    SafeSelectExpression = column.SafeSelectExpression
                });
            }

            return results;
        }

        /// <summary>
        /// A column counts as an outgoing reference when it is ID-like, is not the table's primary
        /// identifier (compared by name, case-insensitively) and is not flagged as a primary key
        /// itself. Every column of a composite primary key is therefore excluded.
        /// </summary>
        private bool IsRelationshipIdColumn(
            DatabaseSchema schema,
            TableSchema table,
            ColumnSchema column,
            ColumnSchema primaryIdentifierColumn)
        {
            if (!IsIdLikeColumn(column))
                return false;

            if (primaryIdentifierColumn != null &&
                string.Equals(primaryIdentifierColumn.ColumnName, column.ColumnName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Prefer ID columns that are not the child table's own primary identifier
            if (column.IsPrimaryKey)
                return false;

            return true;
        }

        /// <summary>
        /// Picks the first ID-like primary-key column by ordinal position, or, failing that, the
        /// first ID-like column of any kind. For a table with no key flags and the columns OrderId
        /// then CustomerId, OrderId is chosen, which leaves CustomerId free to be matched as a
        /// reference. Returns null when no column is ID-like.
        /// </summary>
        private ColumnSchema GetPrimaryIdentifierColumn(TableSchema table)
        {
            if (table.Columns == null || table.Columns.Count == 0)
                return null;

            var pk = table.Columns
                .OrderBy(c => c.OrdinalPosition)
                .FirstOrDefault(c => c.IsPrimaryKey && IsIdLikeColumn(c));

            if (pk != null)
                return pk;

            return table.Columns
                .OrderBy(c => c.OrdinalPosition)
                .FirstOrDefault(IsIdLikeColumn);
        }

        /// <summary>
        /// Tries three tiers against the parent's key candidates. First, a column whose normalized
        /// name equals the child's. Second, one equal to the child's name with a leading parent
        /// removed. Third, the parent's primary identifier, when the child's name is the parent
        /// table name (singular or as written) plus id. Returns null when no tier applies.
        /// </summary>
        private ColumnSchema FindMatchingParentIdentifierColumn(
            TableSchema childTable,
            ColumnSchema childColumn,
            TableSchema parentTable)
        {
            if (parentTable.Columns == null || parentTable.Columns.Count == 0)
                return null;

            // Normalizing before comparison lets Customer_ID, customer-id and CustomerId all
            // become customerid.
            var childColumnName = NormalizeIdentifierName(childColumn.ColumnName);
            // Stripping changes only names that start with parent, e.g. parentcategoryid becomes
            // categoryid; other names pass through unchanged.
            var childColumnNameWithoutParentPrefix = RemoveParentPrefix(childColumnName);
            // Both forms are kept because Singularize only trims endings. For a table named Status
            // it gives statu, so the unaltered status is what matches StatusId.
            var parentTableSingular = Singularize(NormalizeIdentifierName(parentTable.TableName));
            var parentTableName = NormalizeIdentifierName(parentTable.TableName);

            // Only the parent's own key columns, or its primary identifier, can be matched, so a
            // sibling's non-key ID column never becomes a join target. Primary-key columns are
            // tried first, then by ordinal position, so when several parent columns match, the key
            // wins.
            var primaryIdentifier = GetPrimaryIdentifierColumn(parentTable);
            var parentIdentifierCandidates = parentTable.Columns
                .Where(c => IsIdLikeColumn(c) && (c.IsPrimaryKey || c == primaryIdentifier))
                .OrderByDescending(c => c.IsPrimaryKey)
                .ThenBy(c => c.OrdinalPosition)
                .ToList();

            // Tier one: a child column CustomerId matches a parent key named Customer_ID, since
            // both normalize to customerid.
            var exactMatch = parentIdentifierCandidates.FirstOrDefault(c =>
                NormalizeIdentifierName(c.ColumnName) == childColumnName);

            // IsSameColumn rejects pairing a column with itself, which can only happen when the
            // same table is passed as both sides.
            if (exactMatch != null && !IsSameColumn(childTable, childColumn, parentTable, exactMatch))
                return exactMatch;

            // Tier two: after stripping, ParentCategoryId matches a Categories key column named
            // CategoryId. A bare ParentId strips to id and so matches a key named Id in any table
            // that has one.
            var strippedMatch = parentIdentifierCandidates.FirstOrDefault(c =>
                NormalizeIdentifierName(c.ColumnName) == childColumnNameWithoutParentPrefix);

            if (strippedMatch != null && !IsSameColumn(childTable, childColumn, parentTable, strippedMatch))
                return strippedMatch;

            // Tier three applies only when the parent has a primary identifier, and it returns
            // that column whatever the column's own name is.
            if (primaryIdentifier != null && !IsSameColumn(childTable, childColumn, parentTable, primaryIdentifier))
            {
                // With Categories as the parent, both categoryid (from the singular) and
                // categoriesid (from the name as written) qualify, with or without a parent prefix
                // on the child column.
                if (childColumnName == parentTableSingular + "id" ||
                    childColumnName == parentTableName + "id" ||
                    childColumnNameWithoutParentPrefix == parentTableSingular + "id" ||
                    childColumnNameWithoutParentPrefix == parentTableName + "id")
                {
                    return primaryIdentifier;
                }
            }

            return null;
        }

        /// <summary>
        /// Compares the schema (null treated as empty), table and column names case-insensitively;
        /// all three must match.
        /// </summary>
        private bool IsSameColumn(TableSchema leftTable, ColumnSchema leftColumn, TableSchema rightTable, ColumnSchema rightColumn)
        {
            return string.Equals(leftTable.SchemaName ?? string.Empty, rightTable.SchemaName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && string.Equals(leftTable.TableName, rightTable.TableName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(leftColumn.ColumnName, rightColumn.ColumnName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Requires an ID-style name and then either an ID-style data type or a key or identity
        /// flag. The name test comes first, so a primary key named Code is not ID-like. The type
        /// tests are substring checks over both DataType and FullDataType, so int also covers
        /// integer and bigint.
        /// </summary>
        private bool IsIdLikeColumn(ColumnSchema column)
        {
            if (column == null)
                return false;

            var name = NormalizeIdentifierName(column.ColumnName);
            var dt = (column.DataType ?? string.Empty).Trim().ToLowerInvariant();
            var fullDt = (column.FullDataType ?? string.Empty).Trim().ToLowerInvariant();

            // Works on the normalized name, so Order_GUID becomes orderguid and passes on its guid
            // suffix.
            var idNameMatch =
                name == "id" ||
                name.EndsWith("id") ||
                name.EndsWith("guid") ||
                name.EndsWith("uuid") ||
                name.Contains("identifier");

            if (!idNameMatch)
                return false;

            var idDataTypeMatch =
                dt.Contains("int") || dt.Contains("bigint") || dt.Contains("smallint") || dt.Contains("tinyint") ||
                dt.Contains("integer") || dt.Contains("number") || dt.Contains("numeric") || dt.Contains("decimal") ||
                dt.Contains("uniqueidentifier") || dt.Contains("uuid") || dt.Contains("guid") || dt.Contains("blob") ||
                dt.Contains("binary") || dt.Contains("varbinary") || dt.Contains("raw") ||
                fullDt.Contains("int") || fullDt.Contains("bigint") || fullDt.Contains("smallint") || fullDt.Contains("tinyint") ||
                fullDt.Contains("integer") || fullDt.Contains("number") || fullDt.Contains("numeric") || fullDt.Contains("decimal") ||
                fullDt.Contains("uniqueidentifier") || fullDt.Contains("uuid") || fullDt.Contains("guid") || fullDt.Contains("blob") ||
                fullDt.Contains("binary") || fullDt.Contains("varbinary") || fullDt.Contains("raw");

            // A text-typed column with an ID-style name still qualifies when it is a key or
            // identity column.
            return idDataTypeMatch || column.IsPrimaryKey || column.IsForeignKey || column.IsIdentity;
        }

        /// <summary>
        /// Removes underscores, hyphens and spaces and lower-cases the rest; null becomes an empty
        /// string. For example, "Customer_ID" gives "customerid".
        /// </summary>
        private string NormalizeIdentifierName(string value)
        {
            return (value ?? string.Empty)
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Replace(" ", string.Empty)
                .Trim()
                .ToLowerInvariant();
        }

        /// <summary>
        /// Drops a leading parent only when something follows it, so parent on its own is returned
        /// unchanged. Callers pass text that is already normalized.
        /// </summary>
        private string RemoveParentPrefix(string value)
        {
            if (!string.IsNullOrWhiteSpace(value) &&
                value.StartsWith("parent", StringComparison.OrdinalIgnoreCase) &&
                value.Length > "parent".Length)
            {
                return value.Substring("parent".Length);
            }

            return value;
        }

        /// <summary>
        /// Forms the singular by suffix only. "ies" becomes y when more comes before it
        /// ("categories" → "category"); otherwise one trailing s is removed ("orders" → "order").
        /// Blank input gives an empty string, and "ies" on its own becomes "ie" through the s rule.
        /// </summary>
        private string Singularize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            if (value.EndsWith("ies", StringComparison.OrdinalIgnoreCase) && value.Length > 3)
                return value.Substring(0, value.Length - 3) + "y";

            if (value.EndsWith("s", StringComparison.OrdinalIgnoreCase) && value.Length > 1)
                return value.Substring(0, value.Length - 1);

            return value;
        }

        /// <summary>
        /// Builds usages in the order the table lists its columns, with raw names as aliases.
        /// Unlike the two-argument overload, it does not sort by OrdinalPosition or copy
        /// SafeSelectExpression.
        /// </summary>
        private List<ReportColumnUsage> BuildColumnUsages(TableSchema table)
        {
            var results = new List<ReportColumnUsage>();

            foreach (var column in table.Columns)
            {
                results.Add(new ReportColumnUsage
                {
                    SchemaName = column.SchemaName,
                    TableName = column.TableName,
                    ColumnName = column.ColumnName,
                    Alias = column.ColumnName,
                    IsDisplayed = true,
                    IsFilterable = true,
                    IsSortable = true,
                    IsGroupable = IsGroupableColumn(column),
                    IsParameterCandidate = true,
                    SemanticRole = InferSemanticRole(column)
                });
            }

            return results;
        }

        /// <summary>
        /// Each column that passes IsMetricColumn becomes a Sum metric keyed
        /// "&lt;table&gt;-&lt;column&gt;-sum" in lower case, e.g. "orderlines-unitprice-sum". It is
        /// formatted C2 when IsMoneyColumn is true and N2 otherwise, and the first one added is
        /// primary. Expects table.Columns to be non-null.
        /// </summary>
        private List<ReportMetricDefinition> BuildMetricDefinitions(TableSchema table)
        {
            var metrics = new List<ReportMetricDefinition>();

            foreach (var column in table.Columns)
            {
                if (IsMetricColumn(column))
                {
                    metrics.Add(new ReportMetricDefinition
                    {
                        Key = $"{table.TableName}-{column.ColumnName}-sum".ToLowerInvariant(),
                        Name = ToDisplayName(column.ColumnName),
                        Description = $"Aggregated metric for {column.ColumnName}.",
                        SourceSchema = column.SchemaName,
                        SourceTable = column.TableName,
                        SourceColumn = column.ColumnName,
                        AggregateFunction = AggregateFunction.Sum,
                        DataType = column.DataType,
                        FormatString = IsMoneyColumn(column) ? "C2" : "N2",
                        IsPrimaryMetric = metrics.Count == 0
                    });
                }
            }

            // With no metric column, the list gets a single primary COUNT(*) metric keyed
            // "<table>-count", so the result is never empty and callers' metric checks always
            // pass.
            if (metrics.Count == 0)
            {
                metrics.Add(new ReportMetricDefinition
                {
                    Key = $"{table.TableName}-count".ToLowerInvariant(),
                    Name = "Record Count",
                    Description = $"Count of rows in {table.TableName}.",
                    SourceSchema = table.SchemaName,
                    SourceTable = table.TableName,
                    SourceColumn = "*",
                    AggregateFunction = AggregateFunction.Count,
                    DataType = "int",
                    FormatString = "N0",
                    IsPrimaryMetric = true
                });
            }

            return metrics;
        }

        /// <summary>
        /// Text, character, date and time types, and any foreign-key column, become dimensions;
        /// only DataType is read, not FullDataType. The key has no suffix, e.g. "orders-status",
        /// and IsDateDimension uses the fuller date test, which also reads the column name.
        /// </summary>
        private List<ReportDimensionDefinition> BuildDimensionDefinitions(TableSchema table)
        {
            var dimensions = new List<ReportDimensionDefinition>();

            foreach (var column in table.Columns)
            {
                if (IsDimensionColumn(column))
                {
                    dimensions.Add(new ReportDimensionDefinition
                    {
                        Key = $"{table.TableName}-{column.ColumnName}".ToLowerInvariant(),
                        Name = ToDisplayName(column.ColumnName),
                        Description = $"Dimension based on {column.ColumnName}.",
                        SourceSchema = column.SchemaName,
                        SourceTable = column.TableName,
                        SourceColumn = column.ColumnName,
                        DataType = column.DataType,
                        IsDateDimension = IsDateColumn(column),
                        IsPrimaryDimension = dimensions.Count == 0
                    });
                }
            }

            return dimensions;
        }

        /// <summary>
        /// Adds one filter per column that is a dimension or a metric, so a column passing both
        /// tests still yields a single filter. Date columns get Between and all others Equals; none
        /// are required.
        /// </summary>
        private List<ReportFilterDefinition> BuildFilterDefinitions(TableSchema table)
        {
            var filters = new List<ReportFilterDefinition>();

            foreach (var column in table.Columns)
            {
                if (IsFilterCandidate(column))
                {
                    filters.Add(new ReportFilterDefinition
                    {
                        Key = $"{table.TableName}-{column.ColumnName}-filter".ToLowerInvariant(),
                        Label = ToDisplayName(column.ColumnName),
                        SourceSchema = column.SchemaName,
                        SourceTable = column.TableName,
                        SourceColumn = column.ColumnName,
                        Operator = IsDateColumn(column) ? FilterOperator.Between : FilterOperator.Equals,
                        IsRequired = false,
                        IsUserVisible = true
                    });
                }
            }

            return filters;
        }

        private List<ReportParameterDefinition> BuildParameterDefinitions(List<ReportFilterDefinition> filters)
        {
            var parameters = new List<ReportParameterDefinition>();

            foreach (var filter in filters)
            {
                parameters.Add(new ReportParameterDefinition
                {
                    Name = "@" + ToPascalCase(filter.SourceColumn),
                    Label = filter.Label,
                    DataType = "string",
                    IsRequired = false,
                    UiControlType = InferUiControlType(filter),
                    MapsToFilterKey = filter.Key
                });
            }

            return parameters;
        }

        /// <summary>
        /// Returns at most one sort: the first metric, descending, when any metric exists; else the
        /// first dimension, ascending; else none.
        /// </summary>
        private List<ReportSortDefinition> BuildDefaultSorts(List<ReportMetricDefinition> metrics, List<ReportDimensionDefinition> dimensions)
        {
            var sorts = new List<ReportSortDefinition>();

            if (metrics.Count > 0)
            {
                sorts.Add(new ReportSortDefinition
                {
                    ColumnOrMetricKey = metrics.First().Key,
                    Descending = true,
                    SortOrder = 1
                });
            }
            else if (dimensions.Count > 0)
            {
                sorts.Add(new ReportSortDefinition
                {
                    ColumnOrMetricKey = dimensions.First().Key,
                    Descending = false,
                    SortOrder = 1
                });
            }

            return sorts;
        }

        /// <summary>
        /// Lower-cases the table name only, so order_items gives order_items-overview.
        /// </summary>
        private string BuildKey(TableSchema table)
        {
            return $"{table.TableName}-overview".ToLowerInvariant();
        }

        /// <summary>
        /// Uses ToDisplayName, so OrderItems gives "Order Items Overview", while order_items gives
        /// "order items Overview" because case is not changed.
        /// </summary>
        private string BuildName(TableSchema table)
        {
            return $"{ToDisplayName(table.TableName)} Overview";
        }

        /// <summary>
        /// The tests run in the order shown and the first substring hit wins, so CustomerOrders is
        /// Sales rather than Customer. A name that matches none of the lists is Operations. The
        /// table name must be non-null.
        /// </summary>
        private ReportCategory InferCategory(TableSchema table)
        {
            var tableName = table.TableName.ToLowerInvariant();

            if (tableName.Contains("sale") || tableName.Contains("order") || tableName.Contains("invoice"))
                return ReportCategory.Sales;

            if (tableName.Contains("customer") || tableName.Contains("contact"))
                return ReportCategory.Customer;

            if (tableName.Contains("vendor") || tableName.Contains("supplier") || tableName.Contains("purchase"))
                return ReportCategory.Purchasing;

            if (tableName.Contains("inventory") || tableName.Contains("stock") || tableName.Contains("warehouse"))
                return ReportCategory.Inventory;

            if (tableName.Contains("employee") || tableName.Contains("staff") || tableName.Contains("hr"))
                return ReportCategory.Employee;

            if (tableName.Contains("audit") || tableName.Contains("log"))
                return ReportCategory.Audit;

            if (tableName.Contains("account") || tableName.Contains("payment") || tableName.Contains("finance"))
                return ReportCategory.Finance;

            return ReportCategory.Operations;
        }

        /// <summary>
        /// Aggregate when both metrics and dimensions exist, Summary with metrics only, Detail
        /// otherwise.
        /// </summary>
        private ReportType InferReportType(List<ReportMetricDefinition> metrics, List<ReportDimensionDefinition> dimensions)
        {
            if (metrics.Count > 0 && dimensions.Count > 0)
                return ReportType.Aggregate;

            if (metrics.Count > 0)
                return ReportType.Summary;

            return ReportType.Detail;
        }

        /// <summary>
        /// Thresholds on the column count: 20 or more is Advanced, 10 to 19 is Moderate, and fewer
        /// is Simple.
        /// </summary>
        private ReportComplexity InferComplexity(TableSchema table)
        {
            if (table.Columns.Count >= 20) return ReportComplexity.Advanced;
            if (table.Columns.Count >= 10) return ReportComplexity.Moderate;
            return ReportComplexity.Simple;
        }

        /// <summary>
        /// Starts at 0.50 and adds 0.10 for any primary key, 0.10 for any foreign key, and 0.15
        /// each for metrics and dimensions. All four together give 1.00, which is capped to 0.99.
        /// </summary>
        private decimal CalculateConfidenceScore(TableSchema table, List<ReportMetricDefinition> metrics, List<ReportDimensionDefinition> dimensions)
        {
            decimal score = 0.50m;

            if (table.Columns.Any(c => c.IsPrimaryKey)) score += 0.10m;
            if (table.Columns.Any(c => c.IsForeignKey)) score += 0.10m;
            if (metrics.Count > 0) score += 0.15m;
            if (dimensions.Count > 0) score += 0.15m;

            return Math.Min(score, 0.99m);
        }

        /// <summary>
        /// Starts at 0.40 and adds 0.25 for metrics, 0.20 for dimensions and 0.15 for any
        /// money-like column. All three together reach 1.00, which is capped to 0.99.
        /// </summary>
        private decimal CalculateBusinessValueScore(TableSchema table, List<ReportMetricDefinition> metrics, List<ReportDimensionDefinition> dimensions)
        {
            decimal score = 0.40m;

            if (metrics.Count > 0) score += 0.25m;
            if (dimensions.Count > 0) score += 0.20m;
            if (table.Columns.Any(c => IsMoneyColumn(c))) score += 0.15m;

            return Math.Min(score, 0.99m);
        }

        /// <summary>
        /// A weighted sum with weights 0.35, 0.40 and 0.25, which total 1, so three scores below 1
        /// give a result below 1. The result is rounded to four places with decimal's default
        /// midpoint-to-even rule.
        /// </summary>
        private decimal CalculateOverallPriorityScore(
            decimal confidenceScore,
            decimal businessValueScore,
            decimal technicalFeasibilityScore)
        {
            return Math.Round(
                (confidenceScore * 0.35m) +
                (businessValueScore * 0.40m) +
                (technicalFeasibilityScore * 0.25m),
                4);
        }

        /// <summary>
        /// Decides whether a column should be summed. It rejects key-like and relationship-like
        /// names, then anything date-like by name or type. It then accepts integer types only for
        /// count or duration names, and other columns only for decimal, numeric, money, real, float
        /// or double types. For example, a decimal Freight is a metric, an int Quantity is a
        /// metric, and an int Stock is not.
        /// </summary>
        private bool IsMetricColumn(ColumnSchema column)
        {
            if (column == null)
                return false;

            var name = (column.ColumnName ?? string.Empty).Trim().ToLowerInvariant();
            var nameNormalized = name.Replace(" ", "").Replace("_", "").Replace("-", "");
            var dataType = (column.DataType ?? string.Empty).Trim().ToLowerInvariant();
            var fullType = (column.FullDataType ?? string.Empty).Trim().ToLowerInvariant();

            // Key and identity flags, or an id-style name, end the test early whatever the data
            // type.
            if (nameNormalized.EndsWith("id") ||
                nameNormalized == "id" ||
                nameNormalized.Contains("identifier") ||
                column.IsPrimaryKey ||
                column.IsForeignKey ||
                column.IsIdentity)
            {
                return false;
            }

            // These are substring tests on the normalized name, so they also reject names that
            // merely contain a listed word, such as CustomerRating through customer.
            if (nameNormalized.Contains("reportsto") ||
                nameNormalized.EndsWith("to") ||
                nameNormalized.EndsWith("from") ||
                nameNormalized.EndsWith("by") ||
                nameNormalized.Contains("parent") ||
                nameNormalized.Contains("owner") ||
                nameNormalized.Contains("user") ||
                nameNormalized.Contains("employee") ||
                nameNormalized.Contains("customer") ||
                nameNormalized.Contains("vendor") ||
                nameNormalized.Contains("supplier") ||
                nameNormalized.Contains("account") ||
                nameNormalized.Contains("rep") ||
                nameNormalized.Contains("manager") ||
                nameNormalized.Contains("supervisor") ||
                nameNormalized.Contains("status") ||
                nameNormalized.Contains("type") ||
                nameNormalized.Contains("category") ||
                nameNormalized.Contains("code") ||
                nameNormalized.Contains("key"))
            {
                return false;
            }

            // IsDateColumn covers most of the date name words below; this extra list adds
            // expiration and posted.
            if (IsDateColumn(column))
                return false;

            if (nameNormalized.Contains("date") ||
                nameNormalized.Contains("time") ||
                nameNormalized.Contains("timestamp") ||
                nameNormalized.Contains("created") ||
                nameNormalized.Contains("modified") ||
                nameNormalized.Contains("updated") ||
                nameNormalized.Contains("birth") ||
                nameNormalized.Contains("hire") ||
                nameNormalized.Contains("start") ||
                nameNormalized.Contains("end") ||
                nameNormalized.Contains("due") ||
                nameNormalized.Contains("ship") ||
                nameNormalized.Contains("delivery") ||
                nameNormalized.Contains("expiry") ||
                nameNormalized.Contains("expiration") ||
                nameNormalized.Contains("valid") ||
                nameNormalized.Contains("posted"))
            {
                return false;
            }

            if (dataType.Contains("date") ||
                dataType.Contains("time") ||
                dataType.Contains("timestamp") ||
                dataType.Contains("datetime") ||
                dataType.Contains("smalldatetime") ||
                dataType.Contains("datetime2") ||
                dataType.Contains("datetimeoffset") ||
                dataType.Contains("interval") ||
                fullType.Contains("date") ||
                fullType.Contains("time") ||
                fullType.Contains("timestamp") ||
                fullType.Contains("datetime") ||
                fullType.Contains("smalldatetime") ||
                fullType.Contains("datetime2") ||
                fullType.Contains("datetimeoffset") ||
                fullType.Contains("interval"))
            {
                return false;
            }

            // Integer types are matched by whole name, so only an exact type name such as int or
            // bigint takes this branch. An integer column becomes a metric only when its name
            // signals a count or a duration.
            var isIntegerType =
                dataType == "int" || dataType == "integer" || dataType == "bigint" ||
                dataType == "smallint" || dataType == "tinyint" ||
                fullType == "int" || fullType == "integer" || fullType == "bigint" ||
                fullType == "smallint" || fullType == "tinyint";

            if (isIntegerType)
            {
                return
                    nameNormalized.Contains("quantity") ||
                    nameNormalized == "qty" ||
                    nameNormalized.Contains("units") ||
                    nameNormalized.Contains("hours") ||
                    nameNormalized.Contains("minutes") ||
                    nameNormalized.Contains("seconds") ||
                    nameNormalized.Contains("itemcount") ||
                    nameNormalized.Contains("seatcount") ||
                    nameNormalized.Contains("unitcount") ||
                    nameNormalized.Contains("linecount");
            }

            // Non-integer columns are metrics only when a numeric type word appears in either type
            // string, so a text column named Amount is not summed.
            return
                dataType.Contains("decimal") ||
                dataType.Contains("numeric") ||
                dataType.Contains("money") ||
                dataType.Contains("real") ||
                dataType.Contains("float") ||
                dataType.Contains("double") ||
                fullType.Contains("decimal") ||
                fullType.Contains("numeric") ||
                fullType.Contains("money") ||
                fullType.Contains("real") ||
                fullType.Contains("float") ||
                fullType.Contains("double");
        }

        /// <summary>
        /// Assumes a non-null column. char also covers varchar and nvarchar, and a foreign-key flag
        /// makes a column a dimension whatever its type.
        /// </summary>
        private bool IsDimensionColumn(ColumnSchema column)
        {
            var dataType = (column.DataType ?? string.Empty).ToLowerInvariant();

            return dataType.Contains("char")
                || dataType.Contains("text")
                || dataType.Contains("date")
                || dataType.Contains("time")
                || column.IsForeignKey;
        }

        /// <summary>
        /// A column is offered as a filter when it is either a dimension or a metric.
        /// </summary>
        private bool IsFilterCandidate(ColumnSchema column)
        {
            return IsDimensionColumn(column) || IsMetricColumn(column);
        }

        /// <summary>
        /// A column is groupable exactly when it is a dimension.
        /// </summary>
        private bool IsGroupableColumn(ColumnSchema column)
        {
            return IsDimensionColumn(column);
        }

        /// <summary>
        /// Name words are tried before types, so a column named ShipDate counts as a date even when
        /// its declared type is text. Otherwise, any date or time word in either type string
        /// decides.
        /// </summary>
        private bool IsDateColumn(ColumnSchema column)
        {
            if (column == null)
                return false;

            var dataType = (column.DataType ?? string.Empty).Trim().ToLowerInvariant();
            var fullType = (column.FullDataType ?? string.Empty).Trim().ToLowerInvariant();
            var name = (column.ColumnName ?? string.Empty).Trim().ToLowerInvariant();
            var normalized = name.Replace(" ", "").Replace("_", "").Replace("-", "");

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

            return
                dataType.Contains("date") ||
                dataType.Contains("time") ||
                dataType.Contains("timestamp") ||
                dataType.Contains("datetime") ||
                dataType.Contains("smalldatetime") ||
                dataType.Contains("datetime2") ||
                dataType.Contains("datetimeoffset") ||
                dataType.Contains("interval") ||
                fullType.Contains("date") ||
                fullType.Contains("time") ||
                fullType.Contains("timestamp") ||
                fullType.Contains("datetime") ||
                fullType.Contains("smalldatetime") ||
                fullType.Contains("datetime2") ||
                fullType.Contains("datetimeoffset") ||
                fullType.Contains("interval");
        }

        /// <summary>
        /// A column is money-like when its type is money, decimal or numeric, or when its name
        /// contains amount, total, price, cost or revenue regardless of type, so an integer
        /// TotalItems also counts. Assumes a non-null column.
        /// </summary>
        private bool IsMoneyColumn(ColumnSchema column)
        {
            var dataType = (column.DataType ?? string.Empty).ToLowerInvariant();
            var name = (column.ColumnName ?? string.Empty).ToLowerInvariant();

            return dataType.Contains("money")
                || dataType.Contains("decimal")
                || dataType.Contains("numeric")
                || name.Contains("amount")
                || name.Contains("total")
                || name.Contains("price")
                || name.Contains("cost")
                || name.Contains("revenue");
        }

        /// <summary>
        /// The first matching test wins: a column that is both a primary and a foreign key reports
        /// PrimaryKey, and the date test comes before the money test.
        /// </summary>
        private string InferSemanticRole(ColumnSchema column)
        {
            if (column.IsPrimaryKey) return "PrimaryKey";
            if (column.IsForeignKey) return "ForeignKey";
            if (IsDateColumn(column)) return "Date";
            if (IsMoneyColumn(column)) return "Amount";
            return "Attribute";
        }

        /// <summary>
        /// Between filters, which BuildFilterDefinitions gives only to date columns, get a
        /// date-range control; all others get a text box.
        /// </summary>
        private string InferUiControlType(ReportFilterDefinition filter)
        {
            if (filter.Operator == FilterOperator.Between)
                return "daterange";

            return "textbox";
        }

        /// <summary>
        /// Replaces underscores with spaces and splits PascalCase, so "OrderDate" and "Order_Date"
        /// both give "Order Date". "CustomerID" gives "Customer I D" because every capital letter
        /// starts a chunk.
        /// </summary>
        private string ToDisplayName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var normalized = value.Replace("_", " ");
            return string.Join(" ", SplitPascalCase(normalized));
        }

        /// <summary>
        /// Splits on underscores and spaces and upper-cases the first letter of each part, leaving
        /// the rest as is. "order_date" and "order date" give "OrderDate", "OrderDate" stays
        /// unchanged, and hyphens are not split.
        /// </summary>
        private string ToPascalCase(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var parts = value.Replace("_", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return string.Concat(parts.Select(part => char.ToUpperInvariant(part[0]) + part.Substring(1)));
        }

        /// <summary>
        /// Lazily yields chunks of the text, starting a new chunk at each upper-case letter that
        /// does not follow whitespace; spaces stay inside chunks.
        /// </summary>
        private IEnumerable<string> SplitPascalCase(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                yield break;

            var current = value[0].ToString();

            for (int i = 1; i < value.Length; i++)
            {
                var ch = value[i];

                // The whitespace guard keeps "Order Date" as one chunk, because the D follows a
                // space.
                if (char.IsUpper(ch) && current.Length > 0 && !char.IsWhiteSpace(current[^1]))
                {
                    yield return current;
                    current = ch.ToString();
                }
                else
                {
                    current += ch;
                }
            }

            // The last chunk is yielded unless it is only whitespace.
            if (!string.IsNullOrWhiteSpace(current))
                yield return current;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the input with MD5 and uses the 16-byte digest as the GUID
        /// bytes, so the same key yields the same Id in every run. Blank input gets a fresh random
        /// GUID instead.
        /// </summary>
        private static Guid CreateDeterministicGuid(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return Guid.NewGuid();

            using var md5 = MD5.Create();
            var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
            var guidBytes = new byte[16];
            Array.Copy(bytes, 0, guidBytes, 0, 16);
            return new Guid(guidBytes);
        }
    }
}
