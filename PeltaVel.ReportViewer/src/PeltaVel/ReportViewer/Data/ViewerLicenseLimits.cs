/*
 * Declares constant row limits for two viewer modes: 500 and 0.
 */
namespace PeltaVel.ReportViewer.Data;

public static class ViewerLicenseLimits
{
    public const int FreeModeRowLimit = 500;

    public const int ProModeRowLimit = 0;
}
