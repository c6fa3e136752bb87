// Stand-in for the Npcap capture engine: it decodes no traffic, it replays hit events from a
// JSON-lines file in real time and prints one snapshot a second, in the engine's snapshot shape.
// Usage: CaptureEngine <events.jsonl> | CaptureEngine --demo (sample-events.jsonl beside the exe);
// with no argument, as the overlay starts it outside demo mode, it replays events.jsonl beside the exe when there is one,
// else there is nothing to replay and it reports that it is waiting.
// The local player ("you") is the attacker of the file's first hit. A line "reset" on stdin clears the totals.
// A line {"time":4.0,"serverIp":"...","pingMs":48} is a game reply instead of a hit: from then on every snapshot
// carries "network" with the latest reply; "reset" keeps it, as the connection stays.
using System.Diagnostics;
using System.Text.Json;

bool demo=args.Contains("--demo");
string live=Path.Combine(AppContext.BaseDirectory,"events.jsonl");
string? file=demo?Path.Combine(AppContext.BaseDirectory,"sample-events.jsonl"):args.FirstOrDefault()??(File.Exists(live)?live:null);
var web=new JsonSerializerOptions(JsonSerializerDefaults.Web);
List<Hit> events=file==null?[]:File.ReadLines(file).Where(l=>l.Trim()!="").Select(l=>JsonSerializer.Deserialize<Hit>(l,web)!).ToList();
long you=events.FirstOrDefault(e=>e.ServerIp==null)?.AttackerId??0;
long startMs=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
var players=new Dictionary<long,Player>();var bosses=new Dictionary<int,Boss>();
string? yourName=null,yourClass=null;int? lastBoss=null;object? network=null;
var gate=new object();
new Thread(()=>{while(Console.ReadLine() is{} line)if(line.Trim()=="reset")lock(gate){players.Clear();bosses.Clear();lastBoss=null;}}){IsBackground=true}.Start();
var clock=Stopwatch.StartNew();int next=0;
for(int tick=0;;tick++){
 Thread.Sleep(Math.Max(0,tick*1000-(int)clock.ElapsedMilliseconds));
 string json;
 lock(gate){
  for(;next<events.Count&&events[next].Time<=tick;next++){
   var e=events[next];
   if(e.ServerIp!=null){network=new{serverIp=e.ServerIp,pingMs=e.PingMs,pingMeasuredAt=startMs+(long)Math.Round(e.Time*1000)};continue;}
   if(e.AttackerId==you){yourName=e.AttackerName;yourClass=e.AttackerClass;}
   if(!players.TryGetValue(e.AttackerId,out var p))players[e.AttackerId]=p=new Player(e.AttackerId,e.AttackerName,e.AttackerClass,e.Time);
   p.Damage+=e.Damage;p.Hits++;if(e.Critical)p.Crits++;
   if(!e.TargetIsBoss)continue;
   p.BossFirst??=e.Time;p.BossDamage+=e.Damage;p.BossHits++;if(e.Critical)p.BossCrits++;
   if(!bosses.TryGetValue(e.TargetId,out var b))bosses[e.TargetId]=b=new Boss(e.TargetId,e.TargetName,e.TargetMaxHp,e.Time);
   b.Last=e.Time;if(e.AttackerId==you)lastBoss=e.TargetId;
   if(!b.Skills.TryGetValue((e.AttackerId,e.SkillCode),out var s))b.Skills[(e.AttackerId,e.SkillCode)]=s=new Skill(e.AttackerId,e.SkillCode,e.SkillName,e.Dot);
   s.Damage+=e.Damage;s.Times.Add((long)Math.Round((e.Time-b.First)*1000));
  }
  // After the last event the replay clock stops, so the final totals hold steady.
  double now=Math.Min(tick,events.Count>0?events[^1].Time:0);
  var snapshot=new Dictionary<string,object?>{["status"]=next<events.Count?$"Capturing · {players.Count} players":"Waiting for game traffic…"};
  if(demo)snapshot["demo"]=true;
  snapshot["profile"]=new{name=yourName,serverId=(long?)null,@class=yourClass,level=(int?)null,gearScore=(double?)null,combatPower=(double?)null};
  snapshot["players"]=players.Values.Select(p=>new{id=p.Id,name=p.Name,@class=p.Class,damage=p.Damage,dps=Rate(p.Damage,now-p.First),critRate=Pct(p.Crits,p.Hits),
   bossDamage=p.BossDamage,bossDps=p.BossFirst is{} f?Rate(p.BossDamage,now-f):0,bossCritRate=Pct(p.BossCrits,p.BossHits)});
  snapshot["coach"]=lastBoss is{} id&&bosses[id] is var boss?new{
   data=new{targetIsBoss=true,targetId=boss.Id,targetName=boss.Name,targetMaxHp=boss.MaxHp,localPlayerId=you},
   details=new{startTime=startMs+(long)Math.Round(boss.First*1000),battleTime=(long)Math.Round((boss.Last-boss.First)*1000),
    skills=boss.Skills.Values.Select(s=>new{actorId=s.Actor,code=s.Code,name=s.Name,dmg=s.Damage,time=s.Times.Count,isDot=s.Dot,hitTimestamps=s.Times})}}:null;
  if(network!=null)snapshot["network"]=network;
  json=JsonSerializer.Serialize(snapshot);
 }
 Console.Out.WriteLine(json);Console.Out.Flush();
}

static double Rate(long damage,double seconds)=>Math.Round(damage/Math.Max(1,seconds),1);
static double Pct(int part,int all)=>all==0?0:Math.Round(100.0*part/all,1);

record Hit(double Time,long AttackerId,string AttackerName,string AttackerClass,int TargetId,string TargetName,long TargetMaxHp,bool TargetIsBoss,int SkillCode,string SkillName,long Damage,bool Critical,bool Dot){public string? ServerIp{get;init;}public int? PingMs{get;init;}}
record Player(long Id,string Name,string Class,double First){public long Damage,BossDamage;public int Hits,Crits,BossHits,BossCrits;public double? BossFirst;}
record Boss(int Id,string Name,long MaxHp,double First){public double Last;public Dictionary<(long,int),Skill> Skills=new();}
record Skill(long Actor,int Code,string Name,bool Dot){public long Damage;public List<long> Times=new();}
