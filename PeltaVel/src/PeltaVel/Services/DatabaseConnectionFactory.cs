/*
 * Turns a provider name and connection string into an unopened ADO.NET connection for SQL Server,
 * SQLite or PostgreSQL, matching the name without regard to case. Only the SQL Server path
 * rewrites the connection string, adding encryption and certificate-validation keys when the
 * caller left them out. The other providers receive the string unchanged.
 */
using System;
using System.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using System.Data.Common;

namespace PeltaVel.Services
{
    public class DatabaseConnectionFactory
    {
        /// <summary>
        /// Both arguments are checked for null or whitespace before any provider is matched, so an
        /// empty provider name raises ArgumentException rather than NotSupportedException. The
        /// returned connection is not opened, and the caller disposes it.
        /// </summary>
        public IDbConnection CreateConnection(string providerName, string connectionString)
        {
            if (string.IsNullOrWhiteSpace(providerName))
            {
                throw new ArgumentException("Provider name is required.", nameof(providerName));
            }

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("Connection string is required.", nameof(connectionString));
            }

            if (string.Equals(providerName, "SQLServer", StringComparison.OrdinalIgnoreCase))
            {
                connectionString = NormalizeSqlServerConnectionString(connectionString);
                return new SqlConnection(connectionString);
            }

            if (string.Equals(providerName, "SQLite", StringComparison.OrdinalIgnoreCase))
            {
                return new SqliteConnection(connectionString);
            }

            if (string.Equals(providerName, "PostgreSql", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(providerName, "PostgreSQL", StringComparison.OrdinalIgnoreCase))
            {
                return new Npgsql.NpgsqlConnection(connectionString);
            }

            // Any other name lands here, for example "MySql".
            throw new NotSupportedException($"Provider '{providerName}' is not supported.");
        }

        /// <summary>
        /// For example, "Server=x;" loses its trailing semicolon and gains ";Encrypt=True;", then
        /// is trimmed again and gains the trust key, giving
        /// "Server=x;Encrypt=True;TrustServerCertificate=False;". A string that already holds
        /// either key keeps its own value for that key.
        /// </summary>
        private string NormalizeSqlServerConnectionString(string connectionString)
        {
            string normalized = (connectionString ?? string.Empty).Trim();

            // If callers did not set explicit encryption options, default to modern TLS behavior.
            if (!normalized.Contains("Encrypt=", StringComparison.OrdinalIgnoreCase))
            {
                // Trimming before appending keeps a single semicolon between the caller's last
                // pair and the new one.
                normalized = normalized.TrimEnd(';') + ";Encrypt=True;";
            }

            // The server certificate is validated unless the caller sets the trust option itself,
            // as a self-signed local server needs.
            if (!normalized.Contains("TrustServerCertificate=", StringComparison.OrdinalIgnoreCase) &&
                !normalized.Contains("Trust Server Certificate=", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.TrimEnd(';') + ";TrustServerCertificate=False;";
            }

            return normalized;
        }
    }
}
