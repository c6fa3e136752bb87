// Stand-in for PresentMon, which is not part of this project: it measures no frames, it replays the rows of
// frames.csv beside the exe (a CSV header first, then one row a frame) on standard output in real time, each row
// after its own msBetweenPresents, keeping only the rows whose Application is the --process_name value.
// After the last row it prints nothing more until it is stopped; with no frames.csv it prints only a header.
// Started with --terminate_existing_session, as FpsMonitor does to stop a session, it exits at once.
using System.Diagnostics;
using System.Globalization;

if(args.Contains("--terminate_existing_session"))return;
int at=Array.IndexOf(args,"--process_name");
string? process=at>=0&&at+1<args.Length?args[at+1]:null;
string file=Path.Combine(AppContext.BaseDirectory,"frames.csv");
var lines=File.Exists(file)?File.ReadLines(file).Where(l=>l.Trim()!="").ToList():[];
string header=lines.Count>0?lines[0]:"Application,ProcessID,SwapChainAddress,msBetweenPresents";
Console.WriteLine(header);
var columns=Cells(header);
int app=Column("Application"),ms=Column("msBetweenPresents");
var clock=Stopwatch.StartNew();double due=0;
foreach(var row in lines.Skip(1)){
 var cells=Cells(row);
 if(app<0||ms<0||cells.Length!=columns.Length||process!=null&&!cells[app].Equals(process,StringComparison.OrdinalIgnoreCase))continue;
 due+=double.TryParse(cells[ms],NumberStyles.Float,CultureInfo.InvariantCulture,out var wait)?wait:0;
 Thread.Sleep(Math.Max(0,(int)(due-clock.Elapsed.TotalMilliseconds)));
 Console.WriteLine(row);
}
Thread.Sleep(Timeout.Infinite);

int Column(string name)=>Array.FindIndex(columns,c=>c.TrimStart('\uFEFF').Equals(name,StringComparison.OrdinalIgnoreCase));
static string[] Cells(string row)=>row.Split(',').Select(c=>c.Trim().Trim('"')).ToArray();
