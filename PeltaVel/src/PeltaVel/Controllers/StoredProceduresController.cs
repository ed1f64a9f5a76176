/*
 * Serves a page and two JSON endpoints. The caller picks a database provider and passes a
 * connection string, then lists the stored routines that connection can see and fetches one
 * routine's source text. Each request opens its own connection with the provider's client library,
 * runs one catalog query and disposes everything before returning. The list methods return names
 * as schema (or owner), a dot, then the name, and the definition methods accept that same form, so
 * a name picked from the list can be sent unchanged to the text endpoint. Provider names match
 * case-insensitively, and SQLite and unknown providers get placeholder text instead of an error.
 */
using PeltaVel.DataAccess;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using System.Data.Common;

namespace PeltaVel.Controllers
{
    public class StoredProceduresController : Controller
    {
        /// <summary>
        /// Used in this class only to find the saved-reports SQLite file path for the index page.
        /// </summary>
        private readonly AppDatabaseInitializer _appDatabaseInitializer;

        public StoredProceduresController(AppDatabaseInitializer appDatabaseInitializer)
        {
            _appDatabaseInitializer = appDatabaseInitializer;
        }

        public async Task<IActionResult> Index()
        {
            string savedReportsDatabasePath = _appDatabaseInitializer.GetSavedReportsDatabasePath();

            // The view gets a ready-made connection string pointing at the app's own saved-reports
            // file; listing against it returns only the SQLite placeholder entry, since SQLite has
            // no stored procedures.
            ViewBag.SqliteDemoConnectionString = $"Data Source={savedReportsDatabasePath};";
            return View();
        }

        [HttpGet]
        public async Task<IActionResult> GetStoredProceduresList(string providerName, string connectionString)
        {
            // Whitespace-only input is rejected with 400 before any connection is attempted; the
            // values that pass are trimmed, so spaces around a pasted connection string never
            // reach the driver.
            if (string.IsNullOrWhiteSpace(providerName) || string.IsNullOrWhiteSpace(connectionString))
            {
                return BadRequest("Provider and connection string are required.");
            }
            return Json(await GetProcedureNamesAsync(providerName.Trim(), connectionString.Trim()));
        }

        [HttpGet]
        public async Task<IActionResult> GetStoredProcedureText(string providerName, string connectionString, string procedureName)
        {
            if (string.IsNullOrWhiteSpace(providerName) || string.IsNullOrWhiteSpace(connectionString) || string.IsNullOrWhiteSpace(procedureName))
            {
                return BadRequest("Provider, connection string, and procedureName are required.");
            }
            // A null from an unsupported provider and an empty string from a NULL catalog value
            // both fall through to the placeholder below; the SQLite message is non-empty, so it
            // is returned as the procedure text itself.
            string definition = await GetProcedureDefinitionAsync(providerName.Trim(), connectionString.Trim(), procedureName.Trim());
            // procedureName echoes the raw query value, untrimmed, while the lookup used the
            // trimmed form.
            return Json(new
            {
                success = true,
                procedureName = procedureName,
                procedureText = string.IsNullOrWhiteSpace(definition) ? "-- No definition returned or not supported for this database --" : definition
            });

        }

        private async Task<List<string>> GetProcedureNamesAsync(string provider, string connectionString)
        {
            // Lower-casing lets values such as "SqlServer" or "MYSQL" match; MySQL and MariaDB
            // share one client library and one query.
            provider = provider.ToLowerInvariant();

            switch (provider)
            {
                case "sqlserver":
                    return await GetSqlServerProcedureNamesAsync(connectionString);
                case "postgresql":
                    return await GetPostgresProcedureNamesAsync(connectionString);
                case "mysql":
                case "mariadb":
                    return await GetMySqlProcedureNamesAsync(connectionString);
                case "oracle":
                    return await GetOracleProcedureNamesAsync(connectionString);
                case "sqlite":
                    // Placeholders come back as a one-item list, so the client can render them
                    // like any other name instead of handling an error.
                    return new List<string> { "-- SQLite does not support stored procedures --" };
                default:
                    return new List<string> { "-- Unsupported provider --" };
            }
        }

        private async Task<string> GetProcedureDefinitionAsync(string provider, string connectionString, string procedureName)
        {
            provider = provider.ToLowerInvariant();

            // Mirrors the switch in GetProcedureNamesAsync; an unknown provider yields null, which
            // the caller turns into its placeholder text.
            return provider switch
            {
                "sqlserver" => await GetSqlServerProcedureDefinitionAsync(connectionString, procedureName),
                "postgresql" => await GetPostgresProcedureDefinitionAsync(connectionString, procedureName),
                "mysql" or "mariadb" => await GetMySqlProcedureDefinitionAsync(connectionString, procedureName),
                "oracle" => await GetOracleProcedureDefinitionAsync(connectionString, procedureName),
                "sqlite" => "-- SQLite does not support stored procedures --",
                _ => null
            };
        }

        private async Task<List<string>> GetSqlServerProcedureNamesAsync(string connStr)
        {
            // The same normalization runs in both SQL Server methods, so listing and fetching
            // connect with identical encryption settings.
            connStr = NormalizeSqlServerConnectionString(connStr);
            var list = new List<string>();

            await using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();

            // is_ms_shipped = 0 drops system-supplied procedures; the schema-qualified name, e.g.
            // dbo.GetOrders, is the exact string the definition query compares against.
            await using var cmd = new SqlCommand(@"
                SELECT SCHEMA_NAME(p.schema_id) + '.' + p.name AS FullName
                FROM sys.procedures p
                WHERE p.is_ms_shipped = 0
                ORDER BY SCHEMA_NAME(p.schema_id), p.name;", conn);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(reader.GetString(0));
            }

            return list;
        }

        private async Task<string> GetSqlServerProcedureDefinitionAsync(string connStr, string procName)
        {
            connStr = NormalizeSqlServerConnectionString(connStr);

            await using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();

            await using var cmd = new SqlCommand(@"
                SELECT m.definition
                FROM sys.procedures p
                JOIN sys.sql_modules m ON m.object_id = p.object_id
                WHERE SCHEMA_NAME(p.schema_id) + '.' + p.name = @name;", conn);

            // The name is bound as a parameter and matched against the whole schema.name string,
            // so a bare name sent without its schema finds nothing.
            cmd.Parameters.AddWithValue("@name", procName);

            // No matching row gives null; a row whose definition column is NULL gives DBNull,
            // whose ToString is empty, and both end as the placeholder.
            var result = await cmd.ExecuteScalarAsync();
            return result?.ToString();
        }

        private string NormalizeSqlServerConnectionString(string connStr)
        {
            // Example: "Server=db;Database=x;" holds neither key, so after trimming the trailing
            // semicolon Encrypt=True is appended, then TrustServerCertificate=False after trimming
            // again, giving "Server=db;Database=x;Encrypt=True;TrustServerCertificate=False;". A
            // string that already holds either key keeps its own value for it.
            var cs = (connStr ?? string.Empty).Trim();

            // If they didn't specify Encrypt, force it to true
            if (!cs.Contains("Encrypt=", StringComparison.OrdinalIgnoreCase))
            {
                // TrimEnd keeps an input that already ends in a semicolon from producing an empty
                // ";;" segment.
                cs = cs.TrimEnd(';') + ";Encrypt=True;";
            }

            // Only add TrustServerCertificate=False if they didn't specify it themselves.
            // Using "Contains" handles both "TrustServerCertificate=" and "Trust Server Certificate="
            if (!cs.Contains("TrustServerCertificate=", StringComparison.OrdinalIgnoreCase) &&
                !cs.Contains("Trust Server Certificate=", StringComparison.OrdinalIgnoreCase))
            {
                cs = cs.TrimEnd(';') + ";TrustServerCertificate=False;";
            }

            return cs;
        }

        private async Task<List<string>> GetPostgresProcedureNamesAsync(string connStr)
        {
            var list = new List<string>();

            await using var conn = new NpgsqlConnection(connStr);
            await conn.OpenAsync();

            // prokind 'p' and 'f' take both procedures and plain functions, and with no schema
            // filter, system schemas such as pg_catalog appear in the list too.
            await using var cmd = new NpgsqlCommand(@"
                SELECT n.nspname || '.' || p.proname AS full_name
                FROM pg_proc p
                JOIN pg_namespace n ON p.pronamespace = n.oid
                WHERE p.prokind = 'p' OR p.prokind = 'f'
                ORDER BY full_name;", conn);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(reader.GetString(0));
            }

            return list;
        }

        private async Task<string> GetPostgresProcedureDefinitionAsync(string connStr, string procName)
        {
            await using var conn = new NpgsqlConnection(connStr);
            await conn.OpenAsync();

            // An overloaded name lists once per overload, so the text holds every overload's
            // definition.
            await using var cmd = new NpgsqlCommand(@"
                SELECT string_agg(pg_get_functiondef(p.oid), E'\n' ORDER BY p.oid) FROM pg_proc p 
                    JOIN pg_namespace n ON p.pronamespace = n.oid 
                    WHERE n.nspname || '.' || p.proname = @name;", conn);

            // When no routine matches, string_agg over zero rows returns NULL, which becomes an
            // empty string and then the placeholder.
            cmd.Parameters.AddWithValue("@name", procName);

            var result = await cmd.ExecuteScalarAsync();
            return result?.ToString();
        }

        private async Task<List<string>> GetMySqlProcedureNamesAsync(string connStr)
        {
            var list = new List<string>();

            await using var conn = new MySqlConnection(connStr);
            await conn.OpenAsync();

            // Only routine_type PROCEDURE is listed, so MySQL stored functions do not appear,
            // unlike in the PostgreSQL and Oracle lists.
            await using var cmd = new MySqlCommand(@"
                SELECT CONCAT(routine_schema, '.', routine_name) AS full_name
                FROM information_schema.routines
                WHERE routine_type = 'PROCEDURE'
                ORDER BY routine_schema, routine_name;", conn);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(reader.GetString(0));
            }

            return list;
        }

        private async Task<string> GetMySqlProcedureDefinitionAsync(string connStr, string procName)
        {
            await using var conn = new MySqlConnection(connStr);
            await conn.OpenAsync();

            // Identifiers cannot be bound as parameters, so each dot-separated part is wrapped in
            // backticks with any inner backtick doubled; e.g. shop.get`x becomes `shop`.`get``x`.
            string quotedName = string.Join(".", procName.Split('.').Select(part => "`" + part.Replace("`", "``") + "`"));

            // MySQL requires SHOW CREATE PROCEDURE
            await using var cmd = new MySqlCommand($"SHOW CREATE PROCEDURE {quotedName};", conn);

            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                // The statement returns one row whose "Create Procedure" column holds the source;
                // no row means null is returned.
                return reader.GetString("Create Procedure");
            }
            return null;
        }

        private async Task<List<string>> GetOracleProcedureNamesAsync(string connStr)
        {
            var list = new List<string>();

            await using var conn = new OracleConnection(connStr);
            await conn.OpenAsync();

            // Only objects owned by the connecting user are listed, and packages appear alongside
            // procedures and functions.
            await using var cmd = new OracleCommand(@"
                SELECT owner || '.' || object_name AS full_name
                FROM all_objects
                WHERE object_type IN ('PROCEDURE', 'FUNCTION', 'PACKAGE')
                AND owner = USER
                ORDER BY owner, object_name", conn);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(reader.GetString(0));
            }

            return list;
        }

        private async Task<string> GetOracleProcedureDefinitionAsync(string connStr, string procName)
        {
            await using var conn = new OracleConnection(connStr);
            await conn.OpenAsync();

            // The listed object may be a procedure, a function or a package, so its own type is
            // passed on.
            await using var cmd = new OracleCommand(@"
                SELECT DBMS_METADATA.GET_DDL(object_type, object_name) FROM all_objects
                WHERE owner = USER AND object_name = :name AND object_type IN ('PROCEDURE', 'FUNCTION', 'PACKAGE')", conn);

            // Only the part after the last dot is bound, e.g. HR.CALC_PAY becomes CALC_PAY; the
            // owner comes from owner = USER in the query.
            cmd.Parameters.Add(new OracleParameter("name", procName.Split('.').Last()));

            // ExecuteScalar takes the first row's DDL; when nothing matches it returns null.
            var result = await cmd.ExecuteScalarAsync();
            return result?.ToString();
        }        
    }
}
