// Stand-in für die Verträge des Streamlauncher-Hubs: Modul (IHubExtension), Regiepult-Teil,
// OBS-Quelle, Moduldatei, Befehl, und die JSON-Helfer des Regiepults.
using System.Net;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace Streamlauncher.Services;

public interface IHubExtension
{
    string Schluessel { get; }
    string Name { get; }
    string WabenName { get; }
    string WabenBeschriftung { get; }
    string WabenUntertitel { get; }
    string WabenSymbol { get; }
    string FarbHex { get; }
    string WabenSchriftFarbe { get; }
    int Reihenfolge { get; }
    string Beschreibung { get; }
    bool IstAktiv { get; }
    void Starten();
    void Stoppen();
    IReadOnlyList<int> Ports { get; }
    IEnumerable<CommandInfo> Befehle();
    IEnumerable<string> BefehlsWorte();
#if WINDOWS
    System.Windows.FrameworkElement AnsichtBauen(Action zurueck);
#endif
    string? LokaleAvatarAdresse(string login);
    IReadOnlyList<ObsQuelle> ObsQuellen { get; }
    IRegiepultTeil? Regiepult { get; }
    bool RegiepultLaeuft { get; }
    void SchalterSetzen(bool an);
    IReadOnlyList<string> ProtokollQuellen { get; }
    IReadOnlyList<ModulDatei> DatenDateien { get; }
}

/// <summary>Ein Chatbefehl, den der Hub in seiner Befehlsliste zeigt.</summary>
public sealed class CommandInfo;

public sealed class ObsQuelle
{
    public string Name { get; init; } = "";
    public string Adresse { get; init; } = "";
    public int Breite { get; init; }
    public int Hoehe { get; init; }
    public bool MitTon { get; init; }
    public string Anzeige { get; init; } = "";
    public string Beschreibung { get; init; } = "";
    public string Symbol { get; init; } = "";
    public bool StandardAn { get; init; }
}

public sealed class ModulDatei
{
    public string Name { get; init; } = "";
    public string Anzeige { get; init; } = "";
    public string[] GeheimSchluessel { get; init; } = [];
}

public interface IRegiepultTeil
{
    string RoutenPraefix { get; }
    Task<bool> BearbeitenAsync(HttpListenerContext ctx, string pfad);
    JObject? Zustand();
}

public static class RegiepultHilfe
{
    public static async Task JsonSchreibenAsync(HttpListenerResponse resp, object daten, int status = 200)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(daten);
        resp.StatusCode = status;
        resp.ContentType = "application/json; charset=utf-8";
        resp.ContentLength64 = bytes.Length;
        await resp.OutputStream.WriteAsync(bytes);
        resp.OutputStream.Close();
    }

    /// <summary>Der Rumpf als JSON; null bei leerem oder kaputtem Rumpf.</summary>
    public static async Task<JsonDocument?> BodyJsonLesenAsync(HttpListenerContext ctx)
    {
        using var leser = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var text = await leser.ReadToEndAsync();
        try { return text.Trim().Length == 0 ? null : JsonDocument.Parse(text); }
        catch (JsonException) { return null; }
    }
}
