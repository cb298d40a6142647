/*
 * Turns text into MP3 speech through the ElevenLabs HTTP API, lists the voices an API key can use
 * and reads that key's character quota, with all calls sharing one static HttpClient. SprichAsync
 * only unwraps SprichMitGrundAsync, which checks the settings before sending anything and returns
 * either the audio bytes with an empty reason or null with a readable reason. Failed responses go
 * through LiesFehler, which prefers the JSON detail message over the raw body. None of the public
 * methods pass exceptions to the caller: failures become null, an empty or partial list, or a
 * reason string.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Streamlauncher.Services;

namespace Streamlauncher.Modules.Sidekick;

/// <summary>
/// One entry from the voice list. ToString shows Name alone, or Name followed by the tags in
/// parentheses when Merkmale is non-empty, for example Name "Anna" with Merkmale "calm · female"
/// gives "Anna  (calm · female)".
/// </summary>
public class VoiceInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Merkmale { get; set; } = "";
    public override string ToString() => string.IsNullOrEmpty(Merkmale) ? Name : $"{Name}  ({Merkmale})";
}

/// <summary>
/// Sprachausgabe über die ElevenLabs-API.
/// </summary>
public static class VoiceService
{
    /// <summary>
    /// Every method uses this one client, so connections are reused. When the 60-second timeout
    /// runs out, the call throws TaskCanceledException.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private const string Basis = "https://api.elevenlabs.io/v1";

    /// <summary>Spricht einen Text mit der gewählten ElevenLabs-Stimme. Liefert die MP3-Bytes oder null.</summary>
    public static async Task<byte[]?> SprichAsync(SidekickSettings s, string text) => (await SprichMitGrundAsync(s, text)).Item1;

    /// <summary>Spricht den Text — und liefert beim Scheitern auch <em>warum</em>. Der HTTP-Status
    /// von ElevenLabs ist dort oft die einzige Spur (Kontingent aufgebraucht, Schlüssel ungültig,
    /// Stimme gesperrt) und darf nicht weggeworfen werden.</summary>
    public static async Task<(byte[]?, string)> SprichMitGrundAsync(SidekickSettings s, string text)
    {
        // A null text becomes empty and surrounding whitespace is removed, so text that is only
        // whitespace is rejected without a request.
        text = (text ?? "").Trim();
        if (text.Length == 0) return (null, "kein Text");
        if (string.IsNullOrWhiteSpace(s.ElevenKey)) return (null, "kein ElevenLabs-Schlüssel hinterlegt");
        if (string.IsNullOrWhiteSpace(s.VoiceId)) return (null, "keine Stimme ausgewählt");
        try
        {
            // The voice id is escaped because it becomes a path segment. The output format is
            // fixed to 44.1 kHz, 128 kbps MP3.
            var url = $"{Basis}/text-to-speech/{Uri.EscapeDataString(s.VoiceId)}?output_format=mp3_44100_128";
            // The anonymous object is serialized with its property names as written, which is why
            // they are snake_case. An empty model falls back to eleven_multilingual_v2, and both
            // sliders are clamped into 0..1, so 1.3 is sent as 1.0.
            var body = new
            {
                text,
                model_id = string.IsNullOrWhiteSpace(s.VoiceModel) ? "eleven_multilingual_v2" : s.VoiceModel,
                voice_settings = new { stability = Math.Clamp(s.Stability, 0.0, 1.0), similarity_boost = Math.Clamp(s.Similarity, 0.0, 1.0) }
            };
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("xi-api-key", s.ElevenKey);
            req.Headers.Add("Accept", "audio/mpeg");
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                // The status code appears in both the log entry and the returned reason. The body
                // text comes from LiesFehler.
                var fehler = await LiesFehler(resp);
                FileLog.Write("Sidekick-Stimme", $"ElevenLabs antwortete {(int)resp.StatusCode}: {fehler}");
                return (null, $"ElevenLabs antwortete {(int)resp.StatusCode}: {fehler}");
            }
            var bytes = await resp.Content.ReadAsByteArrayAsync();
            // Eine Tondatei unter einem halben Kilobyte ist keine brauchbare Aussage — sie wird verworfen.
            if (bytes.Length < 512)
            {
                FileLog.Write("Sidekick-Stimme", $"Verdaechtig kleine Tondatei ({bytes.Length} Bytes) — verworfen.");
                return (null, $"Tondatei verdaechtig klein ({bytes.Length} Bytes)");
            }
            // Integer division rounds down, so 1500 bytes are logged as 1 KB.
            FileLog.Write("Sidekick-Stimme", $"{text.Length} Zeichen gesprochen ({bytes.Length / 1024} KB).");
            return (bytes, "");
        }
        catch (TaskCanceledException) { FileLog.Write("Sidekick-Stimme", "Zeitueberschreitung bei ElevenLabs."); return (null, "Zeitueberschreitung bei ElevenLabs"); }
        catch (Exception ex)
        {
            // This handler comes after the TaskCanceledException handler, since that type derives
            // from Exception and would otherwise be caught here.
            FileLog.Write("Sidekick-Stimme", "Fehler: " + ex.GetType().Name + " — " + ex.Message);
            return (null, ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Listet die in der ElevenLabs-Bibliothek verfügbaren Stimmen.</summary>
    public static async Task<List<VoiceInfo>> StimmenAsync(string apiKey)
    {
        var liste = new List<VoiceInfo>();
        // A missing key returns the empty list without a request, so callers see the same result
        // as for a failed request.
        if (string.IsNullOrWhiteSpace(apiKey)) return liste;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{Basis}/voices");
            req.Headers.Add("xi-api-key", apiKey);
            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                var fehler = await LiesFehler(resp);
                FileLog.Write("Sidekick-Stimme", $"Stimmenliste fehlgeschlagen: {(int)resp.StatusCode} {fehler}");
                return liste;
            }
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // If the response has no voices property, the result is an empty list.
            if (!doc.RootElement.TryGetProperty("voices", out var voices)) return liste;
            foreach (var v in voices.EnumerateArray())
            {
                var id = v.TryGetProperty("voice_id", out var vid) ? vid.GetString() ?? "" : "";
                var name = v.TryGetProperty("name", out var vn) ? vn.GetString() ?? "" : "";
                // Voices without an id are skipped. A voice without a name is shown under its id.
                if (id.Length == 0) continue;
                // Alle Text-Labels der Stimme als Merkmale.
                var tags = new List<string>();
                // Only string label values are kept. They are joined with " · " into Merkmale.
                if (v.TryGetProperty("labels", out var labels) && labels.ValueKind == JsonValueKind.Object)
                    foreach (var l in labels.EnumerateObject())
                    {
                        var wert = l.Value.ValueKind == JsonValueKind.String ? l.Value.GetString() ?? "" : "";
                        if (wert.Length > 0) tags.Add(wert);
                    }
                liste.Add(new VoiceInfo { Id = id, Name = name.Length > 0 ? name : id, Merkmale = string.Join(" · ", tags) });
            }
            // Sorting is by name, case-insensitive and ordinal.
            liste.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            FileLog.Write("Sidekick-Stimme", $"{liste.Count} Stimmen geladen.");
        }
        catch (Exception ex) { FileLog.Write("Sidekick-Stimme", "Stimmenliste fehlgeschlagen: " + ex.GetType().Name + " — " + ex.Message); }
        // If an exception occurs partway through the loop, the entries added so far are returned
        // unsorted.
        return liste;
    }

    /// <summary>ElevenLabs-Kontingent (verbraucht, gesamt) — nur mit gültigem Schlüssel.</summary>
    public static async Task<(int genutzt, int limit)?> KontingentAsync(string apiKey)
    {
        // Returns null for a missing key, a failed status or any exception.
        if (string.IsNullOrWhiteSpace(apiKey)) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{Basis}/user/subscription");
            req.Headers.Add("xi-api-key", apiKey);
            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            // A missing field counts as 0. A value that is not an Int32 throws, and the catch
            // below turns that into null.
            var verbraucht = root.TryGetProperty("character_count", out var c) ? c.GetInt32() : 0;
            var gesamt = root.TryGetProperty("character_limit", out var l) ? l.GetInt32() : 0;
            return (verbraucht, gesamt);
        }
        catch { return null; }
    }

    /// <summary>Holt die ausführliche Fehlermeldung aus einer ElevenLabs-Antwort — die steckt im Rumpf (JSON), nicht im Statuscode.</summary>
    private static async Task<string> LiesFehler(HttpResponseMessage resp)
    {
        try
        {
            var text = await resp.Content.ReadAsStringAsync();
            // An empty body falls back to the HTTP reason phrase.
            if (text.Length == 0) return resp.ReasonPhrase ?? "";
            try
            {
                using var doc = JsonDocument.Parse(text);
                // detail can be a plain string, or an object whose message is returned. If message
                // is not a string, GetString throws, and the inner catch falls through to the raw
                // text.
                if (doc.RootElement.TryGetProperty("detail", out var d))
                {
                    if (d.ValueKind == JsonValueKind.String) return d.GetString() ?? "";
                    if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty("message", out var m)) return m.GetString() ?? "";
                }
            }
            catch { }
            // A body that is not JSON, or JSON of another shape, is returned raw and cut to 200
            // characters plus an ellipsis.
            return text.Length > 200 ? text.Substring(0, 200) + "…" : text;
        }
        catch { return ""; }
    }
}
