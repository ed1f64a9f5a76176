namespace PeltaVel.Controllers
{
    /// <summary>
    /// Upper-cases a name or a SQL text and drops the identifier quotes ([ ] " `), so that a
    /// column name can be found inside SQL however the SQL quotes it.
    /// </summary>
    internal static class ColumnNameNormalizer
    {
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return value
                .Replace("[", string.Empty)
                .Replace("]", string.Empty)
                .Replace("\"", string.Empty)
                .Replace("`", string.Empty)
                .ToUpperInvariant();
        }
    }

    public partial class ReportsController
    {
        private static string NormalizeColumnName(string value) => ColumnNameNormalizer.Normalize(value);
    }

    public partial class AiInsightsController
    {
        private static string NormalizeColumnName(string value) => ColumnNameNormalizer.Normalize(value);
    }
}
