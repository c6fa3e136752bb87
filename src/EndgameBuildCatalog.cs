/*
 * Loads build presets once from a JSON file beside the executable and formats one preset as a
 * plain-text summary. Presets is filled at type initialization, and a missing file or malformed
 * JSON yields an empty list instead of an exception. Export builds sections in a fixed order:
 * header, skill levels, hotbar stacks, numbered macro steps, manual notes, specialties and the
 * source lines.
 */
using System.IO;

namespace AionMeter;

public record EndgamePreset(string Id,string Class,string Mode,string Title,string Status,string Source,string SourceUrl,string Checked,string Notes,EndgameSkill[] Skills,EndgameLine[] Lines,EndgameMacro[] Macro,string[] Manual,string[] Specialties);

public static class EndgameBuildCatalog
{
 public static readonly IReadOnlyList<EndgamePreset> Presets=Load(Path.Combine(AppContext.BaseDirectory,"data","endgame-builds.json"));

 public static IReadOnlyList<EndgamePreset> Load(string path)
 {
  // A JSON literal null deserializes to null, so the coalesce turns it into an empty array as
  // well. Only IO and JSON errors are caught here.
  try { return System.Text.Json.JsonSerializer.Deserialize<EndgamePreset[]>(File.ReadAllText(path))??[]; }
  catch(Exception e) when(e is IOException or System.Text.Json.JsonException) { return []; }
 }

 public static string Export(EndgamePreset p)=>$"{p.Class} · {p.Mode} · Level 45\n{p.Title}\n{p.Status}\n\nSkill levels (effective unless marked base):\n"
 +string.Join("\n",p.Skills.Select(s=>$"{s.Name}: {s.Level} · {s.Kind} {s.Note}"))
 +"\n\nHotbar stacks (TOP → BOTTOM; bottom = first priority):\n"
 +string.Join("\n",p.Lines.Select(l=>$"{l.Name}: {string.Join(" → ",l.Skills)}"))
 +"\n\nIn-game macro steps:\n"+string.Join("\n",p.Macro.Select((m,i)=>$"{i+1}. {m.Line} · {(m.DelayMs.HasValue?$"{m.DelayMs} ms":"delay not confirmed")}"))
 +"\n\nManual: "+string.Join("; ",p.Manual)+"\nSpecialties: "+string.Join("; ",p.Specialties)
 +$"\n\n{p.Notes}\nSource: {p.Source} {p.SourceUrl}\nChecked: {p.Checked}";
}
