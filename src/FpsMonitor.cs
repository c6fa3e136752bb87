/*
 * Runs PresentMon against AION2.exe and reads its CSV output on a background task, feeding each
 * line into FpsSamples with a timestamp from one shared stopwatch. Current reads the recent frame
 * rate from those samples. SetEnabled(true) starts the capture, while SetEnabled(false) or Dispose
 * stops it, ends the named trace session and clears the samples. Status is volatile because both
 * the caller and the reader task write it. The reader only writes while Enabled is true, so a
 * deliberate stop is not reported as a failure.
 */
using System.Diagnostics;
using System.IO;

namespace AionMeter;

public sealed class FpsMonitor:IDisposable
{
 readonly FpsSamples samples=new();readonly Stopwatch clock=Stopwatch.StartNew();Process? capture;Task? reader;
 /// <summary>
 /// The session name is unique per instance and is used both to start capture and to terminate that
 /// same session.
 /// </summary>
 string session="NexusFps-"+Guid.NewGuid().ToString("N");
 public bool Enabled{get;private set;}public string Status=>status;volatile string status="FPS counter is off";
 /// <summary>
 /// Returns null when disabled, and also when the samples hold too few frames to measure.
 /// </summary>
 public double? Current=>Enabled?samples.Read(clock.Elapsed.TotalSeconds):null;

 public void SetEnabled(bool value)
 {
  // A repeated call with the same value does nothing, so enabling twice never starts a second
  // PresentMon.
  if(value==Enabled)return;if(!value){Stop();return;}
  // Enabled is set before the executable check, so a missing PresentMon leaves the counter enabled
  // with an error status. Stop then finds no process to clean up.
  Enabled=true;status="Waiting for AION 2 frames";
  string exe=Path.Combine(AppContext.BaseDirectory,"PresentMon","PresentMon.exe");if(!File.Exists(exe)){status="PresentMon missing; reinstall the full Nexus folder";return;}
  try{var info=new ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
   foreach(var arg in new[]{"--process_name","AION2.exe","--output_stdout","--v1_metrics","--no_console_stats","--no_track_display","--no_track_gpu","--no_track_input","--session_name",session})info.ArgumentList.Add(arg);
   var process=Process.Start(info);
   capture=process;
   reader=Task.Run(async()=>{
    // Standard error is drained concurrently so the child cannot stall on a full pipe. Only the
    // first 512 characters are kept and appended to the stop message.
    var stderrTask = Task.Run(async()=>{var text="";while(await process!.StandardError.ReadLineAsync() is{} error)text=(text+" "+error)[..Math.Min(512,(text+" "+error).Length)];return text;});
    try{
     while(await process!.StandardOutput.ReadLineAsync() is{} line)samples.Add(line,clock.Elapsed.TotalSeconds);
     await process.WaitForExitAsync();var reason = await stderrTask;
     if(Enabled)status="FPS capture stopped. Reopen Aion2Nexus.exe and accept the Windows administrator prompt. "+reason;
    }catch(Exception e) when(e is IOException or InvalidOperationException){if(Enabled)status="FPS capture unavailable: "+e.Message;}
   });
  }catch(Exception e) when(e is System.ComponentModel.Win32Exception or InvalidOperationException){status="Cannot start FPS capture: "+e.Message;}
 }
 /// <summary>
 /// Clears Enabled first so the reader task stops updating status. It then asks PresentMon to end
 /// the session and waits up to 1.2 s each for the terminator and the capture process before
 /// killing them. Finally it waits up to 1 s for the reader and disposes the process even when an
 /// error is swallowed.
 /// </summary>
 void Stop()
 {
  Enabled=false;
  if(capture is{} process)try{
   // PresentMon must be terminated explicitly; otherwise turning FPS off can
   // leave its consumer task alive while the main window is closing.
   if(!process.HasExited){
    var exe=Path.Combine(AppContext.BaseDirectory,"PresentMon","PresentMon.exe");
    var cleanup=new ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true};
    foreach(var arg in new[]{"--session_name",session,"--terminate_existing_session"})cleanup.ArgumentList.Add(arg);
    using var terminator=Process.Start(cleanup);
    if(terminator!=null&&!terminator.WaitForExit(1200))terminator.Kill();
    if(!process.WaitForExit(1200))process.Kill();
   }
   // A reader that faulted surfaces here as an AggregateException, which the filter below ignores.
   reader?.Wait(1000);
  }catch(Exception e) when(e is System.ComponentModel.Win32Exception or InvalidOperationException or AggregateException){}finally{process.Dispose();capture=null;}
  // Clearing the samples means a later enable never reports frames from the previous session.
  samples.Clear();status="FPS counter is off";
 }
 public void Dispose(){Stop();}
}
