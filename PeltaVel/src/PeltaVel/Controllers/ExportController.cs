/*
 * Copies the saved-reports database and the report viewer library, located by PathManager, into a
 * folder named in the request body. The folder text is trimmed, has environment variables
 * expanded, has a leading ~ replaced by the user profile, and is made absolute. Missing sources
 * return 404 with the path checked, and any exception becomes a 500 with its message.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;

namespace PeltaVel.Controllers;

public class ExportController : Controller
{
    [HttpGet]
    public IActionResult Index()
    {
        return View();
    }

    [HttpPost]
    public IActionResult ExportFiles([FromBody] ExportFilesRequest request)
    {
        // Returns 400 for a missing body or a blank folder before anything on disk is touched.
        if (request == null || string.IsNullOrWhiteSpace(request.DestinationFolder))
        {
            return BadRequest(new
            {
                success = false,
                message = "Please enter a destination folder."
            });
        }

        try
        {
            var pathManager = new PathManager();

            string normalizedFolder = NormalizeUserSelectedFolderPath(request.DestinationFolder);
            if (string.IsNullOrWhiteSpace(normalizedFolder))
            {
                return BadRequest(new
                {
                    success = false,
                    message = "The destination folder is invalid."
                });
            }

            // Succeeds without error when the folder already exists.
            Directory.CreateDirectory(normalizedFolder);

            string savedReportsPath = pathManager.GetSavedReportsDatabasePath();
            string reportViewerPath = pathManager.GetReportViewerDllPath();

            // Both sources are checked before either copy, so a missing file means nothing is
            // copied.
            if (!System.IO.File.Exists(savedReportsPath))
            {
                return NotFound(new
                {
                    success = false,
                    message = "SavedReports.aidb was not found.",
                    sourcePath = savedReportsPath
                });
            }

            if (!System.IO.File.Exists(reportViewerPath))
            {
                return NotFound(new
                {
                    success = false,
                    message = "PeltaVel.ReportViewer.dll was not found.",
                    sourcePath = reportViewerPath
                });
            }

            string destinationSavedReportsPath = Path.Combine(normalizedFolder, "SavedReports.aidb");
            string destinationReportViewerPath = Path.Combine(normalizedFolder, "PeltaVel.ReportViewer.dll");

            // The true argument overwrites files of the same name already in the destination.
            System.IO.File.Copy(savedReportsPath, destinationSavedReportsPath, true);
            System.IO.File.Copy(reportViewerPath, destinationReportViewerPath, true);

            return Ok(new
            {
                success = true,
                message = "Export completed successfully.",
                destinationFolder = normalizedFolder,
                filesCopied = new[]
                {
                destinationSavedReportsPath,
                destinationReportViewerPath
            }
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new
            {
                success = false,
                message = ex.Message
            });
        }
    }

    /// <summary>
    /// For example "~/exports" becomes the profile folder joined with "exports"; only a bare ~ or ~
    /// followed by a slash or backslash is replaced. GetFullPath resolves relative paths against
    /// the process's current directory.
    /// </summary>
    private static string NormalizeUserSelectedFolderPath(string folderPath)
    {
        string value = (folderPath ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        value = Environment.ExpandEnvironmentVariables(value);

        if (value == "~")
        {
            value = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        else if (value.StartsWith("~/") || value.StartsWith("~\\"))
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            value = Path.Combine(home, value[2..]);
        }

        return Path.GetFullPath(value);
    }
}
