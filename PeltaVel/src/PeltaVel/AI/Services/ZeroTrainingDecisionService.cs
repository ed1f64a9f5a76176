/*
 * Rescores report opportunities with fixed heuristic weights, ranks them, and can pick the top one
 * as a recommendation. EnhanceOpportunities changes each item's score and reasons in place and
 * returns a newly sorted list. RecommendBestReport only reads the current scores, so its pick
 * reflects the heuristics only when it runs after enhancement. The join weight depends on whether
 * the schema has any foreign keys, and that one weight applies to every item in a call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeltaVel.Reporting.Models;
using PeltaVel.Schema.Models;

namespace PeltaVel.AI.Services;

public class ZeroTrainingDecisionService
{
    public List<ReportOpportunity> EnhanceOpportunities(List<ReportOpportunity> opportunities, DatabaseSchema schema)
    {
        // A null or empty input comes back as it is, unsorted and unchanged.
        if (opportunities is null || opportunities.Count == 0) return opportunities;

        // The weights are rebuilt on every call. A null schema, null key list or zero keys all
        // take the 0.8 factor, because the lifted null comparison is false.
        var rules = new Dictionary<string, decimal>
        {
            ["HasForeignKeys"]    = schema?.ForeignKeys?.Count > 0 ? 1.2m : 0.8m,
            ["MetricCountWeight"] = 0.4m,
            ["DimensionCountWeight"] = 0.3m,
            ["MoneyColumnBonus"]  = 0.25m,
            ["JoinBonus"]         = 0.35m
        };

        foreach (var item in opportunities)
        {
            // A zero or negative existing score falls back to 0.6. Example: an item with joins
            // under foreign keys, two metrics, one dimension and a revenue metric gives 0.6 + 0.42
            // + 0.8 + 0.3 + 0.25 = 2.37, which squashes to about 0.70.
            decimal score = item.OverallPriorityScore > 0 ? item.OverallPriorityScore : 0.6m;

            if (item.Joins is not null && item.Joins.Count > 0)
            {
                // Joins add 0.42 with foreign keys or 0.28 without.
                score += rules["HasForeignKeys"] * rules["JoinBonus"];
            }

            score += (item.Metrics?.Count ?? 0) * rules["MetricCountWeight"];
            score += (item.Dimensions?.Count ?? 0) * rules["DimensionCountWeight"];

            if (item.Metrics?.Any(m => m.Name.ToLowerInvariant().Contains("revenue") || m.Name.ToLowerInvariant().Contains("profit") || m.Name.ToLowerInvariant().Contains("amount")) == true)
                score += rules["MoneyColumnBonus"];

            // The score is squashed below 1 before the clamp keeps it in 0.1 to 0.99, so a higher
            // score still ranks higher.
            item.OverallPriorityScore = Math.Min(0.99m, Math.Max(0.1m, score / (1 + score)));
            // Reasons are appended rather than replaced. Running the method again on the same
            // items repeats them and rescores from the already squashed value.
            item.WhySuggested ??= new List<string>();
            item.WhySuggested.Add("Zero-Training AI™ decision: optimized under business constraints");

            if (item.Joins?.Count > 0)
            {
                item.WhySuggested.Add("Joined tables prioritized for cross-entity insight");
            }
        }

        // The caller's list keeps its order, while the returned copy is ranked by score with ties
        // broken by name.
        return opportunities
            .OrderByDescending(r => r.OverallPriorityScore)
            .ThenBy(r => r.Name)
            .ToList();
    }

    /// <summary>
    /// Chooses by current scores without rescoring, and a null or empty list returns null. Among
    /// equal scores the earliest item in the list wins, since the sort is stable.
    /// </summary>
    public ReportOpportunity RecommendBestReport(List<ReportOpportunity> opportunities)
    {
        if (opportunities is null || opportunities.Count == 0) return null;

        return opportunities
            .OrderByDescending(r => r.OverallPriorityScore)
            .FirstOrDefault();
    }
}
