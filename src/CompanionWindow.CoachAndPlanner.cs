using System.Windows;
using System.Windows.Controls;

namespace AionMeter;

public partial class CompanionWindow : Window
{
    private sealed class CaptureReview
    {
        public StackPanel review;
        public List<CombatFight> captures;
        public ComboBox picker;
        public CompanionWindow Owner;

        internal void Render() {
                    review.Children.Clear();
                    CombatFight fight = captures[Math.Max(0, picker.SelectedIndex)];
                    CombatFight? best = CombatAnalysis.Best(fight, Owner.Character.CombatHistory);
                    review.Children.Add(Text($"{fight.Dps:N0} DPS   ·   {fight.Damage:N0} damage   ·   {fight.Duration:0.0}s", 21, "#70D9F2"));
                    if (fight.Demo) review.Children.Add(Text("DEMO · simulated capture, excluded from live comparisons.", 12, "#F2C879"));
                    if (best is not null)
                    {
                        double change = 100 * (fight.Dps / best.Dps - 1);
                        review.Children.Add(Text($"Compared with your best saved matching capture: {change:+0.0;-0.0;0.0}% DPS · baseline {best.Dps:N0} DPS ({best.At.ToLocalTime():dd MMM HH:mm})", 14, "#DBE8F5"));
                        review.Children.Add(Text("Matches boss name, class, demo/live status, duration within 25%, and known max HP. Difficulty, buffs, gear and boss phases may still differ; a higher DPS does not prove a better rotation.", 12, "#91ACC8"));
                    }
                    else review.Children.Add(Text("No comparable baseline yet. Save another capture on the same boss; only captures lasting at least 5 seconds and with similar duration are compared.", 12, "#91ACC8"));

                    double? gap = CombatAnalysis.LargestGap(fight);
                    double? silent = CombatAnalysis.SilentSeconds(fight);
                    if (gap is not null)
                    {
                        review.Children.Add(Text($"Largest gap between direct-damage hits: {gap:0.0}s · total time in gaps ≥2s: {silent:0.0}s", 14, "#70D9F2"));
                        if (best is not null) { double? baselineGap = CombatAnalysis.LargestGap(best); if (baselineGap is not null) review.Children.Add(Text($"Your best capture's largest gap: {baselineGap:0.0}s. Review long pauses only where the boss was attackable.", 12, "#DBE8F5")); }
                        review.Children.Add(Text("Recorded direct-damage hit order: " + CombatAnalysis.Opening(fight), 12, "#DBE8F5"));
                        review.Children.Add(Text("Damage gaps are not measured inactivity. Movement, mechanics, range and missing packets can explain them. Damage-over-time ticks are excluded from gap and opening analysis. Timestamps are damage events, not skill activation or cooldown data.", 12, "#91ACC8"));
                    }
                    else review.Children.Add(Text("Not enough direct-hit timestamps for timing advice. Skill totals remain available.", 12, "#91ACC8"));

                    var currentSkills = fight.Skills.GroupBy(s => (s.Code, s.Dot)).ToDictionary(g => g.Key, g => g.ToList());
                    var baselineSkills = (best?.Skills ?? []).GroupBy(s => (s.Code, s.Dot)).ToDictionary(g => g.Key, g => g.ToList());
                    var rows = currentSkills.Keys.Union(baselineSkills.Keys).Select(code =>
                    {
                        var current = currentSkills.GetValueOrDefault(code) ?? [];
                        var old = baselineSkills.GetValueOrDefault(code) ?? [];
                        double damage = current.Sum(s => s.Damage);
                        double share = 100 * damage / fight.Damage;
                        string name = current.FirstOrDefault()?.Name ?? old[0].Name;
                        int hits = current.Sum(s => s.Hits);
                        string change = best is null ? "—" : $"{share - 100 * old.Sum(s => s.Damage) / best.Damage:+0.0;-0.0;0.0} pp";
                        return new { Skill = name, Hits = hits, Damage = damage, Share = $"{share:0.0}%", ShareChange = change };
                    }).OrderByDescending(s => s.Damage).ToList();
                    var table = new DataGrid { ItemsSource = rows, IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, MinHeight = 160, MaxHeight = 300, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
                    foreach ((string title, string property, double width) in new[] { ("Skill", "Skill", 2.5), ("Hits", "Hits", 0.6), ("Damage", "Damage", 1.1), ("Share", "Share", 0.8), ("Δ share", "ShareChange", 1) })
                        table.Columns.Add(new DataGridTextColumn { Header = title, Binding = new System.Windows.Data.Binding(property), MinWidth = title == "Skill" ? 200 : 90, Width = new DataGridLength(width, DataGridLengthUnitType.Star) });

                    review.Children.Add(table);
                    review.Children.Add(Text("Hits may include multi-hit skills. Share changes show damage distribution, not missed casts. Actual cooldown usage and exact rotation recommendations require activation data that the parser does not expose.", 12, "#91ACC8"));
                    Owner.ActionButton(review, "Delete this saved capture", () =>
                    {
                        Owner.Character.CombatHistory.RemoveAll(f => f.Id == fight.Id && f.Demo == fight.Demo);
                        if (Owner.pendingFight?.Id == fight.Id) { Owner.pendingFight = null; Owner.savedCoachDamage = 0; }
                        Owner.Save(); Owner.Navigate("Combat Coach");
                    });
                }
        internal void OnPickerChanged(object sender, SelectionChangedEventArgs e)
        {
                    Render();
                }
    }

    private sealed class SessionPlanner
    {
        public StackPanel recommendations;
        public ComboBox budget;
        public ComboBox focus;
        public CompanionWindow Owner;
        public TextBox cap;
        public TextBox amount;
        public TextBox regen;
        public TextBox interval;
        public TextBox name;
        public TextBox duration;
        public TextBox kina;


        internal void Refresh()
                    {
                        recommendations.Children.Clear();
                        int minutes = int.Parse(budget.SelectedItem.ToString()!.Split(' ')[0]); string focus = this.focus.SelectedItem.ToString()!;
                        Owner.Character.SessionMinutes = minutes; Owner.Character.SessionFocus = focus; Owner.Save();
                        var suggestions = SessionAdvisor.Recommend(Owner.Character, minutes, focus, DateTimeOffset.UtcNow, GameCatalog.Events);
                        if (suggestions.Count == 0) recommendations.Children.Add(Text("No matching unfinished activity fits this window. Check your daily/weekly list or review your last boss capture.", 14, "#70D9F2"));
                        int number = 0;
                        foreach (SessionSuggestion item in suggestions)
                        {
                            recommendations.Children.Add(Text($"{++number}. {item.Title}", 17, "#70D9F2"));
                            recommendations.Children.Add(Text(item.Detail, 12, "#91ACC8"));
                            if (item.Activity is { } activity) { CheckBox check = Owner.Toggle(recommendations, "Mark complete", false); check.Click += (_, _) => { activity.Done = check.IsChecked == true; Owner.Save(); Refresh(); }; }
                            else if (item.Page != "What should I do now?") Owner.ActionButton(recommendations, "View details", () => Owner.Navigate(item.Page));
                        }
                    }
        internal void OnBudgetChanged(object sender, SelectionChangedEventArgs e)
        {
                        Refresh();
                    }
        internal void OnFocusChanged(object sender, SelectionChangedEventArgs e)
        {
                        Refresh();
                    }
        internal void RefreshNow()
        {
                        Refresh();
                    }
        internal void OpenProgress()
        {
                        Owner.Navigate("Progress");
                    }
        internal void SaveEnergy()
        {
                        double cap = Number(this.cap, "Energy cap", 1, 1e15), amount = Number(this.amount, "Current energy", 0, cap), regen = Number(this.regen, "Regeneration", 0.001, 1e15), interval = Number(this.interval, "Tick interval", 0.001, 1e15);
                        Owner.Character.Energy = new EnergyData { Configured = true, Amount = amount, Cap = cap, Regen = regen, IntervalMinutes = interval, At = DateTimeOffset.UtcNow }; Owner.Save();
                        Refresh();
                    }
        internal void ResetEnergy()
        {
                        Owner.Character.Energy = new EnergyData(); Owner.Save(); Owner.Navigate("What should I do now?");
                    }
        internal void AddFarm()
        {
                        string name = Required(this.name, "Activity"); double duration = Number(this.duration, "Duration", 1, 1440), kina = Number(this.kina, "Net Kina", 0, 1e15);
                        Owner.Character.Farms.Add(new FarmData { Name = name, Minutes = duration, Kina = kina, At = DateTimeOffset.UtcNow });
                        if (Owner.Character.Farms.Count > 100) Owner.Character.Farms.RemoveAt(0);
                        Owner.Save(); Owner.Navigate("What should I do now?");
                    }
    }

    private async Task<(double? Fps, PingWindow Ping)> MeasureSession(CancellationToken token)
    {
        List<double> frames = [];
        var ping = new PingComparison();
        for (int second = 0; second < 10; second++)
        {
            await Task.Delay(1000, token);
            if (fpsMonitor.Current is double fps) frames.Add(fps);
            ping.Add(networkOverlay.CurrentPing);
        }

        double? average = frames.Count < 7 ? null : frames.Average();
        return (average, ping.Finish());
    }
}
