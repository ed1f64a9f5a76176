/*
 * Decides how many rows the viewer may show from a ViewerLicense row in a SQLite database.
 * GetLicenseStateAsync returns a free state of 500 rows unless every check passes: the table
 * exists, it holds a row for the product id, both the row and its signed JSON payload say PRO for
 * this product, the RSA signature verifies over the payload text, and the payload has not expired.
 * When all pass, it returns MaxRows 0 with HasPro set. Any exception also yields the free state.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PeltaVel.ReportViewer.Data;

/// <summary>
/// Its defaults equal the free state, so a plain new instance already describes free mode.
/// </summary>
public class ViewerLicenseState
{
    /// <summary>
    /// The PRO state sets this to 0, which together with HasPro means no row limit.
    /// </summary>
    public int MaxRows { get; set; } = 500;

    public bool HasPro { get; set; }

    public bool WasValidLicenseFound { get; set; }

    public string Message { get; set; } =
        $"Free Viewer Mode: limited to {500} rows.";
}

public class ViewerLicenseService
{
    /// <summary>
    /// Used as the query parameter and compared case-insensitively against both the row's ProductId
    /// and the payload's ProductId.
    /// </summary>
    private const string ViewerProductId = "PeltaVel.ReportViewer";

    private readonly string _connectionString;

    public ViewerLicenseService(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task<ViewerLicenseState> GetLicenseStateAsync()
    {
        // Built fresh on each call, so a caller changing the returned object affects no other
        // caller.
        var freeState = new ViewerLicenseState
        {
            MaxRows = 500,
            HasPro = false,
            WasValidLicenseFound = false,
            Message = $"Free Viewer Mode: limited to {500} rows."
        };

        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // Checking sqlite_master first lets a database without the table return free mode
            // without an exception.
            if (!await ViewerLicenseTableExistsAsync(connection))
                return freeState;

            await using var command = connection.CreateCommand();
            command.CommandText = """
                    SELECT ProductId, Edition, MaxRows, PayloadJson, Signature
                    FROM ViewerLicense
                    WHERE ProductId = @ProductId
                    LIMIT 1;
                    """;

            command.Parameters.AddWithValue("@ProductId", ViewerProductId);

            await using var reader = await command.ExecuteReaderAsync();

            if (!await reader.ReadAsync())
                return freeState;

            string productId =
                reader.IsDBNull(0) ? string.Empty : reader.GetString(0);

            string edition =
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1);

            int rawMaxRows =
                reader.IsDBNull(2) ? 0 : reader.GetInt32(2);

            string payloadJson =
                reader.IsDBNull(3) ? string.Empty : reader.GetString(3);

            string signature =
                reader.IsDBNull(4) ? string.Empty : reader.GetString(4);

            // The row's own ProductId and Edition are not covered by the signature; they only
            // reject early before the signature check.
            if (!string.Equals(
                    productId,
                    ViewerProductId,
                    StringComparison.OrdinalIgnoreCase))
            {
                return freeState;
            }

            if (!string.Equals(
                    edition,
                    "PRO",
                    StringComparison.OrdinalIgnoreCase))
            {
                return freeState;
            }

            if (string.IsNullOrWhiteSpace(payloadJson) ||
                string.IsNullOrWhiteSpace(signature))
            {
                return freeState;
            }

            // The signature covers payloadJson byte for byte, so any change in spacing or key
            // order makes verification fail.
            if (!VerifySignature(payloadJson, signature))
                return freeState;

            // System.Text.Json matches property names case-sensitively by default, so the keys
            // must be spelled ProductId, Edition and so on. Invalid JSON throws into the catch;
            // the literal JSON null gives null.
            ViewerLicensePayload? payload =
                JsonSerializer.Deserialize<ViewerLicensePayload>(payloadJson);

            if (payload == null)
                return freeState;

            // These checks read the signed payload, so they decide even when the row columns above
            // were edited.
            if (!string.Equals(
                    payload.ProductId,
                    ViewerProductId,
                    StringComparison.OrdinalIgnoreCase))
            {
                return freeState;
            }

            if (!string.Equals(
                    payload.Edition,
                    "PRO",
                    StringComparison.OrdinalIgnoreCase))
            {
                return freeState;
            }

            // A missing, blank or unparseable ExpiresUtc means no expiry. A value ending in Z
            // parses to local time and converts back to UTC; a value without an offset is taken as
            // local time.
            if (!string.IsNullOrWhiteSpace(payload.ExpiresUtc) &&
                DateTime.TryParse(
                    payload.ExpiresUtc,
                    out DateTime expiresUtc))
            {
                DateTime expiresUniversal = expiresUtc.ToUniversalTime();

                if (DateTime.UtcNow > expiresUniversal)
                    return freeState;
            }

            // Reached only after every check above has passed.
            return new ViewerLicenseState
            {
                MaxRows = 0,
                HasPro = true,
                WasValidLicenseFound = true,
                Message = "PRO Viewer Mode: unlimited rows."
            };
        }
        catch
        {
            return freeState;
        }
    }

    /// <summary>
    /// ExecuteScalarAsync gives null when sqlite_master has no table named ViewerLicense; the
    /// DBNull test covers a NULL first column.
    /// </summary>
    private static async Task<bool> ViewerLicenseTableExistsAsync(
        SqliteConnection connection)
    {
        await using var command = connection.CreateCommand();

        command.CommandText = """
                SELECT name
                FROM sqlite_master
                WHERE type = 'table'
                  AND name = 'ViewerLicense'
                LIMIT 1;
                """;

        object? result = await command.ExecuteScalarAsync();

        return result != null && result != DBNull.Value;
    }

    /// <summary>
    /// Bad base64 or any cryptographic error returns false instead of throwing, so a malformed
    /// signature reads as invalid.
    /// </summary>
    private static bool VerifySignature(
        string payloadJson,
        string signatureBase64)
    {
        try
        {
            using RSA rsa = RSA.Create();

            rsa.FromXmlString(
                "<RSAKeyValue><Modulus>3Rlwkq6sxR61o/9uzvD797eqoYOOXD1/f1lpsGur4JN03QM+S7oGqRqVsI0wM522RRySRudn+mjTPXtpbzXeYWRDGVrO616iW5T2WjDS7NSbV/fCHCO2F9hgrNQ8yd+LXkFjl/i++S/vdeN81kl0a2rPMyWgEU08rXYW9hnlxPQNdavA28RkNtVGEMULVUa5AcktyUXg7Lu3LxMUgjZGYzElfv+bTddCFz01yRm6tPzkA9aj8MwDvqtYgmZez3RWKCXqh6wxZGJnMPT/uarRM5vqwua6hZDuhuxgpzXlXUObTBFMOVZXTvfE0NZSvHRMUPeIAqWfte5kZ74AjGyFffHd399mSC5J1aEQqGwkAUQViJfBfGdNKda5c7NyFXCOf9EKvJGtYG1WpYJQ40Mlfd1CyKNcFH46DUfgnGFvedjaG06XjQ7hsCxfpV6ClsRQsVlFzBuhUPqc8TBRZc4aEDEwF/ZjWc+jyj+3mEmcdD4qz6WwCpkE/v1VX2tdTl9Ja+bzV53aznSkpDbTErfP7nTU55abu+5GaPJhBuFHniIXiuhdVtDqbVThea6hB2l6b8kXakOoQ6GbNPEAVC7jYbt/E4D9US2pqo+Lp12xHh9i/515wTY3UBv89x1/y1ypvwlpKYBmetZZN0RJttgJ1RkTU/ZOUKhgZHVuYi19y50=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"
            );

            byte[] signatureBytes =
                Convert.FromBase64String(signatureBase64);

            byte[] dataBytes =
                Encoding.UTF8.GetBytes(payloadJson);

            return rsa.VerifyData(
                dataBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1
            );
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Target of the signed JSON; the string.Empty defaults make a missing ProductId or Edition
    /// fail the PRO checks, and a missing ExpiresUtc mean no expiry.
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
