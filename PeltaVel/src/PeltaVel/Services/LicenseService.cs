/*
 * Looks up a customer's license record in SQL Server by calling the usp_UserAuthorization stored
 * procedure with an email and machine id, then maps the first returned row into a LicenseInfo. A
 * missing connection string, blank input, no row or any exception each yield null, so callers
 * cannot tell these cases apart. Column reads go through tolerant helpers that fall back to
 * defaults when a column is absent, null or of an unexpected type, so the row shape may vary
 * without breaking the mapping.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace PeltaVel.Services
{
    /// <summary>
    /// Database-side license lookup helper.
    /// </summary>
    public class LicenseService
    {
        /// <summary>
        /// Stored as empty rather than null, so the blank check in GetLicenseInfo covers both
        /// cases.
        /// </summary>
        private readonly string _connectionString;

        public LicenseService(string connectionString)
        {
            _connectionString = connectionString ?? string.Empty;
        }

        /// <summary>
        /// Return machine-bound licence/customer information for activation/verification.
        /// IMPORTANT: This calls usp_UserAuthorization with Email + SerialNumber (machine id).
        /// </summary>
        public LicenseInfo GetLicenseInfo(string machineId, string email)
        {
            // Trimming happens before the blank checks, so an all-space email or machine id counts
            // as missing.
            machineId = (machineId ?? string.Empty).Trim();
            email = (email ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(_connectionString))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(email))
            {
                return null;
            }

            try
            {
                using var conn = new SqlConnection(_connectionString);
                using var cmd = new SqlCommand("usp_UserAuthorization", conn)
                {
                    CommandType = CommandType.StoredProcedure
                };

                // Typed parameters carry the values, so they never become part of the command
                // text.
                cmd.Parameters.Add(new SqlParameter("@in_Email", SqlDbType.VarChar, 254) { Value = email });
                cmd.Parameters.Add(new SqlParameter("@in_SerialNumber", SqlDbType.VarChar, 50) { Value = machineId });

                conn.Open();
                // SingleRow lets the provider stop after the first row; only that row is mapped.
                using var rdr = cmd.ExecuteReader(CommandBehavior.SingleRow);

                if (!rdr.Read())
                {
                    return null;
                }

                // Email and MachineId fall back to the caller's inputs when the row lacks them.
                // IsLicensed is true if any of three alternative flag columns reads true; for
                // example, a row with Licensed = 1 and no IsLicensed column gives true.
                var info = new LicenseInfo
                {
                    Email = SafeGetString(rdr, "Email", email),
                    MachineId = SafeGetString(rdr, "SerialNumber", machineId),
                    Options = SafeGetString(rdr, "Options", string.Empty),
                    AuthCode = SafeGetNullableInt(rdr, "AuthCode"),
                    IsLicensed = SafeGetBool(rdr, "IsLicensed", false) ||
                                 SafeGetBool(rdr, "Licensed", false) ||
                                 SafeGetBool(rdr, "Authorized", false)
                };

                return info;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// GetOrdinal throws for an unknown column, and GetString throws for a non-string value.
        /// Both land in the catch and return the fallback.
        /// </summary>
        private static string SafeGetString(SqlDataReader rdr, string col, string fallback)
        {
            try
            {
                int ordinal = rdr.GetOrdinal(col);
                if (rdr.IsDBNull(ordinal))
                {
                    return fallback;
                }

                return rdr.GetString(ordinal);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Accepts bool and the integer types directly, with nonzero meaning true. Any other value
        /// is turned into text and parsed. For example, "True" gives true and "0" gives false,
        /// while "yes" fails both parses and returns the fallback.
        /// </summary>
        private static bool SafeGetBool(SqlDataReader rdr, string col, bool fallback)
        {
            try
            {
                int ordinal = rdr.GetOrdinal(col);
                if (rdr.IsDBNull(ordinal))
                {
                    return fallback;
                }

                object value = rdr.GetValue(ordinal);

                if (value is bool b)
                {
                    return b;
                }

                if (value is byte by)
                {
                    return by != 0;
                }

                if (value is short sh)
                {
                    return sh != 0;
                }

                if (value is int i)
                {
                    return i != 0;
                }

                if (value is long l)
                {
                    return l != 0L;
                }

                string text = value.ToString();
                if (string.IsNullOrWhiteSpace(text))
                {
                    return fallback;
                }

                if (bool.TryParse(text, out bool parsedBool))
                {
                    return parsedBool;
                }

                if (int.TryParse(text, out int parsedInt))
                {
                    return parsedInt != 0;
                }

                return fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Returns null rather than a fallback when the column is absent, null, unreadable or not
        /// numeric. Long values are narrowed to int by a cast, and text such as "42" parses to 42.
        /// </summary>
        private static int? SafeGetNullableInt(SqlDataReader rdr, string col)
        {
            try
            {
                int ordinal = rdr.GetOrdinal(col);
                if (rdr.IsDBNull(ordinal))
                {
                    return null;
                }

                object value = rdr.GetValue(ordinal);

                if (value is int i) return i;
                if (value is long l) return (int)l;
                if (value is short s) return s;
                if (value is byte b) return b;

                string text = value.ToString();
                if (int.TryParse(text, out int parsed))
                {
                    return parsed;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Plain data holder filled by GetLicenseInfo. AuthCode is nullable so that a missing or
    /// unparseable code stays distinct from zero.
    /// </summary>
    public class LicenseInfo
    {
        public string MachineId { get; set; }

        public string Email { get; set; }

        public bool IsLicensed { get; set; }

        public int? AuthCode { get; set; }

        public string Options { get; set; }
    }
}
