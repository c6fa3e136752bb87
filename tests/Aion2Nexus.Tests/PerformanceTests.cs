/*
 * Exercises the game priority boost, network QoS, FPS sampling and before/after summaries through
 * injected fakes, so no real process priority, script run or network is touched. GamePerformance
 * takes a finder that returns IGameProcess objects, and NetworkPriority takes a script runner that
 * returns NetworkCommandResult. FpsSamples and PingComparison are fed lines or samples with
 * explicit timestamps.
 */
using System.ComponentModel;
using System.Diagnostics;
using AionMeter;
using Xunit;

namespace Aion2Nexus.Tests;

public class PerformanceTests
{
    /// <summary>
    /// Always reports Id 1. When Denied is set, the priority setter throws Win32Exception code 5
    /// (access denied) while the getter keeps working.
    /// </summary>
    sealed class FakeGame(ProcessPriorityClass priority) : IGameProcess
    {
        ProcessPriorityClass priority = priority;
        public int Id => 1;
        public bool HasExited { get; set; }
        public bool Denied { get; set; }
        public ProcessPriorityClass Priority { get => priority; set => priority = Denied ? throw new Win32Exception(5, "Access is denied") : value; }
        public void Dispose() { }
    }

    [Fact]
    public void Boost_RaisesNormalToAboveNormal_AndRestoresItOnDisable()
    {
        var game = new FakeGame(ProcessPriorityClass.Normal);
        using var boost = new GamePerformance(() => [game]);
        boost.SetEnabled(true);
        Assert.Equal((ProcessPriorityClass.AboveNormal, true, "Active · AION 2 CPU priority: Above normal"), (game.Priority, boost.IsEffective, boost.Status));
        boost.SetEnabled(false);
        Assert.Equal((ProcessPriorityClass.Normal, false, "Game performance is off · original priority restored"), (game.Priority, boost.IsEffective, boost.Status));
    }

    [Fact]
    public void Boost_LeavesHighAlone_AndDoesNotUndoAPriorityTheUserChangedSince()
    {
        FakeGame high = new(ProcessPriorityClass.High), normal = new(ProcessPriorityClass.Normal);
        using var boost = new GamePerformance(() => [high]);
        boost.SetEnabled(true);
        // A process already at High is left alone, yet the boost still counts as effective.
        Assert.Equal((ProcessPriorityClass.High, true, "AION 2 already has Above normal or higher priority"), (high.Priority, boost.IsEffective, boost.Status));

        using var second = new GamePerformance(() => [normal]);
        second.SetEnabled(true);
        // The user raises the priority after the boost, and disabling must not put it back to
        // Normal.
        normal.Priority = ProcessPriorityClass.RealTime;
        second.SetEnabled(false);
        Assert.Equal(ProcessPriorityClass.RealTime, normal.Priority);
    }

    [Fact]
    public void Boost_ReportsAccessDenied_AndAFinderFailure()
    {
        var game = new FakeGame(ProcessPriorityClass.Normal) { Denied = true };
        using var boost = new GamePerformance(() => [game]);
        boost.SetEnabled(true);
        Assert.StartsWith("Windows denied access to AION 2.", boost.Status);
        Assert.False(boost.IsEffective);

        // A finder that throws is reported through Status with its message instead of escaping
        // SetEnabled.
        using var blind = new GamePerformance(() => throw new InvalidOperationException("no snapshot"));
        blind.SetEnabled(true);
        Assert.Equal("Cannot inspect game priority: no snapshot", blind.Status);
    }

    [Fact]
    public void Boost_FailedRestoreCanBeRetried_AndARestartedGameIsRaisedAgain()
    {
        var game = new FakeGame(ProcessPriorityClass.Normal);
        var found = new[] { game };
        using var boost = new GamePerformance(() => found);
        boost.SetEnabled(true);
        game.Denied = true;
        boost.SetEnabled(false);
        // The failed restore stays pending, so the second SetEnabled(false) retries it and gets
        // back to Normal.
        Assert.StartsWith("Could not restore game priority.", boost.Status);
        game.Denied = false;
        boost.SetEnabled(false);
        Assert.Equal(ProcessPriorityClass.Normal, game.Priority);

        boost.SetEnabled(true);
        // The game exits and the finder finds nothing, so Tick falls back to waiting. The next
        // Tick sees a new process with the same Id and raises it as well.
        game.HasExited = true; found = [];
        boost.Tick();
        Assert.Equal("Enabled · waiting for AION 2", boost.Status);
        var restarted = new FakeGame(ProcessPriorityClass.Normal); // Windows reused the id
        found = [restarted];
        boost.Tick();
        Assert.Equal(ProcessPriorityClass.AboveNormal, restarted.Priority);
    }

    [Fact]
    public async Task Qos_AppliesAndRemovesTheSamePolicy()
    {
        var scripts = new List<string>();
        // Records each script. After apply, apply, restore only two scripts exist, so the second
        // ApplyAsync runs nothing.
        var qos = new NetworkPriority(s => { scripts.Add(s); return Task.FromResult(new NetworkCommandResult(true, "OK")); });
        await qos.ApplyAsync();
        await qos.ApplyAsync();
        Assert.True(qos.Applied && qos.NeedsRestore);
        Assert.Equal("AION 2 QoS policy installed · router support required", qos.Status);
        await qos.RestoreAsync();
        Assert.Equal((false, false, "Nexus QoS policy removed", 2), (qos.Applied, qos.NeedsRestore, qos.Status, scripts.Count));
        // The policy name is Aion2Nexus- plus 32 hex digits, and the removal script must target
        // that same name.
        var name = System.Text.RegularExpressions.Regex.Match(scripts[0], "Aion2Nexus-[0-9a-f]{32}").Value;
        Assert.Contains($"Remove-NetQosPolicy -Name '{name}'", scripts[1]);
    }

    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 1)]
    public async Task Qos_FailedApplyNeedsRestoreOnlyWhenThePolicyMayExist(bool mayExist, int runs)
    {
        int count = 0;
        // The third result field marks whether a failed install may have left a policy behind.
        // Only then does RestoreAsync run a removal, giving two runs instead of one.
        var qos = new NetworkPriority(_ => { count++; return Task.FromResult(new NetworkCommandResult(false, "timed out", mayExist)); });
        await qos.ApplyAsync();
        Assert.Equal((false, mayExist, "Network QoS not applied: timed out"), (qos.Applied, qos.NeedsRestore, qos.Status));
        await qos.RestoreAsync();
        Assert.Equal(runs, count);
    }

    [Fact]
    public async Task Qos_FailedRestoreKeepsNeedsRestore()
    {
        bool ok = true;
        var qos = new NetworkPriority(_ => Task.FromResult(new NetworkCommandResult(ok, ok ? "OK" : "denied")));
        await qos.ApplyAsync();
        ok = false;
        await qos.RestoreAsync();
        // A failed removal keeps both flags set, so a later RestoreAsync can try again.
        Assert.True(qos.NeedsRestore && qos.Applied);
        Assert.Equal("Could not remove Nexus QoS policy: denied", qos.Status);
    }

    /// <summary>
    /// The header starts with a byte order mark, which must not stop it from being recognised. Row
    /// formats with the invariant culture so the decimal point is a dot on any system locale.
    /// </summary>
    const string Header = "\uFEFFApplication,ProcessID,SwapChainAddress,Runtime,msBetweenPresents";
    static string Row(string app, double ms, string chain = "0x1") => $"\"{app}\",1234,{chain},DXGI,{ms.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    [Fact]
    public void Fps_AveragesTheGamesBusiestSwapChain_IgnoringEverythingElse()
    {
        var fps = new FpsSamples();
        fps.Add(Row("AION2.exe", 5), 0); // before the header
        fps.Add(Header, 0);
        for (int i = 0; i < 5; i++) fps.Add(Row("AION2.exe", 25), 0);
        for (int i = 0; i < 8; i++) fps.Add(Row("Discord.exe", 5), 0);
        for (int i = 0; i < 3; i++) fps.Add(Row("AION2.exe", 5, "0x2"), 0);
        // Frame times of zero, NaN, 1500 and non-numeric text are each rejected, as is a row with
        // an extra column.
        foreach (var bad in new[] { "0", "NaN", "1500", "x" }) fps.Add(Row("AION2.exe", 5).Replace(",5", "," + bad), 0);
        fps.Add(Row("AION2.exe", 5) + ",extra", 0);
        // Chain 0x1 has five 25 ms frames and chain 0x2 has three 5 ms frames. The busier 0x1
        // wins, giving 1000 / 25 = 40 FPS, and the eight Discord rows are ignored.
        Assert.Equal(40, fps.Read(0)!.Value, 3);
    }

    [Fact]
    public void Fps_NeedsFiveFramesWithinTheLastTwoSeconds()
    {
        var fps = new FpsSamples();
        fps.Add(Header, 0);
        // Four frames at t = 1 s are too few. The fifth produces a reading, which still counts at
        // t = 3 s but is gone at 3.01 s.
        for (int i = 0; i < 4; i++) fps.Add(Row("AION2.exe", 16), 1);
        Assert.Null(fps.Read(1));
        fps.Add(Row("AION2.exe", 16), 1);
        Assert.NotNull(fps.Read(3));
        Assert.Null(fps.Read(3.01));
    }

    [Theory]
    [InlineData(60.0, 66.0, false, "Optimization not applied")]
    [InlineData(null, 66.0, true, "Boost active · FPS measurement unavailable")]
    [InlineData(0.0, 66.0, true, "Boost active · FPS measurement unavailable")]
    [InlineData(60.0, 55.0, true, "Boost active")]
    [InlineData(60.0, 66.0, true, "gain")]
    public void Summary_NeverShowsAZeroOrNegativeGain(double? before, double? after, bool applied, string expected)
    {
        // 60 → 66 FPS is +6.0, and 6 / 60 is +10.0%. A drop to 55 shows only Boost active, and a
        // missing or zero baseline is reported as unavailable.
        if (expected == "gain") expected = $"FPS gain: +{6.0:0.0} (+{10.0:0.0}%) observed";
        Assert.Equal(expected, PerformanceSummary.Fps(before, after, applied));
    }

    static PingWindow? Window(string endpoint, params double[] ms)
    {
        var c = new PingComparison();
        // Timestamps 1000, 1001 and onward keep every sample distinct.
        for (int i = 0; i < ms.Length; i++) c.Add(new PingSample(ms[i], "Game reply", endpoint, 1000 + i));
        return c.Finish();
    }

    [Fact]
    public void Ping_ComparesGameRepliesFromOneServer()
    {
        var before = Window("1.2.3.4", 50, 60, 70);
        var after = Window("1.2.3.4", 40, 50, 60);
        Assert.Equal(new PingWindow(60, "Game reply", "1.2.3.4", 3), before);
        // Averages of 60 and 50 give a 10 ms drop, and n=3/3 shows the sample counts of both
        // windows.
        Assert.Equal($"Ping: {60.0:0.0} → {50.0:0.0} ms · {10.0:0.0} ms lower observed (Game reply, n=3/3)", PingComparison.Describe(before, after));
    }

    [Fact]
    public void Ping_RefusesMixedEndpointsReplaysAndOtherSources()
    {
        var c = new PingComparison();
        c.Add(new PingSample(50, "Game reply", "a", 1)); c.Add(new PingSample(50, "Game reply", "a", 2));
        c.Add(new PingSample(50, "Game reply", "b", 3));
        Assert.Null(c.Finish());

        c = new PingComparison();
        // Three samples share timestamp 7 and count once. The ICMP sample, the negative time and
        // timestamp 0 are dropped, so one usable sample yields no window.
        for (int i = 0; i < 3; i++) c.Add(new PingSample(50 + i, "Game reply", "a", 7));
        c.Add(new PingSample(50, "ICMP", "a", 8)); c.Add(new PingSample(-1, "Game reply", "a", 9)); c.Add(new PingSample(50, "Game reply", "a", 0));
        Assert.Null(c.Finish());
        c.Add(new PingSample(60, "Game reply", "a", 10)); c.Add(new PingSample(70, "Game reply", "a", 11));
        // With 60 and 70 added, the average is (50 + 60 + 70) / 3 = 60, so the first of the
        // repeated samples is the one kept.
        Assert.Equal(60, c.Finish()!.Average);
    }

    [Theory]
    [InlineData("none", "Ping change: unavailable · not enough fresh replies")]
    [InlineData("server", "Ping change: unavailable · measurement source / server changed")]
    [InlineData("worse", "higher observed")]
    [InlineData("same", "· unchanged observed")]
    public void Ping_DescribeWording(string change, string expected)
    {
        var before = new PingWindow(50, "Game reply", "a", 4);
        // 62.5 against 50 is worse and reads as higher, and an unchanged window reads as
        // unchanged.
        var after = change switch
        {
            "none" => null,
            "server" => before with { Endpoint = "b", Average = 40 },
            "worse" => before with { Average = 62.5 },
            _ => before,
        };
        Assert.Contains(expected, PingComparison.Describe(before, after));
    }
}
