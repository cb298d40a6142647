/*
 * Serves the Sidekick control-panel routes under /api/sk/: a GET status snapshot, a POST that sets
 * or toggles mute, and a POST that shows a named overlay state. BearbeitenAsync routes each
 * request by exact path and upper-cased HTTP method. Each handler reads SidekickModule.Instance
 * and answers with an error object when no running instance exists. StatusDaten is public and
 * builds the status object from the instance's settings, showing daily and monthly counters only
 * for the current period.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Streamlauncher.Services;

namespace Streamlauncher.Modules.Sidekick;

// Regiepult-Schnittstelle des Sidekick-Moduls: Sofort-Werte pro Instanz,
// Not-Aus und Ausdruck des Overlays.
public sealed class SidekickRegiepult : IRegiepultTeil
{
    public string RoutenPraefix => "/api/sk/";

    /// <summary>
    /// Returns false for any unmatched path or method so the caller can try other parts; true means
    /// a response has been written. A null method becomes empty and matches no route.
    /// </summary>
    public async Task<bool> BearbeitenAsync(HttpListenerContext ctx, string pfad)
    {
        var methode = (ctx.Request.HttpMethod ?? "").ToUpperInvariant();
        if (pfad == "/api/sk/status" && methode == "GET") { await StatusAsync(ctx.Response); return true; }
        if (pfad == "/api/sk/mute" && methode == "POST") { await NotAusAsync(ctx); return true; }
        if (pfad == "/api/sk/zustand" && methode == "POST") { await AusdruckAsync(ctx); return true; }
        return false;
    }

    // Keine Zusatzschalter: diese Kachel zeigt nur Sofort-Werte.
    public JObject? Zustand() => null;

    private static Task JsonAsync(HttpListenerResponse resp, object daten, int status = 200) =>
        RegiepultHilfe.JsonSchreibenAsync(resp, daten, status: status);

    private static async Task StatusAsync(HttpListenerResponse resp)
    {
        var sk = SidekickModule.Instance;
        // Unlike the two POST handlers, this error is sent with the default status 200.
        if (sk is null || !sk.IsRunning) { await JsonAsync(resp, new { Fehler = "Sidekick-Modul nicht aktiv" }); return; }

        await JsonAsync(resp, StatusDaten(sk));
    }

    // Statusdaten einer Instanz als anonymes Objekt fuer die JSON-Ausgabe.
    public static object StatusDaten(SidekickModule sk)
    {
        var s = sk.Settings;
        var monat = DateTime.Now.ToString("yyyy-MM");
        // The stored counter only applies when its month tag equals the current yyyy-MM. Otherwise
        // it reports 0, so a count left over from a past month shows as zero without changing the
        // settings.
        var zMonat = s.StimmeMonat == monat ? s.StimmeZeichenMonat : 0;
        var heute = DateTime.Now.ToString("yyyy-MM-dd");
        // Same rule per day: questions from an earlier date count as 0.
        var heuteFragen = s.HeuteDatum == heute ? s.HeuteFragen : 0;
        // Instanz-Zustand (Regiepult): bereits hier berechnet, nicht erst im Browser --
        // unvollstaendige Instanzen stehen in der Spiegelung sonst faelschlich auf "bereit".
        string zustand = !s.Enabled ? "aus" : s.Muted ? "notaus"
            : (!s.KiBereit
               || (string.IsNullOrWhiteSpace(s.RewardTitle) && string.IsNullOrWhiteSpace(s.Command)))
                ? "unfertig" : "bereit";
        // OverlayLive reports 0 while the overlay server is stopped, instead of reading its client
        // count.
        return new
        {
            Name = s.Name, Zustand = zustand,
            Enabled = s.Enabled, Muted = s.Muted,
            HeuteFragen = heuteFragen, MaxFragenProTag = s.MaxFragenProTag,
            StimmeBereit = s.StimmeBereit, StimmeZeichenMonat = zMonat,
            StimmeZeichenLimit = s.MaxStimmeZeichenProMonat,
            OverlayAktiv = s.OverlayAktiv,
            OverlayLive = sk.OverlaySrv.IsRunning ? sk.OverlaySrv.LiveClientCount : 0,
            OverlayVorlagen = sk.OverlaySrv.VerfuegbareZustaende().Length,
            // Anzeigename: Titel der Belohnung, sonst der Befehl.
            RewardTitle = string.IsNullOrWhiteSpace(s.RewardTitle) ? s.Command : s.RewardTitle
        };
    }

    private static async Task NotAusAsync(HttpListenerContext ctx)
    {
        var resp = ctx.Response;
        var sk = SidekickModule.Instance;
        if (sk is null || !sk.IsRunning) { await JsonAsync(resp, new { Fehler = "Sidekick-Modul nicht aktiv" }, 503); return; }

        bool muted;
        // Only a JSON boolean "muted" on an object root sets the value directly. A missing body,
        // another root kind, or a value such as "true" or 1 toggles the current setting. For
        // example, with Muted false and body {}, the result is true.
        using (var doc = await RegiepultHilfe.BodyJsonLesenAsync(ctx))
            muted = doc?.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("muted", out var m)
                    && (m.ValueKind == JsonValueKind.True || m.ValueKind == JsonValueKind.False)
                ? m.GetBoolean()
                : !sk.Settings.Muted;

        // The JSON reply echoes the mute value that was applied, including after a toggle.
        sk.SetMuted(muted);
        await JsonAsync(resp, new { Ok = true, Muted = muted });
    }

    private static async Task AusdruckAsync(HttpListenerContext ctx)
    {
        var resp = ctx.Response;
        var sk = SidekickModule.Instance;
        if (sk is null || !sk.IsRunning) { await JsonAsync(resp, new { Fehler = "Sidekick-Modul nicht aktiv" }, 503); return; }

        var zustand = "";
        using (var doc = await RegiepultHilfe.BodyJsonLesenAsync(ctx))
            if (doc is not null && doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("zustand", out var z)
                && z.ValueKind == JsonValueKind.String)
                zustand = z.GetString() ?? "";

        // zustand stays empty unless the body holds a string "zustand". Any name not listed in
        // SidekickSettings.Zustaende, including the empty one, is rejected with 400 before the
        // overlay is touched.
        if (!SidekickSettings.Zustaende.Contains(zustand))
        {
            await JsonAsync(resp, new { Fehler = "Unbekannter Zustand" }, 400);
            return;
        }

        sk.ZeigeZustand(zustand);
        await JsonAsync(resp, new { Ok = true, Zustand = zustand });
    }
}
