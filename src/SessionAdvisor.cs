/*
 * Builds an ordered list of suggestions for a play session of a given length. Upcoming scheduled
 * events come first, then a warning if energy will cap, then activities packed greedily into the
 * time left before the first event. A farming suggestion comes last, and only when at least ten
 * minutes remain. Each suggestion names the page it points to.
 */
namespace AionMeter;
public record SessionSuggestion(string Title,string Detail,string Page,ActivityData? Activity=null);
public static class SessionAdvisor
{
 public static List<SessionSuggestion> Recommend(CharacterData character, int minutes, string focus, DateTimeOffset now, IEnumerable<ScheduledEvent> events)
 {
  // Out-of-range lengths are pulled into 5 to 180, e.g. 0 becomes 5 and 240 becomes 180.
  minutes=Math.Clamp(minutes,5,180);var result=new List<SessionSuggestion>();
  // Drops events whose name ends in "reset" and drops Spacetime Rift below level 45. It keeps
  // events whose next time from GameCatalog.Next falls within the session, then takes the earliest
  // two.
  var soon=events.Where(e=>!e.Name.EndsWith("reset",StringComparison.OrdinalIgnoreCase)&&!(e.Name=="Spacetime Rift"&&!(character.Level>=45))).Select(e=>(e,at:GameCatalog.Next(e,now))).Where(e=>(e.at-now).TotalMinutes<=minutes).OrderBy(e=>e.at).Take(2).ToList();
  foreach(var item in soon)result.Add(new SessionSuggestion($"{item.e.Name} in {Math.Ceiling((item.at-now).TotalMinutes):0} minutes",$"Scheduled for {item.at.ToLocalTime():HH:mm}. {item.e.Location} Check access and channel in-game; this is not a live spawn confirmation.","Boss & events"));
  var energy=character.Energy;
  // Each guard keeps the later division and modulo away from zero, NaN or infinity.
  if(energy.Configured && energy.Cap>0 && energy.Regen>0 && energy.IntervalMinutes>0 && new[]{energy.Amount,energy.Cap,energy.Regen,energy.IntervalMinutes}.All(double.IsFinite)){
   var current=CompanionMath.Energy(energy,now);var toCap=Math.Ceiling(Math.Max(0,energy.Cap-current)/energy.Regen);
   // Worked example: cap 100, estimate 70, regen 10 gives 3 ticks. With a 6-minute interval and 14
   // minutes since the update, 14 % 6 = 2, so the cap is about 3*6-2 = 16 minutes away.
   var elapsedInInterval=Math.Max(0,(now-energy.At).TotalMinutes);var untilCap=toCap<=0?0:toCap*energy.IntervalMinutes-(elapsedInInterval%energy.IntervalMinutes);
   if(untilCap<=minutes)result.Add(new SessionSuggestion("Spend energy before it caps",$"Estimated {current:0}/{energy.Cap:0}; cap in about {Math.Ceiling(untilCap):0} minutes. Based on your last manual energy update.","Progress"));
  }
  var fit=character.Activities.Where(a=>!a.Done&&a.Minutes>0&&(focus=="All"||a.Goal==focus)&&(a.MinLevel==0||character.Level>=a.MinLevel)&&(a.MinGearScore==0||character.GearScore>=a.MinGearScore))
   .OrderBy(a=>a.ResetAt is {} r && (r-now).TotalHours<=48?r:DateTimeOffset.MaxValue).ThenByDescending(a=>a.Value/a.Minutes).ToList();
  // With an event due, time stops 2 minutes before it. For example, 30.5 minutes away truncates to
  // 30 and leaves 28.
  var availableSessionMinutes=soon.Count>0?Math.Min(minutes,Math.Max(0,(int)(soon[0].at-now).TotalMinutes-2)):minutes;
  // Greedy fill: an activity too long is skipped, but shorter later ones can still fit.
  foreach(var activity in fit)if(activity.Minutes<=availableSessionMinutes){availableSessionMinutes-=activity.Minutes;
   result.Add(new SessionSuggestion(activity.Name,$"About {activity.Minutes} minutes · {activity.Goal}.{(activity.ResetAt is {} r?$" Reset in {Math.Max(0,(r-now).TotalHours):0.0} hours.":"")} Completion and tickets must be checked in-game.","Progress",activity));}
  // Sessions with the same name are pooled: 15000 Kina in 30 minutes plus 9000 in 30 gives
  // 60*24000/60 = 24000 Kina/hour.
  var bestFarm=character.Farms.Where(f=>f.Minutes>=10&&f.Kina>0&&double.IsFinite(f.Kina)&&double.IsFinite(f.Minutes)).GroupBy(f=>f.Name).Select(g=>new{Name=g.Key,Rate=60.0*g.Sum(f=>f.Kina)/g.Sum(f=>f.Minutes),Sessions=g.Count()}).OrderByDescending(g=>g.Rate).FirstOrDefault();
  if(availableSessionMinutes>=10&&(focus=="All"||focus=="Kina")&&bestFarm!=null)result.Add(new SessionSuggestion("Farm: "+bestFarm.Name,$"Best logged rate: {bestFarm.Rate:N0} Kina/hour across {bestFarm.Sessions} session(s). Up to {availableSessionMinutes} minutes fit before your next planned activity; access and future income are not guaranteed.","What should I do now?"));
  return result;
 }
}
