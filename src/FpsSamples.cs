/*
 * Parses PresentMon CSV lines and computes frames per second for AION2.exe. A row containing
 * msBetweenPresents is taken as the header and sets the column layout. Data rows that arrive
 * before a header, have a different column count or belong to another application are dropped.
 * Read groups recent frames by process and swap chain, picks the busiest group and divides its
 * frame count by its total frame time. A single lock guards every member because Add runs on the
 * reader task while Read runs on the caller.
 */
using System.Text.RegularExpressions;

namespace AionMeter;

/// <summary>PresentMon emits one CSV row on every frame. Only a two-second window of frames is kept.</summary>
public sealed class FpsSamples
{
 readonly object gate=new();
 readonly Queue<(double Seconds,string Display,double Frame)> frames=new();
 string[] columns=[];

 /// <summary>
 /// Splits only on commas followed by an even number of quotes, so quoted commas survive. For
 /// example, a,"b,c",d gives a, b,c and d.
 /// </summary>
 static string[] Csv(string row)=>Regex.Split(row,",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)").Select(s=>s.Trim().Trim('"')).ToArray();
 public void Add(string line,double now)
 {
  lock(gate)
  {
   var c=Csv(line);
   if(c.Any(value=>value.Equals("msBetweenPresents",StringComparison.OrdinalIgnoreCase))){columns=c;return;}
   int f=Find("msBetweenPresents"),a=Find("Application"),d=Find("SwapChainAddress"),p=Find("ProcessID");
   if(f<0||a<0||d<0||p<0||c.Length!=columns.Length||!c[a].Equals("AION2.exe",StringComparison.OrdinalIgnoreCase))return;
   // Frame time must parse with the invariant culture, be finite and lie in (0, 1000] ms. For
   // example, 16.7 is accepted, while 0 or 1500 is skipped.
   if(!double.TryParse(c[f],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var ms)||!double.IsFinite(ms)||ms<=0||ms>1000)return;
   // The key ProcessID/SwapChainAddress keeps frames from separate swap chains apart.
   frames.Enqueue((now,c[p]+"/"+c[d],ms));Prune(now);
  }
  // The byte-order mark is trimmed so the first header column still matches.
  int Find(string name)=>Array.FindIndex(columns,value=>value.TrimStart('\uFEFF').Equals(name,StringComparison.OrdinalIgnoreCase));
 }
 /// <summary>
 /// Entries arrive in time order, so dequeuing from the front removes those older than 2 s and also
 /// caps the queue at 10000.
 /// </summary>
 void Prune(double now){while(frames.TryPeek(out var oldest)&&(now-oldest.Seconds>2||frames.Count>10000))frames.Dequeue();}
 public double? Read(double now)
 {
  lock(gate)
  {
   Prune(now);var best=frames.GroupBy(f=>f.Display).OrderByDescending(g=>g.Count()).FirstOrDefault();
   // For example, 120 frames summing 2000 ms give 1000*120/2000 = 60 fps. Fewer than 5 frames
   // returns null.
   return best is null||best.Count()<5?null:1000*best.Count()/best.Sum(f=>f.Frame);
  }
 }
 /// <summary>
 /// Resetting columns forces a new header before any data rows are accepted again.
 /// </summary>
 public void Clear(){lock(gate){frames.Clear();columns=[];}}
}
