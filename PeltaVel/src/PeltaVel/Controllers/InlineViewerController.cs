/*
 * Lists one group's reports for the inline viewer, building its own ReportDataService from the
 * path given by ReportViewerPathManager. The group defaults to "SQLiteDemo", and a null result
 * becomes an empty list.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PeltaVel.ReportViewer.Data;
using PeltaVel.ReportViewer.Models;

namespace PeltaVel.Controllers;

public class InlineViewerController : Controller
{
    private readonly ReportDataService _dataService;

    public InlineViewerController()
    {
        var pathManager = new ReportViewerPathManager();
        string dbPath = pathManager.GetSavedReportsDatabasePath();
        _dataService = new ReportDataService("Data Source=" + dbPath);
    }

    [HttpGet]
    public async Task<IActionResult> Index(string groupName = "SQLiteDemo", string reportId = "")
    {
        List<ReportListItem> reports = await _dataService.GetReportsAsync(groupName);

        if (reports == null)
        {
            reports = new List<ReportListItem>();
        }

        ReportViewerModel model = new ReportViewerModel
        {
            GroupName = groupName ?? "",
            Reports = reports
        };

        // Passes the requested report id to the view, which can open it automatically; null
        // becomes an empty string.
        ViewBag.AutoReportId = reportId ?? string.Empty;

        return View(model);
    }
}
