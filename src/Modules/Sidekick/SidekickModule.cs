/*
 * Turns Twitch chat lines, channel-point redemptions and Streamer.bot raids into AI answers, chat
 * posts, overlay pictures and synthesized speech. Start hooks three event handlers and Stop
 * unhooks them; each handler filters its input and starts a task that is not awaited. Questions
 * pass block lists, a global and a per-user cooldown and a daily cap under _sperre before the AI
 * is asked, and the filtered answer goes to chat and through AufsOverlayAsync, which gets audio
 * from TonAsync. Other chat lines fill a bounded history and may be read aloud. The daily and
 * monthly counters live in Settings and are written to disk by Save.
 */
using System.Text.RegularExpressions;
using Streamlauncher.Services;

namespace Streamlauncher.Modules.Sidekick;

/// <summary>
/// Der Sidekick: nimmt Fragen aus dem Chat (Befehl) und aus Kanalpunkten an, lässt die KI
/// antworten und gibt die Antwort in den Chat, aufs Overlay und an die Stimme. Dazu kündigt
/// er Raids an und liest den Chat vor.
/// </summary>
public sealed class SidekickModule
{
    /// <summary>
    /// Points at the most recently constructed instance, since the constructor overwrites it.
    /// </summary>
    public static SidekickModule? Instance { get; private set; }

    /// <summary>
    /// Loaded once at construction; every handler reads this same object, so edits to it take
    /// effect on the next event without a restart.
    /// </summary>
    public SidekickSettings Settings { get; } = SidekickSettings.Load();
    public SKOverlayServer OverlaySrv { get; } = new();
    public bool IsRunning { get; private set; }

    // So viele Chatzeilen hält der Verlauf höchstens (die Ansicht erlaubt bis zu 40).
    private const int VerlaufGrenze = 40;
    /// <summary>
    /// Holds the newest chat lines, locked on itself rather than on _sperre.
    /// </summary>
    private readonly Queue<(string Name, string Text)> _verlauf = new();
    /// <summary>
    /// UTC time of each login's last accepted question; entries are never removed.
    /// </summary>
    private readonly Dictionary<string, DateTime> _letzteFrageVon = new();
    /// <summary>
    /// MinValue lets the first question pass any global cooldown.
    /// </summary>
    private DateTime _letzteFrage = DateTime.MinValue;
    private DateTime _letztesVorlesen = DateTime.MinValue;
    /// <summary>
    /// Guards the cooldown timestamps and the day and month counters kept in Settings.
    /// </summary>
    private readonly object _sperre = new();

    // Emojis, samt Verbindern und Varianten-Wählern.
    private static readonly Regex Emojis = new(@"[\p{So}\p{Cs}\u200D\uFE0F]+");

    public SidekickModule() => Instance = this;

    public void Start()
    {
        if (IsRunning) return;
        // Saves only when an old key was actually moved.
        if (ClaudeService.AltenSchluesselUebernehmen(Settings)) Settings.Save();
        // The IsRunning guard keeps these handlers from being added twice, which would answer each
        // event twice.
        TwitchService.Instance.ChatMessageReceived += ChatEmpfangen;
        TwitchService.Instance.RewardRedeemed += EinloesungEmpfangen;
        StreamerBotService.Instance.RaidReceived += RaidEmpfangen;
        // A busy port is only logged inside OverlayStarten, so the module still counts as running
        // without an overlay.
        if (Settings.OverlayAktiv) OverlayStarten();
        IsRunning = true;
        AppStatus.Instance.AddActivity("Sidekick", "Sidekick gestartet.", "Hex.SK");
    }

    public void Stop()
    {
        if (!IsRunning) return;
        TwitchService.Instance.ChatMessageReceived -= ChatEmpfangen;
        TwitchService.Instance.RewardRedeemed -= EinloesungEmpfangen;
        StreamerBotService.Instance.RaidReceived -= RaidEmpfangen;
        OverlaySrv.Stop();
        IsRunning = false;
        AppStatus.Instance.AddActivity("Sidekick", "Sidekick gestoppt.", "App.TextDim");
    }

    // ── Overlay ───────────────────────────────────────────────────────────

    /// <summary>Überträgt die Anzeige-Einstellungen auf den Overlay-Server und schickt sie hinterher.</summary>
    public void OverlayStilNachziehen()
    {
        var s = Settings;
        OverlaySrv.Farbe = s.OverlayFarbe;
        OverlaySrv.Position = s.OverlayPosition;
        OverlaySrv.SkName = s.Name;
        OverlaySrv.AvatarPfad = s.AvatarPfad;
        // Takes just the folder; it is "" when neither the custom nor the bundled folder exists.
        OverlaySrv.BilderOrdner = SidekickSettings.ZustandsOrdnerAufloesen(s.ZustandsOrdner).ordner;
        OverlaySrv.FigurHoehe = s.FigurHoehe;
        OverlaySrv.AbstandX = s.AbstandX;
        OverlaySrv.AbstandY = s.AbstandY;
        OverlaySrv.Spiegeln = s.Spiegeln;
        OverlaySrv.AvatarImmer = s.AvatarImmer;
        // A stopped server gets these values when OverlayStarten runs next.
        if (OverlaySrv.IsRunning) OverlaySrv.TriggerStil();
    }

    public void OverlayStarten()
    {
        OverlayStilNachziehen();
        try { OverlaySrv.Start(Settings.OverlayPort); }
        catch (Exception ex)
        {
            AppStatus.Instance.AddActivity("SK-Overlay",
                $"Port {Settings.OverlayPort} ist nicht frei — Overlay nicht gestartet ({ex.Message}).", "App.Warning");
        }
    }

    /// <summary>Nach dem Speichern: Port gewechselt → neu starten, Overlay aus → stoppen,
    /// an → starten, sonst nur den Stil nachziehen.</summary>
    public void EinstellungenUebernommen(int alterPort)
    {
        // While the module is stopped, new settings apply at the next Start.
        if (!IsRunning) return;
        // A changed port needs a restart: with old port 8784 and new 8785 the server stops here,
        // is no longer running, and OverlayStarten opens 8785 below.
        if (OverlaySrv.IsRunning && (!Settings.OverlayAktiv || alterPort != Settings.OverlayPort)) OverlaySrv.Stop();
        if (!Settings.OverlayAktiv) return;
        if (OverlaySrv.IsRunning) OverlayStilNachziehen();
        else OverlayStarten();
    }

    public void SetMuted(bool muted)
    {
        Settings.Muted = muted;
        Settings.Save();
        // Muting cuts off current output; unmuting sends nothing.
        if (muted) OverlaySrv.TriggerStopp();
    }

    public void ZeigeZustand(string zustand) => OverlaySrv.TriggerZustand(zustand);

    /// <summary>
    /// Maps the AI's mood word to a figure state; any other word, including "", shows "talking".
    /// </summary>
    private static string ZustandFuer(string stimmung) => stimmung switch
    {
        "froh" => "happy",
        "lieb" => "love",
        "ratlos" => "confused",
        _ => "talking"
    };

    // ── Eingang ───────────────────────────────────────────────────────────

    private void ChatEmpfangen(TwitchChatMessage nachricht)
    {
        var text = nachricht.Message.Trim();
        var befehl = Settings.Command.Trim();
        // With command "!sk", "!SK hallo" and "!sk" match but "!sketch" does not; an empty command
        // turns chat questions off.
        var istFrage = befehl.Length > 0 && (text.Equals(befehl, StringComparison.OrdinalIgnoreCase)
                                             || text.StartsWith(befehl + " ", StringComparison.OrdinalIgnoreCase));
        // Der Verlauf vor dieser Zeile — nur für eine Frage gebraucht.
        var verlauf = istFrage ? Verlauf() : null;
        lock (_verlauf)
        {
            _verlauf.Enqueue((nachricht.User, text));
            // Keeps at most 40 lines, so a ChatVerlaufAnzahl above 40 still yields at most 40.
            if (_verlauf.Count > VerlaufGrenze) _verlauf.Dequeue();
        }

        if (istFrage)
            _ = BeantwortenAsync(nachricht.User, text[befehl.Length..].Trim(), verlauf);
        else
            _ = VorlesenAsync(nachricht.User, text);
    }

    private void EinloesungEmpfangen(TwitchRedemption einloesung)
    {
        var titel = Settings.RewardTitle.Trim();
        // Titles match after trimming and case-insensitively; an empty setting disables
        // redemptions.
        if (titel.Length > 0 && string.Equals(einloesung.RewardTitle.Trim(), titel, StringComparison.OrdinalIgnoreCase))
            _ = BeantwortenAsync(einloesung.User, einloesung.UserInput.Trim(), Verlauf());
    }

    private void RaidEmpfangen(SbRaidEvent ev)
    {
        var s = Settings;
        if (s.Enabled && !s.Muted && s.RaidAktiv && ev.ViewerCount >= s.RaidAbZuschauer)
            _ = RaidAnsagenAsync(ev);
    }

    /// <summary>Die letzten Chatzeilen für die KI, wenn der Verlauf mitgehen soll.</summary>
    private List<(string Name, string Text)>? Verlauf()
    {
        if (!Settings.ChatVerlaufAktiv) return null;
        // Asking for more lines than are stored returns all of them.
        lock (_verlauf) return _verlauf.TakeLast(Settings.ChatVerlaufAnzahl).ToList();
    }

    // ── Antworten ─────────────────────────────────────────────────────────

    private async Task BeantwortenAsync(string nutzer, string frage, List<(string Name, string Text)>? verlauf)
    {
        var s = Settings;
        if (!s.Enabled || s.Muted || frage.Length == 0) return;
        // Normalizes "@Name " to "name" so cooldowns and the block list match regardless of form.
        var login = nutzer.Trim().TrimStart('@').ToLowerInvariant();
        if (s.GesperrteNutzer.Contains(login, StringComparer.OrdinalIgnoreCase)) return;
        // Empty entries are skipped because every question contains "".
        if (s.Sperrwoerter.Any(w => w.Length > 0 && frage.Contains(w, StringComparison.OrdinalIgnoreCase))) return;

        lock (_sperre)
        {
            var jetzt = DateTime.UtcNow;
            // With CooldownGlobalSec 5, a question 3 seconds after the last accepted one is
            // dropped.
            if (jetzt - _letzteFrage < TimeSpan.FromSeconds(s.CooldownGlobalSec)) return;
            if (_letzteFrageVon.TryGetValue(login, out var zuletzt)
                && jetzt - zuletzt < TimeSpan.FromSeconds(s.CooldownUserSec)) return;
            // Uses the local date; the first question of a new day resets the counter.
            var heute = DateTime.Now.ToString("yyyy-MM-dd");
            if (s.HeuteDatum != heute) { s.HeuteDatum = heute; s.HeuteFragen = 0; }
            if (s.MaxFragenProTag > 0 && s.HeuteFragen >= s.MaxFragenProTag) return;
            // Cooldowns start here, before the AI call, so a failed or filtered answer still
            // blocks the asker.
            _letzteFrage = _letzteFrageVon[login] = jetzt;
        }

        OverlaySrv.TriggerZustand("listening");
        var (antwort, grund) = await ClaudeService.FrageMitGrundAsync(s, nutzer, frage, verlauf);
        // Runs the filter on "" when there is no answer; the log line below picks whichever reason
        // applies.
        var (text, filterGrund) = AusgabeFilter.Pruefen(antwort?.Text ?? "");
        if (antwort is null || filterGrund is not null)
        {
            FileLog.Write("Sidekick", $"Frage von {nutzer} nicht beantwortet: {(antwort is null ? grund : filterGrund)}");
            OverlaySrv.TriggerZustand("idle");
            return;
        }

        // Only delivered answers count toward MaxFragenProTag.
        lock (_sperre) s.HeuteFragen++;
        if (s.ChatAntwort)
            await TwitchService.Instance.SendChatMessageAsync(s.ChatVorlage
                .Replace("{user}", nutzer).Replace("{antwort}", text).Replace("{name}", s.Name));
        await AufsOverlayAsync(nutzer, frage, text, antwort.Stimmung);
        // Persists the incremented daily counter.
        s.Save();
    }

    /// <summary>Antwort aufs Overlay, mit Stimme, wo sie darf. Liefert, warum ohne Stimme ("" = mit).</summary>
    private async Task<string> AufsOverlayAsync(string frager, string frage, string antwort, string stimmung)
    {
        var s = Settings;
        var (ton, grund) = await TonAsync(antwort);
        OverlaySrv.TriggerAntwort(frager, frage, antwort, s.ZeigeFrage, ton, s.StimmeLautstaerke,
            s.OverlaySekunden, ZustandFuer(stimmung));
        // "" means the answer went out with voice.
        return grund;
    }

    /// <summary>Spricht den Text und legt ihn im Overlay ab: die Ton-Adresse, oder "" und der Grund.</summary>
    private async Task<(string Ton, string Grund)> TonAsync(string text)
    {
        var s = Settings;
        // Checks run in order and the first failing reason is returned.
        if (!OverlaySrv.IsRunning) return ("", "kein Overlay läuft");
        if (s.StimmeFehlt is { Length: > 0 } fehlt) return ("", fehlt);
        // In "auto" mode with no connected browser source, synthesis is skipped, so no characters
        // are used up.
        if (s.TonAusgabe != "overlay" && OverlaySrv.LiveClientCount == 0) return ("", "keine Browserquelle verbunden");
        var (mp3, grund) = await VoiceService.SprichMitGrundAsync(s, text);
        if (mp3 is null) return ("", grund);

        var monat = DateTime.Now.ToString("yyyy-MM");
        lock (_sperre)
        {
            if (s.StimmeMonat != monat) { s.StimmeMonat = monat; s.StimmeZeichenMonat = 0; }
            // Adds the trimmed length of the spoken text; StimmeFehlt compares this total with the
            // monthly limit before the next request.
            s.StimmeZeichenMonat += text.Trim().Length;
        }
        s.Save();
        // Returns the address under which the overlay serves the stored audio.
        return (OverlaySrv.LegeTonAb(mp3), "");
    }

    public async Task<string> ProbeOverlayAsync(string frage, string antwort, string stimmung)
    {
        if (!OverlaySrv.IsRunning) return "Overlay-Server läuft nicht — erst einschalten und speichern.";
        var grund = await AufsOverlayAsync("Testfrage", frage, antwort, stimmung);
        return $"An {OverlaySrv.LiveClientCount} Browserquelle(n) gesendet, "
               + (grund.Length == 0 ? "mit Stimme." : $"ohne Stimme: {grund}.");
    }

    // ── Vorlesen ──────────────────────────────────────────────────────────

    public async Task<string> TestVorlesenAsync(string text)
    {
        // Unlike VorlesenAsync, this ignores VorlesenAktiv, mute and the read-aloud cooldown.
        var (ton, grund) = await TonAsync(text);
        if (ton.Length == 0) return $"Nicht vorgelesen: {grund}.";
        OverlaySrv.TriggerVorlesen(ton, Settings.StimmeLautstaerke);
        return $"✓ Vorgelesen ({text.Trim().Length} Zeichen).";
    }

    private async Task VorlesenAsync(string nutzer, string text)
    {
        var s = Settings;
        if (!s.VorlesenAktiv || !s.Enabled || s.Muted) return;
        var login = nutzer.ToLowerInvariant();
        // Skips the bot's own login and any listed bots, compared case-insensitively.
        if (login == (App.Settings?.BotLogin ?? "").Trim().ToLowerInvariant()
            || s.VorleseBots.Contains(login, StringComparer.OrdinalIgnoreCase)) return;
        // Strips emoji, surrogate halves, zero-width joiners and variation selectors.
        if (!s.VorleseEmoji) text = Emojis.Replace(text, "").Trim();
        // Length is measured after stripping: "hi 😀😀" becomes "hi", 2 characters, below the
        // default 8.
        if (text.Length < s.VorlesenMinZeichen) return;
        if (text.Length > s.VorlesenMaxZeichen) text = text[..s.VorlesenMaxZeichen];

        lock (_sperre)
        {
            var jetzt = DateTime.UtcNow;
            if (jetzt - _letztesVorlesen < TimeSpan.FromSeconds(s.VorlesenCooldownSec)) return;
            // Set before synthesis, so a line that ends up silent still starts the cooldown.
            _letztesVorlesen = jetzt;
        }

        // The name prefix comes after truncation, so the spoken text can be longer than
        // VorlesenMaxZeichen.
        if (s.VorlesenMitName) text = $"{nutzer} sagt: {text}";
        var (ton, grund) = await TonAsync(text);
        if (ton.Length > 0) OverlaySrv.TriggerVorlesen(ton, s.StimmeLautstaerke);
        else FileLog.Write("Sidekick", $"Nicht vorgelesen ({grund}): {text}");
    }

    // ── Raid ──────────────────────────────────────────────────────────────

    /// <summary>Kündigt den Raid an: Vorlage oder KI-Text, gefiltert und gekürzt, über den
    /// eingestellten Weg. nurZeigen schreibt nichts in den Chat.</summary>
    public async Task<string> RaidAnsagenAsync(SbRaidEvent ev, bool nurZeigen = false)
    {
        var s = Settings;
        // The template text stays unless the AI returns a non-empty text.
        var text = s.RaidVorlage.Replace("{raider}", ev.User).Replace("{zuschauer}", ev.ViewerCount.ToString());
        if (s.RaidKiText)
        {
            // AlsJson wraps the raider name as a JSON string inside the prompt.
            var auftrag = $"{ClaudeService.AlsJson(ev.User)} kommt gerade mit einem Raid und {ev.ViewerCount} " +
                          "Zuschauern in den Stream. Begrüße sie in einem kurzen, herzlichen Satz.";
            if ((await ClaudeService.FrageAsync(s, ev.User, "", null, auftrag))?.Text is { Length: > 0 } kiText)
                text = kiText;
        }

        var (ansage, grund) = AusgabeFilter.Pruefen(text);
        if (grund is not null)
        {
            FileLog.Write("Sidekick", $"Raid-Ansage für {ev.User} verworfen: {grund}");
            return $"Raid-Ansage verworfen: {grund}.";
        }
        // Truncates only after the filter has accepted the text.
        if (ansage.Length > s.RaidMaxZeichen) ansage = ansage[..s.RaidMaxZeichen];

        // "chat" and "beides" post to chat unless nurZeigen is set; "overlay" and "beides" show on
        // the overlay even when nurZeigen is set.
        if (s.RaidAusgabe != "overlay" && !nurZeigen) await TwitchService.Instance.SendChatMessageAsync(ansage);
        if (s.RaidAusgabe != "chat") await AufsOverlayAsync(ev.User, "", ansage, "froh");
        return $"✓ Raid-Ansage: {ansage}";
    }
}
