namespace AionMeter;

public interface IGameProcess : IDisposable
{
    int Id { get; }
    bool HasExited { get; }
    System.Diagnostics.ProcessPriorityClass Priority { get; set; }
}
