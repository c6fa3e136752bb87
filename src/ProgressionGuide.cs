using System.IO;
using System.Text.Json;

namespace AionMeter;

// ---------------------------------------------------------
// 攻略化封装的纯计算层：里程碑选点与过时判定。
//   pick:    milestones 按 gs 去重（保留首次出现的一条），再按 gs 升序排序；
//            current 取 gs <= score 的最后一条；
//            next 取 gs > score 的第一条。
//   isStale: 日期无法解析即视为过时；
//            大于 30 天才判过时。
// ---------------------------------------------------------
public static class ProgressionGuide
{
    // path 为空时读取程序旁的 data/progression.json；读不到或 JSON 无效时返回空数据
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
        if (gearScore == null || double.IsInfinity(gearScore.Value) || double.IsNaN(gearScore.Value))
            return (null, null);

        // 按 gs 去重后升序排列
        var uniq = milestones.GroupBy(m => m.Gs).Select(g => g.First())
            .OrderBy(m => m.Gs).ToList();
        var current = uniq.LastOrDefault(m => m.Gs <= gearScore.Value);
        var next = uniq.FirstOrDefault(m => m.Gs > gearScore.Value);
        return (current, next);
    }

    public static bool IsStale(string date, DateOnly today)
    {
        if (!DateOnly.TryParse(date, out var d)) return true;
        return today.DayNumber - d.DayNumber > 30;
    }
}
