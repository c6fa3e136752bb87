/*
 * Checks DiscordWire framing and application-id validation, then DiscordPresence status changes.
 * Frames built by Frame or FrameBytes are fed through a MemoryStream into Read. The presence test
 * injects a connect delegate, so no real connection is opened.
 */
using System.Text.Json;
using AionMeter;
using Xunit;

namespace Aion2Nexus.Tests;

public class DiscordTests
{
    [Fact]
    public async Task Wire_FramesRoundTripThroughRead()
    {
        // Two frames sit back to back in one stream, so the second Read only succeeds if the first
        // consumes exactly its header and declared payload.
        var stream = new MemoryStream([.. DiscordWire.Frame(0, new { v = 1, client_id = "123" }), .. DiscordWire.FrameBytes(3, [])]);
        var (opcode, payload) = await DiscordWire.Read(stream, default);
        Assert.Equal(0, opcode);
        Assert.Equal("123", JsonDocument.Parse(payload).RootElement.GetProperty("client_id").GetString());
        var ping = await DiscordWire.Read(stream, default);
        Assert.Equal((3, 0), (ping.Opcode, ping.Payload.Length));
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(64 * 1024 + 1)]
    public async Task Wire_RejectsAnInvalidLength(int length)
    {
        var frame = DiscordWire.FrameBytes(1, []);
        // The length field starts at byte 4 of the header. It is overwritten with -1 and with one
        // byte over 64 KiB, and both must be refused.
        BitConverter.TryWriteBytes(frame.AsSpan(4), length);
        await Assert.ThrowsAsync<IOException>(() => DiscordWire.Read(new MemoryStream(frame), default));
    }

    /// <summary>
    /// Accepted: 18 digits. Refused: 16 or 21 digits, all zeros, a 20-digit value above
    /// ulong.MaxValue, and the built-in ApplicationId default.
    /// </summary>
    [Theory]
    [InlineData("123456789012345678", true)]
    [InlineData(IntegrationOptions.ApplicationId, false)]
    [InlineData("1234567890123456", false)]
    [InlineData("123456789012345678901", false)]
    [InlineData("000000000000000000", false)]
    [InlineData("99999999999999999999", false)]
    public void Wire_ApplicationIdIsASnowflake(string id, bool valid) => Assert.Equal(valid, DiscordWire.ValidApplicationId(id));

    static async Task<string> WaitFor(DiscordPresence presence, string status)
    {
        // Status can change after Configure or SetGameRunning returns, so this polls up to 100
        // times at 50 ms (about five seconds) and returns whatever status it ends on.
        for (int i = 0; i < 100 && presence.Status != status; i++) await Task.Delay(50);
        return presence.Status;
    }

    [Fact]
    public async Task Presence_WithTheAppsOptionsAsksForAnApplicationId_AndNeverConnects()
    {
        int connects = 0;
        // Interlocked keeps the count right if the delegate runs off the test thread. The test
        // expects zero calls with the default options.
        using var presence = new DiscordPresence((_, _) => { Interlocked.Increment(ref connects); return Task.FromResult<Stream?>(null); });
        var options = new CompanionData().Integrations;
        presence.Configure(options);
        presence.SetGameRunning(true);
        Assert.Equal("Add a Discord Application ID to connect", await WaitFor(presence, "Add a Discord Application ID to connect"));
        presence.Configure(options with { DiscordEnabled = false });
        Assert.Equal("Discord presence disabled", await WaitFor(presence, "Discord presence disabled"));
        Assert.Equal(0, connects);
    }
}
