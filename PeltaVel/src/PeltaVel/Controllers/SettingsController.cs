/*
 * Serves the settings page's endpoints: licence activation, per-action sound choices kept in the
 * Settings table of a local SQLite file, a report of the selected company database, and a
 * self-test that can start a local Ollama server, ask a model to turn a spoken request into SQL,
 * and run that SQL against seeded in-memory data. Each action creates its own PathManager to find
 * folders. Writable folders hold live data such as Libs/pandata.aidb and Databases, while the
 * installation's wwwroot/sounds folder is the catalogue a sound name must be in before it is saved
 * or returned. Sound settings are written under 'Sound.<action>' keys and read from both that key
 * and an older 'Sound_<action>' key, and a save removes the older one. The self-test runs in a
 * fixed order: find the executable, probe the tags API, start the server and poll, match a model,
 * post a generate request, clean the output, execute it and score it.
 */
using PeltaVel.Helpers;
using PeltaVel.Models;
using PeltaVel.ReportViewer.Models;
using PeltaVel.Services;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PeltaVel.Controllers
{
    /// <summary>
    /// Every action is reached at Settings/&lt;MethodName&gt;, so renaming a public method changes
    /// its URL.
    /// </summary>
    [Route("Settings/[action]")]
    public class SettingsController : Controller
    {
        private bool bRequire = false;
        /// <summary>
        /// Passed both to the machine-serial lookup and to the licence writer in Authorize, so both
        /// calls see the same application identifier.
        /// </summary>
        private static readonly string AppID = "YOUR_APP_ID";

        // The licence server, from the LicenseServer connection string in appsettings.json.
        string ConnectionString => _config.GetConnectionString("LicenseServer");
        public string ExceptionMessage = "";
        private readonly Microsoft.AspNetCore.Hosting.Server.IServer _server;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
        private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _env;
        private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;


        /// <summary>
        /// Built by ASP.NET Core dependency injection for each request; the configuration supplies
        /// the licence server connection string through ConnectionString.
        /// </summary>
        public SettingsController(Microsoft.AspNetCore.Hosting.Server.IServer server, Microsoft.Extensions.Configuration.IConfiguration config, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env, Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor)
        {
            _server = server;
            _config = config;
            _env = env;
            _httpContextAccessor = httpContextAccessor;
        }
        /// <summary>
        /// Asks the licence server whether this machine's serial and the purchase email are
        /// licensed, and writes the licence file only when it says so.
        /// </summary>
        [IgnoreAntiforgeryToken]
        [HttpPost]
        public IActionResult Authorize([FromBody] AuthorizeRequest request)
        {
            // A null body and a null Email both become an empty string, and surrounding spaces are
            // trimmed before the lookup, so padded input matches the same licence record.
            string email = (request?.Email ?? string.Empty).Trim();

            // Only a blank email gets 400; every later outcome is 200 with a success flag and a
            // message, so the client must read the body to learn the result.
            if (string.IsNullOrWhiteSpace(email))
                return BadRequest(new { success = false, message = "Please enter the email address used for the purchase." });

            // The machine serial is derived for AppID on each call and sent together with the
            // email; a null result is treated below the same as an unlicensed answer.
            LicenseInfo info = new LicenseService(ConnectionString).GetLicenseInfo(BlackBox.HDDSerial.GetSerial(AppID), email);

            // A missing or negative answer returns before anything is written, so no licence file
            // is touched on this path.
            if (info == null || !info.IsLicensed)
                return Ok(new { success = false, message = "NOT AUTHORIZED: no PRO licence was found for this machine and email." });

            // The email written is the one the licence server returned, not the typed one, and a
            // null AuthCode is passed as null rather than as an empty string; the returned bool
            // becomes the reply's success value.
            bool authorized = LicenseProcessor.WriteLicenseFile(AppID, info.Email, info.AuthCode?.ToString(), info.Options);

            return Ok(new
            {
                success = authorized,
                message = authorized ? "PRO version authorized." : "The licence was written but could not be verified."
            });
        }

        /// <summary>
        /// The URL is handed to a server-side helper; the reply is an empty 200 unless the helper
        /// throws.
        /// </summary>
        public IActionResult LaunchHelp()
        {
            string sUrl = "https://help.example/Manual#settings";

            Helpers.BrowserHelper.OpenUrlInChromeOrDefault(sUrl);
            return Ok();
        }

        public IActionResult Index()
        {
            // Gives the view the full paths, not bare names, of the .aidb files directly in the
            // writable Databases folder; subfolders are not searched.
            var pm = new PathManager();

            var dbFolder = pm.GetWritableFolder("Databases");
            var databases = Directory
                .GetFiles(dbFolder, "*.aidb")
                .ToList();
            return View(databases);
        }
        [HttpGet]
        public IActionResult DebugSoundsFolder()
        {
            // Returns the installation sound folder's path, whether it exists, and its file names;
            // a missing folder gives exists false and an empty array instead of an exception from
            // GetFiles.
            var pm = new PathManager();

            // ✅ Debug must point to the INSTALLER source folder (read-only)
            string sourceFolder =
                pm.GetInstallationFolder("wwwroot/sounds");

            bool exists =
                Directory.Exists(sourceFolder);

            // Only the top level is listed, as bare names sorted in ascending order.
            string[] files =
                exists
                    ? Directory
                        .GetFiles(sourceFolder)
                        .Select(Path.GetFileName)
                        .OrderBy(x => x)
                        .ToArray()
                    : Array.Empty<string>();

            return Ok(new
            {
                path = sourceFolder,
                exists,
                files
            });
        }






        /// <summary>
        /// No antiforgery token is required for this JSON post.
        /// </summary>
        [IgnoreAntiforgeryToken]
        [HttpPost]
        public IActionResult SaveSoundSetting([FromBody] SaveSoundSettingRequest req)
        {
            // Every failure after the null check, including a missing Settings table, comes back
            // as 500 with the exception message attached.
            try
            {
                if (req == null)
                    return BadRequest("Invalid request.");

                // Action is compared after trimming and lower-casing, so 'Save ' and 'SAVE' both
                // select the save slot.
                var action = (req.action ?? "").Trim().ToLowerInvariant();
                var file = (req.file ?? "").Trim();

                if (action != "save" && action != "delete" && action != "help")
                    return BadRequest("Invalid action. Must be save/delete/help.");

                // file may be "" or null for delete
                bool isDeleteLike =
                    string.IsNullOrWhiteSpace(file) ||
                    file.Equals("NO SOUND", StringComparison.OrdinalIgnoreCase) ||
                    file.Equals("NONE", StringComparison.OrdinalIgnoreCase);

                // Path.GetFileName drops any folder part, so 'clips/beep.wav' is stored and
                // checked as 'beep.wav'.
                if (!isDeleteLike)
                {
                    // keep only filename (no paths)
                    file = Path.GetFileName(file);
                }
                var pm = new PathManager();

                // ✅ WRITE target: writable Libs folder
                string libsFolder = pm.GetWritableFolder("Libs");
                // The settings database must already exist; this action never creates it and
                // answers 404 instead.
                string pandataDb =
                    Path.Combine(
                        libsFolder,
                        "pandata.aidb"
                    );



                if (!System.IO.File.Exists(pandataDb))
                    return NotFound("Settings database (pandata.aidb) not found.");

                // Both key spellings are built so that clearing and saving handle the current and
                // the older format together; for action 'help' they are 'Sound.help' and
                // 'Sound_help'.
                string dbKey = $"Sound.{action}"; // Sound.save / Sound.delete / Sound.help
                string legacyKey = $"Sound_{action}";

                // One connection per request, disposed when the method returns on any path.
                using var conn = new SqliteConnection($"Data Source={pandataDb};");
                conn.Open();

                // ✅ Remove setting only (no new file behavior)
                if (isDeleteLike)
                {
                    // Clearing removes both spellings in one statement, so readers that also check
                    // the older key find no sound either.
                    using var delCmd = conn.CreateCommand();
                    delCmd.CommandText = @"DELETE FROM Settings WHERE Key IN ($k1, $k2);";
                    delCmd.Parameters.AddWithValue("$k1", dbKey);
                    delCmd.Parameters.AddWithValue("$k2", legacyKey);
                    delCmd.ExecuteNonQuery();

                    return Ok(new { ok = true, deleted = true });
                }

                // Validate selected file exists under INSTALLER wwwroot/sounds (source assets)
                string installWwwSounds = pm.GetInstallationFolder("wwwroot/sounds");

                // The file must be in the installation sound folder, not a writable one; a name
                // found nowhere there gets 400 and nothing is written.
                string installFullPath = Path.Combine(installWwwSounds, file);
                if (!System.IO.File.Exists(installFullPath))
                    return BadRequest("Sound file not found in wwwroot/sounds: " + file);

                // Save filename into settings
                using (var setCmd = conn.CreateCommand())
                {
                    // ON CONFLICT(Key) needs a unique or primary key on Key, which the table
                    // GetSelectedDatabase creates has; a second save for the same action
                    // overwrites the value instead of adding a row.
                    setCmd.CommandText = @"
INSERT INTO Settings (Key, Value)
VALUES ($k, $v)
ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;";
                    setCmd.Parameters.AddWithValue("$k", dbKey);
                    setCmd.Parameters.AddWithValue("$v", file);
                    setCmd.ExecuteNonQuery();
                }

                // remove legacy key for consistency (optional but recommended)
                using (var delLegacy = conn.CreateCommand())
                {
                    // Runs after the upsert, so once both commands succeed only the dotted key
                    // holds this action's sound.
                    delLegacy.CommandText = @"DELETE FROM Settings WHERE Key = $k;";
                    delLegacy.Parameters.AddWithValue("$k", legacyKey);
                    delLegacy.ExecuteNonQuery();
                }
                // deleted false tells the caller a value was stored, as opposed to the clearing
                // reply above.
                return Ok(new { ok = true, deleted = false });
            }
            catch (Exception ex)
            {
                return StatusCode(500, "SaveSoundSetting failed: " + ex.Message);
            }
        }

        [HttpGet]
        public IActionResult GetSelectedDatabase()
        {
            try
            {
                // Returns the selected database's file name and the first CompanyName stored in
                // it, with nulls standing for no selection or an unreadable company.
                var pm = new PathManager();

                // ✅ Leave as-is: DB live working settings
                string libs = pm.GetWritableFolder("Libs");
                string pandataDb = Path.Combine(libs, "pandata.aidb");

                // A missing settings file counts as no selection and answers 200 with nulls,
                // whereas GetActionSounds answers 404 in the same case.
                if (!System.IO.File.Exists(pandataDb))
                    return Ok(new { dbPath = (string)null, company = (string)null });

                // ✅ Read settings key
                string selected = null;

                using (var conn = new SqliteConnection($"Data Source={pandataDb};"))
                {
                    conn.Open();

                    using (var checkCmd = conn.CreateCommand())
                    {
                        // Creating the table first lets the SELECT below run on a settings file
                        // that has never stored anything and get null instead of an error; the
                        // table has Key as primary key, which the upsert in SaveSoundSetting
                        // needs.
                        checkCmd.CommandText =
                            @"CREATE TABLE IF NOT EXISTS Settings (
    Key TEXT PRIMARY KEY,
    Value TEXT
);";
                        checkCmd.ExecuteNonQuery();
                    }

                    using var cmd = conn.CreateCommand();
                    cmd.CommandText =
                        @"SELECT Value FROM Settings WHERE Key = 'SelectedDatabase' LIMIT 1;";
                    // The 'as string' cast turns a missing row or a non-text value into null, and
                    // both are treated as no selection.
                    selected = cmd.ExecuteScalar() as string;
                }

                if (string.IsNullOrWhiteSpace(selected))
                    return Ok(new { dbPath = (string)null, company = (string)null });

                // Only the file name of the stored value is used, so a stored full path such as
                // 'C:\old\shop.aidb' is looked up as 'shop.aidb' in this machine's folders.
                selected = Path.GetFileName(selected);

                // ✅ Resolve DB location (Write first, then Install fallback)
                string dbPath = null;
                // The writable copy wins whenever it exists; the installation folder is tried only
                // when it does not.
                string dbFolderWrite = pm.GetWritableFolder("Databases");
                string writePath = Path.Combine(dbFolderWrite, selected);

                if (System.IO.File.Exists(writePath))
                {
                    dbPath = writePath;
                }
                else
                {
                    string dbFolderInstall = pm.GetInstallationFolder("Databases");
                    string installPath = Path.Combine(dbFolderInstall, selected);
                    if (System.IO.File.Exists(installPath))
                        dbPath = installPath;
                }

                // When neither folder has the file, the stored name is still returned, with a null
                // company.
                if (string.IsNullOrWhiteSpace(dbPath))
                    return Ok(new { dbPath = selected, company = (string)null });

                // Read CompanyName from the SELECTED database
                string company = null;

                // Reads the chosen database itself; a file with no Company table throws and the
                // action answers 500, and LIMIT 1 without ORDER BY takes whichever row SQLite
                // returns first.
                using (var conn = new SqliteConnection($"Data Source={dbPath};"))
                {
                    conn.Open();

                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = @"SELECT CompanyName FROM Company LIMIT 1;";
                    company = cmd.ExecuteScalar()?.ToString();
                }

                // dbPath carries the bare file name, not the resolved full path.
                return Ok(new
                {
                    dbPath = selected,
                    company = company
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Database query failed: " + ex.Message);
            }
        }
        [HttpGet]
        public IActionResult GetSounds()
        {
            try
            {
                // Lists the sounds a user may pick; the installation folder is the catalogue, and
                // a missing folder yields an empty JSON array instead of 500.
                var pm = new PathManager();

                // ✅ Installation defines the catalog of allowed built-in sounds
                string folder =
                    pm.GetInstallationFolder("wwwroot/sounds");

                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    // Return empty list instead of HTTP 500
                    return Ok(Array.Empty<string>());
                }
                // Only top-level files with one of six audio extensions survive, matched
                // case-insensitively and sorted by name; for example 'Beep.WAV' is kept while
                // 'beep.wav.gz' and 'notes.txt' are dropped.
                var sounds = Directory
                    .GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly) // hard: root only
                    .Select(f => Path.GetFileName(f))                       // filename only
                    .Where(n => !string.IsNullOrWhiteSpace(n))              // hard: skip bad
                    .Where(n => !n.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)) // hard: skip gz
                    .Where(n =>
                        n.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                        n.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
                        n.EndsWith(".aif", StringComparison.OrdinalIgnoreCase) ||
                        n.EndsWith(".aiff", StringComparison.OrdinalIgnoreCase) ||
                        n.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) ||
                        n.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(n => n)
                    .ToArray();

                return Ok(sounds);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "GetSounds failed: " + ex.Message);
            }
        }
        [HttpGet]
        public IActionResult GetActionSounds()
        {
            try
            {
                // Returns the chosen sound for save, delete and help in one object; each value is
                // '' when unset or when the named file is not in the installation sound folder.
                var pm = new PathManager();

                string libs = pm.GetWritableFolder("Libs");
                string pandataDb = Path.Combine(libs, "pandata.aidb");

                if (!System.IO.File.Exists(pandataDb))
                    return NotFound("Settings database (pandata.aidb) not found.");

                using (var conn = new SqliteConnection($"Data Source={pandataDb};"))
                {
                    conn.Open();

                    using var cmd = conn.CreateCommand();
                    // Both key spellings are fetched and matched case-insensitively below; when a
                    // slot has both, the row read last wins, and the query sets no row order.
                    cmd.CommandText = @"
SELECT Key, Value
FROM Settings
WHERE Key IN ('Sound.save','Sound.delete','Sound.help','Sound_save','Sound_delete','Sound_help');";

                    // Defaults of '' make an unset slot serialize as an empty string rather than
                    // null.
                    string saveVal = "";
                    string deleteVal = "";
                    string helpVal = "";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // NULL keys or values become '' so the comparisons and the file-name
                            // cut below never see null.
                            string k = r.IsDBNull(0) ? "" : r.GetString(0);
                            string v = r.IsDBNull(1) ? "" : r.GetString(1);

                            if (string.Equals(k, "Sound.save", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(k, "Sound_save", StringComparison.OrdinalIgnoreCase))
                            {
                                saveVal = v ?? "";
                            }
                            else if (string.Equals(k, "Sound.delete", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(k, "Sound_delete", StringComparison.OrdinalIgnoreCase))
                            {
                                deleteVal = v ?? "";
                            }
                            else if (string.Equals(k, "Sound.help", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(k, "Sound_help", StringComparison.OrdinalIgnoreCase))
                            {
                                helpVal = v ?? "";
                            }

                        }
                    }

                    // ✅ normalize to filename only
                    saveVal = string.IsNullOrWhiteSpace(saveVal) ? "" : Path.GetFileName(saveVal);
                    // Each value is cut to its file name, the same way SaveSoundSetting stores it;
                    // a blank or whitespace value becomes ''.
                    deleteVal = string.IsNullOrWhiteSpace(deleteVal) ? "" : Path.GetFileName(deleteVal);
                    helpVal = string.IsNullOrWhiteSpace(helpVal) ? "" : Path.GetFileName(helpVal);

                    // ✅ optional: validate it exists under installation wwwroot/sounds
                    string soundsFolder = pm.GetInstallationFolder("wwwroot/sounds");

                    // A setting naming a file the installation folder no longer has is reported as
                    // ''; the stored row itself is not changed.
                    if (!string.IsNullOrWhiteSpace(saveVal))
                    {
                        string full = Path.Combine(soundsFolder, saveVal);
                        if (!System.IO.File.Exists(full)) saveVal = "";
                    }

                    if (!string.IsNullOrWhiteSpace(deleteVal))
                    {
                        string full = Path.Combine(soundsFolder, deleteVal);
                        if (!System.IO.File.Exists(full)) deleteVal = "";
                    }

                    if (!string.IsNullOrWhiteSpace(helpVal))
                    {
                        string full = Path.Combine(soundsFolder, helpVal);
                        if (!System.IO.File.Exists(full)) helpVal = "";
                    }



                    // Property names save, delete and help are what the client reads; all three
                    // are always present.
                    return Ok(new { save = saveVal, delete = deleteVal, help = helpVal });

                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, "GetActionSounds failed: " + ex.Message);
            }
        }
        [HttpGet]
        public IActionResult GetActionSound(string zaction)
        {
            try
            {
                // Single-slot reader that never reports an error: a blank or unknown action, a
                // missing settings file, a missing sound file and any exception all give fileName
                // ''.
                if (string.IsNullOrWhiteSpace(zaction))
                    return Ok(new { fileName = "" });

                var pm = new PathManager();

                // ✅ WRITE root DB
                string libs = pm.GetWritableFolder("Libs");
                string pandataDb = Path.Combine(libs, "pandata.aidb");

                // ✅ If DB not there, return blank (don’t fallback to install)
                if (!System.IO.File.Exists(pandataDb))
                    return Ok(new { fileName = "" });

                string fileName = null;

                // The action is checked only after the settings-file check, so with no file even
                // an invalid action gets the same blank answer.
                zaction = zaction.Trim().ToLowerInvariant();
                if (zaction != "save" && zaction != "delete" && zaction != "help")
                    return Ok(new { fileName = "" });

                string key = $"Sound.{zaction}";
                string legacyKey = $"Sound_{zaction}";


                using (var conn = new SqliteConnection($"Data Source={pandataDb};"))
                {
                    conn.Open();

                    using var cmd = conn.CreateCommand();
                    // With both key spellings present, LIMIT 1 without ORDER BY returns whichever
                    // row SQLite yields first; after a SaveSoundSetting save only the dotted key
                    // remains, so there is one row to pick.
                    cmd.CommandText = @"
SELECT Value
FROM Settings
WHERE Key IN ($k1, $k2)
LIMIT 1;";
                    cmd.Parameters.AddWithValue("$k1", key);
                    cmd.Parameters.AddWithValue("$k2", legacyKey);

                    // ToString accepts non-text values too; a missing row leaves null, which
                    // becomes '' on the next step.
                    fileName = cmd.ExecuteScalar()?.ToString();
                }

                // normalize to filename only
                fileName = string.IsNullOrWhiteSpace(fileName) ? "" : Path.GetFileName(fileName);

                // optional: validate EXISTS in INSTALL root
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    // Same catalogue rule as the other readers: the name is returned only if the
                    // installation sound folder holds that file.
                    string installSounds =
                        pm.GetInstallationFolder("wwwroot/sounds");
                    string full = Path.Combine(installSounds, fileName);
                    if (!System.IO.File.Exists(full))
                        fileName = "";
                }

                return Ok(new { fileName = fileName ?? "" });
            }
            catch
            {
                return Ok(new { fileName = "" });
            }
        }


        [IgnoreAntiforgeryToken]
        [HttpPost]
        public IActionResult PlaySound([FromBody] SoundRequest request)
        {
            // Takes a bare key such as 'save', resolves it to '<key>.wav' in the installation
            // sound folder, and answers with that file's web path.
            if (string.IsNullOrWhiteSpace(request?.SoundKey))
                return BadRequest("SoundKey is missing.");

            // READ-ONLY system path
            string systemPath = GetSystemSoundPath(request.SoundKey);

            // A null path means the key resolved outside the folder or no such .wav exists; both
            // end in 400 'Sound not found.'.
            if (!string.IsNullOrEmpty(systemPath) && System.IO.File.Exists(systemPath))
            {
                var pm = new PathManager();
                // Prepare WRITE target
                string webRoot =
                    pm.GetInstallationFolder("wwwroot/sounds");
                string fileName = Path.GetFileName(systemPath);
                string devicePath = Path.Combine(webRoot, fileName);

                try
                {
                    if (!Directory.Exists(webRoot))
                        Directory.CreateDirectory(webRoot);

                    if (!System.IO.File.Exists(devicePath))
                        System.IO.File.Copy(systemPath, devicePath);

                    // The URL mirrors the file's place under wwwroot, which ASP.NET Core static
                    // files serve from the site root, so 'save.wav' is fetched as
                    // /sounds/save.wav.
                    string relativeWebPath = "/sounds/" + fileName;
                    return Json(new { url = relativeWebPath });
                }
                catch (Exception)
                {
                    // Any IO failure while creating the folder or copying becomes 400 with a fixed
                    // message; the exception text is not returned.
                    return BadRequest("Failed to prepare sound for playback.");
                }
            }

            return BadRequest("Sound not found.");
        }

        /// <summary>
        /// Builds '&lt;key&gt;.wav' under the installation sound folder and returns its full path
        /// only when that path stays inside the folder and the file exists; otherwise null.
        /// </summary>
        private string GetSystemSoundPath(string soundEventKey)
        {
            if (string.IsNullOrWhiteSpace(soundEventKey)) return null;

            var pm = new PathManager();

            // Installer-shipped locked bank
            string soundsFolder = pm.GetInstallationFolder("wwwroot/sounds");

            string file = soundEventKey + ".wav";

            string baseFull = Path.GetFullPath(soundsFolder);
            // The trailing separator stops a sibling folder such as 'sounds2' from passing the
            // StartsWith test against 'sounds'.
            string basePrefix = baseFull.EndsWith(Path.DirectorySeparatorChar)
                ? baseFull
                : baseFull + Path.DirectorySeparatorChar;

            // GetFullPath collapses '..' segments, so key '../x' resolves above the folder, fails
            // the prefix test and yields null, while key 'save' becomes '<folder>/save.wav'.
            string fullPath = Path.GetFullPath(Path.Combine(baseFull, file));
            if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                return null;

            return System.IO.File.Exists(fullPath) ? fullPath : null;
        }




        /// <summary>
        /// Headers forbid any caching, so the error page is fetched fresh on each request.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.ResponseCache(
             Duration = 0,
             Location = Microsoft.AspNetCore.Mvc.ResponseCacheLocation.None,
             NoStore = true
         )]
        public IActionResult Error()
        {
            return View();
        }

        [IgnoreAntiforgeryToken]
        [HttpPost]
        public async Task<IActionResult> TestOllamaVoice2Sql([FromBody] Voice2SqlDemoRequest request)
        {
            // A second URL for the same self-test; the reply is exactly what TestQwenReportModel
            // returns.
            return await TestQwenReportModel(request);
        }
        [IgnoreAntiforgeryToken]
        [HttpPost]
        public async Task<IActionResult> TestQwenReportModel([FromBody] Voice2SqlDemoRequest request)
        {
            // Every reply is JSON carrying the stage flags serverRunning, modelFound,
            // voice2SqlReady and sqlExecuted; each failure returns early with the flags of the
            // stages already passed set to true.
            var pm = new PathManager();

            string ollamaExe = ResolveOllamaExePath(pm);

            // The exact tag is preferred by the match below, which also accepts longer tags and
            // any tag of the same model family.
            const string expectedModel = "qwen2.5-coder:3b";

            string voiceText = (request?.VoiceText ?? "").Trim();

            // A blank request falls back to a sentence that exercises every business rule in the
            // prompt and every column of the demo data.
            if (string.IsNullOrWhiteSpace(voiceText))
            {
                voiceText =
                    "Show total revenue by region for active customers only, sorted descending by revenue.";
            }

            // The error reply shows both the expected location under the installation folder and
            // the path actually resolved, so the two can be compared.
            if (string.IsNullOrWhiteSpace(ollamaExe) || !System.IO.File.Exists(ollamaExe))
            {
                return Json(new
                {
                    success = false,
                    serverRunning = false,
                    modelFound = false,
                    voice2SqlReady = false,
                    sqlExecuted = false,
                    voiceText = voiceText,
                    errorMessage = "Ollama executable was not found.",
                    expectedOllamaExePaths = Path.Combine(pm.GetInstallationFolder("Ollama"), pm.GetOllamaExecutableFileName()),
                    ResolvedOllamaExePath = ollamaExe
                });
            }

            // Check the local API first, cold-start Ollama on demand
            var tags = await GetFirstSuccessfulOllamaGetAsync(
                    pm.GetOllamaTagsApiUrls(), 5);

            // Each probe tries every tags URL in turn with a 5-second timeout and stops at the
            // first 2xx answer.
            bool serverRunning = tags.Success;

            if (!serverRunning)
            {
                // The server is launched without waiting on it; readiness is judged only by the
                // polling that follows.
                StartOllamaHidden(pm, ollamaExe);

                // Up to 80 rounds of a 500 ms pause followed by a probe: at least 40 seconds of
                // waiting before giving up, plus up to 5 seconds per URL per round when nothing
                // answers.
                for (int i = 0; i < 80; i++)
                {
                    await System.Threading.Tasks.Task.Delay(500);

                    tags = await GetFirstSuccessfulOllamaGetAsync(
                        pm.GetOllamaTagsApiUrls(), 5);

                    if (tags.Success)
                    {
                        serverRunning = true;
                        break;
                    }
                }
            }

            if (!serverRunning)
            {
                // Diagnostics come from the last probe, which is the last URL tried in the last
                // round.
                return Json(new
                {
                    success = false,
                    serverRunning = false,
                    modelFound = false,
                    voice2SqlReady = false,
                    sqlExecuted = false,

                    voiceText = voiceText,

                    errorMessage = "Ollama executable was found, but the local API did not answer.",

                    ResolvedOllamaExePath = ollamaExe,
                    expectedModel = expectedModel,
                    ResolveOllamaTagsApiUrls = pm.GetOllamaTagsApiUrls(),

                    checkedTagsUrl = tags.Url,
                    statusCode = tags.StatusCode,
                    detail = tags.ErrorMessage,
                    responseText = tags.ResponseText
                });
            }

            // Parse installed model list
            var installedModels = new List<string>();

            try
            {
                // The tags reply must be an object with a 'models' array whose entries carry
                // 'name'; entries with no name or a blank one are skipped, and a non-JSON body or
                // a non-string name lands in the catch.
                using var doc = JsonDocument.Parse(tags.ResponseText);

                if (doc.RootElement.TryGetProperty("models", out var models) &&
                    models.ValueKind == JsonValueKind.Array)
                {
                    foreach (var modelElement in models.EnumerateArray())
                    {
                        if (modelElement.TryGetProperty("name", out var nameElement))
                        {
                            string modelName = nameElement.GetString();

                            if (!string.IsNullOrWhiteSpace(modelName))
                            {
                                installedModels.Add(modelName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    success = false,
                    serverRunning = true,
                    modelFound = false,
                    voice2SqlReady = false,
                    sqlExecuted = false,

                    voiceText = voiceText,

                    errorMessage = "Ollama answered, but the model list could not be parsed.",
                    detail = ex.Message,
                    responseText = tags.ResponseText
                });
            }

            // Takes the first installed name, in list order, that equals the expected tag, starts
            // with it, or contains the family name; a tag with a suffix after the expected one
            // matches by prefix, and another size of the same family matches by containment.
            string installedModel = installedModels.FirstOrDefault(x =>
                x.Equals(expectedModel, StringComparison.OrdinalIgnoreCase) ||
                x.StartsWith(expectedModel, StringComparison.OrdinalIgnoreCase) ||
                x.Contains("qwen2.5-coder", StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrWhiteSpace(installedModel))
            {
                // The reply includes the exact pull command for the expected tag.
                return Json(new
                {
                    success = false,
                    serverRunning = true,
                    modelFound = false,
                    voice2SqlReady = false,
                    sqlExecuted = false,

                    voiceText = voiceText,

                    errorMessage = "Ollama is running, but the required Voice2SQL model was not found.",
                    InstalledModels = installedModels,
                    expectedModel = expectedModel,
                    pullCommand = $"Run: ollama pull {expectedModel}"
                });
            }

            // Actual Voice2SQL model generation task
            var generatePayload = new
            {
                model = installedModel,
                stream = false,
                options = new
                {
                    temperature = 0,
                    num_predict = 300
                },
                prompt =
    "You are the PeltaVel Voice2SQL report generator.\r\n\r\n" +

"Convert the user's spoken report request into SQL.\r\n\r\n" +

"Return ONLY one valid SQLite SELECT statement.\r\n" +
"Do not return markdown.\r\n" +
"Do not return explanations.\r\n" +
"Do not return code blocks.\r\n" +
"Do not use SELECT *.\r\n\r\n" +

"Database provider: SQLite.\r\n\r\n" +

"Tables:\r\n" +

"Customers(\r\n" +
"    CustomerId INTEGER,\r\n" +
"    FirstName TEXT,\r\n" +
"    LastName TEXT,\r\n" +
"    Region TEXT,\r\n" +
"    Status TEXT\r\n" +
")\r\n\r\n" +

"Invoices(\r\n" +
"    InvoiceId INTEGER,\r\n" +
"    CustomerId INTEGER,\r\n" +
"    Total NUMERIC,\r\n" +
"    InvoiceDate TEXT\r\n" +
")\r\n\r\n" +

"Spoken user request:\r\n" +
voiceText + "\r\n\r\n" +

"Important business rules:\r\n" +
"- Join Customers to Invoices using CustomerId.\r\n" +
"- If the user asks for active customers, filter Customers.Status = 'Active'.\r\n" +
"- If the user asks for revenue, use SUM(Invoices.Total).\r\n" +
"- If grouping is needed, use GROUP BY.\r\n" +
"- If sorted descending is requested, use ORDER BY ... DESC.\r\n\r\n" +

"Return only the SQL query."
            };

            // stream false makes the generate API answer with one JSON object whose 'response'
            // field holds the whole text, temperature 0 keeps answers repeatable, and num_predict
            // caps output at 300 tokens. The prompt's table list must stay in step with the schema
            // built in ExecuteGeneratedSqlAgainstVoiceDemoDatabase.
            string payloadJson = JsonSerializer.Serialize(generatePayload);

            // Generation goes to the same server that answered the successful tags probe, derived
            // from that probe's URL.
            string generateUrl = GetOllamaGenerateApiUrlFromTagsApiUrl(tags.Url);

            // Allows 180 seconds, against 5 for each tags probe.
            var generateResult = await PostOllamaJsonAsync(
                generateUrl, payloadJson, 180);

            if (!generateResult.Success)
            {
                return Json(new
                {
                    success = false,
                    serverRunning = true,
                    modelFound = true,
                    voice2SqlReady = false,
                    sqlExecuted = false,

                    voiceText = voiceText,

                    errorMessage = "Voice2SQL generation request failed.",

                    Model = installedModel,
                    statusCode = generateResult.StatusCode,
                    detail = generateResult.ErrorMessage,
                    responseText = generateResult.ResponseText,
                    url = generateResult.Url
                });
            }

            string generatedSql = "";

            // A non-JSON body is taken as the SQL text itself, while a JSON body with no
            // 'response' field leaves ''.
            try
            {
                using var doc = JsonDocument.Parse(generateResult.ResponseText);

                if (doc.RootElement.TryGetProperty("response", out var responseElement))
                {
                    generatedSql = responseElement.GetString() ?? "";
                }
            }
            catch
            {
                // If parsing fails, keep raw response text
                generatedSql = generateResult.ResponseText;
            }
            // Clean model output
            generatedSql = CleanGeneratedSql(generatedSql);

            // Execute generated SQL against local demo report database
            var SqlDemoExecutionResult = ExecuteGeneratedSqlAgainstVoiceDemoDatabase(generatedSql);

            // Validate generated report SQL
            bool hasSelect = generatedSql.Contains("SELECT", StringComparison.OrdinalIgnoreCase);
            // The checks are substring tests on the SQL text, not parsing: hasRevenueOrTotal, for
            // instance, is true for any text containing SUM or Total.
            bool hasJoin = generatedSql.Contains("JOIN", StringComparison.OrdinalIgnoreCase);
            bool hasRegion = generatedSql.Contains("Region", StringComparison.OrdinalIgnoreCase);
            bool hasRevenueOrTotal =
                generatedSql.Contains("SUM", StringComparison.OrdinalIgnoreCase) ||
                generatedSql.Contains("Total", StringComparison.OrdinalIgnoreCase);
            bool hasGroupBy = generatedSql.Contains("GROUP BY", StringComparison.OrdinalIgnoreCase);
            bool hasOrderBy = generatedSql.Contains("ORDER BY", StringComparison.OrdinalIgnoreCase);
            bool noSelectStar = !generatedSql.Contains("SELECT *", StringComparison.OrdinalIgnoreCase);

            // hasOrderBy is reported under checks but is not needed for success; success also
            // requires the SQL to run and return at least one row. With the default request the
            // seed data gives West 4300.25, East 2000.50 and South 950.75, the inactive East
            // customer's 5000.00 being left out.
            bool success =
                hasSelect &&
                hasJoin &&
                hasRegion &&
                hasRevenueOrTotal &&
                hasGroupBy &&
                noSelectStar &&
                SqlDemoExecutionResult.Success &&
                SqlDemoExecutionResult.Rows.Count > 0;

            // The echoed request is named inputVoiceText in this reply but voiceText in the early
            // failure replies.
            return Json(new
            {
                success = success,
                serverRunning = true,
                modelFound = true,
                voice2SqlReady = success,
                sqlExecuted = SqlDemoExecutionResult.Success,

                inputVoiceText = voiceText,

                Model = installedModel,

                generatedSql = generatedSql,

                rows = SqlDemoExecutionResult.Rows,
                SqlExecutionError = SqlDemoExecutionResult.ErrorMessage,

                checks = new
                {
                    hasSelect,
                    hasJoin,
                    hasRegion,
                    hasRevenueOrTotal,
                    hasGroupBy,
                    hasOrderBy,
                    noSelectStar,
                    SqlExecutedSuccessfully = SqlDemoExecutionResult.Success,
                    returnedRows = SqlDemoExecutionResult.Rows.Count
                },

                detail = success
                    ? "Voice2SQL demo passed. Speech was converted to SQL, and the generated SQL executed against demo report data."
                    : "Voice2SQL ran, but the generated SQL did not pass the full PeltaVel demo validation."
            });
        }


        private string ResolveOllamaExePath()
        {
            // Overload that builds its own PathManager before resolving.
            var pm = new PathManager();
            return ResolveOllamaExePath(pm);
        }
        /// <summary>
        /// The path is returned as PathManager gives it; callers check whether the file exists.
        /// </summary>
        private string ResolveOllamaExePath(PathManager pm)
        {
            // PathManager is the single source of truth for:
            // install root + ollama-dir aliases on all platforms
            return pm.GetOllamaExePath();
        }

        /// <summary>
        /// Starts 'serve' with no window; the environment set here applies only to the child
        /// process, not to this app.
        /// </summary>
        private void StartOllamaHidden(PathManager pm, string ollamaExe)
        {
            // The executable's own folder: it may be the writable Ollama folder, and the
            // installation one may not exist.
            string ollamaFolder =
                Path.GetDirectoryName(ollamaExe);

            // The models folder is writable and created if missing, and OLLAMA_MODELS points the
            // server at it.
            string modelsFolder =
                pm.GetWritableFolder(Path.Combine("Ollama", "Models"));

            if (!System.IO.Directory.Exists(modelsFolder))
            {
                System.IO.Directory.CreateDirectory(modelsFolder);
            }

            // UseShellExecute must be false for the Environment entries below to take effect;
            // Process.Start refuses environment settings otherwise.
            var psi = new ProcessStartInfo
            {
                FileName = ollamaExe,
                Arguments = "serve",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = ollamaFolder
            };

            // The listen address has to be one the tags URLs from PathManager reach, or the
            // polling in TestQwenReportModel never succeeds.
            psi.Environment["OLLAMA_HOST"] =
                pm.GetOllamaHostValue();

            psi.Environment["OLLAMA_MODELS"] =
                modelsFolder;

            string existingPath =
                Environment.GetEnvironmentVariable("PATH") ?? "";

            var pathParts =
                new System.Collections.Generic.List<string>();

            // Only folders that exist are added, in PathManager's order, and they come before the
            // inherited PATH so they are searched first; folders A and B with PATH P give 'A;B;P'
            // on Windows, where the separator is ';'.
            foreach (var folder in pm.GetOllamaProcessPathFolders())
            {
                if (!string.IsNullOrWhiteSpace(folder) &&
                    System.IO.Directory.Exists(folder))
                {
                    pathParts.Add(folder);
                }
            }

            if (!string.IsNullOrWhiteSpace(existingPath))
            {
                pathParts.Add(existingPath);
            }

            psi.Environment["PATH"] =
                string.Join(
                    System.IO.Path.PathSeparator,
                    pathParts
                );

            // The returned Process is neither kept nor waited on.
            Process.Start(psi);
        }
        /// <summary>
        /// Tries the URLs one after another and returns the first success; otherwise the last
        /// failure, or a preset failure when the list is empty. Worst case the wait is the URL
        /// count times timeoutSeconds.
        /// </summary>
        private async System.Threading.Tasks.Task<OllamaHttpResult> GetFirstSuccessfulOllamaGetAsync(
                                            System.Collections.Generic.IReadOnlyList<string> urls,
                                            int timeoutSeconds)
        {
            OllamaHttpResult lastResult = new OllamaHttpResult
            {
                Success = false,
                ErrorMessage = "No Ollama API URLs were available."
            };

            foreach (string url in urls)
            {
                lastResult = await GetOllamaTextAsync(url, timeoutSeconds);

                if (lastResult.Success)
                    return lastResult;
            }

            return lastResult;
        }
        private async System.Threading.Tasks.Task<OllamaHttpResult> GetOllamaTextAsync(
            string url,
            int timeoutSeconds)
        {
            // Url is set before the request so a failure still reports which address was tried.
            var result = new OllamaHttpResult
            {
                Url = url
            };

            try
            {
                // UseProxy false sends requests straight to the local server past any system
                // proxy; a fresh handler and client are made per call and disposed at the end.
                using var handler = new System.Net.Http.HttpClientHandler
                {
                    UseProxy = false
                };
                using var http = new System.Net.Http.HttpClient(handler);
                http.Timeout = System.TimeSpan.FromSeconds(timeoutSeconds);

                using var response = await http.GetAsync(url);
                // The body is read even for non-2xx answers, so error text reaches the caller in
                // ResponseText.
                string responseText = await response.Content.ReadAsStringAsync();

                result.StatusCode = (int)response.StatusCode;
                result.ResponseText = responseText;

                result.Success = response.IsSuccessStatusCode;

                if (!result.Success)
                    result.ErrorMessage = $"HTTP {(int)response.StatusCode}";

                return result;
            }
            catch (System.Exception ex)
            {
                // Timeouts and connection failures land here; StatusCode stays 0 because no
                // response arrived.
                result.Success = false;
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Same contract as GetOllamaTextAsync, but posts the JSON string as UTF-8
        /// application/json.
        /// </summary>
        private async System.Threading.Tasks.Task<OllamaHttpResult> PostOllamaJsonAsync(
            string url,
            string json,
            int timeoutSeconds)
        {
            var result = new OllamaHttpResult
            {
                Url = url
            };

            try
            {
                using var handler = new System.Net.Http.HttpClientHandler
                {
                    UseProxy = false
                };
                using var http = new System.Net.Http.HttpClient(handler);
                http.Timeout = System.TimeSpan.FromSeconds(timeoutSeconds);

                using var content = new System.Net.Http.StringContent(
                    json,
                    System.Text.Encoding.UTF8,
                    "application/json");

                using var response = await http.PostAsync(url, content);

                string responseText = await response.Content.ReadAsStringAsync();

                result.StatusCode = (int)response.StatusCode;
                result.ResponseText = responseText;

                result.Success = response.IsSuccessStatusCode;

                if (!result.Success)
                    result.ErrorMessage = $"HTTP {(int)response.StatusCode}";

                return result;
            }
            catch (System.Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
                return result;
            }
        }
        /// <summary>
        /// A URL ending in '/api/tags' loses that suffix and any trailing slash, then gets
        /// '/api/generate', so 'base/api/tags' becomes 'base/api/generate'; any other non-blank URL
        /// just gets '/api/generate' appended.
        /// </summary>
        private string GetOllamaGenerateApiUrlFromTagsApiUrl(string tagsApiUrl)
        {
            if (!string.IsNullOrWhiteSpace(tagsApiUrl))
            {
                string trimmed = tagsApiUrl.Trim();

                if (trimmed.EndsWith("/api/tags", StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed
                        .Substring(0, trimmed.Length - "/api/tags".Length)
                        .TrimEnd('/') + "/api/generate";
                }

                return trimmed.TrimEnd('/') + "/api/generate";
            }

            // With no tags URL, the first base URL from PathManager is used; an empty list throws
            // InvalidOperationException.
            var pm = new PathManager();

            var baseUrls = pm.GetOllamaApiBaseUrls();

            if (baseUrls.Count > 0)
            {
                return baseUrls[0].TrimEnd('/') + "/api/generate";
            }

            throw new InvalidOperationException(
                "No Ollama API base URL was available from PathManager.");
        }
        private string CleanGeneratedSql(string generatedSql)
        {
            // Strips code fences, drops text before the first SELECT and after the first
            // semicolon; ' Here: ```sql SELECT a FROM t; extra```' becomes 'SELECT a FROM t;'.
            if (string.IsNullOrWhiteSpace(generatedSql))
                return "";

            string sql = generatedSql.Trim();

            sql = sql.Replace("```sql", "", StringComparison.OrdinalIgnoreCase);
            sql = sql.Replace("```", "", StringComparison.OrdinalIgnoreCase);
            sql = sql.Trim();

            int startIndex = sql.IndexOf("SELECT", StringComparison.OrdinalIgnoreCase);

            // Greater than zero, not at least zero: text already starting with SELECT is left as
            // is, and text without SELECT keeps its whole content.
            if (startIndex > 0)
            {
                sql = sql.Substring(startIndex).Trim();
            }

            // Everything after the first semicolon is dropped, so at most one statement reaches
            // execution.
            int semicolonIndex = sql.IndexOf(';');

            if (semicolonIndex >= 0)
            {
                sql = sql.Substring(0, semicolonIndex + 1).Trim();
            }

            return sql.Trim();
        }
        /// <summary>
        /// Cleaning again gives the same text as the first pass, so output cleaned by the caller
        /// passes through unchanged.
        /// </summary>
        private SqlDemoExecutionResult ExecuteGeneratedSqlAgainstVoiceDemoDatabase(string generatedSql)
        {
            var result = new SqlDemoExecutionResult();

            try
            {
                string sql = CleanGeneratedSql(generatedSql);

                if (string.IsNullOrWhiteSpace(sql))
                {
                    result.Success = false;
                    result.ErrorMessage = "Generated SQL was empty.";
                    return result;
                }

                // Only text beginning with SELECT is run, so a query opening with WITH is rejected
                // here too.
                if (!sql.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                {
                    result.Success = false;
                    result.ErrorMessage = "Generated SQL was rejected because it does not start with SELECT.";
                    return result;
                }

                // Smoke-test safety guard: never allow write/schema commands.
                string upper = " " + sql.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").ToUpperInvariant() + " ";

                // Line breaks and tabs become spaces and the text is padded with one space on each
                // side, so each keyword is matched as a whole word, even at the very start or end;
                // a column such as 'UPDATED_AT' does not match ' UPDATE '.
                if (upper.Contains(" INSERT ") ||
                    upper.Contains(" UPDATE ") ||
                    upper.Contains(" DELETE ") ||
                    upper.Contains(" DROP ") ||
                    upper.Contains(" ALTER ") ||
                    upper.Contains(" CREATE ") ||
                    upper.Contains(" ATTACH ") ||
                    upper.Contains(" DETACH ") ||
                    upper.Contains(" PRAGMA "))
                {
                    result.Success = false;
                    result.ErrorMessage = "Generated SQL was rejected because it contains a non-SELECT command.";
                    return result;
                }

                // A fresh in-memory database lives only as long as this connection, so every call
                // starts from the same seed and nothing is kept afterwards.
                using var conn = new SqliteConnection("Data Source=:memory:");
                conn.Open();

                using (var setupCmd = conn.CreateCommand())
                {
                    // The schema mirrors the prompt's table list; the seed has five customers, one
                    // inactive, and seven invoices spread over three regions, which is what the
                    // default request's filter and grouping exercise.
                    setupCmd.CommandText = @"
CREATE TABLE Customers (
    CustomerId INTEGER PRIMARY KEY,
    FirstName TEXT,
    LastName TEXT,
    Region TEXT,
    Status TEXT
);

CREATE TABLE Invoices (
    InvoiceId INTEGER PRIMARY KEY,
    CustomerId INTEGER,
    Total NUMERIC,
    InvoiceDate TEXT
);

INSERT INTO Customers (CustomerId, FirstName, LastName, Region, Status) VALUES
(1, 'John', 'Smith', 'East', 'Active'),
(2, 'Mary', 'Jones', 'West', 'Active'),
(3, 'Robert', 'Miller', 'East', 'Inactive'),
(4, 'Linda', 'Garcia', 'South', 'Active'),
(5, 'James', 'Wilson', 'West', 'Active');

INSERT INTO Invoices (InvoiceId, CustomerId, Total, InvoiceDate) VALUES
(101, 1, 1200.50, '2026-01-15'),
(102, 1, 800.00, '2026-02-20'),
(103, 2, 2300.25, '2026-03-10'),
(104, 3, 5000.00, '2026-03-15'),
(105, 4, 950.75, '2026-04-01'),
(106, 5, 1600.00, '2026-04-20'),
(107, 5, 400.00, '2026-04-28');
";
                    setupCmd.ExecuteNonQuery();
                }

                using var cmd = conn.CreateCommand();
                // The cleaned text runs exactly as generated; SQLite errors such as bad syntax or
                // unknown columns end in the catch with their message.
                cmd.CommandText = sql;

                using var reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    // Each row becomes a dictionary keyed by column name; duplicate column names
                    // keep the last value, and SQL NULL becomes null.
                    var row = new Dictionary<string, object>();

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string columnName = reader.GetName(i);
                        object value = reader.IsDBNull(i) ? null : reader.GetValue(i);

                        row[columnName] = value;
                    }

                    result.Rows.Add(row);
                }

                result.Success = true;
                return result;
            }
            catch (Exception ex)
            {
                // The exception text is reported as SqlExecutionError while the overall self-test
                // reply is still returned.
                result.Success = false;
                result.ErrorMessage = ex.Message;
                return result;
            }
        }
        /// <summary>
        /// Bound from the JSON body; action is save, delete or help, and file is a bare name, or
        /// blank, 'NONE' or 'NO SOUND' to clear that slot.
        /// </summary>
        public class SaveSoundSettingRequest
        {
            public string action { get; set; }
            public string file { get; set; }   // filename only
        }
        /// <summary>
        /// SoundKey is the name without '.wav'; GetSystemSoundPath appends the extension.
        /// </summary>
        public class SoundRequest
        {
            public string SoundKey { get; set; } = string.Empty;
        }
        public class AuthorizeRequest
        {
            public string Email { get; set; }
        }
        /// <summary>
        /// A blank VoiceText makes the self-test use its built-in sample sentence.
        /// </summary>
        public class Voice2SqlDemoRequest
        {
            public string VoiceText { get; set; }
        }
        /// <summary>
        /// Strings default to '' so they serialize as empty rather than null, and StatusCode stays
        /// 0 when no HTTP response arrived.
        /// </summary>
        private sealed class OllamaHttpResult
        {
            public bool Success { get; set; }
            public int StatusCode { get; set; }
            public string Url { get; set; } = "";
            public string ResponseText { get; set; } = "";
            public string ErrorMessage { get; set; } = "";
        }
        /// <summary>
        /// Rows starts as an empty list so Rows.Count can be read on every failure path.
        /// </summary>
        private sealed class SqlDemoExecutionResult
        {
            public bool Success { get; set; }
            public string ErrorMessage { get; set; } = "";
            public List<Dictionary<string, object>> Rows { get; set; } = new List<Dictionary<string, object>>();
        }
    }
}
