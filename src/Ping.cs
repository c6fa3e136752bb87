namespace AionMeter;

/// <summary>Same-source ping average across a time window. Pure: no side effects.</summary>
public record PingWindow(double Average, string Source, string Endpoint, int Count);

/// <summary>
/// Pre/post ping comparison, fail-closed: any source or endpoint change on either
/// side yields unavailable rather than a misleading delta. Observed-only — it never
/// asserts causation, so no improvement wording can invert when ping moves the wrong
/// way or the source changes.
/// </summary>
public sealed class PingComparison
{
    private readonly Dictionary<(string Source, string Endpoint), List<PingSample>> groups = [];
    // a replayed reply — identical source, endpoint and stamp — is counted only once
    private readonly HashSet<(string Source, string Endpoint, long Stamp)> seen = [];

    public void Add(PingSample? sample)
    {
        // Only game replies with a finite, non-negative time and a positive stamp are kept;
        // anything else is dropped silently.
        if (sample is null || sample.Source != "Game reply" || !double.IsFinite(sample.Ms) ||
            sample.Ms < 0 || sample.Stamp <= 0)
        {
            return;
        }

        // Deduplication runs after validation, so rejected samples never take a slot in the set.
        if (!seen.Add((sample.Source, sample.Endpoint, sample.Stamp)))
        {
            return;
        }

        var key = (sample.Source, sample.Endpoint);
        if (!groups.TryGetValue(key, out var list))
        {
            groups[key] = list = [];
        }
        list.Add(sample);
    }

    /// <summary>
    /// Average the eligible source group, preferring game replies and then the most
    /// samples, or null when endpoints mixed or no group has at least three samples.
    /// </summary>
    public PingWindow? Finish()
    {
        // Any second endpoint fails the window, even one from a group too small to be averaged.
        // With no samples at all there are zero endpoints, so this passes and the empty result
        // below gives null.
        if (groups.Keys.Select(k => k.Endpoint).Distinct().Count() > 1)
        {
            return null;
        }

        // a game reply group wins over any other source, then the larger group
        var best = groups
            .Where(g => g.Value.Count >= 3)
            .OrderByDescending(g => g.Key.Source == "Game reply")
            .ThenByDescending(g => g.Value.Count)
            .FirstOrDefault();
        // FirstOrDefault on a dictionary yields a default KeyValuePair whose Value is null when no
        // group reached three samples.
        return best.Value is null
            ? null
            : new PingWindow(best.Value.Average(s => s.Ms), best.Key.Source, best.Key.Endpoint, best.Value.Count);
    }

    /// <summary>
    /// Windows with different sources or endpoints are incomparable.
    /// </summary>
    public static string Describe(PingWindow? before, PingWindow? after)
    {
        if (before is null || after is null)
        {
            return "Ping change: unavailable · not enough fresh replies";
        }
        if (before.Source != "Game reply" || after.Source != "Game reply" ||
            before.Endpoint != after.Endpoint)
        {
            return "Ping change: unavailable · measurement source / server changed";
        }
        // A positive delta means ping fell. For example, 80.0 before and 65.0 after gives "15.0 ms
        // lower".
        var delta = before.Average - after.Average;
        var direction = delta > 0 ? $"{delta:0.0} ms lower"
                      : delta < 0 ? $"{-delta:0.0} ms higher"
                      : "unchanged";
        return $"Ping: {before.Average:0.0} → {after.Average:0.0} ms · {direction} observed ({after.Source}, n={before.Count}/{after.Count})";
    }
}
