/*
 * Publishes a Discord Rich Presence activity over the desktop client's local IPC pipe. DiscordWire
 * holds the stateless parts: ID validation, the 8-byte-header frame format and the activity
 * object. DiscordPresence runs one background loop, started by the constructor, which reads
 * options, game state and character name that other threads write through volatile fields. The
 * loop connects and handshakes when needed and sends SET_ACTIVITY only when the serialized
 * activity changes. It then idles up to three seconds or until Configure signals. Pipe, protocol
 * and timeout failures drop the connection and the loop retries.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;

namespace AionMeter;

public static class DiscordWire
{
    /// <summary>
    /// Requires 17 to 20 ASCII digits that fit in a ulong and are not zero. A 20-digit value above
    /// ulong's maximum fails TryParse, and all zeros fail the last test.
    /// </summary>
    public static bool ValidApplicationId(string id) => id.Length is >= 17 and <= 20 && id.All(char.IsAsciiDigit) && ulong.TryParse(id, out ulong value) && value != 0;

    public static byte[] Frame(int opcode, object payload) => FrameBytes(opcode, JsonSerializer.SerializeToUtf8Bytes(payload));

    public static byte[] FrameBytes(int opcode, byte[] payload)
    {
        // Layout: opcode as a little-endian int32 in bytes 0-3, payload length in bytes 4-7,
        // payload from byte 8. A 30-byte payload gives a 38-byte frame with 30 in the length
        // field.
        var frame = new byte[8 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(0, 4), opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4, 4), payload.Length);
        payload.CopyTo(frame, 8);
        return frame;
    }

    public static async Task<(int Opcode, byte[] Payload)> Read(Stream stream, CancellationToken token)
    {
        var header = new byte[8];
        await stream.ReadExactlyAsync(header, token);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        // The length is checked before allocating, so a corrupt header cannot request a negative
        // or oversized buffer. Run catches the IOException and reconnects.
        if (length < 0 || length > 64 * 1024) throw new IOException("Invalid Discord frame length.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, token);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), payload);
    }

    /// <summary>
    /// Property names of this anonymous object become the JSON field names. While the game is not
    /// running the character name is ignored, and a blank image key leaves assets null.
    /// </summary>
    public static object Activity(bool gameRunning, long started, string imageKey, string characterName = "") => new
    {
        details = gameRunning ? "Playing AION 2 · Global" : "AION 2 companion",
        state = gameRunning ? string.IsNullOrWhiteSpace(characterName) ? "With Aion 2 Nexus" : "Character: " + characterName : "Planning the next session",
        timestamps = new { start = started },
        assets = string.IsNullOrWhiteSpace(imageKey) ? null : new { large_image = imageKey, large_text = "Aion 2 Nexus" }
    };
}

public sealed class DiscordPresence : IDisposable
{
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Starts empty with a maximum count of one. Configure releases it to cut a wait short, and
    /// releases made while a signal is already pending are dropped, so several quick changes cause
    /// a single wake-up.
    /// </summary>
    private readonly SemaphoreSlim configurationChanged = new(0, 1);
    private readonly Func<int, CancellationToken, Task<Stream?>> connect;
    private readonly Task worker;
    private volatile IntegrationOptions options = new();
    private volatile bool gameRunning;
    private volatile string characterName = "";
    private string status = "Discord presence disabled";
    private Stream? stream;
    private string connectedId = "";
    private bool published;
    private string lastPayload = "";
    private long started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private bool lastGameState;
    /// <summary>
    /// A read that can outlive one wait. Idle and ReadFrame reuse it instead of starting a second
    /// read, which would interleave frame bytes.
    /// </summary>
    private Task<(int Opcode, byte[] Payload)>? pendingRead;

    public string Status => Volatile.Read(ref status);

    public DiscordPresence(Func<int, CancellationToken, Task<Stream?>>? connector = null)
    {
        connect = connector ?? ConnectPipe;
        worker = Task.Run(Run);
    }

    public void Configure(IntegrationOptions value)
    {
        // Stores a copy of the record, and the volatile field lets the worker see it on its next
        // pass. SemaphoreFullException only means a signal is already pending.
        options = value with { };
        try { configurationChanged.Release(); }
        catch (SemaphoreFullException) { }
    }
    public void SetGameRunning(bool value) => gameRunning = value;
    /// <summary>
    /// Removes control characters, trims, and keeps at most 80 characters; null becomes empty. For
    /// example " Ab\tc " becomes "Abc".
    /// </summary>
    public void SetCharacterName(string value) { var name = new string((value ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim(); characterName = name[..Math.Min(80, name.Length)]; }

    private static async Task<Stream?> ConnectPipe(int index, CancellationToken token)
    {
        var pipe = new NamedPipeClientStream(".", "discord-ipc-" + index, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // Each pipe gets at most 150 ms, so a full ten-pipe scan takes about 1.5 s when
            // nothing answers. Expected failures return null so the caller moves to the next
            // index, while other exceptions such as cancellation are rethrown after disposal.
            await pipe.ConnectAsync(150, token);
            return pipe;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            pipe.Dispose();
            return null;
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
    }

    private async Task Write(int opcode, object payload, CancellationToken token) => await stream!.WriteAsync(DiscordWire.Frame(opcode, payload), token);

    private async Task<(int Opcode, byte[] Payload)> ReadFrame(CancellationToken token)
    {
        // The read uses the lifetime token rather than the caller's. A caller timeout therefore
        // abandons only the wait, and the running read stays for the next call.
        pendingRead ??= DiscordWire.Read(stream!, lifetime.Token);
        var frame = await pendingRead.WaitAsync(token);
        pendingRead = null;
        return frame;
    }

    private async Task Idle(CancellationToken token)
    {
        if (stream is null)
        {
            await configurationChanged.WaitAsync(3000, token);
            return;
        }
        pendingRead ??= DiscordWire.Read(stream, lifetime.Token);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
        var waitConfiguration = configurationChanged.WaitAsync(3000, wait.Token);
        var completed = await Task.WhenAny(pendingRead, waitConfiguration);
        // Cancelling the losing configuration wait keeps it from later consuming a Configure
        // signal meant for the next pass.
        wait.Cancel();
        if (!ReferenceEquals(completed, pendingRead)) return;
        var frame = await ReadFrame(token);
        // Opcode 3 is answered with opcode 4 echoing the payload, and opcode 2 means Discord
        // closed the pipe. Other frames are dropped.
        if (frame.Opcode == 3) await stream.WriteAsync(DiscordWire.FrameBytes(4, frame.Payload), token);
        else if (frame.Opcode == 2) throw new IOException("Discord closed the connection; reconnecting");
    }

    private async Task<JsonElement> Reply(Func<JsonElement, bool> matches, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Each request gets 2.5 s for its reply. Expiry surfaces as OperationCanceledException,
        // which Run reports as Discord not responding.
        timeout.CancelAfter(2500);
        while (true)
        {
            var frame = await ReadFrame(timeout.Token);
            if (frame.Opcode == 3) await stream!.WriteAsync(DiscordWire.FrameBytes(4, frame.Payload), timeout.Token);
            else if (frame.Opcode == 2) throw new IOException("Discord closed the connection.");
            else if (frame.Opcode == 1)
            {
                // Non-matching replies are skipped. Clone is needed because the document is
                // disposed when this block ends.
                using var document = JsonDocument.Parse(frame.Payload);
                var root = document.RootElement;
                if (root.TryGetProperty("evt", out var kind) && kind.GetString() == "ERROR") throw new IOException("Discord rejected the request. Check the Application ID and asset key.");
                if (matches(root)) return root.Clone();
            }
        }
    }

    private async Task SetActivity(object? activity, CancellationToken token)
    {
        // A fresh nonce lets Reply find this command's answer among other frames.
        string nonce = Guid.NewGuid().ToString();
        await Write(1, new { cmd = "SET_ACTIVITY", args = new { pid = Environment.ProcessId, activity }, nonce }, token);
        await Reply(root => root.TryGetProperty("nonce", out var value) && value.GetString() == nonce, token);
        published = activity is not null;
    }

    private async Task Disconnect()
    {
        if (stream is null) return;
        // Clears a shown activity before closing, within 500 ms and without waiting for a reply.
        // Failures are ignored because the pipe is closed right after.
        if (published)
        {
            try
            {
                using var clear = new CancellationTokenSource(500);
                await Write(1, new { cmd = "SET_ACTIVITY", args = new { pid = Environment.ProcessId, activity = (object?)null }, nonce = Guid.NewGuid().ToString() }, clear.Token);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
        }
        stream.Dispose();
        stream = null;
        // The abandoned read may fault after disposal, and touching its Exception marks that fault
        // as observed.
        _ = pendingRead?.ContinueWith(static task => _ = task.Exception, TaskContinuationOptions.OnlyOnFaulted);
        pendingRead = null;
        // Resetting these makes the next connection redo the handshake and resend the activity.
        connectedId = "";
        published = false;
        lastPayload = "";
    }

    private async Task Run()
    {
        var token = lifetime.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var current = options;
                    bool running = gameRunning;
                    // The start timestamp resets whenever the game state flips, so the shown
                    // elapsed time counts from the last change.
                    if (running != lastGameState)
                    {
                        lastGameState = running;
                        started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    }
                    if (!current.DiscordEnabled || !DiscordWire.ValidApplicationId(current.DiscordApplicationId) || (current.OnlyWhileGameRunning && !running))
                    {
                        await Disconnect();
                        status = !current.DiscordEnabled ? "Discord presence disabled" : !DiscordWire.ValidApplicationId(current.DiscordApplicationId) ? "Add a Discord Application ID to connect" : "Waiting for AION 2 to start";
                    }
                    else
                    {
                        // The handshake binds one client ID to the connection, so a changed ID
                        // needs a new connection.
                        if (connectedId != current.DiscordApplicationId) await Disconnect();
                        if (stream is null)
                        {
                            for (int index = 0; index < 10 && stream is null; index++) stream = await connect(index, token);
                            if (stream is null)
                            {
                                status = "Open the Discord desktop app; retrying automatically";
                                await configurationChanged.WaitAsync(3000, token);
                                continue;
                            }
                            // Handshake: opcode 0 with version and client ID, then wait for the
                            // READY event before sending commands.
                            await Write(0, new { v = 1, client_id = current.DiscordApplicationId }, token);
                            await Reply(root => root.TryGetProperty("evt", out var value) && value.GetString() == "READY", token);
                            connectedId = current.DiscordApplicationId;
                        }
                        var activity = DiscordWire.Activity(running, started, current.DiscordImageKey, characterName);
                        string payload = JsonSerializer.Serialize(activity);
                        // Comparing the serialized text avoids resending an unchanged activity on
                        // every pass.
                        if (payload != lastPayload)
                        {
                            await SetActivity(activity, token);
                            lastPayload = payload;
                        }
                        status = "Activity accepted by Discord · check your activity privacy settings";
                    }
                    await Idle(token);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or OperationCanceledException or ObjectDisposedException)
                {
                    if (token.IsCancellationRequested) break;
                    // Outside shutdown, a cancellation comes from Reply's timeout.
                    status = ex is OperationCanceledException ? "Discord did not respond; retrying" : ex.Message;
                    await Disconnect();
                }
                if (stream is null) await configurationChanged.WaitAsync(3000, token);
            }
        }
        catch (OperationCanceledException) { }
        finally { await Disconnect(); }
    }

    /// <summary>
    /// Waits up to 700 ms for the loop to end. If it is still running, the stream is disposed here
    /// to end its pending pipe I/O.
    /// </summary>
    public void Dispose()
    {
        lifetime.Cancel();
        try { worker.Wait(700); }
        catch (AggregateException) { }
        if (!worker.IsCompleted) stream?.Dispose();
    }
}
