// Stand-in du SDP de SIPSorcery : lecture de l'offre (RFC 8866) et réponse section par section (RFC 3264, RFC 8829).
using System.Text;

namespace SIPSorcery.Net;

internal sealed class SectionSdp
{
    public required string Media { get; init; }
    public required string Proto { get; init; }
    public required string[] Formats { get; init; }
    public List<string> Attributs { get; } = new();

    /// <summary>Reste du premier attribut commençant par <paramref name="prefixe"/> (ex. "mid:").</summary>
    public string? Valeur(string prefixe) =>
        Attributs.FirstOrDefault(a => a.StartsWith(prefixe, StringComparison.Ordinal))?[prefixe.Length..];

    public static string? Sens(List<string> attributs) =>
        attributs.FirstOrDefault(a => a is "sendrecv" or "sendonly" or "recvonly" or "inactive");

    /// <summary>
    /// Type de charge utile de l'offre qui convient au format local : même codec et horloge, même
    /// packetization-mode (RFC 6184), le même profile-level-id de préférence.
    /// </summary>
    public string? ChoisirFormat(SIPSorceryMedia.Abstractions.VideoFormat local)
    {
        static string Param(string? fmtp, string nom) =>
            fmtp?.Split(';').Select(p => p.Trim().Split('=', 2))
                .FirstOrDefault(kv => kv.Length == 2 && kv[0] == nom)?[1] ?? "";

        var compatibles = Formats
            .Where(pt => string.Equals(Valeur($"rtpmap:{pt} "), $"{local.Codec}/{local.ClockRate}", StringComparison.OrdinalIgnoreCase)
                && Param(Valeur($"fmtp:{pt} "), "packetization-mode") == Param(local.Parameters, "packetization-mode"))
            .ToList();
        return compatibles.FirstOrDefault(pt => string.Equals(Param(Valeur($"fmtp:{pt} "), "profile-level-id"),
                   Param(local.Parameters, "profile-level-id"), StringComparison.OrdinalIgnoreCase))
               ?? compatibles.FirstOrDefault();
    }
}

internal sealed class OffreSdp
{
    private readonly List<string> _attributs = new();
    private readonly List<SectionSdp> _sections = new();

    /// <summary>Null si le texte n'est pas une description SDP ou n'a aucune section m=.</summary>
    public static OffreSdp? Lire(string? sdp)
    {
        var lignes = (sdp ?? "").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();
        // v=, o= puis s= ouvrent toute description, dans cet ordre.
        if (lignes.Length < 3 || lignes[0] != "v=0" || lignes[1][0] != 'o' || lignes[2][0] != 's') return null;

        var offre = new OffreSdp();
        SectionSdp? section = null;
        foreach (var ligne in lignes)
        {
            if (ligne.Length < 2 || ligne[1] != '=' || !char.IsAsciiLetterLower(ligne[0])) return null;
            if (ligne[0] == 'm')
            {
                // m=<media> <port>[/<nombre>] <proto> <fmt> ...
                var champs = ligne[2..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (champs.Length < 4 || !ushort.TryParse(champs[1].Split('/')[0], out _)) return null;
                section = new SectionSdp { Media = champs[0], Proto = champs[2], Formats = champs[3..] };
                offre._sections.Add(section);
            }
            else if (ligne[0] == 'a')
            {
                (section?.Attributs ?? offre._attributs).Add(ligne[2..]);
            }
        }
        return offre._sections.Count > 0 ? offre : null;
    }

    /// <summary>
    /// Réponse : une section par section de l'offre, dans le même ordre et avec le même mid. Acceptées (port 9) :
    /// le canal de données SCTP, et un média pour lequel une piste locale a un format commun. Les autres sont
    /// refusées (port 0).
    /// </summary>
    public string Repondre(long idSession, string ufrag, string pwd, string empreinte, IReadOnlyList<MediaStreamTrack> pistes)
    {
        var corps = new StringBuilder();
        var acceptees = new List<string>();
        void L(string ligne) => corps.Append(ligne).Append("\r\n");

        foreach (var s in _sections)
        {
            var mid = s.Valeur("mid:");
            string? pt = null, sens = null;
            bool donnees = s.Media == "application";
            var piste = s.Media == "video" ? pistes.FirstOrDefault() : null;
            if (piste != null)
            {
                pt = s.ChoisirFormat(piste.Format);
                var offert = SectionSdp.Sens(s.Attributs) ?? SectionSdp.Sens(_attributs) ?? "sendrecv";
                bool emet = offert is "sendrecv" or "recvonly"
                    && piste.StreamStatus is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.SendOnly;
                bool recoit = offert is "sendrecv" or "sendonly"
                    && piste.StreamStatus is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.RecvOnly;
                sens = (emet, recoit) switch
                {
                    (true, true) => "sendrecv",
                    (true, false) => "sendonly",
                    (false, true) => "recvonly",
                    _ => "inactive",
                };
            }
            bool acceptee = pt != null || (donnees && s.Proto.EndsWith("SCTP", StringComparison.Ordinal));

            L($"m={s.Media} {(acceptee ? 9 : 0)} {s.Proto} {(pt ?? string.Join(' ', s.Formats))}");
            L("c=IN IP4 0.0.0.0");
            if (mid != null) L($"a=mid:{mid}");
            if (!acceptee) continue;
            if (mid != null) acceptees.Add(mid);

            L($"a=ice-ufrag:{ufrag}");
            L($"a=ice-pwd:{pwd}");
            L($"a=fingerprint:sha-256 {empreinte}");
            L("a=setup:active");
            if (donnees)
            {
                L("a=sctp-port:5000");
                continue;
            }
            L($"a={sens}");
            if (s.Attributs.Contains("rtcp-mux")) L("a=rtcp-mux");
            L($"a=rtpmap:{pt} {s.Valeur($"rtpmap:{pt} ")}");
            if (s.Valeur($"fmtp:{pt} ") is string fmtp) L($"a=fmtp:{pt} {fmtp}");
        }

        var entete = new StringBuilder($"v=0\r\no=- {idSession} 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n");
        var groupe = _attributs.FirstOrDefault(a => a.StartsWith("group:BUNDLE ", StringComparison.Ordinal));
        var groupees = groupe?.Split(' ').Skip(1).Where(acceptees.Contains).ToList();
        if (groupees is { Count: > 0 }) entete.Append($"a=group:BUNDLE {string.Join(' ', groupees)}\r\n");
        return entete.Append(corps).ToString();
    }
}
