/*
 * Renders the shared ReportViewer view for one report group, loading that group's reports from a
 * data service connected to the saved-reports database file.
 */
using PeltaVel.ReportViewer.Data;
using PeltaVel.ReportViewer.Models;
using Microsoft.AspNetCore.Mvc;

namespace PeltaVel.ReportViewer.ViewComponents
{
    [ViewComponent(Name = "ReportViewer")]
    public class ReportViewerViewComponent : ViewComponent
    {
        private readonly ReportDataService _dataService;

        public ReportViewerViewComponent()
        {
            // Each instance builds its own ReportDataService from the path manager's database path
            // instead of receiving one through injection.
            var pathManager = new ReportViewerPathManager();
            var dbPath = pathManager.GetSavedReportsDatabasePath();
            _dataService = new ReportDataService($"Data Source={dbPath}");
        }

        public async Task<IViewComponentResult> InvokeAsync(string groupName = "Default", string reportId = "")
        {
            var reports = await _dataService.GetReportsAsync(groupName);

            var model = new ReportViewerModel
            {
                GroupName = groupName,
                Reports = reports
            };

            return View("~/Views/Shared/ReportViewer.cshtml", model);
        }
    }
}
