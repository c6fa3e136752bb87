/*
 * Init-only records hold guide content: milestones group tips under a Gs value, and tips,
 * milestones and sources carry string ids or lists of strings. Strings and lists default to empty
 * instead of null, so only the nullable members can be absent.
 */
using System.Text.Json;

namespace AionMeter;

// One cited source for a tip.
public record GuideSource
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Url { get; init; } = "";
    public string Type { get; init; } = "";
    public string? Date { get; init; }
}

// A single actionable point; every one carries its sources.
public record GuideTip
{
    public string Id { get; init; } = "";
    public string Text { get; init; } = "";
    public string Title { get; init; } = "";
    public string? Note { get; init; }
    public int? Order { get; init; }
    /// <summary>
    /// Kept as an unparsed JsonElement, so its shape is not fixed here; null means absent.
    /// </summary>
    public JsonElement? Evidence { get; init; }
    public List<string> Source { get; init; } = [];
}

public record GuideMilestone
{
    public int Gs { get; init; }
    public List<string> Unlocks { get; init; } = [];
    /// <summary>
    /// Steps and After hold the same tip type in two separate lists.
    /// </summary>
    public List<GuideTip> Steps { get; init; } = [];
    public List<GuideTip> After { get; init; } = [];
    public List<string> Source { get; init; } = [];
    public string? Warning { get; init; }
}

public record GuideDispute
{
    public string What { get; init; } = "";
    public string Plain { get; init; } = "";
    public Dictionary<string, string> Values { get; init; } = new();
    public int Used { get; init; }
}
