using System.Text.Json.Serialization;
namespace AionMeter;
public class CompanionData{public Dictionary<string,CharacterData> Characters{get;set;}=new();public bool BossAlerts{get;set;}public IntegrationOptions Integrations{get;set;}=new();}
public record IntegrationOptions
{
    public const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";
    public const string ImageKey = "nexus";

    public bool DiscordEnabled { get; init; } = true;
    [JsonIgnore] public bool OnlyWhileGameRunning => false;
    [JsonIgnore] public string DiscordApplicationId => ApplicationId;
    [JsonIgnore] public string DiscordImageKey => ImageKey;
}

public record DiagnosticContext(bool GameRunning,bool FreshCapture,string CaptureStatus,bool NetworkEnabled,bool ServerKnown,bool PingKnown,bool FpsEnabled,bool FpsKnown,string FpsStatus,bool GearKnown,bool PowerKnown);
public class CharacterData{public string Name{get;set;}="Local profile";public string Class{get;set;}="Unknown";public Dictionary<string,bool> GuideDone{get;set;}=new();public List<ActivityData> Activities{get;set;}=new();public EnergyData Energy{get;set;}=new();public List<UpgradeData> Upgrades{get;set;}=new();public int? Level{get;set;}public double? GearScore{get;set;}public double? CombatPower{get;set;}public int SessionMinutes{get;set;}=45;public string SessionFocus{get;set;}="All";public bool SmartChecklistInitialized{get;set;}public List<BuildData> Builds{get;set;}=new();public List<TimerData> Timers{get;set;}=new();public List<FarmData> Farms{get;set;}=new();public List<MaterialData> Materials{get;set;}=new();public List<CombatFight> CombatHistory{get;set;}=new();}
public class ActivityData{public string Name{get;set;}="";public int Minutes{get;set;}public double Value{get;set;}public string Goal{get;set;}="Gear";public bool Done{get;set;}public int RepeatDays{get;set;}public DateTimeOffset? ResetAt{get;set;}public int MinLevel{get;set;}public double MinGearScore{get;set;}}
public class EnergyData{public bool Configured{get;set;}public DateTimeOffset At{get;set;}=DateTimeOffset.UtcNow;public double Amount{get;set;}public double Cap{get;set;}public double Regen{get;set;}public double IntervalMinutes{get;set;}public bool Sound{get;set;}}
public class UpgradeData{public string Name{get;set;}="";public double AttemptCost{get;set;}public double Chance{get;set;}public double Benefit{get;set;}}
public class BuildData{public string Name{get;set;}="";public string Notes{get;set;}="";public string Target{get;set;}="";public DateTimeOffset At{get;set;}public double? Dps{get;set;}public double? DurationSeconds{get;set;}public bool Demo{get;set;}}
public class TimerData{public string Name{get;set;}="";public double Seconds{get;set;}public bool Sound{get;set;}}
public class FarmData{public string Name{get;set;}="";public double Minutes{get;set;}public double Kina{get;set;}public double Materials{get;set;}public DateTimeOffset At{get;set;}}
public class MaterialData{public string Name{get;set;}="";public double Quantity{get;set;}public double UnitCost{get;set;}}
public static class CompanionMath{public static double Energy(EnergyData e,DateTimeOffset now)=>e.Configured?Math.Min(e.Cap,Math.Max(0,e.Amount)+Math.Floor(Math.Max(0,(now-e.At).TotalMinutes)/e.IntervalMinutes)*e.Regen):0;public static double ExpectedCost(UpgradeData u)=>u.AttemptCost/u.Chance;
 public static double Profit(IEnumerable<MaterialData> materials,double sale,double output,double fee)=>sale*output*(1-fee/100)-materials.Sum(m=>m.Quantity*m.UnitCost);
 public static List<ActivityData> Plan(IEnumerable<ActivityData> activities,int minutes,string goal,int? level=null,double? gearScore=null){var chosen=new List<ActivityData>();foreach(var a in activities.Where(a=>!a.Done&&a.Minutes>0&&(goal=="All"||a.Goal==goal)&&(a.MinLevel==0||level>=a.MinLevel)&&(a.MinGearScore==0||gearScore>=a.MinGearScore)).OrderByDescending(a=>a.Value/a.Minutes))if(a.Minutes<=minutes){chosen.Add(a);minutes-=a.Minutes;}return chosen;}
 public static bool Reset(ActivityData task,DateTimeOffset now){if(task.RepeatDays<=0||task.ResetAt is not {} at||now<at)return false;var cycles=Math.Floor((now-at).TotalDays/task.RepeatDays)+1;task.Done=false;task.ResetAt=at.AddDays(cycles*task.RepeatDays);return true;}}
