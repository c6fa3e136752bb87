using System.IO;
using System.Text.Json;

namespace AionMeter;

// ---------------------------------------------------------
// Pure guide logic: milestone selection and staleness.
//   Pick:    milestones are deduplicated by gs (the first one stays) and sorted by gs;
//            current is the last with gs <= score, next the first with gs > score.
//   IsStale: an unparsable date is stale; otherwise stale after more than 30 days.
// ---------------------------------------------------------
public static class ProgressionGuide
{
    // Without a path it reads data/progression.json beside the app; unreadable or invalid JSON gives empty data.
    public static GuideData Load(string? path)
    {
        try
        {
            return JsonSerializer.Deserialize<GuideData>(File.ReadAllText(path ?? Path.Combine(AppContext.BaseDirectory, "data", "progression.json")),
                new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }) ?? new GuideData();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new GuideData(); }
    }

    public static (GuideMilestone? Current, GuideMilestone? Next) Pick(
        IEnumerable<GuideMilestone> milestones, double? gearScore)
    {
        // A null, NaN or infinite score matches no milestone at all.
        if (gearScore == null || double.IsInfinity(gearScore.Value) || double.IsNaN(gearScore.Value))
            return (null, null);

        // Deduplicate by gs, then sort ascending.
        var uniq = milestones.GroupBy(m => m.Gs).Select(g => g.First())
            .OrderBy(m => m.Gs).ToList();
        // A score below the lowest gs has no current milestone, and one at or above the highest
        // has no next. Example: with gs 100 and 200, a score of 150 gives 100 and 200.
        var current = uniq.LastOrDefault(m => m.Gs <= gearScore.Value);
        var next = uniq.FirstOrDefault(m => m.Gs > gearScore.Value);
        return (current, next);
    }

    public static bool IsStale(string date, DateOnly today)
    {
        if (!DateOnly.TryParse(date, out var d)) return true;
        // Exactly 30 days old is not stale, and a date in the future is never stale.
        return today.DayNumber - d.DayNumber > 30;
    }
}
