/*
 * Converts an executed report result into UTF-8 bytes for download, choosing the writer by
 * ExportFormat. ExportAsync dispatches synchronously and wraps the bytes in a completed task. Four
 * writers exist (CSV, JSON, raw SQL and a plain-text listing), and the remaining formats reuse
 * them.
 */
using System.Text;
using System.Text.Json;
using PeltaVel.Reporting.Interfaces;
using PeltaVel.Reporting.Models;
using PeltaVel.Reporting.Enums;

namespace PeltaVel.Reporting.Services
{
    public class ReportExportService : IReportExportService
    {
        public Task<byte[]> ExportAsync(ReportExecutionResult result, ExportFormat format)
        {
            if (result == null)
                throw new ArgumentNullException(nameof(result));

            // Excel requests get CSV bytes, Pdf gets the plain-text listing, and
            // StoredProcedureScript gets the executed SQL. Any other value falls back to indented
            // JSON.
            return format switch
            {
                ExportFormat.Csv => Task.FromResult(ExportCsv(result)),
                ExportFormat.Json => Task.FromResult(ExportJson(result)),
                ExportFormat.Sql => Task.FromResult(ExportSql(result)),
                ExportFormat.Excel => Task.FromResult(ExportCsv(result)),
                ExportFormat.Pdf => Task.FromResult(ExportPlainText(result)),
                ExportFormat.StoredProcedureScript => Task.FromResult(ExportSql(result)),
                _ => Task.FromResult(ExportJson(result))
            };
        }

        /// <summary>
        /// Writes one CSV line per row in Columns order. A key missing from a row yields an empty
        /// field, and every line ends with Environment.NewLine from AppendLine.
        /// </summary>
        private byte[] ExportCsv(ReportExecutionResult result)
        {
            var sb = new StringBuilder();

            // The header is skipped when Columns is empty, but rows are still written from Columns
            // below, so rows with no columns become blank lines; with no Columns at all, no row is.
            if (result.Columns != null && result.Columns.Count > 0)
            {
                sb.AppendLine(string.Join(",", result.Columns.Select(EscapeCsv)));
            }

            if (result.Rows != null && result.Columns != null)
            {
                foreach (var row in result.Rows)
                {
                    var values = result.Columns.Select(column =>
                    {
                        row.TryGetValue(column, out var cell);
                        return EscapeCsv(cell);
                    });

                    sb.AppendLine(string.Join(",", values));
                }
            }

            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Serializes the whole result, including ExecutedSql and all rows, with default property
        /// naming and indentation.
        /// </summary>
        private byte[] ExportJson(ReportExecutionResult result)
        {
            var json = JsonSerializer.Serialize(result, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            return Encoding.UTF8.GetBytes(json);
        }

        /// <summary>
        /// Returns only the executed SQL text; a null value gives an empty byte array.
        /// </summary>
        private byte[] ExportSql(ReportExecutionResult result)
        {
            return Encoding.UTF8.GetBytes(result.ExecutedSql ?? string.Empty);
        }

        /// <summary>
        /// Header lines give Success, ExecutedUtc in round-trip O format and RowCount, followed by
        /// the SQL when present. The rows follow in the same column order as the CSV, joined with "
        /// | " and written without quoting.
        /// </summary>
        private byte[] ExportPlainText(ReportExecutionResult result)
        {
            var sb = new StringBuilder();

            sb.AppendLine("Report Export");
            sb.AppendLine($"Success: {result.Success}");
            sb.AppendLine($"ExecutedUtc: {result.ExecutedUtc:O}");
            sb.AppendLine($"RowCount: {result.RowCount}");
            sb.AppendLine();

            if (!string.IsNullOrWhiteSpace(result.ExecutedSql))
            {
                sb.AppendLine("SQL:");
                sb.AppendLine(result.ExecutedSql);
                sb.AppendLine();
            }

            if (result.Columns != null && result.Columns.Count > 0)
            {
                sb.AppendLine(string.Join(" | ", result.Columns));
            }

            if (result.Rows != null && result.Columns != null)
            {
                foreach (var row in result.Rows)
                {
                    var values = result.Columns.Select(column =>
                    {
                        row.TryGetValue(column, out var cell);
                        return cell?.ToString() ?? string.Empty;
                    });

                    sb.AppendLine(string.Join(" | ", values));
                }
            }

            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Quotes are doubled first, then the field is wrapped when it holds a comma, quote or line
        /// break: say "hi" becomes "say ""hi""", while abc is returned unchanged. Null and empty
        /// both become an empty field.
        /// </summary>
        private string EscapeCsv(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var escaped = value.Replace("\"", "\"\"");
            if (escaped.Contains(',') || escaped.Contains('"') || escaped.Contains('\n') || escaped.Contains('\r'))
                return $"\"{escaped}\"";

            return escaped;
        }

        /// <summary>
        /// Overload for cell values: a non-string cell uses its ToString, which formats numbers and
        /// dates with the current culture.
        /// </summary>
        private string EscapeCsv(object? value) => EscapeCsv(value?.ToString());
    }
}
