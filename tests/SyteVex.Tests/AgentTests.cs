using System.Text.Json;

namespace SyteVex.Tests;

public class AgentTests
{
    [Fact]
    public async Task Agent_senrole_bat_et_pousse_son_journal()
    {
        await using var a = await AgentLance.DemarrerAsync();
        var enrol = await a.AttendreAsync("enroll");
        Assert.Equal("jeton-test", enrol.GetProperty("enroll_token").GetString());
        Assert.False(string.IsNullOrEmpty(enrol.GetProperty("machine_id").GetString()));
        // Le lot du journal part avec un heartbeat, et contient la ligne d'enrôlement.
        var hb = await a.AttendreAsync("heartbeat", c => c.TryGetProperty("logs", out _));
        Assert.Contains(hb.GetProperty("logs").EnumerateArray(),
            e => e.GetProperty("message").GetString()!.StartsWith("Enrôlé : device"));
        Assert.True(a.Hub.RecusSur("heartbeat").Count >= 1);
    }

    [Fact]
    public async Task Jeton_refuse_relance_lenrolement()
    {
        await using var a = await AgentLance.DemarrerAsync();
        await a.AttendreAsync("heartbeat");
        // Purging the device from the first heartbeat makes the hub refuse the agent's token. The
        // loop then waits up to 20 s for a second enroll.
        a.Hub.Purger(a.Hub.RecusSur("heartbeat")[0].device_id!);
        var fin = DateTime.UtcNow.AddSeconds(20);
        while (a.Hub.RecusSur("enroll").Count < 2 && DateTime.UtcNow < fin) await Task.Delay(100);
        Assert.Equal(2, a.Hub.RecusSur("enroll").Count);
        // Le nouveau jeton est accepté : les heartbeats reprennent.
        var n = a.Hub.RecusSur("heartbeat").Count;
        await a.AttendreAsync("heartbeat", _ => a.Hub.RecusSur("heartbeat").Count > n);
    }

    [Fact]
    public async Task Enrolement_refuse_avec_un_mauvais_jeton()
    {
        await using var a = await AgentLance.DemarrerAsync(new() { ["PELNETRA_ENROLL_TOKEN"] = "faux" });
        await a.AttendreAsync("enroll");
        // The 1.5 s wait means that any heartbeat sent after the refused enrollment would already
        // be recorded.
        await Task.Delay(1500);
        Assert.Empty(a.Hub.RecusSur("heartbeat"));
    }
}
