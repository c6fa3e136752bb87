/*
 * Tests the diagnostics text that DataDiagnostics.Explain builds in four sections, the
 * NetworkProbeStats loss window, OverlayLayout's position and font clamps, and FpsMonitor's status
 * when PresentMon is absent.
 */
using AionMeter;
using Xunit;

namespace Aion2Nexus.Tests;

public class DiagnosticsTests
{
    /// <summary>
    /// Every flag is true. Each test case turns off pieces with a `with` copy.
    /// </summary>
    static readonly DiagnosticContext Good = new(GameRunning: true, FreshCapture: true, CaptureStatus: "Capturing", NetworkEnabled: true, ServerKnown: true,
        PingKnown: true, FpsEnabled: true, FpsKnown: true, FpsStatus: "Waiting for AION 2 frames", GearKnown: true, PowerKnown: true);

    /// <summary>
    /// Section indexes are 0 capture, 1 ping, 2 FPS and 3 character stats. When a state turns off
    /// several flags, the expected text shows which message takes priority; for example, an Npcap
    /// status wins over the game not running.
    /// </summary>
    [Theory]
    [InlineData(0, "npcap", "Check Npcap")]
    [InlineData(0, "stopped", "engine is not running")]
    [InlineData(0, "game off", "AION 2 is not running")]
    [InlineData(0, "stale waiting", "No recent parser update")]
    [InlineData(0, "waiting", "no game connection")]
    [InlineData(0, "good", "Parser updates are arriving")]
    [InlineData(1, "good", "Fresh game-reply")]
    [InlineData(1, "no ping, network off", "tracker is disabled")]
    [InlineData(1, "no ping, game off", "Waiting for the game")]
    [InlineData(1, "no ping, stale", "Waiting for recent capture")]
    [InlineData(1, "no ping, no server", "No direct game-server endpoint")]
    [InlineData(1, "no ping", "ICMP latency is not substituted")]
    [InlineData(2, "good", "Fresh PresentMon frames")]
    [InlineData(2, "no fps, fps off", "FPS capture is disabled")]
    [InlineData(2, "no fps, game off", "Waiting for the game")]
    [InlineData(2, "no fps", "Waiting for AION 2 frames. Keep the game rendering")]
    [InlineData(3, "no gear", "Gear score: Not received.  Combat power: Saved value available. These fields need")]
    [InlineData(3, "no power", "Gear score: Saved value available.  Combat power: Not received. These fields need")]
    public void Explain_NamesTheFirstMissingPieceOfEachSection(int section, string state, string expected)
    {
        // "no ping, stale" turns off both fresh capture and the server, yet expects the capture
        // message, so staleness is reported before a missing server.
        var c = state switch
        {
            "npcap" => Good with { CaptureStatus = "Npcap is not installed", GameRunning = false, FreshCapture = false },
            "stopped" => Good with { CaptureStatus = "Engine stopped", GameRunning = false },
            "game off" => Good with { GameRunning = false, FreshCapture = false },
            "stale waiting" => Good with { FreshCapture = false, CaptureStatus = "Waiting for game traffic" },
            "waiting" => Good with { CaptureStatus = "Waiting for game traffic" },
            "no ping, network off" => Good with { PingKnown = false, NetworkEnabled = false, GameRunning = false },
            "no ping, game off" => Good with { PingKnown = false, GameRunning = false, FreshCapture = false },
            "no ping, stale" => Good with { PingKnown = false, FreshCapture = false, ServerKnown = false },
            "no ping, no server" => Good with { PingKnown = false, ServerKnown = false },
            "no ping" => Good with { PingKnown = false },
            "no fps, fps off" => Good with { FpsKnown = false, FpsEnabled = false, GameRunning = false },
            "no fps, game off" => Good with { FpsKnown = false, GameRunning = false },
            "no fps" => Good with { FpsKnown = false },
            "no gear" => Good with { GearKnown = false },
            "no power" => Good with { PowerKnown = false },
            _ => Good,
        };
        // Sections are separated by blank lines, and exactly four must appear in every state.
        var sections = DataDiagnostics.Explain(c).Split("\n\n");
        Assert.Equal(4, sections.Length);
        Assert.Contains(expected, sections[section]);
    }

    [Fact]
    public void Explain_ShowsTheStatusAndNoExcuseWhenEverythingIsKnown()
    {
        var text = DataDiagnostics.Explain(Good);
        // The first line is "Capture · " followed by the raw capture status.
        Assert.StartsWith("Capture · Capturing\n", text);
        Assert.EndsWith("Character stats\nGear score: Saved value available.  Combat power: Saved value available.", text);
    }

    [Fact]
    public void ProbeStats_NeedsOneReplyAsBaseline_AndKeepsTheLastSixty()
    {
        var stats = new NetworkProbeStats();
        // With no reply yet there is no baseline, so the loss stays null after three failures.
        for (int i = 0; i < 3; i++) stats.Add(false);
        Assert.Null(stats.LossPercent);
        stats.Add(true);
        // One reply in four probes gives 75% loss.
        Assert.Equal(75, stats.LossPercent);
        for (int i = 0; i < 60; i++) stats.Add(true);
        // Sixty more replies push the old failures out; the window holds at 60 entries and the
        // loss drops to 0.
        Assert.Equal(60, stats.Count);
        Assert.Equal(0, stats.LossPercent);
    }

    /// <summary>
    /// With start 0, length 1920 and size 120, the allowed range is 0 to 1800. NaN maps to the
    /// start.
    /// </summary>
    [Theory]
    [InlineData(500, 500)]
    [InlineData(-300, 0)]
    [InlineData(1900, 1800)]
    [InlineData(double.NaN, 0)]
    public void Clamp_KeepsTheOverlayOnScreen(double value, double expected) =>
        Assert.Equal(expected, OverlayLayout.Clamp(value, 0, 1920, 120));

    /// <summary>
    /// The 120-wide overlay exceeds the 100-long screen, so it is pinned to the start at -1920.
    /// </summary>
    [Fact]
    public void Clamp_PinsAnOverlayWiderThanTheScreenToItsStart() =>
        Assert.Equal(-1920, OverlayLayout.Clamp(100, -1920, 100, 120));

    /// <summary>
    /// Sizes clamp to 10 through 20, and a non-finite size falls back to 12.
    /// </summary>
    [Theory]
    [InlineData(8, 10)]
    [InlineData(30, 20)]
    [InlineData(14, 14)]
    [InlineData(double.PositiveInfinity, 12)]
    public void Font_StaysReadable(double value, double expected) => Assert.Equal(expected, OverlayLayout.Font(value));

    [Fact]
    public void FpsMonitor_ReportsMissingPresentMon()
    {
        // Precondition: the test output holds no PresentMon executable, so enabling must report it
        // missing and give no FPS value.
        Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "PresentMon", "PresentMon.exe")));
        using var monitor = new FpsMonitor();
        monitor.SetEnabled(true);
        Assert.Equal("PresentMon missing; reinstall the full Nexus folder", monitor.Status);
        Assert.Null(monitor.Current);
        monitor.SetEnabled(false);
        Assert.Equal("FPS counter is off", monitor.Status);
    }
}
