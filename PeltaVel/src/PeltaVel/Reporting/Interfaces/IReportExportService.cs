/*
 * Declares an asynchronous export that turns a report execution result into bytes in a chosen
 * format.
 */
using System.Threading.Tasks;
using PeltaVel.Reporting.Enums;
using PeltaVel.Reporting.Models;

namespace PeltaVel.Reporting.Interfaces;

public interface IReportExportService
{
    Task<byte[]> ExportAsync(
        ReportExecutionResult result,
        ExportFormat format);
}
