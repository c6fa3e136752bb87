/*
 * Covers ProgressionGuide loading, milestone picking and staleness, plus EndgameBuildCatalog
 * loading and text export and the GameCatalog class data. Load(null) reads the guide shipped with
 * the build, while a truncated file must yield an empty guide rather than an exception.
 */
using AionMeter;
using Xunit;

namespace Aion2Nexus.Tests;

public class GuideTests
{
    /// <summary>
    /// The nine class names that each shipped preset must use and that each GameCatalog check loops
    /// over.
    /// </summary>
    static readonly string[] Classes = ["Gladiator", "Templar", "Ranger", "Assassin", "Sorcerer", "Spiritmaster", "Cleric", "Chanter", "Brawler"];

    static GuideMilestone Milestone(int gs, string warning = "") => new() { Gs = gs, Warning = warning };

    [Fact]
    public void Load_ReadsTheShippedGuide_WithCamelCaseSectionsAndStepFields()
    {
        var guide = ProgressionGuide.Load(null);
        Assert.NotEmpty(guide.Sources);
        Assert.All(guide.Sources, s => Assert.StartsWith("https://", s.Url));
        // Takes the first milestone with more than six steps. Its orders must run 1..n with no
        // gaps, and a missing Order counts as 0 and fails.
        var steps = guide.GearScoreMilestones.First(m => m.Steps.Count > 6).Steps;
        Assert.True(steps.Count >= 8, "the guide's self-check needs a milestone with a hidden step after one is done");
        Assert.Equal(Enumerable.Range(1, steps.Count), steps.Select(s => s.Order ?? 0));
        Assert.Contains(steps, s => s.Evidence is { } e && e.GetProperty("requirement").GetString() != "");
        Assert.NotEqual("", guide.DisplayHints.GetProperty("stepOrderNote").GetString());
        Assert.NotEmpty(guide.CombatPower.GetProperty("priority").EnumerateArray());
        Assert.NotEmpty(guide.Daevanion.GetProperty("boards").EnumerateArray());
    }

    [Fact]
    public void Load_OfABrokenFile_GivesAnEmptyGuide()
    {
        var path = Path.GetTempFileName();
        // JSON cut off inside the first milestone object.
        File.WriteAllText(path, "{ \"gearScoreMilestones\": [ {");
        try
        {
            var guide = ProgressionGuide.Load(path);
            Assert.Empty(guide.GearScoreMilestones);
            Assert.Empty(guide.Sources);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Pick_KeepsTheFirstDuplicate_AndHandlesBothEndsAndNoScore()
    {
        var first = Milestone(1000, "first");
        // The milestones are unsorted and include two at 1000. Pick returns the highest milestone
        // at or below the score and the lowest one above it: 1000 gives the first 1000 and then
        // 2000, 100 gives none and 500, 5000 gives 2000 and none, and no score gives neither.
        var milestones = new[] { Milestone(2000), first, Milestone(500), Milestone(1000, "second") };

        var (current, next) = ProgressionGuide.Pick(milestones, 1000);
        Assert.Same(first, current);
        Assert.Equal(2000, next!.Gs);

        (current, next) = ProgressionGuide.Pick(milestones, 100);
        Assert.Null(current);
        Assert.Equal(500, next!.Gs);

        (current, next) = ProgressionGuide.Pick(milestones, 5000);
        Assert.Equal(2000, current!.Gs);
        Assert.Null(next);

        (current, next) = ProgressionGuide.Pick(milestones, null);
        Assert.Null(current);
        Assert.Null(next);
    }

    [Fact]
    public void IsStale_AfterThirtyDays_OrOnAnUnreadableDate()
    {
        var today = new DateOnly(2026, 12, 10);
        // A date exactly 30 days back is still fresh. A date 31 days back is stale, and so is text
        // that does not parse.
        Assert.False(ProgressionGuide.IsStale("2026-11-10", today));
        Assert.True(ProgressionGuide.IsStale("2026-11-09", today));
        Assert.True(ProgressionGuide.IsStale("not a date", today));
    }

    [Fact]
    public void EndgameCatalog_LoadsTheShippedPresets()
    {
        var presets = EndgameBuildCatalog.Load(Path.Combine(AppContext.BaseDirectory, "data", "endgame-builds.json"));
        Assert.Contains(presets, p => p.Class == "Ranger" && p.Mode == "PvE");
        Assert.All(presets, p =>
        {
            Assert.Contains(p.Class, Classes);
            Assert.NotEmpty(p.Skills);
            Assert.NotEmpty(p.Macro);
        });
    }

    [Fact]
    public void Export_ListsLevelsHotbarOrderAndMacroDelays()
    {
        var preset = new EndgamePreset("r", "Ranger", "PvE", "Title", "Status", "Source", "https://example.org", "2026-12-10", "Notes",
            [new("Aimed Shot", "10"), new("Focus", "5 base", "Passive", "from gear")],
            [new("Main", ["Filler", "Aimed Shot"])],
            [new("Aimed Shot", 120), new("Filler", null)],
            ["Dodge"], ["Crit"]);

        var text = EndgameBuildCatalog.Export(preset);

        // Export writes Level 45 in the header although no level is passed to the preset. A skill
        // with no type shows as Active, and a type and note are joined with a space. The macro is
        // numbered from 1, and a missing delay shows as not confirmed.
        Assert.StartsWith("Ranger · PvE · Level 45\nTitle\n", text);
        Assert.Contains("Aimed Shot: 10 · Active", text);
        Assert.Contains("Focus: 5 base · Passive from gear", text);
        Assert.Contains("Main: Filler → Aimed Shot", text);
        Assert.Contains("1. Aimed Shot · 120 ms\n2. Filler · delay not confirmed", text);
        Assert.Contains("Manual: Dodge\nSpecialties: Crit", text);
    }

    [Fact]
    public void GameCatalog_LoadsSkillsAndBuildsForEveryClass()
    {
        Assert.All(Classes, c =>
        {
            // GameCatalog is read statically. Each class needs at least one passive skill, one
            // active skill, and a build that has both gear and skills.
            Assert.Contains(GameCatalog.Skills, s => s.Class == c && s.Passive);
            Assert.Contains(GameCatalog.Skills, s => s.Class == c && !s.Passive);
            Assert.Contains(GameCatalog.Builds, b => b.Class == c && b.Gear?.Count > 0 && b.Skills?.Count > 0);
        });
    }
}
