/*
 * Builds the companion window's pages in code. Each page adds cards and controls, then hooks event
 * handlers that write changes back to the character or settings data and persist them. The Boss &
 * events, Planner, Builds and Guide pages each use a local Draw routine that clears its panels and
 * rebuilds them from current data, called once at setup and again on every input change. Home
 * status and schedule countdowns only update when RefreshHomeStatus and UpdateScheduleLabels are
 * called again with fresh state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
namespace AionMeter;
public partial class CompanionWindow:System.Windows.Window{
#region Overview
private void LauncherHome()
{
    LauncherOverview();
    // The Session card holds two text blocks that RefreshHomeStatus rewrites in place, so they are
    // kept in fields rather than rebuilt.
    var panel=Card("Session","Game and capture state, updated every second.");
    homeStatus=Text("",14,"#70D9F2");panel.Children.Add(homeStatus);
    homeSession=Text("",12,"#91ACC8");panel.Children.Add(homeSession);
    var actions=new WrapPanel();panel.Children.Add(actions);
    ActionButton(actions,"What should I do now?",()=>Navigate("What should I do now?"));ActionButton(actions,"Progress",()=>Navigate("Progress"));ActionButton(actions,"Open DPS overlay",OpenMeter);
    // Fills the labels right away so the card is not blank until the next refresh.
    RefreshHomeStatus();
}

private void RefreshHomeStatus()
{
    // Keeps the first time the game was seen while it stays running, and clears it when the game
    // stops, so the timer restarts from zero on the next launch.
    homeGameStarted=gameRunning?homeGameStarted??DateTimeOffset.UtcNow:null;
    // homeStatus is only assigned once the home page is built, so refreshing before that only
    // updates the start time.
    if(homeStatus==null)return;
    homeStatus.Text=$"{(gameRunning?"AION 2 is running":"AION 2 is not running")} · Capture · {meter.CaptureStatus}";
    homeSession.Text=homeGameStarted is {} start?$"Game seen running for {Span(DateTimeOffset.UtcNow-start)}":"The session timer starts when AION 2 is detected.";
}

/// <summary>
/// Hours come from TotalHours so they can pass 24, while minutes and seconds are the two-digit
/// components. For example, 1 hour 5 minutes 3 seconds gives "1h 05m 03s", and 26 hours gives "26h
/// 00m 00s".
/// </summary>
private static string Span(TimeSpan time)=>$"{(int)time.TotalHours}h {time:mm}m {time:ss}s";
#endregion

#region Boss & events
private void ScheduledBosses()
{
    var list=Card("Boss & event schedule",$"Estimated times in your local time, from {GameCatalog.ScheduleVersion} ({GameCatalog.ScheduleSource}). Not a live spawn feed; confirm in-game.");
    // Starts checked or unchecked from the stored setting. A click writes the new value back and
    // persists it.
    var alerts=Toggle(list,"Alert me 5 minutes before each boss or event",store.BossAlerts);
    alerts.Click+=(_,_)=>{store.BossAlerts=alerts.IsChecked==true;Persist($"Boss alerts {(store.BossAlerts?"enabled":"disabled")}.");};
    foreach(var entry in GameCatalog.Events)
    {
        list.Children.Add(Text(entry.Name,16,"#70D9F2"));
        list.Children.Add(Text(entry.Location==""?entry.Rule:$"{entry.Rule} · {entry.Location}",12,"#91ACC8"));
        // Each entry is paired with its countdown label so UpdateScheduleLabels can rewrite the
        // text without rebuilding the card.
        var countdown=Text("",13,"#DBE8F5");list.Children.Add(countdown);scheduledLabels.Add((entry,countdown));
    }
    // Fills the countdowns right away instead of waiting for the next tick.
    UpdateScheduleLabels(DateTimeOffset.UtcNow);
}

private void UpdateScheduleLabels(DateTimeOffset now)
{
    // Each label shows the entry's next occurrence in local time and the remaining time formatted
    // by Span.
    foreach(var (entry,label) in scheduledLabels){var at=GameCatalog.Next(entry,now);label.Text=$"Next: {at.ToLocalTime():ddd dd MMM HH:mm} · in {Span(at-now)}";}
    if(!store.BossAlerts)return;
    // Daily and weekly resets never raise alerts. An event is due when its next time is at most
    // five minutes away. The key combines the name with the exact round-trip timestamp, so TryAdd
    // fails for an occurrence already announced, and each occurrence alerts only once while the
    // next one still can.
    var due=GameCatalog.Events.Where(e=>e.Name is not ("Daily reset" or "Weekly reset")).Select(e=>(e,at:GameCatalog.Next(e,now))).Where(x=>x.at-now<=TimeSpan.FromMinutes(5)&&alertedEvents.TryAdd($"{x.e.Name}@{x.at:O}",x.at)).ToList();
    if(due.Count==0)return;
    // All due events are joined into one feedback line, with one sound for the whole batch.
    Feedback.Text="Starting soon: "+string.Join(" · ",due.Select(x=>$"{x.e.Name} at {x.at.ToLocalTime():HH:mm}"));System.Media.SystemSounds.Asterisk.Play();
}
#endregion

#region Planner
private void ShowPlanner(StackPanel result,ComboBox budget,ComboBox goal)
{
    void Draw()
    {
        result.Children.Clear();
        // The budget items look like "45 minutes", so the text before the first space is the
        // minute count, here 45.
        var minutes=int.Parse(budget.SelectedItem.ToString()!.Split(' ')[0]);
        // Passes level and gear score so the planner can leave out items the character does not
        // qualify for.
        var plan=CompanionMath.Plan(Character.Activities,minutes,goal.SelectedItem.ToString()!,Character.Level,Character.GearScore);
        if(plan.Count==0){result.Children.Add(Text("Your matching checklist is complete, or no item fits this time budget.",13,"#DBE8F5"));return;}
        foreach(var activity in plan)result.Children.Add(Text($"→ {activity.Name} · about {activity.Minutes} min",14,"#70D9F2"));
    }
    // Redraws whenever the time budget or focus changes, plus once so the plan appears right away.
    budget.SelectionChanged+=(_,_)=>Draw();goal.SelectionChanged+=(_,_)=>Draw();Draw();
}

private void TrackChecklistItem(ActivityData activity,CheckBox check)
{
    // Only the user's click changes Done, and each change is persisted immediately with the
    // character's name in the feedback.
    check.Click+=(_,_)=>{activity.Done=check.IsChecked==true;Persist($"Checklist saved for {Character.Name}.");};
}

private void SmartProgress()
{
    // Seeds the default checklist before it is listed, so a new character sees items on first
    // visit.
    EnsureChecklist();
    var list=Card("Daily & weekly checklist","Tick what you finished in-game; completion is not detected. Each item reopens at the next daily or weekly reset, shown in your local time.");
    // Level and reset parts appear only when they apply. A null ResetAt leaves the reopen time
    // empty.
    foreach(var activity in Character.Activities)TrackChecklistItem(activity,Toggle(list,$"{activity.Name} · about {activity.Minutes} min · {activity.Goal}{(activity.MinLevel>0?$" · level {activity.MinLevel}+":"")} · reopens {activity.ResetAt?.ToLocalTime():ddd HH:mm}",activity.Done));
    var plan=Card("Plan my session","Unfinished items that fit your time and level, best value per minute first.");
    // The preselected text must match one of the listed items exactly, for example SessionMinutes
    // 30 gives "30 minutes".
    var budget=Choice(plan,"Time available",new[]{"15 minutes","30 minutes","45 minutes","60 minutes","90 minutes"},Character.SessionMinutes+" minutes");
    var goal=Choice(plan,"Focus",new[]{"All","Gear","Kina","PvP"},Character.SessionFocus);
    var result=new StackPanel();plan.Children.Add(result);
    ShowPlanner(result,budget,goal);
}

private void EnsureChecklist()
{
    if(Character.SmartChecklistInitialized)return;
    var now=DateTimeOffset.UtcNow;
    // Looks up the next occurrence of a named catalog event. First throws
    // InvalidOperationException if no event has that name.
    DateTimeOffset Reset(string name)=>GameCatalog.Next(GameCatalog.Events.First(e=>e.Name==name),now);
    var (daily,weekly)=(Reset("Daily reset"),Reset("Weekly reset"));
    // Each tuple is name, repeat days, minutes, value, goal and minimum level. One-day items
    // reopen at the daily reset and all others at the weekly reset. Both weekly PvP and raid items
    // need level 45.
    foreach(var (name,days,minutes,value,goal,level) in new[]{("Daily quests",1,20,4.0,"Kina",0),("Daily dungeon entries",1,30,8.0,"Gear",0),("Daily Kina farming route",1,30,6.0,"Kina",0),("Weekly shop and ticket purchases",7,10,3.0,"Kina",0),("Weekly Abyss / PvP objectives",7,45,10.0,"PvP",45),("Weekly raid",7,60,15.0,"Gear",45)})
        Character.Activities.Add(new ActivityData{Name=name,RepeatDays=days,ResetAt=days==1?daily:weekly,Minutes=minutes,Value=value,Goal=goal,MinLevel=level});
    // Setting the flag before saving ensures the defaults are added only once per character, even
    // across restarts.
    Character.SmartChecklistInitialized=true;Save();
}
#endregion

#region Builds
private void SkillLibrary()
{
    var classes=new[]{"Gladiator","Templar","Ranger","Assassin","Sorcerer","Spiritmaster","Cleric","Chanter","Brawler"};
    var pick=Card("Class & mode","Preselected from your detected class. Choose any class to browse its presets, builds and skills.");
    // If the detected class is not in the list, IndexOf returns -1 and no class is selected, which
    // makes the browser show its waiting message.
    var chosen=Choice(pick,"Class",classes);chosen.SelectedIndex=Array.IndexOf(classes,GameCatalog.ClassName(actorFocus??Character.Class));
    var mode=Choice(pick,"Mode",new[]{"PvE","PvP"});
    var query=Field(pick,"Search skills and presets");
    var chips=new StackPanel{Orientation=Orientation.Horizontal};var filters=new StackPanel();filters.Children.Add(chips);
    // "All" starts highlighted to match the initial "All" filter passed to ShowClassBrowser.
    var chipFilters=new[]{"All","Active","Passive"}.Select(f=>(f,new Button{Content=f,Padding=new Thickness(14,6,14,6),Margin=new Thickness(0,0,8,10),Background=FindResource(f=="All"?"AccentButtonBrush":"InputBrush") as System.Windows.Media.Brush})).ToList();
    foreach(var (_,chip) in chipFilters)chips.Children.Add(chip);
    // Creates a titled card and returns an inner panel, so Draw can clear the content without
    // removing the card heading.
    StackPanel Body(string title){var panel=new StackPanel();Card(title).Children.Add(panel);return panel;}
    var endgameBody=Body("Endgame presets");var buildBody=Body("Community builds");var body=Body("Skills");
    ShowClassBrowser(body,buildBody,endgameBody,chosen,mode,query,filters,chips,chipFilters,"All");
}
private void ShowClassBrowser(StackPanel body,StackPanel buildBody,StackPanel endgameBody,ComboBox chosen,ComboBox mode,TextBox query,StackPanel filters,StackPanel chips,IEnumerable<(string Filter,Button Chip)> chipFilters,string skillFilter)
{
    void Draw()
    {
        body.Children.Clear();buildBody.Children.Clear();endgameBody.Children.Clear();
        if(chosen.SelectedItem==null)
        {
            endgameBody.Children.Add(Text("Waiting for class detection. Choose a class to browse its builds.",13,"#DBE8F5"));
            body.Children.Add(Text("Waiting for class detection. Choose a class to browse its skills.",13,"#DBE8F5"));
            return;
        }
        var job=chosen.SelectedItem.ToString()!;
        RenderEndgameBuilds(endgameBody,job,mode.SelectedItem?.ToString()??"PvE",query.Text);
        body.Children.Add(filters);
        // Titles containing either marker phrase are dropped. Duplicate titles collapse to the
        // first, and at most three builds are shown.
        var builds=GameCatalog.Builds.Where(b=>b.Class==job&&!b.Title.Contains("Dont commit",StringComparison.OrdinalIgnoreCase)&&!b.Title.Contains("WORK IN PROGRESS",StringComparison.OrdinalIgnoreCase)).DistinctBy(b=>b.Title).Take(3).ToList();
        buildBody.Children.Add(Text("Build ideas · community candidates",17,"#DBE8F5"));
        buildBody.Children.Add(Text("Aion2Hub · cached 9 October 2026. Class matches automatically; check region and suitability on the source. These builds have not been independently tested.",12,"#91ACC8"));
        foreach(var build in builds)
        {
            buildBody.Children.Add(Text(build.Title,16,"#70D9F2"));
            if(build.Skills?.Count>0)buildBody.Children.Add(Text($"Selected skills: {string.Join(" · ",build.Skills)}",12,"#DBE8F5"));
            if(build.Gear?.Count>0)
            {
                var gear=new StackPanel();Table(gear,build.Gear);
                buildBody.Children.Add(new Expander{Header=$"Equipment · {build.Gear.Count} resolved pieces",Content=gear,Foreground=B("#DBE8F5"),Margin=new Thickness(0,4,0,8)});
            }
            Link(buildBody,"View original build",build.Url);
        }
        if(builds.Count==0)buildBody.Children.Add(Text("No candidate is cached for this class yet.",13,"#DBE8F5"));
        Link(buildBody,"Browse community builds","https://aion2hub.me/en/builds");
        body.Children.Add(Text("Skill library",17,"#DBE8F5"));
        // An empty query matches every name. "All" keeps every skill, "Passive" keeps only passive
        // skills, and "Active" keeps only non-passive ones because ("Active"=="Passive") is false
        // and must equal s.Passive. Duplicate names collapse to the first.
        var skills=GameCatalog.Skills.Where(s=>s.Class==job&&s.Name.Contains(query.Text,StringComparison.OrdinalIgnoreCase)&&(skillFilter=="All"||(skillFilter=="Passive")==s.Passive)).DistinctBy(s=>s.Name).ToList();
        var grid=new WrapPanel();body.Children.Add(grid);
        foreach(var skill in skills)
        {
            var row=new DockPanel();
            // A skill with no icon gets an empty path, for which File.Exists is false, so the row
            // is text only.
            var icon=skill.Icon==null?"":Path.Combine(AppContext.BaseDirectory,"data","icons",$"{skill.Icon}.png");
            if(File.Exists(icon))
            {
                var image=new System.Windows.Controls.Image{Width=42,Height=42,Margin=new Thickness(0,0,12,0),Source=new System.Windows.Media.Imaging.BitmapImage(new Uri(icon))};
                DockPanel.SetDock(image,Dock.Left);row.Children.Add(image);
            }
            var text=new StackPanel();
            var name=Text(skill.Name,14,"#DBE8F5");name.FontWeight=FontWeights.SemiBold;text.Children.Add(name);
            text.Children.Add(Text(skill.Passive?"Passive":"Active",11,"#91ACC8"));
            row.Children.Add(text);
            grid.Children.Add(new Border
            {
                Child=row,
                Width=252,
                MinHeight=90,
                Background=FindResource("InputBrush") as System.Windows.Media.Brush,
                BorderBrush=FindResource("CardBorderBrush") as System.Windows.Media.Brush,
                BorderThickness=new Thickness(1),
                CornerRadius=(CornerRadius)FindResource("CardRadius"),
                Padding=new Thickness(12),
                Margin=new Thickness(0,0,12,12)
            });
        }
        if(skills.Count==0)body.Children.Add(Text("No matching skills in the cached catalog.",13,"#DBE8F5"));
        Link(body,"Global skill reference","https://aion2.dev/");
    }
    foreach(var (filter,chip) in chipFilters)
    {
        chip.Click+=(_,_)=>
        {
            // skillFilter is the captured parameter, so this assignment is what the next Draw
            // reads when it filters skills.
            skillFilter=filter;
            // Only the clicked chip gets the accent brush; the others go back to the input brush.
            foreach(Button other in chips.Children)other.Background=FindResource(other==chip?"AccentButtonBrush":"InputBrush") as System.Windows.Media.Brush;
            Draw();
        };
    }
    // Class, mode and search changes all redraw, and the final call draws the initial state.
    chosen.SelectionChanged+=(_,_)=>Draw();mode.SelectionChanged+=(_,_)=>Draw();query.TextChanged+=(_,_)=>Draw();Draw();
}
#endregion

#region Settings
private void TrackOverlayAppearance(ComboBox dpsFont,ComboBox networkFont,CheckBox dpsLock,CheckBox networkLock,CheckBox rank,CheckBox damage,CheckBox crit,CheckBox share)
{
    // Clones the current settings through a JSON round trip, so the edits go to a new object that
    // is then handed to UpdateAppearanceSettings. Font sizes are parsed with the invariant culture
    // so a value like "12.5" reads the same on any locale.
    void SaveAppearance(){var next=JsonSerializer.Deserialize<MainWindow.Settings>(JsonSerializer.Serialize(meter.CurrentSettings))!;next.DpsFontSize=double.Parse(dpsFont.SelectedItem.ToString()!,CultureInfo.InvariantCulture);next.NetworkFontSize=double.Parse(networkFont.SelectedItem.ToString()!,CultureInfo.InvariantCulture);next.DpsLocked=dpsLock.IsChecked==true;next.NetworkLocked=networkLock.IsChecked==true;next.DpsRank=rank.IsChecked==true;next.DpsDamage=damage.IsChecked==true;next.DpsCrit=crit.IsChecked==true;next.DpsShare=share.IsChecked==true;meter.UpdateAppearanceSettings(next);networkOverlay.RefreshAppearance();Feedback.Text="Overlay appearance saved automatically.";}
    // Checkbox Click and combo SelectionChanged use different handler types, so the checkboxes
    // share this one handler while the combos get their own lambdas.
    RoutedEventHandler changed=(_,_)=>SaveAppearance();
    dpsFont.SelectionChanged+=(_,_)=>SaveAppearance();networkFont.SelectionChanged+=(_,_)=>SaveAppearance();dpsLock.Click+=changed;networkLock.Click+=changed;rank.Click+=changed;damage.Click+=changed;crit.Click+=changed;share.Click+=changed;
}
#endregion

#region Guide
/// <summary>
/// visible and doneOpen are captured by the closures below. Changes to them survive redraws for as
/// long as this milestone view exists.
/// </summary>
private void ShowMilestone(StackPanel content,GuideMilestone milestone,CharacterData character,int visible,bool doneOpen)
{
    void Draw()
    {
        content.Children.Clear();
        // A step counts as done only when its id is stored as true. Missing ids default to false.
        var done=milestone.Steps.Where(s=>character.GuideDone.GetValueOrDefault(s.Id)).ToList();
        // The search filters only pending steps. Done steps are always counted and listed.
        var pending=milestone.Steps.Where(s=>!character.GuideDone.GetValueOrDefault(s.Id)&&(searchText==""||(s.Title+" "+s.Text+" "+s.Note).Contains(searchText,StringComparison.OrdinalIgnoreCase))).ToList();
        content.Children.Add(Text($"{done.Count} of {milestone.Steps.Count} steps done",12,"#91ACC8"));
        content.Children.Add(new ProgressBar{Minimum=0,Maximum=milestone.Steps.Count,Value=done.Count,Height=3,Background=B("#22394E"),Foreground=B("#64D4EB"),BorderThickness=new Thickness(0),Margin=new Thickness(0,3,0,8)});
        foreach(var step in pending.Take(visible))AddStep(content,step,false);
        // With 12 pending and visible 5, five steps show and the link reads "Show 7 more".
        if(pending.Count>visible)
        {
            var more=Text("",12,"#DBE8F5");
            // Raising visible to the full pending count and redrawing shows every remaining step.
            more.Inlines.Add(GuideLink($"Show {pending.Count-visible} more",()=>{visible=pending.Count;Draw();},null));
            content.Children.Add(more);
        }
        if(done.Count>0)
        {
            var list=new StackPanel();
            foreach(var step in done)AddStep(list,step,true);
            var expander=new Expander{Header=$"Done ({done.Count})",Content=list,IsExpanded=doneOpen,Foreground=B("#91ACC8"),Margin=new Thickness(0,10,0,0)};
            // Tracks the expander state so a redraw after ticking a step keeps the Done list open
            // or closed as the user left it.
            expander.Expanded+=(_,_)=>doneOpen=true;
            expander.Collapsed+=(_,_)=>doneOpen=false;
            content.Children.Add(expander);
        }
    }
    void AddStep(Panel target,GuideTip step,bool done)
    {
        var row=new System.Windows.Controls.Grid{Margin=new Thickness(0,8,0,0)};
        row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(25)});
        row.ColumnDefinitions.Add(new ColumnDefinition());
        var box=new CheckBox{IsChecked=done,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,2,8,0)};
        var text=new StackPanel();System.Windows.Controls.Grid.SetColumn(text,1);
        // Steps without a title fall back to their text as the heading.
        var title=Text(string.IsNullOrEmpty(step.Title)?step.Text:step.Title,14,done?"#91ACC8":"#E6EFF9");title.FontWeight=FontWeights.SemiBold;title.Margin=new Thickness(0,0,0,2);text.Children.Add(title);
        var detail=Text(step.Text,12,"#A5B8CC");detail.Margin=new Thickness(0);InlineSources(detail,step.Source);text.Children.Add(detail);
        if(!string.IsNullOrWhiteSpace(step.Note)){var note=Text(step.Note,12,"#8199B2");note.FontStyle=FontStyles.Italic;note.Margin=new Thickness(0,2,0,0);text.Children.Add(note);}
        // Stores the new state, persists it and redraws, which moves the step between the pending
        // list and the Done list.
        box.Click+=(_,_)=>{character.GuideDone[step.Id]=box.IsChecked==true;Save();Draw();};
        row.Children.Add(box);row.Children.Add(text);target.Children.Add(row);
    }
    Draw();
}
#endregion

#region Combat coach
private void ReturnToCombatCoach()=>Navigate("Combat Coach");

private void KeepPendingFight()
{
    // Adds the pending fight to the character's history, then saves so it is persisted before
    // returning to the coach.
    CombatAnalysis.Save(Character.CombatHistory,pendingFight);
    Save();
    Navigate("Combat Coach");
}

/// <summary>
/// Matches a fight to the current mode by its Demo flag, so demo and live fights are kept apart.
/// </summary>
private bool InCurrentMode(CombatFight fight)=>fight.Demo==IsDemo;

/// <summary>
/// Identity is decided by Id alone, not by reference.
/// </summary>
private bool IsPendingFight(CombatFight fight)=>fight.Id==pendingFight.Id;
#endregion
}
