using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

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
        builder.Services.AddHostedService<Worker>();
        return builder.Build();
    }
}
