/*
 * Runs the Sidekick module as the hub switches it. Chat lines come in through Sagen, and
 * redemptions and raids through the TwitchService and StreamerBotService instances. Results are
 * read as chat lines from ChatAsync, overlay events from an event stream, and reasons from Log.
 * The tests cover switching on and off, the question path to chat and overlay, blocking rules,
 * pauses and the daily limit, mute, the context sent with a question, raid announcements, choosing
 * lines to read aloud, reasons the voice stays silent, the control desk API, and loading settings
 * with a key move. Most expected answers equal the question text.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Streamlauncher.Host;
using Streamlauncher.Modules.Sidekick;
using Streamlauncher.Services;
using Streamlauncher.Services.KI;

namespace Streamlauncher.Tests;

/// <summary>Die Aufgaben des Moduls, eingeschaltet wie im Hub.</summary>
public class SidekickTests
{
    /// <summary>
    /// Registered through KernDienste so that a running game can be named in the system text sent
    /// with a question.
    /// </summary>
    private sealed class LaufendesSpiel(string spiel) : IAktuellesSpiel
    {
        public string Spiel => spiel;
    }

    [Fact]
    public void Hub_schaltet_das_Modul_ein_und_aus()
    {
        using var b = new Buehne();
        Assert.True(b.Hub.IstAktiv);
        Assert.True(b.Hub.RegiepultLaeuft);
        // The hub lists the overlay port as the module's only port and the question command as its
        // only command word. The overlay root is the first ObsQuellen entry and is on by default.
        Assert.Equal([b.Port], b.Hub.Ports);
        Assert.Equal(["!frage"], b.Hub.BefehlsWorte());
        Assert.Equal($"http://localhost:{b.Port}/", b.Hub.ObsQuellen[0].Adresse);
        Assert.True(b.Hub.ObsQuellen[0].StandardAn);
        Assert.Equal("sk_config.json", b.Hub.DatenDateien[0].Name);

        // Switching off stops the overlay server and saves Enabled as false, which a fresh Load
        // reads back. Switching on reverses both.
        b.Hub.SchalterSetzen(false);
        Assert.False(b.Hub.IstAktiv);
        Assert.False(b.Hub.RegiepultLaeuft);
        Assert.False(b.Modul.OverlaySrv.IsRunning);
        Assert.False(SidekickSettings.Load().Enabled);

        b.Hub.SchalterSetzen(true);
        Assert.True(b.Hub.IstAktiv);
        Assert.True(b.Modul.OverlaySrv.IsRunning);
        Assert.True(SidekickSettings.Load().Enabled);
    }

    [Fact]
    public async Task Chatfrage_geht_in_Chat_und_Overlay()
    {
        // The template fills {user}, {antwort} and {name}, and the test expects "Sidekick" for the
        // name.
        using var b = new Buehne(s => s.ChatVorlage = "@{user} {antwort} – {name}");
        using var sse = await b.EreignisseAsync();
        b.Sagen("anna", "!frage Wie geht es dir?");

        Assert.Equal("@anna Wie geht es dir? – Sidekick", await b.ChatAsync());
        // The overlay first gets the listening state and then an antwort event carrying the asker,
        // the text and the talking state. Each answered question raises HeuteFragen by one.
        Assert.Equal("listening", (await sse.WartenAsync("zustand")).GetProperty("zustand").GetString());
        var antwort = await sse.WartenAsync("antwort");
        Assert.Equal("anna", antwort.GetProperty("frager").GetString());
        Assert.Equal("Wie geht es dir?", antwort.GetProperty("antwort").GetString());
        Assert.Equal("talking", antwort.GetProperty("zustand").GetString());
        Assert.Equal(1, b.S.HeuteFragen);
    }

    [Fact]
    public async Task Einloesung_mit_dem_Belohnungstitel_wird_beantwortet()
    {
        using var b = new Buehne();
        // Only the redemption with the reward title is answered. The next chat line is expected to
        // be bob's second text, so the first produced nothing.
        TwitchService.Instance.EinloesungEmpfangen(new("Andere Belohnung", "bob", "Falsch?"));
        TwitchService.Instance.EinloesungEmpfangen(new("frag den sidekick", "bob", "Was spielst du?"));
        Assert.Equal("@bob Was spielst du?", await b.ChatAsync());
    }

    [Fact]
    public async Task Gesperrte_Nutzer_Woerter_Links_und_leere_Fragen_bleiben_ohne_Antwort()
    {
        using var b = new Buehne(s => { s.GesperrteNutzer = ["troll"]; s.Sperrwoerter = ["politik"]; });
        using var sse = await b.EreignisseAsync();
        // Blocking ignores case, since "Troll" matches troll and "POLITIK" matches politik. An
        // empty question and one with a domain are dropped too, and the domain case is logged with
        // its reason.
        b.Sagen("Troll", "!frage Hallo?");
        b.Sagen("anna", "!frage Was hältst du von POLITIK?");
        b.Sagen("anna", "!frage");
        b.Sagen("anna", "!frage Kennst du meinshop.de?");
        // Waiting for idle lets every refused question finish before the log is read. The last
        // question shows the module still answers afterwards.
        while ((await sse.WartenAsync("zustand")).GetProperty("zustand").GetString() != "idle") { }
        Assert.Contains("nicht beantwortet: enthält eine Domain", b.Log);
        b.Sagen("anna", "!frage Und sonst?");
        Assert.Equal("@anna Und sonst?", await b.ChatAsync());
    }

    [Fact]
    public async Task Pausen_und_Tagesgrenze_halten_Fragen_auf()
    {
        using var b = new Buehne(s =>
        {
            // A per-user pause of 60 s and a limit of two questions a day.
            s.CooldownUserSec = 60; s.MaxFragenProTag = 2;
            s.HeuteDatum = "2000-01-01"; s.HeuteFragen = 2;   // gestern voll: heute zählt neu
        });
        b.Sagen("anna", "!frage Eins?");
        Assert.Equal("@anna Eins?", await b.ChatAsync());
        b.Sagen("anna", "!frage Noch mal?");            // Pause je Nutzer
        b.Sagen("bob", "!frage Zwei?");
        Assert.Equal("@bob Zwei?", await b.ChatAsync());
        // carl would be the third question today and is dropped. Setting MaxFragenProTag to 0
        // removes the limit, so dora is answered.
        b.Sagen("carl", "!frage Drei?");                // Tagesgrenze
        b.S.MaxFragenProTag = 0;
        b.Sagen("dora", "!frage Vier?");
        Assert.Equal("@dora Vier?", await b.ChatAsync());
        // A 60 s pause for everyone, set right after dora's answer, blocks emil. Setting it back
        // to 0 lets frida through. Each expected chat line shows the dropped questions before it
        // produced nothing.
        b.S.CooldownGlobalSec = 60;
        b.Sagen("emil", "!frage Fünf?");                // Pause für alle
        b.S.CooldownGlobalSec = 0;
        b.Sagen("frida", "!frage Sechs?");
        Assert.Equal("@frida Sechs?", await b.ChatAsync());
    }

    [Fact]
    public async Task Not_Aus_und_Ausgeschaltet_schweigen()
    {
        using var b = new Buehne();
        using var sse = await b.EreignisseAsync();
        // Muting sends a stopp event. Neither the muted question nor the one asked while Enabled
        // is false may reach chat, so the next line must be the third question.
        b.Modul.SetMuted(true);
        await sse.WartenAsync("stopp");
        b.Sagen("anna", "!frage Stumm?");
        b.Modul.SetMuted(false);
        b.S.Enabled = false;
        b.Sagen("anna", "!frage Aus?");
        b.S.Enabled = true;
        b.Sagen("anna", "!frage Wieder da?");
        Assert.Equal("@anna Wieder da?", await b.ChatAsync());
    }

    [Fact]
    public async Task Stimmung_Verlauf_und_Spiel_gehen_an_die_KI()
    {
        // The history is limited to one line, so only carl's line, the one right before the
        // question, is sent.
        using var b = new Buehne(s => { s.StimmungAktiv = true; s.ChatVerlaufAktiv = true; s.ChatVerlaufAnzahl = 1; });
        KernDienste.Anmelden<IAktuellesSpiel>(new LaufendesSpiel("Tetris"));
        using var sse = await b.EreignisseAsync();
        b.Sagen("bob", "erste Zeile");
        b.Sagen("carl", "zweite <Zeile>");
        b.Sagen("anna", "!frage Freust du dich?");

        Assert.Equal("@anna Freust du dich?", await b.ChatAsync());
        // With mood on, the antwort event carries the state happy instead of talking.
        Assert.Equal("happy", (await sse.WartenAsync("antwort")).GetProperty("zustand").GetString());
        // LetzteAnfrage is the last request Buehne.Ki received. The game goes into the system
        // text, and the history with ‹ › in place of angle brackets goes into the first message.
        var anfrage = Buehne.Ki.LetzteAnfrage!;
        Assert.Contains("Gerade laeuft im Stream: Tetris", (string)anfrage["system"]!);
        var nachricht = (string)anfrage["messages"]![0]!["content"]!;
        Assert.Contains("[{\"name\":\"carl\",\"text\":\"zweite ‹Zeile›\"}]", nachricht);
        Assert.DoesNotContain("erste Zeile", nachricht);
    }

    [Fact]
    public async Task Raid_wird_ab_der_Zuschauerzahl_gekuerzt_angesagt()
    {
        using var b = new Buehne(s =>
        {
            s.RaidAktiv = true; s.RaidAbZuschauer = 5; s.RaidMaxZeichen = 20; s.RaidAusgabe = "chat";
            s.RaidVorlage = "Hallo {raider} mit {zuschauer} Leuten!";
        });
        using var sse = await b.EreignisseAsync();
        // RaidAbZuschauer 5 skips the raid with 4 viewers. The raid with 12 fills the template,
        // "Hallo carl mit 12 Leuten!", which is cut to RaidMaxZeichen 20 and gives "Hallo carl mit
        // 12 Le".
        StreamerBotService.Instance.RaidEmpfangen(new() { User = "klein", ViewerCount = 4 });
        StreamerBotService.Instance.RaidEmpfangen(new() { User = "carl", ViewerCount = 12 });
        Assert.Equal("Hallo carl mit 12 Le", await b.ChatAsync());

        // Vom Bildschirm: KI-Text, nur aufs Overlay.
        b.S.RaidKiText = true;
        b.S.RaidAusgabe = "beides";
        // With nurZeigen, even 3 viewers, below the threshold, are announced. The KI text goes
        // only to the overlay although RaidAusgabe is beides, it is also cut to 20 characters, and
        // the returned status quotes it.
        var status = await b.Modul.RaidAnsagenAsync(new() { User = "dora", ViewerCount = 3 }, nurZeigen: true);
        var text = (await sse.WartenAsync("antwort")).GetProperty("antwort").GetString()!;
        Assert.StartsWith("\"dora\" kommt gerade", text);
        Assert.Equal(20, text.Length);
        Assert.Contains(text, status);
        Assert.True(b.ChatLeer);
    }

    [Fact]
    public void Vorlesen_waehlt_Zeilen_aus_und_kuerzt_sie()
    {
        using var b = new Buehne(s =>
        {
            s.VorlesenAktiv = true; s.VorleseBots = ["nightbot"];
            s.VorlesenMinZeichen = 5; s.VorlesenMaxZeichen = 11; s.VorlesenCooldownSec = 60;
        });
        // Lines from MeinBot and from the listed bot are skipped. "hi" is shorter than 5 once the
        // emoji are removed. anna's second line is shortened to the 11 characters "Guten Abend".
        // bob falls inside the 60 s pause, and carl's question command is not read.
        b.Sagen("MeinBot", "Meine eigene Antwort");
        b.Sagen("nightbot", "Folgt dem Kanal!");
        b.Sagen("anna", "hi 👋🏽");
        b.Sagen("anna", "Guten🎉 Abend zusammen");
        b.Sagen("bob", "Noch eine Zeile");
        b.Sagen("carl", "!frage Wird das vorgelesen?");

        // Die Stimme ist aus: der Grund steht mit dem Text im Log, eine Zeile für die eine Ansage.
        var vorgelesen = b.Log.Split('\n').Where(z => z.Contains("Nicht vorgelesen")).ToList();
        Assert.Single(vorgelesen);
        Assert.EndsWith("(Stimme ist ausgeschaltet): anna sagt: Guten Abend", vorgelesen[0].TrimEnd());
    }

    [Fact]
    public async Task Stimme_schweigt_mit_Grund()
    {
        using var b = new Buehne(s =>
        {
            s.StimmeAktiv = true; s.ElevenKey = "k"; s.VoiceId = "v"; s.MaxStimmeZeichenProMonat = 100;
            // The stored month is the current one, and its count already equals the cap of 100, so
            // any text is refused. An older month no longer counts, and the voice reports ready.
            s.StimmeMonat = DateTime.Now.ToString("yyyy-MM"); s.StimmeZeichenMonat = 100;
        });
        Assert.Equal("Nicht vorgelesen: Zeichen-Grenze für diesen Monat erreicht.", await b.Modul.TestVorlesenAsync("Hallo"));
        b.S.StimmeMonat = "2000-01";
        Assert.True(b.S.StimmeBereit);

        // With the overlay off and the settings applied again, reading aloud is refused because no
        // overlay runs.
        b.S.OverlayAktiv = false;
        b.Modul.EinstellungenUebernommen(b.Port);
        Assert.Equal("Nicht vorgelesen: kein Overlay läuft.", await b.Modul.TestVorlesenAsync("Hallo"));
    }

    /// <summary>
    /// Each row breaks one precondition, and a key of only whitespace counts as missing. No row
    /// reaches the network.
    /// </summary>
    [Theory]
    [InlineData("", "k", "v", "kein Text")]
    [InlineData("Hallo", " ", "v", "kein ElevenLabs-Schlüssel hinterlegt")]
    [InlineData("Hallo", "k", "", "keine Stimme ausgewählt")]
    public async Task VoiceService_lehnt_vor_dem_Netz_ab(string text, string schluessel, string stimme, string grund)
    {
        var (mp3, warum) = await VoiceService.SprichMitGrundAsync(new() { ElevenKey = schluessel, VoiceId = stimme }, text);
        Assert.Null(mp3);
        Assert.Equal(grund, warum);
    }

    [Fact]
    public async Task Regiepult_antwortet_ueber_den_Hub()
    {
        using var b = new Buehne();
        var port = Buehne.FreierPort();
        // The control desk server runs on its own port and answers /api/sk requests through the
        // hub.
        using var pult = RegiepultServer.Starten(port, b.Hub);
        using var http = new HttpClient { BaseAddress = new($"http://localhost:{port}") };
        using var sse = await b.EreignisseAsync();
        async Task<JsonElement> Senden(string pfad, string rumpf, HttpStatusCode status = HttpStatusCode.OK)
        {
            var r = await http.PostAsync(pfad, new StringContent(rumpf, Encoding.UTF8, "application/json"));
            Assert.Equal(status, r.StatusCode);
            return JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;
        }

        var status = JsonDocument.Parse(await http.GetStringAsync("/api/sk/status")).RootElement;
        Assert.Equal("bereit", status.GetProperty("Zustand").GetString());
        // OverlayLive counts the event stream opened above.
        Assert.Equal(1, status.GetProperty("OverlayLive").GetInt32());

        // An empty body mutes and is saved to the settings file. A body with muted false unmutes.
        Assert.True((await Senden("/api/sk/mute", "")).GetProperty("Muted").GetBoolean());
        await sse.WartenAsync("stopp");
        Assert.True(SidekickSettings.Load().Muted);
        Assert.False((await Senden("/api/sk/mute", "{\"muted\":false}")).GetProperty("Muted").GetBoolean());

        await Senden("/api/sk/zustand", "{\"zustand\":\"love\"}");
        Assert.Equal("love", (await sse.WartenAsync("zustand")).GetProperty("zustand").GetString());
        // Unknown state names such as tanzen give 400. GET on a POST route and unknown paths give
        // 404.
        await Senden("/api/sk/zustand", "{\"zustand\":\"tanzen\"}", HttpStatusCode.BadRequest);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/api/sk/mute")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/anderes")).StatusCode);

        // Once the hub switches the module off, status reports an error field and commands answer
        // 503.
        b.Hub.SchalterSetzen(false);
        status = JsonDocument.Parse(await http.GetStringAsync("/api/sk/status")).RootElement;
        Assert.Equal("Sidekick-Modul nicht aktiv", status.GetProperty("Fehler").GetString());
        await Senden("/api/sk/mute", "", HttpStatusCode.ServiceUnavailable);
    }

    [Fact]
    public void Einstellungen_laden_und_alter_Schluessel_wandert_in_die_KI()
    {
        // Without a preset KI key, starting moves ApiKey into the KI store with origin "sidekick",
        // writes it to the KiZugaenge file and empties it in sk_config.json.
        using var b = new Buehne(s => s.ApiKey = "sk-alt", mitKiSchluessel: false);
        Assert.Equal("sk-alt", KiZugaenge.Werte.Schluessel("AnthropicSchluessel"));
        Assert.Equal("sidekick", KiZugaenge.Zugang().Herkunft);
        Assert.Contains("sk-alt", File.ReadAllText(KiZugaenge.Pfad));
        Assert.Equal("", SidekickSettings.Load().ApiKey);
        Assert.Equal("!frage", SidekickSettings.Load().Command);

        // A config that is not valid JSON makes Load fall back to defaults, and 8784 is the
        // default port the test expects.
        File.WriteAllText(Path.Combine(App.DatenOrdner, "sk_config.json"), "{ kaputt");
        Assert.Equal(8784, SidekickSettings.Load().OverlayPort);
    }

    [Fact]
    public void Start_mit_KI_Attrappe_behaelt_den_alten_Schluessel()
    {
        App.DatenOrdner = Directory.CreateTempSubdirectory("sk-test").FullName;
        File.WriteAllText(Path.Combine(App.DatenOrdner, "sk_config.json"), "{ \"ApiKey\": \"sk-alt\" }");
        // Creating the module reads this folder's config before any KI store exists.
        new SidekickModule();              // frisch aus diesem Ordner, wie ein Hub, der das Modul erst lädt
        KiZugaenge.Werte = new KiWerte();   // kein ki_anbieter.json
        // The assembly holding KiAttrappe is started with --ki-attrappe and gets "/ende" as
        // console input. Afterwards the old key must be found in the KI file.
        Console.SetIn(new StringReader("/ende"));
        typeof(KiAttrappe).Assembly.EntryPoint!.Invoke(null, [new[] { "--daten", App.DatenOrdner, "--ki-attrappe" }]);
        Assert.Contains("sk-alt", File.ReadAllText(KiZugaenge.Pfad));
    }
}
