/*
 * Reads report metadata from a SQLite SavedReports table, creating the table on first use and
 * adding any of four columns it lacks. Both public reads call EnsureSavedReportsTableExists before
 * opening their own connection, so the schema is in place before any SELECT runs. The schema work
 * runs once per instance, under a static lock shared by every instance. GetReportsAsync returns id
 * and name pairs for one group, and GetSavedReportByIdAsync maps one full row to a SavedReport,
 * turning NULLs into null or defaults. A private routine checks the first LicenseInfo row against
 * an RSA signature and returns false on any failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using PeltaVel.ReportViewer.SpecialColumns;
using PeltaVel.ReportViewer.Models;

namespace PeltaVel.ReportViewer.Data;

/// <summary>
/// Service for retrieving report metadata using Microsoft.Data.Sqlite
/// from the SavedReports table.
/// </summary>
public class ReportDataService
{
    /// <summary>
    /// Each call opens and disposes its own connection from this string, so no connection stays
    /// open between calls.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Per instance, so every new ReportDataService repeats the schema check once; repeating it is
    /// harmless because of IF NOT EXISTS and the column lookups.
    /// </summary>
    private bool _tableChecked;
    /// <summary>
    /// Static, so one lock covers all instances, whatever their connection strings.
    /// </summary>
    private static readonly Lock SchemaLock = new();

    /// <summary>
    /// Special column handler
    /// </summary>
    public ISpecialColumnHandler SpecialColumnHandler { get; } = new SpecialColumnHandler();

    public ReportDataService(string connectionString)
    {
        _connectionString = connectionString;
    }

    #region Table Management

    /// <summary>
    /// CREATE TABLE IF NOT EXISTS does nothing when the table is already there, so the
    /// AddColumnIfNotExists calls are what give an existing table that lacks them the
    /// TotalsConfigJson, PageLength, ShowTotalsRow and ShowLegend columns.
    /// </summary>
    private void EnsureSavedReportsTableExists()
    {
        // Checked before the lock is taken, so calls after the first skip both the lock and the
        // database round trip.
        if (_tableChecked)
            return;

        // One check at a time across all instances, so two first calls never both add a column.
        using var schemaScope = SchemaLock.EnterScope();
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS SavedReports (
                    Id TEXT NOT NULL PRIMARY KEY,
                    Name TEXT NOT NULL,
                    Description TEXT,
                    ReportOpportunityId TEXT,
                    OriginalKey TEXT,
                    SqlText TEXT NOT NULL,
                    ProviderName TEXT,
                    ConnectionString TEXT,
                    ParametersJson TEXT,
                    IsParameterized INTEGER NOT NULL DEFAULT 0,
                    DisplaySettingsJson TEXT,
                    ColumnConfigsJson TEXT,
                    DefaultOrderJson TEXT,
                    TotalsConfigJson TEXT,
                    PageLength INTEGER NOT NULL DEFAULT 50,
                    ShowTotalsRow INTEGER NOT NULL DEFAULT 0,
                    ShowLegend INTEGER NOT NULL DEFAULT 0,
                    AiGenerated INTEGER NOT NULL DEFAULT 0,
                    EngineVersion TEXT DEFAULT '1.0.0',
                    CreatedUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    LastModifiedUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    LastExecutedUtc TEXT,
                    ExecutionCount INTEGER NOT NULL DEFAULT 0,
                    CreatedBy TEXT,
                    GroupName TEXT
                );";
        cmd.ExecuteNonQuery();

        AddColumnIfNotExists(connection, "TotalsConfigJson", "TEXT");
        AddColumnIfNotExists(connection, "PageLength", "INTEGER NOT NULL DEFAULT 50");
        AddColumnIfNotExists(connection, "ShowTotalsRow", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfNotExists(connection, "ShowLegend", "INTEGER NOT NULL DEFAULT 0");

        // Concurrent first calls wait on the lock, and the later one then finds every column.
        _tableChecked = true;
    }

    /// <summary>
    /// Adds columnName with columnDefinition only when no existing column has that name, compared
    /// case-insensitively. The ALTER text is built by interpolation because SQLite takes no
    /// parameters for identifiers or column definitions.
    /// </summary>
    private void AddColumnIfNotExists(
        SqliteConnection connection,
        string columnName,
        string columnDefinition)
    {
        using var checkCmd = connection.CreateCommand();
        checkCmd.CommandText = "PRAGMA table_info(SavedReports);";

        using var reader = checkCmd.ExecuteReader();

        bool exists = false;

        while (reader.Read())
        {
            // In table_info rows, ordinal 1 is the column name; ordinal 0 is its position.
            string existingColumn = reader.GetString(1);

            if (existingColumn.Equals(columnName, StringComparison.OrdinalIgnoreCase))
            {
                exists = true;
                break;
            }
        }

        if (exists)
            return;

        using var alterCmd = connection.CreateCommand();
        alterCmd.CommandText =
            $"ALTER TABLE SavedReports ADD COLUMN {columnName} {columnDefinition};";

        alterCmd.ExecuteNonQuery();
    }

    #endregion

    #region SavedReports Read Operations

    /// <summary>
    /// Gets the list of available reports (sidebar menu) for a group
    /// </summary>
    public async Task<List<ReportListItem>> GetReportsAsync(string groupName = "Default")
    {
        EnsureSavedReportsTableExists();

        var reports = new List<ReportListItem>();

        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        await using var cmd = connection.CreateCommand();
        // Both sides go through lower(), so "default" matches a stored "Default"; a NULL GroupName
        // never matches, because lower(NULL) is NULL. NOCASE sorts "alpha" before "Beta".
        cmd.CommandText = @"
                SELECT Id, Name 
                FROM SavedReports 
                WHERE lower(GroupName) = lower(@group)
                ORDER BY Name COLLATE NOCASE;";

        cmd.Parameters.AddWithValue("@group", groupName);

        using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            // Id and Name are NOT NULL in the schema, so they are read without IsDBNull checks.
            reports.Add(new ReportListItem
            {
                Id = reader.GetString(0),
                Name = reader.GetString(1)
            });
        }

        // Empty when the group has no reports.
        return reports;
    }

    /// <summary>
    /// Gets a saved report by its unique ID
    /// </summary>
    public async Task<SavedReport?> GetSavedReportByIdAsync(string reportId)
    {
        EnsureSavedReportsTableExists();

        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        await using var cmd = connection.CreateCommand();
        // The ordinals used in the mapping below follow this column order, so adding or moving a
        // column here means renumbering every GetX call.
        cmd.CommandText = @"
                SELECT Id, Name, Description, ReportOpportunityId, OriginalKey, SqlText,
                       ProviderName, ConnectionString, ParametersJson, IsParameterized,
                       DisplaySettingsJson, ColumnConfigsJson, DefaultOrderJson,
                       TotalsConfigJson, PageLength, ShowTotalsRow, ShowLegend,
                       AiGenerated, EngineVersion, CreatedUtc, LastModifiedUtc,
                       LastExecutedUtc, ExecutionCount, CreatedBy, GroupName
                FROM SavedReports 
                WHERE Id = @Id
                LIMIT 1;";

        cmd.Parameters.AddWithValue("@Id", reportId);

        using var reader = await cmd.ExecuteReaderAsync();

        // No row with that Id gives null rather than an exception.
        if (!await reader.ReadAsync())
            return null;

        // Nullable text columns go through IsDBNull. PageLength falls back to 50, and
        // ShowTotalsRow and ShowLegend fall back to false, when NULL. Flags are true only for a
        // stored 1, so a stored 2 reads as false. The timestamps are text written by
        // CURRENT_TIMESTAMP in UTC; DateTime.Parse returns them with Kind Unspecified.
        return new SavedReport
        {
            Id = reader.GetString(0),
            Name = reader.GetString(1),
            Description = reader.IsDBNull(2) ? null : reader.GetString(2),
            ReportOpportunityId = reader.IsDBNull(3) ? null : reader.GetString(3),
            OriginalKey = reader.IsDBNull(4) ? null : reader.GetString(4),
            SqlText = reader.GetString(5),
            ProviderName = reader.IsDBNull(6) ? null : reader.GetString(6),
            ConnectionString = reader.IsDBNull(7) ? null : reader.GetString(7),
            ParametersJson = reader.IsDBNull(8) ? null : reader.GetString(8),
            IsParameterized = reader.GetInt32(9) == 1,
            DisplaySettingsJson = reader.IsDBNull(10) ? null : reader.GetString(10),
            ColumnConfigsJson = reader.IsDBNull(11) ? null : reader.GetString(11),
            DefaultOrderJson = reader.IsDBNull(12) ? null : reader.GetString(12),
            TotalsConfigJson = reader.IsDBNull(13) ? null : reader.GetString(13),
            PageLength = reader.IsDBNull(14) ? 50 : reader.GetInt32(14),
            ShowTotalsRow = !reader.IsDBNull(15) && reader.GetInt32(15) == 1,
            ShowLegend = !reader.IsDBNull(16) && reader.GetInt32(16) == 1,
            AiGenerated = reader.GetInt32(17) == 1,
            EngineVersion = reader.GetString(18),
            CreatedUtc = DateTime.Parse(reader.GetString(19)),
            LastModifiedUtc = DateTime.Parse(reader.GetString(20)),
            LastExecutedUtc = reader.IsDBNull(21)
                ? null
                : DateTime.Parse(reader.GetString(21)),
            ExecutionCount = reader.GetInt32(22),
            CreatedBy = reader.IsDBNull(23) ? null : reader.GetString(23),
            GroupName = reader.IsDBNull(24) ? null : reader.GetString(24)
        };
    }

    #endregion

    /// <summary>
    /// A demo row is accepted without any signature check. Otherwise the email, product id and
    /// activation token are joined with "|" and that text must match the stored signature. A
    /// missing table, a NULL field or bad base64 throws and is caught, giving false.
    /// </summary>
    private async Task<bool> IsDatabaseLicensedAsync()
    {
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
                    SELECT IsDemo, Email, ProductId, ActivationToken, Signature 
                    FROM LicenseInfo 
                    LIMIT 1;";

            await using var reader = await cmd.ExecuteReaderAsync();

            if (!await reader.ReadAsync())
                return false;

            // SQLite has no boolean type; GetBoolean reads the stored integer, where nonzero is
            // true.
            bool isDemo = reader.GetBoolean(0);
            if (isDemo)
                return true;

            string email = reader.GetString(1);
            string productId = reader.GetString(2);
            string activationToken = reader.GetString(3);
            string signatureBase64 = reader.GetString(4);

            if (string.IsNullOrWhiteSpace(signatureBase64))
                return false;

            // For example, fields "a", "b" and "c" give "a|b|c"; the signature must cover exactly
            // these UTF-8 bytes.
            string dataToVerify = $"{email}|{productId}|{activationToken}";

            // Only a modulus and exponent are loaded, so this key can verify signatures but not
            // create them.
            using var rsa = RSA.Create();
            rsa.FromXmlString(
                "<RSAKeyValue><Modulus>3Rlwkq6sxR61o/9uzvD797eqoYOOXD1/f1lpsGur4JN03QM+S7oGqRqVsI0wM522RRySRudn+mjTPXtpbzXeYWRDGVrO616iW5T2WjDS7NSbV/fCHCO2F9hgrNQ8yd+LXkFjl/i++S/vdeN81kl0a2rPMyWgEU08rXYW9hnlxPQNdavA28RkNtVGEMULVUa5AcktyUXg7Lu3LxMUgjZGYzElfv+bTddCFz01yRm6tPzkA9aj8MwDvqtYgmZez3RWKCXqh6wxZGJnMPT/uarRM5vqwua6hZDuhuxgpzXlXUObTBFMOVZXTvfE0NZSvHRMUPeIAqWfte5kZ74AjGyFffHd399mSC5J1aEQqGwkAUQViJfBfGdNKda5c7NyFXCOf9EKvJGtYG1WpYJQ40Mlfd1CyKNcFH46DUfgnGFvedjaG06XjQ7hsCxfpV6ClsRQsVlFzBuhUPqc8TBRZc4aEDEwF/ZjWc+jyj+3mEmcdD4qz6WwCpkE/v1VX2tdTl9Ja+bzV53aznSkpDbTErfP7nTU55abu+5GaPJhBuFHniIXiuhdVtDqbVThea6hB2l6b8kXakOoQ6GbNPEAVC7jYbt/E4D9US2pqo+Lp12xHh9i/515wTY3UBv89x1/y1ypvwlpKYBmetZZN0RJttgJ1RkTU/ZOUKhgZHVuYi19y50=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"
            );

            byte[] signatureBytes = Convert.FromBase64String(signatureBase64);
            byte[] dataBytes = Encoding.UTF8.GetBytes(dataToVerify);

            // SHA-256 with PKCS#1 v1.5 padding; any other hash or padding used at signing makes
            // this return false.
            return rsa.VerifyData(
                dataBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1
            );
        }
        catch
        {
            // Every failure, including a missing LicenseInfo table, counts as unlicensed instead
            // of propagating.
            return false;
        }
    }

}
