// Stand-in für den KI-Zugang von Streamlauncher: liest den Anbieter (Name, Protokoll, Adresse,
// Modell, Schlüssel) aus ki_anbieter.json im Datenordner, hält die Schlüssel und fragt den
// Anbieter per HTTP — Anthropic Messages oder OpenAI-artige Chat Completions.
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Streamlauncher.Services.KI;

public enum KiArt { Allgemein, Begleiter }

[JsonConverter(typeof(StringEnumConverter))]
public enum KiProtokoll { Anthropic, OpenAi }

public sealed record KiAnbieter(string Name, KiProtokoll Protokoll);

public sealed record KiZugang(KiAnbieter Anbieter, string Modell, string Adresse, string Schluessel, string Herkunft)
{
    public string Fehlt => Schluessel.Length == 0 ? "kein API-Schlüssel"
        : Adresse.Length == 0 ? "keine Adresse"
        : Modell.Length == 0 ? "kein Modell" : "";

    public bool Bereit => Fehlt.Length == 0;
}

public sealed record KiAntwort(string? Text, string Meldung);

/// <summary>Inhalt von ki_anbieter.json.</summary>
public sealed class KiWerte
{
    public string Name { get; set; } = "Anthropic";
    public KiProtokoll Protokoll { get; set; } = KiProtokoll.Anthropic;
    public string Adresse { get; set; } = "https://api.anthropic.com/v1";
    public string Modell { get; set; } = "claude-sonnet-4-5";
    public Dictionary<string, string> Schluesselbund { get; set; } = new();
    /// <summary>Schlüssel, die aus einem alten Sidekick-Schlüssel stammen.</summary>
    public HashSet<string> VomSidekick { get; set; } = new();

    [JsonIgnore] public string SchluesselName => Name + "Schluessel";
    /// <summary>Eine schreibgeschützte Datei nimmt keinen Schlüssel auf.</summary>
    [JsonIgnore] public bool SchreibenGesperrt => new FileInfo(KiZugaenge.Pfad) is { Exists: true, IsReadOnly: true };

    public string Schluessel(string name) => Schluesselbund.TryGetValue(name, out var w) ? w : "";
}

public static class KiZugaenge
{
    private static readonly HttpClient Http = new();

    public static string Pfad => Path.Combine(App.DatenOrdner, "ki_anbieter.json");

    public static KiWerte Werte { get; set; } = Laden();

    public static event Action? Geaendert;

    /// <summary>Öffnet die Einstellungen des Hubs; hier gibt es keine.</summary>
    public static Action? EinstellungenOeffnen { get; set; }

    private static KiWerte Laden()
    {
        try { return File.Exists(Pfad) ? JsonConvert.DeserializeObject<KiWerte>(File.ReadAllText(Pfad)) ?? new() : new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>Alle Arten teilen hier einen Anbieter.</summary>
    public static KiZugang Zugang(KiArt art = KiArt.Allgemein)
    {
        var w = Werte;
        return new(new(w.Name, w.Protokoll), w.Modell, w.Adresse, w.Schluessel(w.SchluesselName),
            w.VomSidekick.Contains(w.SchluesselName) ? "sidekick" : "app");
    }

    /// <summary>Legt einen Schlüssel ab, wenn sein Platz frei und die Datei beschreibbar ist.</summary>
    public static bool SchluesselUebernehmen(string name, string wert)
    {
        if (Werte.SchreibenGesperrt || Werte.Schluessel(name).Length > 0) return false;
        Werte.Schluesselbund[name] = wert;
        Werte.VomSidekick.Add(name);
        Directory.CreateDirectory(App.DatenOrdner);
        File.WriteAllText(Pfad, JsonConvert.SerializeObject(Werte, Formatting.Indented));
        Geaendert?.Invoke();
        return true;
    }

    public static async Task<KiAntwort> FrageAsync(string system, string nachricht, CancellationToken ct = default,
        KiZugang? zugang = null)
    {
        zugang ??= Zugang();
        var anthropic = zugang.Anbieter.Protokoll == KiProtokoll.Anthropic;
        using var req = new HttpRequestMessage(HttpMethod.Post,
            zugang.Adresse.TrimEnd('/') + (anthropic ? "/messages" : "/chat/completions"));
        var nachrichten = new JArray(new JObject { ["role"] = "user", ["content"] = nachricht });
        var rumpf = new JObject { ["model"] = zugang.Modell, ["max_tokens"] = 1024, ["messages"] = nachrichten };
        if (anthropic)
        {
            req.Headers.Add("x-api-key", zugang.Schluessel);
            req.Headers.Add("anthropic-version", "2023-06-01");
            rumpf["system"] = system;
        }
        else
        {
            req.Headers.Add("Authorization", "Bearer " + zugang.Schluessel);
            nachrichten.AddFirst(new JObject { ["role"] = "system", ["content"] = system });
        }
        req.Content = new StringContent(rumpf.ToString(), Encoding.UTF8, "application/json");

        using var resp = await Http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        JObject? antwort;
        try { antwort = JObject.Parse(text); } catch (JsonException) { antwort = null; }
        if (!resp.IsSuccessStatusCode)
            return new(null, $"{zugang.Anbieter.Name} antwortete {(int)resp.StatusCode}: {antwort?["error"]?["message"] ?? text}");
        var inhalt = (string?)(anthropic ? antwort?["content"]?[0]?["text"] : antwort?["choices"]?[0]?["message"]?["content"]);
        return new(inhalt, inhalt is null ? $"{zugang.Anbieter.Name}: Antwort ohne Text" : "");
    }
}
