namespace PeltaVel.ReportViewer.Extensions
{
    /// <summary>
    /// Stable, dependency-free DTO wrapper for DbColumn.
    /// Spares the interface from depending on System.Data.Common.
    /// </summary>
    public class DbColumnInfo
    {
        /// <summary>
        /// Name and type may be null; SpecialColumnHandler treats null as an empty string.
        /// </summary>
        public string ColumnName { get; set; }
        public string DataTypeName { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsComputed { get; set; }
        public bool IsIdentity { get; set; }
        /// <summary>
        /// Null when the provider reports no ordinal.
        /// </summary>
        public int? Ordinal { get; set; }
        public string BaseTableName { get; set; }
    }
}
