/*
 * Creates or upgrades the SavedReports database and then has the viewer license row written into
 * it. InitializeSavedReportsDatabase makes the folder, opens a SQLite connection and brings two
 * tables up to date. SavedReports is created if it is missing, or rebuilt when its Id is not a
 * TEXT primary key. ViewerLicense is created if it is missing. The connection is closed before
 * ViewerLicenseWriter opens its own connection to decide whether the license row is written or
 * deleted. Every schema step uses IF NOT EXISTS or checks the table first, so calling the
 * initializer on every start leaves an up-to-date database as it is.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace PeltaVel.DataAccess
{
    /// <summary>
    /// Ensures the packaged application's SavedReports.aidb database exists.
    /// Also writes the signed ViewerLicense row required by PeltaVel.ReportViewer.
    /// </summary>
    public class AppDatabaseInitializer
    {
        /// <summary>
        /// The only source of the database path, used both by the initializer and by
        /// GetSavedReportsDatabasePath.
        /// </summary>
        private readonly PathManager _pathManager;

        public AppDatabaseInitializer()
        {
            _pathManager = new PathManager();
        }

        /// <summary>
        /// Order matters here: the folder must exist before SQLite can create the file, and the
        /// schema must be in place before the license writer runs. Any SQLite or IO exception
        /// reaches the caller.
        /// </summary>
        public void InitializeSavedReportsDatabase()
        {
            string savedReportsPath = _pathManager.GetSavedReportsDatabasePath();
            string? directory = Path.GetDirectoryName(savedReportsPath);

            // A bare file name gives an empty directory, and then nothing is created and the
            // current directory is used.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // This is read before Open, because opening a SqliteConnection with the default mode
            // creates the file, and after that File.Exists would always be true.
            bool isNewDatabase = !File.Exists(savedReportsPath);

            using (var connection = new SqliteConnection($"Data Source={savedReportsPath}"))
            {
                connection.Open();
                // SavedReports is handled before ViewerLicense, but the two steps do not depend on
                // each other. Each runs as its own statement without a shared transaction.
                EnsureSavedReportsSchema(connection);
                EnsureViewerLicenseSchema(connection);

                if (isNewDatabase)
                {
                    Console.WriteLine($"[AppDatabaseInitializer] Created new SavedReports.aidb at: {savedReportsPath}");
                }
                else
                {
                    Console.WriteLine($"[AppDatabaseInitializer] Loaded existing SavedReports.aidb at: {savedReportsPath}");
                }
            }

            // This runs after the using block has closed the connection, so the writer's
            // connection is the only one open on the file. The writer also creates the
            // ViewerLicense table when it is missing.
            var viewerLicenseWriter = new ViewerLicenseWriter();
            viewerLicenseWriter.EnsureViewerLicenseInDatabase();
        }

        /// <summary>
        /// The DDL matches ViewerLicenseWriter's. With IF NOT EXISTS on both the table and the
        /// unique ProductId index, the second run does nothing. The index allows at most one row
        /// per ProductId.
        /// </summary>
        private static void EnsureViewerLicenseSchema(SqliteConnection connection)
        {
            const string sql = @"
        CREATE TABLE IF NOT EXISTS ViewerLicense (
            Id                  INTEGER NOT NULL PRIMARY KEY,
            ProductId           TEXT NOT NULL,
            Edition             TEXT NOT NULL,
            MaxRows             INTEGER NOT NULL DEFAULT 500,
            PayloadJson         TEXT NOT NULL,
            Signature           TEXT NOT NULL,
            CreatedUtc          TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
            LastModifiedUtc     TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
        );

        CREATE UNIQUE INDEX IF NOT EXISTS idx_ViewerLicense_ProductId
        ON ViewerLicense(ProductId);";

            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the same path that InitializeSavedReportsDatabase opens, taken from the same
        /// PathManager.
        /// </summary>
        public string GetSavedReportsDatabasePath()
        {
            return _pathManager.GetSavedReportsDatabasePath();
        }

        /// <summary>
        /// There are three cases. With no table, the full schema and its indexes are created. With
        /// an INTEGER or otherwise non-TEXT Id, the table is migrated. With an existing TEXT Id
        /// table, only the indexes are ensured.
        /// </summary>
        private static void EnsureSavedReportsSchema(SqliteConnection connection)
        {
            if (!TableExists(connection, "SavedReports"))
            {
                CreateSavedReportsTable(connection);
                CreateSavedReportsIndexes(connection);
                return;
            }

            if (!SavedReportsUsesGuidTextPrimaryKey(connection))
            {
                MigrateSavedReportsTableToGuidTextPrimaryKey(connection);
            }

            // This also runs after a migration that has already created the indexes. IF NOT EXISTS
            // turns the repeat into a no-op.
            CreateSavedReportsIndexes(connection);
        }

        /// <summary>
        /// The query matches the name exactly in sqlite_master and only rows of type 'table', so a
        /// view or index with that name gives false.
        /// </summary>
        private static bool TableExists(SqliteConnection connection, string tableName)
        {
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT COUNT(1) FROM sqlite_master WHERE type = 'table' AND name = @TableName";
            command.Parameters.AddWithValue("@TableName", tableName);

            // SQLite returns COUNT as a 64-bit integer, so the unboxing cast must be to long. A
            // null result counts as 0.
            var count = (long)(command.ExecuteScalar() ?? 0L);
            return count > 0;
        }

        private static bool SavedReportsUsesGuidTextPrimaryKey(SqliteConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA table_info(SavedReports);";

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                string columnName = reader["name"]?.ToString() ?? string.Empty;
                string columnType = reader["type"]?.ToString() ?? string.Empty;
                long isPrimaryKey = Convert.ToInt64(reader["pk"]);

                if (string.Equals(columnName, "Id", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first column named Id, in any letter case, decides the result. A pk
                    // of 2 (Id as the second column of a composite key) or a type such as
                    // "text(36)" also gives false.
                    return isPrimaryKey == 1L &&
                           string.Equals(columnType, "TEXT", StringComparison.OrdinalIgnoreCase);
                }
            }

            // A table without any Id column is treated as needing migration.
            return false;
        }

        /// <summary>
        /// This is only called when TableExists has returned false. IF NOT EXISTS still keeps a
        /// repeated call from failing.
        /// </summary>
        private static void CreateSavedReportsTable(SqliteConnection connection)
        {
            const string sql = @"
                CREATE TABLE IF NOT EXISTS SavedReports (
                    Id                  TEXT NOT NULL PRIMARY KEY,           -- stable GUID — this is now the canonical key everywhere
                    Name                TEXT NOT NULL,                       -- user-friendly name
                    Description         TEXT,
                    ReportOpportunityId TEXT,                                -- links back to original AI-generated ReportOpportunity.Id
                    OriginalKey         TEXT,                                -- legacy safety net
                    SqlText             TEXT NOT NULL,
                    ProviderName        TEXT,
                    ConnectionString    TEXT,
                    ParametersJson      TEXT,                                -- all default parameter values as JSON
                    IsParameterized     INTEGER NOT NULL DEFAULT 0,
            
                    -- === ALL jQuery DataTables / ReportViewer customizations live here ===
                    DisplaySettingsJson TEXT,                                -- MainTitle, SubTitle, ShowReportDate (yes/no), 
                                                                         -- CompanyLogo (path or base64), IsAddText (yes/no), 
                                                                         -- AddedText value, PageLength, ShowTotalsRow, 
                                                                         -- TotalsConfigJson, ShowLegend, ShowSearchBox, 
                                                                         -- ExportButtons, etc. — everything you listed
            
                    ColumnConfigsJson   TEXT,                                -- column widths, visibility, formatting
                    DefaultOrderJson    TEXT,                                -- default sort order for DataTables
            
                    -- === AI & audit fields ===
                    AiGenerated         INTEGER NOT NULL DEFAULT 0,
                    EngineVersion       TEXT DEFAULT '1.0.0',                -- tracks which Phi-4-mini version created it
                    CreatedUtc          TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    LastModifiedUtc     TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    LastExecutedUtc     TEXT,
                    ExecutionCount      INTEGER NOT NULL DEFAULT 0,
                    CreatedBy           TEXT,                                -- future multi-user
                    GroupName           TEXT                                 -- optional grouping
                );";

            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Both indexes are non-unique, so duplicate report names and group names are allowed.
        /// </summary>
        private static void CreateSavedReportsIndexes(SqliteConnection connection)
        {
            const string sql = @"
                CREATE INDEX IF NOT EXISTS idx_SavedReports_Name ON SavedReports(Name);
                CREATE INDEX IF NOT EXISTS idx_SavedReports_GroupName ON SavedReports(GroupName);";

            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Rebuilds the table in one transaction: rename the old table, create the new one, copy
        /// the rows, drop the old table. If any statement fails, disposing the uncommitted
        /// transaction rolls back the whole rebuild. The new table has the columns of
        /// CreateSavedReportsTable, and the copy reads the old Parameters column into
        /// ParametersJson, so the old table must have that column.
        /// </summary>
        private static void MigrateSavedReportsTableToGuidTextPrimaryKey(SqliteConnection connection)
        {
            // Everything in the rebuild runs under this transaction, which ends with the Commit
            // below.
            using var transaction = connection.BeginTransaction();

            const string migrationSql = @"
                ALTER TABLE SavedReports RENAME TO SavedReports_Old;

                CREATE TABLE SavedReports (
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
                    AiGenerated INTEGER NOT NULL DEFAULT 0,
                    EngineVersion TEXT DEFAULT '1.0.0',
                    CreatedUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    LastModifiedUtc TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    LastExecutedUtc TEXT,
                    ExecutionCount INTEGER NOT NULL DEFAULT 0,
                    CreatedBy TEXT,
                    GroupName TEXT
                );

                INSERT INTO SavedReports
                (
                    Id,
                    Name,
                    OriginalKey,
                    SqlText,
                    ProviderName,
                    ParametersJson,
                    IsParameterized,
                    CreatedUtc,
                    LastModifiedUtc,
                    ConnectionString,
                    GroupName
                )
                SELECT
                    lower(hex(randomblob(16))),
                    Name,
                    OriginalKey,
                    SqlText,
                    ProviderName,
                    Parameters,
                    COALESCE(IsParameterized, 0),
                    COALESCE(CreatedUtc, CURRENT_TIMESTAMP),
                    COALESCE(LastModifiedUtc, CURRENT_TIMESTAMP),
                    ConnectionString,
                    GroupName
                FROM SavedReports_Old;

                DROP TABLE SavedReports_Old;

                CREATE INDEX IF NOT EXISTS idx_SavedReports_Name ON SavedReports(Name);
                CREATE INDEX IF NOT EXISTS idx_SavedReports_GroupName ON SavedReports(GroupName);";

            using var command = connection.CreateCommand();
            // Microsoft.Data.Sqlite rejects a command on a connection that has an open transaction
            // unless that transaction is assigned here.
            command.Transaction = transaction;
            command.CommandText = migrationSql;
            command.ExecuteNonQuery();

            // The old rows get new random Ids: 16 random bytes written as 32 lowercase hex
            // characters with no hyphens. The old integer Ids are not copied, and columns the
            // INSERT does not list take their defaults or NULL.
            transaction.Commit();

            Console.WriteLine("[AppDatabaseInitializer] Migrated SavedReports.Id from INTEGER to GUID TEXT primary key.");
        }
    }
}
