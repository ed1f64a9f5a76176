/*
 * Turns a series of period sales rows into per-row trend signals plus a summary of the whole
 * series. Apply copies the rows and sorts them by year and month. It then gives each row its
 * prior-period change and trailing averages, asks ResolveDecision for one signal, and writes the
 * derived columns back into the copies. PopulateSummary runs last and scans the finished rows for
 * extremes and the highest severity. Every read goes through GetRowDecimal, GetRowInt or
 * GetRowString, which turn missing keys, nulls and mixed value types into null or empty results,
 * and the caller's dictionaries are never written to.
 */
namespace PeltaVel.ReportViewer.AiInsights.SeasonalSales;

/// <summary>
/// Has no fields, so nothing carries over from one Apply call to the next.
/// </summary>
public sealed class SeasonalSalesSignalEngine
{
    /// <summary>
    /// Returns the fixed column list from BuildFinalColumns on every path. With no rows, or no row
    /// holding a readable TotalSales, the sorted copies come back without derived columns and the
    /// summary fields keep their defaults.
    /// </summary>
    public SeasonalSalesSignalEngineResult Apply(
        IEnumerable<string> sourceColumns,
        IEnumerable<Dictionary<string, object?>> sourceRows)
    {
        var result = new SeasonalSalesSignalEngineResult();

        // A null source becomes an empty list. Rows are cloned before sorting so the writes in the
        // loop land only on copies. A missing year or month sorts as 0, so such rows come first,
        // and OrderBy is stable, so rows with equal periods keep their input order.
        var rows = (sourceRows ?? Enumerable.Empty<Dictionary<string, object?>>())
            .Select(CloneRow)
            .OrderBy(r => GetRowInt(r, "PeriodYear") ?? 0)
            .ThenBy(r => GetRowInt(r, "PeriodMonth") ?? 0)
            .ToList();

        if (rows.Count == 0)
        {
            result.Columns = BuildFinalColumns();
            result.Rows = rows;
            return result;
        }

        // Only rows with a readable TotalSales feed the whole-history average, max and min, so
        // rows without one do not drag the average toward zero.
        var sales = rows
            .Select(r => GetRowDecimal(r, "TotalSales"))
            .Where(v => v.HasValue)
            .Select(v => v!.Value)
            .ToList();

        if (sales.Count == 0)
        {
            result.Columns = BuildFinalColumns();
            result.Rows = rows;
            return result;
        }

        // These whole-history figures are the same for every row: averageSales is the fallback
        // baseline and maxSales is the peak used by the record and far-below-peak rules.
        var averageSales = sales.Average();
        var maxSales = sales.Max();
        var minSales = sales.Min();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var year = GetRowInt(row, "PeriodYear") ?? 0;
            var month = GetRowInt(row, "PeriodMonth") ?? 0;
            // A row without TotalSales is judged as 0 for its own comparisons, while the next
            // row's priorSales stays null because it re-reads the raw value.
            var totalSales = GetRowDecimal(row, "TotalSales") ?? 0m;
            // The prior period is simply the previous row in sorted order, so a gap in months
            // still compares against whichever row comes before.
            var priorSales = i > 0 ? GetRowDecimal(rows[i - 1], "TotalSales") : null;
            decimal? changeAmount = priorSales.HasValue ? totalSales - priorSales.Value : null;
            // Percent change is left null when the prior value is missing or zero, so the division
            // cannot fail. Example: prior 200 and current 150 give -50 * 100 / 200 = -25.
            decimal? changePercent = priorSales.HasValue && priorSales.Value != 0
                ? (totalSales - priorSales.Value) * 100m / priorSales.Value
                : null;

            // Both averages cover only rows before i and never the current row, so a spike cannot
            // raise its own baseline.
            var rollingAverage3 = GetRollingAverage(rows, i, 3);
            var rollingAverage6 = GetRollingAverage(rows, i, 6);
            var isNewHigh = IsNewHigh(rows, i, totalSales);
            var isNewLow = IsNewLow(rows, i, totalSales);

            var decision = ResolveDecision(
                year,
                month,
                totalSales,
                priorSales,
                changeAmount,
                changePercent,
                rollingAverage3,
                rollingAverage6,
                averageSales,
                maxSales,
                minSales,
                isNewHigh,
                isNewLow);

            // The clone uses a case-insensitive comparer, so these writes replace any incoming
            // column with the same name in any letter case.
            row["PeriodLabel"] = BuildPeriodLabel(year, month);
            row["PriorPeriodSales"] = priorSales;
            row["ChangeAmount"] = changeAmount;
            row["ChangePercent"] = changePercent;
            row["RollingAverage3"] = rollingAverage3;
            row["RollingAverage6"] = rollingAverage6;
            row["SalesSignal"] = decision.SalesSignal;
            row["SeverityScore"] = decision.SeverityScore;
            row["Insight"] = decision.Insight;
            row["BusinessQuestion"] = decision.BusinessQuestion;
        }

        result.Columns = BuildFinalColumns();
        result.Rows = rows;

        // Must run after the loop, because the summary reads ChangePercent, SeverityScore and the
        // other values the loop has just written.
        PopulateSummary(result);
        return result;
    }

    /// <summary>
    /// The first rule that matches wins, so the order of the checks matters more than the score.
    /// Collapse scores 99 but is checked after New High. Example: prior 400 and current 90 give a
    /// ratio of 0.225, so the row is a Collapse unless it is also the record high.
    /// </summary>
    private SeasonalSalesSignalDecision ResolveDecision(
        int periodYear,
        int periodMonth,
        decimal totalSales,
        decimal? priorSales,
        decimal? changeAmount,
        decimal? changePercent,
        decimal rollingAverage3,
        decimal rollingAverage6,
        decimal averageSales,
        decimal maxSales,
        decimal minSales,
        bool isNewHigh,
        bool isNewLow)
    {
        // The first row has no earlier rows, so its six-period average is 0 and it is compared
        // with the whole-history average instead.
        var rollingBaseline = rollingAverage6 > 0 ? rollingAverage6 : averageSales;
        // Each ratio defaults to 1 when its divisor is not positive, and 1 falls inside every
        // band, so that comparison can never fire.
        var ratioToRolling = rollingBaseline > 0 ? totalSales / rollingBaseline : 1m;
        var ratioToPrior = priorSales.HasValue && priorSales.Value > 0 ? totalSales / priorSales.Value : 1m;
        var ratioToPeak = maxSales > 0 ? totalSales / maxSales : 1m;
        var periodLabel = BuildPeriodLabel(periodYear, periodMonth);

        // IsNewHigh is always true for the first row, so the total must also equal the history
        // maximum; a first row below the later peak falls through to the other rules.
        if (isNewHigh && maxSales > 0 && totalSales == maxSales)
        {
            return new SeasonalSalesSignalDecision
            {
                SalesSignal = "New High",
                SeverityScore = 98,
                Insight = $"{periodLabel} produced the highest sales level in the selected sales history.",
                BusinessQuestion = "What caused this record sales period, and can it be repeated?"
            };
        }

        // Example: prior 1000 and current 250 give a ratio of exactly 0.25, which counts as a
        // collapse.
        if (priorSales.HasValue && priorSales.Value > 0 && ratioToPrior <= 0.25m)
        {
            return new SeasonalSalesSignalDecision
            {
                SalesSignal = "Collapse",
                SeverityScore = 99,
                Insight = $"{periodLabel} sales collapsed by more than 75% compared with the prior period.",
                BusinessQuestion = "Did advertising stop, did a product or offer change, or did demand suddenly weaken?"
            };
        }

        // Example: a baseline of 1000 and sales of 300 give 0.30, which is at or below 0.35.
        if (rollingBaseline > 0 && ratioToRolling <= 0.35m)
        {
            return new SeasonalSalesSignalDecision
            {
                SalesSignal = "Severe Underperformance",
                SeverityScore = 94,
                Insight = $"{periodLabel} sales were more than 65% below the recent sales baseline.",
                BusinessQuestion = "Was this caused by seasonality, supply issues, lost traffic, advertising cuts, or market change?"
            };
        }

        // Example: prior 500 and current 1000 give a ratio of exactly 2, which counts as a
        // breakout.
        if (priorSales.HasValue && priorSales.Value > 0 && ratioToPrior >= 2m)
        {
            return new SeasonalSalesSignalDecision
            {
                SalesSignal = "Breakout",
                SeverityScore = 92,
                Insight = $"{periodLabel} sales more than doubled compared with the prior period.",
                BusinessQuestion = "What changed before this breakout: advertising, pricing, promotion, product, channel, or market demand?"
            };
        }

        if (rollingBaseline > 0 && ratioToRolling >= 1.75m)
        {
            return new SeasonalSalesSignalDecision
            {
                SalesSignal = "Unusual Spike",
                SeverityScore = 88,
                Insight = $"{periodLabel} sales were far above the recent sales baseline.",
                BusinessQuestion = "Was this spike caused by a campaign, special event, promotion, season, or one-time transaction?"
            };
        }

        // Because Collapse is checked first, this is only reached for prior-period ratios above
        // 0.25 and up to 0.50.
        if (priorSales.HasValue && priorSales.Value > 0 && ratioToPrior <= 0.50m)
        {
            return new SeasonalSalesSignalDecision
            {
                SalesSignal = "Sharp Drop",
                SeverityScore = 86,
                Insight = $"{periodLabel} sales dropped by at least 50% compared with the prior period.",
                BusinessQuestion = "Did customer demand fall, did advertising change, or did a prior sales spike end?"
            };
        }

        // Only reached when the baseline ratio is above 0.35, so this band covers 0.35 to 0.60.
        if (rollingBaseline > 0 && ratioToRolling <= 0.60m)
        {
            return new SeasonalSalesSignalDecision
            {
                SalesSignal = "Unusual Drop",
                SeverityScore = 78,
                Insight = $"{periodLabel} sales were materially below the recent sales baseline.",
                BusinessQuestion = "Is this a normal seasonal slowdown or an early warning sign?"
            };
        }

        // Example: a peak of 1000 and sales of 350 give 0.35, provided none of the earlier
        // prior-period or baseline rules matched.
        if (ratioToPeak <= 0.40m && maxSales > 0)
        {
            return new SeasonalSalesSignalDecision
            {
                SalesSignal = "Far Below Peak",
                SeverityScore = 75,
                Insight = $"{periodLabel} sales were less than 40% of the strongest period in the selected history.",
                BusinessQuestion = "Has the business lost momentum compared with its strongest sales period?"
            };
        }

        // Earlier rules already took ratios of 2 or more, so this covers 1.35 up to 2.
        if (priorSales.HasValue && priorSales.Value > 0 && ratioToPrior >= 1.35m)
        {
            return new SeasonalSalesSignalDecision
            {
                SalesSignal = "Momentum Up",
                SeverityScore = 68,
                Insight = $"{periodLabel} sales increased meaningfully compared with the prior period.",
                BusinessQuestion = "Is this the start of a stronger sales run?"
            };
        }

        // Earlier rules already took ratios at or below 0.50, so this covers 0.50 to 0.75.
        if (priorSales.HasValue && priorSales.Value > 0 && ratioToPrior <= 0.75m)
        {
            return new SeasonalSalesSignalDecision
            {
                SalesSignal = "Momentum Down",
                SeverityScore = 66,
                Insight = $"{periodLabel} sales declined meaningfully compared with the prior period.",
                BusinessQuestion = "Is this a temporary dip or the start of a weaker sales run?"
            };
        }

        if (rollingBaseline > 0 && ratioToRolling >= 1.25m)
        {
            return new SeasonalSalesSignalDecision
            {
                SalesSignal = "Strong Period",
                SeverityScore = 55,
                Insight = $"{periodLabel} sales were above the recent baseline.",
                BusinessQuestion = "What helped this period perform better than normal?"
            };
        }

        if (rollingBaseline > 0 && ratioToRolling <= 0.80m)
        {
            return new SeasonalSalesSignalDecision
            {
                SalesSignal = "Weak Period",
                SeverityScore = 52,
                Insight = $"{periodLabel} sales were below the recent baseline.",
                BusinessQuestion = "Is this weakness expected for this time period?"
            };
        }

        // This fallback's score of 20 is the only one below 50, which IsImportantSignalRow relies
        // on.
        return new SeasonalSalesSignalDecision
        {
            SalesSignal = "Normal Range",
            SeverityScore = 20,
            Insight = $"{periodLabel} sales were within the normal range for the selected sales history.",
            BusinessQuestion = "No major sales signal was detected for this period."
        };
    }

    /// <summary>
    /// Picks the strongest, weakest, biggest-spike, biggest-drop and highest-severity rows. It
    /// fills the matching result fields for each one it finds, and any category with no match keeps
    /// its default.
    /// </summary>
    private void PopulateSummary(SeasonalSalesSignalEngineResult result)
    {
        if (result.Rows.Count == 0)
        {
            return;
        }

        // A missing TotalSales counts as 0 here, so such a row can be reported as the weakest.
        // Both sorts are stable, so on ties the earliest period wins.
        var strongest = result.Rows
            .OrderByDescending(r => GetRowDecimal(r, "TotalSales") ?? 0m)
            .FirstOrDefault();

        var weakest = result.Rows
            .OrderBy(r => GetRowDecimal(r, "TotalSales") ?? 0m)
            .FirstOrDefault();

        // Rows with a null ChangePercent, such as the first row or one after a zero prior, count
        // as 0 and are filtered out. If no row rose, the spike fields stay empty and null.
        var biggestSpike = result.Rows
            .Where(r => (GetRowDecimal(r, "ChangePercent") ?? 0m) > 0)
            .OrderByDescending(r => GetRowDecimal(r, "ChangePercent") ?? 0m)
            .FirstOrDefault();

        var biggestDrop = result.Rows
            .Where(r => (GetRowDecimal(r, "ChangePercent") ?? 0m) < 0)
            .OrderBy(r => GetRowDecimal(r, "ChangePercent") ?? 0m)
            .FirstOrDefault();

        // On equal scores the earliest period is chosen, because the descending sort is stable.
        var highestSeverity = result.Rows
            .OrderByDescending(r => GetRowInt(r, "SeverityScore") ?? 0)
            .FirstOrDefault();

        if (strongest != null)
        {
            result.StrongestPeriodLabel = GetRowString(strongest, "PeriodLabel");
            result.StrongestPeriodSales = GetRowDecimal(strongest, "TotalSales");
        }

        if (weakest != null)
        {
            result.WeakestPeriodLabel = GetRowString(weakest, "PeriodLabel");
            result.WeakestPeriodSales = GetRowDecimal(weakest, "TotalSales");
        }

        if (biggestSpike != null)
        {
            result.BiggestSpikePeriodLabel = GetRowString(biggestSpike, "PeriodLabel");
            result.BiggestSpikePercent = GetRowDecimal(biggestSpike, "ChangePercent");
        }

        if (biggestDrop != null)
        {
            result.BiggestDropPeriodLabel = GetRowString(biggestDrop, "PeriodLabel");
            result.BiggestDropPercent = GetRowDecimal(biggestDrop, "ChangePercent");
        }

        if (highestSeverity != null)
        {
            result.HighestSeverityPeriodLabel = GetRowString(highestSeverity, "PeriodLabel");
            result.HighestSeveritySignal = GetRowString(highestSeverity, "SalesSignal");
            result.HighestSeverityScore = GetRowInt(highestSeverity, "SeverityScore") ?? 0;
            result.HighestSeverityInsight = GetRowString(highestSeverity, "Insight");
            result.HighestSeverityBusinessQuestion = GetRowString(highestSeverity, "BusinessQuestion");
        }

        result.ImportantSignalCount = result.Rows.Count(IsImportantSignalRow);
    }

    /// <summary>
    /// For rows scored by ResolveDecision this equals "anything but Normal Range", since every
    /// other score is at least 50. The name checks matter only for rows that carry a score below 50
    /// with a different signal text.
    /// </summary>
    private bool IsImportantSignalRow(Dictionary<string, object?> row)
    {
        var signal = GetRowString(row, "SalesSignal");
        var severity = GetRowInt(row, "SeverityScore") ?? 0;

        if (severity >= 50)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(signal))
        {
            return false;
        }

        return !string.Equals(signal, "Normal Range", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(signal, "Normal", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The order here sets the column order. Apply never sets Season, NumberOfSales or AverageSale,
    /// so those cells hold whatever the input rows carried.
    /// </summary>
    private List<string> BuildFinalColumns()
    {
        return new List<string>
        {
            "PeriodLabel",
            "PeriodYear",
            "PeriodMonth",
            "Season",
            "TotalSales",
            "NumberOfSales",
            "AverageSale",
            "PriorPeriodSales",
            "RollingAverage3",
            "RollingAverage6",
            "ChangeAmount",
            "ChangePercent",
            "SalesSignal",
            "SeverityScore",
            "Insight",
            "BusinessQuestion"
        };
    }

    /// <summary>
    /// This is a shallow copy into a case-insensitive dictionary, so if the source has keys
    /// differing only by case, the last one enumerated wins.
    /// </summary>
    private Dictionary<string, object?> CloneRow(Dictionary<string, object?> source)
    {
        var clone = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in source)
        {
            clone[pair.Key] = pair.Value;
        }

        return clone;
    }

    /// <summary>
    /// Averages the TotalSales of up to periodCount rows just before currentIndex. Example: index 4
    /// with a count of 3 averages rows 1 to 3, while index 1 with a count of 6 averages only row 0.
    /// Rows without a value are skipped, and 0 is returned when nothing is left, which the caller
    /// treats the same as no baseline.
    /// </summary>
    private decimal GetRollingAverage(
        List<Dictionary<string, object?>> rows,
        int currentIndex,
        int periodCount)
    {
        var start = Math.Max(0, currentIndex - periodCount);
        var count = currentIndex - start;

        if (count <= 0)
        {
            return 0m;
        }

        var values = new List<decimal>();

        for (var i = start; i < currentIndex; i++)
        {
            var value = GetRowDecimal(rows[i], "TotalSales");

            if (value.HasValue)
            {
                values.Add(value.Value);
            }
        }

        if (values.Count == 0)
        {
            return 0m;
        }

        return values.Average();
    }

    /// <summary>
    /// Only a value strictly above every earlier row counts, so tying an earlier high is not a new
    /// high. An earlier missing value counts as 0.
    /// </summary>
    private bool IsNewHigh(List<Dictionary<string, object?>> rows, int currentIndex, decimal totalSales)
    {
        if (currentIndex == 0)
        {
            return true;
        }

        for (var i = 0; i < currentIndex; i++)
        {
            var value = GetRowDecimal(rows[i], "TotalSales") ?? 0m;

            if (value >= totalSales)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Mirror of IsNewHigh: only a value strictly below every earlier row counts, and an earlier
    /// missing value counts as 0.
    /// </summary>
    private bool IsNewLow(List<Dictionary<string, object?>> rows, int currentIndex, decimal totalSales)
    {
        if (currentIndex == 0)
        {
            return true;
        }

        for (var i = 0; i < currentIndex; i++)
        {
            var value = GetRowDecimal(rows[i], "TotalSales") ?? 0m;

            if (value <= totalSales)
            {
                return false;
            }
        }

        return true;
    }

    private string BuildPeriodLabel(int year, int month)
    {
        // The empty first entry lets months 1 to 12 index the array directly.
        var monthLabels = new[]
        {
            "",
            "Jan",
            "Feb",
            "Mar",
            "Apr",
            "May",
            "Jun",
            "Jul",
            "Aug",
            "Sep",
            "Oct",
            "Nov",
            "Dec"
        };

        // Month 3 yields "Mar" followed by the year, while a month of 0, which is what a missing
        // month becomes, or 13 yields the year alone.
        if (month < 1 || month > 12)
        {
            return year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return $"{monthLabels[month]} {year}";
    }

    /// <summary>
    /// Convert.ToInt32 rounds a decimal to the nearest integer, with ties going to the even number,
    /// so 2.5 becomes 2 and 3.5 becomes 4. It throws OverflowException outside the int range.
    /// </summary>
    private int? GetRowInt(Dictionary<string, object?> row, string columnName)
    {
        var value = GetRowDecimal(row, columnName);

        if (value == null)
        {
            return null;
        }

        return Convert.ToInt32(value.Value);
    }

    /// <summary>
    /// Tries the exact key first and then a case-insensitive scan, so dictionaries built with a
    /// case-sensitive comparer still match. Null, DBNull and unparseable values all come back as
    /// null. Converting a NaN or infinite double or float throws OverflowException.
    /// </summary>
    private decimal? GetRowDecimal(Dictionary<string, object?> row, string columnName)
    {
        if (row == null || string.IsNullOrWhiteSpace(columnName))
        {
            return null;
        }

        object? rawValue = null;

        if (!row.TryGetValue(columnName, out rawValue))
        {
            foreach (var pair in row)
            {
                if (string.Equals(pair.Key, columnName, StringComparison.OrdinalIgnoreCase))
                {
                    rawValue = pair.Value;
                    break;
                }
            }
        }

        if (rawValue == null || rawValue is DBNull)
        {
            return null;
        }

        if (rawValue is decimal decimalValue)
        {
            return decimalValue;
        }

        if (rawValue is double doubleValue)
        {
            return Convert.ToDecimal(doubleValue);
        }

        if (rawValue is float floatValue)
        {
            return Convert.ToDecimal(floatValue);
        }

        if (rawValue is int intValue)
        {
            return intValue;
        }

        if (rawValue is long longValue)
        {
            return longValue;
        }

        if (rawValue is short shortValue)
        {
            return shortValue;
        }

        // Any other type, strings included, is parsed from its text.
        var text = rawValue.ToString() ?? string.Empty;

        // Invariant culture is tried first, so "1.5" is read the same everywhere; it takes no
        // thousands separator, so a decimal comma such as "1,5" falls to the current culture.
        if (decimal.TryParse(
                text,
                System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture,
                out var invariantValue))
        {
            return invariantValue;
        }

        // This fallback uses the current culture with thousands separators allowed, so on an en-US
        // machine "1,500" fails the invariant try above and then parses as 1500.
        if (decimal.TryParse(text, out var value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// Uses the same lookup as GetRowDecimal but returns an empty string instead of null, so
    /// summary fields never hold null. Non-string values are turned into text with ToString.
    /// </summary>
    private string GetRowString(Dictionary<string, object?> row, string columnName)
    {
        if (row == null || string.IsNullOrWhiteSpace(columnName))
        {
            return string.Empty;
        }

        object? rawValue = null;

        if (!row.TryGetValue(columnName, out rawValue))
        {
            foreach (var pair in row)
            {
                if (string.Equals(pair.Key, columnName, StringComparison.OrdinalIgnoreCase))
                {
                    rawValue = pair.Value;
                    break;
                }
            }
        }

        if (rawValue == null || rawValue is DBNull)
        {
            return string.Empty;
        }

        return rawValue.ToString() ?? string.Empty;
    }
}

/// <summary>
/// When PopulateSummary does not run, labels stay empty, amounts stay null and both counts stay 0.
/// </summary>
public sealed class SeasonalSalesSignalEngineResult
{
    public List<string> Columns { get; set; } = new();
    public List<Dictionary<string, object?>> Rows { get; set; } = new();
    /// <summary>
    /// Set from IsImportantSignalRow, so it counts every row whose signal is not Normal Range.
    /// </summary>
    public int ImportantSignalCount { get; set; }
    public string StrongestPeriodLabel { get; set; } = string.Empty;
    public decimal? StrongestPeriodSales { get; set; }
    public string WeakestPeriodLabel { get; set; } = string.Empty;
    public decimal? WeakestPeriodSales { get; set; }
    public string BiggestSpikePeriodLabel { get; set; } = string.Empty;
    public decimal? BiggestSpikePercent { get; set; }
    public string BiggestDropPeriodLabel { get; set; } = string.Empty;
    public decimal? BiggestDropPercent { get; set; }
    public string HighestSeverityPeriodLabel { get; set; } = string.Empty;
    public string HighestSeveritySignal { get; set; } = string.Empty;
    public int HighestSeverityScore { get; set; }
    public string HighestSeverityInsight { get; set; } = string.Empty;
    public string HighestSeverityBusinessQuestion { get; set; } = string.Empty;
}

/// <summary>
/// The defaults only apply if a field is not set; ResolveDecision sets all four fields on every
/// path.
/// </summary>
public sealed class SeasonalSalesSignalDecision
{
    public string SalesSignal { get; set; } = "Normal Range";
    public int SeverityScore { get; set; }
    public string Insight { get; set; } = string.Empty;
    public string BusinessQuestion { get; set; } = string.Empty;
}
