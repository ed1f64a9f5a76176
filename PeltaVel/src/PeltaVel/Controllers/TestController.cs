/*
 * Collects a name for a new group of reports, rejects blank names and names already present in the
 * SavedReports table, and passes a valid name on to the Reports page by redirect. The POST action
 * and the JSON check share ReportsNameExists, and each initializes the saved-reports database
 * before querying it. Names are trimmed first and compared case-insensitively, so " Sales " and
 * "sales" count as the same name.
 */
using PeltaVel.DataAccess;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;

namespace PeltaVel.Controllers
{
    public class TestController : Controller
    {
        private readonly AppDatabaseInitializer _appDatabaseInitializer;

        public TestController(AppDatabaseInitializer appDatabaseInitializer)
        {
            _appDatabaseInitializer = appDatabaseInitializer;
        }

        [HttpGet]
        public IActionResult Index()
        {
            // After redirect from Reports page, show back the typed value.
            ViewBag.ReportsName = TempData["ReportsName"]?.ToString() ?? string.Empty;
            // Both values default to empty, so a first visit renders an empty box with no error.
            ViewBag.ReportsNameError = TempData["ReportsNameError"]?.ToString() ?? string.Empty;

            return View();
        }

        [HttpPost]
        public IActionResult Index(string groupName)
        {
            string normalized = (groupName ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(normalized))
            {
                ViewBag.ReportsName = string.Empty;
                ViewBag.ReportsNameError = "Please enter a name for this group of reports.";
                // Returning View() rather than redirecting keeps the error in ViewBag for this one
                // render.
                return View();
            }

            // Runs before ReportsNameExists so the saved-reports database is set up before it is
            // opened.
            _appDatabaseInitializer.InitializeSavedReportsDatabase();

            if (ReportsNameExists(normalized))
            {
                ViewBag.ReportsName = normalized;
                ViewBag.ReportsNameError = "That Reports Name already exists. Please enter a different name.";
                return View();
            }

            // The name travels across the redirect both in TempData and as the groupName route
            // value.
            TempData["ReportsName"] = normalized;
            return RedirectToAction("Index", "Reports", new { groupName = normalized });
        }

        /// <summary>
        /// Lets the page check a name without submitting the form; ok is false only for a blank
        /// name, and exists carries the duplicate check result.
        /// </summary>
        [HttpGet]
        public IActionResult CheckReportsName(string groupName)
        {
            string normalized = (groupName ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(normalized))
            {
                return Json(new
                {
                    ok = false,
                    exists = false,
                    error = "Reports Name is required."
                });
            }

            _appDatabaseInitializer.InitializeSavedReportsDatabase();

            bool exists = ReportsNameExists(normalized);

            return Json(new
            {
                ok = true,
                exists,
                error = exists ? "That Reports Name already exists." : "That Reports Name is available."
            });
        }

        private bool ReportsNameExists(string groupName)
        {
            string dbPath = _appDatabaseInitializer.GetSavedReportsDatabasePath();

            using var conn = new SqliteConnection($"Data Source={dbPath}");
            conn.Open();

            using var cmd = conn.CreateCommand();
            // lower() on both sides makes the match case-insensitive; SQLite's built-in lower
            // folds only ASCII letters.
            cmd.CommandText = @"
                SELECT COUNT(1)
                FROM SavedReports
                WHERE lower(GroupName) = lower(@GroupName);";
            cmd.Parameters.AddWithValue("@GroupName", groupName);

            // COUNT always returns one row, read as a 64-bit integer; any count above zero means
            // the name is taken.
            long count = (long)(cmd.ExecuteScalar() ?? 0L);
            return count > 0;
        }
    }
}
