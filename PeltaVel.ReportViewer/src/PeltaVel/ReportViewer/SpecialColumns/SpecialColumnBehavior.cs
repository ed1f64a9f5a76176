/*
 * Immutable set of flags describing how one column is treated when data is written; every flag
 * defaults to false and the hint defaults to null.
 */
namespace PeltaVel.ReportViewer.SpecialColumns
{
    public record SpecialColumnBehavior
    {
        public bool IsReadOnly { get; init; } = false;
        public bool IsIdentity { get; init; } = false;
        public bool IsTimestamp { get; init; } = false;
        public bool IsLargeObject { get; init; } = false;
        public bool SkipInInsert { get; init; } = false;
        public bool SkipInUpdate { get; init; } = false;
        public string SpecialTypeHint { get; init; }
    }
}
