using System.Text.Json;
namespace AionMeter;
public static class CombatAnalysis{
 public static CombatFight? Read(JsonElement snapshot){
  if(!snapshot.TryGetProperty("coach",out var coach)||coach.ValueKind!=JsonValueKind.Object)return null;
  var data=coach.GetProperty("data");
  var details=coach.GetProperty("details");
  if(!data.GetProperty("targetIsBoss").GetBoolean()||data.GetProperty("targetId").GetInt32()==0||!data.TryGetProperty("localPlayerId",out var localPlayer)||localPlayer.ValueKind!=JsonValueKind.Number)return null;
  var actor=localPlayer.GetInt64();
  long start=details.GetProperty("startTime").GetInt64();
  double duration=details.GetProperty("battleTime").GetDouble()/1000.0;
  if(start<=0||!double.IsFinite(duration)||duration<1)return null;
  var skills=details.GetProperty("skills").EnumerateArray().Where(s=>s.GetProperty("actorId").GetInt64()==actor).Select(s=>new CombatSkill{Code=s.GetProperty("code").GetInt32(),Name=s.GetProperty("name").GetString()??"Unknown skill",Damage=Math.Max(0,s.GetProperty("dmg").GetDouble()),Hits=Math.Max(0,s.GetProperty("time").GetInt32()),Dot=s.TryGetProperty("isDot",out var dot)&&dot.GetBoolean(),Times=s.TryGetProperty("hitTimestamps",out var times)?times.EnumerateArray().Select(t=>t.GetInt64()).Where(t=>t>=0&&t<=duration*1000).Distinct().Order().Take(3000).ToList():new()}).ToList();
  if(skills.Sum(s=>s.Damage)<=0)return null;
  string job=snapshot.TryGetProperty("profile",out var profile)&&profile.TryGetProperty("class",out var className)?className.ToString():"Unknown";
  return new CombatFight{Id=$"{data.GetProperty("targetId")}:{start}",Boss=data.GetProperty("targetName").GetString()??"Unknown boss",Class=job,At=DateTimeOffset.FromUnixTimeMilliseconds(start),Duration=duration,MaxHp=data.GetProperty("targetMaxHp").GetDouble(),Demo=snapshot.TryGetProperty("demo",out var demo)&&demo.GetBoolean(),Skills=skills};
 }
 public static List<long> DirectTimes(CombatFight fight)=>fight.Skills.Where(s=>!s.Dot).SelectMany(s=>s.Times).Distinct().Order().ToList();
 public static double? LargestGap(CombatFight fight){var times=DirectTimes(fight);return times.Count>=2?times.Zip(times.Skip(1),(a,b)=>(b-a)/1000.0).Max():null;}
 public static double? SilentSeconds(CombatFight fight){var times=DirectTimes(fight);return times.Count>=2?times.Zip(times.Skip(1),(a,b)=>(b-a)/1000.0).Where(g=>g>=2).Sum():null;}
 public static CombatFight? Best(CombatFight current,IEnumerable<CombatFight> history)=>history.Where(f=>f.Id!=current.Id&&f.Dps>0&&current.Dps>0&&f.Demo==current.Demo&&f.Boss==current.Boss&&f.Class==current.Class&&!string.IsNullOrWhiteSpace(f.Boss)&&!f.Boss.StartsWith("Unknown",StringComparison.OrdinalIgnoreCase)&&f.Duration>=5&&current.Duration>=5&&f.Duration>=current.Duration*.75&&f.Duration<=current.Duration*1.25&&(f.MaxHp<=0||current.MaxHp<=0||f.MaxHp==current.MaxHp)).OrderByDescending(f=>f.Dps).FirstOrDefault();
 public static string Opening(CombatFight fight)=>string.Join(" → ",fight.Skills.Where(s=>!s.Dot).SelectMany(s=>s.Times.Select(t=>(Time:t,Name:s.Name))).GroupBy(x=>x.Time).OrderBy(g=>g.Key).Take(10).Select(g=>string.Join(" / ",g.Select(x=>x.Name).Distinct().Order())));
 public static void Save(List<CombatFight> history,CombatFight fight){if(fight.Duration<5)return;history.RemoveAll(f=>f.Id==fight.Id&&f.Demo==fight.Demo);history.Add(fight);history.Sort((a,b)=>b.At.CompareTo(a.At));if(history.Count>40)history.RemoveRange(40,history.Count-40);}
}
