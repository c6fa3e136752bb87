/*
 * Turns a DiagnosticContext snapshot into a plain-text report with four sections: capture, ping,
 * FPS and character stats. Each section's text comes from a chain of conditional expressions where
 * the first true condition wins, so earlier checks hide later ones. For example, a capture status
 * mentioning Npcap gives the Npcap message even when the game is not running. The report starts
 * with the raw capture status line, and the sections are separated by blank lines.
 */
namespace AionMeter;

public static class DataDiagnostics
{
    public static string Explain(DiagnosticContext c)
    {
        // The substring tests ignore case and run before the game and freshness flags. A status
        // containing "stopped" therefore reports the engine as not running even when GameRunning
        // is false.
        string capture = c.CaptureStatus.Contains("Npcap", StringComparison.OrdinalIgnoreCase) ? "Packet capture is unavailable. Check Npcap installation and engine.log." :
            c.CaptureStatus.Contains("stopped", StringComparison.OrdinalIgnoreCase) || c.CaptureStatus.Contains("could not start", StringComparison.OrdinalIgnoreCase) ? "The capture engine is not running. Check engine.log and restart Nexus." :
            !c.GameRunning ? "AION 2 is not running. Launch the game and log in." :
            !c.FreshCapture ? "No recent parser update. Check engine.log and restart Nexus if the engine stopped." :
            c.CaptureStatus.Contains("Waiting", StringComparison.OrdinalIgnoreCase) ? "Capture is running, but no game connection has been identified yet. Enter the world and perform a combat action." :
            "Parser updates are arriving. This does not guarantee that every profile field has been decoded.";
        // A known ping short-circuits every other check. Otherwise a disabled tracker is reported
        // first, then game state, capture freshness and the server endpoint.
        string ping = c.PingKnown ? "Fresh game-reply measurement available." :
            !c.NetworkEnabled ? "Network tracker is disabled. Enable it in Settings to collect ping." :
            !c.GameRunning ? "Waiting for the game." : !c.FreshCapture ? "Waiting for recent capture data." :
            !c.ServerKnown ? "No direct game-server endpoint decoded. Enter the world; a VPN or relay can hide the endpoint." :
            "No fresh game-reply timing (older than 5 seconds or not decoded). Keep playing; ICMP latency is not substituted.";
        string fps = c.FpsKnown ? "Fresh PresentMon frames available." :
            !c.FpsEnabled ? "FPS capture is disabled. Enable real FPS in Settings." :
            !c.GameRunning ? "Waiting for the game." :
            c.FpsStatus + ". Keep the game rendering. If frames still do not arrive, open Aion2Nexus.exe and accept the administrator prompt; check that PresentMon is included.";
        string identity = "Gear score: " + (c.GearKnown ? "Saved value available." : "Not received.") + "  Combat power: " + (c.PowerKnown ? "Saved value available." : "Not received.");
        // Either missing value is enough to append the roster hint.
        if (!c.GearKnown || !c.PowerKnown)
        {
            identity += " These fields need a matching decoded party roster; combat damage or level alone cannot supply them. Start Nexus before login, then join/update a party. If still missing, the message may need a parser update. The exact cause is not yet known.";
        }
        return "Capture · " + c.CaptureStatus + "\n" + capture + "\n\nPing\n" + ping + "\n\nFPS\n" + fps + "\n\nCharacter stats\n" + identity;
    }
}
