/*
 * Carries a report group name, its list of reports and the viewer options to the shared
 * ReportViewer view.
 */
using PeltaVel.ReportViewer.Configuration;

namespace PeltaVel.ReportViewer.Models
{
    public class ReportViewerModel
    {
        public string GroupName { get; set; } = string.Empty;
        public List<ReportListItem> Reports { get; set; } = new();
        public ReportViewerOptions Options { get; set; } = new();
    }
}
