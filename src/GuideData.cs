using System.Text.Json;

namespace AionMeter;

// ---------------------------------------------------------
// The top level of data/progression.json. The open-ended sections (displayHints, gearScoreSources,
// combatPower, daevanion) have no typed model and are kept as JsonElement.
// ---------------------------------------------------------
public record GuideData
{
    /// <summary>
    /// Zero when the file omits it.
    /// </summary>
    public int SchemaVersion { get; init; }

    public string Game { get; init; } = "";

    public string LastVerified { get; init; } = "";

    public string Note { get; init; } = "";

    // Lists keep the order of their JSON arrays.
    public List<GuideSource> Sources { get; init; } = [];

    public List<GuideMilestone> GearScoreMilestones { get; init; } = [];

    public List<GuideDispute> DisputedThresholds { get; init; } = [];

    // Open-ended sections, kept as raw JSON.

    public JsonElement DisplayHints { get; init; }

    /// <summary>
    /// A section absent from the file leaves its JsonElement at default, whose ValueKind is
    /// Undefined. Check this before reading.
    /// </summary>
    public JsonElement GearScoreSources { get; init; }

    public JsonElement CombatPower { get; init; }

    public JsonElement Daevanion { get; init; }

    public List<string> Gaps { get; init; } = [];
}
