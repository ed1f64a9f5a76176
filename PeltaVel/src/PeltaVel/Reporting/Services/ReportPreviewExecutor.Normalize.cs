namespace PeltaVel.Reporting.Services;

public partial class ReportPreviewExecutor
{
    /// <summary>
    /// Lower-cases a column name and keeps only its letters and digits, so "Invoice_Date" and
    /// "invoice date" both read "invoicedate".
    /// </summary>
    private static string NormalizeFilterName(string columnName)
    {
        if (string.IsNullOrWhiteSpace(columnName))
            return string.Empty;

        return new string(columnName.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }
}
