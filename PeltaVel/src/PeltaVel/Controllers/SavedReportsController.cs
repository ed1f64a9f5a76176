/*
 * Serves HTTP endpoints that list, save, update, rename and delete saved report definitions in a
 * local SQLite database, and that run SQL against an external database for preview. Each storage
 * action first calls the injected initializer, then opens its own connection at the path the
 * initializer returns and disposes it when the action ends. Report ids pass through
 * NormalizeReportId, so a GUID sent in any accepted format matches the stored 32-digit form.
 * Saving resolves a group name, rejects a duplicate name in that group, and adds a default header
 * layout to the display settings before the upsert. Preview picks a provider connection from a
 * normalized provider name, reads the rows into dictionaries, and turns GUIDs and byte arrays into
 * displayable values.
 */
using PeltaVel.DataAccess;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using MySql.Data.MySqlClient;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using System.Data.Common;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PeltaVel.Controllers
{
    /// <summary>
    /// Storage actions answer with JSON objects that carry a success flag. Some failures come back
    /// as HTTP 200 with success set to false, so callers must check the flag and not only the
    /// status code.
    /// </summary>
    public class SavedReportsController : Controller
    {
        /// <summary>
        /// Every storage action calls InitializeSavedReportsDatabase on this before it touches
        /// data, and gets the SQLite file path from GetSavedReportsDatabasePath.
        /// </summary>
        private readonly AppDatabaseInitializer _dbInitializer;

        public SavedReportsController(AppDatabaseInitializer dbInitializer)
        {
            _dbInitializer = dbInitializer;
        }

        /// <summary>
        /// Returns the distinct group names, leaving out NULL and blank names. The NOCASE collation
        /// applies only to the sort order, not to DISTINCT.
        /// </summary>
        [HttpGet]
        public IActionResult GetGroupNames()
        {
            _dbInitializer.InitializeSavedReportsDatabase();

            var dbPath = _dbInitializer.GetSavedReportsDatabasePath();

            using var connection = new SqliteConnection($"Data Source={dbPath}");
            connection.Open();

            var list = new List<string>();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
                SELECT DISTINCT GroupName
                FROM SavedReports
                WHERE GroupName IS NOT NULL
                  AND trim(GroupName) <> ''
                ORDER BY GroupName COLLATE NOCASE;";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The WHERE clause already excludes NULL, so the fallback to empty only guards the
                // conversion.
                list.Add(reader["GroupName"]?.ToString() ?? string.Empty);
            }

            return Json(new
            {
                success = true,
                groups = list
            });
        }

        /// <summary>
        /// Lists the reports of one group, matched without regard to case after the group name is
        /// trimmed. A blank name is answered with success false and an empty list rather than an
        /// error status.
        /// </summary>
        [HttpGet]
        public IActionResult GetReportsByReportsName(string groupName)
        {
            _dbInitializer.InitializeSavedReportsDatabase();

            // A null group name becomes empty here, so the blank check below handles null and
            // whitespace the same way.
            var normalizedGroupName = (groupName ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(normalizedGroupName))
            {
                return Json(new
                {
                    success = false,
                    message = "Reports Name is required.",
                    reports = new List<object>()
                });
            }

            var dbPath = _dbInitializer.GetSavedReportsDatabasePath();

            using var connection = new SqliteConnection($"Data Source={dbPath}");
            connection.Open();

            var reports = new List<object>();

            using var cmd = connection.CreateCommand();
            // SQLite's built-in lower() folds only ASCII letters, so group names that differ in
            // the case of non-ASCII letters do not match. Reports with the same name are sorted
            // newest first.
            cmd.CommandText = @"
                SELECT
                    Id,
                    Name,
                    GroupName,
                    OriginalKey,
                    ProviderName,
                    ConnectionString,
                    LastModifiedUtc
                FROM SavedReports
                WHERE lower(GroupName) = lower(@GroupName)
                ORDER BY Name COLLATE NOCASE, LastModifiedUtc DESC;";

            cmd.Parameters.AddWithValue("@GroupName", normalizedGroupName);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                reports.Add(new
                {
                    id = reader["Id"]?.ToString() ?? string.Empty,
                    name = reader["Name"]?.ToString() ?? string.Empty,
                    groupName = reader["GroupName"]?.ToString() ?? string.Empty,
                    originalKey = reader["OriginalKey"]?.ToString() ?? string.Empty,
                    providerName = reader["ProviderName"]?.ToString() ?? string.Empty,
                    lastModifiedUtc = reader["LastModifiedUtc"]?.ToString() ?? string.Empty
                });
            }

            return Json(new
            {
                success = true,
                reports = reports
            });
        }

        /// <summary>
        /// Redirects a group link to the Reports page, passing the trimmed name as a route value. A
        /// blank or missing name goes to the BuildReports page instead.
        /// </summary>
        [HttpGet]
        public IActionResult Group(string groupName)
        {
            var normalizedGroupName = (groupName ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(normalizedGroupName))
            {
                return RedirectToAction("Index", "BuildReports");
            }

            return RedirectToAction("Index", "Reports", new
            {
                groupName = normalizedGroupName
            });
        }

        /// <summary>
        /// Creates a report, or overwrites the row with the same Id through the upsert in
        /// SaveReportSql. SqlText and a group name are required, and the name must be unused in
        /// that group.
        /// </summary>
        [HttpPost]
        public IActionResult SaveReport([FromBody] SavedReportRequest request)
        {
            _dbInitializer.InitializeSavedReportsDatabase();

            if (request == null || string.IsNullOrWhiteSpace(request.SqlText))
            {
                return BadRequest(new { success = false, message = "Invalid report data." });
            }

            // A client that sends no Id gets a new GUID in the same "N" form (32 hex digits, no
            // hyphens) that NormalizeReportId produces. The new Id is returned so the client can
            // update this report later.
            var normalizedId = NormalizeReportId(request.Id);

            if (string.IsNullOrWhiteSpace(normalizedId))
            {
                normalizedId = Guid.NewGuid().ToString("N");
            }

            // ReportsName takes priority over GroupName. When both are blank the result is empty
            // and the save is rejected below.
            var resolvedReportsName = ResolveReportsNameForInsert(request);

            if (string.IsNullOrWhiteSpace(resolvedReportsName))
            {
                return BadRequest(new { success = false, message = "Reports Name is required." });
            }

            var reportName = string.IsNullOrWhiteSpace(request.Name)
                ? "Untitled Report"
                : request.Name;

            // STRICT CHECK: Ensure no duplicate names within the same group (Reports Name), with
            // an empty name checked as the name it is saved under
            if (ReportNameExistsInGroup(resolvedReportsName, reportName))
            {
                // No excludeId is passed, so an existing row with this Id also counts. Re-saving
                // an existing Id under its current name in the same group therefore returns 400
                // before the upsert runs.
                return BadRequest(new { success = false, message = $"A report named '{reportName}' already exists in group '{resolvedReportsName}'. Please use a unique name." });
            }

            // Default header layout: a single bold, centered text object that shows the report
            // name, anchored at left 400 and top 8. It is used only when the client's display
            // settings have no headerLayout.
            var defaultHeaderConfig = new
            {
                version = "5.1.0",
                objects = new object[]
                {
                    new
                    {
                        type = "i-text",
                        version = "5.1.0",
                        originX = "center",
                        originY = "top",
                        left = 400d,
                        top = 8d,
                        fill = "#000000",
                        stroke = (string?)null,
                        strokeWidth = 1,
                        strokeDashArray = (object?)null,
                        strokeLineCap = "butt",
                        strokeDashOffset = 0,
                        strokeLineJoin = "miter",
                        strokeUniform = false,
                        strokeMiterLimit = 4,
                        scaleX = 1,
                        scaleY = 1,
                        angle = 0,
                        flipX = false,
                        flipY = false,
                        opacity = 1,
                        shadow = (object?)null,
                        visible = true,
                        backgroundColor = "",
                        fillRule = "nonzero",
                        paintFirst = "fill",
                        globalCompositeOperation = "source-over",
                        skewX = 0,
                        skewY = 0,
                        fontFamily = "Arial",
                        fontWeight = "bold",
                        fontSize = 28,
                        text = reportName,
                        underline = false,
                        overline = false,
                        linethrough = false,
                        textAlign = "center",
                        fontStyle = "normal",
                        lineHeight = 1.16,
                        textBackgroundColor = "",
                        charSpacing = 0,
                        styles = new { },
                        direction = "ltr",
                        path = (object?)null,
                        pathStartOffset = 0,
                        pathSide = "left",
                        pathAlign = "baseline",
                        elementType = "header",
                        Tag = "Header"
                    }
                },
                background = "transparent"
            };

            // The header is serialized to a string and then stored as a string value inside the
            // display settings. The saved JSON therefore nests it, as in
            // {"headerLayout":"{\"version\":...}"}.
            var headerLayoutJson = JsonSerializer.Serialize(defaultHeaderConfig);

            string displaySettingsForSave;

            try
            {
                JsonObject displaySettingsMerged;
                
                if (!string.IsNullOrWhiteSpace(request.DisplaySettingsJson))
                {
                    // A root that parses but is not an object, such as an array, is replaced by an
                    // empty object, so that input is dropped.
                    displaySettingsMerged = JsonNode.Parse(request.DisplaySettingsJson) as JsonObject ?? new JsonObject();
                }
                else
                {
                    displaySettingsMerged = new JsonObject();
                }

                // ToString returns the raw text for a string node and the JSON text for an object
                // node. A client header in either form is kept, and only a missing, null or blank
                // header is replaced.
                var existingHeader = displaySettingsMerged["headerLayout"]?.ToString() ?? string.Empty;

                if (string.IsNullOrWhiteSpace(existingHeader))
                {
                    displaySettingsMerged["headerLayout"] = headerLayoutJson;
                }

                displaySettingsForSave = displaySettingsMerged.ToJsonString();
            }
            catch
            {
                // Malformed display settings JSON lands here. All other client settings are
                // discarded and only the default header is saved.
                displaySettingsForSave = JsonSerializer.Serialize(new
                {
                    headerLayout = headerLayoutJson
                });
            }

            var dbPath = _dbInitializer.GetSavedReportsDatabasePath();

            using var connection = new SqliteConnection($"Data Source={dbPath}");
            connection.Open();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = SaveReportSql;

            // The id and group name have already been normalized and trimmed, so they are stored
            // in those forms.
            cmd.Parameters.AddWithValue("@Id", normalizedId);
            cmd.Parameters.AddWithValue("@Name", reportName);
            // The request type gives these strings empty defaults, so DBNull is stored only when
            // the JSON sends an explicit null.
            cmd.Parameters.AddWithValue("@Description", (object?)request.Description ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ReportOpportunityId", (object?)request.ReportOpportunityId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@OriginalKey", request.OriginalKey ?? "");
            cmd.Parameters.AddWithValue("@SqlText", request.SqlText);
            // ?? replaces only null. A provider sent as an empty string, or left out so the empty
            // default stays, is stored as empty and not as SQLServer.
            cmd.Parameters.AddWithValue("@ProviderName", request.ProviderName ?? "SQLServer");
            cmd.Parameters.AddWithValue("@ConnectionString", request.ConnectionString ?? "");
            cmd.Parameters.AddWithValue("@ParametersJson", request.Parameters ?? "[]");
            cmd.Parameters.AddWithValue("@IsParameterized", request.IsParameterized ? 1 : 0);
            cmd.Parameters.AddWithValue("@DisplaySettingsJson", displaySettingsForSave);
            cmd.Parameters.AddWithValue("@ColumnConfigsJson", (object?)request.ColumnConfigsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DefaultOrderJson", (object?)request.DefaultOrderJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@AiGenerated", request.AiGenerated ? 1 : 0);
            cmd.Parameters.AddWithValue("@EngineVersion", request.EngineVersion ?? "1.0.0");
            cmd.Parameters.AddWithValue("@GroupName", resolvedReportsName);

            cmd.ExecuteNonQuery();

            // The merged display settings are returned so the client can pick up the header that
            // was added on the server.
            return Ok(new
            {
                success = true,
                id = normalizedId,
                displaySettingsJson = displaySettingsForSave,
                message = "Report saved successfully."
            });
        }

        /// <summary>
        /// Overwrites the editable columns of an existing report by Id. Unlike SaveReport, it does
        /// not check for duplicate names or add a default header.
        /// </summary>
        [HttpPost]
        public IActionResult UpdateReport([FromBody] SavedReportRequest request)
        {
            _dbInitializer.InitializeSavedReportsDatabase();

            // The null-conditional access lets the id be normalized before request is null-checked
            // on the next line.
            var normalizedId = NormalizeReportId(request?.Id);

            if (request == null || string.IsNullOrWhiteSpace(normalizedId) || string.IsNullOrWhiteSpace(request.SqlText))
            {
                return BadRequest(new { success = false, message = "Invalid report data." });
            }

            var dbPath = _dbInitializer.GetSavedReportsDatabasePath();

            using var connection = new SqliteConnection($"Data Source={dbPath}");
            connection.Open();

            // Resolved on the open connection, because the fallback reads the group already stored
            // for this Id.
            var resolvedReportsName = ResolveReportsNameForUpdate(connection, normalizedId, request);

            if (string.IsNullOrWhiteSpace(resolvedReportsName))
            {
                // An unknown Id with no group in the request also ends here, because the stored
                // lookup finds nothing. The caller gets this 400 rather than the 404 below.
                return BadRequest(new { success = false, message = "Reports Name is required." });
            }

            using var cmd = connection.CreateCommand();
            // Description, ReportOpportunityId, AiGenerated and EngineVersion are not in this
            // statement, so an update leaves them as they were.
            cmd.CommandText = @"
        UPDATE SavedReports
        SET SqlText = @SqlText,
            Name = @Name,
            GroupName = @GroupName,
            OriginalKey = @OriginalKey,
            ProviderName = @ProviderName,
            ParametersJson = @ParametersJson,
            IsParameterized = @IsParameterized,
            DisplaySettingsJson = @DisplaySettingsJson,
            ColumnConfigsJson = @ColumnConfigsJson,
            DefaultOrderJson = @DefaultOrderJson,
            LastModifiedUtc = CURRENT_TIMESTAMP,
            ConnectionString = @ConnectionString
        WHERE Id = @Id";

            cmd.Parameters.AddWithValue("@Id", normalizedId);
            cmd.Parameters.AddWithValue("@SqlText", request.SqlText);
            // Only a JSON null becomes Untitled Report. An omitted or empty Name keeps the request
            // type's empty default and is stored as empty.
            cmd.Parameters.AddWithValue("@Name", request.Name ?? "Untitled Report");
            cmd.Parameters.AddWithValue("@GroupName", resolvedReportsName);
            cmd.Parameters.AddWithValue("@OriginalKey", request.OriginalKey ?? "");
            cmd.Parameters.AddWithValue("@ProviderName", request.ProviderName ?? "SQLServer");
            cmd.Parameters.AddWithValue("@ParametersJson", request.Parameters ?? "[]");
            cmd.Parameters.AddWithValue("@IsParameterized", request.IsParameterized ? 1 : 0);
            // Stored as sent, so a null here clears the saved display settings, including any
            // header layout.
            cmd.Parameters.AddWithValue("@DisplaySettingsJson", (object?)request.DisplaySettingsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ColumnConfigsJson", (object?)request.ColumnConfigsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DefaultOrderJson", (object?)request.DefaultOrderJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ConnectionString", request.ConnectionString ?? "");

            int rowsAffected = cmd.ExecuteNonQuery();

            if (rowsAffected > 0)
            {
                return Ok(new { success = true, id = normalizedId, message = "Report updated successfully." });
            }

            return NotFound(new { success = false, message = "Report not found." });
        }

        /// <summary>
        /// Changes only the name and the modified time. It runs no duplicate check within the
        /// group. An unknown Id returns HTTP 200 with success false rather than a 404.
        /// </summary>
        [HttpPost]
        public IActionResult RenameReport([FromBody] RenameReportRequest request)
        {
            _dbInitializer.InitializeSavedReportsDatabase();

            var normalizedId = NormalizeReportId(request?.Id);

            if (request == null || string.IsNullOrWhiteSpace(normalizedId) || string.IsNullOrWhiteSpace(request.NewName))
            {
                return BadRequest(new { success = false, message = "Invalid data." });
            }

            var dbPath = _dbInitializer.GetSavedReportsDatabasePath();

            using var connection = new SqliteConnection($"Data Source={dbPath}");
            connection.Open();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"UPDATE SavedReports SET Name = @Name, LastModifiedUtc = CURRENT_TIMESTAMP WHERE Id = @Id";
            cmd.Parameters.AddWithValue("@Id", normalizedId);
            // The new name is stored as sent, without trimming.
            cmd.Parameters.AddWithValue("@Name", request.NewName);

            int rowsAffected = cmd.ExecuteNonQuery();

            return Ok(new
            {
                success = rowsAffected > 0,
                id = normalizedId,
                message = rowsAffected > 0 ? "Report renamed successfully." : "Report not found."
            });
        }

        /// <summary>
        /// Deletes a report by normalized Id. A missing request or a blank Id gives null here and a
        /// 400, and an unknown Id returns 200 with success false.
        /// </summary>
        [HttpPost]
        public IActionResult DeleteReport([FromBody] DeleteReportRequest request)
        {
            _dbInitializer.InitializeSavedReportsDatabase();

            var normalizedId = NormalizeReportId(request?.Id);

            if (string.IsNullOrWhiteSpace(normalizedId))
            {
                return BadRequest(new { success = false, message = "Invalid ID." });
            }

            var dbPath = _dbInitializer.GetSavedReportsDatabasePath();

            using var connection = new SqliteConnection($"Data Source={dbPath}");
            connection.Open();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"DELETE FROM SavedReports WHERE Id = @Id";
            cmd.Parameters.AddWithValue("@Id", normalizedId);

            int rowsAffected = cmd.ExecuteNonQuery();

            return Ok(new { success = rowsAffected > 0, id = normalizedId, message = rowsAffected > 0 ? "Report deleted successfully." : "Report not found." });
        }

        /// <summary>
        /// Runs caller-supplied SQL against the database described by the request. It does not
        /// touch the saved-reports store, so the initializer is not called.
        /// </summary>
        [HttpPost]
        public IActionResult ExecuteSqlPreview([FromBody] ExecuteSqlPreviewRequest request)
        {
            if (request == null ||
                string.IsNullOrWhiteSpace(request.SqlText) ||
                string.IsNullOrWhiteSpace(request.ProviderName) ||
                string.IsNullOrWhiteSpace(request.ConnectionString))
            {
                // message and errorMessage carry the same text, so callers that read either field
                // see it.
                return BadRequest(new
                {
                    success = false,
                    message = "Provider, connection string, and SQL are required.",
                    errorMessage = "Provider, connection string, and SQL are required.",
                    executedSql = request?.SqlText ?? string.Empty
                });
            }

            // Failures while connecting or querying come back inside the result and are still
            // answered with HTTP 200, so the client must read success.
            var result = ExecuteSqlPreviewInternal(request);

            return Ok(new
            {
                success = result.Success,
                durationMilliseconds = result.DurationMilliseconds,
                rowCount = result.RowCount,
                columns = result.Columns,
                rows = result.Rows,
                errorMessage = result.ErrorMessage,
                executedSql = result.ExecutedSql
            });
        }

        /// <summary>
        /// Opens the connection, runs the SQL and reads every row of the first result set into
        /// memory. Any exception, including an unsupported provider, becomes a failed response that
        /// holds the exception message. The duration covers the connection open as well as the
        /// query.
        /// </summary>
        private static SqlPreviewResponse ExecuteSqlPreviewInternal(ExecuteSqlPreviewRequest request)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                using var connection = CreateDbConnection(request.ProviderName, request.ConnectionString);
                connection.Open();

                using var command = connection.CreateCommand();
                command.CommandText = request.SqlText;
                // DbCommand.CommandTimeout is measured in seconds, so the query may run for up to
                // two minutes.
                command.CommandTimeout = 120;

                using var reader = command.ExecuteReader();

                var columns = new List<string>();

                for (var i = 0; i < reader.FieldCount; i++)
                {
                    columns.Add(reader.GetName(i));
                }

                var rows = new List<Dictionary<string, object?>>();

                while (reader.Read())
                {
                    // Rows are keyed by column name without regard to case. If two columns share a
                    // name, such as Id and id, the later value overwrites the earlier one, while
                    // the column list keeps both names.
                    var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        row[columns[i]] = FormatDatabaseValueForDisplay(value);
                    }

                    rows.Add(row);
                }

                stopwatch.Stop();

                return new SqlPreviewResponse
                {
                    Success = true,
                    DurationMilliseconds = stopwatch.ElapsedMilliseconds,
                    RowCount = rows.Count,
                    Columns = columns,
                    Rows = rows,
                    ErrorMessage = string.Empty,
                    ExecutedSql = request.SqlText
                };
            }
            catch (Exception exception)
            {
                stopwatch.Stop();

                return new SqlPreviewResponse
                {
                    Success = false,
                    DurationMilliseconds = stopwatch.ElapsedMilliseconds,
                    RowCount = 0,
                    Columns = new List<string>(),
                    Rows = new List<Dictionary<string, object?>>(),
                    ErrorMessage = exception.Message,
                    ExecutedSql = request.SqlText
                };
            }
        }

        /// <summary>
        /// Checks the cases in order: null and DBNull become null, a Guid becomes hyphenated text,
        /// and a byte array becomes a GUID, text or hex. Any other value is returned unchanged for
        /// JSON serialization.
        /// </summary>
        private static object? FormatDatabaseValueForDisplay(object? value)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            if (value is Guid guidValue)
            {
                return guidValue.ToString("D");
            }

            // Any 16-byte array is shown as a GUID, whatever it holds. The Guid byte constructor
            // reads the first three fields little-endian, which is the layout SQL Server uses for
            // uniqueidentifier.
            if (value is byte[] bytes)
            {
                // SQL Server uniqueidentifier / GUID returned as 16 bytes
                if (bytes.Length == 16)
                {
                    try
                    {
                        var nativeGuid = new Guid(bytes);
                        return nativeGuid.ToString("D");
                    }
                    catch
                    {
                        // Fall through if byte shape is unexpected.
                    }
                }

                // Displayable byte array values that are actually text
                var readableText = TryGetReadableUtf8Text(bytes);

                // An empty array gives empty text here and falls through to hex, so it is shown as
                // "0x". Whitespace-only text is also shown as hex.
                if (!string.IsNullOrWhiteSpace(readableText))
                {
                    return readableText;
                }

                // Real blob/binary data
                return $"0x{Convert.ToHexString(bytes)}";
            }

            return value;
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and accepts the text when at least 90% of its characters are
        /// not control characters, counting tab, CR and LF as printable. For example, 9 printable
        /// characters out of 10 gives 0.9, which passes, while 8 out of 10 fails and returns null.
        /// </summary>
        private static string? TryGetReadableUtf8Text(byte[] bytes)
        {
            if (bytes.Length == 0)
            {
                return string.Empty;
            }

            try
            {
                // Encoding.UTF8 replaces invalid sequences with U+FFFD instead of throwing. That
                // character is not a control character, so it counts as printable.
                var text = System.Text.Encoding.UTF8.GetString(bytes);

                var printableCount = 0;

                foreach (var ch in text)
                {
                    if (!char.IsControl(ch) || ch == '\r' || ch == '\n' || ch == '\t')
                    {
                        printableCount++;
                    }
                }

                // The text has at least one character here, because an empty array returned
                // earlier, so the division never divides by zero.
                var printableRatio = (double)printableCount / text.Length;

                if (printableRatio >= 0.90)
                {
                    return text;
                }
            }
            catch
            {
                // Not readable UTF-8 text.
            }

            return null;
        }

        /// <summary>
        /// Appends the encryption settings only when their keys are absent. For example,
        /// "Server=x;Database=y;" becomes "Server=x;Database=y;Encrypt=True;" and then gets
        /// "TrustServerCertificate=False;" added. Values the caller set are left as they are.
        /// </summary>
        private static string NormalizeSqlServerConnectionString(string connectionString)
        {
            var normalized = (connectionString ?? string.Empty).Trim();

            // For Microsoft.Data.SqlClient, ensure encryption and certificate validation
            if (!normalized.Contains("Encrypt=", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.TrimEnd(';') + ";Encrypt=True;";
            }

            if (!normalized.Contains("TrustServerCertificate=", StringComparison.OrdinalIgnoreCase)
                && !normalized.Contains("Trust Server Certificate=", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.TrimEnd(';') + ";TrustServerCertificate=False;";
            }

            return normalized;
        }

        /// <summary>
        /// Returns an unopened connection for the provider; the caller opens and disposes it. Names
        /// that are not recognized throw, and ExecuteSqlPreviewInternal reports that as a failed
        /// preview.
        /// </summary>
        private static DbConnection CreateDbConnection(string providerName, string connectionString)
        {
            var normalizedProvider = NormalizeProviderName(providerName);

            return normalizedProvider switch
            {
                "sqlserver" => new SqlConnection(NormalizeSqlServerConnectionString(connectionString)),
                "sqlite" => new SqliteConnection(connectionString),
                "postgresql" => new NpgsqlConnection(connectionString),
                "postgres" => new NpgsqlConnection(connectionString),
                "mysql" => new MySqlConnection(connectionString),
                "mariadb" => new MySqlConnection(connectionString),
                "oracle" => new OracleConnection(connectionString),
                _ => throw new InvalidOperationException($"Unsupported provider: {providerName}")
            };
        }

        /// <summary>
        /// Removes underscores, hyphens and spaces and lowercases the rest. For example,
        /// "SQL_Server", "sql server" and "Sql-Server" all become "sqlserver", and "Postgre SQL"
        /// becomes "postgresql".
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

        /// <summary>
        /// Inserts a report, or updates it in place when its Id is taken, so CreatedUtc,
        /// ExecutionCount and the viewer's own columns stay. Reports and AiInsights save with it too.
        /// </summary>
        internal const string SaveReportSql = @"
        INSERT INTO SavedReports
        (Id, Name, Description, ReportOpportunityId, OriginalKey, SqlText, ProviderName,
         ConnectionString, ParametersJson, IsParameterized, DisplaySettingsJson,
         ColumnConfigsJson, DefaultOrderJson, AiGenerated, EngineVersion, GroupName)
        VALUES
        (@Id, @Name, @Description, @ReportOpportunityId, @OriginalKey, @SqlText, @ProviderName,
         @ConnectionString, @ParametersJson, @IsParameterized, @DisplaySettingsJson,
         @ColumnConfigsJson, @DefaultOrderJson, @AiGenerated, @EngineVersion, @GroupName)
        ON CONFLICT(Id) DO UPDATE SET
            Name = excluded.Name, Description = excluded.Description, ReportOpportunityId = excluded.ReportOpportunityId,
            OriginalKey = excluded.OriginalKey, SqlText = excluded.SqlText, ProviderName = excluded.ProviderName,
            ConnectionString = excluded.ConnectionString, ParametersJson = excluded.ParametersJson,
            IsParameterized = excluded.IsParameterized, DisplaySettingsJson = excluded.DisplaySettingsJson,
            ColumnConfigsJson = excluded.ColumnConfigsJson, DefaultOrderJson = excluded.DefaultOrderJson,
            AiGenerated = excluded.AiGenerated, EngineVersion = excluded.EngineVersion, GroupName = excluded.GroupName,
            LastModifiedUtc = CURRENT_TIMESTAMP;";

        /// <summary>
        /// Returns null for a blank id. A GUID in any form Guid.TryParse accepts, with hyphens,
        /// braces or none, becomes 32 lowercase hex digits. For example,
        /// "{0F8FAD5B-D9CB-469F-A165-70867728950E}" becomes "0f8fad5bd9cb469fa16570867728950e". Any
        /// other id is only trimmed and keeps its case.
        /// </summary>
        internal static string? NormalizeReportId(string? id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            if (Guid.TryParse(id, out var guid))
            {
                return guid.ToString("N");
            }

            return id.Trim();
        }

        /// <summary>
        /// Picks the trimmed ReportsName, then the trimmed GroupName, and returns empty when both
        /// are blank. SaveReport treats the empty result as a missing group.
        /// </summary>
        private static string ResolveReportsNameForInsert(SavedReportRequest request)
        {
            if (!string.IsNullOrWhiteSpace(request.ReportsName))
            {
                return request.ReportsName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(request.GroupName))
            {
                return request.GroupName.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Replaces only the column configuration of one report. Blank input is stored as "[]", and
        /// other input is trimmed but not checked as JSON. An unknown Id returns 404.
        /// </summary>
        [HttpPost]
        public IActionResult UpdateColumnConfigs([FromBody] UpdateColumnConfigsRequest request)
        {
            _dbInitializer.InitializeSavedReportsDatabase();

            var normalizedId = NormalizeReportId(request?.Id);

            if (request == null || string.IsNullOrWhiteSpace(normalizedId))
            {
                return BadRequest(new
                {
                    success = false,
                    message = "Saved report Id is required."
                });
            }

            var columnConfigsJson = string.IsNullOrWhiteSpace(request.ColumnConfigsJson)
                ? "[]"
                : request.ColumnConfigsJson.Trim();

            var dbPath = _dbInitializer.GetSavedReportsDatabasePath();

            using var connection = new SqliteConnection($"Data Source={dbPath}");
            connection.Open();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
        UPDATE SavedReports
        SET ColumnConfigsJson = @ColumnConfigsJson,
            LastModifiedUtc = CURRENT_TIMESTAMP
        WHERE Id = @Id;";

            cmd.Parameters.AddWithValue("@Id", normalizedId);
            cmd.Parameters.AddWithValue("@ColumnConfigsJson", columnConfigsJson);

            var rowsAffected = cmd.ExecuteNonQuery();

            if (rowsAffected <= 0)
            {
                return NotFound(new
                {
                    success = false,
                    message = "Saved report not found."
                });
            }

            return Ok(new
            {
                success = true,
                id = normalizedId,
                message = "Column configuration updated successfully."
            });
        }

        /// <summary>
        /// Uses the same priority as ResolveReportsNameForInsert, then falls back to the group
        /// already stored for the Id. A missing row gives null and a NULL column gives DBNull,
        /// whose text is empty, so both lead to empty.
        /// </summary>
        private static string ResolveReportsNameForUpdate(
    SqliteConnection connection,
    string reportId,
    SavedReportRequest request)
        {
            if (!string.IsNullOrWhiteSpace(request.ReportsName))
            {
                return request.ReportsName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(request.GroupName))
            {
                return request.GroupName.Trim();
            }

            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT GroupName FROM SavedReports WHERE Id = @Id LIMIT 1";
            cmd.Parameters.AddWithValue("@Id", reportId);

            var result = cmd.ExecuteScalar();
            return result?.ToString()?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Counts rows whose group and name match without regard to case, on a separate connection
        /// from the caller's. When excludeId is given, that row is left out of the count.
        /// </summary>
        private bool ReportNameExistsInGroup(string groupName, string reportName, string? excludeId = null)
        {
            var dbPath = _dbInitializer.GetSavedReportsDatabasePath();

            using var connection = new SqliteConnection($"Data Source={dbPath}");
            connection.Open();

            using var cmd = connection.CreateCommand();

            if (string.IsNullOrWhiteSpace(excludeId))
            {
                cmd.CommandText = @"
                    SELECT COUNT(1) FROM SavedReports 
                    WHERE lower(GroupName) = lower(@GroupName) 
                      AND lower(Name) = lower(@Name)";
            }
            else
            {
                cmd.CommandText = @"
                    SELECT COUNT(1) FROM SavedReports 
                    WHERE lower(GroupName) = lower(@GroupName) 
                      AND lower(Name) = lower(@Name)
                      AND Id <> @ExcludeId";
                cmd.Parameters.AddWithValue("@ExcludeId", excludeId);
            }

            cmd.Parameters.AddWithValue("@GroupName", groupName);
            cmd.Parameters.AddWithValue("@Name", reportName);

            // SQLite returns COUNT as a 64-bit integer, so the result is cast to long and not to
            // int.
            var count = (long)(cmd.ExecuteScalar() ?? 0L);
            return count > 0;
        }
    }

    /// <summary>
    /// Body for UpdateColumnConfigs. Both fields may be null, and the action checks for that.
    /// </summary>
    public class UpdateColumnConfigsRequest
    {
        public string? Id { get; set; }
        public string? ColumnConfigsJson { get; set; }
    }

    /// <summary>
    /// Body for SaveReport and UpdateReport. String properties default to empty, so a property left
    /// out of the JSON arrives as empty and not as null.
    /// </summary>
    public class SavedReportRequest
    {
        /// <summary>
        /// A blank Id makes SaveReport generate a new one, while UpdateReport rejects a blank Id.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Takes priority over GroupName when the group name is resolved.
        /// </summary>
        public string ReportsName { get; set; } = string.Empty;
        public string OriginalKey { get; set; } = string.Empty;
        public string SqlText { get; set; } = string.Empty;
        public string ProviderName { get; set; } = string.Empty;
        /// <summary>
        /// Stored as the ParametersJson column.
        /// </summary>
        public string Parameters { get; set; } = "[]";
        public bool IsParameterized { get; set; }
        public string ConnectionString { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string ReportOpportunityId { get; set; } = string.Empty;
        public string DisplaySettingsJson { get; set; } = string.Empty;
        public string ColumnConfigsJson { get; set; } = string.Empty;
        public string DefaultOrderJson { get; set; } = string.Empty;
        public string TotalsConfigJson { get; set; } = string.Empty;
        public int PageLength { get; set; } = 50;
        public bool ShowTotalsRow { get; set; }
        public bool ShowLegend { get; set; }
        public bool AiGenerated { get; set; }
        public string EngineVersion { get; set; } = "1.0.0";
    }

    /// <summary>
    /// Body for RenameReport. A blank Id or NewName is rejected.
    /// </summary>
    public class RenameReportRequest
    {
        public string Id { get; set; } = string.Empty;
        public string NewName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Body for DeleteReport. The Id is normalized before it is matched.
    /// </summary>
    public class DeleteReportRequest
    {
        public string Id { get; set; } = string.Empty;
    }
}
