namespace RalvaNo.Core.Timers;

public sealed partial class EventTimer
{
    /// <summary>Correndo: há um início em aberto; parado, só o acumulado conta.</summary>
    public bool IsRunning => _runningSince is not null;
}
