using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;

namespace SyteVex.Remote;

/// <summary>
/// Wraps a SIPSorcery RTCPeerConnection for the browser ⇄ agent flow.
///  - Browser creates an offer with a DataChannel "control"
///  - Agent receives the offer, sets remote description, generates answer
///  - Both sides exchange ICE candidates
///  - Optional H.264 video track added on the agent side (EnableVideoTrack)
/// </summary>
public sealed class WebRtcPeer : IAsyncDisposable
{
    private readonly RTCPeerConnection _pc;
    private readonly ILogger _log;
    private readonly System.Diagnostics.Stopwatch _chrono = System.Diagnostics.Stopwatch.StartNew();
    private readonly List<RTCIceCandidate> _candidatsLocaux = new();
    private RtpIceChannel? _canalIce;

    private RTCDataChannel? _dataChannel;
    private MediaStreamTrack? _videoTrack;
    private uint _videoTimestamp;
    private const int VideoClockHz = 90_000;
    private bool _disposed;
    private Action<RTCIceCandidate>? _onIceCandidate;
    private Action<RTCIceConnectionState>? _onIceConnectionStateChange;
    private Action<RTCPeerConnectionState>? _onConnectionStateChange;
    private Action<RTCIceGatheringState>? _onIceGatheringStateChange;
    private Action<RTCDataChannel>? _onDataChannel;

    private volatile bool _canalOuvert;

    /// <summary>NALUs envoyées par le pair — diagnostic du « toujours noir ».</summary>
    public long H264Envoyees;
    public long H264Octets;
    public long H264Echecs;

    /// <summary>Échecs de résolution mDNS cumulés ; à partir de 2, la résolution est abandonnée.</summary>
    private int _mdnsEchecs;

    public event Action<RTCIceCandidate>? IceCandidateReady;
    public event Action<RTCIceConnectionState>? IceStateChanged;
    public event Action<RTCDataChannel>? DataChannelOpened;
    public event Action<string>? TextMessageReceived;

    /// <summary>État courant de la PeerConnection.</summary>
    public RTCPeerConnectionState ConnectionState => _pc.connectionState;

    private static int Compter(string sdp, string motif)
    {
        int n = 0, idx = 0;
        while ((idx = sdp.IndexOf(motif, idx, StringComparison.Ordinal)) >= 0)
        {
            n++;
            idx += motif.Length;
        }
        return n;
    }

    public WebRtcPeer(ILogger log)
        : this(log, null) { }

    /// <param name="iceServers">Serveurs STUN/TURN renvoyés par le worker
    /// (cred-on-demand). <c>null</c> ou vide → repli STUN public codé en dur,
    /// ce qui préserve le comportement historique.</param>
    public WebRtcPeer(ILogger log, IList<RTCIceServer>? iceServers)
    {
        _log = log;

        // Config STUN par défaut : Cloudflare d'abord (énormément plus fiable que
        // stun.l.google.com, qui timeout régulièrement après un
        // gather de 5s — symptôme "destination address required").
        var servers = iceServers is { Count: > 0 }
            ? iceServers.ToList()
            : StunFallback;

        // This is only a substring test on the urls string, so "turns:" URLs also match. It feeds
        // a log line only.
        var hasTurn = servers.Any(s => s.urls?.Contains("turn:") == true);
        _log.LogInformation(
            "[remote] WebRtcPeer config : {N} ICE servers, TURN={Turn}",
            servers.Count,
            hasTurn ? "oui" : "non (STUN-only)");

        var config = new RTCConfiguration
        {
            iceServers = servers,
            X_ICEIncludeAllInterfaceAddresses = true,
        };

        // The peer connection is built before the events are wired, because the handlers and
        // GetRtpChannel below need _pc to exist.
        _pc = new RTCPeerConnection(config, 0, null, false);

        // Le canal ICE sert à (a) appliquer la résolution mDNS à chaque paire
        // de la check-list, et (b) lire le NominatedEntry après connexion.
        {
            var canal = _pc.GetRtpChannel();
            if (canal != null)
            {
                _canalIce = canal;
                // The hook must be installed before any offer arrives so that every check-list
                // pair with a .local browser host candidate goes through ResoudreMdns.
                canal.MdnsGetAddresses = ResoudreMdns;
            }
        }

        _onIceCandidate = (cand) =>
        {
            // Candidates can still arrive after DisposeAsync. A null candidate is skipped, so it
            // is neither stored nor passed on.
            if (_disposed || cand == null) return;
            lock (_candidatsLocaux)
            {
                _candidatsLocaux.Add(cand);
            }
            _log.LogInformation(
                "[remote] → ICE candidat local : {Type} {Address} à +{Ms} ms",
                cand.type,
                cand.address,
                _chrono.ElapsedMilliseconds);
            IceCandidateReady?.Invoke(cand);
        };
        _pc.onicecandidate += _onIceCandidate;

        _onIceConnectionStateChange = (state) =>
        {
            if (_disposed) return;
            _log.LogInformation("[remote] ICE state : {State}", state);
            IceStateChanged?.Invoke(state);
        };
        _pc.oniceconnectionstatechange += _onIceConnectionStateChange;

        _onConnectionStateChange = (state) =>
        {
            if (_disposed) return;
            _log.LogInformation("[remote] PeerConnection state : {State}", state);

            // Trace la paire effectivement nominée : c'est elle qui dit si l'on
            // est en direct ou en relais.
            if (state == RTCPeerConnectionState.connected)
            {
                JournaliserPaireNominee();
            }

            // Sans DataChannel ouvert, aucune image ne sort. En silence,
            // c'est exactement ce qui donnait « connecté mais noir ».
            if (state == RTCPeerConnectionState.connected && !_disposed)
            {
                // This runs in the background so the state-change callback is not blocked for the
                // 10-second wait. _canalOuvert is set by FireOpen from any thread, which is why it
                // is volatile.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // laisse 10 s au DataChannel pour passer ouvert
                        await Task.Delay(TimeSpan.FromSeconds(10));
                        if (_disposed || _canalOuvert) return;
                        _log.LogWarning(
                            "[remote] CONNECTE MAIS MUET — liaison etablie depuis 10 s et le canal "
                            + "de donnees n'est jamais passe ouvert : la capture n'a donc pas demarre. "
                            + "L'ecran restera noir tant que la session n'est pas relancee.");
                    }
                    catch { }
                });
            }
        };
        _pc.onconnectionstatechange += _onConnectionStateChange;

        _onIceGatheringStateChange = (state) =>
        {
            if (_disposed) return;
            _log.LogDebug("[remote] ICE gathering : {State}", state);
        };
        _pc.onicegatheringstatechange += _onIceGatheringStateChange;

        _onDataChannel = (dc) =>
        {
            if (_disposed) return;
            _log.LogInformation(
                "[remote] DataChannel reçu du browser : label={Label}, ordered={Ordered}, maxRetransmits={MaxRetx}, state={State}",
                dc.label,
                dc.ordered,
                dc.maxRetransmits,
                dc.readyState);

            // Les frappes arrivent sur un canal dédié, qui ne
            // partage plus le tampon d'envoi des images. Le canal « control » reste
            // le seul canal d'IMAGES.
            if (string.Equals(dc.label, "input", StringComparison.Ordinal))
            {
                dc.onmessage += (chan, proto, data) =>
                {
                    if (proto == DataChannelPayloadProtocols.WebRTC_String && data is { Length: > 0 })
                    {
                        TextMessageReceived?.Invoke(System.Text.Encoding.UTF8.GetString(data));
                    }
                };
                _log.LogInformation("[remote] Canal d'entrées séparé accepté — les frappes ne partagent plus le tampon des images");
                return;
            }

            _dataChannel = dc;

            // L'ouverture peut être vue par l'événement, par le contrôle immédiat
            // ou par le polling : elle n'est signalée qu'une seule fois.
            int openFired = 0;
            void FireOpen(string source)
            {
                if (Interlocked.CompareExchange(ref openFired, 1, 0) != 0) return;
                _log.LogInformation("[remote] DataChannel ouvert ({Source})", source);
                _canalOuvert = true;
                DataChannelOpened?.Invoke(dc);
            }

            dc.onmessage += (chan, proto, data) =>
            {
                if (proto == DataChannelPayloadProtocols.WebRTC_String && data is { Length: > 0 })
                {
                    TextMessageReceived?.Invoke(System.Text.Encoding.UTF8.GetString(data));
                }
            };
            dc.onclose += () => _log.LogInformation("[remote] DataChannel fermé");
            dc.onerror += (err) => _log.LogWarning("[remote] DataChannel erreur : {Err}", err);

            // onopen is subscribed before readyState is checked, so an open that lands between the
            // two is still caught by the event. The guard stops it being reported twice.
            dc.onopen += () => FireOpen("onopen event");

            if (dc.readyState == RTCDataChannelState.open)
            {
                FireOpen("already open in callback");
                return;
            }

            // Si la poignée de main SCTP s'achève sans que onopen ne se
            // déclenche, on rattrape le coup par polling pendant 15 s.
            _ = Task.Run(async () =>
            {
                // The poll checks every 200 ms for up to 15 s, which is about 75 checks. It stops
                // on open or closed; on timeout it only logs and does not close the channel.
                var deadline = DateTime.UtcNow.AddSeconds(15);
                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(200);
                    if (dc.readyState == RTCDataChannelState.open) { FireOpen("polling"); return; }
                    if (dc.readyState == RTCDataChannelState.closed)
                    {
                        _log.LogWarning("[remote] DataChannel passé en closed avant d'être open");
                        return;
                    }
                }
                _log.LogWarning("[remote] DataChannel timeout 15s sans onopen (state={State})", dc.readyState);
            });
        };
        _pc.ondatachannel += _onDataChannel;
    }

    /// <summary>
    /// Receive an SDP offer from browser, generate answer, return SDP string.
    /// </summary>
    public async Task<string> AcceptOfferAsync(string offerSdp)
    {
        var offer = new RTCSessionDescriptionInit
        {
            type = RTCSdpType.offer,
            sdp = offerSdp,
        };
        _log.LogInformation("[remote] Offer reçue ({Bytes} bytes), génération answer", offerSdp.Length);

        // The offer must be applied before createAnswer. A failed description throws, so callers
        // never get an answer for an offer that was rejected.
        var setResult = _pc.setRemoteDescription(offer);
        if (setResult != SetDescriptionResultEnum.OK)
        {
            throw new InvalidOperationException($"setRemoteDescription : {setResult}");
        }

        var answer = _pc.createAnswer(null);
        await _pc.setLocalDescription(answer);

        var sdpAnswer = answer.sdp ?? string.Empty;
        _log.LogInformation(
            "[remote] Answer générée ({Bytes} bytes) : host={Host} srflx={Srflx} relay={Relay}, à +{Ms} ms",
            sdpAnswer.Length,
            Compter(sdpAnswer, "typ host"),
            Compter(sdpAnswer, "typ srflx"),
            Compter(sdpAnswer, "typ relay"),
            _chrono.ElapsedMilliseconds);

        // The log above uses an empty string when the SDP is null, but the return does not, so
        // callers get the SDP exactly as the library produced it.
        return answer.sdp!;
    }

    /// <summary>
    /// Add an ICE candidate received via signaling from browser.
    /// candidateJson : { candidate, sdpMid, sdpMLineIndex, usernameFragment? }
    /// </summary>
    public void AddIceCandidate(JsonElement candidateJson)
    {
        var init = new RTCIceCandidateInit
        {
            candidate = candidateJson.TryGetProperty("candidate", out var c) ? c.GetString() ?? "" : "",
            sdpMid = candidateJson.TryGetProperty("sdpMid", out var m) ? m.GetString() : null,
            sdpMLineIndex = candidateJson.TryGetProperty("sdpMLineIndex", out var i) && i.TryGetUInt16(out var idx) ? idx : (ushort)0,
            usernameFragment = candidateJson.TryGetProperty("usernameFragment", out var u) ? u.GetString() : null,
        };
        // An empty candidate string is dropped without calling the library; this covers a missing
        // "candidate" and the end-of-candidates marker.
        if (string.IsNullOrEmpty(init.candidate)) return;
        try
        {
            _pc.addIceCandidate(init);
            _log.LogDebug("[remote] ← ICE candidate ajouté du browser");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[remote] addIceCandidate échoué");
        }
    }

    // ============================================================
    // Video track H.264 + screen capture pipeline
    // ============================================================

    /// <summary>True si <see cref="EnableVideoTrack"/> a été appelé avec succès.</summary>
    public bool HasVideoTrack => _videoTrack != null;

    /// <summary>
    /// Candidats locaux collectés pendant le gathering.
    /// </summary>
    public IReadOnlyList<RTCIceCandidate> CandidatsLocaux
    {
        get
        {
            lock (_candidatsLocaux)
            {
                // Returns a copy taken under the lock, so callers can enumerate it while new
                // candidates keep arriving.
                return _candidatsLocaux.ToArray();
            }
        }
    }

    // Résolution mDNS.
    // Les navigateurs masquent leurs candidats hôte derrière des noms *.local ; on
    // fournit ici à SIPSorcery la résolution de ces noms — on câble l'hôte,
    // on ne reconstruit pas le protocole ICE.
    private readonly ConcurrentDictionary<string, Task<IPAddress[]>> _mdnsMemoire = new();
    private static readonly List<RTCIceServer> StunFallback = new()
    {
        new RTCIceServer { urls = "stun:stun.cloudflare.com:3478" },
        new RTCIceServer { urls = "stun:stun.l.google.com:19302" },
    };

    private Task<IPAddress[]> ResoudreMdns(string nom)
    {
        // Two failed lookups switch resolution off for the rest of the session, so every later
        // name returns an empty list at once and no further two-second waits pile up.
        if (Volatile.Read(ref _mdnsEchecs) >= 2)
        {
            // abandon global conservé — il est la dernière ligne avant le repli relais
            return Task.FromResult(Array.Empty<IPAddress>());
        }
        // Each name is resolved at most once: concurrent or repeated requests for the same name
        // share the same task, including a failed one that returned an empty array.
        return _mdnsMemoire.GetOrAdd(nom, n => ResoudreMdnsReel(n));
    }

    private async Task<IPAddress[]> ResoudreMdnsReel(string nom)
    {
        var chrono = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Certains réseaux (résolveur mDNS installé) répondent en DNS classique.
            var dns = await Dns.GetHostAddressesAsync(nom).ConfigureAwait(false);
            if (dns.Length > 0)
            {
                _log.LogInformation("[remote] mDNS résolu par DNS système : {Nom} → {Ip} ({Ms} ms)",
                    nom, dns[0], chrono.ElapsedMilliseconds);
                return dns;
            }
        }
        catch { }

        try
        {
            using var udp = new System.Net.Sockets.UdpClient(0);
            // On POSSEDE ce socket, le libérer est notre affaire. Sinon un socket UDP
            // reste ouvert toute la session.

            // En-tête DNS puis la question, dans cet ordre sur le réseau.
            var labels = nom.TrimEnd('.').Split('.');
            using var ms = new System.IO.MemoryStream();
            void W16(ushort v) { ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
            // The header is six 16-bit big-endian fields, which is 12 bytes in all; the answer
            // scan below starts at that same offset 12.
            W16(0);      // transaction id ignoré par le protocole
            W16(0);      // drapeaux
            W16(1);      // 1 question
            W16(0);      // 0 réponse
            W16(0);      // 0 autorité
            W16(0);      // 0 additionnel
            foreach (var l in labels)
            {
                // Each label is written as a length byte followed by its bytes. For example
                // "abc.local" gives 3 'abc' 5 'local' and then the terminating 0.
                var b = System.Text.Encoding.UTF8.GetBytes(l);
                ms.WriteByte((byte)b.Length);
                ms.Write(b, 0, b.Length);
            }
            ms.WriteByte(0); // fin du nom
            W16(1);          // type A
            W16(1);          // classe IN
            var pkt = ms.ToArray();

            var dst = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);
            await udp.SendAsync(pkt, pkt.Length, dst).ConfigureAwait(false);

            // On écoute jusqu'à 2 s, pour ne pas ralentir le plan de signalisation.
            var limite = Environment.TickCount64 + 2000;
            while (Environment.TickCount64 < limite)
            {
                // The remaining time is recomputed on each pass so that several replies that do
                // not match still stay within the same two-second budget.
                var restant = (int)(limite - Environment.TickCount64);
                var recvTask = udp.ReceiveAsync();
                var fini = await Task.WhenAny(recvTask, Task.Delay(Math.Max(1, restant))).ConfigureAwait(false);
                // Timed out with nothing received: leave the loop and count this as a failed
                // lookup.
                if (fini != recvTask) break;
                var res = await recvTask.ConfigureAwait(false);
                var buf = res.Buffer;
                // On parcourt la section réponses (12 = en-tête DNS) et on relève
                // la première valeur 4 octets (type A, classe IN).
                for (int i = 12; i + 14 <= buf.Length; i++)
                {
                    // Type A = 0x0001, class IN = 0x0001 with the cache-flush top bit masked off,
                    // data length = 4; the four bytes at i+10..i+13 are then the IPv4 address.
                    if (buf[i] == 0 && buf[i + 1] == 1 && (buf[i + 2] & 0x7F) == 0
                        && buf[i + 3] == 1 && buf[i + 8] == 0 && buf[i + 9] == 4)
                    {
                        var ip = new IPAddress(new[] { buf[i + 10], buf[i + 11], buf[i + 12], buf[i + 13] });
                        // A loopback answer is skipped and the scan continues, since that address
                        // would be useless to the remote peer.
                        if (!IPAddress.IsLoopback(ip))
                        {
                            _log.LogInformation("[remote] mDNS résolu par multicast : {Nom} → {Ip} ({Ms} ms)",
                                nom, ip, chrono.ElapsedMilliseconds);
                            return new[] { ip };
                        }
                    }
                }
            }
            Interlocked.Increment(ref _mdnsEchecs);
            _log.LogWarning(
                "[remote] mDNS NON résolu — aucune réponse multicast en {Ms} ms pour {Nom}. "
                + "Direct host probablement manqué → repli relais. "
                + "Vérifier le filtrage sortant UDP 5353.",
                chrono.ElapsedMilliseconds, nom);
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _mdnsEchecs);
            _log.LogWarning("[remote] mDNS en échec pour {Nom} ({Ms} ms) : {Msg} — repli relais probable.",
                nom, chrono.ElapsedMilliseconds, ex.Message);
        }
        return Array.Empty<IPAddress>();
    }

    /// <summary>Paire ICE réellement retenue, ex. "srflx/relay" — distingue direct et relais.</summary>
    public string? DecrirePaireNominee()
    {
        try
        {
            var paire = _canalIce?.NominatedEntry;
            if (paire?.LocalCandidate == null || paire.RemoteCandidate == null) return null;
            return $"{paire.LocalCandidate.type}/{paire.RemoteCandidate.type}";
        }
        catch
        {
            return null; // canal absent — pas de donnée, pas d'hypothèse
        }
    }

    private void JournaliserPaireNominee()
    { // distingue direct ET relais
        try
        {
            var paire = _canalIce?.NominatedEntry;
            if (paire?.LocalCandidate == null || paire.RemoteCandidate == null)
            {
                _log.LogInformation("[remote] Connexion établie — paire ICE nominée pas encore lisible");
                return;
            }
            var local  = paire.LocalCandidate.type;
            var distant = paire.RemoteCandidate.type;
            if (local == RTCIceCandidateType.relay || distant == RTCIceCandidateType.relay)
            {
                _log.LogWarning(
                    "[remote] Connexion établie EN RELAIS (paire {Local}/{Distant}) — débit plafonné, dégradation probable ; le direct a échoué (mDNS filtré ? course de signaling ?).",
                    local, distant);
            }
            else
            {
                _log.LogInformation("[remote] Connexion établie en DIRECT (paire {Local}/{Distant})", local, distant);
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[remote] Lecture de la paire ICE nominée impossible : {Msg}", ex.Message);
        }
    }

    /// <summary>Fraction de perte (0..1) rapportée par le browser — pire cas de la session.</summary>
    public event Action<double>? PerteRapportee;

    /// <summary>
    /// Rapports de réception reçus du browser sur la session RTP (RTCP RR). Sans ce câblage,
    /// la perte n'est jamais rapportée et l'estimateur ne peut ni détecter un lien saturé
    /// ni calibrer le débit.
    /// </summary>
    private void EcouterRapportsDeReception()
    {
        ((SIPSorcery.Net.RTPSession)_pc).OnReceiveReport += (_, media, rapport) =>
        {
            // Only video reports matter here, because this peer only sends a video track.
            if (media != SDPMediaTypesEnum.video) return;
            try
            {
                var reports = rapport?.ReceiverReport?.ReceptionReports;
                if (reports == null || reports.Count == 0) return;
                // pire cas de la session
                double pire = reports.Max(r => r.FractionLost) / 256.0;
                PerteRapportee?.Invoke(pire);
            }
            catch { /* un rapport mal formé ne doit jamais faire tomber la session */ }
        };
    }

    /// <summary>
    /// Ajoute une video track H.264 outgoing. Doit être call avant <see cref="AcceptOfferAsync"/>
    /// pour que l'answer SDP annonce la track.
    ///
    /// On passe un VideoFormat avec codec H264 + payload type 96 + clock rate 90kHz (RFC 6184).
    /// </summary>
    public void EnableVideoTrack()
    {
        // Calling this a second time does nothing, so neither the track nor the report handler is
        // added twice.
        if (_videoTrack != null) return;

        // VideoFormat 4-arg : codec enum + payloadId + clockRate + fmtp parameters.
        // Pour H264 baseline 3.1 packetization-mode=1 (NAL units Annex B).
        // Locked format: payload=96, profileLevelId=42e01f (baseline 3.1), packetization-mode=1.
        var h264Format = new SIPSorceryMedia.Abstractions.VideoFormat(
            SIPSorceryMedia.Abstractions.VideoCodecsEnum.H264,
            96,
            VideoClockHz,
            "profile-level-id=42e01f;packetization-mode=1");

        _videoTrack = new MediaStreamTrack(h264Format, MediaStreamStatusEnum.SendOnly);
        ((SIPSorcery.Net.RTPSession)_pc).addTrack(_videoTrack);
        // The report handler is attached only when the video track is created, so without a track
        // PerteRapportee never fires.
        EcouterRapportsDeReception();
        _log.LogInformation("[remote] Video track H.264 ajoutée (SendOnly, payload=96, 90kHz)");
    }

    /// <summary>
    /// Envoie une frame H.264 NAL-encoded via la video track RTP.
    /// Timestamp calculé automatiquement en interne. Drop silencieux si track absente.
    /// </summary>
    public void SendH264Frame(byte[] nalUnitsAnnexB, uint durationTicks)
    {
        if (_disposed || _videoTrack == null) return;
        // Frames sent before the connection is established are dropped and not counted in
        // H264Envoyees or H264Echecs.
        if (_pc.connectionState != RTCPeerConnectionState.connected)
        {
            // session pas encore ouverte
            return;
        }
        try
        {
            // RTPSession.SendVideo(duration, sample) - timestamp interne gere.
            ((SIPSorcery.Net.RTPSession)_pc).SendVideo(durationTicks, nalUnitsAnnexB);
            // Every value is in 90 kHz RTP units; at 30 fps one frame is 90000 / 30 = 3000. The
            // library keeps its own timestamp, and this field only keeps a parallel running total.
            _videoTimestamp += durationTicks;
            H264Envoyees++;
            H264Octets += nalUnitsAnnexB.Length;
        }
        catch (Exception ex)
        {
            H264Echecs++;
            // Premier echec et tous les 100 ensuite — sinon on noie le log.
            if (H264Echecs == 1 || H264Echecs % 100 == 0)
            {
                _log.LogWarning("[remote] Envoi H.264 en échec ({N}e) après {Ok} images envoyées : {Msg}",
                    H264Echecs, H264Envoyees, ex.Message);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // The flag is set first, so every handler that is still running sees _disposed and returns
        // before it can raise a public event that is being cleared.
        _disposed = true;

        // Unsubscribe events first
        IceCandidateReady = null;
        IceStateChanged = null;
        DataChannelOpened = null;
        TextMessageReceived = null;

        try
        {
            // Désenregistre nos handlers manuellement pour éviter des invocations après close
            if (_onIceCandidate != null) _pc.onicecandidate -= _onIceCandidate;
            if (_onIceConnectionStateChange != null) _pc.oniceconnectionstatechange -= _onIceConnectionStateChange;
            if (_onConnectionStateChange != null) _pc.onconnectionstatechange -= _onConnectionStateChange;
            if (_onIceGatheringStateChange != null) _pc.onicegatheringstatechange -= _onIceGatheringStateChange;
            if (_onDataChannel != null) _pc.ondatachannel -= _onDataChannel;
        }
        catch (Exception ex) { _log.LogDebug(ex, "[remote] Unsubscribe handlers : {Msg}", ex.Message); }

        try
        {
            _dataChannel?.close();
        }
        catch { }
        _dataChannel = null;

        try
        {
            _pc.close();
        }
        catch { }

        // After close, a short pause gives the transport time before the caller goes on.
        await Task.Delay(300);
    }
}
