using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SyteVex.Inventory;
using SyteVex.Remote;

namespace SyteVex;

public static class Program
{
    public static void Main(string[] args) => CreerHote(args).Run();

    /// <summary>Hôte de l'agent : service Windows « SyteVex », hôte console ailleurs.</summary>
    public static IHost CreerHote(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(o => o.ServiceName = "SyteVex");
        builder.Services.AddSingleton<Config>();
        builder.Services.AddSingleton<State>();
        builder.Services.AddSingleton<ApiClient>();
        builder.Services.AddSingleton<PushLoggerSink>();
        builder.Services.AddSingleton<ILoggerProvider, PushLoggerProvider>();
        builder.Services.AddSingleton<UpdateChecker>();
        builder.Services.AddSingleton<RemoteSessionManager>();
        builder.Services.AddSingleton<ServicesCollector>();
        builder.Services.AddSingleton<LiveDataCache>();
        builder.Services.AddSingleton<AuditEventsReader>();
        builder.Services.AddSingleton<CommandExecutor>();
        builder.Services.AddHostedService<Worker>();
        builder.Services.AddHostedService<IndicateurSeances>();
        return builder.Build();
    }
}
