/*
 * Converts provider DbColumn schema rows into DbColumnInfo and forwards special-column questions
 * to an ISpecialColumnHandler. Nullable provider flags become false unless they are explicitly
 * true.
 */
using global::System.Data.Common;
using PeltaVel.ReportViewer.SpecialColumns;

namespace PeltaVel.ReportViewer.Extensions
{
    /// <summary>
    /// Canonical mapping from provider DbColumn to our stable DbColumnInfo.
    /// Use this everywhere instead of DbColumn directly.
    /// </summary>
    public static class ColumnSchemaExtensions
    {
        public static DbColumnInfo ToDbColumnInfo(this DbColumn column)
        {
            // IsComputed is copied from the provider's IsReadOnly flag, and Ordinal and
            // BaseTableName pass through unchanged, so Ordinal may be null.
            return new DbColumnInfo
            {
                ColumnName = column.ColumnName,
                DataTypeName = column.DataTypeName,
                IsReadOnly = column.IsReadOnly == true,
                IsComputed = column.IsReadOnly == true,
                IsIdentity = column.IsIdentity == true,
                Ordinal = column.ColumnOrdinal,
                BaseTableName = column.BaseTableName
            };
        }

        public static SpecialColumnBehavior GetSpecialBehavior(this DbColumnInfo column, ISpecialColumnHandler handler, string providerName)
            => handler.GetBehavior(column, providerName);

        /// <summary>
        /// True when the handler marks the column read-only, identity or timestamp; GetBehavior is
        /// called anew for each flag, and evaluation stops at the first true one.
        /// </summary>
        public static bool IsSpecial(this DbColumnInfo column, ISpecialColumnHandler handler, string providerName)
            => handler.GetBehavior(column, providerName).IsReadOnly ||
               handler.GetBehavior(column, providerName).IsIdentity ||
               handler.GetBehavior(column, providerName).IsTimestamp;
    }
}
