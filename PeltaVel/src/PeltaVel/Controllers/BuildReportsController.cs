/*
 * Lets a user choose a unique name for a new group of reports, and pages through saved group names
 * and the reports in one group, all read from a SQLite SavedReports table. Each action that
 * queries the table first calls InitializeSavedReportsDatabase, then opens its own connection from
 * GetSavedReportsDatabasePath. Names are trimmed and compared with lower() on both sides, so "
 * Sales " and "sales" count as the same name. POST Index either re-renders with an error or stores
 * the name in TempData and redirects to the Reports controller. The paged endpoints clamp their
 * inputs through shared helpers and return JSON with totals and navigation flags.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using PeltaVel.DataAccess;

namespace PeltaVel.Controllers;

public class BuildReportsController : Controller
{
    /// <summary>
    /// Supplies both database preparation and the file path every query connects to.
    /// </summary>
    private readonly AppDatabaseInitializer _appDatabaseInitializer;

    public BuildReportsController(AppDatabaseInitializer appDatabaseInitializer)
    {
        _appDatabaseInitializer = appDatabaseInitializer;
    }

    [HttpGet]
    public IActionResult Index()
    {
        // A missing TempData entry becomes an empty string, so the view never receives null.
        ViewBag.ReportsName = TempData["ReportsName"]?.ToString() ?? string.Empty;
        ViewBag.ReportsNameError = TempData["ReportsNameError"]?.ToString() ?? string.Empty;

        return View();
    }

    [HttpPost]
    public IActionResult Index(string groupName)
    {
        // Null becomes empty and outer whitespace is dropped, so "  Q1  " is checked and stored as
        // "Q1".
        string normalizedGroupName = (groupName ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(normalizedGroupName))
        {
            ViewBag.ReportsName = string.Empty;
            ViewBag.ReportsNameError = "Please enter a name for this group of reports.";
            return View();
        }

        // Runs before the lookup so SavedReports is prepared before ReportsNameExists queries it.
        _appDatabaseInitializer.InitializeSavedReportsDatabase();

        bool nameExists = ReportsNameExists(normalizedGroupName);

        if (nameExists)
        {
            // Echoes the trimmed name so the form shows the value that was actually checked.
            ViewBag.ReportsName = normalizedGroupName;
            ViewBag.ReportsNameError = "That Reports Name already exists. Please enter a different name.";
            return View();
        }

        // Kept in TempData as well as in the route values, so the name survives the redirect.
        TempData["ReportsName"] = normalizedGroupName;

        return RedirectToAction("Index", "Reports", new { groupName = normalizedGroupName });
    }

    /// <summary>
    /// JSON version of the POST check for use while typing: success is false only for a blank name,
    /// and exists tells whether it is taken.
    /// </summary>
    [HttpGet]
    public IActionResult CheckReportsName(string groupName)
    {
        string normalizedGroupName = (groupName ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(normalizedGroupName))
        {
            return Json(new
            {
                success = false,
                exists = false,
                message = "Reports Name is required."
            });
        }

        _appDatabaseInitializer.InitializeSavedReportsDatabase();

        bool nameExists = ReportsNameExists(normalizedGroupName);

        return Json(new
        {
            success = true,
            exists = nameExists,
            message = nameExists ? "That Reports Name already exists." : "That Reports Name is available."
        });
    }

    [HttpGet]
    public IActionResult GetSavedReportGroupsPage(int page = 1, int pageSize = 50)
    {
        _appDatabaseInitializer.InitializeSavedReportsDatabase();

        // Clamps page and size before computing the offset; for example page 3 with size 20 gives
        // offset 40, so rows 41 to 60 are returned.
        int normalizedPage = NormalizePage(page);
        int normalizedPageSize = NormalizePageSize(pageSize);
        int offset = (normalizedPage - 1) * normalizedPageSize;

        string savedReportsDatabasePath = _appDatabaseInitializer.GetSavedReportsDatabasePath();
        string connectionString = "Data Source=" + savedReportsDatabasePath;

        using var connection = new SqliteConnection(connectionString);
        connection.Open();

        long totalRecords = 0;

        using (var countCommand = connection.CreateCommand())
        {
            // Counts distinct names with the same null and blank filter as the page query, so the
            // total matches the rows paging can reach.
            countCommand.CommandText = @"
                    SELECT COUNT(1)
                    FROM
                    (
                        SELECT DISTINCT GroupName
                        FROM SavedReports
                        WHERE GroupName IS NOT NULL
                          AND trim(GroupName) <> ''
                    ) AS SavedGroupNames;";

            // SQLite returns COUNT as a 64-bit integer, hence the cast to long.
            totalRecords = (long)(countCommand.ExecuteScalar() ?? 0L);
        }

        var groups = new List<string>();

        using (var command = connection.CreateCommand())
        {
            // Sorting ignores case, so "alpha" and "Beta" are ordered alphabetically rather than
            // uppercase first.
            command.CommandText = @"
                    SELECT DISTINCT GroupName
                    FROM SavedReports
                    WHERE GroupName IS NOT NULL
                      AND trim(GroupName) <> ''
                    ORDER BY GroupName COLLATE NOCASE
                    LIMIT @PageSize OFFSET @Offset;";

            command.Parameters.AddWithValue("@PageSize", normalizedPageSize);
            command.Parameters.AddWithValue("@Offset", offset);

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                groups.Add(reader["GroupName"]?.ToString() ?? string.Empty);
            }
        }

        // For example, 120 names at size 50 give 3 pages.
        int totalPages = CalculateTotalPages(totalRecords, normalizedPageSize);

        // hasNextPage compares rows seen so far with the total: page 2 of size 50 with 120 records
        // gives 100 < 120, true; page 3 gives 150, false.
        return Json(new
        {
            success = true,
            groups = groups,
            page = normalizedPage,
            pageSize = normalizedPageSize,
            totalRecords = totalRecords,
            totalPages = totalPages,
            hasPreviousPage = normalizedPage > 1,
            hasNextPage = (normalizedPage * normalizedPageSize) < totalRecords
        });
    }

    [HttpGet]
    public IActionResult GetSavedReportsByReportsNamePage(string groupName, int page = 1, int pageSize = 50)
    {
        _appDatabaseInitializer.InitializeSavedReportsDatabase();

        string normalizedGroupName = (groupName ?? string.Empty).Trim();
        // A blank name still returns HTTP 200, with success false and an empty first page using
        // the default size.
        if (string.IsNullOrWhiteSpace(normalizedGroupName))
        {
            return Json(new
            {
                success = false,
                message = "Reports Name is required.",
                reports = new List<object>(),
                page = 1,
                pageSize = 50,
                totalRecords = 0,
                totalPages = 0,
                hasPreviousPage = false,
                hasNextPage = false
            });
        }

        int normalizedPage = NormalizePage(page);
        int normalizedPageSize = NormalizePageSize(pageSize);
        int offset = (normalizedPage - 1) * normalizedPageSize;

        string savedReportsDatabasePath = _appDatabaseInitializer.GetSavedReportsDatabasePath();
        string connectionString = "Data Source=" + savedReportsDatabasePath;

        using var connection = new SqliteConnection(connectionString);
        connection.Open();

        long totalRecords = 0;

        using (var countCommand = connection.CreateCommand())
        {
            // Uses the same case-insensitive filter as the page query so totalRecords agrees with
            // the rows returned.
            countCommand.CommandText = @"
                    SELECT COUNT(1)
                    FROM SavedReports
                    WHERE lower(GroupName) = lower(@GroupName);";

            countCommand.Parameters.AddWithValue("@GroupName", normalizedGroupName);

            totalRecords = (long)(countCommand.ExecuteScalar() ?? 0L);
        }

        var reports = new List<object>();

        using (var command = connection.CreateCommand())
        {
            // Reports sort by name ignoring case, and reports sharing a name show the most
            // recently modified first.
            command.CommandText = @"
                    SELECT
                        Id,
                        Name,
                        GroupName,
                        OriginalKey,
                        ProviderName,
                        ConnectionString,
                        LastModifiedUtc
                    FROM SavedReports
                    WHERE lower(GroupName) = lower(@GroupName)
                    ORDER BY Name COLLATE NOCASE, LastModifiedUtc DESC
                    LIMIT @PageSize OFFSET @Offset;";

            command.Parameters.AddWithValue("@GroupName", normalizedGroupName);
            command.Parameters.AddWithValue("@PageSize", normalizedPageSize);
            command.Parameters.AddWithValue("@Offset", offset);

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                // Each column is turned into a string, with null becoming empty.
                reports.Add(new
                {
                    id = reader["Id"]?.ToString() ?? string.Empty,
                    name = reader["Name"]?.ToString() ?? string.Empty,
                    groupName = reader["GroupName"]?.ToString() ?? string.Empty,
                    originalKey = reader["OriginalKey"]?.ToString() ?? string.Empty,
                    providerName = reader["ProviderName"]?.ToString() ?? string.Empty,
                    lastModifiedUtc = reader["LastModifiedUtc"]?.ToString() ?? string.Empty
                });
            }
        }

        int totalPages = CalculateTotalPages(totalRecords, normalizedPageSize);

        return Json(new
        {
            success = true,
            reports = reports,
            page = normalizedPage,
            pageSize = normalizedPageSize,
            totalRecords = totalRecords,
            totalPages = totalPages,
            hasPreviousPage = normalizedPage > 1,
            hasNextPage = (normalizedPage * normalizedPageSize) < totalRecords
        });
    }

    /// <summary>
    /// Opens its own connection and reports whether any row has this group name; SQLite's built-in
    /// lower() folds only ASCII letters, so case is ignored for A to Z only.
    /// </summary>
    private bool ReportsNameExists(string groupName)
    {
        string savedReportsDatabasePath = _appDatabaseInitializer.GetSavedReportsDatabasePath();
        string connectionString = "Data Source=" + savedReportsDatabasePath;

        using var connection = new SqliteConnection(connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = @"
                SELECT COUNT(1)
                FROM SavedReports
                WHERE lower(GroupName) = lower(@GroupName);";

        command.Parameters.AddWithValue("@GroupName", groupName);

        long count = (long)(command.ExecuteScalar() ?? 0L);
        return count > 0;
    }

    /// <summary>
    /// Values below 1 become 1; there is no upper bound, so a page past the end yields an empty
    /// list.
    /// </summary>
    private int NormalizePage(int page)
    {
        if (page < 1)
        {
            return 1;
        }

        return page;
    }

    /// <summary>
    /// Sizes below 1 fall back to 50 and sizes above 50 are capped at 50; for example 200 becomes
    /// 50 and 20 stays 20.
    /// </summary>
    private int NormalizePageSize(int pageSize)
    {
        if (pageSize < 1)
        {
            return 50;
        }

        if (pageSize > 50)
        {
            return 50;
        }

        return pageSize;
    }

    /// <summary>
    /// Rounds up so a partial last page counts: 101 records at size 50 gives ceil(2.02) = 3; no
    /// records gives 0.
    /// </summary>
    private int CalculateTotalPages(long totalRecords, int pageSize)
    {
        if (totalRecords <= 0 || pageSize <= 0)
        {
            return 0;
        }

        return (int)Math.Ceiling((double)totalRecords / pageSize);
    }
}
