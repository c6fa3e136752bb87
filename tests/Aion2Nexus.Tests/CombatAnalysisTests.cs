/*
 * Tests CombatAnalysis: reading a coachable boss fight from a snapshot, choosing the best
 * comparable past fight, measuring rotation gaps and openings, and saving the capped fight
 * history.
 */
using System.Text.Json;
using AionMeter;
using Xunit;

namespace Aion2Nexus.Tests;

public class CombatAnalysisTests
{
    /// <summary>
    /// Triple-brace interpolation fills in the JSON. The Slash timestamps include a duplicate, a
    /// negative value and one past the 30 s battle. Actor 200 is an ally, while the local player is
    /// 100.
    /// </summary>
    static JsonElement Snapshot(bool boss = true, int target = 7, double battleMs = 30_000, double dmg = 1000, bool coach = true) => JsonDocument.Parse(!coach ? "{}" : $$$"""
        {"coach":{"data":{"targetIsBoss":{{{(boss ? "true" : "false")}}},"targetId":{{{target}}},"targetName":"Tahabata","targetMaxHp":5000000,"localPlayerId":100},
          "details":{"startTime":1760000000000,"battleTime":{{{battleMs}}},"skills":[
            {"actorId":100,"code":11,"name":"Slash","dmg":{{{dmg}}},"time":3,"isDot":false,"hitTimestamps":[2000,0,2000,31000,-5]},
            {"actorId":100,"code":12,"name":"Bleed","dmg":{{{dmg / 5}}},"time":5,"isDot":true,"hitTimestamps":[1000]},
            {"actorId":200,"code":99,"name":"Ally nuke","dmg":900000,"time":1,"isDot":false,"hitTimestamps":[500]}]}},
         "profile":{"class":"Gladiator"}}
        """).RootElement;

    [Fact]
    public void Read_KeepsOnlyTheLocalPlayersSkills()
    {
        var fight = CombatAnalysis.Read(Snapshot())!;
        // The Id joins target id and start time, so the same fight seen in later snapshots keeps
        // its identity.
        Assert.Equal("7:1760000000000", fight.Id);
        // The battle time of 30,000 ms becomes a 30-second Duration.
        Assert.Equal(("Tahabata", "Gladiator", 30.0, 5_000_000.0), (fight.Boss, fight.Class, fight.Duration, fight.MaxHp));
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1760000000000), fight.At);
        Assert.Equal(["Slash", "Bleed"], fight.Skills.Select(s => s.Name));
        // From [2000, 0, 2000, 31000, -5], only 0 and 2000 survive: they are sorted, the duplicate
        // is merged, and the out-of-range values are dropped.
        Assert.Equal([0L, 2000L], fight.Skills[0].Times);
        Assert.True(fight.Skills[1].Dot);
        // 1,000 from Slash plus 200 from Bleed; the ally's 900,000 is excluded.
        Assert.Equal(1200, fight.Damage);
    }

    [Theory]
    [InlineData("no coach")]
    [InlineData("not a boss")]
    [InlineData("no target")]
    [InlineData("too short")]
    [InlineData("no damage")]
    public void Read_RejectsFightsThatCannotBeCoached(string fault)
    {
        // Each case breaks one requirement: a missing coach, a non-boss target, target 0, a battle
        // under one second, or negative damage.
        var snapshot = fault switch
        {
            "no coach" => Snapshot(coach: false),
            "not a boss" => Snapshot(boss: false),
            "no target" => Snapshot(target: 0),
            "too short" => Snapshot(battleMs: 999),
            _ => Snapshot(dmg: -200),
        };
        Assert.Null(CombatAnalysis.Read(snapshot));
    }

    /// <summary>
    /// Damage is dps × duration, so each fight's Dps equals the dps argument.
    /// </summary>
    static CombatFight Fight(string id, double dps, double duration = 60, string boss = "Tahabata", string job = "Gladiator", double hp = 1e6, bool demo = false, DateTimeOffset at = default) =>
        new() { Id = id, Boss = boss, Class = job, Duration = duration, MaxHp = hp, Demo = demo, At = at, Skills = [new() { Name = "Slash", Damage = dps * duration }] };

    [Fact]
    public void Best_ComparesOnlyTheSameBossClassModeHpAndSimilarLength()
    {
        var current = Fight("now", 100);
        // Every fight rated 900 is excluded, or it would win. Durations 44 and 76 fall outside
        // while 45 and 75 count, so the window around 60 s is ±25% inclusive. MaxHp 0 still
        // matches, and "best" at 200 beats "match" at 150.
        var history = new List<CombatFight>
        {
            Fight("now", 900), Fight("other boss", 900, boss: "Kromede"), Fight("other class", 900, job: "Cleric"),
            Fight("demo", 900, demo: true), Fight("short", 900, duration: 44), Fight("long", 900, duration: 76),
            Fight("other hp", 900, hp: 2e6), Fight("no dps", 0),
            Fight("match", 150, duration: 45), Fight("best", 200, duration: 75, hp: 0), Fight("slow", 50),
        };
        Assert.Equal("best", CombatAnalysis.Best(current, history)!.Id);
        // Fights under 5 seconds are never compared.
        Assert.Null(CombatAnalysis.Best(Fight("now", 100, duration: 4.9), [Fight("x", 200, duration: 4.9)]));
        // A fight whose boss is "Unknown boss" gets no comparison, even against one with the same
        // name.
        Assert.Null(CombatAnalysis.Best(Fight("now", 100, boss: "Unknown boss"), [Fight("x", 200, boss: "Unknown boss")]));
    }

    /// <summary>
    /// Direct hits fall at 0, 1, 3, 3 and 6 s; Bleed's DoT ticks fall at 2, 4 and 5 s.
    /// </summary>
    static CombatFight Rotation() => new()
    {
        Skills =
        [
            new() { Name = "Slash", Times = [0, 3000] },
            new() { Name = "Cleave", Times = [1000, 3000, 6000] },
            new() { Name = "Bleed", Dot = true, Times = [2000, 4000, 5000] },
        ],
    };

    [Fact]
    public void Gaps_IgnoreDotTicks_AndCountOnlyPausesOfTwoSecondsOrMore()
    {
        // Ignoring ticks, the gaps are 1, 2, 0 and 3 s, so the largest is 3. Pauses of at least 2
        // s add up to 2 + 3 = 5.
        Assert.Equal(3, CombatAnalysis.LargestGap(Rotation()));
        Assert.Equal(5, CombatAnalysis.SilentSeconds(Rotation()));
        var single = new CombatFight { Skills = [new() { Times = [0] }] };
        // A single hit has no gap at all, so both results are null.
        Assert.Null(CombatAnalysis.LargestGap(single));
        Assert.Null(CombatAnalysis.SilentSeconds(single));
    }

    [Fact]
    public void Opening_ListsDirectHitsInOrder_JoiningSimultaneousOnes_UpToTen()
    {
        // The two hits at 3 s become one step joined by " / ", which gives four steps.
        Assert.Equal("Slash → Cleave → Cleave / Slash → Cleave", CombatAnalysis.Opening(Rotation()));
        var spam = new CombatFight { Skills = [new() { Name = "Jab", Times = [.. Enumerable.Range(0, 12).Select(i => i * 100L)] }] };
        // Twelve hits are cut to ten steps.
        Assert.Equal(10, CombatAnalysis.Opening(spam).Split(" → ").Length);
    }

    [Fact]
    public void Save_SkipsShortFights_ReplacesTheSameFight_AndKeepsTheNewestForty()
    {
        var start = DateTimeOffset.UnixEpoch;
        var history = new List<CombatFight>();
        // A 4.9-second fight is below the 5-second minimum and is not stored.
        CombatAnalysis.Save(history, Fight("short", 100, duration: 4.9));
        Assert.Empty(history);
        CombatAnalysis.Save(history, Fight("a", 100, at: start));
        CombatAnalysis.Save(history, Fight("a", 100, demo: true, at: start));
        CombatAnalysis.Save(history, Fight("a", 120, at: start));
        // Three saves of Id "a" leave two fights. The demo copy is kept apart, and the 120 run
        // takes the place of the first one.
        Assert.Equal([120.0, 100.0], history.Select(f => f.Dps).Order().Reverse());
        for (int i = 1; i <= 45; i++) CombatAnalysis.Save(history, Fight("f" + i, 100, at: start.AddMinutes(i)));
        // 47 saved fights trimmed to 40. The two "a" fights at the epoch and f1 to f5 are the
        // oldest by At and are dropped. The list is newest first.
        Assert.Equal(40, history.Count);
        Assert.Equal("f45", history[0].Id);
        Assert.Equal("f6", history[^1].Id);
    }
}
