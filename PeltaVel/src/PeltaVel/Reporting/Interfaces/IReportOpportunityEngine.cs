/*
 * Declares asynchronous generation of report opportunities from a database schema, with an
 * advanced LLM flag that is off by default.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PeltaVel.Reporting.Models;
using PeltaVel.Schema.Models;

namespace PeltaVel.Reporting.Interfaces;

public interface IReportOpportunityEngine
{
    Task<List<ReportOpportunity>> GenerateReportOpportunitiesAsync(
        DatabaseSchema databaseSchema,
        bool useAdvancedLlm = false);
}
