/*
 * Turns a database schema description into suggested report definitions: one straight detail
 * report for every table that has columns, plus one inner-join report for each table whose columns
 * link to other tables. Tables are walked in schema-then-table-name order. Metrics, dimensions,
 * filters, parameters and default sorts come from heuristics over column names, data types and key
 * flags. Links come first from declared foreign keys and then from ID-like columns matched by name
 * to another table's identifier. Each report's Id is hashed from its key, so identical input gives
 * identical Ids. Nothing is awaited, and results are returned as already-completed tasks.
 */
using PeltaVel.Reporting.Enums;
using PeltaVel.Reporting.Interfaces;
using PeltaVel.Reporting.Models;
using PeltaVel.Schema.Models;
using System.Security.Cryptography;
using System.Text;
using DatabaseSchemaModel = PeltaVel.Schema.Models.DatabaseSchema;

namespace PeltaVel.Reporting.Services;

/// <summary>
/// Declares no fields, so each call works only from its arguments and keeps no state between calls.
/// </summary>
public class ReportOpportunityEngine : IReportOpportunityEngine
{
    /// <summary>
    /// The flag is never read. The call is forwarded to the one-argument overload, so both
    /// overloads return the same list for the same schema.
    /// </summary>
    public Task<List<ReportOpportunity>> GenerateReportOpportunitiesAsync(
        DatabaseSchemaModel databaseSchema,
        bool useAdvancedLlm = false)
    {
        return GenerateReportOpportunitiesAsync(databaseSchema);
    }

    /// <summary>
    /// The result lists every table-detail report in schema-then-table order, followed by the
    /// joined reports in that same order. Duplicate keys are then collapsed, ignoring case.
    /// </summary>
    public Task<List<ReportOpportunity>> GenerateReportOpportunitiesAsync(DatabaseSchemaModel databaseSchema)
    {
        var opportunities = new List<ReportOpportunity>();

        // A null schema, a null table list or an empty table list yields an empty list, never
        // null, and no joined-report pass runs.
        if (databaseSchema == null ||
            databaseSchema.Tables == null ||
            databaseSchema.Tables.Count == 0)
        {
            return Task.FromResult(opportunities);
        }

        // Sorting here makes the output order independent of the order in which the schema lists
        // its tables.
        foreach (var table in databaseSchema.Tables
                     .OrderBy(t => t.SchemaName)
                     .ThenBy(t => t.TableName))
        {
            // A table with no columns gets no report at all. GenerateJoinedReports applies the
            // same skip, so such a table also gets no joined report.
            if (table.Columns == null || table.Columns.Count == 0)
            {
                continue;
            }

            // Metrics and dimensions are computed once and reused later for the default sort, so
            // the sort key always refers to an entry in this report's own Metrics list.
            var metrics = BuildMetricDefinitions(table);
            var dimensions = BuildDimensionDefinitions(table);
            // The filters feed BuildParameterDefinitions below, which makes one parameter per
            // filter.
            var filters = BuildFilterDefinitions(table);

            // The detail report uses fixed scores rather than the Calculate*Score helpers, so
            // every table gets the same confidence, value and feasibility regardless of its
            // columns. Its Type is always Detail.
            var opportunity = new ReportOpportunity
            {
                Key = BuildKey(table),
                Name = BuildName(table),
                ShortDescription = $"Straight table report returning every column from {table.FullName}.",
                BusinessPurpose = $"Shows every column and every row available from {table.FullName}.",
                Category = InferCategory(table),
                Type = ReportType.Detail,
                Complexity = InferComplexity(table),
                Status = ReportStatus.Suggested,
                ConfidenceScore = 0.99m,
                BusinessValueScore = 0.95m,
                TechnicalFeasibilityScore = 0.99m,
                SourceProvider = databaseSchema.ProviderName,
                EngineVersion = "1.0.0"
            };

            // The Key must be set before this line, because the Id is an MD5 hash of it. Schema
            // "dbo" and table "Orders" give key "dbo-orders-table-detail", and that key always
            // maps to the same Guid.
            opportunity.Id = CreateDeterministicGuid(opportunity.Key);
            // With 0.99, 0.95 and 0.99 this gives 0.3465 + 0.38 + 0.2475 = 0.974, stored as
            // 0.9740.
            opportunity.OverallPriorityScore = CalculateOverallPriorityScore(
                opportunity.ConfidenceScore,
                opportunity.BusinessValueScore,
                opportunity.TechnicalFeasibilityScore);

            opportunity.WhySuggested.Add($"Table {table.FullName} contains {table.Columns.Count} columns.");
            opportunity.WhySuggested.Add("Required base report: every database table gets one straight report returning all columns.");

            // These extra reasons are added only when the column flags show a key. A table with
            // neither key flag keeps just the two lines above.
            if (table.Columns.Any(c => c.IsPrimaryKey))
            {
                opportunity.WhySuggested.Add("Primary key detected.");
            }

            if (table.Columns.Any(c => c.IsForeignKey))
            {
                opportunity.WhySuggested.Add("Foreign key relationship(s) detected.");
            }

            // The detail report uses a single table with alias "t", so it has no joins.
            opportunity.Tables.Add(new ReportTableUsage
            {
                SchemaName = table.SchemaName,
                TableName = table.TableName,
                Alias = "t",
                IsPrimaryTable = true,
                Role = "Primary"
            });

            // Columns are added in OrdinalPosition order with the raw column name as alias. Every
            // column is displayed, filterable, sortable and a parameter candidate. Only columns
            // that IsDimensionColumn accepts are groupable.
            foreach (var column in table.Columns.OrderBy(c => c.OrdinalPosition))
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
                    SemanticRole = InferSemanticRole(column),
                    SafeSelectExpression = column.SafeSelectExpression
                });
            }

            // The metric, dimension and filter lists follow the columns' stored list order, not
            // ordinal order, so their order can differ from Columns above.
            opportunity.Metrics.AddRange(metrics);
            opportunity.Dimensions.AddRange(dimensions);
            opportunity.Filters.AddRange(filters);
            opportunity.Parameters.AddRange(BuildParameterDefinitions(filters));
            // BuildMetricDefinitions never returns an empty list, so this sort is always on the
            // first metric, descending.
            opportunity.DefaultSorts.AddRange(BuildDefaultSorts(metrics, dimensions));

            opportunity.Preview = new PreviewDefinition
            {
                CanPreview = true,
                DefaultRowLimit = 0,
                SupportsPaging = true,
                SupportsChartPreview = false,
                EmptyStateMessage = "No rows returned."
            };

            // Both report kinds advertise the same four export formats.
            opportunity.SupportedExports.Add(ExportFormat.Sql);
            opportunity.SupportedExports.Add(ExportFormat.Csv);
            opportunity.SupportedExports.Add(ExportFormat.Excel);
            opportunity.SupportedExports.Add(ExportFormat.Json);

            opportunities.Add(opportunity);
        }

        // Joined reports are appended after all detail reports. Their keys end in
        // "-inner-join-related-id-tables", so they never collide with detail keys, which end in
        // "-table-detail".
        opportunities.AddRange(GenerateJoinedReports(databaseSchema));

        // GroupBy yields groups in order of each key's first appearance, and First keeps the
        // earliest report for each key. Joined keys contain only the table name, so same-named
        // tables in two schemas share one key, and only the report for the schema that sorts first
        // survives.
        return Task.FromResult(opportunities
            .GroupBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList());
    }

    /// <summary>
    /// Builds at most one joined report per table. It uses the same null guards and ordering as the
    /// caller, and it skips tables with no columns and tables for which no relationship is found.
    /// </summary>
    private List<ReportOpportunity> GenerateJoinedReports(DatabaseSchemaModel schema)
    {
        var opportunities = new List<ReportOpportunity>();

        if (schema == null ||
            schema.Tables == null ||
            schema.Tables.Count == 0)
        {
            return opportunities;
        }

        foreach (var table in schema.Tables
                     .OrderBy(t => t.SchemaName)
                     .ThenBy(t => t.TableName))
        {
            if (table.Columns == null || table.Columns.Count == 0)
            {
                continue;
            }

            var relationships = FindRelationshipsForTable(schema, table);

            if (relationships.Count == 0)
            {
                continue;
            }

            // This reason string becomes the first WhySuggested entry. Each relationship's own
            // reason is appended after it.
            AddJoinedReport(
                opportunities,
                schema,
                table,
                relationships,
                "Inferred ID relationship(s) from ID columns in this table.");
        }

        return opportunities.ToList();
    }

    /// <summary>
    /// Collects the links from one table to others in two passes. Declared foreign keys come first,
    /// in the order schema.ForeignKeys lists them. Name-inferred links follow, in column ordinal
    /// order. A shared seen set drops a pair that both passes find.
    /// </summary>
    private List<InferredRelationship> FindRelationshipsForTable(
        DatabaseSchemaModel schema,
        TableSchema childTable)
    {
        var relationships = new List<InferredRelationship>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Computed once up front so the name-based pass can skip the table's own identifier
        // column.
        var primaryIdentifierColumn = GetPrimaryIdentifierColumn(childTable);

        // When the schema carries no foreign-key list, only name-based inference runs.
        if (schema.ForeignKeys != null)
        {
            foreach (var fk in schema.ForeignKeys)
            {
                // Only keys whose Parent side names this table are used; that side holds the
                // referencing column. A null schema name is compared as empty, so null and ""
                // match each other.
                if (!string.Equals(childTable.SchemaName ?? string.Empty, fk.ParentSchemaName ?? string.Empty, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(childTable.TableName, fk.ParentTableName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The referenced table is taken as the first table whose schema and name match,
                // ignoring case.
                var parentTable = schema.Tables.FirstOrDefault(t =>
                    string.Equals(t.SchemaName ?? string.Empty, fk.ReferencedSchemaName ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(t.TableName, fk.ReferencedTableName, StringComparison.OrdinalIgnoreCase));

                var childColumn = childTable.Columns.FirstOrDefault(c =>
                    string.Equals(c.ColumnName, fk.ParentColumnName, StringComparison.OrdinalIgnoreCase));

                var parentColumn = parentTable?.Columns.FirstOrDefault(c =>
                    string.Equals(c.ColumnName, fk.ReferencedColumnName, StringComparison.OrdinalIgnoreCase));

                // A foreign key is dropped unless the referenced table, the local column and the
                // referenced column all resolve. An example is a key pointing at a table that is
                // absent from schema.Tables.
                if (parentTable != null && childColumn != null && parentColumn != null)
                {
                    AddRelationshipIfNew(
                        relationships,
                        seen,
                        childTable,
                        parentTable,
                        childColumn,
                        parentColumn,
                        $"Foreign key {fk.ParentColumnName} → {fk.ReferencedColumnName}");
                }
            }
        }

        // Second pass: each ID-like column that is neither the table's primary identifier nor a
        // primary key is tried against every other table.
        foreach (var column in childTable.Columns.OrderBy(c => c.OrdinalPosition))
        {
            if (!IsRelationshipIdColumn(
                    schema,
                    childTable,
                    column,
                    primaryIdentifierColumn))
            {
                continue;
            }

            // Candidate parents are tried in schema-then-table order. Together with the break
            // below, a column that could match several tables links only to the first of them.
            foreach (var parentTable in schema.Tables
                         .OrderBy(t => t.SchemaName)
                         .ThenBy(t => t.TableName))
            {
                // The table itself is never a candidate here, so a self-reference can only come
                // from a declared foreign key.
                if (string.Equals(childTable.SchemaName ?? string.Empty, parentTable.SchemaName ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(childTable.TableName, parentTable.TableName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var matchingColumn = FindMatchingParentIdentifierColumn(
                    childTable,
                    column,
                    parentTable);

                if (matchingColumn != null)
                {
                    AddRelationshipIfNew(
                        relationships,
                        seen,
                        childTable,
                        parentTable,
                        column,
                        matchingColumn,
                        $"Inferred ID relationship {childTable.TableName}.{column.ColumnName} → {parentTable.TableName}.{matchingColumn.ColumnName}");

                    // Stops after the first parent, so one column yields at most one inferred
                    // link.
                    break;
                }
            }
        }

        return relationships;
    }

    /// <summary>
    /// Adds a link unless the same child column to parent column pair was already recorded. The
    /// first reason recorded wins, so a declared foreign key keeps its own reason over an inferred
    /// duplicate.
    /// </summary>
    private void AddRelationshipIfNew(
        List<InferredRelationship> relationships,
        HashSet<string> seen,
        TableSchema childTable,
        TableSchema parentTable,
        ColumnSchema childColumn,
        ColumnSchema parentColumn,
        string reason)
    {
        // The key is lowercased and includes schema, table and column on both sides, for example
        // "dbo.orders.customerid->dbo.customers.customerid". Null schema names become empty
        // segments.
        var key = $"{childTable.SchemaName}.{childTable.TableName}.{childColumn.ColumnName}->{parentTable.SchemaName}.{parentTable.TableName}.{parentColumn.ColumnName}".ToLowerInvariant();

        if (!seen.Add(key))
        {
            return;
        }

        relationships.Add(new InferredRelationship
        {
            ChildTable = childTable,
            ParentTable = parentTable,
            ChildColumn = childColumn,
            ParentColumn = parentColumn,
            Reason = reason
        });
    }

    /// <summary>
    /// Builds one inner-join report centred on the child table. The child is alias t1, each
    /// distinct parent gets the next alias, every relationship adds its own join, and measures come
    /// only from the child table.
    /// </summary>
    private void AddJoinedReport(
        List<ReportOpportunity> opportunities,
        DatabaseSchemaModel schema,
        TableSchema childTable,
        List<InferredRelationship> relationships,
        string reason)
    {
        if (relationships == null || relationships.Count == 0)
        {
            return;
        }

        // The key uses only the table name, lowercased. "Orders" gives
        // "orders-inner-join-related-id-tables", and its Id is hashed from that.
        var key = $"{childTable.TableName}-inner-join-related-id-tables".ToLowerInvariant();

        var opportunity = new ReportOpportunity
        {
            Id = CreateDeterministicGuid(key),
            Key = key,
            Name = $"{ToDisplayName(childTable.TableName)} with Related Tables",
            ShortDescription = $"Inner join report using ID fields found in {childTable.TableName}.",
            BusinessPurpose = $"Combines {childTable.TableName} rows with matching related table rows using ID columns.",
            Category = InferCategory(childTable),
            Type = ReportType.Detail,
            Complexity = ReportComplexity.Moderate,
            Status = ReportStatus.Suggested,
            ConfidenceScore = 0.96m,
            BusinessValueScore = 0.94m,
            TechnicalFeasibilityScore = 0.99m,
            SourceProvider = schema.ProviderName,
            EngineVersion = "1.1.0",
            WhySuggested = new List<string> { reason }
        };

        // 0.96, 0.94 and 0.99 give 0.336 + 0.376 + 0.2475 = 0.9595.
        opportunity.OverallPriorityScore = CalculateOverallPriorityScore(
            opportunity.ConfidenceScore,
            opportunity.BusinessValueScore,
            opportunity.TechnicalFeasibilityScore);

        opportunity.Tables.Add(new ReportTableUsage
        {
            SchemaName = childTable.SchemaName,
            TableName = childTable.TableName,
            Alias = "t1",
            IsPrimaryTable = true,
            Role = "Primary"
        });

        // Several relationships to the same parent table reuse one table entry and alias. Each
        // relationship still adds its own join. A self-reference gets its own entry and alias.
        int joinNumber = 2;
        // joinNumber advances only when a new parent entry is added, so aliases run t2, t3 and so
        // on without gaps. For example, Orders linked to Customers twice and to Employees once
        // gives Customers t2 and Employees t3.
        var joinedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Relationships are processed in the order FindRelationshipsForTable returned them, so
        // declared foreign keys receive the lower aliases.
        foreach (var relationship in relationships)
        {
            var parentKey = $"{relationship.ParentTable.SchemaName}.{relationship.ParentTable.TableName}";

            if (!joinedTables.Contains(parentKey))
            {
                opportunity.Tables.Add(new ReportTableUsage
                {
                    SchemaName = relationship.ParentTable.SchemaName,
                    TableName = relationship.ParentTable.TableName,
                    Alias = $"t{joinNumber}",
                    IsPrimaryTable = false,
                    Role = "Lookup"
                });

                joinedTables.Add(parentKey);
                joinNumber++;
            }

            // Joins are recorded by schema and table name, not alias. Each join here is INNER and
            // marked inferred, including those that came from declared foreign keys.
            opportunity.Joins.Add(new ReportJoinDefinition
            {
                LeftSchema = childTable.SchemaName,
                LeftTable = childTable.TableName,
                LeftColumn = relationship.ChildColumn.ColumnName,
                RightSchema = relationship.ParentTable.SchemaName,
                RightTable = relationship.ParentTable.TableName,
                RightColumn = relationship.ParentColumn.ColumnName,
                JoinType = "INNER",
                IsInferred = true,
                Reason = relationship.Reason
            });

            opportunity.WhySuggested.Add(relationship.Reason);
        }

        // Aliases are prefixed with the table's display name, such as "Orders Order Date". This
        // keeps a column shared by child and parent, like CustomerID, distinct in the output.
        opportunity.Columns.AddRange(BuildColumnUsages(childTable, prefixAliasWithTableName: true));

        // This set is separate from joinedTables. It holds the child table, whose columns are
        // already added, and keeps any parent's columns from being added twice.
        var joinedTableKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            $"{childTable.SchemaName}.{childTable.TableName}"
        };

        // Parent columns follow the child's, in the order the parents first appear among the
        // relationships.
        foreach (var relationship in relationships)
        {
            var parentKey = $"{relationship.ParentTable.SchemaName}.{relationship.ParentTable.TableName}";

            if (!joinedTableKeys.Add(parentKey))
            {
                continue;
            }

            opportunity.Columns.AddRange(
                BuildColumnUsages(relationship.ParentTable, prefixAliasWithTableName: true));
        }

        // Only the child table contributes metrics, dimensions and filters. Parent columns are
        // shown but never aggregated or filtered by definition.
        opportunity.Metrics.AddRange(BuildMetricDefinitions(childTable));
        opportunity.Dimensions.AddRange(BuildDimensionDefinitions(childTable));
        opportunity.Filters.AddRange(BuildFilterDefinitions(childTable));
        // Parameters are built from the filters just added to the report, so each one maps to a
        // filter key in this report.
        opportunity.Parameters.AddRange(BuildParameterDefinitions(opportunity.Filters));
        opportunity.DefaultSorts.AddRange(
            BuildDefaultSorts(opportunity.Metrics, opportunity.Dimensions));

        opportunity.Preview = new PreviewDefinition
        {
            CanPreview = true,
            DefaultRowLimit = 0,
            SupportsPaging = true,
            SupportsChartPreview = false,
            EmptyStateMessage = "No rows returned."
        };

        opportunity.SupportedExports.Add(ExportFormat.Sql);
        opportunity.SupportedExports.Add(ExportFormat.Csv);
        opportunity.SupportedExports.Add(ExportFormat.Excel);
        opportunity.SupportedExports.Add(ExportFormat.Json);

        opportunities.Add(opportunity);
    }

    /// <summary>
    /// Lists a table's columns in OrdinalPosition order. The alias is either "Table Column" display
    /// text or the raw column name. Flags are set the same way as in the detail report's inline
    /// loop.
    /// </summary>
    private List<ReportColumnUsage> BuildColumnUsages(
        TableSchema table,
        bool prefixAliasWithTableName)
    {
        var columns = new List<ReportColumnUsage>();

        foreach (var column in table.Columns.OrderBy(c => c.OrdinalPosition))
        {
            var alias = prefixAliasWithTableName
                ? $"{ToDisplayName(table.TableName)} {ToDisplayName(column.ColumnName)}"
                : column.ColumnName;

            columns.Add(new ReportColumnUsage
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

        return columns;
    }

    /// <summary>
    /// Accepts a column for name-based linking only when it looks like an ID and is not the table's
    /// own key. In a table keyed on both OrderID and ProductID, neither key column is used here,
    /// but declared foreign keys can still link them.
    /// </summary>
    private bool IsRelationshipIdColumn(
        DatabaseSchemaModel schema,
        TableSchema table,
        ColumnSchema column,
        ColumnSchema? primaryIdentifierColumn)
    {
        if (!IsIdLikeColumn(column))
        {
            return false;
        }

        // Do not treat the table's own ID column as a relationship column.
        // Example: skip Orders.OrderID, include Orders.EmployeeID.
        if (primaryIdentifierColumn != null &&
            string.Equals(primaryIdentifierColumn.ColumnName, column.ColumnName, StringComparison.OrdinalIgnoreCase))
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
    /// Picks the first ID-like primary-key column by ordinal. Without one, it falls back to the
    /// first ID-like column of any kind. For a keyless table with Name, CustomerID and RegionID,
    /// that is CustomerID, which is then excluded from inference for that table.
    /// </summary>
    private ColumnSchema? GetPrimaryIdentifierColumn(TableSchema table)
    {
        if (table.Columns == null || table.Columns.Count == 0)
        {
            return null;
        }

        var primary = table.Columns
            .OrderBy(c => c.OrdinalPosition)
            .FirstOrDefault(c => c.IsPrimaryKey && IsIdLikeColumn(c));

        if (primary != null)
        {
            return primary;
        }

        return table.Columns
            .OrderBy(c => c.OrdinalPosition)
            .FirstOrDefault(IsIdLikeColumn);
    }

    /// <summary>
    /// Finds which column of a parent table a child ID column points at, trying three tiers in
    /// order: exact name, name without a "parent" prefix, then table-name-plus-id. Only the
    /// parent's key columns or its primary identifier can be returned, and null means no link.
    /// </summary>
    private ColumnSchema? FindMatchingParentIdentifierColumn(
        TableSchema childTable,
        ColumnSchema childColumn,
        TableSchema parentTable)
    {
        if (parentTable.Columns == null || parentTable.Columns.Count == 0)
        {
            return null;
        }

        // Normalizing makes "Customer_ID", "customer-id" and "CustomerID" all compare as
        // "customerid".
        var childColumnName = NormalizeIdentifierName(childColumn.ColumnName);
        // For example, "parentcategoryid" becomes "categoryid", so a self-describing parent link
        // can match a CategoryID column.
        var childColumnNameWithoutParentPrefix = RemoveParentPrefix(childColumnName);

        // Turns "categories" into "category" and "orders" into "order", so a child "CategoryID"
        // can be compared with "category" + "id".
        var parentTableName = Singularize(NormalizeIdentifierName(parentTable.TableName));
        // The unsingularized name is tried too. Singularize turns "status" into "statu", so a
        // column "StatusID" matches a "Status" table only through this raw form.
        var parentTableNameRaw = NormalizeIdentifierName(parentTable.TableName);

        // Only the parent's own key columns, or its primary identifier, can be matched, so a
        // sibling's non-key ID column never becomes a join target.
        var primaryParentIdentifier = GetPrimaryIdentifierColumn(parentTable);
        // Primary keys sort ahead of the fallback identifier, so the exact and stripped matches
        // below prefer a key column when both share the normalized name.
        var parentIdentifierCandidates = parentTable.Columns
            .Where(c => IsIdLikeColumn(c) && (c.IsPrimaryKey || c == primaryParentIdentifier))
            .OrderByDescending(c => c.IsPrimaryKey)
            .ThenBy(c => c.OrdinalPosition)
            .ToList();

        // Tier one: the child column's normalized name equals a candidate's, such as
        // Orders.CustomerID to Customers.CustomerID.
        var exactColumnMatch = parentIdentifierCandidates.FirstOrDefault(c =>
            NormalizeIdentifierName(c.ColumnName) == childColumnName);

        if (exactColumnMatch != null &&
            !IsSameColumn(childTable, childColumn, parentTable, exactColumnMatch))
        {
            return exactColumnMatch;
        }

        // Tier two: the same test after the "parent" prefix is removed.
        var strippedParentPrefixMatch = parentIdentifierCandidates.FirstOrDefault(c =>
            NormalizeIdentifierName(c.ColumnName) == childColumnNameWithoutParentPrefix);

        if (strippedParentPrefixMatch != null &&
            !IsSameColumn(childTable, childColumn, parentTable, strippedParentPrefixMatch))
        {
            return strippedParentPrefixMatch;
        }

        // Tier three points only to the primary identifier. If Categories has a key column named
        // "ID", then a child column "CategoryID" equals "category" + "id" and maps to
        // Categories.ID.
        if (primaryParentIdentifier != null &&
            !IsSameColumn(childTable, childColumn, parentTable, primaryParentIdentifier))
        {
            if (childColumnName == parentTableName + "id" ||
                childColumnName == parentTableNameRaw + "id" ||
                childColumnNameWithoutParentPrefix == parentTableName + "id" ||
                childColumnNameWithoutParentPrefix == parentTableNameRaw + "id")
            {
                return primaryParentIdentifier;
            }
        }

        return null;
    }

    /// <summary>
    /// Compares schema, table and column ignoring case, with a null schema treated as empty. It
    /// stops a column from being matched to itself.
    /// </summary>
    private bool IsSameColumn(
        TableSchema leftTable,
        ColumnSchema leftColumn,
        TableSchema rightTable,
        ColumnSchema rightColumn)
    {
        return string.Equals(leftTable.SchemaName ?? string.Empty, rightTable.SchemaName ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(leftTable.TableName, rightTable.TableName, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(leftColumn.ColumnName, rightColumn.ColumnName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Two gates: the normalized name must end in id, guid or uuid, or contain "identifier", and
    /// then either the data type must look numeric or binary, or the column must be a key or
    /// identity. A varchar "CustomerID" passes only through its key or identity flags.
    /// </summary>
    private bool IsIdLikeColumn(ColumnSchema column)
    {
        if (column == null)
        {
            return false;
        }

        var normalizedName = NormalizeIdentifierName(column.ColumnName);
        var dataType = (column.DataType ?? string.Empty).Trim().ToLowerInvariant();
        var fullDataType = (column.FullDataType ?? string.Empty).Trim().ToLowerInvariant();

        bool nameLooksLikeId =
            normalizedName == "id" ||
            normalizedName.EndsWith("id") ||
            normalizedName.EndsWith("guid") ||
            normalizedName.EndsWith("uuid") ||
            normalizedName.Contains("identifier");

        if (!nameLooksLikeId)
        {
            return false;
        }

        // Substring tests are used, so any type containing "int", such as "bigint" or "int
        // unsigned", passes. Both the short and the full type text are checked.
        bool typeLooksLikeNumberOrIdentifier =
            dataType.Contains("int") ||
            dataType.Contains("bigint") ||
            dataType.Contains("smallint") ||
            dataType.Contains("tinyint") ||
            dataType.Contains("integer") ||
            dataType.Contains("number") ||
            dataType.Contains("numeric") ||
            dataType.Contains("decimal") ||
            dataType.Contains("uniqueidentifier") ||
            dataType.Contains("uuid") ||
            dataType.Contains("guid") ||
            dataType.Contains("blob") ||
            dataType.Contains("binary") ||
            dataType.Contains("varbinary") ||
            dataType.Contains("raw") ||
            fullDataType.Contains("int") ||
            fullDataType.Contains("bigint") ||
            fullDataType.Contains("smallint") ||
            fullDataType.Contains("tinyint") ||
            fullDataType.Contains("integer") ||
            fullDataType.Contains("number") ||
            fullDataType.Contains("numeric") ||
            fullDataType.Contains("decimal") ||
            fullDataType.Contains("uniqueidentifier") ||
            fullDataType.Contains("uuid") ||
            fullDataType.Contains("guid") ||
            fullDataType.Contains("blob") ||
            fullDataType.Contains("binary") ||
            fullDataType.Contains("varbinary") ||
            fullDataType.Contains("raw");

        return typeLooksLikeNumberOrIdentifier || column.IsPrimaryKey || column.IsForeignKey || column.IsIdentity;
    }

    /// <summary>
    /// Removes underscores, hyphens and spaces and lowercases the result. Callers compare names
    /// only in this form, so separators and case never affect a match.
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
    /// The prefix is dropped only when something follows it, so a name that is exactly "parent" is
    /// returned unchanged. The caller passes an already-normalized, lowercase value.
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
    /// A rough English singular: a trailing "ies" becomes "y" when longer than three characters,
    /// otherwise one trailing "s" is dropped. Whitespace-only input returns empty.
    /// </summary>
    private string Singularize(string value)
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
    /// Adds a SUM metric for each column IsMetricColumn accepts, in stored column order. The first
    /// is primary and uses C2 for money columns and N2 otherwise. When none qualify, a COUNT(*)
    /// "Record Count" metric is added instead, so the list is never empty.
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
    /// Adds a dimension for each character, text, date or time typed column or foreign-key column.
    /// The first one found is primary, and the list can be empty.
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
    /// Makes a filter for every column that is a dimension or a metric. A column IsDateColumn
    /// accepts gets Between, and all others get Equals.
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
                Name = $"@{ToPascalCase(filter.SourceColumn)}",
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
    /// Returns at most one sort with SortOrder 1: the first metric descending, else the first
    /// dimension ascending, else nothing.
    /// </summary>
    private List<ReportSortDefinition> BuildDefaultSorts(
        List<ReportMetricDefinition> metrics,
        List<ReportDimensionDefinition> dimensions)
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
    /// "dbo" and "Orders" give "dbo-orders-table-detail". A null schema interpolates as empty and
    /// gives "-orders-table-detail".
    /// </summary>
    private string BuildKey(TableSchema table) =>
        $"{table.SchemaName}-{table.TableName}-table-detail".ToLowerInvariant();

    private string BuildName(TableSchema table) =>
        ToDisplayName(table.TableName);

    /// <summary>
    /// Rules are checked in order and the first substring hit wins. "PurchaseOrders" contains
    /// "order", so it becomes Sales before the Purchasing rule is reached. A name that matches
    /// nothing falls to Operations.
    /// </summary>
    private ReportCategory InferCategory(TableSchema table)
    {
        var name = table.TableName.ToLowerInvariant();

        if (name.Contains("sale") || name.Contains("order") || name.Contains("invoice"))
        {
            return ReportCategory.Sales;
        }

        if (name.Contains("customer") || name.Contains("contact"))
        {
            return ReportCategory.Customer;
        }

        if (name.Contains("vendor") || name.Contains("supplier") || name.Contains("purchase"))
        {
            return ReportCategory.Purchasing;
        }

        if (name.Contains("inventory") || name.Contains("stock") || name.Contains("warehouse"))
        {
            return ReportCategory.Inventory;
        }

        if (name.Contains("employee") || name.Contains("staff") || name.Contains("hr"))
        {
            return ReportCategory.Employee;
        }

        if (name.Contains("audit") || name.Contains("log"))
        {
            return ReportCategory.Audit;
        }

        if (name.Contains("account") || name.Contains("payment") || name.Contains("finance"))
        {
            return ReportCategory.Finance;
        }

        return ReportCategory.Operations;
    }

    /// <summary>
    /// Aggregate when there are both metrics and dimensions, Summary when there are metrics only,
    /// and otherwise Detail.
    /// </summary>
    private ReportType InferReportType(List<ReportMetricDefinition> metrics, List<ReportDimensionDefinition> dimensions)
    {
        if (metrics.Count > 0 && dimensions.Count > 0)
        {
            return ReportType.Aggregate;
        }

        if (metrics.Count > 0)
        {
            return ReportType.Summary;
        }

        return ReportType.Detail;
    }

    /// <summary>
    /// Based only on column count: 20 or more is Advanced, 10 to 19 is Moderate, and fewer is
    /// Simple. A 14-column table is Moderate.
    /// </summary>
    private ReportComplexity InferComplexity(TableSchema table)
    {
        if (table.Columns.Count >= 20)
        {
            return ReportComplexity.Advanced;
        }

        if (table.Columns.Count >= 10)
        {
            return ReportComplexity.Moderate;
        }

        return ReportComplexity.Simple;
    }

    /// <summary>
    /// Starts at 0.50 and adds 0.10 for any primary key, 0.10 for any foreign key, 0.15 for metrics
    /// and 0.15 for dimensions. All four sum to 1.00, which the cap lowers to 0.99.
    /// </summary>
    private decimal CalculateConfidenceScore(
        TableSchema table,
        List<ReportMetricDefinition> metrics,
        List<ReportDimensionDefinition> dimensions)
    {
        decimal score = 0.50m;

        if (table.Columns.Any(c => c.IsPrimaryKey))
        {
            score += 0.10m;
        }

        if (table.Columns.Any(c => c.IsForeignKey))
        {
            score += 0.10m;
        }

        if (metrics.Count > 0)
        {
            score += 0.15m;
        }

        if (dimensions.Count > 0)
        {
            score += 0.15m;
        }

        return Math.Min(score, 0.99m);
    }

    /// <summary>
    /// Starts at 0.40 and adds 0.25 for metrics, 0.20 for dimensions and 0.15 for any money column.
    /// Again the full sum of 1.00 is capped at 0.99.
    /// </summary>
    private decimal CalculateBusinessValueScore(
        TableSchema table,
        List<ReportMetricDefinition> metrics,
        List<ReportDimensionDefinition> dimensions)
    {
        decimal score = 0.40m;

        if (metrics.Count > 0)
        {
            score += 0.25m;
        }

        if (dimensions.Count > 0)
        {
            score += 0.20m;
        }

        if (table.Columns.Any(IsMoneyColumn))
        {
            score += 0.15m;
        }

        return Math.Min(score, 0.99m);
    }

    /// <summary>
    /// The weights 0.35, 0.40 and 0.25 sum to 1, so scores in 0 to 1 stay in 0 to 1. The result is
    /// rounded to four decimals with decimal's default midpoint rounding.
    /// </summary>
    private decimal CalculateOverallPriorityScore(
        decimal confidenceScore,
        decimal businessValueScore,
        decimal technicalFeasibilityScore)
    {
        return Math.Round(
            (confidenceScore * 0.35m) +
            (businessValueScore * 0.40m) +
            (technicalFeasibilityScore * 0.25m), 4);
    }

    /// <summary>
    /// Runs a chain of exclusions, each returning false: ID-like or key columns, names suggesting
    /// people, codes or categories, dates by IsDateColumn, date-like names and date types.
    /// Whole-number columns count only with quantity-like names, and other columns count when
    /// decimal, money or floating typed.
    /// </summary>
    private bool IsMetricColumn(ColumnSchema column)
    {
        if (column == null)
        {
            return false;
        }

        var name = (column.ColumnName ?? string.Empty).Trim().ToLowerInvariant();
        var normalizedName = name.Replace(" ", "").Replace("_", "").Replace("-", "");

        var dataType = (column.DataType ?? string.Empty).Trim().ToLowerInvariant();
        var fullDataType = (column.FullDataType ?? string.Empty).Trim().ToLowerInvariant();

        // Any key or identity flag rules a column out, even when its name looks like a quantity.
        if (normalizedName.EndsWith("id") ||
            normalizedName == "id" ||
            normalizedName.Contains("identifier") ||
            column.IsPrimaryKey ||
            column.IsForeignKey ||
            column.IsIdentity)
        {
            return false;
        }

        // Person/relationship columns are not metrics even when stored as numbers.
        if (normalizedName.Contains("reportsto") ||
            normalizedName.EndsWith("to") ||
            normalizedName.EndsWith("from") ||
            normalizedName.EndsWith("by") ||
            normalizedName.Contains("parent") ||
            normalizedName.Contains("owner") ||
            normalizedName.Contains("user") ||
            normalizedName.Contains("employee") ||
            normalizedName.Contains("customer") ||
            normalizedName.Contains("vendor") ||
            normalizedName.Contains("supplier") ||
            normalizedName.Contains("account") ||
            normalizedName.Contains("rep") ||
            normalizedName.Contains("manager") ||
            normalizedName.Contains("supervisor") ||
            normalizedName.Contains("status") ||
            normalizedName.Contains("type") ||
            normalizedName.Contains("category") ||
            normalizedName.Contains("code") ||
            normalizedName.Contains("key"))
        {
            return false;
        }

        if (IsDateColumn(column))
        {
            return false;
        }

        // This repeats IsDateColumn's name list and adds "posted".
        if (normalizedName.Contains("date") ||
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
            return false;
        }

        // Exact equality is used here, unlike the substring tests elsewhere. Type text such as
        // "int(11)" is therefore not treated as an integer, and it falls through to the decimal
        // check below.
        bool isIntegerType =
            dataType == "int" ||
            dataType == "integer" ||
            dataType == "bigint" ||
            dataType == "smallint" ||
            dataType == "tinyint" ||
            fullDataType == "int" ||
            fullDataType == "integer" ||
            fullDataType == "bigint" ||
            fullDataType == "smallint" ||
            fullDataType == "tinyint";

        // Count metrics only from whole-number quantity-style columns.
        if (isIntegerType)
        {
            // For example, "UnitsInStock" as smallint becomes "unitsinstock" and counts through
            // "units", while "ReorderLevel" as smallint does not count.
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

        // Reached only for non-integer types. "UnitPrice" money and "Discount" real both qualify
        // here.
        bool isNumericValueType =
            dataType.Contains("decimal") ||
            dataType.Contains("numeric") ||
            dataType.Contains("money") ||
            dataType.Contains("real") ||
            dataType.Contains("float") ||
            dataType.Contains("double") ||
            fullDataType.Contains("decimal") ||
            fullDataType.Contains("numeric") ||
            fullDataType.Contains("money") ||
            fullDataType.Contains("real") ||
            fullDataType.Contains("float") ||
            fullDataType.Contains("double");

        return isNumericValueType;
    }

    /// <summary>
    /// Decides from the data type text alone, untrimmed and lowercased, with foreign keys accepted
    /// whatever their type. Matching on "char" covers varchar and nchar.
    /// </summary>
    private bool IsDimensionColumn(ColumnSchema column)
    {
        var dataType = (column.DataType ?? string.Empty).ToLowerInvariant();

        return dataType.Contains("char") ||
               dataType.Contains("text") ||
               dataType.Contains("date") ||
               dataType.Contains("time") ||
               column.IsForeignKey;
    }

    /// <summary>
    /// A plain integer column that is neither a foreign key nor quantity-like gets no filter, and
    /// so no parameter.
    /// </summary>
    private bool IsFilterCandidate(ColumnSchema column) =>
        IsDimensionColumn(column) || IsMetricColumn(column);

    private bool IsGroupableColumn(ColumnSchema column) =>
        IsDimensionColumn(column);

    /// <summary>
    /// True if the normalized name contains any date-like word, or if either type string contains a
    /// date or time type name. Either test alone is enough, so "HireDate" passes on its name even
    /// when stored as text.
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
        var normalizedColumnName = columnName.Replace(" ", "").Replace("_", "").Replace("-", "");

        if (normalizedColumnName.Contains("date") ||
            normalizedColumnName.Contains("time") ||
            normalizedColumnName.Contains("timestamp") ||
            normalizedColumnName.Contains("created") ||
            normalizedColumnName.Contains("modified") ||
            normalizedColumnName.Contains("updated") ||
            normalizedColumnName.Contains("birth") ||
            normalizedColumnName.Contains("hire") ||
            normalizedColumnName.Contains("start") ||
            normalizedColumnName.Contains("end") ||
            normalizedColumnName.Contains("due") ||
            normalizedColumnName.Contains("ship") ||
            normalizedColumnName.Contains("delivery") ||
            normalizedColumnName.Contains("expiry") ||
            normalizedColumnName.Contains("valid"))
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
    /// Decimal, numeric and money types count as money whatever the column is called. Other types
    /// count only when the name contains amount, total, price, cost or revenue. This sets C2
    /// formatting and the "Amount" role.
    /// </summary>
    private bool IsMoneyColumn(ColumnSchema column)
    {
        var name = (column.DataType ?? string.Empty).ToLowerInvariant();
        var columnName = (column.ColumnName ?? string.Empty).ToLowerInvariant();

        return name.Contains("money") ||
               name.Contains("decimal") ||
               name.Contains("numeric") ||
               columnName.Contains("amount") ||
               columnName.Contains("total") ||
               columnName.Contains("price") ||
               columnName.Contains("cost") ||
               columnName.Contains("revenue");
    }

    /// <summary>
    /// Checks run in priority order, so a column that is both a primary and a foreign key reports
    /// "PrimaryKey", and a date-named decimal column reports "Date".
    /// </summary>
    private string InferSemanticRole(ColumnSchema column)
    {
        if (column.IsPrimaryKey)
        {
            return "PrimaryKey";
        }

        if (column.IsForeignKey)
        {
            return "ForeignKey";
        }

        if (IsDateColumn(column))
        {
            return "Date";
        }

        if (IsMoneyColumn(column))
        {
            return "Amount";
        }

        return "Attribute";
    }

    /// <summary>
    /// Between is set only for date columns in BuildFilterDefinitions, so only they get a
    /// date-range control.
    /// </summary>
    private string InferUiControlType(ReportFilterDefinition filter)
    {
        if (filter.Operator == FilterOperator.Between)
        {
            return "daterange";
        }

        return "textbox";
    }

    /// <summary>
    /// Underscores become spaces before splitting, so "order_date" stays "order date" and
    /// "OrderDate" becomes "Order Date".
    /// </summary>
    private string ToDisplayName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var cleaned = value.Replace("_", " ");
        return string.Join(" ", SplitPascalCase(cleaned));
    }

    /// <summary>
    /// Splits on underscores and spaces and uppercases the first letter of each part, leaving the
    /// rest unchanged. "order_date" gives "OrderDate", and "OrderDate" is returned as is.
    /// </summary>
    private string ToPascalCase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var parts = value.Replace("_", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Concat(parts.Select(part =>
            char.ToUpperInvariant(part[0]) + part.Substring(1)));
    }

    /// <summary>
    /// Starts a new chunk at each capital letter unless the text so far ends in whitespace. "Order
    /// Date" therefore stays one chunk, while "ID" splits into "I" and "D", giving "Customer I D"
    /// for "CustomerID".
    /// </summary>
    private IEnumerable<string> SplitPascalCase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        string current = value[0].ToString();

        for (int i = 1; i < value.Length; i++)
        {
            var c = value[i];

            // The whitespace check prevents an extra split after an existing space, which would
            // otherwise produce a double space when the chunks are joined.
            if (char.IsUpper(c) && current.Length > 0 && !char.IsWhiteSpace(current[^1]))
            {
                yield return current;
                current = c.ToString();
            }
            else
            {
                current += c;
            }
        }

        if (!string.IsNullOrWhiteSpace(current))
        {
            yield return current;
        }
    }

    /// <summary>
    /// Holds one child-column to parent-column link and its reason. AddRelationshipIfNew sets every
    /// property, so the default instances are only placeholders.
    /// </summary>
    private class InferredRelationship
    {
        public TableSchema ChildTable { get; set; } = new TableSchema();
        public TableSchema ParentTable { get; set; } = new TableSchema();
        public ColumnSchema ChildColumn { get; set; } = new ColumnSchema();
        public ColumnSchema ParentColumn { get; set; } = new ColumnSchema();
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the input with MD5 and uses all 16 bytes as a Guid, so the same
    /// key always gives the same Id. Empty or whitespace input instead gets a fresh random Guid.
    /// </summary>
    private static Guid CreateDeterministicGuid(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return Guid.NewGuid();
        }

        using var md5 = MD5.Create();
        var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));

        var bytes = new byte[16];
        Array.Copy(hash, 0, bytes, 0, 16);

        return new Guid(bytes);
    }
}
