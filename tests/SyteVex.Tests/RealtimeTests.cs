using Microsoft.Extensions.DependencyInjection;
using SyteVex.Remote;

namespace SyteVex.Tests;

public class RealtimeTests
{
    /// <summary>
    /// Polls every 100 ms and throws TimeoutException once the deadline passes.
    /// </summary>
    private static async Task AttendreAsync(Func<bool> condition, int secondes = 20)
    {
        var fin = DateTime.UtcNow.AddSeconds(secondes);
        while (!condition())
        {
            if (DateTime.UtcNow > fin) throw new TimeoutException();
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task Commande_recue_par_le_reveil_bien_avant_la_releve()
    {
        // Relève toutes les 120 s : seul le réveil peut amener la commande à temps.
        await using var a = await AgentLance.DemarrerAsync(new() { ["PELNETRA_HEARTBEAT_SEC"] = "120" });
        var dev = await CommandesTests.DeviceAsync(a);
        Assert.NotEqual("", a.Hub.UrlTls);
        // Timing starts only after the agent has joined the realtime channel once.
        await AttendreAsync(() => a.Hub.Jointures == 1);
        var debut = DateTime.UtcNow;
        await CommandesTests.ExecuterAsync(a, dev, "list_files", new { path = "/" }, secondes: 10);
        // 10 s is far below the 120 s heartbeat, so only the realtime wake-up explains the
        // delivery.
        Assert.True(DateTime.UtcNow - debut < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Reconnexion_apres_coupure_et_pause_pendant_une_session()
    {
        await using var a = await AgentLance.DemarrerAsync();
        var dev = await CommandesTests.DeviceAsync(a);
        await AttendreAsync(() => a.Hub.CanauxOuverts == 1);
        a.Hub.CouperRealtime();
        // After the cut, the agent joins a second time and reopens exactly one channel.
        await AttendreAsync(() => a.Hub.Jointures == 2 && a.Hub.CanauxOuverts == 1, 30);

        // Skips consent so the session starts without a prompt to the user.
        a.Hote.Services.GetRequiredService<RemoteSessionManager>().ForceSkipConsent = true;
        await CommandesTests.ExecuterAsync(a, dev, "start_remote_session", new { session_id = "r1", sdp = CommandesTests.Offre });
        // En pause : le canal est fermé et ne revient pas tant que la session dure.
        await AttendreAsync(() => a.Hub.CanauxOuverts == 0);
        // The 7 s wait shows the channel stays closed with no rejoin while the session lasts.
        await Task.Delay(7000);
        Assert.Equal((2, 0), (a.Hub.Jointures, a.Hub.CanauxOuverts));
        await CommandesTests.ExecuterAsync(a, dev, "end_remote_session", new { session_id = "r1" });
        // Ending the session brings a third join.
        await AttendreAsync(() => a.Hub.Jointures == 3, 30);
    }
}
