/*
 * Tracks network health for an on-screen overlay and can install a Windows QoS policy for the
 * game. NetworkPriority runs PowerShell scripts through a replaceable runner, one at a time behind
 * a semaphore, and records whether its uniquely named policy might exist so that restore,
 * including Dispose, can remove it. NetworkOverlayWindow learns the server address and game ping
 * from snapshots raised by the meter's Updated event. Every two seconds it probes that address
 * with ICMP into a rolling NetworkProbeStats window and renders ping, loss and optional FPS into a
 * draggable topmost label whose position is saved per display layout.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net;
using System.Net.NetworkInformation;

namespace AionMeter;

/// <summary>
/// Stamp holds Unix milliseconds; CurrentPing fills it from the snapshot's pingMeasuredAt value.
/// </summary>
public record PingSample(double Ms, string Source, string Endpoint, long Stamp);
/// <summary>
/// PolicyMayExist marks outcomes where a policy could have been left behind, so a restore is still
/// attempted after a failed apply.
/// </summary>
public record NetworkCommandResult(bool Success, string Message, bool PolicyMayExist = false);

public sealed class NetworkPriority : IDisposable
{
    /// <summary>
    /// A fresh suffix per instance means restore only removes the policy this instance created.
    /// </summary>
    private readonly string policy = "Aion2Nexus-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Falls back to the PowerShell runner below when the caller supplies none.
    /// </summary>
    private readonly Func<string, Task<NetworkCommandResult>> execute;
    /// <summary>
    /// Allows one apply or restore at a time so that overlapping commands cannot interleave updates
    /// to mayExist and Applied.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private bool mayExist;
    public bool Applied { get; private set; }
    public bool NeedsRestore => mayExist;
    public string Status { get; private set; } = "Network priority is off";
    public NetworkPriority(Func<string, Task<NetworkCommandResult>>? runner = null) => execute = runner ?? Execute;

    public async Task ApplyAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try { if (Applied) return;
        // The flag is raised before the command runs, so if the runner throws, it stays set and a
        // later restore still tries to remove the policy.
        bool existed = mayExist; mayExist = true;
        // The script refuses to run without administrator rights. It creates a policy matching
        // AION2.exe with DSCP value 34 in the active store and sets $nexusCreated once creation
        // succeeds, then reads the policy back and fails if the value differs.
        var result = await execute($$"""$admin=([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator); if(-not $admin){throw 'Open Aion2Nexus.exe and accept the Windows administrator prompt to apply network QoS.'}; New-NetQosPolicy -Name '{{policy}}' -AppPathNameMatchCondition 'AION2.exe' -IPProtocolMatchCondition Both -NetworkProfile All -DSCPAction 34 -PolicyStore ActiveStore -ErrorAction Stop | Out-Null; $nexusCreated=$true; $p=Get-NetQosPolicy -Name '{{policy}}' -PolicyStore ActiveStore -ErrorAction Stop; if($p.DSCPAction -ne 34){throw 'QoS verification failed'}""").ConfigureAwait(false);
        // Once set, the flag is cleared only by a successful restore; a failed apply that got as
        // far as creating the policy keeps it set.
        mayExist = existed || result.Success || result.PolicyMayExist;
        Applied = result.Success;
        Status = Applied ? "AION 2 QoS policy installed · router support required" : "Network QoS not applied: " + result.Message; }
        finally { gate.Release(); }
    }

    public async Task RestoreAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        // Nothing to remove if no apply could have created the policy.
        try { if (!mayExist) { Status = "Network priority is off"; return; }
        // Removal runs only when a policy with this name is listed, so restoring after it is
        // already gone still succeeds.
        var result = await execute($"$p=Get-NetQosPolicy -PolicyStore ActiveStore -ErrorAction Stop | Where-Object Name -eq '{policy}'; if($p){{Remove-NetQosPolicy -Name '{policy}' -PolicyStore ActiveStore -Confirm:$false -ErrorAction Stop}}").ConfigureAwait(false);
        // On failure both flags stay as they were, so restore can be retried.
        if (result.Success) { Applied = false; mayExist = false; Status = "Nexus QoS policy removed"; }
        else Status = "Could not remove Nexus QoS policy: " + result.Message; }
        finally { gate.Release(); }
    }

    private static async Task<NetworkCommandResult> Execute(string body)
    {
        // Any error becomes one compressed JSON line whose keys match NetworkCommandResult's
        // parameters, and a failure also exits with code 1; $nexusCreated starts false so
        // PolicyMayExist is true only if the body set it.
        var script = "$ErrorActionPreference='Stop'; $nexusCreated=$false; try { " + body + "; @{Success=$true;Message='OK';PolicyMayExist=$nexusCreated} | ConvertTo-Json -Compress } catch { @{Success=$false;Message=$_.Exception.Message;PolicyMayExist=$nexusCreated} | ConvertTo-Json -Compress; exit 1 }";
        var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add("-NoProfile"); info.ArgumentList.Add("-NonInteractive"); info.ArgumentList.Add("-EncodedCommand");
        // -EncodedCommand takes base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no command-line quoting.
        info.ArgumentList.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
        // Failures to start or communicate with the process fall to the outer filter and report no
        // possible policy, because the script never ran.
        try
        {
            using var process = Process.Start(info)!;
            // Both streams are drained before waiting so a full output pipe cannot stall the child
            // process.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            // After 12 seconds the process tree is killed and the result reports that a policy may
            // exist, since the script may have stopped partway.
            try { await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { try { process.Kill(true); } catch (InvalidOperationException) { } return new NetworkCommandResult(false, "Windows QoS command timed out. Restore may be required.", true); }
            var output = (await outputTask.ConfigureAwait(false)).Trim();
            var error = (await errorTask.ConfigureAwait(false)).Trim();
            // Success needs both the JSON flag and exit code 0.
            try { var parsed = JsonSerializer.Deserialize<NetworkCommandResult>(output); if (parsed != null) return parsed with { Success = parsed.Success && process.ExitCode == 0 }; }
            catch (JsonException) { }
            // Output that does not parse counts as failure with a policy possibly left, showing at
            // most 300 characters of stderr.
            return new NetworkCommandResult(false, string.IsNullOrWhiteSpace(error) ? "Windows did not confirm the QoS change" : error[..Math.Min(300, error.Length)], true);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { return new NetworkCommandResult(false, e.Message); }
    }
    /// <summary>
    /// Blocks the calling thread until restore finishes.
    /// </summary>
    public void Dispose() => RestoreAsync().GetAwaiter().GetResult();
}

/// <summary>
/// Keeps the outcomes of the last 60 probes; Add drops the oldest beyond that.
/// </summary>
public class NetworkProbeStats
{
    private readonly Queue<bool> outcomes = new();
    public int Count => outcomes.Count;
    /// <summary>
    /// Null until at least one probe in the window has succeeded, so a host that blocks ICMP is not
    /// shown as 100% loss; for example, 57 successes and 3 timeouts give 5.0.
    /// </summary>
    public double? LossPercent => outcomes.Any(ok => ok) ? 100d * outcomes.Count(ok => !ok) / outcomes.Count : null;
    public void Add(bool success) { outcomes.Enqueue(success); while (outcomes.Count > 60) outcomes.Dequeue(); }
    public void Clear() => outcomes.Clear();
}

public class NetworkOverlayWindow : Window
{
    /// <summary>
    /// Index of the extended window style, plus its tool-window and app-window bits.
    /// </summary>
    private const int GwlExStyle = -20, ToolWindow = 0x00000080, AppWindow = 0x00040000;
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowStyle(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowStyle(nint hwnd, int index, int style);
    private void HideFromTaskSwitcher()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Setting the tool-window bit and clearing the app-window bit keeps the overlay out of the
        // taskbar and the Alt+Tab list.
        SetWindowStyle(hwnd, GwlExStyle, (GetWindowStyle(hwnd, GwlExStyle) | ToolWindow) & ~AppWindow);
    }
    internal bool HiddenFromTaskSwitcher
    {
        get
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int style = GetWindowStyle(hwnd, GwlExStyle);
            // A zero handle means no native window exists yet, so the result is false.
            return hwnd != IntPtr.Zero && (style & ToolWindow) != 0 && (style & AppWindow) == 0;
        }
    }
    private readonly MainWindow meter; private readonly TextBlock label = new() { Text = "Ping: —  |  Packet Loss: —", FontSize = 12, Foreground = Brushes.White };
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly NetworkProbeStats stats = new();
    /// <summary>
    /// gamePingAt is Unix milliseconds, with 0 meaning no stamp.
    /// </summary>
    private readonly Border frame; private string? target; private int? gamePing; private long gamePingAt;
    /// <summary>
    /// generation is bumped whenever the target, enabled state or shutdown changes, so an in-flight
    /// probe can tell its result is outdated; busy stops probes from overlapping.
    /// </summary>
    private DateTime lastSnapshot; private bool busy, enabled, shutdown; private int generation;
    public Func<double?>? FpsProvider { get; set; }
    public Func<string>? FpsDiagnosticProvider { get; set; }
    public bool ServerKnown => target != null;
    /// <summary>
    /// Checks run in order: disabled, no server, snapshot older than 5 seconds, no successful probe
    /// yet, then a real estimate.
    /// </summary>
    public string LossDiagnostic => !enabled ? "Packet loss: tracker disabled." : target == null ? "Packet loss: waiting for a server endpoint." : (DateTime.UtcNow - lastSnapshot).TotalSeconds > 5 ? "Packet loss: capture data expired." : stats.LossPercent is null ? "Packet loss: no successful ICMP baseline (" + stats.Count + " probes). The server may block probes; this is not proof of game packet loss." : "Packet loss: ICMP probe estimate, " + stats.Count + " samples; not game TCP loss.";
    public PingSample? CurrentPing
    {
        get
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Null when disabled, with no server, or when no snapshot has arrived for over 5
            // seconds.
            if (!enabled || target == null || (DateTime.UtcNow - lastSnapshot).TotalSeconds > 5) return null;
            if (gamePing is { } ms && gamePingAt is > 0 and var at)
            {
                var age = now - at;
                // The reply must be 0 to 4999 ms old; a stamp in the future gives a negative age
                // and is rejected.
                if (age >= 0 && age < 5000) return new PingSample(ms, "Game reply", target, at);
            }
            return null;
        }
    }

    private string layoutKey = "";

    public NetworkOverlayWindow(MainWindow meter)
    {
        this.meter = meter; Title = "Aion 2 Network Tracker"; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true; Background = Brushes.Transparent; SizeToContent = SizeToContent.WidthAndHeight; ShowInTaskbar = false; ShowActivated = false;
        Topmost = true; WindowStartupLocation = WindowStartupLocation.Manual;
        // Applied both when the handle is created and on load.
        SourceInitialized += (_, _) => HideFromTaskSwitcher();
        Loaded += (_, _) => HideFromTaskSwitcher();
        frame = new Border { Child = label, Padding = new Thickness(9, 6, 9, 6), CornerRadius = new CornerRadius(4), BorderBrush = new SolidColorBrush(Color.FromArgb(100, 95, 185, 215)), BorderThickness = new Thickness(1) };
        Content = frame; layoutKey = MainWindow.DisplayLayoutKey; RestoreLayout();
        // If the restored position falls outside the virtual screen, allowing 120 by 40 for the
        // window, it moves 40 pixels in from the screen's top-left corner.
        if (Left < SystemParameters.VirtualScreenLeft || Left > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 120 || Top < SystemParameters.VirtualScreenTop || Top > SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 40) { Left = SystemParameters.VirtualScreenLeft + 40; Top = SystemParameters.VirtualScreenTop + 40; }
        // Dragging works only when unlocked, and the new position is saved even if DragMove
        // throws.
        MouseLeftButtonDown += (_, e) => { if (!meter.CurrentSettings.NetworkLocked && e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch (InvalidOperationException) { } StoreLayout(); meter.PersistSettings(); } };
        SystemParameters.StaticPropertyChanged += DisplayChanged;
        // Until Shutdown sets its flag, closing only hides and disables the overlay and persists
        // it as turned off.
        Closing += (_, e) => { if (!shutdown) { e.Cancel = true; SetEnabled(false); meter.CurrentSettings.ShowNetworkOverlay = false; meter.PersistSettings(); } };
        // Redraws first so the label ages out stale values, then probes.
        timer.Tick += async (_, _) => { Render(); await Probe(); };
        meter.Updated += Snapshot;
    }

    public void SetEnabled(bool value)
    {
        // Repeated calls are ignored; any real change discards the collected loss samples and
        // invalidates pending probes.
        if (value == enabled) return; enabled = value; generation++; stats.Clear();
        // The latest snapshot is applied at once so the label does not wait for the next update.
        if (value) { RefreshAppearance(); if (meter.Latest is var latest && latest.HasValue) Snapshot(latest.Value); Render(); Show(); timer.Start(); }
        else { timer.Stop(); Hide(); }
    }

    public void RefreshAppearance()
    {
        // Opacity is clamped to 0.05 to 1 before scaling; 0.5 gives alpha 127.
        frame.Background = new SolidColorBrush(Color.FromArgb((byte)(255 * Math.Clamp(meter.CurrentSettings.Opacity, .05, 1)), 16, 32, 55));
        label.FontSize = OverlayLayout.Font(meter.CurrentSettings.NetworkFontSize);
        Render();
        // Layout runs before clamping so ActualWidth and ActualHeight reflect the new font size.
        UpdateLayout();
        ClampPosition();
    }

    private void ClampPosition()
    {
        Left = OverlayLayout.Clamp(Left, SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenWidth, Math.Max(ActualWidth, 120));
        Top = OverlayLayout.Clamp(Top, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenHeight, Math.Max(ActualHeight, 40));
    }

    private void StoreLayout()
    {
        var settings = meter.CurrentSettings; var layout = meter.LayoutFor(layoutKey);
        // Writes both the per-layout slot and the global fallback.
        layout.NetworkLeft = settings.NetworkLeft = Left;
        layout.NetworkTop = settings.NetworkTop = Top;
    }

    private void RestoreLayout()
    {
        var settings = meter.CurrentSettings; var layout = meter.LayoutFor(layoutKey);
        // Per-layout values win; the global values cover layouts seen for the first time.
        Left = OverlayLayout.Clamp(layout.NetworkLeft ?? settings.NetworkLeft, SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenWidth, Math.Max(ActualWidth, 120));
        Top = OverlayLayout.Clamp(layout.NetworkTop ?? settings.NetworkTop, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenHeight, Math.Max(ActualHeight, 40));
    }

    /// <summary>
    /// Runs on the window's dispatcher; the position is stored under the old layout key before the
    /// new key's position is loaded.
    /// </summary>
    private void DisplayChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Dispatcher.InvokeAsync(() =>
    {
        if (shutdown) return;
        var next = MainWindow.DisplayLayoutKey;
        if (next == layoutKey) return;
        StoreLayout();
        layoutKey = next;
        RestoreLayout();
        meter.PersistSettings();
    });

    private void Snapshot(JsonElement snapshot)
    {
        // Ping and stamp are reset on each snapshot, so a snapshot without them clears the shown
        // ping.
        if (!enabled) return; lastSnapshot = DateTime.UtcNow; string? next = null; gamePing = null; gamePingAt = 0;
        if (snapshot.TryGetProperty("network", out var network))
        {
            // Only a parseable, non-loopback address becomes the target.
            if (network.TryGetProperty("serverIp", out var ip) && ip.ValueKind == JsonValueKind.String && IPAddress.TryParse(ip.GetString(), out var parsed) && !IPAddress.IsLoopback(parsed)) next = parsed.ToString();
            if (network.TryGetProperty("pingMs", out var reply) && reply.ValueKind == JsonValueKind.Number && reply.TryGetInt32(out int ping)) gamePing = ping;
            if (network.TryGetProperty("pingMeasuredAt", out var stamped) && stamped.ValueKind == JsonValueKind.Number && stamped.TryGetInt64(out long at)) gamePingAt = at;
        }
        // A new server makes old samples meaningless, so they are discarded and pending probes
        // invalidated.
        if (next != target) { target = next; stats.Clear(); generation++; }
        Render();
    }

    private async Task Probe()
    {
        if (busy || !enabled || target == null || (DateTime.UtcNow - lastSnapshot).TotalSeconds > 5) return;
        busy = true; string probeTarget = target; int run = generation;
        try
        {
            // Waits at most 1200 ms per probe and sends a 16-byte zero payload.
            using var ping = new Ping(); var reply = await ping.SendPingAsync(probeTarget, 1200, new byte[16]);
            if (!enabled || run != generation) return;
            // Only timeouts count as loss; any other non-success status resets the window rather
            // than skewing the estimate.
            if (reply.Status == IPStatus.Success) stats.Add(true);
            else if (reply.Status == IPStatus.TimedOut) stats.Add(false);
            else stats.Clear();
        }
        catch (Exception e) when (e is PingException or System.Net.Sockets.SocketException or InvalidOperationException) { if (run == generation) stats.Clear(); }
        finally { busy = false; if (enabled) Render(); }
    }

    private void Render()
    {
        bool stale = (DateTime.UtcNow - lastSnapshot).TotalSeconds > 5;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Ping shows only if snapshots are fresh and the reply is under 5000 ms old; a reply
        // stamped 6000 ms ago shows as a dash.
        int? ms = !stale && gamePingAt is > 0 && now - gamePingAt < 5000 ? gamePing : null;
        var loss = stale ? null : stats.LossPercent;
        label.Text = (ms is null ? "Ping: —" : $"Ping: {ms} ms") + "  |  Packet Loss: " + (loss is null ? "—" : $"{loss:0.0}%");
        if (meter.CurrentSettings.ShowFps) label.Text += "\nFPS: " + (FpsProvider?.Invoke() is { } f ? $"{f:0}" : "—");
        label.ToolTip = (meter.CurrentSettings.NetworkLocked ? "Position locked. Unlock in Nexus Settings." : "Drag to move.") + "\n" + (CurrentPing is { } pingSample ? "Ping: fresh game reply." : "Ping: no fresh game reply. See Nexus Settings → Live data diagnostics.") + "\n" + LossDiagnostic + "\n" + (FpsDiagnosticProvider?.Invoke() ?? "FPS: see Nexus Settings.") + "\nTarget: " + (target ?? "waiting for a direct game connection");
    }

    public void Shutdown()
    {
        StoreLayout();
        meter.PersistSettings();
        // Position is saved first; setting shutdown lets the Close below pass the Closing handler
        // instead of being cancelled.
        shutdown = true; timer.Stop(); enabled = false; generation++;
        // Unsubscribing from the static event stops it from holding a reference to this window.
        meter.Updated -= Snapshot; SystemParameters.StaticPropertyChanged -= DisplayChanged; Close();
    }
}
