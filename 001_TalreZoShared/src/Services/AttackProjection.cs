/*
 * Estimates tomorrow's blocked-attack count from up to seven daily totals, oldest first, with the
 * last entry being today. It clamps negative totals to zero, extrapolates today's partial count to
 * a full day, and takes a weighted average that favours recent days. That average is scaled by a
 * clamped ratio of the first day to the plain average and by a capped boost when the last three
 * days run above it. A trend percentage comparing the last three days with the earlier ones picks
 * the message.
 */
using TalreZo.Shared.Dtos;

namespace TalreZo.Shared.Services;

/// <summary>
/// Lightweight heuristic for tomorrow's attack volume — no ML, stays fast.
/// </summary>
public static class AttackProjection
{
    public static AttackProjectionDto Compute(
        IReadOnlyList<int> last7DailyBlocked,
        int attacksToday,
        DayOfWeek todayDow)
    {
        // Uses the current UTC clock to judge how much of today has passed.
        return Compute(last7DailyBlocked, attacksToday, todayDow, DateTime.UtcNow);
    }

    /// <summary>Testable entry point — compare clock hour mid-day vs late evening.</summary>
    public static AttackProjectionDto Compute(
        IReadOnlyList<int> last7DailyBlocked,
        int attacksToday,
        DayOfWeek todayDow,
        DateTime utcNow)
    {
        // Null or empty history returns an all-zero result instead of dividing by zero below.
        if (last7DailyBlocked == null || last7DailyBlocked.Count == 0)
        {
            return new AttackProjectionDto(
                ProjectedTomorrow: 0,
                AvgDaily7: 0,
                TrendPct: 0,
                Method: "insufficient-data",
                Summary: "Not enough history yet — projections appear after traffic is recorded.");
        }

        // The copy lets today's entry be rewritten without touching the caller's list.
        var series = last7DailyBlocked.Select(v => Math.Max(0, v)).ToList();

        // Partial-day guard: early in the day today's bucket is tiny; scale it toward expected full day
        // so we do not anchor tomorrow on a false "quiet today" signal.
        var hoursElapsed = Math.Clamp(
            utcNow.Hour + utcNow.Minute / 60.0,
            1.0,
            24.0);
        // Before 22:00 UTC today is scaled to a full day: at 06:00 with attacksToday 50 and a last
        // entry of 40, max(50, 40) × 24/6 = 200 replaces the 40. The clamp to at least one hour
        // caps the multiplier at 24 just after midnight.
        if (series.Count > 0 && hoursElapsed < 22)
        {
            var blendedToday = (int)Math.Round(Math.Max(attacksToday, series[^1]) * (24.0 / hoursElapsed));
            series[^1] = Math.Max(series[^1], blendedToday);
        }
        else if (series.Count > 0)
        {
            // From 22:00 on, the larger of the recorded and live counts is kept unscaled.
            series[^1] = Math.Max(series[^1], attacksToday);
        }

        var average = series.Average();
        // Weights run 1..n, so with seven days they sum to 28 and today carries 7/28 of the
        // weighted average.
        var memberWeights = Enumerable.Range(1, series.Count).Select(i => (double)i).ToArray();
        var weightSum = memberWeights.Sum();
        var weightedAvg = weightSum <= 0
            ? series.Average()
            : series.Zip(memberWeights, (v, w) => v * w).Sum() / weightSum;

        double dowFactor = 1.0;
        // With seven or more entries, a first entry of 140 against an average of 100 gives 1.4,
        // clamped to 1.35; a zero first entry or zero average leaves the factor at 1.0.
        if (series.Count >= 7)
        {
            var tomorrowsWeekdayLastWeek = series[0];
            if (average > 0 && tomorrowsWeekdayLastWeek > 0)
            {
                var dowRatio = tomorrowsWeekdayLastWeek / average;
                dowFactor = Math.Clamp(dowRatio, 0.75, 1.35);
            }
        }

        var recent3 = series.TakeLast(Math.Min(3, series.Count)).Average();
        // With seven entries this averages the first four days; with three or fewer it takes only
        // the first entry, which overlaps recent3.
        var prior3 = series.Take(Math.Max(1, series.Count - 3)).DefaultIfEmpty(0).Average();
        double trendPercent;
        // A near-zero earlier average reports 100% when there is any recent traffic and 0%
        // otherwise, avoiding division by zero; otherwise an earlier average of 100 and recent 130
        // give 30.0.
        if (prior3 <= 0.01)
            trendPercent = recent3 > 0 ? 100 : 0;
        else
            trendPercent = Math.Round(100 * (recent3 - prior3) / prior3, 1);

        // The boost is capped at 25%: with a weighted average of 100, a recent3 of 110 gives 1.10
        // and a recent3 of 200 gives 1.25. The divisor is at least 1 so small averages cannot
        // inflate it.
        var trendFactor = recent3 > weightedAvg
            ? 1.0 + Math.Min(0.25, (recent3 - weightedAvg) / Math.Max(1.0, weightedAvg))
            : 1.0;

        var estimateRaw = weightedAvg * dowFactor * trendFactor;
        var tomorrow = (int)Math.Round(Math.Max(0, estimateRaw));

        var method = series.Count >= 7 ? "weighted-7d+dow" : "weighted-partial";
        // Trends of ±15% or more get a directional message with an explicit sign; anything between
        // is reported as stable.
        var message = trendPercent switch
        {
            >= 15 => $"Rising trend ({trendPercent:+0.0;-0.0;0}%). Expect elevated pressure tomorrow.",
            <= -15 => $"Cooling ({trendPercent:+0.0;-0.0;0}%). Tomorrow may ease if pattern holds.",
            _ => $"Stable pattern. Tomorrow ≈ {tomorrow:N0} blocked events (7d avg {average:N0})."
        };

        // The baseline is the rounded average of the adjusted series, so it includes today's
        // scaled value.
        return new AttackProjectionDto(
            tomorrow,
            (int)Math.Round(average),
            trendPercent,
            method,
            message);
    }
}
