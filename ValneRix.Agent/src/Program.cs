using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using ValneRix.Agent;

internal class Program
{
    private static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        builder.Services.AddWindowsService(o => o.ServiceName = "ValneRix");

        // IPC: servidor de notificacions cap a la tray (abans d'AgentWorker perquè el necessiti injectat)
        builder.Services.AddSingleton<TrayIpcServer>();

        // Worker (pont persistent cap a MeshCentral)
        builder.Services.AddHostedService<AgentWorker>();

        builder.Logging.AddEventLog(s =>
        {
            s.SourceName = "ValneRix";
            s.Filter = (_, level) => level >= LogLevel.Information;
        });

        builder.Build().Run();
    }
}
