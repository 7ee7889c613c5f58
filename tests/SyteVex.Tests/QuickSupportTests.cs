using Microsoft.Extensions.Logging.Abstractions;
using SyteVex.Hub;

namespace SyteVex.Tests;

public class QuickSupportTests
{
    [Fact]
    public async Task Chat_transmis_au_hub_refuse_avant_enrolement_et_apres_purge()
    {
        // "j" is the same value later passed to EnrollAsync.
        await using var hub = await HubServeur.DemarrerAsync("j");
        var state = new State(NullLogger<State>.Instance, "qs-1");
        var api = new ApiClient(new Config(NullLogger<Config>.Instance, hub.Url), state, NullLogger<ApiClient>.Instance);
        // Pas encore enrôlé : rien n'est envoyé.
        Assert.False(await api.QuickSupportChatAsync("bonjour", default));

        var rep = await api.EnrollAsync(new EnrollRequest("j", "qs-1", "poste", null, null, null, null, null, null, null, null, null, null), default);
        // The token must be saved in the state before the chat is accepted.
        state.Save(rep!.device_id, rep.agent_token);
        Assert.True(await api.QuickSupportChatAsync("bonjour", default));
        Assert.Equal("bonjour", hub.RecusSur("quicksupport-chat").Single().corps.GetProperty("body").GetString());

        // Appareil purgé : le message est refusé.
        hub.Purger(rep.device_id);
        // Once the device is purged, the hub refuses the message and the call returns false.
        Assert.False(await api.QuickSupportChatAsync("encore", default));
    }
}
