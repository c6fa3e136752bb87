/*
 * Runs a WPF overlay that starts a child capture process, reads its standard output one JSON
 * snapshot per line on a background task, and hands each snapshot to the UI thread to rebuild a
 * DPS table. Settings are loaded from a JSON file when the window is built, applied to the window
 * and written back whenever they change. Window position and size are stored per display
 * arrangement, keyed by the virtual-screen geometry. Global hotkeys can only be registered once
 * the window handle exists, so registration runs in SourceInitialized and again on every Apply.
 * Win32 messages reach WindowMessage through an HwndSource hook.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace AionMeter;

public partial class MainWindow : Window
{
    /// <summary>
    /// Round-tripped through System.Text.Json. Properties missing from the file keep the
    /// initializer defaults shown here, and a missing file yields all defaults.
    /// </summary>
    public class Settings
    {
        public string CharacterName { get; set; } = "";
        public string CharacterId { get; set; } = "";
        public bool MyOnly { get; set; }
        public bool BossOnly { get; set; }
        public bool AlwaysOnTop { get; set; } = true;
        public bool ShowDps { get; set; } = true;
        public string ToggleHotkey { get; set; } = "Ctrl+T";
        public string ResetHotkey { get; set; } = "Ctrl+R";
        public double Opacity { get; set; } = .8;
        public double DpsFontSize { get; set; } = 12;
        public double NetworkFontSize { get; set; } = 12;
        public bool DpsLocked { get; set; }
        public bool NetworkLocked { get; set; }
        public bool DpsRank { get; set; } = true;
        public bool DpsDamage { get; set; } = true;
        public bool DpsCrit { get; set; } = true;
        public bool DpsShare { get; set; } = true;
        public bool ShowNetworkOverlay { get; set; }
        public bool ShowFps { get; set; }
        public double NetworkLeft { get; set; } = 40;
        public double NetworkTop { get; set; } = 40;
        /// <summary>
        /// Keyed by DisplayLayoutKey, so each monitor arrangement remembers its own overlay bounds.
        /// </summary>
        public Dictionary<string, OverlayLayout> Layouts { get; set; } = [];
    }
    /// <summary>
    /// Damage, Dps and Crit hold either the whole-fight figures or the boss-only figures, depending
    /// on BossOnly when the row was built.
    /// </summary>
    private record Row(long Id, string Name, string? Class, double Damage, double Dps, double Crit);

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint hwnd, int id);
    /// <summary>
    /// ToggleId and ResetId are the ids given to RegisterHotKey and compared against wParam of
    /// WM_HOTKEY. WmExitSizeMove arrives when a move or resize ends, including one started by
    /// DragMove.
    /// </summary>
    private const int ToggleId = 1, ResetId = 2, WmHotkey = 0x0312, WmExitSizeMove = 0x0232;
    /// <summary>
    /// Read once at type load. It selects a separate settings file and is forwarded to the engine
    /// as --demo.
    /// </summary>
    private static readonly bool Demo = Environment.GetCommandLineArgs().Contains("--demo");
    private static string SettingsFile => AppPaths.DataFile(Demo ? "demo-settings.json" : "settings.json");

    public Settings CurrentSettings { get; private set; }
    public event Action<JsonElement>? Updated;
    public event Action? SettingsRequested;
    public event Action<string?>? SkillsRequested;
    public JsonElement? Latest { get; private set; }
    public DateTimeOffset SnapshotAt { get; private set; }
    public string CaptureStatus { get; private set; } = "Waiting for the capture engine…";
    public bool ManagedByShell { get; set; }
    public bool AllowShutdown { get; set; }
    public string? HotkeyWarning { get; private set; }
    /// <summary>
    /// Whole-number invariant formatting keeps the key independent of culture, for example
    /// "3840x1080 at 0,0" for two side-by-side 1920x1080 screens.
    /// </summary>
    public static string DisplayLayoutKey => FormattableString.Invariant($"{SystemParameters.VirtualScreenWidth:0}x{SystemParameters.VirtualScreenHeight:0} at {SystemParameters.VirtualScreenLeft:0},{SystemParameters.VirtualScreenTop:0}");

    /// <summary>
    /// stopping is set during close so the reader task does not post a "stopped" status.
    /// engineError is written by the stderr event thread and read by the reader task, hence
    /// volatile.
    /// </summary>
    private Process? engine; private volatile bool stopping; private volatile string engineError = "";
    /// <summary>
    /// Key under which StoreLayout and RestoreLayout work. It changes only in DisplayChanged.
    /// </summary>
    private string layoutKey;

    public MainWindow()
    {
        InitializeComponent();
        // A file containing JSON null falls back to defaults. Malformed JSON throws out of the
        // constructor.
        CurrentSettings = File.Exists(SettingsFile) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile)) ?? new() : new();
        // The layout is restored before Apply. The RegisterHotkeys call inside Apply returns early
        // here because there is no handle yet; it runs for real in SourceInitialized.
        layoutKey = DisplayLayoutKey; RestoreLayout(); Apply();
        SourceInitialized += (_, _) => { HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WindowMessage); RegisterHotkeys(); };
        SystemParameters.StaticPropertyChanged += DisplayChanged;
        Closing += (_, e) =>
        {
            // Under a shell, closing only hides the window. The shell must set AllowShutdown
            // before Close actually ends the engine.
            if (ManagedByShell && !AllowShutdown) { e.Cancel = true; Hide(); return; }
            // Kill(true) ends the engine's whole process tree. Setting stopping first keeps the
            // reader task quiet when the pipe then closes.
            stopping = true; engine?.Kill(true); SystemParameters.StaticPropertyChanged -= DisplayChanged;
        };
        // Started last, because StartEngine may call Render, which needs CurrentSettings and the
        // XAML elements.
        StartEngine();
    }

    /// <summary>
    /// Rewrites the whole file as indented JSON, including every stored layout.
    /// </summary>
    public void PersistSettings() => File.WriteAllText(SettingsFile, JsonSerializer.Serialize(CurrentSettings, new JsonSerializerOptions { WriteIndented = true }));

    public void UpdateAppearanceSettings(Settings settings)
    {
        // A blank ID means auto-detect. "0", "-5" or "abc" throw before anything is assigned, so
        // CurrentSettings stays unchanged on failure.
        if (!string.IsNullOrWhiteSpace(settings.CharacterId) && (!long.TryParse(settings.CharacterId, out var id) || id <= 0))
            throw new FormatException("Actor ID must be a positive number, or blank for auto-detection.");
        // Stores the caller's object itself. Later edits to it alter the live settings until the
        // next Apply.
        CurrentSettings = settings; ReapplyDisplaySettings();
    }

    public void UpdateSettings(Settings settings)
    {
        UpdateAppearanceSettings(settings);
        // Only this path changes visibility. UpdateAppearanceSettings leaves the window shown or
        // hidden.
        if (settings.ShowDps) Show(); else Hide();
    }

    public void ReapplyDisplaySettings() { Apply(); PersistSettings(); }

    /// <summary>
    /// A missing key gets a fresh OverlayLayout added to Layouts, so even a lookup changes the
    /// settings that PersistSettings will write.
    /// </summary>
    public OverlayLayout LayoutFor(string key) => CurrentSettings.Layouts.TryGetValue(key, out var layout) ? layout : CurrentSettings.Layouts[key] = new();

    private void Apply()
    {
        var s = CurrentSettings;
        // OverlayLayout.Font keeps the size readable; per the tests it maps 8 to 10, 30 to 20, and
        // infinity to 12.
        Topmost = s.AlwaysOnTop; FontSize = OverlayLayout.Font(s.DpsFontSize);
        ResizeMode = s.DpsLocked ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
        // Only the alpha follows the setting: Opacity 0.8 gives (byte)204, and values outside 0.05
        // to 1 are clamped first.
        Surface.Background = new SolidColorBrush(Color.FromArgb((byte)(255 * Math.Clamp(s.Opacity, .05, 1)), 16, 32, 55));
        // Re-registering here makes a changed hotkey take effect at once. Render picks up column
        // and mode changes.
        RegisterHotkeys(); Render();
    }

    /// <summary>
    /// Copies the current bounds into memory only. Callers persist afterwards.
    /// </summary>
    private void StoreLayout()
    {
        var layout = LayoutFor(layoutKey);
        layout.DpsLeft = Left; layout.DpsTop = Top; layout.DpsWidth = Width; layout.DpsHeight = Height;
    }

    private void RestoreLayout()
    {
        var layout = LayoutFor(layoutKey);
        // A layout with no saved size keeps the size from XAML.
        Width = layout.DpsWidth ?? Width; Height = layout.DpsHeight ?? Height;
        // With no saved position the overlay starts 40 px in from the virtual screen's left edge.
        // Clamp keeps it on screen; for example, 1900 on a 1920-wide screen with a 120-wide window
        // becomes 1800.
        Left = OverlayLayout.Clamp(layout.DpsLeft ?? SystemParameters.VirtualScreenLeft + 40, SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenWidth, Width);
        Top = OverlayLayout.Clamp(layout.DpsTop ?? SystemParameters.VirtualScreenTop + 100, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenHeight, Height);
    }

    /// <summary>
    /// Posted to the dispatcher and acts only when the geometry key changes. It saves bounds under
    /// the old key, switches keys, restores the new arrangement's bounds and persists.
    /// </summary>
    private void DisplayChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Dispatcher.InvokeAsync(() =>
    {
        var next = DisplayLayoutKey;
        if (next == layoutKey) return;
        StoreLayout(); layoutKey = next; RestoreLayout(); PersistSettings();
    });

    private void RegisterHotkeys()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Before SourceInitialized the handle is 0 and nothing can be registered.
        if (hwnd == 0) return;
        // Both ids are freed first, so registering the same id again with a new key combination
        // succeeds.
        UnregisterHotKey(hwnd, ToggleId); UnregisterHotKey(hwnd, ResetId);
        // Collects the text of each hotkey that failed. For example, if only "Ctrl+R" fails, the
        // warning names just that one.
        var failed = new[] { (ToggleId, CurrentSettings.ToggleHotkey), (ResetId, CurrentSettings.ResetHotkey) }.Where(h => !Register(hwnd, h.Item1, h.Item2)).Select(h => h.Item2).ToList();
        HotkeyWarning = failed.Count == 0 ? null : "Hotkey " + string.Join(" and ", failed) + " could not be registered; another program may use it. Choose another in Settings.";
    }

    private static bool Register(nint hwnd, int id, string text)
    {
        // KeyGestureConverter parses text such as "Ctrl+R" into modifiers and a WPF key; the key
        // is converted to a virtual-key code for Win32. Text that cannot be parsed counts as a
        // failed registration rather than an exception.
        try { var gesture = (KeyGesture)new KeyGestureConverter().ConvertFromString(text)!; return RegisterHotKey(hwnd, id, (uint)gesture.Modifiers | 0x4000, (uint)KeyInterop.VirtualKeyFromKey(gesture.Key)); }
        catch (Exception e) when (e is FormatException or NotSupportedException or ArgumentException) { return false; }
    }

    private nint WindowMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Toggle flips visibility. Reset sends "reset" on the engine's stdin, and an IOException
        // from a closed pipe is ignored.
        if (msg == WmHotkey && wParam == ToggleId) { if (IsVisible) Hide(); else Show(); }
        else if (msg == WmHotkey && wParam == ResetId) { try { engine?.StandardInput.WriteLine("reset"); } catch (IOException) { } }
        else if (msg == WmExitSizeMove) { StoreLayout(); PersistSettings(); }
        // handled is never set, so WPF still processes every message.
        return 0;
    }

    private void StartEngine()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "engine", "CaptureEngine.exe");
        // The missing executable is reported in the status line, and no process or reader is
        // created.
        if (!File.Exists(exe)) { CaptureStatus = "Capture engine could not start: engine/CaptureEngine.exe is missing. Reinstall the full Nexus folder."; Render(); return; }
        try
        {
            // stdin carries the reset command, stdout carries snapshots, and stderr carries log
            // lines.
            var info = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            if (Demo) info.ArgumentList.Add("--demo");
            var process = engine = Process.Start(info)!;
            var log = AppPaths.DataFile("engine.log");
            // Each stderr line is appended to engine.log. The last one is kept for the exit
            // message.
            process.ErrorDataReceived += (_, e) => { if (e.Data is { } line) { engineError = line; File.AppendAllText(log, line + Environment.NewLine); } };
            process.BeginErrorReadLine();
            // The reader loop runs on the thread pool until stdout reaches end of file. Each
            // parsed snapshot is posted to the UI thread without waiting.
            Task.Run(async () =>
            {
                string status;
                try
                {
                    while (await process.StandardOutput.ReadLineAsync() is { } line)
                    {
                        // One malformed line throws JsonException and ends the loop, so the status
                        // shows the parse error.
                        var snapshot = JsonSerializer.Deserialize<JsonElement>(line);
                        _ = Dispatcher.InvokeAsync(() => Receive(snapshot));
                    }
                    await process.WaitForExitAsync();
                    status = $"Capture engine stopped (exit code {process.ExitCode}). {engineError}";
                }
                catch (Exception e) when (e is JsonException or IOException or InvalidOperationException) { status = "Capture engine stopped: " + e.Message; }
                // Skipped while closing, so a window that is shutting down is not updated.
                if (!stopping) _ = Dispatcher.InvokeAsync(() => { CaptureStatus = status; Render(); });
            });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { CaptureStatus = "Capture engine could not start: " + e.Message; Render(); }
    }

    private void Receive(JsonElement snapshot)
    {
        // Latest feeds Render and the Updated subscribers; SnapshotAt records the arrival time in
        // UTC.
        Latest = snapshot; SnapshotAt = DateTimeOffset.UtcNow; CaptureStatus = snapshot.GetProperty("status").GetString() ?? "";
        Render();
        Updated?.Invoke(snapshot);
    }

    private List<Row> Players(JsonElement snapshot)
    {
        var s = CurrentSettings;
        // The local player's id comes from coach.data.localPlayerId only when coach is an object
        // and the id is numeric. A JSON null coach gives null.
        long? localId = snapshot.GetProperty("coach") is { ValueKind: JsonValueKind.Object } coach && coach.GetProperty("data").TryGetProperty("localPlayerId", out var local) && local.ValueKind == JsonValueKind.Number ? local.GetInt64() : null;
        var me = snapshot.GetProperty("profile").GetProperty("name").GetString();
        // BossOnly switches all three figures to their boss fields. Rows with no damage are
        // dropped, so Share's total is positive whenever any row exists.
        var rows = snapshot.GetProperty("players").EnumerateArray().Select(p => new Row(p.GetProperty("id").GetInt64(), p.GetProperty("name").GetString() ?? "", p.GetProperty("class").GetString(),
            p.GetProperty(s.BossOnly ? "bossDamage" : "damage").GetDouble(), p.GetProperty(s.BossOnly ? "bossDps" : "dps").GetDouble(), p.GetProperty(s.BossOnly ? "bossCritRate" : "critRate").GetDouble())).Where(r => r.Damage > 0);
        // For MyOnly, the match order is the coach player id, then the profile name, then a
        // numeric CharacterId setting, then CharacterName. For example, with no coach and profile
        // name "Aria", only rows named Aria remain.
        if (s.MyOnly) rows = rows.Where(r => localId != null ? r.Id == localId : !string.IsNullOrEmpty(me) ? r.Name == me : long.TryParse(s.CharacterId, out var id) ? r.Id == id : r.Name == s.CharacterName);
        // Sorting by DPS makes the rank column equal the row position.
        return rows.OrderByDescending(r => r.Dps).ToList();
    }

    /// <summary>
    /// 1,234,567 gives "1.2M" and 4,500 gives "4.5k". The "0" format rounds, so 999.6 shows "1000"
    /// and 999,999 shows "1000.0k".
    /// </summary>
    private static string Short(double value) => value >= 1e6 ? $"{value / 1e6:0.0}M" : value >= 1e3 ? $"{value / 1e3:0.0}k" : $"{value:0}";

    /// <summary>
    /// Rebuilds the whole grid on every call. Player and DPS are always present, while the other
    /// columns follow the settings.
    /// </summary>
    private void Render()
    {
        var s = CurrentSettings; StatusText.Text = CaptureStatus;
        var players = Latest is { } snapshot ? Players(snapshot) : [];
        double total = players.Sum(p => p.Damage);
        var columns = new List<(string Head, Func<Row, int, string> Cell)>();
        if (s.DpsRank) columns.Add(("#", (_, i) => $"{i + 1}"));
        columns.Add(("Player", (p, _) => p.Name));
        columns.Add(("DPS", (p, _) => Short(p.Dps)));
        if (s.DpsDamage) columns.Add(("Damage", (p, _) => Short(p.Damage)));
        if (s.DpsCrit) columns.Add(("Crit", (p, _) => $"{p.Crit:0}%"));
        // The "0%" format multiplies by 100, so 250 of 1,000 total shows "25%".
        if (s.DpsShare) columns.Add(("Share", (p, _) => $"{p.Damage / total:0%}"));
        Table.Children.Clear(); Table.RowDefinitions.Clear(); Table.ColumnDefinitions.Clear();
        // The Player column takes the leftover width with a star size; the other columns size to
        // their content.
        foreach (var column in columns) Table.ColumnDefinitions.Add(new ColumnDefinition { Width = column.Head == "Player" ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        // Row 0 is the header and rows 1 through Count are players, so the loop runs Count + 1
        // times.
        for (int row = 0; row <= players.Count; row++)
        {
            Table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (row > 0)
            {
                var player = players[row - 1];
                // A transparent Border spanning the row receives clicks, because the text cells
                // below have hit testing off.
                var hit = new Border { Background = Brushes.Transparent, Cursor = Cursors.Hand };
                // player is declared inside the loop, so each row's handler reports its own class.
                hit.MouseLeftButtonDown += (_, e) => { e.Handled = true; SkillsRequested?.Invoke(player.Class); };
                Grid.SetRow(hit, row); Grid.SetColumnSpan(hit, columns.Count); Table.Children.Add(hit);
            }
            for (int c = 0; c < columns.Count; c++)
            {
                // The header is dimmed to 0.65. The last column has no right margin, and long text
                // is trimmed with an ellipsis.
                var cell = new TextBlock { Text = row == 0 ? columns[c].Head : columns[c].Cell(players[row - 1], row - 1), Opacity = row == 0 ? .65 : 1, IsHitTestVisible = false, Margin = new Thickness(0, 1, c == columns.Count - 1 ? 0 : 10, 1), TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = columns[c].Head == "Player" ? HorizontalAlignment.Left : HorizontalAlignment.Right };
                Grid.SetRow(cell, row); Grid.SetColumn(cell, c); Table.Children.Add(cell);
            }
        }
    }

    private void DragOverlay(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException when the button is no longer down, so that
        // case is ignored.
        if (!CurrentSettings.DpsLocked && e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch (InvalidOperationException) { }
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    private void SettingsClick(object sender, RoutedEventArgs e)
    {
        // Under a shell, the settings UI is opened by the event subscriber instead of a local
        // dialog.
        if (ManagedByShell) { SettingsRequested?.Invoke(); return; }
        var dialog = new SettingsWindow(CurrentSettings) { Owner = this };
        if (dialog.ShowDialog() == true) UpdateSettings(dialog.Result);
    }

    /// <summary>
    /// Self-check that applies all optional columns at font 18, then none at font 10. Each pass
    /// verifies the header order, one cell per column in every row, and the cell font size. The
    /// original settings are restored even when the check fails, and the PASS file is written only
    /// when both passes succeed.
    /// </summary>
    public void CheckOverlayCustomization()
    {
        // A JSON round trip makes a deep copy, needed because the loop changes CurrentSettings in
        // place.
        var original = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(CurrentSettings))!;
        try
        {
            foreach (var on in new[] { true, false })
            {
                var s = CurrentSettings;
                // Both 18 and 10 lie inside Font's 10 to 20 range, so the applied size should
                // equal the setting exactly. Cells inherit it from the window's FontSize.
                s.DpsFontSize = on ? 18 : 10; s.DpsRank = s.DpsDamage = s.DpsCrit = s.DpsShare = on;
                // This also writes the trial settings to disk; the restore in finally writes the
                // originals back.
                ReapplyDisplaySettings();
                string[] expected = on ? ["#", "Player", "DPS", "Damage", "Crit", "Share"] : ["Player", "DPS"];
                var cells = Table.Children.OfType<TextBlock>().ToList();
                // Three checks: the row-0 texts must equal the expected headers in order, every
                // row must hold exactly one TextBlock per column, and each cell's font size must
                // match.
                if (!cells.Where(t => Grid.GetRow(t) == 0).Select(t => t.Text).SequenceEqual(expected) || cells.GroupBy(Grid.GetRow).Any(r => r.Count() != expected.Length) || cells.Any(t => t.FontSize != s.DpsFontSize))
                    throw new InvalidOperationException("DPS overlay customization failed: columns or text size not applied.");
            }
        }
        finally { UpdateAppearanceSettings(original); }
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "overlay-customization-check.txt"), "PASS: DPS text size and rank, damage, crit and share columns apply live; Player and DPS stay visible; settings restored.");
    }
}
