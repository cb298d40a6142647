using Newtonsoft.Json;

namespace Streamlauncher.Modules.Sidekick;

/// <summary>
/// Einstellungen des Sidekicks, gespeichert als sk_config.json im Datenordner der App.
/// </summary>
public class SidekickSettings
{
    // ── KI & Persönlichkeit ───────────────────────────────────────────────
    public string Name { get; set; } = "Sidekick";
    public string Persoenlichkeit { get; set; } =
        "Du bist der freundliche, etwas freche Begleiter im Twitch-Stream von {streamer}. Du antwortest kurz und locker.";
    /// <summary>Eigenes Modell; leer = das Modell des KI-Anbieters.</summary>
    public string Model { get; set; } = "";
    /// <summary>Alter Claude-Schlüssel; wandert beim Start in den Schlüsselspeicher der KI.</summary>
    public string ApiKey { get; set; } = "";
    public bool StimmungAktiv { get; set; }
    public bool ChatVerlaufAktiv { get; set; }
    public int ChatVerlaufAnzahl { get; set; } = 12;
    public bool SpielMitgeben { get; set; } = true;

    // ── Auslöser & Grenzen ────────────────────────────────────────────────
    public bool Enabled { get; set; }
    /// <summary>Not-Aus: der Sidekick schweigt.</summary>
    public bool Muted { get; set; }
    public string RewardTitle { get; set; } = "";
    public int RewardKosten { get; set; } = 500;
    public string Command { get; set; } = "";
    public int CooldownUserSec { get; set; } = 60;
    public int CooldownGlobalSec { get; set; } = 5;
    /// <summary>0 = unbegrenzt.</summary>
    public int MaxFragenProTag { get; set; } = 200;
    public int MaxAntwortZeichen { get; set; } = 300;
    public List<string> Sperrwoerter { get; set; } = [];
    public List<string> GesperrteNutzer { get; set; } = [];
    /// <summary>Zähler der beantworteten Fragen, gilt für den Tag in HeuteDatum.</summary>
    public string HeuteDatum { get; set; } = "";
    public int HeuteFragen { get; set; }
    public bool WebseiteHinweis { get; set; }

    // ── Chat ──────────────────────────────────────────────────────────────
    public bool ChatAntwort { get; set; } = true;
    /// <summary>Platzhalter: {user}, {antwort}, {name}.</summary>
    public string ChatVorlage { get; set; } = "@{user} {antwort}";

    // ── Stimme ────────────────────────────────────────────────────────────
    public bool StimmeAktiv { get; set; }
    public string ElevenKey { get; set; } = "";
    public string VoiceId { get; set; } = "";
    public string VoiceName { get; set; } = "";
    public string VoiceModel { get; set; } = "";
    public double Stability { get; set; } = 0.5;
    public double Similarity { get; set; } = 0.75;
    public double StimmeLautstaerke { get; set; } = 1.0;
    public string TonAusgabe { get; set; } = "auto";
    /// <summary>0 = unbegrenzt.</summary>
    public int MaxStimmeZeichenProMonat { get; set; } = 10000;
    /// <summary>Zähler der gesprochenen Zeichen, gilt für den Monat in StimmeMonat.</summary>
    public string StimmeMonat { get; set; } = "";
    public int StimmeZeichenMonat { get; set; }

    // ── Vorlesen ──────────────────────────────────────────────────────────
    public bool VorlesenAktiv { get; set; }
    public int VorlesenCooldownSec { get; set; } = 45;
    public int VorlesenMinZeichen { get; set; } = 8;
    public int VorlesenMaxZeichen { get; set; } = 160;
    public bool VorlesenMitName { get; set; } = true;
    public bool VorleseEmoji { get; set; }
    public List<string> VorleseBots { get; set; } = [];

    // ── Raid ──────────────────────────────────────────────────────────────
    public bool RaidAktiv { get; set; }
    public bool RaidKiText { get; set; }
    public string RaidAusgabe { get; set; } = "beides";
    /// <summary>Platzhalter: {raider}, {zuschauer}.</summary>
    public string RaidVorlage { get; set; } = "Willkommen, {raider}, und eure {zuschauer} Leute! Schön, dass ihr da seid!";
    public int RaidMaxZeichen { get; set; } = 200;
    public int RaidAbZuschauer { get; set; } = 1;

    // ── Overlay ───────────────────────────────────────────────────────────
    public bool OverlayAktiv { get; set; }
    public int OverlayPort { get; set; } = 8784;
    public string OverlayFarbe { get; set; } = "#57C8F5";
    public string OverlayPosition { get; set; } = "bottom-right";
    public int OverlaySekunden { get; set; } = 12;
    public bool ZeigeFrage { get; set; } = true;
    public string AvatarPfad { get; set; } = "";
    public string ZustandsOrdner { get; set; } = "";
    public bool AvatarImmer { get; set; }
    public string Spiegeln { get; set; } = "auto";
    public int FigurHoehe { get; set; } = 220;
    public int AbstandX { get; set; } = 32;
    public int AbstandY { get; set; } = 32;

    // ── Abgeleitet, nicht in der Datei ────────────────────────────────────
    [JsonIgnore] public bool KiBereit => ClaudeService.Zugang(this).Bereit;

    /// <summary>Warum die Stimme nicht spräche; "" wenn sie spricht.</summary>
    [JsonIgnore]
    public string StimmeFehlt =>
        !StimmeAktiv ? "Stimme ist ausgeschaltet"
        : string.IsNullOrWhiteSpace(ElevenKey) ? "kein ElevenLabs-Schlüssel hinterlegt"
        : string.IsNullOrWhiteSpace(VoiceId) ? "keine Stimme ausgewählt"
        : MaxStimmeZeichenProMonat > 0 && StimmeMonat == DateTime.Now.ToString("yyyy-MM")
          && StimmeZeichenMonat >= MaxStimmeZeichenProMonat ? "Zeichen-Grenze für diesen Monat erreicht"
        : "";

    [JsonIgnore] public bool StimmeBereit => StimmeFehlt.Length == 0;

    // ── Auswahllisten ─────────────────────────────────────────────────────
    /// <summary>Die acht Ausdrücke der Figur, je eine PNG-Datei im Zustandsordner.</summary>
    public static readonly string[] Zustaende =
        ["idle", "listening", "thinking", "talking", "happy", "love", "confused", "sleeping"];

    public static readonly string[] Lagen = ["bottom-right", "bottom-left", "top-right", "top-left"];

    /// <summary>"auto" spiegelt die Figur auf der linken Seite, damit sie zur Bildmitte schaut.</summary>
    public static readonly string[] Spiegelungen = ["auto", "immer", "nie"];

    public static readonly string[] RaidWege = ["chat", "overlay", "beides"];

    /// <summary>"auto": Stimme nur, wenn eine Browserquelle verbunden ist; "overlay": immer.
    /// Der Ton läuft nur über das Overlay.</summary>
    public static readonly string[] TonWege = ["auto", "overlay"];

    /// <summary>Mitgelieferte Zustandsbilder neben der App.</summary>
    public static string StandardZustandsOrdner => Path.Combine(AppContext.BaseDirectory, "Sidekick", "Zustaende");

    /// <summary>Der eigene Ordner, wenn es ihn gibt, sonst der mitgelieferte, sonst "".</summary>
    public static (string ordner, bool vomNutzer) ZustandsOrdnerAufloesen(string? eingabe)
    {
        var eigener = (eingabe ?? "").Trim();
        if (eigener.Length > 0 && Directory.Exists(eigener)) return (eigener, true);
        return Directory.Exists(StandardZustandsOrdner) ? (StandardZustandsOrdner, false) : ("", false);
    }

    // ── Datei ─────────────────────────────────────────────────────────────
    private static readonly object Sperre = new();
    private static string Pfad => Path.Combine(App.DatenOrdner, "sk_config.json");

    /// <summary>Fehlt die Datei oder ist sie kaputt, gelten die Vorgaben.</summary>
    public static SidekickSettings Load()
    {
        try
        {
            if (File.Exists(Pfad))
                return JsonConvert.DeserializeObject<SidekickSettings>(File.ReadAllText(Pfad)) ?? new();
        }
        catch (JsonException) { }
        return new();
    }

    public void Save()
    {
        lock (Sperre)
        {
            Directory.CreateDirectory(App.DatenOrdner);
            File.WriteAllText(Pfad, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
