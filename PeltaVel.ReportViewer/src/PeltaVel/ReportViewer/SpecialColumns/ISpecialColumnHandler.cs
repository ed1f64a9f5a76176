using PeltaVel.ReportViewer.Extensions;

namespace PeltaVel.ReportViewer.SpecialColumns;

/// <summary>
/// Handles provider/database-specific display, edit, and DML behavior for columns
/// whose SQL data type is not enough by itself to determine the correct UI or write behavior.
/// </summary>
public interface ISpecialColumnHandler
{
    /// <summary>
    /// Called with the provider name because the same column type can need different handling on
    /// different databases.
    /// </summary>
    SpecialColumnBehavior GetBehavior(DbColumnInfo column, string providerName);

    bool IsReadOnly(DbColumnInfo column, string providerName);

    /// <summary>
    /// isInsert lets a column be skipped on insert but still be written on update, or the other way
    /// around.
    /// </summary>
    bool ShouldSkipInDataModification(DbColumnInfo column, string providerName, bool isInsert);
}
