/*
 * Reads a database's schema through the reader that matches a provider name, and shows it as a
 * result page or a relationship map. A POST to Read or SqliteDemo first normalizes the connection
 * string, then picks a reader, awaits the schema, and stores it in a static in-memory cache under
 * a new GUID. It then redirects to Result with that id, and Result and Map look the schema up
 * again by id. Cache entries expire two hours after creation and are purged lazily on every cache
 * read or write, so a stale id renders the view with a null model and an error message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PeltaVel.DataAccess;
using PeltaVel.Models;
using PeltaVel.Schema.Interfaces;
using PeltaVel.Schema.Models;
using PeltaVel.Schema.Services;
using Microsoft.AspNetCore.Mvc;

namespace PeltaVel.Controllers
{
    /// <summary>
    /// Payload for a SQL preview; every string property defaults to empty, so an unset value is not
    /// null.
    /// </summary>
    public class ExecuteSqlPreviewRequest
    {
        public string SqlText { get; set; } = string.Empty;

        public string ProviderName { get; set; } = string.Empty;

        public string ConnectionString { get; set; } = string.Empty;
    }

    public class SqlPreviewResponse
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; } = string.Empty;

        public string ExecutedSql { get; set; } = string.Empty;

        public long DurationMilliseconds { get; set; }

        public int RowCount { get; set; }

        public List<string> Columns { get; set; } = new List<string>();

        public List<Dictionary<string, object>> Rows { get; set; } = new List<Dictionary<string, object>>();
    }



    /// <summary>
    /// Every action that reads a schema goes through NormalizeConnectionString, then
    /// ResolveSchemaReader, then the shared schema cache.
    /// </summary>
    public class SchemaController : Controller
    {
        /// <summary>
        /// The readers are injected as concrete types; ResolveSchemaReader hands one back through
        /// the IDatabaseSchemaReader interface.
        /// </summary>
        private readonly SqlServerSchemaReader _sqlServerSchemaReader;
        private readonly OracleSchemaReader _oracleSchemaReader;
        private readonly PostgreSQLSchemaReader _postgreSqlSchemaReader;
        private readonly MySQLSchemaReader _mySqlSchemaReader;
        private readonly MariaDBSchemaReader _mariaDbSchemaReader;
        private readonly SqliteSchemaReader _sqliteSchemaReader;
        private readonly DemoDatabaseInitializer _demoDatabaseInitializer;

        public SchemaController(
            SqlServerSchemaReader sqlServerSchemaReader,
            OracleSchemaReader oracleSchemaReader,
            PostgreSQLSchemaReader postgreSqlSchemaReader,
            MySQLSchemaReader mySqlSchemaReader,
            MariaDBSchemaReader mariaDbSchemaReader,
            SqliteSchemaReader sqliteSchemaReader,
            DemoDatabaseInitializer demoDatabaseInitializer)
        {
            _sqlServerSchemaReader = sqlServerSchemaReader;
            _oracleSchemaReader = oracleSchemaReader;
            _postgreSqlSchemaReader = postgreSqlSchemaReader;
            _mySqlSchemaReader = mySqlSchemaReader;
            _mariaDbSchemaReader = mariaDbSchemaReader;
            _sqliteSchemaReader = sqliteSchemaReader;
            _demoDatabaseInitializer = demoDatabaseInitializer;
        }

        [HttpGet]
        public IActionResult Index()
        {
            var pm = new PathManager();

            // Only the top level of this folder is searched, and ViewBag.DbFiles receives the full
            // paths that Directory.GetFiles returns.
            string dbRoot = pm.GetWritableAppFolder("FenreLio", "Databases");

            var dbFiles = Directory
                .GetFiles(dbRoot, "*.aidb", SearchOption.TopDirectoryOnly)
                .ToList();

            ViewBag.DbFiles = dbFiles;

            var model = new SchemaInputModel();

            return View(model);
        }

        [HttpGet]
        public IActionResult Result(string id)
        {
            var schema = GetSchemaFromCache(id);
            // The view is still rendered when the lookup fails, so SchemaResult must cope with a
            // null model.
            if (schema == null)
            {
                ViewBag.ErrorMessage = "The schema result is no longer available. Please read the schema again.";
            }

            // The id is passed back even when it no longer resolves.
            ViewBag.SchemaMapId = id;

            return View("SchemaResult", schema);
        }

        [HttpGet]
        public IActionResult Map(string id)
        {
            var schema = GetSchemaFromCache(id);
            if (schema == null)
            {
                ViewBag.ErrorMessage = "The relationship map is no longer available. Please read the schema again.";
            }

            ViewBag.SchemaMapId = id;

            return View("Map", schema);
        }

        [HttpPost]
        public async Task<IActionResult> Read(string providerName, string connectionString)
        {
            // Both fields are checked before any normalization, and the user's input is echoed
            // back so the form keeps its values.
            if (string.IsNullOrWhiteSpace(providerName))
            {
                ModelState.AddModelError("", "Provider name is required.");
                return View("Index", new SchemaInputModel
                {
                    ProviderName = providerName,
                    ConnectionString = connectionString
                });
            }

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                ModelState.AddModelError("", "Connection string is required.");
                return View("Index", new SchemaInputModel
                {
                    ProviderName = providerName,
                    ConnectionString = connectionString
                });
            }

            try
            {
                // connectionString is overwritten here, so if the reader later throws, the form is
                // refilled with the normalized text. For SQL Server that includes the appended
                // Encrypt and TrustServerCertificate settings.
                connectionString = NormalizeConnectionString(providerName, connectionString);
                IDatabaseSchemaReader reader = ResolveSchemaReader(providerName);
                DatabaseSchema schema = await reader.ReadSchemaAsync(connectionString);
                string schemaId = SaveSchemaToCache(schema);
                // Redirecting to a GET puts only the cache id in the URL, and refreshing the
                // result page does not re-read the database.
                return RedirectToAction("Result", new { id = schemaId });
            }
            catch (Exception ex)
            {
                // Every failure ends up as a form error showing only ex.Message, including the
                // NotSupportedException for an unknown provider.
                ModelState.AddModelError("", ex.Message);
                return View("Index", new SchemaInputModel
                {
                    ProviderName = providerName,
                    ConnectionString = connectionString
                });
            }
        }

        [HttpPost]
        public async Task<IActionResult> SqliteDemo()
        {
            string providerName = "SQLite";
            // The value returned by EnsureDemoDatabaseExists is appended directly after "Data
            // Source=". A relative path is then made absolute by NormalizeConnectionString.
            string connectionString = "Data Source=" + _demoDatabaseInitializer.EnsureDemoDatabaseExists();

            try
            {
                connectionString = NormalizeConnectionString(providerName, connectionString);
                IDatabaseSchemaReader reader = ResolveSchemaReader(providerName);
                DatabaseSchema schema = await reader.ReadSchemaAsync(connectionString);
                string schemaId = SaveSchemaToCache(schema);
                return RedirectToAction("Result", new { id = schemaId });
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View("Index", new SchemaInputModel
                {
                    ProviderName = providerName,
                    ConnectionString = connectionString
                });
            }
        }

        [HttpPost]
        public IActionResult ResetDemo()
        {
            try
            {
                // On success this redirects to Index; on failure Index is shown with an empty form
                // and the exception message.
                _demoDatabaseInitializer.ResetDemoDatabase();
                return RedirectToAction("Index");
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View("Index", new SchemaInputModel());
            }
        }

        /// <summary>
        /// Provider names match case-insensitively, so "sqlite" and "SQLite" both select the SQLite
        /// reader. Any other name throws, and the callers turn that into a form error.
        /// </summary>
        private IDatabaseSchemaReader ResolveSchemaReader(string providerName)
        {
            if (string.Equals(providerName, "SQLServer", StringComparison.OrdinalIgnoreCase))
            {
                return _sqlServerSchemaReader;
            }

            if (string.Equals(providerName, "Oracle", StringComparison.OrdinalIgnoreCase))
            {
                return _oracleSchemaReader;
            }

            if (string.Equals(providerName, "PostgreSQL", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(providerName, "PostgreSQL", StringComparison.OrdinalIgnoreCase))
            {
                return _postgreSqlSchemaReader;
            }

            if (string.Equals(providerName, "MySQL", StringComparison.OrdinalIgnoreCase))
            {
                return _mySqlSchemaReader;
            }

            if (string.Equals(providerName, "MariaDB", StringComparison.OrdinalIgnoreCase))
            {
                return _mariaDbSchemaReader;
            }

            if (string.Equals(providerName, "SQLite", StringComparison.OrdinalIgnoreCase))
            {
                return _sqliteSchemaReader;
            }

            throw new NotSupportedException("Provider '" + providerName + "' is not supported.");
        }

        /// <summary>
        /// For SQL Server, encryption settings are added when absent. For SQLite, a relative Data
        /// Source path is made absolute. Every other provider's string is returned unchanged.
        /// </summary>
        private string NormalizeConnectionString(string providerName, string connectionString)
        {
            if (string.Equals(providerName, "SQLServer", StringComparison.OrdinalIgnoreCase))
            {
                return NormalizeSqlServerConnectionString(connectionString);
            }

            if (!string.Equals(providerName, "SQLite", StringComparison.OrdinalIgnoreCase))
            {
                return connectionString;
            }

            // Only the first occurrence of the exact key "Data Source=" is handled; other
            // spellings of the file key leave the string unchanged.
            int dataSourceStart = connectionString.IndexOf("Data Source=", StringComparison.OrdinalIgnoreCase);
            if (dataSourceStart < 0)
            {
                return connectionString;
            }

            int pathStart = dataSourceStart + "Data Source=".Length;
            // For example, with "Data Source=demo.db;Cache=Shared", pathStart is 12 and pathEnd is
            // 19, so rawPath is "demo.db".
            int pathEnd = connectionString.IndexOf(';', pathStart);
            string rawPath = pathEnd >= 0
                ? connectionString.Substring(pathStart, pathEnd - pathStart)
                : connectionString.Substring(pathStart);

            // Whitespace is trimmed and then surrounding double quotes, so a quoted path is
            // rebuilt without its quotes.
            rawPath = rawPath.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                return connectionString;
            }

            // In-memory databases and absolute paths are kept as written.
            if (string.Equals(rawPath, ":memory:", StringComparison.OrdinalIgnoreCase) ||
                Path.IsPathRooted(rawPath))
            {
                return connectionString;
            }

            // A relative path is resolved against the application's base directory rather than the
            // process's current directory.
            string fullPath = Path.GetFullPath(Path.Combine(System.AppContext.BaseDirectory, rawPath));
            string normalizedDataSource = "Data Source=" + fullPath;

            // Text before the key and everything from the semicolon onward are kept. In the
            // example above the result is "Data Source=<base>/demo.db;Cache=Shared".
            if (pathEnd >= 0)
            {
                return connectionString.Substring(0, dataSourceStart) +
                       normalizedDataSource +
                       connectionString.Substring(pathEnd);
            }

            return connectionString.Substring(0, dataSourceStart) + normalizedDataSource;
        }

        private string NormalizeSqlServerConnectionString(string connectionString)
        {
            // Null becomes empty. An empty input therefore ends up as
            // ";Encrypt=True;TrustServerCertificate=False;".
            string normalized = (connectionString ?? string.Empty).Trim();

            // Settings are only appended when their key is absent, so a value the user already
            // gave, such as Encrypt=False, is kept. Because the checks are substring matches, the
            // key appearing anywhere in the text counts as present.
            if (!normalized.Contains("Encrypt=", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.TrimEnd(';') + ";Encrypt=True;";
            }

            if (!normalized.Contains("TrustServerCertificate=", StringComparison.OrdinalIgnoreCase) &&
                !normalized.Contains("Trust Server Certificate=", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "Server=x;Database=y;" becomes
                // "Server=x;Database=y;Encrypt=True;TrustServerCertificate=False;", because each
                // trailing semicolon is trimmed before the next append.
                normalized = normalized.TrimEnd(';') + ";TrustServerCertificate=False;";
            }

            return normalized;
        }

        /// <summary>
        /// The cache is static, so all requests and controller instances in the process share it.
        /// ConcurrentDictionary lets concurrent requests add, read and remove entries, and the
        /// contents are lost when the process restarts.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CachedSchemaItem> _schemaCache =
            new ConcurrentDictionary<string, CachedSchemaItem>();
        /// <summary>
        /// The lifetime counts from creation; reading an entry does not extend it.
        /// </summary>
        private static readonly TimeSpan _schemaCacheLifetime = TimeSpan.FromHours(2);

        private string SaveSchemaToCache(DatabaseSchema schema)
        {
            // Expired entries are removed before each insert, so the cache only grows with schemas
            // read in the last two hours.
            CleanupExpiredSchemas();

            // Format "N" gives 32 hex digits with no hyphens, which suits a route value.
            string id = Guid.NewGuid().ToString("N");
            _schemaCache[id] = new CachedSchemaItem
            {
                Schema = schema,
                CreatedUtc = DateTime.UtcNow
            };

            return id;
        }

        private DatabaseSchema GetSchemaFromCache(string id)
        {
            // Purging runs before the lookup, so an entry older than the lifetime is never
            // returned.
            CleanupExpiredSchemas();

            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            CachedSchemaItem item;
            if (_schemaCache.TryGetValue(id, out item))
            {
                return item.Schema;
            }

            return null;
        }

        private void CleanupExpiredSchemas()
        {
            // Removing entries while enumerating a ConcurrentDictionary does not throw, and
            // TryRemove simply returns false if another request already removed the key.
            DateTime cutoff = DateTime.UtcNow - _schemaCacheLifetime;
            foreach (var pair in _schemaCache)
            {
                if (pair.Value.CreatedUtc < cutoff)
                {
                    CachedSchemaItem removed;
                    _schemaCache.TryRemove(pair.Key, out removed);
                }
            }
        }

        /// <summary>
        /// Pairs a schema with its creation time, which is what CleanupExpiredSchemas compares
        /// against the cutoff.
        /// </summary>
        private sealed class CachedSchemaItem
        {
            public DateTime CreatedUtc { get; set; }

            /// <summary>
            /// Defaults to an empty schema, so the property starts non-null before the initializer
            /// sets it.
            /// </summary>
            public DatabaseSchema Schema { get; set; } = new DatabaseSchema();
        }
    }
}
