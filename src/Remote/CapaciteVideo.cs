using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SyteVex.Remote.Encoders;

namespace SyteVex.Remote;

/// <summary>
/// Ce que le poste peut produire en <b>image de l'écran</b>, et donc le seul endroit qui
/// a le droit d'imposer le transport d'image. Tranché UNE fois, au démarrage, en mesurant.
/// </summary>
public static class CapaciteVideo
{
    /// <summary>Le poste sait-il encoder du H264 (MediaFoundation matériel) ?</summary>
    public static bool EncodeurMateriel { get; private set; }

    /// <summary>Le poste tourne-t-il sous un hyperviseur ? Null sur matériel physique.</summary>
    public static string? Hyperviseur { get; private set; }

    /// <summary>Nom du GPU tel que Windows l'a déclaré (ex. « VMware SVGA 3D »).</summary>
    public static string? Adaptateur { get; private set; }

    /// <summary>VRAI une fois l'encodeur matériel réellement sondé. FAUX = jamais mesuré.</summary>
    public static bool SondeExecutee { get; private set; }

    /// <summary>Le moteur que le moteur de RÈGLES doit proposer.</summary>
    public static string MoteurRecommande
    {
        get
        {
            // Decision: if the probe failed under a hypervisor, tuiles. If it failed on physical
            // or undetected hardware, h264. If it succeeded, h264 only with a hardware encoder.
            if (!SondeExecutee)
            {
                // Sonde ratée ou impossible : sous hyperviseur, on choisit les tuiles plutôt que de
                // supposer un encodeur matériel présent ; sinon H264.
                return Hyperviseur != null ? "tuiles" : "h264";
            }
            if (!EncodeurMateriel) return "tuiles"; // H264 logiciel seulement
            return "h264";
        }
    }

    /// <summary>Sonde l'encodeur matériel et le registre UNE fois. À appeler à l'init du service.</summary>
    public static void Sonder(ILogger log)
    {
        lock (_verrou)
        {
            // _sonde is set before probing, so a probe that throws is never retried. SondeExecutee
            // then stays false for the rest of the process.
            if (_sonde) return;
            _sonde = true;

            Adaptateur = LireAdaptateurGraphique();
            // BIOS strings are checked first. The adapter name is only a fallback when they match
            // nothing.
            Hyperviseur = DetecterHyperviseur() ?? HyperviseurDApresCarte(Adaptateur);

            try
            {
                EncodeurMateriel = MediaFoundationH264Encoder.SonderMateriel(log);
                SondeExecutee = true;
            }
            catch (Exception ex)
            {
                SondeExecutee = false; // on ne sait pas : le moteur de règles tranchera
                log.LogWarning("[capacite] sonde matérielle impossible : {Message}", ex.Message);
            }

            log.LogInformation(
                "[capacite] moteur={Moteur} (encodeur matériel={Hw}, sonde={Sonde}, hyperviseur={Hv}, carte={Gpu})",
                MoteurRecommande, EncodeurMateriel, SondeExecutee,
                Hyperviseur ?? "aucun", Adaptateur ?? "inconnue");
        }
    }

    /// <summary>
    /// Nomme l'hyperviseur que le BIOS déclare (valeurs SMBIOS lues dans le registre), ou null.
    /// </summary>
    private static string? DetecterHyperviseur()
    {
        // Off Windows both registry readers return null, so a failed probe then recommends h264.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var cle = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            if (cle == null) return null;
            string[] champs =
            {
                "SystemManufacturer", "SystemProductName", "SystemFamily",
                "BaseBoardManufacturer", "BaseBoardProduct", "BIOSVendor", "BIOSVersion"
            };
            var texte = string.Empty;
            foreach (string champ in champs)
                texte += " " + (cle.GetValue(champ) as string);
            texte = texte.ToLowerInvariant();

            // Ordre = priorité d'affichage.
            (string marqueur, string nom)[] connus =
            {
                ("vmware", "VMware"), ("virtualbox", "VirtualBox"), ("vbox", "VirtualBox"),
                ("innotek", "VirtualBox"), ("hyper-v", "Hyper-V"), ("virtual machine", "Hyper-V"),
                ("qemu", "QEMU/KVM"), ("kvm", "QEMU/KVM"), ("proxmox", "Proxmox"), ("xen", "Xen"),
                ("parallels", "Parallels"), ("bochs", "Bochs"), ("nutanix", "Nutanix AHV"),
                ("amazon ec2", "Amazon EC2"), ("google compute engine", "Google Compute Engine"),
                ("openstack", "OpenStack"), ("alibaba cloud", "Alibaba Cloud"), ("ovirt", "oVirt"),
                ("virtuozzo", "Virtuozzo"), ("bhyve", "bhyve"), ("scaleway", "Scaleway"),
            };
            // The first match in array order wins, so a text holding both "vmware" and "virtual
            // machine" reports VMware.
            foreach (var (marqueur, nom) in connus)
                if (texte.Contains(marqueur)) return nom;
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Déduit l'hyperviseur du nom de l'adaptateur graphique (ex. <c>VMware SVGA 3D</c>,
    /// <c>virtio-gpu</c>), ou null.
    /// </summary>
    private static string? HyperviseurDApresCarte(string? carte)
    {
        if (string.IsNullOrEmpty(carte)) return null;
        var c = carte.ToLowerInvariant();
        // The generic "virtual" marker comes last so specific names win: "Microsoft Hyper-V Video"
        // gives Hyper-V, not the generic label.
        foreach (var (marqueur, nom) in new[]
        {
            ("hyper-v", "Hyper-V"), ("vmware", "VMware"), ("virtualbox", "VirtualBox"), ("vbox", "VirtualBox"),
            ("qxl", "QEMU/KVM"), ("virtio", "QEMU/KVM"), ("bochs", "QEMU/KVM"), ("cirrus", "QEMU/KVM"),
            ("citrix", "Citrix"), ("parallels", "Parallels"), ("nutanix", "Nutanix AHV"),
            // marqueur générique : une carte nommée « virtual » est virtuelle, quel que soit l'éditeur
            ("virtual", "hyperviseur (carte virtuelle)"),
        })
            if (c.Contains(marqueur)) return nom;
        return null;
    }

    /// <summary>Le premier adaptateur déclaré (DriverDesc non vide), ou rien.</summary>
    private static string? LireAdaptateurGraphique()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var classe = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (classe == null) return null;
            foreach (var sous in classe.GetSubKeyNames())
            {
                // Only four-digit instance subkeys such as 0000 are read. Any other subkey name is
                // skipped.
                if (sous.Length != 4 || !int.TryParse(sous, out _)) continue;
                using var entree = classe.OpenSubKey(sous);
                // The first instance with a non-empty DriverDesc wins. With several adapters, the
                // result depends on subkey enumeration order.
                if (entree?.GetValue("DriverDesc") is string desc && desc.Length > 0) return desc;
            }
            return null;
        }
        catch { return null; }
    }

    private static bool _sonde;
    private static readonly object _verrou = new();
}
