// Lance le stand-in du hub : dotnet run --project stubs/Hub -- [--urls URL] [--enroll-token JETON]
using SyteVex.Hub;

string Option(string nom, string defaut)
{
    var i = Array.IndexOf(args, nom);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : defaut;
}

await using var hub = await HubServeur.DemarrerAsync(Option("--enroll-token", "demo"), Option("--urls", "http://127.0.0.1:5080"));
Console.WriteLine($"Hub stand-in sur {hub.Url} (jeton d'enrôlement « {hub.JetonEnrolement} »)");
await hub.AttendreArretAsync();
