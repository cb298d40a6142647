/*
 * Settings page for the sidekick. On each load, Fuellen copies the current SidekickSettings into
 * the controls. OnSaveClick reads them back, parses and clamps the numbers, saves, tells the
 * module and refreshes every status text. While the view is loaded it listens to
 * KiZugaenge.Geaendert, so the AI status follows provider changes made elsewhere. The _laedt flag
 * keeps change handlers quiet during the fill pass, and _groesseWirdGesetzt stops the size step
 * and the height box from feeding back into each other. The test buttons copy unsaved form values
 * into the live settings object and call SidekickModule for answer, voice, raid and overlay
 * probes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Streamlauncher.Services.KI;

namespace Streamlauncher.Modules.Sidekick.Views;

public partial class SidekickView : UserControl
{
    /// <summary>
    /// Raised only by OnBackClick; the host decides where to go.
    /// </summary>
    public event EventHandler? BackClicked;

    /// <summary>
    /// Comes from the running module when there is one, otherwise from SidekickSettings.Load().
    /// Methods read it once into a local, so one pass works on one object.
    /// </summary>
    private SidekickSettings S => SidekickModule.Instance?.Settings ?? SidekickSettings.Load();

    public SidekickView()
    {
        InitializeComponent();

        // Subscribing on Loaded and unsubscribing on Unloaded ties the static event to the view's
        // visible lifetime. Fuellen runs on every load, so showing the view again reloads the
        // current settings.
        Loaded += (_, _) => { KiZugaenge.Geaendert += KiGeaendert; Fuellen(); };
        Unloaded += (_, _) => KiZugaenge.Geaendert -= KiGeaendert;
    }

    private void KiGeaendert()
    {
        // The event may be raised off the UI thread. In that case the handler posts itself to the
        // dispatcher and returns, so the control updates below only run on the UI thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(KiGeaendert); return; }
        KiZeigen();
        KopfAktualisieren();
    }

    // Letzte Probefrage und -antwort, für die Probe aufs Overlay.
    private string _letzteFrage = "";
    private string _letzteAntwort = "";
    /// <summary>
    /// Default mood until OnProbeClick stores the mood of a real answer.
    /// </summary>
    private string _letzteStimmung = "neutral";

    // ── Anzeigen ──────────────────────────────────────────────────────────
    private bool _laedt;
    /// <summary>
    /// Re-entry guard between the size combo and the height box. It is set while one of them writes
    /// into the other, so the change event raised on the other side returns at once instead of
    /// bouncing back.
    /// </summary>
    private bool _groesseWirdGesetzt;

    private void Fuellen()
    {
        // Set first so the change handlers ignore the values written here. Without it, setting
        // TglMute would call SetMuted, and writing TxtModel or TxtFigurHoehe would trigger
        // refreshes. It is cleared at the end of the method.
        _laedt = true;
        var s = S;
        TxtName.Text = s.Name;
        TxtPersona.Text = s.Persoenlichkeit;
        TxtModel.Text = s.Model;
        TxtReward.Text = s.RewardTitle;
        TxtCommand.Text = s.Command;
        TxtCdUser.Text = s.CooldownUserSec.ToString();
        TxtCdGlobal.Text = s.CooldownGlobalSec.ToString();
        TxtMaxTag.Text = s.MaxFragenProTag.ToString();
        TxtMaxZeichen.Text = s.MaxAntwortZeichen.ToString();
        // Lists show one entry per line; Zeilen splits them back when saving.
        TxtSperrwoerter.Text = string.Join(Environment.NewLine, s.Sperrwoerter);
        TxtGesperrte.Text = string.Join(Environment.NewLine, s.GesperrteNutzer);
        ChkChat.IsChecked = s.ChatAntwort;
        TxtVorlage.Text = s.ChatVorlage;
        ChkEnabled.IsChecked = s.Enabled;
        TglMute.IsChecked = s.Muted;

        ChkStimme.IsChecked = s.StimmeAktiv;
        SldStability.Value = s.Stability;
        SldLautstaerke.Value = s.StimmeLautstaerke;
        TxtMaxStimmeMonat.Text = s.MaxStimmeZeichenProMonat.ToString();
        // ItemsSource is set before SelectedValue. If the stored value selects nothing,
        // SelectedIndex stays -1 and "auto" is chosen instead. The raid and mirror combos below
        // follow the same pattern.
        CmbTonWeg.ItemsSource = SidekickSettings.TonWege;
        CmbTonWeg.SelectedValue = s.TonAusgabe;
        if (CmbTonWeg.SelectedIndex < 0) CmbTonWeg.SelectedValue = "auto";
        ChkVorlesen.IsChecked = s.VorlesenAktiv;
        TxtVorlesenCd.Text = s.VorlesenCooldownSec.ToString();
        TxtVorlesenMin.Text = s.VorlesenMinZeichen.ToString();
        TxtVorlesenMax.Text = s.VorlesenMaxZeichen.ToString();
        ChkVorlesenName.IsChecked = s.VorlesenMitName;
        TxtVorleseBots.Text = string.Join(Environment.NewLine, s.VorleseBots);
        // The probe text is fixed and reset on every fill; it is not a setting.
        TxtVorleseProbe.Text = "Hallo, hier ist meine Stimme.";
        ChkVorleseEmoji.IsChecked = s.VorleseEmoji;

        ChkVerlauf.IsChecked = s.ChatVerlaufAktiv;
        TxtVerlaufAnzahl.Text = s.ChatVerlaufAnzahl.ToString();

        ChkRaidKi.IsChecked = s.RaidKiText;
        ChkRaid.IsChecked = s.RaidAktiv;
        CmbRaidWeg.ItemsSource = SidekickSettings.RaidWege;
        CmbRaidWeg.SelectedValue = s.RaidAusgabe;
        if (CmbRaidWeg.SelectedIndex < 0) CmbRaidWeg.SelectedValue = "beides";
        TxtRaidVorlage.Text = s.RaidVorlage;
        TxtRaidMax.Text = s.RaidMaxZeichen.ToString();
        TxtRaidAb.Text = s.RaidAbZuschauer.ToString();
        // Updates the numbers next to the sliders once their values are set.
        ReglerAnzeigen();

        // The voice list is not loaded here. The combo gets one entry built from the stored id, so
        // the saved voice stays selected and OnSaveClick writes it back unchanged. The name falls
        // back to the id when it is empty.
        if (!string.IsNullOrWhiteSpace(s.VoiceId))
        {
            CmbStimmen.ItemsSource = new List<VoiceInfo> { new() { Id = s.VoiceId, Name = s.VoiceName.Length > 0 ? s.VoiceName : s.VoiceId } };
            CmbStimmen.SelectedIndex = 0;
        }

        ChkOverlay.IsChecked = s.OverlayAktiv;
        TxtOverlayPort.Text = s.OverlayPort.ToString();
        TxtFarbe.Text = s.OverlayFarbe;
        TxtAvatar.Text = s.AvatarPfad;
        TxtOverlaySek.Text = s.OverlaySekunden.ToString();
        ChkZeigeFrage.IsChecked = s.ZeigeFrage;
        PositionWaehlen(s.OverlayPosition);
        TxtZustandsOrdner.Text = s.ZustandsOrdner;
        ChkAvatarImmer.IsChecked = s.AvatarImmer;
        ChkStimmung.IsChecked = s.StimmungAktiv;
        CmbSpiegeln.ItemsSource = SidekickSettings.Spiegelungen;
        CmbSpiegeln.SelectedValue = s.Spiegeln;
        if (CmbSpiegeln.SelectedIndex < 0) CmbSpiegeln.SelectedValue = "auto";
        TxtFigurHoehe.Text = s.FigurHoehe.ToString();
        // Writing TxtFigurHoehe just above raises OnHoeheGetippt, which returns because _laedt is
        // true. So the size step is chosen explicitly here.
        StufeAusHoehe(s.FigurHoehe);
        TxtAbstandX.Text = s.AbstandX.ToString();
        TxtAbstandY.Text = s.AbstandY.ToString();
        CmbZustandProbe.ItemsSource = SidekickSettings.Zustaende;
        // The expression probe starts on the first entry of Zustaende.
        CmbZustandProbe.SelectedIndex = 0;
        ZustandsInfoAnzeigen();

        TxtKosten.Text = s.RewardKosten.ToString();
        ChkWebseite.IsChecked = s.WebseiteHinweis;

        // The key is never shown. An empty box means "keep the stored key", as
        // SchluesselUebernehmen shows.
        PwdEleven.Password = "";
        SchluesselHinweise();
        ZaehlerAnzeigen();
        AbsenderAnzeigen();
        OverlayStatusAnzeigen();
        KopfAktualisieren();
        _laedt = false;
    }

    private void OnReglerChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => ReglerAnzeigen();

    /// <summary>
    /// Stufe gewählt — daraus kommt die Höhe.
    /// </summary>
    private void OnGroesseChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null check covers selection events raised while InitializeComponent is still
        // building the controls.
        if (_laedt || _groesseWirdGesetzt || TxtFigurHoehe == null) return;
        int px = StufeZuHoehe();
        // A step whose Tag is not a number gives 0 and leaves the height field untouched.
        if (px <= 0) return;
        _groesseWirdGesetzt = true;
        TxtFigurHoehe.Text = px.ToString();
        _groesseWirdGesetzt = false;
    }

    private void OnHoeheGetippt(object sender, TextChangedEventArgs e)
    {
        if (_laedt || _groesseWirdGesetzt || CmbGroesse == null) return;
        _groesseWirdGesetzt = true;
        // Text that is not a non-negative number counts as 240. For example, "abc" selects the
        // step tagged 240 if there is one, otherwise the last step. The guard keeps
        // OnGroesseChanged from overwriting what was typed.
        StufeAusHoehe(Zahl(TxtFigurHoehe, 240));
        _groesseWirdGesetzt = false;
    }

    /// <summary>Tag-Text der gewählten Stufe → Höhe in Pixeln; 0 = keine Stufe gewählt.</summary>
    private int StufeZuHoehe()
    {
        // Tag "300" gives 300; a missing item or a non-numeric Tag gives 0.
        return int.TryParse((CmbGroesse.SelectedItem as ComboBoxItem)?.Tag as string, out int px) ? px : 0;
    }

    /// <summary>
    /// Höhe in Pixeln → passende Stufe wählen. Passt keine (von Hand eingetippt),
    /// wird die letzte Stufe gewählt, aber das Feld behält seinen eigenen Wert.
    /// </summary>
    private void StufeAusHoehe(int px)
    {
        // foreach casts every entry to ComboBoxItem, so the combo's items must be ComboBoxItem
        // objects.
        foreach (ComboBoxItem item in CmbGroesse.Items)
            if (int.TryParse(item.Tag as string, out int wert) && wert == px)
            {
                CmbGroesse.SelectedItem = item;
                return;
            }
        // For example, 333 matches no Tag, so the last step is selected while the field keeps 333.
        // Both callers hold a guard flag, so OnGroesseChanged does not rewrite the field.
        CmbGroesse.SelectedIndex = CmbGroesse.Items.Count - 1;
    }

    /// <summary>Zahl neben dem Schieberegler zeigen — die Stufe allein sagt nichts.</summary>
    private void ReglerAnzeigen()
    {
        // Slider change events can fire before these text blocks exist, during initialization.
        if (TxtStability == null || TxtLautstaerke == null) return;
        // Invariant culture always gives a dot, so 0.5 shows as "0.50".
        TxtStability.Text = SldStability.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // The value is shown as a percentage, rounded: 0.754 shows as "75%".
        TxtLautstaerke.Text = Math.Round(SldLautstaerke.Value * 100) + "%";
    }

    /// <summary>Auswahlfenster vorbelegen.</summary>
    private void PositionWaehlen(string wert)
    {
        CmbPosition.ItemsSource = SidekickSettings.Lagen;
        CmbPosition.SelectedValue = wert;
        // Falls back to "bottom-right" when the stored value selects no entry.
        if (CmbPosition.SelectedIndex < 0) CmbPosition.SelectedValue = "bottom-right";
    }

    /// <summary>
    /// With nothing selected, the same default as PositionWaehlen applies.
    /// </summary>
    private string GewaehltePosition() => (CmbPosition.SelectedValue as string) ?? "bottom-right";

    private void SchluesselHinweise()
    {
        var s = S;
        KiZeigen();
        // Only whether a key is stored is reported; its text is not.
        TxtElevenHinweis.Text = string.IsNullOrWhiteSpace(s.ElevenKey)
            ? "Noch kein Schlüssel hinterlegt."
            : "Schlüssel ist hinterlegt. Feld leer lassen = unverändert.";
    }

    /// <summary>
    /// Welche KI der Sidekick nutzt, mit Modell — und ob ein eigenes Modell
    /// zum eingestellten Anbieter passt.
    /// </summary>
    private void KiZeigen()
    {
        // ki is the configured access for the Begleiter role. Combining it with the model typed in
        // the form makes the status reflect unsaved edits.
        KiZugang ki = KiZugaenge.Zugang(KiArt.Begleiter);
        string eigenes = (TxtModel.Text ?? "").Trim();
        KiZugang zug = ClaudeService.Zugang(ki, eigenes);

        TxtKiStand.Text = zug.Anbieter.Name
            + (zug.Modell.Length > 0 ? " · " + zug.Modell : "")
            + (zug.Modell != ki.Modell ? " (eigenes Modell)" : "");

        // A typed model counts as foreign when EigenesModell returns an empty string for it; then
        // the provider's model applies.
        bool fremd = eigenes.Length > 0 && ClaudeService.EigenesModell(ki, eigenes).Length == 0;
        // Checked in this order: not ready, then a foreign model, then ready with the old sidekick
        // key (Herkunft "sidekick"), then plain ready.
        TxtKeyHinweis.Text = !zug.Bereit
            ? "Noch nicht bereit: " + zug.Fehlt + ". Über „KI-Anbieter ändern …“ einrichten – ohne KI antwortet der Sidekick nicht."
            : fremd
                ? $"„{eigenes}“ passt nicht zu {ki.Anbieter.Name} – es gilt das Modell aus KI-Anbieter. Feld leeren oder ein Modell von {ki.Anbieter.Name} eintragen."
                : zug.Herkunft == "sidekick"
                    ? "Bereit (mit dem alten Claude-Schlüssel des Sidekicks)."
                    : "Bereit.";

        // SetResourceReference follows theme changes. ClearValue returns the foreground to its
        // style or inherited colour.
        if (!zug.Bereit || fremd)
            TxtKeyHinweis.SetResourceReference(TextBlock.ForegroundProperty, "App.Warning");
        else
            TxtKeyHinweis.ClearValue(TextBlock.ForegroundProperty);
    }

    private void OnModelChanged(object sender, TextChangedEventArgs e)
    {
        // Skips TextChanged raised by Fuellen and by initialization before TxtKiStand exists.
        if (_laedt || TxtKiStand == null) return;
        KiZeigen();
    }

    private void OnKiAnbieterClick(object sender, RoutedEventArgs e)
    {
        // Copied to a local so the null check and the call use the same delegate.
        Action? oeffne = KiZugaenge.EinstellungenOeffnen;
        if (oeffne != null) oeffne();
        else TxtKeyHinweis.Text = "Die KI stellst du in den Einstellungen des Launchers ein (Reiter KI-Anbieter).";
        // Refreshed right away. Later provider changes also arrive through KiGeaendert.
        KiZeigen();
        KopfAktualisieren();
    }

    /// <summary>
    /// Der Name des Sidekicks ist NICHT der Name des Bot-Kontos. Absender bleibt
    /// der Bot des Launchers; der Name steht nur als Unterschrift im Text.
    /// </summary>
    private void AbsenderAnzeigen()
    {
        // Without app settings or a bot login, the texts use the generic wording.
        string bot = (App.Settings?.BotLogin ?? "").Trim();
        string name = TxtName.Text?.Trim() ?? "";
        // Uses the unsaved name from the form, falling back to "der Sidekick".
        if (name.Length == 0)
            name = "der Sidekick";

        TxtEigenerBot.Text = bot.Length > 0
            ? $"Der eigene Bot @{bot} wird immer übersprungen — sonst liest {name} seine eigenen "
              + "Antworten vor und dreht sich im Kreis."
            : "Der eigene Bot des Launchers wird immer übersprungen — sonst liest der Sidekick seine eigenen Antworten vor.";

        TxtAbsenderHinweis.Text = bot.Length > 0
            ? $"Absender im Chat ist der Bot-Account @{bot} — „{name}“ ist die Unterschrift im Text, "
              + "kein eigenes Twitch-Konto. Der Name geht auch ans Modell: Der Sidekick nennt sich dann selbst so."
            : "Absender im Chat ist der Bot-Account des Launchers — „" + name + "“ ist die Unterschrift im Text, kein eigenes Twitch-Konto. Der Name geht auch ans Modell: Der Sidekick nennt sich dann selbst so.";
    }

    private void ZaehlerAnzeigen()
    {
        var s = S;
        // The stored count only counts when HeuteDatum equals today's local date as yyyy-MM-dd.
        // Otherwise it belongs to an earlier day and 0 is shown. A limit of 0 omits the "von"
        // part.
        TxtHeute.Text = $"Heute schon beantwortet: {(s.HeuteDatum == DateTime.Now.ToString("yyyy-MM-dd") ? s.HeuteFragen : 0)}" + (s.MaxFragenProTag > 0 ? $" von {s.MaxFragenProTag}" : "");

        string monat = DateTime.Now.ToString("yyyy-MM");
        // The same rule per month: characters only count when StimmeMonat matches the current
        // yyyy-MM.
        int verbraucht = s.StimmeMonat == monat ? s.StimmeZeichenMonat : 0;
        string stimmeZaehler = s.MaxStimmeZeichenProMonat > 0
            ? $"Diesen Monat vorgelesen: {verbraucht:N0} von {s.MaxStimmeZeichenProMonat:N0} Zeichen."
            : $"Diesen Monat vorgelesen: {verbraucht:N0} Zeichen (keine Grenze gesetzt).";
        // An empty StimmeFehlt means the voice is ready; otherwise it holds the reason shown after
        // the cross.
        string fehlt = s.StimmeFehlt;
        TxtStimmeStand.Text = fehlt.Length == 0
            ? "✓ Stimme ist einsatzbereit.   " + stimmeZaehler
            : "✗ Stimme spricht NICHT: " + fehlt + ".   " + stimmeZaehler;
        TxtStimmeStand.Foreground = fehlt.Length == 0
            ? FindResource("App.TextDim") as System.Windows.Media.Brush
            : FindResource("App.Warning") as System.Windows.Media.Brush;
    }

    /// <summary>Was beim gewählten Ordner ankommt — sonst erfährt man die Lücken erst im Stream.</summary>
    private void ZustandsInfoAnzeigen()
    {
        // Returns the resolved folder and whether it came from the user's input. An empty folder
        // means none was found.
        var (ordner, vomNutzer) = SidekickSettings.ZustandsOrdnerAufloesen(TxtZustandsOrdner.Text);
        if (ordner.Length == 0)
        {
            TxtZustandsInfo.Text = "Kein Bilderordner gefunden — es wird das Einzelbild benutzt.";
            return;
        }

        // Each state needs a file named state plus ".png" in the folder. If Zustaende has 8
        // entries and 2 files are missing, the text reads "6 von 8 gefunden" followed by the two
        // names.
        var fehlt = SidekickSettings.Zustaende
            .Where(z => !File.Exists(Path.Combine(ordner, z + ".png")))
            .ToList();
        int da = SidekickSettings.Zustaende.Length - fehlt.Count;
        string herkunft = vomNutzer ? "eigener Ordner" : "mitgeliefert";

        TxtZustandsInfo.Text = fehlt.Count == 0
            ? $"Alle {SidekickSettings.Zustaende.Length} Ausdrücke gefunden (" + herkunft + ")."
            : $"{da} von {SidekickSettings.Zustaende.Length} gefunden ({herkunft}). Es fehlen: {string.Join(", ", fehlt)}. "
              + "Fehlende Ausdrücke fallen auf „idle“ zurück.";
    }

    /// <summary>Die Adresse, die als Browserquelle einzutragen ist — und ob der Server wirklich läuft.</summary>
    private void OverlayStatusAnzeigen()
    {
        // The URL uses the port typed in the form, or the saved port if the text is not a number.
        // The running status below shows the server's actual port.
        int port = Zahl(TxtOverlayPort, S.OverlayPort);
        TxtOverlayUrl.Text = $"http://localhost:{port}/";

        var srv = SidekickModule.Instance?.OverlaySrv;
        // Without a running server, the message depends only on the overlay checkbox.
        if (srv == null || !srv.IsRunning)
        {
            TxtOverlayStatus.Text = ChkOverlay.IsChecked == true
                ? "Server läuft noch nicht — nach dem Speichern startet er."
                : "Overlay ist ausgeschaltet.";
            return;
        }
        int live = srv.LiveClientCount;
        TxtOverlayStatus.Text = live == 0
            ? $"Server läuft auf Port {srv.Port} — aber keine Browserquelle verbunden."
            : $"Server läuft auf Port {srv.Port} — {live} Browserquelle(n) verbunden.";
    }

    private void KopfAktualisieren()
    {
        var s = S;
        // Priority: disabled, muted, no AI, no trigger, ready. "No trigger" needs both the reward
        // title and the command to be blank. For example, with only a command set, the sidekick
        // counts as ready.
        TxtKopfStatus.Text = !s.Enabled
            ? "ausgeschaltet"
            : s.Muted ? "Not-Aus aktiv — schweigt"
            : !s.KiBereit ? "keine KI eingerichtet (Einstellungen → KI-Anbieter)"
            : string.IsNullOrWhiteSpace(s.RewardTitle) && string.IsNullOrWhiteSpace(s.Command) ? "kein Auslöser eingestellt"
            : s.Name + " ist bereit";
    }

    // ── Helfer ────────────────────────────────────────────────────────────
    private static int Zahl(TextBox tb, int standard)
        => int.TryParse((tb.Text ?? "").Trim(), out var n) && n >= 0 ? n : standard;

    /// <summary>
    /// Splitting on both '\r' and '\n' with empty entries removed handles CRLF. Entries are
    /// trimmed, blanks dropped and duplicates removed ignoring case, keeping the first. Example:
    /// "Foo", "foo" and " bar " become Foo and bar.
    /// </summary>
    private static List<string> Zeilen(TextBox tb)
        => (tb.Text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                          .Select(z => z.Trim()).Where(z => z.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Accepts 3 or 6 hex digits, with or without '#', and returns them uppercased. Empty or
    /// invalid input gives the default: "57c8f5" becomes "#57C8F5", while "#12" gives the default.
    /// </summary>
    private static string Farbe(string eingabe, string standard)
    {
        eingabe = (eingabe ?? "").Trim();
        if (eingabe.Length == 0) return standard;
        if (!eingabe.StartsWith("#")) eingabe = "#" + eingabe;
        bool gueltig = (eingabe.Length == 7 || eingabe.Length == 4) && eingabe.Skip(1).All(Uri.IsHexDigit);
        return gueltig ? eingabe.ToUpperInvariant() : standard;
    }

    private void SchluesselUebernehmen(SidekickSettings s)
    {
        // A blank box keeps the stored key; otherwise the trimmed input replaces it. This only
        // changes the object in memory; Save persists it.
        if (!string.IsNullOrWhiteSpace(PwdEleven.Password))
            s.ElevenKey = PwdEleven.Password.Trim();
    }

    // ── Speichern & Stimme ────────────────────────────────────────────────
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var s = S;
        // Captured before the port is overwritten, so the module can compare old and new.
        int alterPort = s.OverlayPort;
        s.Name = (TxtName.Text ?? "").Trim();
        s.Persoenlichkeit = (TxtPersona.Text ?? "").Trim();
        s.Model = (TxtModel.Text ?? "").Trim();
        s.RewardTitle = (TxtReward.Text ?? "").Trim();
        s.Command = (TxtCommand.Text ?? "").Trim();
        s.CooldownUserSec = Zahl(TxtCdUser, 60);
        s.CooldownGlobalSec = Zahl(TxtCdGlobal, 5);
        s.MaxFragenProTag = Zahl(TxtMaxTag, 200);
        // Answers are at least 50 characters: "20" gives 50, and non-numbers give 300.
        s.MaxAntwortZeichen = Math.Max(50, Zahl(TxtMaxZeichen, 300));
        s.Sperrwoerter = Zeilen(TxtSperrwoerter);
        // Leading '@' is stripped and names are lowercased, so "@Foo" and "foo" end up the same.
        s.GesperrteNutzer = Zeilen(TxtGesperrte).Select(x => x.TrimStart('@').ToLowerInvariant()).ToList();
        s.ChatAntwort = ChkChat.IsChecked == true;
        s.ChatVorlage = (TxtVorlage.Text ?? "").Trim();
        s.Enabled = ChkEnabled.IsChecked == true;

        s.StimmeAktiv = ChkStimme.IsChecked == true;
        s.Stability = Math.Round(SldStability.Value, 2);
        s.StimmeLautstaerke = Math.Round(SldLautstaerke.Value, 2);
        s.MaxStimmeZeichenProMonat = Zahl(TxtMaxStimmeMonat, 10000);
        s.TonAusgabe = (CmbTonWeg.SelectedValue as string) ?? "auto";
        s.VorlesenAktiv = ChkVorlesen.IsChecked == true;
        // The voice reading limits are clamped separately: a minimum of "0" becomes 1, and a
        // maximum of "1000" becomes 500.
        s.VorlesenCooldownSec = Math.Clamp(Zahl(TxtVorlesenCd, 45), 0, 3600);
        s.VorlesenMinZeichen = Math.Clamp(Zahl(TxtVorlesenMin, 8), 1, 500);
        s.VorlesenMaxZeichen = Math.Clamp(Zahl(TxtVorlesenMax, 160), 20, 500);
        s.VorlesenMitName = ChkVorlesenName.IsChecked == true;
        s.VorleseEmoji = ChkVorleseEmoji.IsChecked == true;

        s.ChatVerlaufAktiv = ChkVerlauf.IsChecked == true;
        s.ChatVerlaufAnzahl = Math.Clamp(Zahl(TxtVerlaufAnzahl, 12), 0, 40);

        s.RaidKiText = ChkRaidKi.IsChecked == true;
        s.RaidAktiv = ChkRaid.IsChecked == true;
        s.RaidAusgabe = (CmbRaidWeg.SelectedValue as string) ?? "beides";
        s.RaidVorlage = (TxtRaidVorlage.Text ?? "").Trim();
        s.RaidMaxZeichen = Math.Clamp(Zahl(TxtRaidMax, 200), 20, 500);
        s.RaidAbZuschauer = Math.Clamp(Zahl(TxtRaidAb, 1), 0, 100000);
        s.VorleseBots = Zeilen(TxtVorleseBots).Select(x => x.TrimStart('@').ToLowerInvariant()).ToList();

        // The stored voice is only replaced when a VoiceInfo is selected.
        if (CmbStimmen.SelectedItem is VoiceInfo v)
        {
            s.VoiceId = v.Id;
            s.VoiceName = v.Name;
        }

        s.OverlayAktiv = ChkOverlay.IsChecked == true;
        // Empty gives 8784; "80" becomes 1024.
        s.OverlayPort = Math.Clamp(Zahl(TxtOverlayPort, 8784), 1024, 65535);
        s.OverlayFarbe = Farbe(TxtFarbe.Text, "#57C8F5");
        s.OverlayPosition = GewaehltePosition();
        s.AvatarPfad = (TxtAvatar.Text ?? "").Trim();
        s.OverlaySekunden = Math.Clamp(Zahl(TxtOverlaySek, 12), 4, 120);
        s.ZeigeFrage = ChkZeigeFrage.IsChecked == true;
        s.ZustandsOrdner = (TxtZustandsOrdner.Text ?? "").Trim();
        s.AvatarImmer = ChkAvatarImmer.IsChecked == true;
        s.StimmungAktiv = ChkStimmung.IsChecked == true;
        s.Spiegeln = (CmbSpiegeln.SelectedValue as string) ?? "auto";
        s.FigurHoehe = Math.Clamp(Zahl(TxtFigurHoehe, 220), 60, 900);
        s.AbstandX = Math.Clamp(Zahl(TxtAbstandX, 32), 0, 900);
        s.AbstandY = Math.Clamp(Zahl(TxtAbstandY, 32), 0, 900);


        // Cost is at least 1, the same rule as in OnBelohnungClick and the website card.
        s.RewardKosten = Math.Max(1, Zahl(TxtKosten, 500));
        s.WebseiteHinweis = ChkWebseite.IsChecked == true;

        // The key is taken over before Save so that a newly typed key is persisted too.
        SchluesselUebernehmen(s);
        s.Save();

        // Port geändert → Server neu aufsetzen.
        SidekickModule.Instance?.EinstellungenUebernommen(alterPort);

        // Not awaited. In still mode only a failure is written to TxtWebseiteInfo.
        _ = WebseiteUebertragen(still: true);   // Trigger live nachziehen, falls etwas geändert wurde

        PwdEleven.Password = "";
        // Shows the normalized values: a typed "57c8f5" becomes "#57C8F5", and a port of 80 shows
        // as 1024.
        TxtFarbe.Text = s.OverlayFarbe;
        TxtOverlayPort.Text = s.OverlayPort.ToString();
        SchluesselHinweise();
        ZaehlerAnzeigen();
        AbsenderAnzeigen();
        OverlayStatusAnzeigen();
        ZustandsInfoAnzeigen();
        KopfAktualisieren();
        TxtSaveInfo.Text = "✓ gespeichert";
        // Each save starts its own timer, which clears the note after three seconds and stops
        // itself.
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        t.Tick += (_, _) => { TxtSaveInfo.Text = ""; t.Stop(); };
        t.Start();
    }

    private void OnMuteChanged(object sender, RoutedEventArgs e)
    {
        // Without this guard, Fuellen setting TglMute would call SetMuted. Muting takes effect at
        // once, without Save.
        if (_laedt) return;
        SidekickModule.Instance?.SetMuted(TglMute.IsChecked == true);
        KopfAktualisieren();
    }

    private async void OnStimmenLadenClick(object sender, RoutedEventArgs e)
    {
        var s = S;
        // A newly typed key is used right away; it is only copied in memory until the next save.
        SchluesselUebernehmen(s);
        if (string.IsNullOrWhiteSpace(s.ElevenKey)) { TxtStimmenHinweis.Text = "Erst den ElevenLabs-Schlüssel eintragen."; return; }
        // The button stays disabled during the request and is re-enabled in finally on every path.
        BtnStimmenLaden.IsEnabled = false; TxtStimmenHinweis.Text = "…lädt";
        try
        {
            var stimmen = await VoiceService.StimmenAsync(s.ElevenKey);
            if (stimmen.Count == 0) { TxtStimmenHinweis.Text = "Keine Stimmen erhalten — Schlüssel prüfen. Der Grund steht im Datei-Log."; return; }
            CmbStimmen.ItemsSource = stimmen;
            var bisher = stimmen.FirstOrDefault(x => x.Id == s.VoiceId);
            // Keeps the stored voice selected if the account still has it, otherwise the first
            // voice.
            CmbStimmen.SelectedItem = bisher ?? stimmen[0];
            string kontingent = "";
            // Account usage is shown only when the quota call returns values with a limit above 0.
            if (await VoiceService.KontingentAsync(s.ElevenKey) is { } werte && werte.limit > 0)
                kontingent = $"  ·  Konto: {werte.genutzt:N0} von {werte.limit:N0} Zeichen verbraucht.";
            TxtStimmenHinweis.Text = $"{stimmen.Count} Stimmen geladen.{kontingent}";
        }
        finally { BtnStimmenLaden.IsEnabled = true; }
    }

    private void OnAvatarWaehlenClick(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Avatarbild für den Sidekick",
            Filter = "Bilder|*.png;*.gif;*.webp;*.jpg;*.jpeg|Alle Dateien|*.*"
        };
        // Any exception while reading the current path is swallowed, so the dialog still opens in
        // its default folder.
        try
        {
            string ordner = Path.GetDirectoryName(TxtAvatar.Text ?? "") ?? "";
            if (ordner.Length > 0 && Directory.Exists(ordner)) dlg.InitialDirectory = ordner;
        }
        catch { }
        // The field changes only when the user confirms.
        if (dlg.ShowDialog() == true) TxtAvatar.Text = dlg.FileName;
    }

    private void OnAvatarLeerenClick(object sender, RoutedEventArgs e) => TxtAvatar.Text = "";

    private void OnZustandsOrdnerClick(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Ordner mit den acht Zustandsbildern"
        };
        try
        {
            string ordner = (TxtZustandsOrdner.Text ?? "").Trim();
            // An empty field starts the dialog in StandardZustandsOrdner.
            if (ordner.Length == 0) ordner = SidekickSettings.StandardZustandsOrdner;
            if (Directory.Exists(ordner)) dlg.InitialDirectory = ordner;
        }
        catch { }
        if (dlg.ShowDialog() == true)
        {
            TxtZustandsOrdner.Text = dlg.FolderName;
            // Refreshes the found and missing list for the newly chosen folder.
            ZustandsInfoAnzeigen();
        }
    }

    private void OnZustandsOrdnerLeerenClick(object sender, RoutedEventArgs e)
    {
        TxtZustandsOrdner.Text = "";
        ZustandsInfoAnzeigen();
    }

    /// <summary>
    /// Einen Ausdruck sofort aufs Overlay schicken — ohne Doppelpunkt im Chat, ohne Auslöser.
    /// Damit sieht man, ob Ordner, Dateinamen und Spiegelung stimmen, bevor es live geht.
    /// </summary>
    private void OnZustandProbeClick(object sender, RoutedEventArgs e)
    {
        var m = SidekickModule.Instance;
        // Without a running module nothing happens and no message is shown.
        if (m == null) return;
        // Falls back to "idle" when nothing is selected.
        string zeigen = (CmbZustandProbe.SelectedItem as string) ?? "idle";

        // Ordner/Avatarschalter kommen aus dem Formular, nicht erst "beim nächsten
        // Neustart"; gespeichert wird erst beim regulären Speichern.
        m.Settings.ZustandsOrdner = (TxtZustandsOrdner.Text ?? "").Trim();
        m.Settings.AvatarImmer = ChkAvatarImmer.IsChecked == true;

        // The server is started only when it is not running and the overlay checkbox is ticked.
        // OverlayAktiv is set in memory first.
        if (!m.OverlaySrv.IsRunning)
        {
            if (ChkOverlay.IsChecked == true)
            {
                m.Settings.OverlayAktiv = true;
                m.OverlayStarten();
            }
        }
        // Stil live übernehmen, auch wenn der Server schon vorher lief
        m.OverlayStilNachziehen();

        m.ZeigeZustand(zeigen);
        // IsRunning is read again after the start attempt, so a successful start reports the send.
        TxtZustandsInfo.Text = m.OverlaySrv.IsRunning
            ? (m.OverlaySrv.LiveClientCount == 0
                ? $"„{zeigen}“ gesendet — aber keine Browserquelle verbunden."
                : $"„{zeigen}“ an {m.OverlaySrv.LiveClientCount} Browserquelle(n) gesendet.")
            : "Overlay-Server läuft nicht — erst einschalten und speichern.";
    }

    private async void OnBelohnungClick(object sender, RoutedEventArgs e)
    {
        string titel = (TxtReward.Text ?? "").Trim();
        // A reward title and a Twitch connection (a broadcaster id) are required before any
        // request.
        if (titel.Length == 0) { TxtBelohnungInfo.Text = "Erst oben einen Titel eintragen."; return; }
        var tw = Streamlauncher.Services.TwitchService.Instance;
        if (string.IsNullOrEmpty(tw.BroadcasterId)) { TxtBelohnungInfo.Text = "Nicht mit Twitch verbunden."; return; }
        BtnBelohnung.IsEnabled = false; TxtBelohnungInfo.Text = "…legt an";
        try
        {
            // The reward requires user input so that viewers type their question. Cost and colour
            // follow the same rules as saving.
            var neu = await tw.CreateRewardAsync(new Streamlauncher.Services.TwitchReward
            {
                Title = titel,
                Cost = Math.Max(1, Zahl(TxtKosten, 500)),
                IsUserInputRequired = true,
                Prompt = "Stell deine Frage — " + (string.IsNullOrWhiteSpace(TxtName.Text) ? "der Sidekick" : TxtName.Text.Trim()) + " antwortet im Stream.",
                BackgroundColor = Farbe(TxtFarbe.Text, "#57C8F5"),
                IsEnabled = true
            });
            // A null result counts as failure; the message lists likely causes.
            TxtBelohnungInfo.Text = neu != null ? "✓ Angelegt, mit Texteingabe." : "Nicht angelegt — gibt es den Titel schon? Sind Kanalpunkte aktiv? Details im Aktivitäts-Log.";
        }
        finally { BtnBelohnung.IsEnabled = true; }
    }

    /// <summary>
    /// Die Sidekick-Karte über die Website-Anbindung übertragen.
    /// </summary>
    private async void OnWebseiteClick(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the transfer returns.
        BtnWebseite.IsEnabled = false;
        TxtWebseiteInfo.Text = "…überträgt";
        try { TxtWebseiteInfo.Text = await WebseiteUebertragen(still: false); }
        finally { BtnWebseite.IsEnabled = true; }
    }

    private async Task<string> WebseiteUebertragen(bool still)
    {
        // Integer division gives whole minutes from 120 seconds up: 150 gives "2 Minuten". Exactly
        // 60 gives "Minute"; other values show seconds, so 90 gives "90 Sekunden".
        int roh = Zahl(TxtCdUser, 60);
        string pause = roh >= 120 ? $"{roh / 60} Minuten"
            : roh == 60 ? "Minute" : $"{roh} Sekunden";

        // The card is built from the form fields, which match the saved values right after
        // OnSaveClick.
        var karte = new Newtonsoft.Json.Linq.JObject
        {
            ["an"] = ChkWebseite.IsChecked == true,
            ["name"] = string.IsNullOrWhiteSpace(TxtName.Text) ? "Sidekick" : TxtName.Text.Trim(),
            ["sub"] = "Stell ihm eine Frage — er antwortet live im Stream.",
            ["belohnung"] = (TxtReward.Text ?? "").Trim(),
            ["preis"] = Math.Max(1, Zahl(TxtKosten, 500)).ToString(),
            ["befehl"] = (TxtCommand.Text ?? "").Trim(),
            ["pause"] = pause
        };

        // When no website connection service is registered, a message string takes the place of
        // the result.
        string ergebnis = Streamlauncher.Services.KernDienste.Holen<Streamlauncher.Services.IWebseitenAnbindung>() is { } anb
            ? await anb.SidekickKarteSendenAsync(karte)
            : "Keine Website-Anbindung installiert — Übertragung nicht möglich.";

        // Still (nach dem Speichern): nur ein Fehlschlag wird angezeigt.
        if (!still) return ergebnis;
        // Success is recognised by a leading "✓".
        if (ergebnis.StartsWith("✓"))
            return ergebnis;
        // In still mode the caller discards the result, so a failure is written here directly.
        TxtWebseiteInfo.Text = ergebnis;
        return ergebnis;
    }

    private async void OnProbeClick(object sender, RoutedEventArgs e)
    {
        string frage = (TxtProbe.Text ?? "").Trim();
        if (frage.Length == 0) { TxtProbeAntwort.Text = "Bitte erst eine Frage eintippen."; return; }
        var s = S;
        // Key, persona, model and answer length are copied into the settings object unsaved, so
        // the test uses the current edits. When the module runs, this is its own settings object.
        SchluesselUebernehmen(s);
        s.Persoenlichkeit = (TxtPersona.Text ?? "").Trim();
        s.Model = (TxtModel.Text ?? "").Trim();
        s.MaxAntwortZeichen = Math.Max(50, Zahl(TxtMaxZeichen, 300));
        BtnProbe.IsEnabled = false; TxtProbeAntwort.Text = "…denkt nach";
        try
        {
            var (antwort, grund) = await ClaudeService.FrageMitGrundAsync(s, "Testfrage", frage, null);
            // A null answer and a blank text both count as no answer. The reason is shown, or a
            // pointer to the log when it is empty.
            if (antwort == null || string.IsNullOrWhiteSpace(antwort.Text))
            { TxtProbeAntwort.Text = "Keine Antwort — " + (grund.Length > 0 ? grund : "Grund steht im Datei-Log."); return; }
            // The mood is shown as a prefix only when moods are enabled.
            TxtProbeAntwort.Text = s.StimmungAktiv ? $"[{antwort.Stimmung}]  {antwort.Text}" : antwort.Text;
            // Stored only after a successful answer, so OnProbeOverlayClick always gets the last
            // good one.
            _letzteFrage = frage;
            _letzteAntwort = antwort.Text;
            _letzteStimmung = antwort.Stimmung;
        }
        finally { BtnProbe.IsEnabled = true; }
    }

    /// <summary>
    /// Eine Raid-Ankündigung mit Testdaten auslösen, nur zum Ansehen.
    /// </summary>
    private async void OnRaidProbeClick(object sender, RoutedEventArgs e)
    {
        var m = SidekickModule.Instance;
        if (m == null) { TxtRaidProbeInfo.Text = "Modul läuft nicht."; return; }
        var s = S;
        SchluesselUebernehmen(s);
        // Raid and voice settings from the form are copied into the settings object in memory,
        // without Save.
        s.RaidAusgabe = (CmbRaidWeg.SelectedValue as string) ?? "beides";
        s.RaidVorlage = (TxtRaidVorlage.Text ?? "").Trim();
        s.RaidMaxZeichen = Math.Clamp(Zahl(TxtRaidMax, 200), 20, 500);
        s.StimmeAktiv = ChkStimme.IsChecked == true;
        s.TonAusgabe = (CmbTonWeg.SelectedValue as string) ?? "auto";
        if (CmbStimmen.SelectedItem is VoiceInfo v) { s.VoiceId = v.Id; s.VoiceName = v.Name; }

        BtnRaidProbe.IsEnabled = false; TxtRaidProbeInfo.Text = "…läuft";
        try
        {
            // Fixed test data: "TestKanal" with 42 viewers.
            var test = new Streamlauncher.Services.SbRaidEvent { User = "TestKanal", ViewerCount = 42 };
            TxtRaidProbeInfo.Text = await m.RaidAnsagenAsync(test, nurZeigen: true);
            // The counters are read again so any usage the probe recorded is shown.
            ZaehlerAnzeigen();
        }
        finally { BtnRaidProbe.IsEnabled = true; }
    }

    /// <summary>
    /// Den Probetext mit der eingestellten Stimme vorlesen.
    /// </summary>
    private async void OnVorleseProbeClick(object sender, RoutedEventArgs e)
    {
        var m = SidekickModule.Instance;
        // Needs the running module; only the voice fields and the key are copied from the form.
        if (m == null) { TxtVorleseProbeInfo.Text = "Modul läuft nicht."; return; }
        var s = S;
        SchluesselUebernehmen(s);
        s.StimmeAktiv = ChkStimme.IsChecked == true;
        s.StimmeLautstaerke = Math.Round(SldLautstaerke.Value, 2);
        s.TonAusgabe = (CmbTonWeg.SelectedValue as string) ?? "auto";
        if (CmbStimmen.SelectedItem is VoiceInfo v) { s.VoiceId = v.Id; s.VoiceName = v.Name; }

        BtnVorleseProbe.IsEnabled = false; TxtVorleseProbeInfo.Text = "…erzeugt";
        try
        {
            // An empty probe text is passed as an empty string.
            TxtVorleseProbeInfo.Text = await m.TestVorlesenAsync(TxtVorleseProbe.Text ?? "");
            ZaehlerAnzeigen();
        }
        finally { BtnVorleseProbe.IsEnabled = true; }
    }

    /// <summary>
    /// Schickt die zuletzt gestellte Probefrage mit ihrer Antwort aufs Overlay.
    /// </summary>
    private async void OnProbeOverlayClick(object sender, RoutedEventArgs e)
    {
        // Needs a successful OnProbeClick in this view instance; the last question and answer are
        // not persisted.
        if (_letzteAntwort.Length == 0) { TxtProbeOverlayInfo.Text = "Erst oben eine Frage stellen."; return; }
        var m = SidekickModule.Instance;
        if (m == null) { TxtProbeOverlayInfo.Text = "Modul läuft nicht."; return; }
        BtnProbeOverlay.IsEnabled = false; TxtProbeOverlayInfo.Text = "…sendet";
        try
        {
            // Afterwards the counters and the overlay connection status are refreshed.
            TxtProbeOverlayInfo.Text = await m.ProbeOverlayAsync(_letzteFrage, _letzteAntwort, _letzteStimmung);
            ZaehlerAnzeigen();
            OverlayStatusAnzeigen();
        }
        finally { BtnProbeOverlay.IsEnabled = true; }
    }

    /// <summary>
    /// Only raises BackClicked; unsaved form values stay as they are.
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs e) => BackClicked?.Invoke(this, EventArgs.Empty);
}
