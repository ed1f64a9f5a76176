/*
 * Defines the value sets that report models use for aggregation, charting, export format, filter
 * operators, category, complexity, lifecycle status and report type. Each enum starts at zero, so
 * an unset field defaults to its first member: None, Csv, Equals, Unknown, Simple, Suggested or
 * Tabular.
 */
namespace PeltaVel.Reporting.Enums;

public enum AggregateFunction
{
    None,
    Count,
    CountDistinct,
    Sum,
    Avg,
    Min,
    Max
}

public enum ChartType
{
    None,
    Bar,
    Line,
    Pie,
    Donut,
    Area,
    Column
}

public enum ExportFormat
{
    Csv,
    Excel,
    Pdf,
    Json,
    Sql,
    StoredProcedureScript
}

public enum FilterOperator
{
    Equals,
    NotEquals,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    Between,
    In,
    Like,
    StartsWith,
    EndsWith,
    IsNull,
    IsNotNull
}

public enum ReportCategory
{
    Unknown,
    Sales,
    Finance,
    Operations,
    Inventory,
    Purchasing,
    Customer,
    Vendor,
    Employee,
    Management,
    Audit
}

public enum ReportComplexity
{
    Simple,
    Moderate,
    Advanced
}

public enum ReportStatus
{
    Suggested,
    Reviewed,
    Approved,
    Rejected,
    Generated
}

public enum ReportType
{
    Tabular,
    Summary,
    Detail,
    Aggregate,
    Trend,
    Exception,
    Dashboard,
    Chart
}
