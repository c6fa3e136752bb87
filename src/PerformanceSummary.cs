namespace AionMeter;

// Never shows a zero or negative "gain"; invalid samples are reported as unavailable.
public static class PerformanceSummary
{
    public static string Fps(double? before, double? after, bool applied)
    {
        if (!applied) return "Optimization not applied";
        if (before is not { } pre || after is not { } post || !double.IsFinite(pre) || !double.IsFinite(post) || pre <= 0 || post <= 0)
            return "Boost active · FPS measurement unavailable";
        double delta = post - pre;
        // Rounding first keeps a tiny gain from printing as +0.0: 60 to 60.04 shows "Boost
        // active", while 60 to 66 shows +6.0 (+10.0%).
        return Math.Round(delta, 1) > 0 ? $"FPS gain: +{delta:0.0} (+{(post / pre - 1) * 100:0.0}%) observed" : "Boost active";
    }
}
