/*
 * Keeps the signed viewer license row in the SavedReports database in step with the application's
 * own license state. EnsureViewerLicenseInDatabase opens the database, makes sure the
 * ViewerLicense table exists, and asks SoftwareLock whether the app is authorized with a PRO
 * custom option. If so, it serializes a PRO payload, signs it with RSA SHA-256, and upserts it as
 * row Id 1. Otherwise it deletes every row for the viewer product ID, leaving the viewer in free
 * mode. Every call re-checks the license and rewrites or removes the row.
 */
using BlackBox;
using Microsoft.Data.Sqlite;
using System;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PeltaVel.DataAccess
{
    public class ViewerLicenseWriter
    {
        /// <summary>
        /// This value is assigned to SoftwareLock.AppID before the authorization check.
        /// </summary>
        private const string AppProductId = "YOUR_SOFTWARELOCK_APP_ID";
        /// <summary>
        /// This is the key of the row: it is used in the payload, the ProductId column and the
        /// delete filter.
        /// </summary>
        private const string ViewerProductId = "PeltaVel.ReportViewer";
        /// <summary>
        /// Only used in the console message. The free row limit itself is not stored by this class.
        /// </summary>
        private const int FreeMaxRows = 500;

        private readonly PathManager _pathManager;

        public ViewerLicenseWriter()
        {
            _pathManager = new PathManager();
        }

        public void EnsureViewerLicenseInDatabase()
        {
            string dbPath = _pathManager.GetSavedReportsDatabasePath();

            // A blank path returns without error, so no license row is written or removed.
            if (string.IsNullOrWhiteSpace(dbPath))
            {
                return;
            }

            string? folder = Path.GetDirectoryName(dbPath);

            if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            using (var connection = new SqliteConnection($"Data Source={dbPath}"))
            {
                connection.Open();

                EnsureViewerLicenseSchema(connection);

                // Any failure inside the license check counts as "not PRO", which removes an
                // existing PRO row.
                bool hasValidAppPro = AppLicenseHasPro();

                if (hasValidAppPro)
                {
                    WriteProViewerLicense(connection);
                }
                else
                {
                    RemoveProViewerLicense(connection);
                }
            }
        }

        /// <summary>
        /// Returns true only when the lock is authorized and one comma-separated custom option is
        /// PRO.
        /// </summary>
        private static bool AppLicenseHasPro()
        {
            try
            {
                var softwareLock = new SoftwareLock();
                softwareLock.AppID = AppProductId;

                if (!softwareLock.IsAuthorized)
                {
                    return false;
                }

                string customOptions = softwareLock.CustOptions ?? string.Empty;

                if (string.IsNullOrWhiteSpace(customOptions))
                {
                    return false;
                }

                // For example, "basic, pro" splits into "basic" and " pro". After trimming, "pro"
                // matches in any letter case, so the result is true.
                string[] optionParts = customOptions.Split(',', StringSplitOptions.RemoveEmptyEntries);

                foreach (string option in optionParts)
                {
                    if (option.Trim().Equals("PRO", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                // A missing or failing license component gives free mode rather than an exception.
                return false;
            }
        }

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
        /// Writes a PRO row whose payload is signed. The stored PayloadJson is the exact string
        /// that was signed, so any check must use it byte for byte.
        /// </summary>
        private static void WriteProViewerLicense(SqliteConnection connection)
        {
            // The round-trip "o" format gives an ISO 8601 UTC timestamp. Each run re-issues the
            // payload, so the signature changes on every call.
            string utcNow = DateTime.UtcNow.ToString("o");

            var payload = new ViewerLicensePayload
            {
                ProductId = ViewerProductId,
                Edition = "PRO",
                MaxRows = 0,
                IssuedUtc = utcNow,
                ExpiresUtc = string.Empty
            };

            string payloadJson = JsonSerializer.Serialize(payload);
            string signature = SignPayload(payloadJson);

            using var command = connection.CreateCommand();

            // INSERT OR REPLACE on Id 1 replaces the existing row. The subquery runs before the
            // old row is deleted, so the original CreatedUtc is kept, and only LastModifiedUtc
            // moves forward.
            command.CommandText = @"
                INSERT OR REPLACE INTO ViewerLicense
                (
                    Id,
                    ProductId,
                    Edition,
                    MaxRows,
                    PayloadJson,
                    Signature,
                    CreatedUtc,
                    LastModifiedUtc
                )
                VALUES
                (
                    1,
                    @ProductId,
                    @Edition,
                    @MaxRows,
                    @PayloadJson,
                    @Signature,
                    COALESCE((SELECT CreatedUtc FROM ViewerLicense WHERE Id = 1), CURRENT_TIMESTAMP),
                    CURRENT_TIMESTAMP
                );";

            command.Parameters.AddWithValue("@ProductId", ViewerProductId);
            command.Parameters.AddWithValue("@Edition", "PRO");
            // The column values repeat the payload fields (PRO, MaxRows 0), so the signed JSON and
            // the plain columns hold the same values.
            command.Parameters.AddWithValue("@MaxRows", 0);
            command.Parameters.AddWithValue("@PayloadJson", payloadJson);
            command.Parameters.AddWithValue("@Signature", signature);

            command.ExecuteNonQuery();

            Console.WriteLine("[ViewerLicenseWriter] PRO viewer license written to SavedReports.aidb.");
        }

        /// <summary>
        /// Deletes by ProductId rather than Id, so any row for the viewer product is removed. When
        /// no row exists, nothing changes.
        /// </summary>
        private static void RemoveProViewerLicense(SqliteConnection connection)
        {
            using var command = connection.CreateCommand();

            command.CommandText = @"
                DELETE FROM ViewerLicense
                WHERE ProductId = @ProductId;";

            command.Parameters.AddWithValue("@ProductId", ViewerProductId);
            command.ExecuteNonQuery();

            Console.WriteLine($"[ViewerLicenseWriter] No valid PeltaVel app license found. Viewer remains FREE mode with {FreeMaxRows} row limit.");
        }

        /// <summary>
        /// Loads an RSA private key from XML, signs the UTF-8 bytes with SHA-256 and PKCS#1 v1.5
        /// padding, and returns the signature as Base64. Exceptions from key loading or signing
        /// reach the caller.
        /// </summary>
        private static string SignPayload(string payloadJson)
        {
            using RSA rsa = RSA.Create();
            rsa.FromXmlString("YOUR_RSA_PRIVATE_KEY_XML");

            byte[] payloadBytes = Encoding.UTF8.GetBytes(payloadJson);

            byte[] signatureBytes = rsa.SignData(
                payloadBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            return Convert.ToBase64String(signatureBytes);
        }

        /// <summary>
        /// Serialized with default JsonSerializer options, so the JSON keys are these property
        /// names, in the order they are declared.
        /// </summary>
        private class ViewerLicensePayload
        {
            public string ProductId { get; set; } = string.Empty;
            public string Edition { get; set; } = string.Empty;
            public int MaxRows { get; set; }
            public string IssuedUtc { get; set; } = string.Empty;
            public string ExpiresUtc { get; set; } = string.Empty;
        }
    }
}
