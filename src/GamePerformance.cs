/*
 * Raises the CPU priority of running game processes to AboveNormal while enabled, and puts back
 * each one's earlier priority when disabled or disposed. Tick is meant to be called repeatedly: it
 * prunes exited tracked processes, asks the finder for current ones, and records each process it
 * changes in changed along with its original priority. The handle for each changed process stays
 * open until it is restored. Status and IsEffective describe the most recent Tick or Restore.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace AionMeter;
/// <summary>
/// Wraps only the process members used here, so a finder can supply processes that are not
/// System.Diagnostics objects.
/// </summary>
public interface IGameProcess : IDisposable
{
    int Id { get; }
    bool HasExited { get; }
    ProcessPriorityClass Priority { get; set; }
}
sealed class GameProcess(Process process) : IGameProcess
{
    public int Id => process.Id;
    public bool HasExited => process.HasExited;
    public ProcessPriorityClass Priority { get => process.PriorityClass; set => process.PriorityClass = value; }
    public void Dispose() => process.Dispose();
}
/// <summary>
/// Changes only the CPU priority of an already-running AION 2 process.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class GamePerformance : IDisposable
{
    readonly Func<IGameProcess[]> find;
    /// <summary>
    /// Keyed by process ID. Each entry holds the handle this class owns and must dispose, plus the
    /// priority to restore.
    /// </summary>
    readonly Dictionary<int, (IGameProcess Process, ProcessPriorityClass Original)> changed = [];
    public bool Enabled { get; private set; }
    public bool IsEffective { get; private set; }
    public string Status { get; private set; } = "Game performance is off";
    /// <summary>
    /// Without a finder, the default lists processes by name and wraps each one.
    /// </summary>
    public GamePerformance(Func<IGameProcess[]>? finder = null) =>
        find = finder ?? (() => [.. Process.GetProcessesByName("AION2").Select(p => new GameProcess(p))]);
    /// <summary>
    /// These exceptions count as access or lifetime failures; any other exception propagates to the
    /// caller.
    /// </summary>
    static bool Expected(Exception e) => e is Win32Exception or InvalidOperationException or UnauthorizedAccessException or NotSupportedException;
    public void SetEnabled(bool enabled)
    {
        Enabled = enabled;
        if (!enabled) { IsEffective = false; Restore(); }
        else Tick();
    }
    public void Tick()
    {
        if (!Enabled) return;
        // Iterates a copy so entries can be removed during the loop. A process whose state cannot
        // be read is dropped just like an exited one.
        foreach (var item in changed.ToArray())
        {
            try { if (item.Value.Process.HasExited) { item.Value.Process.Dispose(); changed.Remove(item.Key); } }
            catch (Exception e) when (Expected(e)) { item.Value.Process.Dispose(); changed.Remove(item.Key); }
        }
        IGameProcess[] processes;
        try { processes = find(); }
        catch (Exception e) when (Expected(e)) { IsEffective = false; Status = "Cannot inspect game priority: " + e.Message; return; }
        var active = 0; var setting = 0; var denied = 0;
        foreach (var p in processes)
        {
            var owned = false;
            try
            {
                if (p.HasExited) continue;
                // This process was already raised by an earlier Tick. The fresh handle is not
                // owned, so the finally block disposes it.
                if (changed.ContainsKey(p.Id)) { active++; continue; }
                var current = p.Priority;
                // A higher priority is never lowered and is not tracked, so Restore leaves it
                // alone.
                if (current is ProcessPriorityClass.High or ProcessPriorityClass.RealTime or ProcessPriorityClass.AboveNormal) { setting++; continue; }
                p.Priority = ProcessPriorityClass.AboveNormal;
                changed.Add(p.Id, (p, current));
                owned = true; active++;
            }
            catch (Exception e) when (Expected(e)) { denied++; }
            finally { if (!owned) p.Dispose(); }
        }
        // A single denial makes the whole result ineffective, even if other processes were raised.
        IsEffective = active + setting > 0 && denied == 0;
        Status = denied > 0 ? "Windows denied access to AION 2. Reopen Aion2Nexus.exe and accept the Windows administrator prompt; protected processes may still refuse changes." :
            active > 0 ? "Active · AION 2 CPU priority: Above normal" :
            setting > 0 ? "AION 2 already has Above normal or higher priority" : "Enabled · waiting for AION 2";
    }
    void Restore()
    {
        var failed = 0;
        foreach (var item in changed.ToArray())
        {
            try
            {
                // Restores only if the priority is still AboveNormal, so a change made elsewhere
                // in the meantime is kept. Entries that fail stay tracked so a later call can
                // retry them.
                if (!item.Value.Process.HasExited && item.Value.Process.Priority == ProcessPriorityClass.AboveNormal)
                    item.Value.Process.Priority = item.Value.Original;
                item.Value.Process.Dispose(); changed.Remove(item.Key);
            }
            catch (Exception e) when (Expected(e)) { failed++; }
        }
        Status = failed > 0 ? "Could not restore game priority. Retry turning performance off or restore it in Task Manager." : "Game performance is off · original priority restored";
    }
    /// <summary>
    /// Entries that Restore could not handle are disposed and forgotten here, so their priority is
    /// never restored.
    /// </summary>
    public void Dispose() { Enabled = false; Restore(); foreach (var item in changed.Values) item.Process.Dispose(); changed.Clear(); }
}
