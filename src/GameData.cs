/*
 * Holds static game reference data: skill and build lists loaded once from JSON files beside the
 * executable, a fixed table of recurring events, and a calculator for an event's next start. Read
 * turns missing or malformed files into empty lists. Next reads every event's hour, minute and
 * weekdays as UTC+9 times and returns the result in UTC.
 */
using System.IO;
using System.Text.Json;

namespace AionMeter;
public record SkillEntry(string Code, string Name, string Class, string Icon, bool Passive);
public record BuildGear(string Slot, string Name, int Enchant);
public record BuildSuggestion(string Class, string Title, string Url, List<BuildGear>? Gear = null, List<string>? Skills = null);
public record ScheduledEvent(string Name, int Hour, int Minute = 0, int EveryHours = 0, int[]? Days = null, string Location = "", string Rule = "");

public static class GameCatalog
{
    public const string ScheduleSource = "https://aion2.dev/assets/live-timers.js";
    public const string ScheduleVersion = "Global client 25636629 · checked 9 October 2026";
    /// <summary>
    /// Maps two class names to other display names; any other name passes through unchanged.
    /// </summary>
    public static string ClassName(string name) => name switch { "Elementalist" => "Spiritmaster", "Fighter" => "Brawler", _ => name };
    public static readonly List<SkillEntry> Skills = Read<SkillEntry>("skills.json");
    public static readonly List<BuildSuggestion> Builds = Read<BuildSuggestion>("builds.json");
    /// <summary>
    /// Reads data/&lt;name&gt; under the application base directory. An I/O or JSON error, or a
    /// file holding JSON null, yields an empty list instead of throwing.
    /// </summary>
    static List<T> Read<T>(string name)
    {
        try { return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", name))) ?? []; }
        catch (Exception e) when (e is IOException or JsonException) { return []; }
    }
    /// <summary>
    /// Days uses DayOfWeek numbering with Sunday as 0, so [0, 5] means Sunday and Friday. An
    /// EveryHours of 0 means one occurrence per day.
    /// </summary>
    public static readonly ScheduledEvent[] Events =
    [
        new("Watcher Kaira", 1, 0, 3, null, "Chaotic Lower Reshanta", "Every 3 hours; one of six spawn positions"),
        new("Guardian Lord Nahma", 21, 0, 0, [0, 5], "Lower / Middle Reshanta", "Friday and Sunday"),
        new("Abyss named bosses", 21, 30, 0, [1, 4, 6], "Lower / Middle Reshanta", "Monday, Thursday, Saturday · Tamasa, Argo, Kaira, Dramos, Ducal, Marakha"),
        new("Artifact Siege", 21, 0, 0, [1, 4, 6], "Chaotic Lower Reshanta", "Monday, Thursday, Saturday"),
        new("Spacetime Rift", 2, 0, 3, null, "Verteron / Altgard · Eltnen / Morheim", "Every 3 hours · level 45+ · portals last 10 minutes"),
        new("Shugo Festa", 0, 0, 1, null, "", "Hourly on the hour"),
        new("Invasion", 0, 30, 1, null, "", "Hourly at :30"),
        new("Daily reset", 16, 0, 0, null, "", "Daily tickets, shop limits and attendance"),
        new("Weekly reset", 16, 0, 0, [3], "", "Wednesday · tickets and weekly caps"),
    ];
    /// <summary>
    /// Walks eight days from the UTC+9 midnight of now and skips days absent from Days. On each
    /// remaining day it tries Hour, then Hour plus EveryHours, and so on while the hour stays below
    /// 24. For example, with Hour 1 every 3 hours at 23:10 UTC+9, today's slots 1, 4, …, 22 have
    /// all passed, so it returns the next day's 01:00, which is 16:00 UTC.
    /// </summary>
    public static DateTimeOffset Next(ScheduledEvent entry, DateTimeOffset now)
    {
        var local = now.ToOffset(TimeSpan.FromHours(9));
        var day = new DateTimeOffset(local.Year, local.Month, local.Day, 0, 0, 0, local.Offset);
        for (var dayOffset = 0; dayOffset <= 7; dayOffset++)
        {
            var date = day.AddDays(dayOffset);
            if (entry.Days is not null && !entry.Days.Contains((int)date.DayOfWeek)) continue;
            for (var hour = entry.Hour; hour < 24; hour += entry.EveryHours > 0 ? entry.EveryHours : 24)
            {
                var candidate = date.AddHours(hour).AddMinutes(entry.Minute);
                // The comparison is strict, so an event starting exactly at now moves to its next
                // slot.
                if (candidate > now) return candidate.ToUniversalTime();
            }
        }
        // Reached only when no slot exists within the eight days, for example with an empty Days
        // array or an Hour of 24 or more.
        throw new InvalidOperationException("Invalid event schedule.");
    }
}
