/*
 * Carries the viewer's GroupName setting, which defaults to "SQLiteDemo" when unset.
 */
namespace PeltaVel.ReportViewer.Configuration;

public class ReportViewerOptions
{
    public string GroupName { get; set; } = "SQLiteDemo";
}
