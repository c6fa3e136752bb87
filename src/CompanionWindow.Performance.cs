/*
 * Drives the companion window's boost page, its remote update checks and its settings autosave.
 * The boost flow keeps its state in shared fields: boostBusy, boostHistory, boostResult and
 * boostCancellation. RefreshBoostView copies that state into the controls that PerformancePage
 * creates. BoostAsync measures a baseline with CPU and network priority removed, applies both,
 * measures again and appends the pair to a JSON Lines file. Update checks and downloads are
 * serialized by updateBusy and stopped through updateLifetime when the window closes, while
 * settings edits are coalesced per key by a restartable timer and applied to a copy of the current
 * settings.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.Json;

namespace AionMeter;

public partial class CompanionWindow : Window
{
    /// <summary>
    /// Pushes the shared boost state into the page controls. Each control is null-checked so the
    /// method does nothing harmful before PerformancePage has built them. The label switches to
    /// "Measure again" once either CPU priority or the network policy is active, and the button
    /// stays disabled while measuring or in demo mode.
    /// </summary>
    private void RefreshBoostView()
    {
        if (boostButton is not null)
        {
            boostButton.IsEnabled = !boostBusy && !IsDemo;
            boostButton.Content = boostBusy
                ? "Measuring…"
                : performance.Enabled || networkPriority.Applied ? "Measure again" : "Boost performance";
        }
        if (boostProgress is not null)
        {
            boostProgress.IsIndeterminate = boostBusy;
            // The progress bar takes layout space only while a measurement runs.
            boostProgress.Visibility = boostBusy ? Visibility.Visible : Visibility.Collapsed;
        }
        if (boostLog is not null) boostLog.Text = boostHistory;
        if (fpsResult is not null) fpsResult.Text = boostResult;
    }
    private void LogBoost(string message)
    {
        // Produces lines such as "HH:mm:ss  message" with two spaces. The leading newline means
        // the history opens with an empty line after BoostAsync resets it to "". The immediate
        // refresh makes each BoostAsync step visible as it happens.
        boostHistory += "\n" + DateTime.Now.ToString("HH:mm:ss") + "  " + message;
        RefreshBoostView();
    }
    /// <summary>
    /// Builds the boost card and the explanation card and assigns the boostButton, boostProgress,
    /// fpsResult and boostLog fields that RefreshBoostView later fills. The final refresh makes the
    /// new controls show any state left from an earlier run.
    /// </summary>
    private void PerformancePage()
    {
        var card = Card("Boost your session", "Prioritize AION 2 CPU and network traffic, then measure real FPS and ping before / after. Keep the same scene, camera and settings for a useful comparison.");
        performanceStatus = Text("", 13, "#70D9F2");
        card.Children.Add(performanceStatus);
        // A 186 by 186 button whose template below uses a corner radius of 100, more than half its
        // size, so it renders as a circle.
        boostButton = new Button {
            Width = 186, Height = 186,
            Content = "Boost performance",
            FontSize = 16, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 18),
            Background = new LinearGradientBrush(
                Color.FromRgb(0x16, 0x7b, 0x9a),
                Color.FromRgb(0x18, 0x39, 0x64), 90),
            BorderBrush = B("#5AD9F4"), BorderThickness = new Thickness(3)
        };
        // Replaces the default button template so the corner radius can apply. The Border's
        // Background is bound to the button's own Background through TemplatedParent, which lets
        // the gradient set above show through; border brush and thickness are fixed here.
        var template = new FrameworkElementFactory(typeof(Border));
        template.SetValue(Border.CornerRadiusProperty, new CornerRadius(100));
        template.SetValue(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        template.SetValue(Border.BorderBrushProperty, B("#5AD9F4"));
        template.SetValue(Border.BorderThicknessProperty, new Thickness(3));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        template.AppendChild(presenter);
        boostButton.Template = new ControlTemplate(typeof(Button)) { VisualTree = template };
        // BoostAsync returns at once when a run is in progress, so repeated clicks cannot start
        // overlapping measurements.
        boostButton.Click += async (_, _) => await BoostAsync();
        card.Children.Add(boostButton);
        boostProgress = new ProgressBar { Height = 4, Margin = new Thickness(0, 0, 0, 16), Foreground = B("#5AD9F4"), Background = B("#20364C") };
        card.Children.Add(boostProgress);
        fpsResult = Text(boostResult, 20, "#70D9F2");
        card.Children.Add(fpsResult);
        // Cancels any running measurement before undoing both boosts. A pending Task.Delay in
        // BoostAsync then ends with OperationCanceledException, and the later token checks stop
        // the run from reapplying priority.
        ActionButton(card, "Restore CPU & network priority", async () => {
            boostCancellation?.Cancel();
            performance.SetEnabled(false);
            await networkPriority.RestoreAsync();
            boostResult = performance.Status + "\n" + networkPriority.Status;
            RefreshBoostView();
            UpdateGameIntegrations();
        });
        boostLog = Text(boostHistory, 12, "#A9C2DC");
        card.Children.Add(boostLog);

        var privacy = Card("What this changes", "Uses Above normal CPU priority and preserves a game already running at a higher priority. Original priority returns when restored or on normal Nexus exit. Network QoS marks AION2.exe traffic with DSCP 34 using a temporary Windows policy.");
        privacy.Children.Add(Text("FPS is the game's present rate from Windows graphics events (PresentMon). It is not monitor refresh rate. A before / after difference is an observation, not proof that boost caused it. GPU limits, FPS caps and changing scenes affect the result.", 12, "#91ACC8"));
        privacy.Children.Add(Text("Network priority only helps when your router honors DSCP and queues are congested. It does not shorten the server route. Ping comparisons require fresh replies from the same server and source. Only captured game replies are used for ping. Existing connections may require reconnecting before a new Windows policy affects them.", 12, "#91ACC8"));
        privacy.Children.Add(Text("Open Aion2Nexus.exe and accept the Windows administrator prompt. If access is still denied, the process or device may be protected. No FPS values are invented when measurements are unavailable.", 12, "#91ACC8"));
        RefreshBoostView();
        UpdateGameIntegrations();
    }
    /// <summary>
    /// Runs one before/after comparison: removes any active boost, waits 5 s for the user to switch
    /// to the game, measures, applies CPU priority and network QoS, waits 2 s, then measures again.
    /// It rechecks that the game is running after each measurement, because applying or comparing
    /// makes no sense once the process has gone.
    /// </summary>
    private async Task BoostAsync()
    {
        if (boostBusy || IsDemo) return;
        if (!SteamLauncher.IsRunning())
        {
            LogBoost("Start AION 2 before measuring performance.");
            return;
        }
        // The busy flag and a new token source are set before the first await. The finally block
        // below clears both on every path inside the try, including the early returns.
        boostBusy = true;
        boostCancellation = new CancellationTokenSource();
        var token = boostCancellation.Token;
        // Each run starts a fresh log and result, so older steps do not mix into this comparison.
        boostHistory = "";
        boostResult = "Preparing measurement…";
        RefreshBoostView();
        try
        {
            LogBoost("AION 2 process detected.");
            if (performance.Enabled)
            {
                // Measure a genuinely unboosted baseline. Otherwise the
                // second button press would compare boosted-to-boosted.
                performance.SetEnabled(false);
                LogBoost("Restored original priority for a fresh baseline.");
            }
            // Called unconditionally; whether removal worked is judged afterwards from
            // NeedsRestore rather than from this call.
            await networkPriority.RestoreAsync();
            // Catches a Restore click made while the policy removal was awaited.
            token.ThrowIfCancellationRequested();
            if (networkPriority.NeedsRestore)
            {
                // A stale policy would contaminate the baseline.
                boostResult = "Could not remove network policy for a clean baseline";
                LogBoost(networkPriority.Status);
                return;
            }
            // Enable graphics event capture before game switches.
            SetFpsEnabled(true);
            LogBoost("Graphics-event FPS capture enabled.");
            LogBoost("Switch to AION 2 now. Baseline starts in 5 seconds.");
            // Passing the token lets the Restore button cut this wait short.
            await Task.Delay(TimeSpan.FromSeconds(5), token);
            LogBoost("Measuring baseline FPS and ping for 10 seconds…");
            // Both values are nullable. A missing FPS value is reported at the end as not enough
            // frame data instead of being invented.
            var (before, pingBefore) = await MeasureSession(token);
            if (!SteamLauncher.IsRunning()) { boostResult = "Game exited · FPS change unavailable"; LogBoost("Game exited; boost was not applied."); return; }
            LogBoost("Applying Above normal CPU scheduling priority…");
            performance.SetEnabled(true);
            LogBoost(performance.Status);
            LogBoost("Applying temporary AION 2 network QoS policy…");
            await networkPriority.ApplyAsync();
            token.ThrowIfCancellationRequested();
            LogBoost(networkPriority.Status);
            await Task.Delay(TimeSpan.FromSeconds(2), token);
            LogBoost("Measuring FPS and ping with requested optimizations for 10 seconds…");
            var (after, pingAfter) = await MeasureSession(token);
            if (!SteamLauncher.IsRunning()) { boostResult = "Game exited · FPS change unavailable"; return; }
            // The last argument tells the summary whether either boost actually took effect, not
            // merely whether it was requested.
            boostResult = PerformanceSummary.Fps(before, after, performance.IsEffective || networkPriority.Applied);
            try
            {
                // Appends one JSON object per line, so earlier measurements are kept. A write
                // failure is only logged, and the on-screen result is still produced.
                File.AppendAllText(AppPaths.DataFile("performance-measurements.jsonl"),
                    JsonSerializer.Serialize(new {
                        atUtc = DateTimeOffset.UtcNow,
                        fpsBefore = before,
                        fpsAfter = after,
                        pingBefore,
                        pingAfter,
                        cpuBoost = performance.IsEffective,
                        networkBoost = networkPriority.Applied
                    }) + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LogBoost("Could not save measurement details: " + ex.Message);
            }
            boostResult += "\n" + PingComparison.Describe(pingBefore, pingAfter);
            // Notes are appended for each boost that did not apply, so a small or zero change can
            // be read in context.
            if (!networkPriority.Applied) boostResult += "\nNetwork QoS not applied";
            if (!performance.IsEffective) boostResult += "\nCPU priority not applied";
            // Either missing FPS value switches the message to the FPS monitor's status, which
            // explains why frame data was lacking.
            LogBoost(!before.HasValue || !after.HasValue ? "Not enough frame data. " + fpsMonitor.Status : "Measurement complete. Scene changes can affect this comparison.");
        }
        catch (OperationCanceledException)
        {
            // Whatever priority changes were already made stay as they are; the Restore handler
            // that cancels has undone them itself.
            boostResult = "Measurement cancelled";
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            boostResult = "Measurement unavailable";
            LogBoost(ex.Message);
        }
        finally
        {
            boostBusy = false;
            // Nulling the field after Dispose keeps the Restore handler's ?.Cancel() from reaching
            // a disposed source, which would throw.
            boostCancellation.Dispose();
            boostCancellation = null;
            RefreshBoostView(); UpdateGameIntegrations();
        }
    }
    /// <summary>
    /// Wires the automatic check cycle. On Loaded a first silent check runs, and the timer is
    /// started afterwards. Closing stops the timer, cancels updateLifetime (which also ends a
    /// download through its linked token) and disposes the update client.
    /// </summary>
    private void InitializeRemoteUpdates()
    {
        UpdateButton.ToolTip = $"Aion 2 Nexus {RemoteUpdates.DisplayVersion} · Updates from nexus-updates.example";
        updateTimer.Tick += async (_, _) => await CheckRemoteUpdatesAsync(manual: false);
        Loaded += async (_, _) =>
        {
            if (IsDemo) return;
            await CheckRemoteUpdatesAsync(manual: false);
            // The window may have closed during the awaited first check; starting the timer then
            // would schedule checks for a closed window.
            if (!updateLifetime.IsCancellationRequested) updateTimer.Start();
        };
        Closing += (_, _) =>
        {
            updateTimer.Stop();
            updateLifetime.Cancel();
            remoteUpdates.Dispose();
        };
    }
    /// <summary>
    /// One button serves two roles: it downloads when a check has already found a release,
    /// otherwise it checks by hand.
    /// </summary>
    private async void UpdateButtonClicked(object sender, RoutedEventArgs e)
    {
        if (updateBusy) return;
        if (offeredUpdate is not null) await DownloadRemoteUpdateAsync(offeredUpdate);
        else await CheckRemoteUpdatesAsync(manual: true);
    }
    /// <summary>
    /// The manual flag only controls user-facing feedback. Automatic checks speak up only when a
    /// release is found, while manual checks also report "up to date" and failures. updateBusy
    /// keeps checks from overlapping each other or a download.
    /// </summary>
    private async Task CheckRemoteUpdatesAsync(bool manual)
    {
        if (updateBusy || updateLifetime.IsCancellationRequested) return;
        if (IsDemo)
        {
            Feedback.Text = "Update checks are disabled in demo mode.";
            return;
        }
        updateBusy = true;
        UpdateButton.IsEnabled = false;
        UpdateButton.Content = "Checking…";
        try
        {
            // Each successful check replaces the offer; null means no newer release.
            offeredUpdate = await remoteUpdates.CheckAsync(updateLifetime.Token);
            UpdateButton.Content = offeredUpdate is null ? "Check for updates" : "Update available";
            UpdateButton.ToolTip = offeredUpdate is null
                ? $"Version {RemoteUpdates.DisplayVersion} is up to date."
                : $"Version {offeredUpdate.Version} · click to review";
            UpdateButton.FontWeight = offeredUpdate is null ? FontWeights.Normal : FontWeights.SemiBold;
            if (manual || offeredUpdate is not null)
                Feedback.Text = offeredUpdate is null ? "Nexus is up to date." : $"Nexus {offeredUpdate.Version} is available.";
        }
        catch (OperationCanceledException)
        {
            UpdateButton.Content = "Check for updates";
            if (manual) Feedback.Text = "The update check timed out or was cancelled.";
        }
        catch (Exception ex)
        {
            // A failed check drops any earlier offer, so the next click checks again. The
            // exception text goes to the tooltip and a generic message to the feedback line.
            offeredUpdate = null;
            UpdateButton.Content = "Check for updates";
            UpdateButton.ToolTip = "Could not check for updates: " + ex.Message;
            if (manual) Feedback.Text = "Could not check for updates. Check your connection and try again.";
        }
        finally
        {
            updateBusy = false;
            UpdateButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// Downloads with two confirmations, one before downloading and one before launching the
    /// installer. Cancellation comes from the linked source, which the download dialog receives and
    /// which also fires when updateLifetime is cancelled on close.
    /// </summary>
    private async Task DownloadRemoteUpdateAsync(NexusRelease release)
    {
        if (IsDemo || updateBusy || updateLifetime.IsCancellationRequested) return;
        var prompt = $"Aion 2 Nexus {release.Version}\n\n{release.Notes}\n\nDownload the verified Windows installer? Installation requires a separate confirmation.";
        if (System.Windows.MessageBox.Show(this, prompt, "Update available",
            MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
        updateBusy = true;
        UpdateButton.IsEnabled = false;
        // Disposed when the method returns, after the finally block has run.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(updateLifetime.Token);
        var dialog = new UpdateDownloadWindow(cancel) { Owner = this };
        dialog.Show();
        try
        {
            // Progress<int> captures the UI context it is created on, so these callbacks may touch
            // the button and dialog. Values are shown as percentages.
            var progress = new Progress<int>(value =>
            {
                UpdateButton.Content = $"Downloading {value}%";
                dialog.SetProgress(value);
            });
            var path = await remoteUpdates.DownloadAsync(release, progress, cancel.Token);
            dialog.Finish();
            if (System.Windows.MessageBox.Show(this,
                "The installer has been verified.\n\nClose Nexus and start setup now? Your profiles and settings will be kept. Windows may request administrator permission.",
                "Ready to update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                Feedback.Text = "Update downloaded and verified; installation was not started.";
                return;
            }
            // The file is checked against the release again right before launch, covering the time
            // the confirmation prompt stayed open.
            await ReleaseSecurity.VerifyFileAsync(path, release, cancel.Token);
            // Close raises the Closing handler (timer stopped, updateLifetime cancelled), but the
            // method keeps running, so setup still starts from the installer's own folder.
            Close();
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path)! });
        }
        catch (OperationCanceledException)
        {
            Feedback.Text = "Update download cancelled. Nothing was installed.";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, "The update was not installed.\n\n" + ex.Message,
                "Update stopped", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every path; the label goes back to "Update available" because offeredUpdate
            // is still set.
            dialog.Finish();
            updateBusy = false;
            UpdateButton.IsEnabled = true;
            UpdateButton.Content = "Update available";
        }
    }
    private void InitializeSettingsAutosave()
    {
        settingsSaveTimer.Tick += (_, _) => FlushSettingsAutosave();
    }
    /// <summary>
    /// Coalesces edits: a newer action for the same key replaces the older one, and restarting the
    /// timer moves the flush to one full interval after the last edit. Typing three characters into
    /// the name field queues three times under "name", but only the final action runs.
    /// </summary>
    private void QueueSettingsSave(string key, Action action)
    {
        // One pending action per control.
        pendingSettings[key] = action;
        settingsSaveTimer.Stop();
        settingsSaveTimer.Start();
    }
    private void FlushSettingsAutosave()
    {
        settingsSaveTimer.Stop();
        // The values are copied and the dictionary cleared before any action runs, so an action
        // cannot modify the collection being enumerated.
        var actions = pendingSettings.Values.ToArray();
        pendingSettings.Clear();
        foreach (var action in actions) action();
    }
    /// <summary>
    /// Applies one change to a deep copy made by a JSON round trip, then hands the whole copy to
    /// the meter. The input flag selects UpdateSettings instead of UpdateAppearanceSettings; no
    /// caller here passes true. Only FormatException and ArgumentException are turned into
    /// feedback, and other exceptions propagate.
    /// </summary>
    private void AutoSaveSetting(Action<MainWindow.Settings> change, bool input = false)
    {
        try
        {
            // Preview on a copy: an invalid input must never leave half-
            // applied live overlay / settings state behind.
            var candidate = JsonSerializer.Deserialize<MainWindow.Settings>(
                JsonSerializer.Serialize(meter.CurrentSettings))!;
            change(candidate);
            if (input) meter.UpdateSettings(candidate);
            else meter.UpdateAppearanceSettings(candidate);
            networkOverlay.RefreshAppearance();
            Feedback.Text = "Settings saved automatically.";
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            Feedback.Text = ex.Message + " Previous valid setting kept.";
        }
    }
    /// <summary>
    /// Parses text with KeyGestureConverter and returns it trimmed, not normalized. It requires
    /// Ctrl, Alt or Shift without the Windows key, so "F5" is rejected. It also rejects a gesture
    /// equal to the other field's, so "Ctrl+T" against "ctrl+t" fails. An unparsable other field is
    /// ignored, so a half-typed partner does not block this one.
    /// </summary>
    private static string CheckedHotkey(string text, string other)
    {
        KeyGesture? gesture, otherGesture;
        try
        {
            var converter = new KeyGestureConverter();
            gesture = converter.ConvertFromString(text.Trim()) as KeyGesture;
            otherGesture = converter.IsValid(other) ? converter.ConvertFromString(other) as KeyGesture : null;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException)
        {
            throw new FormatException("Enter a hotkey such as Ctrl+T.");
        }
        if (gesture is null || gesture.Modifiers == ModifierKeys.None ||
            gesture.Modifiers.HasFlag(ModifierKeys.Windows))
            throw new FormatException("Use a hotkey with Ctrl, Alt or Shift.");
        if (otherGesture is not null && gesture.Key == otherGesture.Key && gesture.Modifiers == otherGesture.Modifiers)
            throw new FormatException("Show and reset hotkeys must be different.");
        return text.Trim();
    }
    /// <summary>
    /// Text fields go through the debounced queue under one key each, toggles save immediately, and
    /// the slider uses both paths.
    /// </summary>
    private void SettingsIdentityControls()
    {
        var s = meter.CurrentSettings;
        var card = Card("Overlay & identity", "Changes are saved automatically. Text fields save when you finish typing; invalid values keep the previous setting.");
        var name = Field(card, "Character name fallback", s.CharacterName);
        var id = Field(card, "Actor ID fallback (optional)", s.CharacterId);
        var top = Toggle(card, "DPS overlay always on top", s.AlwaysOnTop);
        var mine = Toggle(card, "Show only my character in the DPS overlay", s.MyOnly);
        var boss = Toggle(card, "Show boss damage only", s.BossOnly);
        card.Children.Add(Text("DPS background opacity", 12, "#A9C2DC"));
        var opacityRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        card.Children.Add(opacityRow);
        // The stored fraction is scaled and clamped to the slider's 5 to 100 range, so 0.85 shows
        // 85 and 0.02 shows 5. The Name lets CheckSettingsAutosave locate this slider.
        var opacity = new Slider {
            Name = "DpsOpacitySlider", Minimum = 5, Maximum = 100,
            Value = Math.Clamp(s.Opacity * 100, 5.0, 100.0),
            TickFrequency = 1, IsSnapToTickEnabled = true, SmallChange = 1, LargeChange = 10,
            Style = (Style)FindResource("NexusSlider")
        };
        System.Windows.Automation.AutomationProperties.SetName(opacity, "DPS background opacity percent");
        opacityRow.Children.Add(opacity);
        var opacityValue = Text($"{opacity.Value:0}%", 13, "#70D9F2");
        opacityValue.Margin = new Thickness(12, 4, 0, 0);
        opacityValue.Width = 50;
        opacityRow.Children.Add(opacityValue);
        var show = Field(card, "Show / hide DPS hotkey", s.ToggleHotkey);
        var reset = Field(card, "Reset DPS hotkey", s.ResetHotkey);
        // Each text field gets its own queue key, so edits in different fields do not replace each
        // other's pending save.
        void Autosave(System.Windows.Controls.TextBox box, string key, Action<MainWindow.Settings> change) =>
            box.TextChanged += (_, _) => QueueSettingsSave(key, () => AutoSaveSetting(change));
        Autosave(name, "name", x => x.CharacterName = name.Text.Trim());
        Autosave(id, "actor", x => x.CharacterId = id.Text.Trim());
        // Each hotkey is validated against the other field's current text at flush time, not at
        // the time it was typed.
        Autosave(show, "showKey", x => x.ToggleHotkey = CheckedHotkey(show.Text, reset.Text));
        Autosave(reset, "resetKey", x => x.ResetHotkey = CheckedHotkey(reset.Text, show.Text));
        // Toggles save immediately.
        top.Click += (_, _) => AutoSaveSetting(x => x.AlwaysOnTop = top.IsChecked == true);
        mine.Click += (_, _) => AutoSaveSetting(x => x.MyOnly = mine.IsChecked == true);
        boss.Click += (_, _) => AutoSaveSetting(x => x.BossOnly = boss.IsChecked == true);
        // Percent is shown as an integer; the setting stores 0-1.
        opacity.ValueChanged += (_, _) => { opacityValue.Text = $"{opacity.Value:0}%"; QueueSettingsSave("opacity", () => AutoSaveSetting(x => x.Opacity = opacity.Value / 100.0)); };
        // Leaving the slider saves at once; any queued "opacity" action stays pending and applies
        // the same value again at flush.
        opacity.LostKeyboardFocus += (_, _) => AutoSaveSetting(x => x.Opacity = opacity.Value / 100.0);
    }
    /// <summary>
    /// Demo-only self-check of the autosave page. It verifies the compact layout, coalesced slider
    /// saves reaching memory and demo-settings.json, and that invalid text keeps the previous
    /// value. It then writes a PNG preview and a PASS note to the application folder, and the
    /// finally block restores the original appearance settings.
    /// </summary>
    private void CheckSettingsAutosave()
    {
        if (!IsDemo) return;
        Navigate("Settings");
        UpdateLayout();
        var controls = VisualDescendants(PageContent).ToList();
        var slider = controls.OfType<Slider>().Single(s => s.Name == "DpsOpacitySlider");
        var original = JsonSerializer.Deserialize<MainWindow.Settings>(JsonSerializer.Serialize(meter.CurrentSettings))!;
        try
        {
            if (slider.ActualWidth > 260 || controls.OfType<Button>().Any(b => b.Content as string is "Save settings" or "Apply overlay appearance"))
                throw new InvalidOperationException("Compact autosave settings UI failed");
            // Three quick changes share the "opacity" key, so the flush runs only the last one,
            // for 49.
            slider.Value = 47;
            slider.Value = 48;
            slider.Value = 49;
            FlushSettingsAutosave();
            var disk = JsonSerializer.Deserialize<MainWindow.Settings>(File.ReadAllText(AppPaths.DataFile("demo-settings.json")))!;
            // Exact comparison works because 49 / 100.0 yields the double nearest 0.49, the same
            // as the literal, and a JSON round trip preserves it.
            if (meter.CurrentSettings.Opacity != 0.49 || disk.Opacity != 0.49) throw new InvalidOperationException("Opacity autosave failed");
            // Invalid input must update the visible validation state yet
            // keep the existing valid setting unchanged.
            controls.OfType<TextBox>().ElementAt(1).Text = "invalid";
            FlushSettingsAutosave();
            if (meter.CurrentSettings.CharacterId != original.CharacterId || !Feedback.Text.Contains("Previous valid setting kept"))
                throw new InvalidOperationException("Invalid text replaced valid settings");
            // Walks from the slider to its row and then to the card that holds it, which is the
            // area rendered into the preview.
            var settingsPanel = (FrameworkElement)((StackPanel)slider.Parent).Parent;
            settingsPanel.UpdateLayout();
            // Rendered at 96 DPI, with the size truncated to whole pixels.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)settingsPanel.ActualWidth, (int)settingsPanel.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(settingsPanel);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using (var stream = File.Create(Path.Combine(AppContext.BaseDirectory, "settings-autosave-preview.png"))) encoder.Save(stream);
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "settings-autosave-check.txt"),
                "PASS: compact slider, no save/apply buttons, coalesced changes persisted to disk, invalid actor ID preserves previous setting.");
        }
        finally
        {
            // Clears anything still queued so leftover test edits cannot be saved later.
            pendingSettings.Clear();
            settingsSaveTimer.Stop();
            meter.UpdateAppearanceSettings(original);
            networkOverlay.RefreshAppearance();
        }
    }
    /// <summary>
    /// Opens the URL through the shell, which hands it to the default handler.
    /// </summary>
    private void Link(Panel parent, string title, string url) => ActionButton(parent, title, () => Process.Start(new ProcessStartInfo(url){UseShellExecute = true}));
}
