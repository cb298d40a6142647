#if WINDOWS
using System.Windows;
#endif
using Streamlauncher.Services;
#if WINDOWS
using Streamlauncher.Modules.Sidekick.Views;
#endif

namespace Streamlauncher.Modules.Sidekick;

public sealed class SidekickExtension : IHubExtension
{
    private readonly SidekickRegiepult _regiepult = new();

    public string Schluessel => "sk";
    public string Name => "KI-Sidekick";
    public string WabenName => "HexSK";
    public string WabenBeschriftung => "SK";
    public string WabenUntertitel => "Sidekick";
    public string WabenSymbol => "🤖";
    public string FarbHex => "#57C8F5";
    public string WabenSchriftFarbe => "#0A0E1A";
    public int Reihenfolge => 40;
    public string Beschreibung =>
        "Beantwortet Zuschauerfragen mit der KI deiner Wahl, auf Wunsch mit Stimme. Je nach Anbieter kostet das etwas.";

    public bool IstAktiv => SidekickModule.Instance?.IsRunning == true;

    public void Starten()
    {
        if (SidekickModule.Instance is null) new SidekickModule().Start();
        else if (!SidekickModule.Instance.IsRunning) SidekickModule.Instance.Start();
    }

    public void Stoppen() => SidekickModule.Instance?.Stop();

    public IReadOnlyList<int> Ports
    {
        get
        {
            var port = SidekickModule.Instance?.Settings?.OverlayPort ?? 0;
            return port > 0 ? [port] : [];
        }
    }

    public IEnumerable<CommandInfo> Befehle() => [];

    public IEnumerable<string> BefehlsWorte() => BefehlsWorteAus(SidekickModule.Instance?.Settings);

    /// <summary>
    /// Das Befehlswort aus den Einstellungen, falls eines eingetragen ist.
    /// </summary>
    public static IEnumerable<string> BefehlsWorteAus(SidekickSettings? s)
    {
        if ((s?.Command ?? "").Trim() is { Length: > 0 } frage)
            return [frage];
        return [];
    }

#if WINDOWS
    public FrameworkElement AnsichtBauen(Action zurueck)
    {
        var view = new SidekickView();
        view.BackClicked += (_, _) => zurueck();
        return view;
    }
#endif

    public string? LokaleAvatarAdresse(string login) => null;

    public IReadOnlyList<ObsQuelle> ObsQuellen
    {
        get
        {
            var s = SidekickModule.Instance?.Settings;
            return [OverlayQuelle(s ?? SidekickSettings.Load(), s?.OverlayAktiv == true)];
        }
    }

    /// <summary>
    /// Die Sprechblasen-Quelle; vorab an oder aus, je nach dem, wie das Modul steht.
    /// </summary>
    public static ObsQuelle OverlayQuelle(SidekickSettings s, bool vorabAn) => new()
    {
        Name = "SidekickOverlay",
        Adresse = $"http://localhost:{s.OverlayPort}/",
        Breite = 1920, Hoehe = 1080, MitTon = true,
        Anzeige = "KI-Sidekick",
        Beschreibung = "Sprechblase und Stimme des Begleiters.",
        Symbol = "🤖",
        StandardAn = vorabAn,
    };

    public IRegiepultTeil? Regiepult => _regiepult;
    public bool RegiepultLaeuft => SidekickModule.Instance is { IsRunning: true } m && m.Settings.Enabled;

    public void SchalterSetzen(bool an)
    {
        var m = SidekickModule.Instance;
        if (an)
        {
            if (m is null) { m = new SidekickModule(); m.Start(); }
            else if (!m.IsRunning) { m.Settings.Enabled = true; VersuchSpeichern(m.Settings); m.Start(); }
            if (!m.Settings.Enabled) { m.Settings.Enabled = true; VersuchSpeichern(m.Settings); }
        }
        else if (m is { IsRunning: true })
        {
            m.Settings.Enabled = false;
            VersuchSpeichern(m.Settings);
            m.Stop();
        }
    }

    private static void VersuchSpeichern(SidekickSettings s) { try { s.Save(); } catch { } }

    public IReadOnlyList<string> ProtokollQuellen { get; } = [];

    public IReadOnlyList<ModulDatei> DatenDateien { get; } =
    [
        // Die Schlüssel liegen mit in der Datei und sind als geheim markiert.
        new() { Name = "sk_config.json", Anzeige = "KI-Sidekick Einstellungen",
            GeheimSchluessel = ["ApiKey", "ElevenKey"] },
    ];
}
