using System.Text.Json;

namespace AionMeter;

// ---------------------------------------------------------
// 攻略静态数据的 C# 视图，对应 guide.json 的顶层结构。
// ---------------------------------------------------------

// 字段集为开放式：displayHints / gearScoreSources / combatPower / daevanion
// 内部 key 不建对应强类型，这里只把它们当 JsonElement 持有。
public record GuideData
{
    public int SchemaVersion { get; init; }

    public string Game { get; init; } = "";

    public string LastVerified { get; init; } = "";

    public string Note { get; init; } = "";

    // 列表即顺序，与 JSON 数组一一对应
    public List<GuideSource> Sources { get; init; } = [];

    public List<GuideMilestone> GearScoreMilestones { get; init; } = [];

    public List<GuideDispute> DisputedThresholds { get; init; } = [];

    // ---- 开放式结构：保留原始 JsonElement ----

    public JsonElement DisplayHints { get; init; }

    public JsonElement GearScoreSources { get; init; }

    public JsonElement CombatPower { get; init; }

    public JsonElement Daevanion { get; init; }

    public List<string> Gaps { get; init; } = [];
}
