using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using SyteVex.Hub;

// Les tests d'agent posent des variables d'environnement PELNETRA_* : pas de parallélisme.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyteVex.Tests;

/// <summary>Un hub stand-in sur un port libre et l'agent lancé par Program contre lui.</summary>
public sealed class AgentLance : IAsyncDisposable
{
    public HubServeur Hub { get; private set; } = null!;
    public IHost Hote { get; private set; } = null!;
    private readonly List<string> _variables = new();

    public static async Task<AgentLance> DemarrerAsync(Dictionary<string, string>? variables = null, Action<HubServeur>? preparer = null)
    {
        // L'agent balaie les sous-réseaux de ses interfaces : il ne tourne que dans le réseau de test.
        if (NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses)
            .Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address)
                && !a.Address.ToString().StartsWith("10.77.0.")))
            throw new InvalidOperationException("Tests à lancer dans l'espace réseau de test : ip netns exec sytevex-agent (stubs/reseau-test.sh up)");
        var a = new AgentLance { Hub = await HubServeur.DemarrerAsync("jeton-test") };
        preparer?.Invoke(a.Hub);
        var env = new Dictionary<string, string>
        {
            ["PELNETRA_SERVER_URL"] = a.Hub.Url,
            ["PELNETRA_ENROLL_TOKEN"] = "jeton-test",
            ["PELNETRA_HEARTBEAT_SEC"] = "1",
        };
        foreach (var (k, v) in variables ?? new()) env[k] = v;
        foreach (var (k, v) in env) { Environment.SetEnvironmentVariable(k, v); a._variables.Add(k); }
        a.Hote = Program.CreerHote(Array.Empty<string>());
        await a.Hote.StartAsync();
        return a;
    }

    /// <summary>Attend que le hub ait reçu sur ce chemin un corps qui satisfait la condition.</summary>
    public async Task<JsonElement> AttendreAsync(string chemin, Func<JsonElement, bool>? condition = null, int secondes = 20)
    {
        var fin = DateTime.UtcNow.AddSeconds(secondes);
        while (DateTime.UtcNow < fin)
        {
            var r = Hub.RecusSur(chemin).FirstOrDefault(r => condition?.Invoke(r.corps) ?? true);
            if (r is not null) return r.corps;
            await Task.Delay(100);
        }
        throw new TimeoutException($"Rien reçu sur {chemin} en {secondes} s");
    }

    public async ValueTask DisposeAsync()
    {
        try { await Hote.StopAsync(TimeSpan.FromSeconds(5)); } catch { }
        Hote.Dispose();
        await Hub.DisposeAsync();
        foreach (var k in _variables) Environment.SetEnvironmentVariable(k, null);
    }
}
