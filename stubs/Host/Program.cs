// Stand-in für den Streamlauncher-Hub: lädt den Sidekick wie die App, schaltet ihn ein, bedient
// das Regiepult und reicht Chat, Kanalpunkte, Raids und das laufende Spiel von der Konsole an die
// Stand-ins für Twitch, Streamer.bot und die Kerndienste weiter. Was der Bot schreibt, steht hier.
using System.Net;
using Streamlauncher;
using Streamlauncher.Host;
using Streamlauncher.Modules.Sidekick;
using Streamlauncher.Services;
using Streamlauncher.Services.KI;

string Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : "";

if (Option("--daten") is { Length: > 0 } daten) App.DatenOrdner = Path.GetFullPath(daten);
App.Settings.TwitchName = Option("--kanal");
App.Settings.BotLogin = Option("--bot");
// Mit einem Kanal gilt Twitch als verbunden.
if (App.Settings.TwitchName.Length > 0) TwitchService.Instance.BroadcasterId = App.Settings.TwitchName;
TwitchService.Instance.ChatMessageSent += text => Console.WriteLine($"[Chat] {App.Settings.BotLogin}: {text}");

var spiel = new AktuellesSpiel();
KernDienste.Anmelden<IAktuellesSpiel>(spiel);

var sidekick = new SidekickExtension();
sidekick.SchalterSetzen(true);

// Erst nach dem Start: ein alter Claude-Schlüssel findet sonst den Platz der Attrappe belegt und geht verloren.
KiAttrappe? attrappe = null;
if (args.Contains("--ki-attrappe"))
{
    attrappe = new KiAttrappe();
    var werte = KiZugaenge.Werte;
    werte.Adresse = attrappe.Adresse;
    if (werte.Schluessel(werte.SchluesselName).Length == 0) werte.Schluesselbund[werte.SchluesselName] = "attrappe";
    Console.WriteLine($"KI-Attrappe: {attrappe.Adresse}");
}

Console.WriteLine($"{sidekick.Name} · OBS-Quelle {sidekick.ObsQuellen[0].Adresse} · Ports {string.Join(", ", sidekick.Ports)}"
                  + $" · Befehle {string.Join(", ", sidekick.BefehlsWorte())}");
if (int.TryParse(Option("--regiepult"), out var pultPort))
{
    RegiepultServer.Starten(pultPort, sidekick);
    Console.WriteLine($"Regiepult: http://localhost:{pultPort}{sidekick.Regiepult!.RoutenPraefix}status");
}

// name: text | /belohnung Titel | nutzer | eingabe | /raid nutzer zuschauer | /spiel Name | /ende
while (Console.ReadLine() is { } zeile && zeile.Trim() != "/ende")
{
    var teile = zeile.Split('|', StringSplitOptions.TrimEntries);
    if (zeile.StartsWith("/belohnung ") && teile.Length == 3)
        TwitchService.Instance.EinloesungEmpfangen(new(teile[0]["/belohnung ".Length..].Trim(), teile[1], teile[2]));
    else if (zeile.Split(' ', StringSplitOptions.RemoveEmptyEntries) is ["/raid", var wer, var anzahl]
             && int.TryParse(anzahl, out var zuschauer))
        StreamerBotService.Instance.RaidEmpfangen(new() { User = wer, ViewerCount = zuschauer });
    else if (zeile.StartsWith("/spiel "))
        spiel.Spiel = zeile["/spiel ".Length..].Trim();
    else if (!zeile.StartsWith('/') && zeile.IndexOf(':') is var i and > 0)
        TwitchService.Instance.ChatEmpfangen(new(zeile[..i].Trim(), zeile[(i + 1)..].Trim()));
    else
        Console.WriteLine("Unbekannte Zeile. Formate: name: text | /belohnung Titel | nutzer | eingabe | /raid nutzer zuschauer | /spiel Name | /ende");
}

// Wie beim Schließen der App.
sidekick.Stoppen();
attrappe?.Dispose();

namespace Streamlauncher.Host
{
    sealed class AktuellesSpiel : IAktuellesSpiel
    {
        public string Spiel { get; set; } = "";
    }

    public static class RegiepultServer
    {
        /// <summary>Das Regiepult wie im Hub: Anfragen unter RoutenPraefix gehen ans Modul, alles andere 404.</summary>
        public static HttpListener Starten(int port, IHubExtension modul)
        {
            var listener = ListenerBinding.Starten(port, Reichweite.Lokal);
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); }
                    catch { return; }
                    _ = Task.Run(() => BedienenAsync(ctx, modul));
                }
            });
            return listener;
        }

        private static async Task BedienenAsync(HttpListenerContext ctx, IHubExtension modul)
        {
            try
            {
                if (!AnfrageWaechter.LokalZulassen(ctx)) return;
                var pfad = ctx.Request.Url!.AbsolutePath;
                if (modul.Regiepult is { } teil && pfad.StartsWith(teil.RoutenPraefix)
                    && await teil.BearbeitenAsync(ctx, pfad)) return;
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
            catch { ctx.Response.Abort(); }
        }
    }
}
