// Stand-in für die Kerndienste von Streamlauncher: was der Hub anmeldet (laufendes Spiel,
// Website-Anbindung), holen sich die Module hier ab.
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;

namespace Streamlauncher.Services;

public static class KernDienste
{
    private static readonly ConcurrentDictionary<Type, object> Dienste = new();

    public static void Anmelden<T>(T dienst) where T : class => Dienste[typeof(T)] = dienst;

    public static T? Holen<T>() where T : class => Dienste.TryGetValue(typeof(T), out var d) ? (T)d : null;
}

public interface IAktuellesSpiel
{
    string Spiel { get; }
}

public interface IWebseitenAnbindung
{
    Task<string> SidekickKarteSendenAsync(JObject karte);
}
