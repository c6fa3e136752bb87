/*
 * Keeps the companion window's per-character records in a JSON data file and rebuilds its page
 * content whenever the user or incoming data calls Navigate. Meter snapshots arrive through
 * OnSnapshot, which creates or migrates the character record and updates its stats. OnSnapshot
 * then passes the snapshot to ObserveCoach, which tracks one pending single-boss capture.
 * CoachHeartbeat and FinishCoachCapture store that capture in the character's combat history once
 * it has been idle for 12 seconds, when the fight or character changes, or when the window closes.
 * Page builders such as CombatCoachPage and WhatNow use the shared helpers Card, Field, Choice and
 * ActionButton. Navigate clears the page-specific controls, so refresh code has to null-check them
 * before writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
namespace AionMeter
{
public partial class CompanionWindow : Window
{
    /// <summary>
    /// Capture currently being tracked for pendingProfile. A snapshot that reads a fight replaces
    /// it, and FinishCoachCapture clears it.
    /// </summary>
    private CombatFight pendingFight;

    /// <summary>
    /// UTC time when the pending capture's damage last changed. CoachHeartbeat measures the
    /// 12-second idle window from this point.
    /// </summary>
    private DateTimeOffset lastCoachDamage;

    /// <summary>
    /// Damage total the heartbeat last saved. It is reset to 0 whenever damage changes, so an
    /// unchanged capture is not written twice.
    /// </summary>
    private double savedCoachDamage;

    /// <summary>
    /// Live status line on the Combat Coach page. Navigate sets it to null, so it is only non-null
    /// while that page is shown.
    /// </summary>
    private System.Windows.Controls.TextBlock coachLive;

    private readonly MainWindow meter;

    private readonly NetworkOverlayWindow networkOverlay;

    /// <summary>
    /// Set while RefreshProfiles rebinds the profile list, so that ProfileChanged ignores the
    /// selection events the rebinding raises.
    /// </summary>
    private bool refreshing;

    /// <summary>
    /// Actor or class name handed to the Skills &amp; builds page. It is set from the latest
    /// capture or from the meter's SkillsRequested event.
    /// </summary>
    private string actorFocus;

    private System.Windows.Controls.TextBlock liveDiagnostics;

    private DiscordPresence discordPresence;

    private SteamInstallation steamInstallation;

    private System.Windows.Controls.TextBlock discordStatus;

    private System.Windows.Controls.TextBlock gameStatus;

    private System.Windows.Controls.TextBlock performanceStatus;

    private bool gameRunning;

    private bool guideUxChecked;

    private System.Windows.Controls.TextBlock homeStatus;

    private System.Windows.Controls.TextBlock homeSession;

    private System.Windows.Controls.Button homeLaunch;

    private DateTimeOffset? homeGameStarted;

    private bool searchReady;

    private System.Threading.CancellationTokenSource boostCancellation;

    private bool boostBusy;

    private System.Windows.Controls.Button boostButton;

    private System.Windows.Controls.ProgressBar boostProgress;

    private System.Windows.Controls.TextBlock boostLog;

    private System.Windows.Controls.TextBlock fpsResult;

    private NexusRelease offeredUpdate;

    private bool updateBusy;

    /// <summary>
    /// Win32 DWM call that sets a window attribute on the given window handle and returns an
    /// HRESULT.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Reads the snapshot's fight and updates the pending capture for the given character key. A
    /// change of character or fight first flushes the old capture.
    /// </summary>
    private void ObserveCoach(System.Text.Json.JsonElement snapshot, string profile)
    {
        CombatFight? fight = CombatAnalysis.Read(snapshot);
        // Finishes the old capture when the profile differs, or when a fight with a different Id
        // arrives. A snapshot with no fight for the same profile leaves the capture pending, so
        // the idle timeout can still save it.
        if (this.pendingFight != null && (profile != pendingProfile || fight != null && fight.Id != this.pendingFight.Id))
        {
            this.FinishCoachCapture();
        }
        if (fight == null)
        {
            return;
        }
        // Any change in damage restarts the idle clock and clears savedCoachDamage, which lets the
        // heartbeat save the grown capture again later.
        if (this.pendingFight == null || fight.Damage != this.pendingFight.Damage)
        {
            this.lastCoachDamage = DateTimeOffset.UtcNow;
            this.savedCoachDamage = 0;
        }
        // Must be computed before pendingFight is overwritten on the next line.
        bool isNewCapture = this.pendingFight == null;
        this.pendingFight = fight;
        this.pendingProfile = profile;
        // Re-renders the coach page only when a capture first appears for the profile being
        // viewed. After that, CoachHeartbeat updates the live text without rebuilding the page.
        if (isNewCapture && this.page == "Combat Coach" && this.key == profile)
        {
            this.Navigate("Combat Coach");
        }
    }

    /// <summary>
    /// Saves the pending capture only if it lasted at least 5 seconds and its character still
    /// exists. It clears the capture in every case, so a short fight is dropped.
    /// </summary>
    private void FinishCoachCapture()
    {
        if (pendingFight != null && pendingFight.Duration >= 5 && store.Characters.TryGetValue(pendingProfile, out CharacterData character))
        {
            CombatAnalysis.Save(character.CombatHistory, pendingFight);
            this.Save();
        }
        pendingFight = null;
        savedCoachDamage = 0;
    }

    /// <summary>
    /// Called with the current time. Example: a capture of 8 s and 50000 damage, with
    /// savedCoachDamage 0 and the last damage 12 s ago, is saved and savedCoachDamage becomes
    /// 50000. Later ticks skip saving until the damage changes.
    /// </summary>
    private void CoachHeartbeat(DateTimeOffset now)
    {
        if (pendingFight != null && pendingFight.Duration >= 5 && pendingFight.Damage != savedCoachDamage && (now - lastCoachDamage).TotalSeconds >= 12 && store.Characters.TryGetValue(pendingProfile, out CharacterData character))
        {
            CombatAnalysis.Save(character.CombatHistory, pendingFight);
            savedCoachDamage = pendingFight.Damage;
            this.Save();
            // Rebuilds the coach page so the newly saved capture appears in its picker.
            if (this.page == "Combat Coach" && this.key == pendingProfile)
            {
                this.Navigate("Combat Coach");
            }
        }
        // coachLive is null on every page except Combat Coach, so this status update happens only
        // while that page is shown.
        if (this.coachLive != null)
        {
            // Shows the waiting text when there is no capture or the capture belongs to a
            // different character than the one selected.
            this.coachLive.Text = this.pendingFight == null || pendingProfile != this.key
                ? "Waiting for your damage against a detected single boss. Ordinary mobs and mixed-target totals are excluded."
                : $"{pendingFight.Boss} · {pendingFight.Dps:N0} DPS · {pendingFight.Duration:0.0}s recorded · {(now - lastCoachDamage).TotalSeconds:0}s since your last recorded damage";
        }
    }

    /// <summary>
    /// Builds the Combat Coach page: a live status line, action buttons, and a picker over stored
    /// captures with the pending capture placed first.
    /// </summary>
    private void CombatCoachPage()
    {
        var page = this.Card("Your personal combat coach", "Single-boss captures are collected independently of DPS overlay filters. A capture is saved after 12 seconds without your damage, on boss/character changes, or on normal exit. This does not confirm a kill or a complete fight.");
        this.coachLive = Text("", 14, "#70D9F2");
        page.Children.Add(this.coachLive);
        // Fills the status text straight away instead of leaving it blank until the next heartbeat
        // tick.
        CoachHeartbeat(DateTimeOffset.UtcNow);
        this.ActionButton(page, "Review latest capture", delegate
        {
            // Takes the newest stored capture by At. With an empty history, actorFocus keeps its
            // previous value and the page still opens.
            var latest = Character.CombatHistory.OrderByDescending(f => f.At).FirstOrDefault();
            if (latest != null)
            {
                actorFocus = latest.Class;
            }
            this.Navigate("Skills & builds");
        });
        // Offered only when the pending capture belongs to the displayed character and has reached
        // the 5-second minimum that FinishCoachCapture also requires.
        if (pendingFight != null && pendingProfile == this.key && pendingFight.Duration >= 5)
        {
            this.ActionButton(page, "Save current capture", delegate
            {
                CombatAnalysis.Save(Character.CombatHistory, pendingFight);
                this.Persist("Capture saved.");
                this.Navigate("Combat Coach");
            });
        }
        // Only stored captures of at least 5 s with positive damage are listed.
        var captures = Character.CombatHistory.Where(f => f.Duration >= 5 && f.Damage > 0).ToList();
        if (pendingFight != null && pendingProfile == this.key)
        {
            // Removes any stored copy with the same Id, such as one saved by the heartbeat, so the
            // live capture is listed once and at the top.
            captures.RemoveAll(capture => capture.Id == pendingFight.Id);
            captures.Insert(0, pendingFight);
        }
        if (captures.Count == 0)
        {
            page.Children.Add(Text("No boss captures yet. Keep Nexus running during a boss fight, then return here. Your last 40 captures are stored per character.", 12, "#91ACC8"));
            return;
        }
        // Labels are numbered from 1. The empty selected value matches no item, so Choice selects
        // index 0, which is the pending or newest-listed capture.
        var picker = this.Choice(page, "Capture", captures.Select((f, i) => i + 1 + ". " + f.Boss + " · " + f.At.ToLocalTime().ToString("dd MMM HH:mm") + " · " + f.Dps.ToString("N0") + " DPS").ToList(), "");
        System.Windows.Controls.StackPanel review = new System.Windows.Controls.StackPanel();
        page.Children.Add(review);

        // CaptureReview draws the chosen capture into the review panel, now and on each picker
        // change.
        var coach = new CaptureReview { review = review, captures = captures, picker = picker, Owner = this };
        picker.SelectionChanged += coach.OnPickerChanged;
        coach.Render();
    }

    /// <summary>
    /// Builds the session-planning page. SessionPlanner owns the recommendation logic and reads the
    /// text boxes created here when the user saves.
    /// </summary>
    private void WhatNow()
    {
        this.EnsureChecklist();
        var page = this.Card("What should I do now?", "A short plan based on your character, unfinished checklist, scheduled events and optional energy/farming records. Ticket balances, inventory and completion are not detected automatically.");
        // Preselects the stored minutes, for example 45 gives "45 minutes". A value not in the
        // list falls back to "15 minutes" through Choice.
        var budget = this.Choice(page, "Time available", new[] { "15 minutes", "30 minutes", "45 minutes", "60 minutes", "90 minutes" }, Character.SessionMinutes + " minutes");
        var focus = this.Choice(page, "Focus", new[] { "All", "Gear", "Kina", "PvP" }, Character.SessionFocus);
        var recommendations = new System.Windows.Controls.StackPanel();
        page.Children.Add(recommendations);

        var planner = new SessionPlanner { recommendations = recommendations, budget = budget, focus = focus, Owner = this };
        budget.SelectionChanged += planner.OnBudgetChanged;
        focus.SelectionChanged += planner.OnFocusChanged;
        planner.Refresh();
        this.ActionButton(page, "Refresh recommendations", delegate
        {
            planner.RefreshNow();
            this.Persist("Recommendations refreshed.");
        });
        this.ActionButton(page, "Open daily / weekly checklist", planner.OpenProgress);
        var energy = this.Card("Optional personal estimates", "Only add these if useful. Energy and Kina cannot be inferred from combat damage; unconfigured values stay unknown. Event schedules are cached estimates, not a live server feed.");
        var energyPanel = new System.Windows.Controls.StackPanel();
        energy.Children.Add(new System.Windows.Controls.Expander
        {
            Header = "Update energy estimate",
            Content = energyPanel,
            Foreground = B("#DBE8F5"),
            Margin = new System.Windows.Thickness(0, 4, 0, 12)
        });
        EnergyData energyData = Character.Energy;
        // Fields stay empty until an estimate has been configured. Invariant culture keeps a dot
        // decimal separator, which matches how Number parses input.
        var amount = this.Field(energyPanel, "Current energy", energyData.Configured ? energyData.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
        var cap = this.Field(energyPanel, "Energy cap", energyData.Configured ? energyData.Cap.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
        var regen = this.Field(energyPanel, "Energy gained per tick", energyData.Configured ? energyData.Regen.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
        var interval = this.Field(energyPanel, "Minutes between ticks", energyData.Configured ? energyData.IntervalMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
        // The planner keeps these boxes and reads them inside SaveEnergy, after the user has
        // edited them.
        planner.amount = amount; planner.cap = cap; planner.regen = regen; planner.interval = interval;
        this.ActionButton(energyPanel, "Save energy estimate", delegate
        {
            // If this throws one of the exception types ActionButton catches, Persist is skipped
            // and the error message appears in Feedback.
            planner.SaveEnergy();
            this.Persist("Energy estimate saved.");
        });
        this.ActionButton(energyPanel, "Clear energy estimate", delegate
        {
            planner.ResetEnergy();
            this.Persist("Energy estimate cleared.");
        });
        System.Windows.Controls.StackPanel farmingPanel = new System.Windows.Controls.StackPanel();
        energy.Children.Add(new System.Windows.Controls.Expander {
            Header = "Log a farming result", Content = farmingPanel, Foreground = B("#DBE8F5")
        });
        var name = this.Field(farmingPanel, "Activity / route", "");
        var duration = this.Field(farmingPanel, "Session length (minutes)", "");
        var result = this.Field(farmingPanel, "Net Kina earned (after costs)", "");
        planner.name = name; planner.duration = duration; planner.kina = result;
        this.ActionButton(farmingPanel, "Save farming result", delegate
        {
            // As with the energy estimate, a rejected entry leaves the store unsaved and shows its
            // message in Feedback.
            planner.AddFarm();
            this.Persist("Saved confirmed net result.");
        });
        energy.Children.Add(Text("Recommendations refresh when opened or requested. Start time and time estimates are suggestions; confirm requirements in-game.", 12, "#91ACC8"));
    }

    /// <summary>
    /// Record of the selected character. The indexer throws KeyNotFoundException if key is absent;
    /// the constructor ensures "local", the starting key, always exists.
    /// </summary>
    private CharacterData Character
    {
        get { return store.Characters[key]; }
    }

    /// <summary>
    /// Character key that pendingFight belongs to. Saves go into this character's history even if
    /// another profile is selected.
    /// </summary>
    private string pendingProfile = "";

    private CompanionData store = new CompanionData();

    /// <summary>
    /// Passing --demo on the command line selects a separate data file, so demo runs do not touch
    /// the normal store.
    /// </summary>
    private readonly string @file = AppPaths.DataFile(Environment.GetCommandLineArgs().Contains("--demo") ? "demo-companion-data.json" : "companion-data.json");

    /// <summary>
    /// Key of the selected character in store.Characters, in the form "serverId / name" for
    /// characters detected from snapshots.
    /// </summary>
    private string key = "local";

    /// <summary>
    /// Name of the current page. Navigate(page) re-renders it after profile or data changes.
    /// </summary>
    private string page = "Overview";

    /// <summary>
    /// Last character key seen in a snapshot. A change of key switches the selected profile to that
    /// character.
    /// </summary>
    private string lastDetected = "";

    /// <summary>
    /// One-second timer that drives Tick for as long as the window is open. It is stopped during
    /// Closing.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer heartbeat = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

    private readonly System.Windows.Threading.DispatcherTimer gameIntegrationTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

    private readonly GamePerformance performance = new GamePerformance(null);

    private readonly NetworkPriority networkPriority = new NetworkPriority(null);

    private readonly FpsMonitor fpsMonitor = new FpsMonitor();

    private readonly GuideData guide = ProgressionGuide.Load(null);

    private string searchText = "";

    /// <summary>
    /// On each tick it stops itself, takes the trimmed search text and opens the Guide page, so one
    /// search runs per 250 ms pause.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer searchDebounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };

    private string boostHistory = "Ready. Keep the game in the same scene during the before / after test.";

    private string boostResult = "FPS / ping change: not measured";

    private readonly RemoteUpdates remoteUpdates = new RemoteUpdates();

    private readonly System.Threading.CancellationTokenSource updateLifetime = new System.Threading.CancellationTokenSource();

    private readonly System.Windows.Threading.DispatcherTimer updateTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(6) };

    private readonly Dictionary<string, Action> pendingSettings = new Dictionary<string, Action>();

    private readonly System.Windows.Threading.DispatcherTimer settingsSaveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };

    /// <summary>
    /// Scheduled-event labels on the current page. The list is cleared on every Navigate, together
    /// with the page content.
    /// </summary>
    private readonly List<(ScheduledEvent, System.Windows.Controls.TextBlock)> scheduledLabels = new List<(ScheduledEvent, System.Windows.Controls.TextBlock)>();

    private readonly Dictionary<string, DateTimeOffset> alertedEvents = new Dictionary<string, DateTimeOffset>();

    /// <summary>
    /// Wires the window to the meter. The order is: load the store, ensure the "local" profile,
    /// build the tabs, subscribe to meter events, then render Overview.
    /// </summary>
    public CompanionWindow(MainWindow meter)
    {
        InitializeComponent();
        this.meter = meter;
        InitializeSettingsAutosave();
        InitializeRemoteUpdates();
        networkOverlay = new NetworkOverlayWindow(meter);
        string loadError = null;
        try
        {
            if (System.IO.File.Exists(@file))
            {
                // A file that deserializes to null is replaced with empty data.
                store = System.Text.Json.JsonSerializer.Deserialize<CompanionData>(System.IO.File.ReadAllText(@file)) ?? new CompanionData();
            }
        }
        catch (Exception ex)
        {
            // Keeps a copy of the unreadable file next to the original. The store stays empty, and
            // the next Save overwrites the original file.
            System.IO.File.Copy(@file, @file + ".bak", true);
            loadError = "Could not load saved data: " + ex.Message + " The unreadable file is kept as " + System.IO.Path.GetFileName(@file) + ".bak.";
        }
        // Guarantees the default key has a record, so Character works before any snapshot arrives.
        if (!store.Characters.ContainsKey("local"))
        {
            store.Characters["local"] = new CharacterData();
        }
        InitializeGameIntegrations();
        foreach (string name in new[] { "Overview", "Guide", "Skills & builds", "Boss & events", "Combat Coach", "Game Performance", "Settings" })
        {
            // DataContext holds the raw page name, which Navigate compares to mark the active tab.
            // Content shows the display title instead.
            var button = new System.Windows.Controls.Button
            {
                Content = ShellTitle(name),
                DataContext = name,
                Style = (Style)FindResource("TopTab")
            };
            // foreach gives each iteration its own name variable, so every button navigates to its
            // own page.
            button.Click += (_, _) => Navigate(name);
            Navigation.Children.Add(button);
        }
        SourceInitialized += (_, _) => ApplyShellEffects();
        searchDebounce.Tick += (_, _) => { searchDebounce.Stop(); searchText = ShellSearch.Text.Trim(); Navigate("Guide"); };
        meter.Updated += OnSnapshot;
        meter.SettingsRequested += () =>
        {
            Show();
            Activate();
            Navigate("Settings");
        };
        meter.SkillsRequested += actor =>
        {
            actorFocus = actor;
            Show();
            Activate();
            Navigate("Skills & builds");
        };
        // Order matters here. Pending settings and the open capture are flushed before the final
        // Save, and AllowShutdown is set so the meter window actually closes along with this one.
        Closing += (_, _) =>
        {
            FlushSettingsAutosave();
            FinishCoachCapture();
            heartbeat.Stop();
            Save();
            networkOverlay.Shutdown();
            meter.AllowShutdown = true;
            meter.Close();
        };
        heartbeat.Tick += (_, _) => Tick();
        heartbeat.Start();
        RefreshProfiles();
        Navigate("Overview");
        // Set after Navigate, because Navigate clears Feedback.
        if (loadError != null) Feedback.Text = loadError;
        Loaded += (_, _) =>
        {
            // The network overlay's visibility follows the meter's setting once the window has
            // loaded.
            networkOverlay.SetEnabled(meter.CurrentSettings.ShowNetworkOverlay);
            searchReady = true;
            Preview();
        };
    }

    /// <summary>
    /// Maps known theme hex colors, case-insensitively, to shared brush resources, for example
    /// "#70d9f2" becomes AccentBrush. Colors that are unmapped or missing from the resources become
    /// a new SolidColorBrush parsed from the hex string.
    /// </summary>
    private static System.Windows.Media.Brush B(string color)
    {
        string resource = color.ToUpperInvariant() switch
        {
            "#DBE8F5" or "#E6EFF9" or "#D8E4F0" or "#F1F5FB" => "PrimaryBrush",
            "#91ACC8" or "#A9C2DC" or "#A5B8CC" or "#8199B2" => "SecondaryBrush",
            "#57E3FF" or "#70D9F2" or "#70D2E8" => "AccentBrush",
            "#132237" => "CardBrush",
            "#273C55" or "#30475F" => "CardBorderBrush",
            "#167B9A" => "AccentButtonBrush",
            "#FFD188" => "WarnBrush",
            "#15283C" => "PrimaryBrush",
            _ => ""
        };
        if (resource != "" && Application.Current.TryFindResource(resource) is System.Windows.Media.Brush brush)
        {
            return brush;
        }
        return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
    }

    /// <summary>
    /// Maps a pixel size to a theme font-size resource, for example 17 gives SectionSize. When the
    /// lookup yields no double, the number passed in is used, for example 15 stays 15.
    /// </summary>
    private static double FontSizeToken(int size)
    {
        string resource = size switch
        {
            12 => "SecondarySize",
            13 or 14 => "BodySize",
            16 or 17 or 18 => "SectionSize",
            38 => "HeroSize",
            _ => ""
        };
        return Application.Current.TryFindResource(resource) is double value ? value : size;
    }

    private static System.Windows.Controls.TextBlock Text(string text, int size = 13, string color = "#DBE8F5")
    {
        return new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = FontSizeToken(size),
            Foreground = B(color),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        };
    }

    /// <summary>
    /// Appends a bordered card to the page and returns its inner panel, so callers add controls
    /// inside the card. FindResource throws if a card resource is missing.
    /// </summary>
    private System.Windows.Controls.StackPanel Card(string title, string note = null)
    {
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(Text(title, 17, "#DBE8F5"));
        if (note != null)
        {
            panel.Children.Add(Text(note, 12, "#91ACC8"));
        }
        PageContent.Children.Add(new System.Windows.Controls.Border
        {
            Background = B("#132237"),
            BorderBrush = B("#273C55"),
            BorderThickness = new Thickness(1),
            CornerRadius = (CornerRadius)FindResource("CardRadius"),
            Padding = (Thickness)FindResource("CardPadding"),
            Margin = (Thickness)FindResource("CardSpacing"),
            Child = panel
        });
        return panel;
    }

    /// <summary>
    /// Adds a caption and a text box to the panel, and returns the box so the caller can read it
    /// later.
    /// </summary>
    private System.Windows.Controls.TextBox Field(System.Windows.Controls.Panel parent, string label, string value = "")
    {
        parent.Children.Add(Text(label, 12, "#A9C2DC"));
        var box = new System.Windows.Controls.TextBox { Text = value };
        parent.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Selects the item equal to selected. When nothing matches, the first option is selected
    /// instead.
    /// </summary>
    private System.Windows.Controls.ComboBox Choice(System.Windows.Controls.Panel parent, string label, IEnumerable<string> options, string selected = "")
    {
        parent.Children.Add(Text(label, 12, "#A9C2DC"));
        var combo = new System.Windows.Controls.ComboBox { ItemsSource = options.ToList() };
        combo.SelectedItem = selected;
        if (combo.SelectedIndex < 0)
        {
            combo.SelectedIndex = 0;
        }
        parent.Children.Add(combo);
        return combo;
    }

    private System.Windows.Controls.CheckBox Toggle(System.Windows.Controls.Panel parent, string label, bool value)
    {
        var box = new System.Windows.Controls.CheckBox { Content = label, IsChecked = value };
        parent.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Adds a button whose action errors are shown in Feedback for format, argument, IO and access
    /// exceptions. Any other exception propagates out of the click handler.
    /// </summary>
    private void ActionButton(System.Windows.Controls.Panel parent, string label, Action action)
    {
        var button = new System.Windows.Controls.Button
        {
            Content = label,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = B("#167B9A"),
            Padding = new Thickness(16, 9, 16, 9),
            Margin = new Thickness(0, 6, 8, 8)
        };
        button.Click += (_, _) =>
        {
            try
            {
                action();
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                Feedback.Text = e.Message;
            }
        };
        parent.Children.Add(button);
    }

    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Float, so "1e3" gives 1000, while "12,5"
    /// or "NaN" raise FormatException. Values outside [min, max] are rejected the same way.
    /// </summary>
    private static double Number(System.Windows.Controls.TextBox box, string name, double min = 0, double max = 1e15)
    {
        if (!double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value) || value < min || value > max)
        {
            throw new FormatException($"{name}: enter a number between {min} and {max} (use a dot for decimals).");
        }
        return value;
    }

    /// <summary>
    /// Throws for empty or whitespace-only input, and otherwise returns the trimmed text.
    /// </summary>
    private static string Required(System.Windows.Controls.TextBox box, string label)
    {
        if (string.IsNullOrWhiteSpace(box.Text))
        {
            throw new FormatException(label + " is required.");
        }
        return box.Text.Trim();
    }

    /// <summary>
    /// items must be enumerable, or the cast throws InvalidCastException. Columns are generated
    /// from the item properties.
    /// </summary>
    private void Table(System.Windows.Controls.Panel parent, object items)
    {
        parent.Children.Add(new System.Windows.Controls.DataGrid
        {
            ItemsSource = (System.Collections.IEnumerable)items,
            IsReadOnly = true,
            AutoGenerateColumns = true,
            CanUserAddRows = false,
            MaxHeight = 270
        });
    }

    /// <summary>
    /// Writes to a .tmp file first and then moves it over the data file, so a failed write leaves
    /// the previous file in place.
    /// </summary>
    private void Save()
    {
        string json = System.Text.Json.JsonSerializer.Serialize(store, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        System.IO.File.WriteAllText(@file + ".tmp", json);
        System.IO.File.Move(@file + ".tmp", @file, true);
    }

    private void Persist(string message)
    {
        Save();
        Feedback.Text = message;
    }

    /// <summary>
    /// Binds the key/value pairs of the character dictionary. SelectedValuePath "Key" makes
    /// SelectedValue the character key string.
    /// </summary>
    private void RefreshProfiles()
    {
        refreshing = true;
        Profiles.SelectedValuePath = "Key";
        Profiles.ItemsSource = store.Characters.ToList();
        Profiles.SelectedValue = key;
        refreshing = false;
    }

    /// <summary>
    /// Switches the selected character and re-renders the current page for it.
    /// </summary>
    private void ProfileChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (refreshing || Profiles.SelectedValue is not string selected)
        {
            return;
        }
        key = selected;
        Navigate(page);
    }

    /// <summary>
    /// Handles each meter snapshot. It updates the status label, creates or migrates the character
    /// record, copies class and stats, follows character switches and feeds the combat coach.
    /// </summary>
    private void OnSnapshot(System.Text.Json.JsonElement snapshot)
    {
        ConnectionLabel.Text = snapshot.GetProperty("status").GetString() + (meter.HotkeyWarning == null ? "" : "\n" + meter.HotkeyWarning);
        System.Text.Json.JsonElement profile = snapshot.GetProperty("profile");
        string name = profile.GetProperty("name").GetString();
        // A snapshot without a character name changes only the status label and skips coach
        // tracking.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        // Key format is server id plus name, for example serverId 12 and name "Hero" give "12 /
        // Hero".
        string id = profile.GetProperty("serverId").ToString() + " / " + name;
        bool changed = false;
        if (!store.Characters.TryGetValue(id, out CharacterData character))
        {
            // Migrates an older record stored under "0 / name" or "manual / name" to the new key,
            // so earlier data carries over. The "0 / name" key is not migrated onto itself.
            string legacy = store.Characters.ContainsKey("0 / " + name) && id != "0 / " + name
                ? "0 / " + name
                : store.Characters.ContainsKey("manual / " + name) ? "manual / " + name : null;
            if (legacy != null)
            {
                character = store.Characters[legacy];
                store.Characters.Remove(legacy);
            }
            else
            {
                character = new CharacterData { Name = name };
            }
            store.Characters[id] = character;
            changed = true;
        }
        System.Text.Json.JsonElement characterClass = profile.GetProperty("class");
        // A null class leaves the stored class unchanged.
        if (characterClass.ValueKind != System.Text.Json.JsonValueKind.Null && character.Class != characterClass.ToString())
        {
            character.Class = characterClass.ToString();
            changed = true;
        }
        var stats = new (string Property, double? Current)[]
        {
            ("level", character.Level),
            ("gearScore", character.GearScore),
            ("combatPower", character.CombatPower)
        };
        foreach (var (property, current) in stats)
        {
            System.Text.Json.JsonElement value = profile.GetProperty(property);
            // Only numeric values count. Comparing against a null stored value always counts as a
            // change, so the first reading is stored.
            if (value.ValueKind == System.Text.Json.JsonValueKind.Number && value.GetDouble() != current)
            {
                double number = value.GetDouble();
                if (property == "level")
                {
                    // Level is truncated to an int, for example 45.9 becomes 45.
                    character.Level = (int)number;
                }
                else if (property == "gearScore")
                {
                    character.GearScore = number;
                }
                else
                {
                    character.CombatPower = number;
                }
                changed = true;
            }
        }
        // The first snapshot from a different character selects that character and re-renders the
        // current page for it.
        if (lastDetected != id)
        {
            lastDetected = id;
            key = id;
            RefreshProfiles();
            Navigate(page);
        }
        // Runs on every named snapshot, including when nothing else changed, so capture damage
        // keeps being tracked.
        ObserveCoach(snapshot, id);
        if (changed)
        {
            Save();
            // Re-renders only the pages that show profile data, and only when the changed
            // character is the one displayed.
            if ((page == "Overview" || page == "Skills & builds" || page == "Guide") && key == id)
            {
                Navigate(page);
            }
        }
    }

    /// <summary>
    /// Enables the DPS setting and shows and focuses the meter window.
    /// </summary>
    private void OpenMeter()
    {
        meter.CurrentSettings.ShowDps = true;
        meter.UpdateSettings(meter.CurrentSettings);
        meter.ShowActivated = true;
        meter.Show();
        meter.Activate();
        Feedback.Text = "DPS overlay opened. Closing it keeps the Companion running.";
    }

    /// <summary>
    /// Rebuilds the page for target. Page-specific controls are first set to null so that timer
    /// updates skip controls left over from the previous page.
    /// </summary>
    private void Navigate(string target)
    {
        FlushSettingsAutosave();
        liveDiagnostics = null;
        homeStatus = null;
        homeSession = null;
        homeLaunch = null;
        coachLive = null;
        discordStatus = null;
        gameStatus = null;
        performanceStatus = null;
        boostButton = null;
        boostProgress = null;
        boostLog = null;
        fpsResult = null;
        page = target;
        PageTitle.Text = ShellTitle(target);
        PageSubtitle.Text = $"{Character.Name}  ·  {Character.Class}  ·  {(Character.Level.HasValue ? "Level " + Character.Level.ToString() : "Profile syncing")}";
        PageContent.Children.Clear();
        scheduledLabels.Clear();
        Feedback.Text = "";
        foreach (System.Windows.Controls.Button button in Navigation.Children)
        {
            string name = button.DataContext as string;
            bool home = target == "Progress" || target == "What should I do now?";
            button.Tag = name == (home ? "Overview" : target) ? "Active" : null;
        }
        // Unknown targets leave the content area empty, apart from the title and subtitle.
        switch (target)
        {
            case "Overview":
                LauncherHome();
                return;
            case "What should I do now?":
                WhatNow();
                return;
            case "Progress":
                SmartProgress();
                return;
            case "Guide":
                GuidePage();
                return;
            case "Skills & builds":
                SkillLibrary();
                return;
            case "Boss & events":
                ScheduledBosses();
                return;
            case "Combat Coach":
                CombatCoachPage();
                return;
            case "Game Performance":
                PerformancePage();
                return;
            case "Settings":
                Settings();
                break;
        }
    }
}
}
