using System.Management;

namespace ValneRix.Agent;

/// <summary>
/// Escolta Win32_PowerManagementEvent: EventType 4 (suspensió) dona PowerStateChanged(2) i 7
/// (represa) dona PowerStateChanged(1). Start() no llança mai on WMI no hi és.
/// </summary>
public sealed class PowerEventWatcher : IDisposable
{
    private ManagementEventWatcher? _watcher;

    public event Action<int>? PowerStateChanged;

    public void Start()
    {
        try
        {
            _watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_PowerManagementEvent"));
            _watcher.EventArrived += (_, e) =>
            {
                var tipus = Convert.ToInt32(e.NewEvent["EventType"]);
                if (tipus == 4) PowerStateChanged?.Invoke(2);
                else if (tipus == 7) PowerStateChanged?.Invoke(1);
            };
            _watcher.Start();
        }
        catch { _watcher = null; }
    }

    public void Dispose()
    {
        try { _watcher?.Stop(); } catch { }
        _watcher?.Dispose();
    }
}
