/*
 * Declares asynchronous conversion of a report opportunity into a query template definition.
 */
using System.Threading.Tasks;
using PeltaVel.Reporting.Models;

namespace PeltaVel.Reporting.Interfaces;

public interface IReportSqlGenerator
{
    Task<QueryTemplateDefinition> GenerateSqlAsync(
        ReportOpportunity reportOpportunity);
}
