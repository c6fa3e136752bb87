/*
 * Tests SessionAdvisor.Recommend, CompanionMath planning, reset and energy, and GameCatalog.Next
 * against one fixed instant. Events are given as Korean local hours and minutes while Now and
 * every expected time are UTC, so each case shifts by nine hours.
 */
using AionMeter;
using Xunit;

namespace Aion2Nexus.Tests;

public class PlannerTests
{
    // Monday 5 October 2026, 09:00 in Korea (UTC+9).
    static readonly DateTimeOffset Now = new(2026, 10, 5, 0, 0, 0, TimeSpan.Zero);

    static ActivityData Task(string name, int minutes, double value = 10, int level = 0, double gear = 0, string goal = "Gear") =>
        new() { Name = name, Minutes = minutes, Value = value, MinLevel = level, MinGearScore = gear, Goal = goal };

    static List<string> Titles(CharacterData c, int minutes, string focus = "All", params ScheduledEvent[] events) =>
        SessionAdvisor.Recommend(c, minutes, focus, Now, events).Select(s => s.Title).ToList();

    [Fact]
    public void Recommend_PutsTheNextEventFirst_AndFitsActivitiesBeforeIt()
    {
        var c = new CharacterData { Level = 40, Activities = [Task("Short", 25), Task("Long", 30, 100)] };
        // Events are a name, an hour and a minute. With Now at 09:00, the daily reset at 09:10 is
        // not suggested and the rift is held back by level. Long needs the full 30 minutes before
        // the boss and is left out despite its value, while Short fits.
        ScheduledEvent[] events = [new("Field boss", 9, 30), new("Later boss", 11), new("Daily reset", 9, 10), new("Spacetime Rift", 9, 20)];
        var suggestions = SessionAdvisor.Recommend(c, 60, "All", Now, events);
        Assert.Equal(["Field boss in 30 minutes", "Short"], suggestions.Select(s => s.Title));
        Assert.Equal("Boss & events", suggestions[0].Page);
        Assert.Same(c.Activities[0], suggestions[1].Activity);
        c.Level = 45; // the rift opens at level 45
        // At level 45 the rift in 20 minutes comes first, and Short's 25 minutes no longer fit
        // before it.
        Assert.Equal(["Spacetime Rift in 20 minutes", "Field boss in 30 minutes"], Titles(c, 60, "All", events));
    }

    [Theory]
    [InlineData(15, true)]
    [InlineData(14, false)]
    public void Recommend_WarnsWhenEnergyCapsWithinTheSession(int minutes, bool warned)
    {
        // 80/100, +10 every 10 minutes, updated 5 minutes ago: capped in 15 minutes.
        var c = new CharacterData { Energy = new() { Configured = true, Amount = 80, Cap = 100, Regen = 10, IntervalMinutes = 10, At = Now.AddMinutes(-5) } };
        // Regen ticks land 5 and 15 minutes from now, reaching 90 and then 100, so a 14-minute
        // session ends before the cap.
        var energy = SessionAdvisor.Recommend(c, minutes, "All", Now, []).SingleOrDefault(s => s.Title == "Spend energy before it caps");
        Assert.Equal(warned, energy != null);
        if (warned) Assert.Contains("cap in about 15 minutes", energy!.Detail);
    }

    [Fact]
    public void Recommend_FiltersActivitiesByTimeLevelGearAndFocus_ResetsDueSoonFirst()
    {
        var soon = Task("Due soon", 20, value: 1); soon.ResetAt = Now.AddHours(5);
        var done = Task("Done", 5); done.Done = true;
        var c = new CharacterData
        {
            Level = 40, GearScore = 500,
            Activities = [Task("Best", 20, 100), soon, Task("High level", 5, 100, level: 41), Task("High gear", 5, 100, gear: 501),
                Task("Kina run", 5, 100, goal: "Kina"), done, Task("Fits", 10), Task("Too long", 31, 1000)],
        };
        // Due soon resets within five hours and is placed first, which leaves 10 minutes: Best no
        // longer fits, but Fits does. The level 41 task, the gear 501 task, the Kina goal, Done
        // and the 31-minute task are filtered out.
        Assert.Equal(["Due soon", "Fits"], Titles(c, 30, "Gear"));
    }

    [Fact]
    public void Recommend_SuggestsTheBestLoggedFarmWhenTenMinutesRemain()
    {
        var c = new CharacterData
        {
            Farms = [new() { Name = "Ruins", Minutes = 30, Kina = 300_000 }, new() { Name = "Ruins", Minutes = 30, Kina = 100_000 },
                new() { Name = "Fields", Minutes = 60, Kina = 350_000 }, new() { Name = "Lucky drop", Minutes = 5, Kina = 9_000_000 }],
        };
        // Ruins logs 400,000 Kina over two 30-minute runs, which is 400,000 an hour and beats
        // Fields at 350,000. The single 5-minute Lucky drop is not chosen despite its rate.
        var farm = SessionAdvisor.Recommend(c, 30, "Kina", Now, []).Single();
        Assert.Equal("Farm: Ruins", farm.Title);
        Assert.Contains($"Best logged rate: {400_000.0:N0} Kina/hour across 2 session(s). Up to 30 minutes fit", farm.Detail);
        c.Activities = [Task("Run", 21, goal: "Kina")];
        // A 21-minute run leaves 9 minutes, too few for a farm. Gear focus drops both the Kina run
        // and the farm.
        Assert.Equal(["Run"], Titles(c, 30, "Kina"));
        Assert.Empty(Titles(c, 30, "Gear"));
    }

    [Fact]
    public void Plan_TakesTheBestValuePerMinuteThatStillFits()
    {
        // Value per minute is a 10, c 8 and b 5, while locked is 100 but gated at level 10. Taking
        // a (30) then c (10) fills 40 minutes, so b no longer fits. Passing level 10 unlocks
        // locked, but gear 900 still blocks geared.
        var plan = CompanionMath.Plan([Task("b", 20, 100), Task("a", 30, 300), Task("c", 10, 80), Task("locked", 5, 500, level: 10)], 40, "All");
        Assert.Equal(["a", "c"], plan.Select(a => a.Name));
        Assert.Equal(["locked"], CompanionMath.Plan([Task("locked", 5, 500, level: 10), Task("geared", 5, 500, gear: 900)], 40, "All", level: 10).Select(a => a.Name));
    }

    [Fact]
    public void Reset_ClearsDoneAndMovesPastEveryElapsedCycle()
    {
        var weekly = new ActivityData { Done = true, RepeatDays = 7, ResetAt = Now.AddDays(-15) };
        Assert.True(CompanionMath.Reset(weekly, Now));
        Assert.False(weekly.Done);
        // 15 days overdue on a 7-day cycle steps -15 → -8 → -1 → +6 days.
        Assert.Equal(Now.AddDays(6), weekly.ResetAt);
        var pending = new ActivityData { Done = true, RepeatDays = 7, ResetAt = Now.AddMinutes(1) };
        var once = new ActivityData { Done = true, ResetAt = Now.AddDays(-1) };
        // An item that is not yet due, or that has no repeat interval, stays Done and Reset
        // returns false.
        Assert.False(CompanionMath.Reset(pending, Now) || CompanionMath.Reset(once, Now));
        Assert.True(pending.Done && once.Done);
    }

    /// <summary>
    /// 25 minutes hold two whole 10-minute intervals, adding 10. So 10 becomes 20, 95 caps at 100,
    /// -40 counts as 0 and gives 10, and unconfigured energy reads 0.
    /// </summary>
    [Theory]
    [InlineData(false, 10, 0)]
    [InlineData(true, 10, 20)]
    [InlineData(true, 95, 100)]
    [InlineData(true, -40, 10)]
    public void Energy_RegeneratesWholeIntervalsUpToTheCap(bool configured, double amount, double expected) =>
        Assert.Equal(expected, CompanionMath.Energy(new() { Configured = configured, Amount = amount, Cap = 100, Regen = 5, IntervalMinutes = 10, At = Now.AddMinutes(-25) }, Now));

    /// <summary>
    /// Hour 21 in Korea is 12:00 UTC. Days 5 and 0 are Friday and Sunday, so a Monday start gives
    /// Friday, and that exact Friday moment gives Sunday. Repeating every 3 hours from 01:00 Korean
    /// time, 09:00 gives 10:00 and 23:00 gives 01:00.
    /// </summary>
    [Theory]
    [InlineData(21, 0, "5,0", "2026-10-05T00:00Z", "2026-10-09T12:00Z")]
    [InlineData(21, 0, "5,0", "2026-10-09T12:00Z", "2026-10-11T12:00Z")]
    [InlineData(1, 3, null, "2026-10-05T00:00Z", "2026-10-05T01:00Z")]
    [InlineData(1, 3, null, "2026-10-05T14:00Z", "2026-10-05T16:00Z")]
    public void Next_FollowsKoreanTimeWeekdaysAndRepeats(int hour, int every, string? days, string now, string expected)
    {
        var entry = new ScheduledEvent("Event", hour, 0, every, days?.Split(',').Select(int.Parse).ToArray());
        var next = GameCatalog.Next(entry, DateTimeOffset.Parse(now));
        Assert.Equal(DateTimeOffset.Parse(expected), next);
        Assert.Equal(TimeSpan.Zero, next.Offset);
    }
}
