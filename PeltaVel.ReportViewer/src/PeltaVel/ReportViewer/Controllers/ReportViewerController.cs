/*
 * Serves a report viewer page and the JSON behind it: it loads a saved report, runs its SQL
 * against the report's own database provider, and returns rows, column metadata and license
 * information to the browser. LoadReportData takes one of three paths: DataTables server-side
 * paging, which wraps the report SQL as a derived table for counting, searching, column filtering,
 * ordering and paging; a metadata-only reply with columns but no rows; or a full load, optionally
 * passed through the seasonal sales signal engine. Every query binds its date range, search,
 * column filter and paging parameters with the prefix its provider expects. A free license caps
 * rows through maxRows, where 0 means no limit.
 */
using PeltaVel.ReportViewer.AiInsights.SeasonalSales;
using PeltaVel.ReportViewer.Data;
using PeltaVel.ReportViewer.Helpers;
using PeltaVel.ReportViewer.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PeltaVel.ReportViewer.Controllers
{
    /// <summary>
    /// MVC controller that takes no injected dependencies; it builds its own data service and runs
    /// report SQL through plain ADO.NET connections that it opens and disposes itself.
    /// </summary>
    public class ReportViewerController : Controller
    {

        /// <summary>
        /// Reads saved reports from the local saved-reports database; built once per controller
        /// instance, in the constructor.
        /// </summary>
        private readonly ReportDataService _dataService;
        /// <summary>
        /// Connection string to the saved-reports database; it is also given to
        /// ViewerLicenseService on each license check, so license state is read from the same
        /// database.
        /// </summary>
        private readonly string _savedReportsConnectionString;

        /// <summary>
        /// ASP.NET Core creates a controller per request by default, so the path lookup and service
        /// construction run on every request.
        /// </summary>
        public ReportViewerController()
        {
            var pathManager = new ReportViewerPathManager();
            var savedReportsDbPath = pathManager.GetSavedReportsDatabasePath();
            // Builds a connection string of the form Data Source=<path>, shared by the data
            // service and the license checks.
            _savedReportsConnectionString = $"Data Source={savedReportsDbPath}";
            _dataService = new ReportDataService(_savedReportsConnectionString);
        }

        [HttpGet]
        public async Task<IActionResult> Viewer(string groupName = "Default", string reportId = "")
        {
            // Loads the reports of the requested group; groupName is "Default" when the query
            // string omits it.
            var reports = await _dataService.GetReportsAsync(groupName);

            var model = new ReportViewerModel
            {
                GroupName = groupName,
                Reports = reports
            };

            // The report count and group name reach the view through ViewBag, alongside the model.
            ViewBag.DebugReportCount = reports.Count;
            ViewBag.DebugGroupName = groupName;
            // A null reportId becomes an empty string, so the view never sees null here.
            ViewBag.AutoReportId = reportId ?? string.Empty;

            // An explicit shared view path is used, so the view is found regardless of this
            // controller's name.
            return View("~/Views/Shared/ReportViewer.cshtml", model);
        }
        [HttpGet]
        public IActionResult Asset([FromQuery(Name = "path")] string assetPath)
        {
            // An empty or whitespace path is answered with plain text rather than an error status.
            if (string.IsNullOrWhiteSpace(assetPath))
                return Content("Asset action was hit, but assetPath was empty.", "text/plain");

            try
            {
                // Backslashes become forward slashes and leading slashes are dropped, so
                // "\css\site.css" and "/css/site.css" both look up "css/site.css" among the
                // embedded files.
                var normalized = assetPath.Replace("\\", "/").TrimStart('/');
                // The embedded stream is disposed when the try block ends; the MemoryStream copy
                // below outlives it.
                using var stream = EmbeddedWwwroot.OpenRead(normalized);

                // The content type comes from the file extension alone; "css/site.css" maps to
                // text/css, and an unknown extension falls back to application/octet-stream.
                var provider = new FileExtensionContentTypeProvider();
                if (!provider.TryGetContentType(normalized, out var contentType))
                    contentType = "application/octet-stream";

                // Buffer to a MemoryStream so the embedded stream can be disposed
                // while the response streams from the copy.
                var mem = new MemoryStream();
                stream.CopyTo(mem);
                // Rewinds the copy so File() sends it from the first byte rather than from the end
                // position left by CopyTo.
                mem.Position = 0;

                // File() takes ownership of the MemoryStream and disposes it after the response
                // has been written.
                return File(mem, contentType);
            }
            catch (Exception ex)
            {
                return Content(
                    "Asset action WAS HIT, but the file could not be loaded.\n\n" +
                    "assetPath: " + assetPath + "\n\n" + ex.ToString(),
                    "text/plain");
            }
        }
        /// <summary>
        /// Accepts GET and POST; HasRequestValue and GetRequestValue read the DataTables fields
        /// from either the query string or a form body.
        /// </summary>
        [HttpGet, HttpPost]
        public async Task<IActionResult> LoadReportData(
            string reportId,
            string dtFrom = null,
            string dtTo = null,
            bool metadataOnly = false,
            string columnConfigsJson = null,
            string columnFilterMode = "AND")
        {
            // A missing id is answered with success = false rather than an error status, the same
            // shape used for the other failures here.
            if (string.IsNullOrWhiteSpace(reportId))
                return Json(new { success = false, message = "Report ID is required." });

            try
            {
                var savedReport = await _dataService.GetSavedReportByIdAsync(reportId);

                if (savedReport == null)
                    return Json(new { success = false, message = "Report not found." });

                // A report with no provider name is treated as SQLite.
                var providerName = savedReport.ProviderName ?? "SQLite";
                // Date parameters are bound only when the SQL names both @StartDate and @EndDate;
                // otherwise the dates are also sent back to the client as empty strings.
                var usesDateRange = SqlUsesDateRange(savedReport.SqlText);
                // Column configs sent with the request take precedence over those saved with the
                // report; with neither, an empty JSON array means no column filters.
                var effectiveColumnConfigsJson = string.IsNullOrWhiteSpace(columnConfigsJson)
                    ? savedReport.ColumnConfigsJson ?? "[]"
                    : columnConfigsJson;

                // Any mode other than OR, including null or "and", becomes AND, so only these two
                // strings reach BuildFilteredSql.
                var effectiveColumnFilterMode = string.Equals(columnFilterMode, "OR", StringComparison.OrdinalIgnoreCase)
                    ? "OR"
                    : "AND";

                // Missing or unparseable dates fall back to the fixed early default start and to
                // today, so an open range covers all history up to the end of today.
                var effectiveDtFrom = NormalizeIsoDate(dtFrom, GetDefaultStartIsoDate());
                var effectiveDtTo = NormalizeIsoDate(dtTo, GetTodayIsoDate());

                // The license is read again on every call, from the same saved-reports database.
                var viewerLicense = new ViewerLicenseService(_savedReportsConnectionString);
                var viewerLicenseState = await viewerLicense.GetLicenseStateAsync();
                // maxRows 0 means unlimited everywhere below: ExecuteSimpleSqlAsync,
                // ApplyLicenseRowLimit and the paging cap each test maxRows > 0. A PRO license
                // forces 0 whatever MaxRows holds.
                var maxRows = viewerLicenseState.HasPro ? 0 : viewerLicenseState.MaxRows;
                Console.WriteLine($"[ReportViewerController] Viewer license checked. HasPro={viewerLicenseState.HasPro}, MaxRows={viewerLicenseState.MaxRows}, Message={viewerLicenseState.Message}");

                // Seasonal sales AI insight reports never use server-side paging, so the signal
                // engine receives the whole loaded result rather than one page.
                var isSeasonalSalesAiInsight = IsSeasonalSalesAiInsight(savedReport);
                var serverSidePagingEnabled = !isSeasonalSalesAiInsight && CanUseServerSidePaging(savedReport.SqlText, providerName);
                // The presence of DataTables' "draw" field, in the query or the form, marks a
                // paging request; its value is echoed back so the client can match replies to
                // requests.
                var isDataTablesRequest = HasRequestValue("draw");

                // Only a pageable report with a DataTables request takes this path; a pageable
                // report without "draw" falls through to the metadata or full-load paths.
                if (serverSidePagingEnabled && isDataTablesRequest)
                {
                    // A missing or non-numeric draw value becomes 0.
                    var draw = GetDataTablesDraw();
                    var start = GetDataTablesStart();
                    // The page length falls back to the report's saved PageLength, then to 50, and
                    // is clamped to 1–500 by NormalizePageLength.
                    var length = GetDataTablesLength(savedReport.PageLength);
                    var searchValue = GetDataTablesSearchValue();
                    var orderColumnName = GetDataTablesOrderColumnName();
                    var orderDirection = GetDataTablesOrderDirection();

                    try
                    {
                        // Dates are passed as null when the SQL has no date parameters; the callee
                        // checks the SQL again before binding them.
                        var pagedData = await ExecuteServerSidePagedSqlAsync(
                            savedReport.SqlText,
                            providerName,
                            savedReport.ConnectionString,
                            usesDateRange ? effectiveDtFrom : null,
                            usesDateRange ? effectiveDtTo : null,
                            start,
                            length,
                            searchValue,
                            orderColumnName,
                            orderDirection,
                            maxRows,
                            effectiveColumnConfigsJson,
                            effectiveColumnFilterMode);

                        // recordsTotal and recordsFiltered are already capped to maxRows under a
                        // free license, so DataTables never offers pages beyond the cap. The
                        // license message mentions the cap only when rows were actually cut;
                        // otherwise the license service's own message is shown.
                        return Json(new
                        {
                            draw = draw,
                            recordsTotal = pagedData.TotalRecords,
                            recordsFiltered = pagedData.FilteredRecords,
                            data = pagedData.Rows,
                            license = new
                            {
                                hasPro = viewerLicenseState.HasPro,
                                maxRows = viewerLicenseState.MaxRows,
                                wasLimited = pagedData.WasLimited,
                                message = viewerLicenseState.HasPro
                                    ? "PRO Viewer Mode: server-side paging enabled."
                                    : pagedData.WasLimited
                                        ? $"Free Viewer Mode: server-side paging limited to first {viewerLicenseState.MaxRows} rows."
                                        : viewerLicenseState.Message
                            }
                        });
                    }
                    catch (Exception pagedEx)
                    {
                        // The paged query failure is only logged; the reply then comes from a
                        // plain run of the unwrapped SQL.
                        Console.WriteLine(
                            $"[ReportViewerController] Server-side report page failed. ReportId={reportId}, Error={pagedEx}");

                        try
                        {
                            // The fallback page holds at least 1 and at most 50 rows: a requested
                            // length of 500 gives 50, and a license cap of 20 lowers it further to
                            // 20.
                            var fallbackRowLimit = Math.Min(Math.Max(1, length), 50);

                            if (maxRows > 0)
                                fallbackRowLimit = Math.Min(fallbackRowLimit, maxRows);

                            // ExecuteSimpleSqlAsync reads from the start of the result, so
                            // whatever the requested start, this returns the first rows of the
                            // report, without search, ordering or column filters.
                            var fallbackPage = await ExecuteSimpleSqlAsync(
                                savedReport.SqlText,
                                providerName,
                                savedReport.ConnectionString,
                                usesDateRange ? effectiveDtFrom : null,
                                usesDateRange ? effectiveDtTo : null,
                                fallbackRowLimit);

                            // When the page came back full, the total is reported one higher than
                            // the rows seen so DataTables shows a next page; with start 0 and
                            // limit 50, 50 rows give 51 and 30 rows give 30.
                            long fallbackRecords = fallbackPage.Rows.Count >= fallbackRowLimit
                                ? start + fallbackPage.Rows.Count + 1
                                : start + fallbackPage.Rows.Count;

                            // Marked with serverSide and fallbackMode both true, which sets this
                            // reply apart from a normal page reply.
                            return Json(new
                            {
                                draw = draw,
                                recordsTotal = fallbackRecords,
                                recordsFiltered = fallbackRecords,
                                data = fallbackPage.Rows,
                                serverSide = true,
                                fallbackMode = true,
                                license = new
                                {
                                    hasPro = viewerLicenseState.HasPro,
                                    maxRows = viewerLicenseState.MaxRows,
                                    wasLimited = fallbackPage.WasLimited,
                                    message = viewerLicenseState.HasPro
                                        ? "PRO Viewer Mode: first page fallback loaded."
                                        : fallbackPage.WasLimited
                                            ? $"Free Viewer Mode: first page fallback limited to first {viewerLicenseState.MaxRows} rows."
                                            : viewerLicenseState.Message
                                }
                            });
                        }
                        catch (Exception fallbackEx)
                        {
                            // When the fallback fails too, the reply keeps the DataTables shape,
                            // with zero counts and no rows, and carries the error message.
                            Console.WriteLine(
                                $"[ReportViewerController] First-page fallback failed. ReportId={reportId}, Error={fallbackEx}");

                            return Json(new
                            {
                                draw = draw,
                                recordsTotal = 0,
                                recordsFiltered = 0,
                                data = new List<Dictionary<string, object>>(),
                                success = false,
                                error = fallbackEx.Message
                            });
                        }
                    }
                }

                // Metadata-only replies send the column names and report settings but no rows, and
                // set serverSide = true.
                if (serverSidePagingEnabled && metadataOnly)
                {
                    List<string> columns;

                    try
                    {
                        // Columns come from a WHERE 1 = 0 wrapper, which yields the schema without
                        // fetching data.
                        columns = await GetServerSideColumnsAsync(
                            savedReport.SqlText,
                            providerName,
                            savedReport.ConnectionString,
                            usesDateRange ? effectiveDtFrom : null,
                            usesDateRange ? effectiveDtTo : null);
                    }
                    catch (Exception metadataEx)
                    {
                        // If the wrapper query fails, the columns are taken from a plain run of
                        // the report SQL instead.
                        Console.WriteLine(
                            $"[ReportViewerController] Server-side column metadata failed. ReportId={reportId}, Error={metadataEx}");

                        // With maxRows 1, ExecuteSimpleSqlAsync stores one row and stops at the
                        // second; column names come from the reader schema, so they are present
                        // even when the result is empty.
                        var fallbackData = await ExecuteSimpleSqlAsync(
            savedReport.SqlText,
            providerName,
            savedReport.ConnectionString,
            usesDateRange ? effectiveDtFrom : null,
            usesDateRange ? effectiveDtTo : null,
            1);

                        columns = fallbackData.Columns;
                    }

                    // Mirrors the full-load reply with empty rows, no AI insight and serverSide =
                    // true; unlike the full load, pageLength becomes 50 here when the saved value
                    // is not positive.
                    return Json(new
                    {
                        success = true,
                        reportId = savedReport.Id,
                        name = savedReport.Name,
                        groupName = savedReport.GroupName,
                        sqlText = savedReport.SqlText,

                        rows = new List<Dictionary<string, object>>(),
                        columns = columns,

                        outputBiDtrTag = "datatable",
                        reportType = "StandardReport",
                        aiInsight = (object)null,

                        displaySettings = ParseJson(savedReport.DisplaySettingsJson),

                        columnConfigs = ParseJson(effectiveColumnConfigsJson),
                        columnFilters = GetActiveColumnFiltersForClient(effectiveColumnConfigsJson),
                        columnFilterMode = effectiveColumnFilterMode,

                        defaultOrder = ParseJson(savedReport.DefaultOrderJson),
                        totalsConfig = ParseJson(savedReport.TotalsConfigJson),

                        pageLength = savedReport.PageLength > 0 ? savedReport.PageLength : 50,
                        showTotalsRow = savedReport.ShowTotalsRow,
                        showLegend = savedReport.ShowLegend,

                        useDateRange = usesDateRange,

                        filterStartDate = usesDateRange ? effectiveDtFrom : string.Empty,
                        filterEndDate = usesDateRange ? effectiveDtTo : string.Empty,

                        providerName = providerName,
                        serverSide = true,

                        license = new
                        {
                            hasPro = viewerLicenseState.HasPro,
                            maxRows = viewerLicenseState.MaxRows,
                            wasLimited = false,
                            message = viewerLicenseState.HasPro
                                ? "PRO Viewer Mode: server-side paging enabled."
                                : viewerLicenseState.Message
                        }
                    });
                }

                // Full load: runs the unwrapped SQL and keeps at most maxRows rows, or all of them
                // when maxRows is 0. Reports that cannot be paged, such as EXEC or CALL
                // statements, always end up here.
                var loadedData = await ExecuteSimpleSqlAsync(
                    savedReport.SqlText,
                    providerName,
                    savedReport.ConnectionString,
                    usesDateRange ? effectiveDtFrom : null,
                    usesDateRange ? effectiveDtTo : null,
                    maxRows);

                // Stays null for standard reports, so the output below falls back to the loaded
                // columns and rows.
                SeasonalSalesSignalEngineResult aiInsightResult = null;

                if (isSeasonalSalesAiInsight)
                {
                    var seasonalSalesSignalEngine = new SeasonalSalesSignalEngine();
                    // Apply receives the loaded columns and rows; the Columns and Rows of its
                    // result replace them in the reply.
                    aiInsightResult = seasonalSalesSignalEngine.Apply(loadedData.Columns, loadedData.Rows);
                }

                // The ?? also covers an engine result whose Columns or Rows is null.
                var outputColumns = aiInsightResult?.Columns ?? loadedData.Columns;
                var outputRows = aiInsightResult?.Rows ?? loadedData.Rows;

                // Full-load reply. outputBiDtrTag and reportType switch together:
                // "ai-insight-seasonal-sales" with "AiInsight", or "datatable" with
                // "StandardReport". For insight reports, importantSignalRows is the filtered and
                // sorted subset of the engine rows, while turningPointRows holds all of them.
                return Json(new
                {
                    success = true,
                    reportId = savedReport.Id,
                    name = savedReport.Name,
                    groupName = savedReport.GroupName,
                    sqlText = savedReport.SqlText,
                    rows = outputRows,
                    columns = outputColumns,

                    outputBiDtrTag = isSeasonalSalesAiInsight
                        ? "ai-insight-seasonal-sales"
                        : "datatable",
                    reportType = isSeasonalSalesAiInsight
                        ? "AiInsight"
                        : "StandardReport",
                    aiInsight = aiInsightResult == null
                        ? null
                        : new
                        {
                            module = "SeasonalSalesTurningPoints",
                            importantSignalCount = aiInsightResult.ImportantSignalCount,
                            strongestPeriodLabel = aiInsightResult.StrongestPeriodLabel,
                            strongestPeriodSales = aiInsightResult.StrongestPeriodSales,
                            weakestPeriodLabel = aiInsightResult.WeakestPeriodLabel,
                            weakestPeriodSales = aiInsightResult.WeakestPeriodSales,
                            biggestSpikePeriodLabel = aiInsightResult.BiggestSpikePeriodLabel,
                            biggestSpikePercent = aiInsightResult.BiggestSpikePercent,
                            biggestDropPeriodLabel = aiInsightResult.BiggestDropPeriodLabel,
                            biggestDropPercent = aiInsightResult.BiggestDropPercent,
                            highestSeverityPeriodLabel = aiInsightResult.HighestSeverityPeriodLabel,
                            highestSeveritySignal = aiInsightResult.HighestSeveritySignal,
                            highestSeverityScore = aiInsightResult.HighestSeverityScore,
                            highestSeverityInsight = aiInsightResult.HighestSeverityInsight,
                            highestSeverityBusinessQuestion = aiInsightResult.HighestSeverityBusinessQuestion,
                            importantSignalRows = BuildImportantSignalRows(aiInsightResult.Rows),
                            turningPointRows = aiInsightResult.Rows,
                            turningPointColumns = aiInsightResult.Columns
                        },

                    displaySettings = ParseJson(savedReport.DisplaySettingsJson),
                    columnConfigs = ParseJson(effectiveColumnConfigsJson),
                    columnFilters = GetActiveColumnFiltersForClient(effectiveColumnConfigsJson),
                    columnFilterMode = effectiveColumnFilterMode,
                    defaultOrder = ParseJson(savedReport.DefaultOrderJson),
                    totalsConfig = ParseJson(savedReport.TotalsConfigJson),
                    pageLength = savedReport.PageLength,
                    showTotalsRow = savedReport.ShowTotalsRow,
                    showLegend = savedReport.ShowLegend,

                    useDateRange = usesDateRange,
                    filterStartDate = usesDateRange ? effectiveDtFrom : string.Empty,
                    filterEndDate = usesDateRange ? effectiveDtTo : string.Empty,
                    providerName = providerName,
                    serverSide = false,

                    license = new
                    {
                        hasPro = viewerLicenseState.HasPro,
                        maxRows = viewerLicenseState.MaxRows,
                        wasLimited = loadedData.WasLimited,
                        message = viewerLicenseState.HasPro
                            ? "PRO Viewer Mode: unlimited rows."
                            : loadedData.WasLimited
                                ? $"Free Viewer Mode: showing first {viewerLicenseState.MaxRows} rows only."
                                : viewerLicenseState.Message
                    }
                });
            }
            catch (Exception ex)
            {
                // Any other exception, including an unsupported provider or a failed full load, is
                // answered with success = false and the exception message.
                return Json(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Decides whether a saved report is the seasonal sales AI insight by matching text in its
        /// OriginalKey and ParametersJson properties; a single match is enough. The properties are
        /// read by name through reflection, so an absent property reads as empty and its checks
        /// fail.
        /// </summary>
        private static bool IsSeasonalSalesAiInsight(Data.SavedReport savedReport)
        {
            if (savedReport == null)
                return false;

            var originalKey = GetStringPropertyValue(savedReport, "OriginalKey");
            var parametersJson = GetStringPropertyValue(savedReport, "ParametersJson");

            if (string.Equals(
                    originalKey,
                    "AiInsights.SeasonalSalesTurningPoints",
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(originalKey) &&
                originalKey.Contains("SeasonalSalesTurningPoints", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The match is on exact text with no space around the colon, so {"ReportKind":
            // "AiInsight"} with a space does not match this check.
            if (!string.IsNullOrWhiteSpace(parametersJson) &&
                parametersJson.Contains("\"ReportKind\":\"AiInsight\"", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(parametersJson) &&
                parametersJson.Contains("SeasonalSalesTurningPoints", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(parametersJson) &&
                parametersJson.Contains(
                    "Seasonal Sales & Turning Points",
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns an empty string for a null source, a blank name, a missing public property or a
        /// null value, and otherwise the value's ToString(), so callers never receive null.
        /// </summary>
        private static string GetStringPropertyValue(object source, string propertyName)
        {
            if (source == null || string.IsNullOrWhiteSpace(propertyName))
                return string.Empty;

            // GetProperty with no binding flags finds only a public property, matched
            // case-sensitively.
            var property = source.GetType().GetProperty(propertyName);

            if (property == null)
                return string.Empty;

            var value = property.GetValue(source);

            return value == null
                ? string.Empty
                : value.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Keeps the rows that IsImportantSignalRow accepts and orders them by SeverityScore
        /// descending, then by PeriodYear and PeriodMonth ascending; missing or unparseable numbers
        /// sort as 0. Two rows scoring 80 come before one scoring 55, and between those two the
        /// earlier year comes first.
        /// </summary>
        private static List<Dictionary<string, object>> BuildImportantSignalRows(
            List<Dictionary<string, object>> rows)
        {
            if (rows == null || rows.Count == 0)
                return new List<Dictionary<string, object>>();

            return rows
                .Where(IsImportantSignalRow)
                .OrderByDescending(r => GetAiInsightDecimalValue(r, "SeverityScore") ?? 0)
                .ThenBy(r => GetAiInsightDecimalValue(r, "PeriodYear") ?? 0)
                .ThenBy(r => GetAiInsightDecimalValue(r, "PeriodMonth") ?? 0)
                .ToList();
        }

        /* =========================
           SALES SIGNAL FILTERING
           ========================= */

        private static bool IsImportantSignalRow(Dictionary<string, object> row)
        {
            // A row is important when its SeverityScore is at least 50, whatever its signal, or
            // when it has a SalesSignal other than "Normal" or "Normal Range", compared
            // case-insensitively. A score of 30 with "Spike" passes; a score of 30 with "normal"
            // or with no signal fails.
            var salesSignal = GetAiInsightStringValue(row, "SalesSignal");
            var severityScore = GetAiInsightDecimalValue(row, "SeverityScore") ?? 0;

            if (severityScore >= 50m)
                return true;

            if (string.IsNullOrWhiteSpace(salesSignal))
                return false;

            return !string.Equals(
                       salesSignal,
                       "Normal Range",
                       StringComparison.OrdinalIgnoreCase)
                   && !string.Equals(
                       salesSignal,
                       "Normal",
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries the exact key first and then a case-insensitive scan, so the lookup works for
        /// dictionaries built with either comparer; a missing column, null or DBNull gives an empty
        /// string.
        /// </summary>
        private static string GetAiInsightStringValue(
            Dictionary<string, object> row,
            string columnName)
        {
            if (row == null || string.IsNullOrWhiteSpace(columnName))
                return string.Empty;

            if (!row.TryGetValue(columnName, out var value))
            {
                foreach (var item in row)
                {
                    if (string.Equals(item.Key, columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        value = item.Value;
                        break;
                    }
                }
            }

            if (value == null || value is DBNull)
                return string.Empty;

            return value.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Uses the same lookup as GetAiInsightStringValue and returns null for a missing, null or
        /// DBNull value. decimal, double, float, int, long and short convert directly; any other
        /// type, such as byte or string, goes through its text.
        /// </summary>
        private static decimal? GetAiInsightDecimalValue(
            Dictionary<string, object> row,
            string columnName)
        {
            if (row == null || string.IsNullOrWhiteSpace(columnName))
                return null;

            if (!row.TryGetValue(columnName, out var value))
            {
                foreach (var item in row)
                {
                    if (string.Equals(item.Key, columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        value = item.Value;
                        break;
                    }
                }
            }

            if (value == null || value is DBNull)
                return null;

            if (value is decimal decimalValue)
                return decimalValue;

            if (value is double doubleValue)
                return Convert.ToDecimal(doubleValue);

            if (value is float floatValue)
                return Convert.ToDecimal(floatValue);

            if (value is int intValue)
                return intValue;

            if (value is long longValue)
                return longValue;

            if (value is short shortValue)
                return shortValue;

            var text = value.ToString() ?? string.Empty;

            // Text is parsed in the invariant culture first, without thousands separators, then in
            // the current culture. If both fail, the result is null, which the callers treat as 0.
            if (decimal.TryParse(text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var invariantParsed))
                return invariantParsed;

            // "12.75" parses in the invariant step; "1,5" fails there, because commas are not
            // allowed, and becomes 1.5 only where the current culture uses a comma as its decimal
            // separator.
            if (decimal.TryParse(text, out var currentCultureParsed))
                return currentCultureParsed;

            return null;
        }

        /// <summary>
        /// Reads the column configs JSON and returns the filters to apply on the server, in array
        /// order. An item counts only when its filterState is Active, its name is non-blank, made
        /// of letters, digits, underscores and spaces, and not date-, time- or id-like, and it has
        /// a value unless its operator is a blank test. A non-array root or any parse error gives
        /// an empty list.
        /// </summary>
        private List<RuntimeColumnFilter> GetActiveColumnFilters(string columnConfigsJson)
        {
            var filters = new List<RuntimeColumnFilter>();

            if (string.IsNullOrWhiteSpace(columnConfigsJson))
                return filters;

            try
            {
                using var json = System.Text.Json.JsonDocument.Parse(columnConfigsJson);

                if (json.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                    return filters;

                // The parameter index only advances for accepted filters. Names therefore run from
                // PeltaVelColumnFilter0 upward without gaps, in array order. They start with a
                // letter, as Oracle bind names must.
                var parameterIndex = 0;

                foreach (var item in json.RootElement.EnumerateArray())
                {
                    if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
                        continue;

                    // Each property is read under its camelCase name first, then its PascalCase
                    // name, so both spellings are accepted.
                    var columnName = GetJsonString(item, "name", "Name");
                    var filterState = GetJsonString(item, "filterState", "FilterState");
                    var filterOperator = GetJsonString(item, "filterOperator", "FilterOperator");
                    var filterValue = GetJsonString(item, "filterValue", "FilterValue");

                    if (!string.Equals(filterState, "Active", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (string.IsNullOrWhiteSpace(columnName))
                        continue;

                    if (IsUnsafeFilterColumnName(columnName))
                        continue;

                    // Name rules come before operator rules: "Order Date" and "CustomerID" are
                    // always skipped, whatever filter they carry.
                    if (IsDateLikeColumnName(columnName) || IsIdLikeColumnName(columnName))
                        continue;

                    // An active filter with no operator is treated as Contains.
                    if (string.IsNullOrWhiteSpace(filterOperator))
                        filterOperator = "Contains";

                    // Contains with a blank value is dropped, while Is Blank with no value is
                    // kept.
                    if (!OperatorDoesNotRequireValue(filterOperator) && string.IsNullOrWhiteSpace(filterValue))
                        continue;

                    // Only the name and operator are trimmed; the value keeps its spaces, so " ab"
                    // searches for a leading space.
                    filters.Add(new RuntimeColumnFilter
                    {
                        ColumnName = columnName.Trim(),
                        Operator = filterOperator.Trim(),
                        Value = filterValue ?? string.Empty,
                        ParameterName = "PeltaVelColumnFilter" + parameterIndex.ToString(CultureInfo.InvariantCulture)
                    });

                    parameterIndex++;
                }
            }
            catch
            {
                // One malformed document drops every filter, not just the bad item.
                return new List<RuntimeColumnFilter>();
            }

            return filters;
        }

        /// <summary>
        /// Projects the accepted filters for the client, so it sees exactly the filters the server
        /// applies, under the keys name, filterOperator and filterValue.
        /// </summary>
        private object GetActiveColumnFiltersForClient(string columnConfigsJson)
        {
            return GetActiveColumnFilters(columnConfigsJson)
                .Select(filter => new
                {
                    name = filter.ColumnName,
                    filterOperator = filter.Operator,
                    filterValue = filter.Value
                })
                .ToList();
        }

        /// <summary>
        /// Returns the string value, the raw JSON text for other kinds (a number 5 gives "5", true
        /// gives "true"), or an empty string when neither name is present.
        /// </summary>
        private string GetJsonString(
            System.Text.Json.JsonElement item,
            string camelName,
            string pascalName)
        {
            if (item.TryGetProperty(camelName, out var camelElement))
            {
                return camelElement.ValueKind == System.Text.Json.JsonValueKind.String
                    ? camelElement.GetString() ?? string.Empty
                    : camelElement.ToString();
            }

            if (item.TryGetProperty(pascalName, out var pascalElement))
            {
                return pascalElement.ValueKind == System.Text.Json.JsonValueKind.String
                    ? pascalElement.GetString() ?? string.Empty
                    : pascalElement.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Filters with these four operators are kept without a value and get no bound parameter in
        /// AddColumnFilterParameters.
        /// </summary>
        private bool OperatorDoesNotRequireValue(string filterOperator)
        {
            return string.Equals(filterOperator, "Blank", StringComparison.OrdinalIgnoreCase)
                || string.Equals(filterOperator, "Is Blank", StringComparison.OrdinalIgnoreCase)
                || string.Equals(filterOperator, "Not Blank", StringComparison.OrdinalIgnoreCase)
                || string.Equals(filterOperator, "Is Not Blank", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rejects any character other than a letter, digit, underscore or space, so quotes,
        /// brackets, dots and hyphens never reach a column identifier. "Unit Price" passes and
        /// "Price$" is rejected; char.IsLetterOrDigit accepts letters of any script.
        /// </summary>
        private bool IsUnsafeFilterColumnName(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName))
                return true;

            foreach (var c in columnName)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != ' ')
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Tests the lowered, letters-and-digits-only form of the name, so "Ship_Date" and "Created
        /// Time" both match.
        /// </summary>
        private bool IsDateLikeColumnName(string columnName)
        {
            var normalized = NormalizeFilterName(columnName);

            return normalized.Contains("date")
                || normalized.Contains("time")
                || normalized.Contains("timestamp");
        }

        /// <summary>
        /// Any name whose letters and digits end in "id" matches: "ID" and "Customer_Id", and also
        /// names such as "Paid" or "Valid".
        /// </summary>
        private bool IsIdLikeColumnName(string columnName)
        {
            var normalized = NormalizeFilterName(columnName);

            return normalized == "id"
                || normalized.EndsWith("id");
        }

        /// <summary>
        /// Keeps only letters and digits and lowers them: "Customer_Id" becomes "customerid".
        /// </summary>
        private string NormalizeFilterName(string columnName)
        {
            return new string((columnName ?? string.Empty)
                .Where(char.IsLetterOrDigit)
                .ToArray())
                .ToLowerInvariant();
        }

        /// <summary>
        /// Wraps the report SQL so that the active filters apply to its output columns, joining the
        /// predicates with AND or OR. It returns the SQL unchanged when there are no filters, when
        /// the SQL cannot be wrapped, or when no filter produced a predicate; the caller trims the
        /// result again either way.
        /// </summary>
        private string BuildFilteredSql(
            string sql,
            List<RuntimeColumnFilter> activeFilters,
            string columnFilterMode,
            string normalizedProvider)
        {
            if (activeFilters == null || activeFilters.Count == 0)
                return sql;

            // Trailing semicolons have to go, because a semicolon inside the derived-table
            // parentheses would end the statement early.
            var trimmedSql = TrimSqlForWrapping(sql);

            if (!CanUseServerSidePaging(trimmedSql, normalizedProvider))
                return sql;

            var joiner = string.Equals(columnFilterMode, "OR", StringComparison.OrdinalIgnoreCase)
                ? " OR "
                : " AND ";

            var whereParts = new List<string>();

            foreach (var filter in activeFilters)
            {
                // An unknown operator gives a null predicate and is left out of the WHERE clause.
                var predicate = BuildColumnFilterPredicate(filter, normalizedProvider);

                if (!string.IsNullOrWhiteSpace(predicate))
                    whereParts.Add(predicate);
            }

            if (whereParts.Count == 0)
                return sql;

            // The filtered query wraps the report SQL as a derived table, so the filters can refer
            // to its output column names. The alias takes no "AS", which Oracle rejects. The same
            // parameter names are bound later by AddColumnFilterParameters.
            return "\nSELECT *\nFROM (\n" + trimmedSql + "\n) PeltaVelFilteredSource\nWHERE " + string.Join(joiner, whereParts);
        }

        /// <summary>
        /// Builds one predicate from the quoted column and the provider-prefixed parameter name. On
        /// SQL Server, a Contains filter on Region gives CAST([Region] AS NVARCHAR(MAX)) LIKE @
        /// followed by the filter's ParameterName.
        /// </summary>
        private string BuildColumnFilterPredicate(RuntimeColumnFilter filter, string normalizedProvider)
        {
            var escapedColumn = EscapeColumnName(filter.ColumnName, normalizedProvider);
            var paramName = GetParameterPrefix(normalizedProvider) + filter.ParameterName;

            // The text operators compare against the value cast to text, in each provider's own
            // form, so numeric and date columns can also be matched with LIKE. Equals, Greater
            // Than and Less Than compare the raw column against the typed parameter.
            var literalTextExpression = normalizedProvider switch
            {
                "sqlserver" => "CAST(" + escapedColumn + " AS NVARCHAR(MAX))",
                "mysql" or "mariadb" => "CAST(" + escapedColumn + " AS CHAR)",
                "oracle" => "TO_CHAR(" + escapedColumn + ")",
                _ => "CAST(" + escapedColumn + " AS TEXT)"
            };

            // Operators match case-insensitively after trimming.
            var op = (filter.Operator ?? string.Empty).Trim();

            if (string.Equals(op, "Equals", StringComparison.OrdinalIgnoreCase))
                return escapedColumn + " = " + paramName;

            if (string.Equals(op, "Contains", StringComparison.OrdinalIgnoreCase))
                return literalTextExpression + " LIKE " + paramName;

            // Contains, Starts With and Ends With produce the same LIKE; they differ only in where
            // GetColumnFilterParameterValue places the % wildcards.
            if (string.Equals(op, "Starts With", StringComparison.OrdinalIgnoreCase))
                return literalTextExpression + " LIKE " + paramName;

            if (string.Equals(op, "Ends With", StringComparison.OrdinalIgnoreCase))
                return literalTextExpression + " LIKE " + paramName;

            if (string.Equals(op, "Greater Than", StringComparison.OrdinalIgnoreCase))
                return escapedColumn + " > " + paramName;

            if (string.Equals(op, "Less Than", StringComparison.OrdinalIgnoreCase))
                return escapedColumn + " < " + paramName;

            if (string.Equals(op, "Blank", StringComparison.OrdinalIgnoreCase)
                || string.Equals(op, "Is Blank", StringComparison.OrdinalIgnoreCase))
            {
                // Blank matches NULL and empty text alike; Not Blank needs a non-NULL value with
                // non-empty text. Neither uses a parameter.
                return "(" + escapedColumn + " IS NULL OR " + literalTextExpression + " = '')";
            }

            if (string.Equals(op, "Not Blank", StringComparison.OrdinalIgnoreCase)
                || string.Equals(op, "Is Not Blank", StringComparison.OrdinalIgnoreCase))
            {
                return "(" + escapedColumn + " IS NOT NULL AND " + literalTextExpression + " <> '')";
            }

            return null;
        }

        /// <summary>
        /// SQLite identifiers are double-quoted with embedded quotes doubled: a column named a"b
        /// becomes "a""b".
        /// </summary>
        private string EscapeColumnName(string columnName, string normalizedProvider)
        {
            if (normalizedProvider == "sqlite")
                return "\"" + columnName.Replace("\"", "\"\"") + "\"";

            // Other providers quote as they do for sorting and search.
            return QuoteIdentifier(normalizedProvider, columnName);
        }

        /// <summary>
        /// SQLite takes $, Oracle : and the other providers @ in the filter predicates; the search
        /// and paging parameters use @ on SQLite instead.
        /// </summary>
        private string GetParameterPrefix(string normalizedProvider)
        {
            return normalizedProvider == "sqlite" ? "$" : normalizedProvider == "oracle" ? ":" : "@";
        }

        /// <summary>
        /// Builds the bound value: the LIKE operators get % wildcards; otherwise "true" and "false"
        /// become booleans, text that parses as a decimal in the invariant culture becomes a
        /// decimal, and anything else stays text. Greater Than with "1,000" binds 1000m; Equals
        /// with "North" binds "North".
        /// </summary>
        private object GetColumnFilterParameterValue(RuntimeColumnFilter filter)
        {
            var op = filter.Operator ?? string.Empty;
            var value = filter.Value ?? string.Empty;

            // Contains with "ab" binds %ab%, Starts With binds ab%, and Ends With binds %ab.
            if (string.Equals(op, "Contains", StringComparison.OrdinalIgnoreCase))
                return "%" + value + "%";

            if (string.Equals(op, "Starts With", StringComparison.OrdinalIgnoreCase))
                return value + "%";

            if (string.Equals(op, "Ends With", StringComparison.OrdinalIgnoreCase))
                return "%" + value;

            if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
                return false;

            if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var decimalValue))
                return decimalValue;

            return value;
        }

        /// <summary>
        /// Binds one parameter per accepted filter, except the blank tests, under the same
        /// ParameterName used when the predicate was built. It runs on every command whose SQL
        /// carries the filtered wrapper: the columns query, both counts and the page query.
        /// </summary>
        private void AddColumnFilterParameters(
            DbCommand command,
            string normalizedProvider,
            List<RuntimeColumnFilter> activeFilters)
        {
            foreach (var filter in activeFilters)
            {
                if (OperatorDoesNotRequireValue(filter.Operator))
                    continue;

                var parameter = command.CreateParameter();
                // Oracle names the parameter without the ":" that the SQL text uses.
                parameter.ParameterName = (normalizedProvider == "oracle" ? string.Empty : GetParameterPrefix(normalizedProvider)) + filter.ParameterName;
                parameter.Value = GetColumnFilterParameterValue(filter) ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
        }

        /// <summary>
        /// Runs the SQL as written, after the Oracle date rewrite, and stores each row as a
        /// case-insensitive dictionary keyed by column name. With maxRows above zero it stops on
        /// seeing one row more than allowed and reports WasLimited; with maxRows 100, a result of
        /// exactly 100 rows is not limited while 101 is.
        /// </summary>
        private async Task<(List<string> Columns, List<Dictionary<string, object>> Rows, bool WasLimited)> ExecuteSimpleSqlAsync(
            string sql,
            string providerName,
            string connectionString,
            string dtFrom,
            string dtTo,
            int maxRows)
        {
            var rows = new List<Dictionary<string, object>>();
            var columns = new List<string>();

            var normalizedProvider = NormalizeProviderName(providerName);
            var executableSql = BuildExecutableSql(sql, normalizedProvider);

            // Each call opens and disposes its own connection; the command timeout is 120 seconds.
            using var conn = CreateDbConnection(providerName, connectionString ?? string.Empty);
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = executableSql;
            cmd.CommandTimeout = 120;

            // The check runs on the original SQL, because on Oracle BuildExecutableSql has already
            // turned @StartDate and @EndDate into their : forms.
            if (SqlUsesDateRange(sql))
                AddDateRangeParameters(cmd, normalizedProvider, dtFrom, dtTo);

            using var reader = await cmd.ExecuteReaderAsync();

            // Column names come from the reader's schema, so they are known even when no rows
            // follow.
            for (var i = 0; i < reader.FieldCount; i++)
                columns.Add(reader.GetName(i));

            var wasLimited = false;

            while (await reader.ReadAsync())
            {
                if (maxRows > 0 && rows.Count >= maxRows)
                {
                    wasLimited = true;
                    break;
                }

                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                // Column names that repeat, even differing only in case, share one dictionary key,
                // so the later column's value wins in the row while the column list keeps both
                // names. DBNull is stored as null.
                for (var i = 0; i < columns.Count; i++)
                    row[columns[i]] = reader.IsDBNull(i) ? null : reader.GetValue(i);

                rows.Add(row);
            }

            return (columns, rows, wasLimited);
        }

        /// <summary>
        /// Returns only the column names of the report SQL, by running it inside a WHERE 1 = 0
        /// wrapper on its own connection; column filters are neither applied nor bound here.
        /// </summary>
        private async Task<List<string>> GetServerSideColumnsAsync(
            string sql,
            string providerName,
            string connectionString,
            string dtFrom,
            string dtTo)
        {
            var columns = new List<string>();

            var normalizedProvider = NormalizeProviderName(providerName);
            var executableSql = TrimSqlForWrapping(BuildExecutableSql(sql, normalizedProvider));
            var columnsSql = BuildColumnsOnlySql(executableSql);

            using var conn = CreateDbConnection(providerName, connectionString ?? string.Empty);
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = columnsSql;
            cmd.CommandTimeout = 120;

            if (SqlUsesDateRange(sql))
                AddDateRangeParameters(cmd, normalizedProvider, dtFrom, dtTo);

            using var reader = await cmd.ExecuteReaderAsync();

            for (var i = 0; i < reader.FieldCount; i++)
                columns.Add(reader.GetName(i));

            return columns;
        }

        /// <summary>
        /// Serves one DataTables page. It wraps the report SQL with the active column filters,
        /// reads its columns, counts all rows and the rows matching the global search, caps both
        /// counts by the license, then fetches one ordered slice. All commands share one open
        /// connection and bind parameters in the same relative order: dates, search, column
        /// filters, paging.
        /// </summary>
        private async Task<(List<string> Columns, List<Dictionary<string, object>> Rows, long TotalRecords, long FilteredRecords, bool WasLimited)> ExecuteServerSidePagedSqlAsync(
            string sql,
            string providerName,
            string connectionString,
            string dtFrom,
            string dtTo,
            int start,
            int length,
            string searchValue,
            string orderColumnName,
            string orderDirection,
            int maxRows,
            string columnConfigsJson,
            string columnFilterMode)
        {
            var rows = new List<Dictionary<string, object>>();

            var normalizedProvider = NormalizeProviderName(providerName);

            // Trimmed before any wrapping, since every wrapper puts this SQL inside parentheses.
            var executableSql = TrimSqlForWrapping(BuildExecutableSql(sql, normalizedProvider));
            var activeColumnFilters = GetActiveColumnFilters(columnConfigsJson);

            if (activeColumnFilters.Count > 0)
                executableSql = TrimSqlForWrapping(BuildFilteredSql(executableSql, activeColumnFilters, columnFilterMode, normalizedProvider));

            using var conn = CreateDbConnection(providerName, connectionString ?? string.Empty);
            await conn.OpenAsync();

            // Columns are read from the filtered query, so the search and the ordering only ever
            // refer to names that this query returns.
            var columns = await ReadColumnsAsync(conn, normalizedProvider, executableSql, sql, dtFrom, dtTo, activeColumnFilters);

            // Search and order are built from these column names, never from raw client text; an
            // order column the query does not return falls back to the first column.
            var searchPredicate = BuildGlobalSearchPredicate(normalizedProvider, columns, searchValue);

            var orderByClause = BuildOrderByClause(
                normalizedProvider,
                columns,
                orderColumnName,
                orderDirection);

            // The total honours the column filters but not the global search; the filtered count
            // adds the search predicate and equals the total when there is no search.
            var actualTotal = await ExecuteCountAsync(conn, normalizedProvider, executableSql, sql, dtFrom, dtTo, null, null, activeColumnFilters);

            long actualFiltered;

            if (string.IsNullOrWhiteSpace(searchPredicate))
            {
                actualFiltered = actualTotal;
            }
            else
            {
                actualFiltered = await ExecuteCountAsync(
                    conn,
                    normalizedProvider,
                    executableSql,
                    sql,
                    dtFrom,
                    dtTo,
                    searchPredicate,
                    searchValue, activeColumnFilters);
            }

            // With maxRows 100, 250 total rows and 180 filtered rows are both reported as 100.
            var visibleTotal = ApplyLicenseRowLimit(actualTotal, maxRows);
            var visibleFiltered = ApplyLicenseRowLimit(actualFiltered, maxRows);

            var safeStart = Math.Max(0, start);
            var safeLength = NormalizePageLength(length);

            if (maxRows > 0)
            {
                // A page starting at or beyond the cap returns no rows without querying, with
                // WasLimited true; with maxRows 100 and start 100 nothing is fetched.
                if (safeStart >= maxRows)
                    return (columns, rows, visibleTotal, visibleFiltered, true);

                // maxRows 100, start 90 and length 25 leave 10 allowed rows, so the page asks for
                // 10.
                var remainingAllowedRows = maxRows - safeStart;
                safeLength = Math.Min(safeLength, remainingAllowedRows);
            }

            var pagedSql = BuildPagedSql(
                executableSql,
                normalizedProvider,
                searchPredicate,
                orderByClause);

            using var pageCmd = conn.CreateCommand();
            pageCmd.CommandText = pagedSql;
            pageCmd.CommandTimeout = 120;

            if (SqlUsesDateRange(sql))
                AddDateRangeParameters(pageCmd, normalizedProvider, dtFrom, dtTo);

            if (!string.IsNullOrWhiteSpace(searchPredicate))
                AddSearchParameter(pageCmd, normalizedProvider, searchValue);

            AddColumnFilterParameters(pageCmd, normalizedProvider, activeColumnFilters);
            // Paging parameters are bound last and are clamped again inside AddPagingParameters.
            AddPagingParameters(pageCmd, normalizedProvider, safeStart, safeLength);

            using var reader = await pageCmd.ExecuteReaderAsync();

            // The list is empty only when the columns query returned no fields; the page reader's
            // schema fills it in that case.
            if (columns.Count == 0)
            {
                for (var i = 0; i < reader.FieldCount; i++)
                    columns.Add(reader.GetName(i));
            }

            while (await reader.ReadAsync())
            {
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                for (var i = 0; i < columns.Count; i++)
                    row[columns[i]] = reader.IsDBNull(i) ? null : reader.GetValue(i);

                rows.Add(row);
            }

            // WasLimited compares the uncapped filtered count with the cap, so a search that
            // leaves 90 of 250 rows under maxRows 100 is not limited.
            var wasLimited = maxRows > 0 && actualFiltered > maxRows;

            return (columns, rows, visibleTotal, visibleFiltered, wasLimited);
        }

        /// <summary>
        /// Reads column names on the shared connection through the WHERE 1 = 0 wrapper; the date
        /// and filter parameters are bound because the wrapped SQL refers to them.
        /// </summary>
        private async Task<List<string>> ReadColumnsAsync(
            DbConnection conn,
            string normalizedProvider,
            string executableSql,
            string originalSql,
            string dtFrom,
            string dtTo,
            List<RuntimeColumnFilter> activeColumnFilters = null)
        {
            var columns = new List<string>();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = BuildColumnsOnlySql(executableSql);
            cmd.CommandTimeout = 120;

            if (SqlUsesDateRange(originalSql))
                AddDateRangeParameters(cmd, normalizedProvider, dtFrom, dtTo);
            AddColumnFilterParameters(cmd, normalizedProvider, activeColumnFilters ?? new List<RuntimeColumnFilter>());

            using var reader = await cmd.ExecuteReaderAsync();

            for (var i = 0; i < reader.FieldCount; i++)
                columns.Add(reader.GetName(i));

            return columns;
        }

        /// <summary>
        /// Counts the rows of the wrapped SQL, optionally narrowed by the search predicate, binding
        /// the same parameters as the page query. A null or DBNull result counts as 0, and whatever
        /// numeric type the provider returns is converted to long.
        /// </summary>
        private async Task<long> ExecuteCountAsync(DbConnection conn, string normalizedProvider, string executableSql, string originalSql, string dtFrom, string dtTo, string searchPredicate, string searchValue, List<RuntimeColumnFilter> activeColumnFilters = null)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = BuildCountSql(executableSql, searchPredicate);
            cmd.CommandTimeout = 120;

            if (SqlUsesDateRange(originalSql))
                AddDateRangeParameters(cmd, normalizedProvider, dtFrom, dtTo);

            if (!string.IsNullOrWhiteSpace(searchPredicate))
                AddSearchParameter(cmd, normalizedProvider, searchValue);
            AddColumnFilterParameters(cmd, normalizedProvider, activeColumnFilters ?? new List<RuntimeColumnFilter>());

            var value = await cmd.ExecuteScalarAsync();

            if (value == null || value == DBNull.Value)
                return 0;

            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Allows wrapping only for the listed providers, and only for SQL that starts with SELECT
        /// after trimming. Statements beginning with EXEC, EXECUTE or CALL, and SQL beginning with
        /// WITH or with a comment, fail this test and run unwrapped.
        /// </summary>
        private static bool CanUseServerSidePaging(string sql, string providerName)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return false;

            var normalizedProvider = NormalizeProviderName(providerName);

            if (normalizedProvider != "sqlserver"
                && normalizedProvider != "sqlite"
                && normalizedProvider != "postgresql"
                && normalizedProvider != "postgres"
                && normalizedProvider != "mysql"
                && normalizedProvider != "mariadb"
                && normalizedProvider != "oracle")
                return false;

            var normalized = TrimSqlForWrapping(sql).TrimStart();

            if (normalized.StartsWith("EXEC", StringComparison.OrdinalIgnoreCase))
                return false;

            if (normalized.StartsWith("EXECUTE", StringComparison.OrdinalIgnoreCase))
                return false;

            if (normalized.StartsWith("CALL", StringComparison.OrdinalIgnoreCase))
                return false;

            return normalized.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes surrounding whitespace and any number of trailing semicolons: "SELECT 1 ; ; "
        /// becomes "SELECT 1", and null becomes an empty string.
        /// </summary>
        private static string TrimSqlForWrapping(string sql)
        {
            var trimmed = (sql ?? string.Empty).Trim();

            while (trimmed.EndsWith(";", StringComparison.Ordinal))
                trimmed = trimmed.Substring(0, trimmed.Length - 1).TrimEnd();

            return trimmed;
        }

        private static string BuildColumnsOnlySql(string executableSql)
        {
            // "WHERE 1 = 0" returns the column schema without fetching rows. The date and filter
            // parameters are still bound, because the inner SQL refers to them.
            // The alias takes no "AS", which Oracle rejects.
            return "SELECT * FROM (" + executableSql + ") PeltaVelColumnSource WHERE 1 = 0";
        }

        /// <summary>
        /// Counts with COUNT(1) over the wrapped SQL, adding the search predicate as a WHERE clause
        /// only when there is one.
        /// </summary>
        private static string BuildCountSql(string executableSql, string searchPredicate)
        {
            var whereSql = string.IsNullOrWhiteSpace(searchPredicate)
                ? string.Empty
                : " WHERE " + searchPredicate;

            return "SELECT COUNT(1) FROM (" + executableSql + ") PeltaVelCountSource" + whereSql;
        }

        /// <summary>
        /// SQL Server and Oracle page with OFFSET ... FETCH NEXT, which SQL Server accepts only
        /// after an ORDER BY, hence the dummy ORDER BY in BuildOrderByClause. The other providers
        /// use LIMIT and OFFSET. The parameter names here must match those bound in
        /// AddPagingParameters.
        /// </summary>
        private static string BuildPagedSql(
            string executableSql,
            string normalizedProvider,
            string searchPredicate,
            string orderByClause)
        {
            var whereSql = string.IsNullOrWhiteSpace(searchPredicate)
                ? string.Empty
                : " WHERE " + searchPredicate;

            if (normalizedProvider == "sqlserver")
            {
                return
                    "SELECT * FROM (" + executableSql + ") AS PeltaVelPagedSource" +
                    whereSql + " " +
                    orderByClause +
                    " OFFSET @PeltaVelStart ROWS FETCH NEXT @PeltaVelLength ROWS ONLY";
            }

            if (normalizedProvider == "oracle")
            {
                // Oracle gets no AS before the alias, and : prefixes on its parameters.
                return
                    "SELECT * FROM (" + executableSql + ") PeltaVelPagedSource" +
                    whereSql + " " +
                    orderByClause +
                    " OFFSET :PeltaVelStart ROWS FETCH NEXT :PeltaVelLength ROWS ONLY";
            }

            return
                "SELECT * FROM (" + executableSql + ") AS PeltaVelPagedSource" +
                whereSql + " " +
                orderByClause +
                " LIMIT @PeltaVelLength OFFSET @PeltaVelStart";
        }

        /// <summary>
        /// ORs a LIKE test over every column cast to text, all sharing one search parameter, so a
        /// row matches when any column contains the value. PostgreSQL uses ILIKE, which ignores
        /// case; the others use LIKE under their own collation rules. With columns Name and Qty on
        /// SQLite this gives (CAST("Name" AS TEXT) LIKE ... OR CAST("Qty" AS TEXT) LIKE ...).
        /// </summary>
        private static string BuildGlobalSearchPredicate(
            string normalizedProvider,
            List<string> columns,
            string searchValue)
        {
            if (string.IsNullOrWhiteSpace(searchValue) || columns == null || columns.Count == 0)
                return string.Empty;

            var parts = new List<string>();

            foreach (var column in columns)
            {
                if (string.IsNullOrWhiteSpace(column))
                    continue;

                var identifier = QuoteIdentifier(normalizedProvider, column);

                if (normalizedProvider == "sqlserver")
                {
                    parts.Add(
                        "CAST(" + identifier +
                        " AS NVARCHAR(MAX)) LIKE @PeltaVelSearch");
                }
                else if (normalizedProvider == "postgresql" || normalizedProvider == "postgres")
                {
                    parts.Add(
                        "CAST(" + identifier +
                        " AS TEXT) ILIKE @PeltaVelSearch");
                }
                else if (normalizedProvider == "mysql" || normalizedProvider == "mariadb")
                {
                    parts.Add(
                        "CAST(" + identifier +
                        " AS CHAR) LIKE @PeltaVelSearch");
                }
                else if (normalizedProvider == "oracle")
                {
                    parts.Add(
                        "TO_CHAR(" + identifier +
                        ") LIKE :PeltaVelSearch");
                }
                else
                {
                    parts.Add(
                        "CAST(" + identifier +
                        " AS TEXT) LIKE @PeltaVelSearch");
                }
            }

            if (parts.Count == 0)
                return string.Empty;

            return "(" + string.Join(" OR ", parts) + ")";
        }

        /// <summary>
        /// The requested column must match a returned column case-insensitively, and the returned
        /// column's own spelling is then used; otherwise the first column orders the page. The
        /// direction is DESC only for "desc"; anything else gives ASC.
        /// </summary>
        private static string BuildOrderByClause(
            string normalizedProvider,
            List<string> columns,
            string orderColumnName,
            string orderDirection)
        {
            string orderColumn = string.Empty;

            if (!string.IsNullOrWhiteSpace(orderColumnName) &&
                columns.Any(c => string.Equals(c, orderColumnName, StringComparison.OrdinalIgnoreCase)))
            {
                orderColumn = columns.First(c => string.Equals(c, orderColumnName, StringComparison.OrdinalIgnoreCase));
            }
            else if (columns.Count > 0)
            {
                orderColumn = columns[0];
            }

            if (string.IsNullOrWhiteSpace(orderColumn))
            {
                // With no columns at all, SQL Server still gets a dummy ORDER BY for its OFFSET
                // syntax; the other providers get none.
                return normalizedProvider == "sqlserver"
                    ? "ORDER BY (SELECT NULL)"
                    : string.Empty;
            }

            var direction = string.Equals(orderDirection, "desc", StringComparison.OrdinalIgnoreCase)
                ? "DESC"
                : "ASC";

            return "ORDER BY " + QuoteIdentifier(normalizedProvider, orderColumn) + " " + direction;
        }

        /// <summary>
        /// Quotes per provider and doubles the closing quote character inside the name: on SQL
        /// Server a]b becomes [a]]b], on MySQL and MariaDB a`b becomes `a``b`, and elsewhere a"b
        /// becomes "a""b".
        /// </summary>
        private static string QuoteIdentifier(string normalizedProvider, string identifier)
        {
            var value = identifier ?? string.Empty;

            if (normalizedProvider == "sqlserver")
                return "[" + value.Replace("]", "]]", StringComparison.Ordinal) + "]";

            if (normalizedProvider == "mysql" || normalizedProvider == "mariadb")
                return "`" + value.Replace("`", "``", StringComparison.Ordinal) + "`";

            return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }

        private static void AddSearchParameter(DbCommand cmd, string normalizedProvider, string searchValue)
        {
            var p = cmd.CreateParameter();
            // On Oracle the parameter name has no prefix, while the SQL text uses
            // ":PeltaVelSearch".
            p.ParameterName = normalizedProvider == "oracle" ? "PeltaVelSearch" : "@PeltaVelSearch";
            // The value is wrapped in % on both sides so LIKE finds it anywhere in the text; "ab"
            // binds %ab%.
            p.Value = "%" + (searchValue ?? string.Empty) + "%";
            cmd.Parameters.Add(p);
        }

        /// <summary>
        /// Names must match BuildPagedSql: no prefix on Oracle, and @ everywhere else, SQLite and
        /// PostgreSQL included.
        /// </summary>
        private static void AddPagingParameters(DbCommand cmd, string normalizedProvider, int start, int length)
        {
            var startParam = cmd.CreateParameter();
            var lengthParam = cmd.CreateParameter();

            if (normalizedProvider == "oracle")
            {
                startParam.ParameterName = "PeltaVelStart";
                lengthParam.ParameterName = "PeltaVelLength";
            }
            else
            {
                startParam.ParameterName = "@PeltaVelStart";
                lengthParam.ParameterName = "@PeltaVelLength";
            }

            // Start is floored at 0 and length normalized here too, so any caller gets the same
            // bounds.
            startParam.Value = Math.Max(0, start);
            lengthParam.Value = NormalizePageLength(length);

            cmd.Parameters.Add(startParam);
            cmd.Parameters.Add(lengthParam);
        }

        /// <summary>
        /// Non-positive lengths become 50 and lengths above 500 become 500, so DataTables' -1 for
        /// all rows gets 50.
        /// </summary>
        private static int NormalizePageLength(int length)
        {
            if (length <= 0)
                return 50;

            if (length > 500)
                return 500;

            return length;
        }

        /// <summary>
        /// A maxRows of 0 or less means no cap; otherwise the count is capped, so 250 with maxRows
        /// 100 gives 100.
        /// </summary>
        private static long ApplyLicenseRowLimit(long rowCount, int maxRows)
        {
            if (maxRows <= 0)
                return rowCount;

            return Math.Min(rowCount, maxRows);
        }

        /// <summary>
        /// Looks in the query string first, then in a form body; Request.Form is only read when the
        /// content type is a form, since reading it otherwise throws.
        /// </summary>
        private bool HasRequestValue(string key)
        {
            if (Request.Query.ContainsKey(key))
                return true;

            if (Request.HasFormContentType && Request.Form.ContainsKey(key))
                return true;

            return false;
        }

        /// <summary>
        /// Query values win over form values with the same key; a missing key gives an empty
        /// string, which ParseInt turns into its fallback.
        /// </summary>
        private string GetRequestValue(string key)
        {
            if (Request.Query.ContainsKey(key))
                return Request.Query[key].ToString() ?? string.Empty;

            if (Request.HasFormContentType && Request.Form.ContainsKey(key))
                return Request.Form[key].ToString() ?? string.Empty;

            return string.Empty;
        }

        private int GetDataTablesDraw()
        {
            return ParseInt(GetRequestValue("draw"), 0);
        }

        /// <summary>
        /// Negative or missing start values become 0.
        /// </summary>
        private int GetDataTablesStart()
        {
            return Math.Max(0, ParseInt(GetRequestValue("start"), 0));
        }

        private int GetDataTablesLength(int savedPageLength)
        {
            var fallback = savedPageLength > 0 ? savedPageLength : 50;
            return NormalizePageLength(ParseInt(GetRequestValue("length"), fallback));
        }

        private string GetDataTablesSearchValue()
        {
            return GetRequestValue("search[value]");
        }

        /// <summary>
        /// DataTables sends the order column as an index; this maps it to that column's data name,
        /// so order[0][column]=2 reads columns[2][data]. A missing or invalid index gives an empty
        /// name, and BuildOrderByClause then orders by the first column.
        /// </summary>
        private string GetDataTablesOrderColumnName()
        {
            var orderColumn = ParseInt(GetRequestValue("order[0][column]"), -1);

            if (orderColumn < 0)
                return string.Empty;

            return GetRequestValue($"columns[{orderColumn}][data]");
        }

        /// <summary>
        /// Only the first ordering is used, and anything but "desc" means ascending.
        /// </summary>
        private string GetDataTablesOrderDirection()
        {
            return string.Equals(
                GetRequestValue("order[0][dir]"),
                "desc",
                StringComparison.OrdinalIgnoreCase)
                ? "desc"
                : "asc";
        }

        /// <summary>
        /// Parses integers in the invariant culture, allowing a sign and surrounding whitespace;
        /// "12abc" or empty text gives the fallback.
        /// </summary>
        private static int ParseInt(string value, int fallback)
        {
            if (int.TryParse(
                value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var parsed))
            {
                return parsed;
            }

            return fallback;
        }

        private static string BuildExecutableSql(string sql, string normalizedProvider)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return sql;

            if (normalizedProvider == "oracle")
            {
                return sql
                    .Replace("@StartDate", ":StartDate", StringComparison.OrdinalIgnoreCase)
                    .Replace("@EndDate", ":EndDate", StringComparison.OrdinalIgnoreCase);
            }

            return sql;
        }

        /// <summary>
        /// Binds the range as text: the start at 00:00:00 and the end at 23:59:59 of their days, so
        /// a one-day range covers that whole day. Missing or invalid dates fall back as in
        /// LoadReportData, and normalizing an already normalized date leaves it unchanged. Oracle
        /// names omit the :.
        /// </summary>
        private static void AddDateRangeParameters(
            DbCommand cmd,
            string normalizedProvider,
            string dtFrom,
            string dtTo)
        {
            var effectiveDtFrom = NormalizeIsoDate(dtFrom, GetDefaultStartIsoDate());
            var effectiveDtTo = NormalizeIsoDate(dtTo, GetTodayIsoDate());

            var start = effectiveDtFrom + " 00:00:00";
            var end = effectiveDtTo + " 23:59:59";

            var startParam = cmd.CreateParameter();
            var endParam = cmd.CreateParameter();

            if (normalizedProvider == "oracle")
            {
                startParam.ParameterName = "StartDate";
                endParam.ParameterName = "EndDate";
            }
            else
            {
                startParam.ParameterName = "@StartDate";
                endParam.ParameterName = "@EndDate";
            }

            startParam.Value = start;
            endParam.Value = end;

            cmd.Parameters.Add(startParam);
            cmd.Parameters.Add(endParam);
        }

        /// <summary>
        /// Normalizes the provider name and builds the matching connection. Apart from SQLite,
        /// providers are loaded by assembly-qualified type name, so their assemblies need only be
        /// present at run time; "postgresql" and "postgres", and "mysql" and "mariadb", share
        /// drivers. Unknown names throw InvalidOperationException, which LoadReportData returns as
        /// its message.
        /// </summary>
        private static DbConnection CreateDbConnection(string providerName, string connectionString)
        {
            switch (NormalizeProviderName(providerName))
            {
                case "sqlserver":
                    return CreateConnectionFromTypeNames(
                        connectionString,
                        "Microsoft.Data.SqlClient.SqlConnection, Microsoft.Data.SqlClient");

                case "oracle":
                    return CreateConnectionFromTypeNames(
                        connectionString,
                        "Oracle.ManagedDataAccess.Client.OracleConnection, Oracle.ManagedDataAccess",
                        "Oracle.ManagedDataAccess.Client.OracleConnection, Oracle.ManagedDataAccess.Core");

                case "postgresql":
                    return CreateConnectionFromTypeNames(
                        connectionString,
                        "Npgsql.NpgsqlConnection, Npgsql");

                case "postgres":
                    return CreateConnectionFromTypeNames(
                        connectionString,
                        "Npgsql.NpgsqlConnection, Npgsql");

                case "mysql":
                    return CreateConnectionFromTypeNames(
                        connectionString,
                        "MySqlConnector.MySqlConnection, MySqlConnector",
                        "MySql.Data.MySqlClient.MySqlConnection, MySql.Data");

                case "mariadb":
                    return CreateConnectionFromTypeNames(
                        connectionString,
                        "MySqlConnector.MySqlConnection, MySqlConnector",
                        "MySql.Data.MySqlClient.MySqlConnection, MySql.Data");

                case "sqlite":
                    return new Microsoft.Data.Sqlite.SqliteConnection(connectionString);

                default:
                    throw new InvalidOperationException("Unsupported provider: " + providerName);
            }
        }

        /// <summary>
        /// Tries each type name in order and returns the first that loads and constructs a
        /// DbConnection from the connection string; Type.GetType with false returns null for a
        /// missing assembly instead of throwing. For MySQL this prefers MySqlConnector over
        /// MySql.Data. If none loads, the exception lists every name tried.
        /// </summary>
        private static DbConnection CreateConnectionFromTypeNames(string connectionString, params string[] typeNames)
        {
            foreach (var typeName in typeNames)
            {
                var type = Type.GetType(typeName, false);

                if (type == null)
                    continue;

                DbConnection conn = Activator.CreateInstance(type, new object[] { connectionString }) as DbConnection;

                if (conn != null)
                    return conn;
            }

            throw new InvalidOperationException(
                "The required ADO.NET provider assembly is not available for this database type. Checked: " +
                string.Join(" | ", typeNames));
        }

        private static bool SqlUsesDateRange(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return false;

            return sql.Contains("@StartDate", StringComparison.OrdinalIgnoreCase)
                && sql.Contains("@EndDate", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes underscores, hyphens and spaces and lowers the rest, so "SQL Server",
        /// "sql_server" and "SqlServer" all become "sqlserver".
        /// </summary>
        private static string NormalizeProviderName(string providerName)
        {
            return (providerName ?? string.Empty)
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Replace(" ", string.Empty)
                .Trim()
                .ToLowerInvariant();
        }

        private static string GetTodayIsoDate()
        {
            return DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The fixed default start for an open-ended range.
        /// </summary>
        private static string GetDefaultStartIsoDate()
        {
            return new DateTime(1900, 1, 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses in the invariant culture first, then in the current culture, and always returns
        /// yyyy-MM-dd, dropping any time part; text that neither accepts yields the fallback.
        /// </summary>
        private static string NormalizeIsoDate(string value, string fallbackIsoDate)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallbackIsoDate;

            if (DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var invariantParsed))
            {
                return invariantParsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            if (DateTime.TryParse(value, out var currentCultureParsed))
                return currentCultureParsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            return fallbackIsoDate;
        }

        /// <summary>
        /// Returns the parsed JSON, which serializes back into the reply with the same structure,
        /// or an empty object for blank or invalid JSON, so a malformed saved setting never fails
        /// the whole reply.
        /// </summary>
        private object ParseJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new { };

            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<object>(json);
            }
            catch
            {
                return new { };
            }
        }

        /// <summary>
        /// Gets the current viewer license state for the main menu JS.
        /// </summary>
        public async Task<IActionResult> GetLicenseInfo()
        {
            try
            {
                // Only hasPro is sent back; MaxRows and the message are logged but stay on the
                // server. Any failure returns success = false without details.
                var viewerLicense = new ViewerLicenseService(_savedReportsConnectionString);
                var state = await viewerLicense.GetLicenseStateAsync();

                Console.WriteLine($"[ReportViewerController] Viewer license checked. HasPro={state.HasPro}, MaxRows={state.MaxRows}, Message={state.Message}");

                return Json(new
                {
                    success = true,
                    license = new
                    {
                        hasPro = state.HasPro
                    }
                });
            }
            catch (Exception)
            {
                return Json(new
                {
                    success = false
                });
            }
        }

        /// <summary>
        /// One accepted column filter. ParameterName is unique per filter within a request and ties
        /// the SQL predicate to its bound value; Value holds the untrimmed text.
        /// </summary>
        private sealed class RuntimeColumnFilter
        {
            public string ColumnName { get; set; } = string.Empty;

            public string Operator { get; set; } = string.Empty;

            public string Value { get; set; } = string.Empty;

            public string ParameterName { get; set; } = string.Empty;
        }
    }
}
