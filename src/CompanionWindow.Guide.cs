using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

namespace AionMeter;

public partial class CompanionWindow : Window
{
    static string JsonText(JsonElement value) => value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? "" : value.ToString();
    Hyperlink GuideLink(string label, Action action, string? tooltip = null)
    {
        var link = new Hyperlink(new Run(label))
        {
            Foreground = B("#8ABCD0"),
            FontSize = 12,
            Cursor = Cursors.Hand,
            ToolTip = tooltip
        };
        link.Click += (_, _) => action();
        return link;
    }
    void InlineSources(TextBlock text, IEnumerable<string> ids)
    {
        foreach (var id in ids.Distinct())
        {
            var source = guide.Sources.FirstOrDefault(s => s.Id == id);
            if (source is null || !Uri.TryCreate(source.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps) continue;
            text.Inlines.Add(new Run("  "));
            text.Inlines.Add(GuideLink("[" + source.Id + "]", () => Process.Start(new ProcessStartInfo(source.Url) { UseShellExecute = true }), source.Title + (source.Type == "seller" ? " (commercial site)" : "")));
        }
    }
    void GuideSources(Panel panel, IEnumerable<string> ids)
    {
        var text = Text("", 12);
        InlineSources(text, ids);
        if (text.Inlines.Count > 0) panel.Children.Add(text);
    }
    void GuideSources(Panel panel, JsonElement value)
    {
        GuideSources(panel, value.ValueKind == JsonValueKind.String ? [value.GetString()!] : JsonItems(value).Select(JsonText));
    }
    void GuideNote(Panel panel, JsonElement value, string key = "text")
    {
        var text = Text(JsonText(JsonChild(value, key)), 14);
        InlineSources(text, JsonChild(value, "source").ValueKind == JsonValueKind.String ? [JsonText(JsonChild(value, "source"))] : JsonItems(JsonChild(value, "source")).Select(JsonText));
        panel.Children.Add(text);
    }
    void GuideNote(Panel panel, string? note)
    {
        if (note is not null) panel.Children.Add(Text(note, 12, "#91ACC8"));
    }
    void GuideRequirement(Panel panel, JsonElement value) => GuideNote(panel, value, "requirement");
    WrapPanel GuideUnlocks(GuideMilestone milestone)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
        foreach (var unlock in milestone.Unlocks)
        {
            var text = Text(unlock, 12);
            text.Margin = new Thickness(0);
            foreach (var dispute in guide.DisputedThresholds.Where(d => d.Used == milestone.Gs))
            {
                if (!Regex.Replace(unlock, "[^a-zA-Z0-9]+", " ").Contains(dispute.What, StringComparison.OrdinalIgnoreCase) &&
                    !(dispute.What.Contains("Ludra", StringComparison.OrdinalIgnoreCase) && unlock.Contains("Ludra", StringComparison.OrdinalIgnoreCase))) continue;
                var plain = string.IsNullOrWhiteSpace(dispute.Plain) ? "Sources disagree" : dispute.Plain;
                var tip = new ToolTip { Content = Text(plain, 12), MaxWidth = 380, Background = B("#20354D"), Foreground = B("#E6EFF9") };
                var link = GuideLink("  ⓘ", () => tip.IsOpen = true);
                link.ToolTip = tip;
                text.Inlines.Add(link);
            }
            panel.Children.Add(new Border
            {
                Child = text,
                Background = B("#20384E"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(9, 5, 9, 5),
                Margin = new Thickness(0, 0, 6, 6)
            });
        }
        return panel;
    }
    void GuideSteps(Panel panel, GuideMilestone milestone)
    {
        if (milestone.Steps.Count == 0) { panel.Children.Add(Text("No steps documented for this milestone.", 12, "#91ACC8")); return; }
        var content = new StackPanel();
        panel.Children.Add(content);
        const int increment = 6;
        var visible = increment;
        var doneOpen = false;
        var character = Character;
        character.GuideDone ??= [];
        void Refresh()
        {
            content.Children.Clear();
            var pending = milestone.Steps.Where(s => !character.GuideDone.GetValueOrDefault(s.Id)).ToList();
            var complete = milestone.Steps.Where(s => character.GuideDone.GetValueOrDefault(s.Id)).ToList();
            foreach (var step in pending.Take(visible))
            {
                var card = new Border { Background = B("#20354D"), CornerRadius = new CornerRadius(14), Padding = new Thickness(13), Margin = new Thickness(0, 0, 0, 7) };
                var stack = new StackPanel();
                card.Child = stack;
                stack.Children.Add(Text((step.Order is { } n ? n + ". " : "") + step.Title, 16));
                stack.Children.Add(Text(step.Text, 13));
                GuideNote(stack, step.Note);
                if (step.Evidence is { } evidence) GuideRequirement(stack, evidence);
                GuideSources(stack, step.Source);
                var check = new CheckBox { Content = "Completed", IsChecked = false, Margin = new Thickness(0, 8, 0, 0), Foreground = B("#DBE8F5") };
                check.Click += (_, _) =>
                {
                    if (check.IsChecked == true) character.GuideDone![step.Id] = true;
                    else character.GuideDone!.Remove(step.Id);
                    Save();
                    Refresh();
                };
                stack.Children.Add(check);
                content.Children.Add(card);
            }
            var remaining = pending.Count - visible;
            if (remaining > 0)
            {
                var more = new Hyperlink(new Run($"Show {Math.Min(increment, remaining)} more steps")) { Foreground = B("#8ABCD0"), FontSize = 12, Cursor = Cursors.Hand };
                more.Click += (_, _) => { visible += increment; Refresh(); };
                content.Children.Add(new TextBlock(more) { Margin = new Thickness(0, 4, 0, 8) });
            }
            if (complete.Count > 0)
            {
                var expander = new Expander { Header = $"Done ({complete.Count})", IsExpanded = doneOpen, Foreground = B("#E6EFF9"), Margin = new Thickness(0, 0, 0, 8) };
                var done = new StackPanel();
                expander.Content = done;
                foreach (var step in complete)
                {
                    var row = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
                    done.Children.Add(row);
                    row.Children.Add(Text((step.Order is { } n ? n + ". " : "") + step.Title, 14, "#D8E4F0"));
                    row.Children.Add(Text(step.Text, 12, "#91ACC8"));
                    GuideNote(row, step.Note);
                    if (step.Evidence is { } evidence) GuideRequirement(row, evidence);
                    GuideSources(row, step.Source);
                    var undo = new CheckBox { Content = "Completed", IsChecked = true, Margin = new Thickness(0, 8, 0, 0), Foreground = B("#DBE8F5") };
                    undo.Click += (_, _) => { character.GuideDone!.Remove(step.Id); Save(); Refresh(); };
                    row.Children.Add(undo);
                }
                expander.Expanded += (_, _) => doneOpen = true;
                expander.Collapsed += (_, _) => doneOpen = false;
                content.Children.Add(expander);
            }
        }
        Refresh();
        var hint = JsonText(JsonChild(guide.DisplayHints, "stepOrderNote"));
        if (hint != "") panel.Children.Add(Text(hint, 12, "#8199B2"));
    }
    void GuideFoldLast(string title)
    {
        if (PageContent.Children[^1] is not Border { Child: StackPanel stack } border) return;
        if (stack.Children.Count > 0) stack.Children.RemoveAt(0);
        border.Child = null;
        border.Child = new Expander { Header = title, FontSize = 16, Foreground = B("#E6EFF9"), Content = stack, IsExpanded = false };
    }
    void GuideCombatPower()
    {
        var cp = guide.CombatPower;
        var bench = JsonChild(cp, "benchmarks");
        var card = Card(GuideUi.Cp);
        GuideNote(card, cp);
        card.Children.Add(Text(GuideUi.Bench + " · " + JsonText(JsonChild(bench, "note")), 12, "#FFD188"));
        card.Children.Add(Text($"{GuideUi.Top10} {JsonText(JsonChild(bench, "top10"))} {GuideUi.Points}", 13));
        card.Children.Add(Text($"{GuideUi.Under1000}: {JsonText(JsonChild(bench, "under1000"))}", 13));
        card.Children.Add(Text($"{GuideUi.Over2000}: {JsonText(JsonChild(bench, "over2000"))}", 13));
        card.Children.Add(Text($"{GuideUi.CpPerPoint}: {JsonText(JsonChild(bench, "cpPerPoint"))}", 13));
        foreach (var median in JsonItems(JsonChild(bench, "classMedians")))
            card.Children.Add(Text($"{JsonText(JsonChild(median, "class"))} · {GuideUi.Median}{JsonText(JsonChild(median, "value"))}", 13));
        card.Children.Add(Text(GuideUi.Priority + string.Join(" → ", JsonItems(JsonChild(cp, "priority")).Select(JsonText)), 14));
        card.Children.Add(Text(GuideUi.Excluded + ": " + string.Join(", ", JsonItems(JsonChild(cp, "excluded")).Select(JsonText)), 13, "#91ACC8"));
        card.Children.Add(Text(GuideUi.CheckGains, 16));
        GuideNote(card, JsonChild(cp, "checkGains"));
    }
    void GuideDaevanion()
    {
        var card = Card(GuideUi.Daevanion);
        GuideNote(card, guide.Daevanion);
        foreach (var board in JsonItems(JsonChild(guide.Daevanion, "boards")))
        {
            var level = JsonChild(board, "level").GetInt32();
            var state = Character.Level is not { } current ? GuideUi.UnknownLevel : current >= level ? GuideUi.Unlocked : GuideUi.Locked;
            card.Children.Add(Text($"{JsonText(JsonChild(board, "name"))} · {GuideUi.Level} {level} · {state}", 13));
        }
    }
    void GuideSourceList()
    {
        var list = Card("Sources");
        foreach (var source in guide.Sources)
        {
            var text = Text(source.Id + " · ", 14);
            text.Inlines.Add(GuideLink(source.Title, () =>
            {
                if (Uri.TryCreate(source.Url, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps)
                    Process.Start(new ProcessStartInfo(source.Url) { UseShellExecute = true });
            }));
            text.Inlines.Add(new Run(" · " + (source.Date ?? "Date not provided") + (source.Type == "seller" ? " (commercial site)" : "")) { Foreground = B("#91ACC8"), FontSize = 12 });
            list.Children.Add(text);
        }
    }
    void GuidePage()
    {
        var c = Card("Where you are");
        c.Children.Add(Text($"Level: {(Character.Level?.ToString() ?? "Not received")} · Gear score: {(Character.GearScore?.ToString("N0") ?? "Not received")} · Combat power: {(Character.CombatPower?.ToString("N0") ?? "Not received")}", 15, "#70D9F2"));
        TextBox? gearInput = null;
        TextBox? combatInput = null;
        if (Character.GearScore is null || Character.CombatPower is null)
        {
            c.Children.Add(Text("Capture has not provided these values yet. You can enter them manually; later captured values take priority.", 12, "#91ACC8"));
            if (Character.GearScore is null) gearInput = Field(c, "Gear score", "");
            if (Character.CombatPower is null) combatInput = Field(c, "Combat power", "");
            ActionButton(c, "Save missing values", () =>
            {
                var gear = gearInput is null || string.IsNullOrWhiteSpace(gearInput.Text) ? default(double?) : Number(gearInput, "Gear score", 1, 1_000_000_000_000_000);
                var combat = combatInput is null || string.IsNullOrWhiteSpace(combatInput.Text) ? default(double?) : Number(combatInput, "Combat power", 1, 1_000_000_000_000_000);
                if (gear is not null) Character.GearScore = gear;
                if (combat is not null) Character.CombatPower = combat;
                Save();
                Navigate("Guide");
            });
        }
        if (guide.GearScoreMilestones.Count == 0)
        {
            c.Children.Add(Text("Guide data missing or invalid. Restore data/progression.json.", 14, "#FFD188"));
            return;
        }
        c.Children.Add(Text(guide.Game + " · Dataset last verified: " + guide.LastVerified, 12, "#91ACC8"));
        c.Children.Add(Text(guide.Note, 12, "#91ACC8"));
        if (ProgressionGuide.IsStale(guide.LastVerified, DateOnly.FromDateTime(DateTime.Today)))
            c.Children.Add(Text("Game data changes quickly after patches. This dataset is more than 30 days old.", 13, "#FFD188"));
        var (current, next) = ProgressionGuide.Pick(guide.GearScoreMilestones, Character.GearScore);
        var n = Card(next is null ? "Next milestone" : $"Next target: {next.Gs:N0}");
        if (next is not null)
        {
            var previous = current?.Gs ?? 0;
            n.Children.Add(new ProgressBar { Minimum = previous, Maximum = next.Gs, Value = Character.GearScore!.Value, Height = 5, Background = B("#22394E"), Foreground = B("#64D4EB"), BorderThickness = new(0), Margin = new(0,6,0,5) });
            n.Children.Add(Text($"{next.Gs - Character.GearScore.Value:N0} points away", 12, "#91ACC8"));
            n.Children.Add(GuideUnlocks(next));
            GuideSources(n, next.Source);
            if (next.Warning is not null) n.Children.Add(Text(next.Warning, 14, "#FFD188"));
            GuideSteps(n, next);
        }
        else n.Children.Add(Text(Character.GearScore is null ? "Enter a gear score to select your current and next milestone." : "You reached the highest documented milestone.", 14));
        if (current is not null)
        {
            if (current.Warning is not null) n.Children.Add(Text(current.Warning, 14, "#FFD188"));
            if (current.After.Count > 0)
            {
                n.Children.Add(Text("After reaching " + current.Gs.ToString("N0"), 16));
                foreach (var item in current.After) { n.Children.Add(Text(item.Text, 13)); GuideSources(n, item.Source); }
            }
        }
        if (searchText != "")
        {
            var search = Card("Guide search results");
            var count = 0;
            foreach (var milestone in guide.GearScoreMilestones)
            {
                var steps = milestone.Steps.Where(s => (s.Title + " " + s.Text + " " + s.Note).Contains(searchText, StringComparison.OrdinalIgnoreCase)).ToList();
                if (steps.Count == 0) continue;
                count += steps.Count;
                search.Children.Add(Text(milestone.Gs.ToString("N0"), 18, "#70D9F2"));
                GuideSteps(search, milestone with { Steps = steps });
            }
            if (count == 0) search.Children.Add(Text("No matching guide steps.", 14));
        }
        var all = Card("All milestones");
        foreach (var m in guide.GearScoreMilestones.OrderBy(m => m.Gs))
        {
            all.Children.Add(Text(m.Gs.ToString("N0"), 16, m == current ? "#70D9F2" : "#D8E4F0"));
            all.Children.Add(GuideUnlocks(m));
            if (m.Warning is not null) all.Children.Add(Text(m.Warning, 12, "#FFD188"));
            GuideSources(all, m.Source.Count > 0 ? m.Source : m.Steps.SelectMany(s => s.Source));
        }
        GuideFoldLast("All milestones");
        GuideCombatPower();
        GuideFoldLast("Improve combat power");
        GuideDaevanion();
        GuideFoldLast("Daevanion");
        var sources = Card("Gear score sources");
        var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, MaxHeight = 320 };
        grid.ItemsSource = JsonItems(guide.GearScoreSources).Select(item => new { Name = JsonText(JsonChild(item, "name")), Value = JsonText(JsonChild(item, "value")), Sources = string.Join(", ", JsonItems(JsonChild(item, "source")).Select(JsonText)) }).ToList();
        foreach (var column in new[] { ("Name", "Name", 130.0), ("Value", "Value", 290.0), ("Sources", "Sources", 90.0) })
            grid.Columns.Add(new DataGridTextColumn { Header = column.Item1, Binding = new System.Windows.Data.Binding(column.Item2), MinWidth = column.Item3, Width = new(1, DataGridLengthUnitType.Star) });
        sources.Children.Add(grid);
        GuideSources(sources, JsonItems(guide.GearScoreSources).SelectMany(item => JsonItems(JsonChild(item, "source")).Select(JsonText)));
        GuideFoldLast("Gear score sources");
        var gaps = Card("Not documented");
        foreach (var gap in guide.Gaps) gaps.Children.Add(Text("• " + gap, 12, "#91ACC8"));
        GuideFoldLast("Not documented");
        GuideSourceList();
        if (IsDemo && !guideUxChecked && Environment.GetCommandLineArgs().Contains("--guide-ux-check")) { guideUxChecked = true; CheckGuideUx(); }
    }
    void CheckGuideUx()
    {
        var original = Character.GuideDone;
        Character.GuideDone = [];
        try
        {
            var milestone = guide.GearScoreMilestones.First(m => m.Steps.Count > 7);
            var panel = new StackPanel();
            GuideSteps(panel, milestone);
            var checks = Descendants(panel).OfType<CheckBox>().ToList();
            if (checks.Count != 6) throw new InvalidOperationException("Guide must show six pending steps initially");
            checks[0].IsChecked = true;
            checks[0].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (!Character.GuideDone.GetValueOrDefault(milestone.Steps[0].Id) || Descendants(panel).OfType<Expander>().Single().Header.ToString() != "Done (1)") throw new InvalidOperationException("Completed guide step did not collapse");
            Descendants(panel).OfType<TextBlock>().SelectMany(t => t.Inlines.OfType<Hyperlink>()).First(l => new TextRange(l.ContentStart, l.ContentEnd).Text.StartsWith("Show")).RaiseEvent(new RoutedEventArgs(Hyperlink.ClickEvent));
            if (Descendants(panel).OfType<CheckBox>().Count() != milestone.Steps.Count) throw new InvalidOperationException("Show more did not reveal remaining steps");
            var restore = Descendants(panel).OfType<CheckBox>().Single(b => b.IsChecked == true);
            restore.IsChecked = false;
            restore.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (Character.GuideDone.GetValueOrDefault(milestone.Steps[0].Id) || Descendants(panel).OfType<Expander>().Any()) throw new InvalidOperationException("Unchecking a completed step did not restore it");
            if (Descendants(panel).OfType<Button>().Any()) throw new InvalidOperationException("Step sources must not use buttons");
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "guide-ux-check.txt"), "PASS: six pending steps, completion persistence/collapse, Show more, undo and inline hyperlinks without source buttons.");
        }
        finally { Character.GuideDone = original; Save(); }
    }
}
