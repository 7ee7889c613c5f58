// Stand-in du service WMI de Windows : les requêtes WQL sont servies par un dépôt JSON d'instances.
//
// Dépôt : fichier JSON dont le chemin est dans la variable d'environnement SYTEVEX_WMI_REPO.
// Variable absente ou fichier introuvable : aucune instance (collections vides).
//   { "root\\cimv2": { "Win32_LogicalDisk": [ { "DeviceID": "C:", "Size:uint64": 511101108224, "DriveType:uint32": 3 } ] },
//     "root\\WMI":   { "MSAcpi_ThermalZoneTemperature": [ { "CurrentTemperature:uint32": 3182 } ] } }
// Espace de noms → classe → instances ; casse indifférente partout, préfixe « \\serveur\ » ignoré,
// root\cimv2 par défaut. Classe absente du dépôt : aucune instance.
// Valeurs, typées comme WMI les rend : chaîne → String (dates CIM comprises, comme sous Windows),
// true/false → Boolean, null → null. Un nombre porte son type CIM en suffixe du nom de propriété :
// :uint8 Byte, :sint8 SByte, :uint16 UInt16, :sint16 Int16, :uint32 UInt32, :sint32 Int32,
// :uint64 UInt64, :sint64 Int64, :real32 Single, :real64 Double ; sans suffixe : Int32.
// WQL compris : SELECT * | p1,p2 FROM Classe [WHERE p=valeur] (valeur : nombre, 'texte', "texte",
// TRUE/FALSE ; texte comparé sans casse). Lire une propriété non sélectionnée lève ManagementException.
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

public sealed class ManagementObjectSearcher(string scope, string query) : IDisposable
{
    private const string VariableDepot = "SYTEVEX_WMI_REPO";

    private static readonly Regex Wql = new(
        @"^\s*SELECT\s+(?<props>\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(?<classe>\w+)" +
        @"(?:\s+WHERE\s+(?<prop>\w+)\s*=\s*(?<val>'[^']*'|""[^""]*""|[\w.+-]+))?\s*$",
        RegexOptions.IgnoreCase);

    public ManagementObjectSearcher(string query) : this(@"root\cimv2", query) { }

    public ManagementObjectCollection Get()
    {
        var m = Wql.Match(query);
        if (!m.Success) throw new ManagementException("Invalid query");
        var props = m.Groups["props"].Value == "*" ? null : m.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToList();
        var filtre = m.Groups["prop"].Success ? m.Groups["prop"].Value : null;
        var attendu = m.Groups["val"].Value.Trim('\'', '"');

        var liste = new List<ManagementObject>();
        foreach (var instance in Instances(scope, m.Groups["classe"].Value))
        {
            // Comparaison WQL « = » : sur la forme texte invariante, sans casse (3 = 3, 'Security', TRUE).
            if (filtre != null && !string.Equals(Convert.ToString(instance.GetValueOrDefault(filtre), CultureInfo.InvariantCulture),
                    attendu, StringComparison.OrdinalIgnoreCase)) continue;
            liste.Add(new ManagementObject(props == null ? instance
                : props.ToDictionary(p => p, p => instance.GetValueOrDefault(p), StringComparer.OrdinalIgnoreCase)));
        }
        return new ManagementObjectCollection(liste);
    }

    public void Dispose() { }

    private static IEnumerable<Dictionary<string, object?>> Instances(string scope, string classe)
    {
        var chemin = Environment.GetEnvironmentVariable(VariableDepot);
        if (string.IsNullOrEmpty(chemin) || !File.Exists(chemin)) yield break;
        using var doc = JsonDocument.Parse(File.ReadAllText(chemin));
        var ns = EspaceDeNoms(scope);
        foreach (var n in doc.RootElement.EnumerateObject().Where(n => EspaceDeNoms(n.Name).Equals(ns, StringComparison.OrdinalIgnoreCase)))
            foreach (var c in n.Value.EnumerateObject().Where(c => c.Name.Equals(classe, StringComparison.OrdinalIgnoreCase)))
                foreach (var i in c.Value.EnumerateArray())
                    yield return i.EnumerateObject().ToDictionary(
                        p => p.Name.Split(':')[0],
                        p => Valeur(p.Value, p.Name.Contains(':') ? p.Name.Split(':')[1] : null),
                        StringComparer.OrdinalIgnoreCase);
    }

    // « \\.\ROOT\WMI », « root/wmi » et « root\WMI » désignent le même espace de noms.
    private static string EspaceDeNoms(string s) => Regex.Replace(s.Replace('/', '\\'), @"^\\\\[^\\]*\\", "");

    // Chaque branche est mise en object : sans cela l'expression prendrait un type numérique commun (double).
    private static object? Valeur(JsonElement v, string? type) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.True or JsonValueKind.False => v.GetBoolean(),
        JsonValueKind.Null => null,
        JsonValueKind.Number => type?.ToLowerInvariant() switch
        {
            "uint8" => (object)v.GetByte(),
            "sint8" => v.GetSByte(),
            "uint16" => v.GetUInt16(),
            "sint16" => v.GetInt16(),
            "uint32" => v.GetUInt32(),
            null or "sint32" => v.GetInt32(),
            "uint64" => v.GetUInt64(),
            "sint64" => v.GetInt64(),
            "real32" => v.GetSingle(),
            "real64" => v.GetDouble(),
            _ => throw new ManagementException($"Type CIM inconnu dans le dépôt : {type}"),
        },
        _ => throw new ManagementException($"Valeur non prise en charge dans le dépôt : {v}"),
    };
}

public sealed class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly List<ManagementObject> _objets;
    internal ManagementObjectCollection(List<ManagementObject> objets) => _objets = objets;
    public IEnumerator GetEnumerator() => _objets.GetEnumerator();
    public void Dispose() { }
}

public sealed class ManagementObject : IDisposable
{
    private readonly Dictionary<string, object?> _proprietes;
    internal ManagementObject(Dictionary<string, object?> proprietes) => _proprietes = proprietes;

    public object? this[string propertyName] =>
        _proprietes.TryGetValue(propertyName, out var v) ? v : throw new ManagementException("Not found");
    public void Dispose() { }
}

public class ManagementException(string message) : SystemException(message);
