/*
 * Declares an asynchronous preview run of a report opportunity against a connection string, shaped
 * by a request and returning an execution result.
 */
using System.Threading.Tasks;
using PeltaVel.Reporting.Models;

namespace PeltaVel.Reporting.Interfaces;

public interface IReportPreviewExecutor
{
    Task<ReportExecutionResult> ExecutePreviewAsync(
        ReportOpportunity reportOpportunity,
        ReportExecutionRequest request,
        string connectionString);
}
