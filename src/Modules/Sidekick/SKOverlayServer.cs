using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Streamlauncher.Services;

namespace Streamlauncher.Modules.Sidekick;

/// <summary>
/// Liefert das transparente Overlay (HTTP + Server-Sent-Events) fuer die Sidekick-Figur aus,
/// stellt die Antwort-Toene (MP3) bereit und schaltet zwischen den Zustands-Bildern.
/// Endpunkte: "/" (HTML), "/events" (SSE), "/config" (JSON), "/avatar" (eigenes Logo),
/// "/audio/…" (Ton), "/zustand/…" (Zustands-Bild), "/ping".
/// </summary>
public class SKOverlayServer
{
    private readonly List<SseSchreiber> _sseClients = new();
    private readonly object _sseLock = new();
    private readonly ConcurrentDictionary<string, byte[]> _audio = new();
    private readonly ConcurrentQueue<string> _audioAlter = new();

    public string Farbe { get; set; } = "#57C8F5";
    public string Position { get; set; } = "bottom-right";
    public string SkName { get; set; } = "Sidekick";
    public string AvatarPfad { get; set; } = "";
    /// <summary>Ordner mit den Zustands-Bildern (je Zustand eine PNG-Datei).</summary>
    public string BilderOrdner { get; set; } = "";
    public int FigurHoehe { get; set; } = 220;
    public int AbstandX { get; set; } = 32;
    public int AbstandY { get; set; } = 32;
    /// <summary>Spiegelungs-Modus der Figur (Standard "auto").</summary>
    public string Spiegeln { get; set; } = "auto";

    public bool IsRunning { get; private set; }
    public int Port { get; private set; }
    public int LiveClientCount { get { lock (_sseLock) return _sseClients.Count; } }

    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _serverTask;
    private System.Threading.Timer? _heartbeatTimer;
    private string? _overlayHtml;
    private const int MaxTonStuecke = 6;
    private int _tonZaehler;

    /// <summary>Figur bleibt immer sichtbar (auch ohne aktive Antwort).</summary>
    public bool AvatarImmer { get; set; }

    /// <summary>Welche der bestueckten Zustands-Bilder es im Ordner gibt.</summary>
    public string[] VerfuegbareZustaende()
    {
        var dir = BilderOrdner ?? "";
        if (dir.Length == 0 || !Directory.Exists(dir)) return Array.Empty<string>();
        // The result keeps the order of SidekickSettings.Zustaende. It is empty when no folder is
        // set or the folder does not exist.
        return SidekickSettings.Zustaende.Where(z => File.Exists(Path.Combine(dir, z + ".png"))).ToArray();
    }

    // ----- Server -----

    public void Start(int port)
    {
        // A second Start while running is ignored, and the port stays unchanged.
        if (IsRunning) return;
        Port = port;
        _overlayHtml = LadeOverlayHtml();
        _cts = new CancellationTokenSource();
        _listener = ListenerBinding.Starten(port, Reichweite.Lokal);
        _serverTask = Task.Run(() => ServeLoop(_cts.Token));
        _heartbeatTimer = new System.Threading.Timer(_ => SendHeartbeat(), null,
            TimeSpan.FromSeconds(5d), TimeSpan.FromSeconds(5d));
        IsRunning = true;
        AppStatus.Instance.AddActivity("SK-Overlay", $"HTTP-Server gestartet auf Port {port}.", "Hex.SK");
    }

    public void Stop()
    {
        if (!IsRunning) return;
        // The timer is stopped first so no heartbeat reaches clients that are already being
        // closed. Stopping the listener makes GetContextAsync throw, which ends ServeLoop.
        try { _heartbeatTimer?.Dispose(); _heartbeatTimer = null; } catch { }
        try { _cts?.Cancel(); } catch { }
        SseSchreiber[] offene;
        // The snapshot is taken and the list cleared under the lock. Beenden then runs outside it,
        // and its removal callback only finds an empty list.
        lock (_sseLock) { offene = _sseClients.ToArray(); _sseClients.Clear(); }
        foreach (var c in offene) { try { c.Beenden(); } catch { } }
        try { _listener?.Stop(); } catch { }
        // After Stop, old audio URLs answer 404 even if the server is started again.
        _audio.Clear();
        while (_audioAlter.TryDequeue(out _)) { }
        IsRunning = false;
        AppStatus.Instance.AddActivity("SK-Overlay", "HTTP-Server gestoppt.", "App.TextDim");
    }

    /// <summary>Legt eine MP3 zur Wiedergabe im Overlay ab. Liefert die Audio-URL.</summary>
    public string LegeTonAb(byte[] mp3)
    {
        if (!IsRunning || mp3 == null || mp3.Length == 0) return "";
        // Interlocked gives every caller a distinct hex id ("1", "2" … "a"), even in parallel. The
        // id is the only key accepted by /audio/.
        var nr = Interlocked.Increment(ref _tonZaehler).ToString("x");
        _audio[nr] = mp3;
        _audioAlter.Enqueue(nr);
        // Only the newest MaxTonStuecke tones stay reachable. The seventh tone drops the first,
        // whose URL then answers 404. The loop re-checks Count so concurrent callers never trim
        // more than needed.
        while (_audioAlter.Count > MaxTonStuecke && _audioAlter.TryDequeue(out var alt))
            _audio.TryRemove(alt, out _);
        // The URL is only valid while the tone is among the newest MaxTonStuecke and the server
        // keeps running.
        return $"http://localhost:{Port}/audio/{nr}.mp3";
    }

    /// <summary>Schickt die Anzeige neu hinterher (Position / Farbe / Bilder / Figur-Groesse).</summary>
    public void TriggerStil()
    {
        SendSse("style", StilJson());
    }

    /// <summary>
    /// /config and the "style" event send the same JSON, so both stay in step.
    /// </summary>
    private string StilJson() => JsonSerializer.Serialize(new
    {
        farbe = Farbe, position = Position, name = SkName,
        logo = !string.IsNullOrWhiteSpace(AvatarPfad) && File.Exists(AvatarPfad),
        zustaende = VerfuegbareZustaende(),
        avatarImmer = AvatarImmer, hoehe = FigurHoehe, abstandX = AbstandX,
        abstandY = AbstandY, spiegeln = Spiegeln
    });

    /// <summary>Schaltet die Figur auf einen bestimmten Zustand (z. B. "listening") ohne eine Antwort.</summary>
    public void TriggerZustand(string zustand)
    {
        SendSse("zustand", JsonSerializer.Serialize(new { zustand }));
    }

    public void TriggerAntwort(string fragerName, string frage, string antwort, bool zeigeFrage,
        string tonUrl, double lautstaerke, int sekunden, string zustand = "talking",
        string teilchen = "", int teilchenAnzahl = 0)
    {
        SendSse("antwort", JsonSerializer.Serialize(new
        {
            frager = fragerName,
            frage = zeigeFrage ? frage : "",
            antwort,
            ton = tonUrl,
            lautstaerke,
            sekunden,
            name = SkName,
            farbe = Farbe,
            zustand,
            teilchen,
            teilchenAnzahl
        }));
    }

    public void TriggerVorlesen(string tonUrl, double lautstaerke)
    {
        SendSse("vorlesen", JsonSerializer.Serialize(new { ton = tonUrl, lautstaerke }));
    }

    public void TriggerStopp()
    {
        SendSse("stopp", "{}");
    }

    /// <summary>Ereignis an alle noch lebenden Verbindungen; haengende Verbindungen werden
    /// von <see cref="SseSchreiber"/> selbst aussortiert.</summary>
    private void SendSse(string typ, string payload)
    {
        // A blank line ends an SSE event, so the payload must be a single line. JsonSerializer's
        // default, non-indented output escapes newlines and keeps it on one line.
        var daten = Encoding.UTF8.GetBytes($"event: {typ}\ndata: {payload}\n\n");
        var zugestellt = 0;
        foreach (var c in Momentaufnahme())
        {
            if (c.Einreihen(daten)) zugestellt++;
        }
        // Kommt die Antwort, aber an KEINEN Sender, sitzt entweder keine Browserquelle im Bild oder sie
        // ist gerade abgeschlossen (nicht sichtbar + 'Quelle deaktivieren', Szenenwechsel).
        if (typ == "antwort" && zugestellt == 0)
            FileLog.Write("Sidekick-Overlay", "⚠ Antwort gefeuert, aber KEINE Browserquelle verbunden — "
                + "in OBS pruefen: Quelle sichtbar? 'Quelle deaktivieren wenn nicht sichtbar' aus?");
    }

    private SseSchreiber[] Momentaufnahme() { lock (_sseLock) return _sseClients.ToArray(); }

    private void SendHeartbeat()
    {
        // SSE clients ignore a line starting with ":". It only keeps the connection busy, and a
        // hanging connection trips the time limit or the full queue.
        var daten = Encoding.UTF8.GetBytes(":ka\n\n");
        foreach (var c in Momentaufnahme()) c.Einreihen(daten);
    }

    // ----- Anfragen -----

    private async Task ServeLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && (_listener?.IsListening ?? false))
        {
            HttpListenerContext ctx;
            // Once the listener is stopped, GetContextAsync throws, and that is the normal way out
            // of the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            // Each request runs on its own task, so a long SSE or file response does not hold up
            // accepting new ones.
            _ = Task.Run(() => HandleRequest(ctx, ct), ct);
        }
    }

    private async Task HandleRequest(HttpListenerContext ctx, CancellationToken ct)
    {
        // Das Overlay gehoert der Sitzung, auf der Streamlauncher selbst laeuft — kein anderes
        // Geraet im WLAN darf Lebend melden, Stil wechseln oder Toene abspielen.
        if (!AnfrageWaechter.LokalZulassen(ctx)) return;
        var req = ctx.Request;
        var resp = ctx.Response;
        try
        {
            // Dropping a trailing slash makes "/events/" match "/events". An empty result means
            // the root.
            var path = (req.Url?.AbsolutePath ?? "/").TrimEnd('/');
            if (path == "") path = "/";

            if (path == "/")
            {
                // Before the first Start the HTML is still null, so a placeholder is sent.
                var bytes = Encoding.UTF8.GetBytes(_overlayHtml ?? "<h1>sk_overlay.html fehlt</h1>");
                resp.ContentType = "text/html; charset=utf-8";
                resp.ContentLength64 = bytes.Length;
                resp.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
                resp.StatusCode = 200;
                await resp.OutputStream.WriteAsync(bytes, 0, bytes.Length, ct);
                resp.OutputStream.Close();
                return;
            }

            if (path == "/events")
            {
                resp.ContentType = "text/event-stream";
                resp.Headers.Add("Cache-Control", "no-cache");
                // Niemand liest das Overlay per fetch — CORS-Ballast ist hier ueberfluessige Angriffsflaeche.
                CorsPolicy.Apply(req, resp, erlaubt: false);

                resp.StatusCode = 200;
                resp.SendChunked = true;
                byte[] hallo = Encoding.UTF8.GetBytes(": connected\n\n");
                // This heartbeat reaches only clients registered earlier. The new client is added
                // below and gets its own greeting instead.
                SendHeartbeat();

                // The removal callback takes _sseLock itself. Beenden must therefore never be
                // called while that lock is held by the same code path that waits on it.
                var client = new SseSchreiber(resp.OutputStream, () => resp.Abort(), weg =>
                {
                    lock (_sseLock) _sseClients.Remove(weg);
                });
                lock (_sseLock) _sseClients.Add(client);
                client.Einreihen(hallo);
                // No Close here. The response stream now belongs to the SseSchreiber and stays
                // open until it ends the connection.
                return;
            }

            if (path.StartsWith("/audio/"))
            {
                // Only the file name counts, without its extension: "/audio/1f.mp3" looks up "1f".
                var nr = Path.GetFileNameWithoutExtension(path["/audio/".Length..]);
                if (_audio.TryGetValue(nr, out var mp3))
                    await SchickeBytes(req, resp, mp3, "audio/mpeg", ct);
                else { resp.StatusCode = 404; resp.OutputStream.Close(); }
                return;
            }

            if (path == "/avatar")
            {
                var logo = AvatarPfad ?? "";
                if (logo.Length > 0 && File.Exists(logo))
                {
                    var mime = Path.GetExtension(logo).ToLowerInvariant() switch
                    {
                        ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp",
                        ".jpg" or ".jpeg" => "image/jpeg", _ => "application/octet-stream"
                    };
                    var bytes = await File.ReadAllBytesAsync(logo, ct);
                    await SchickeBytes(req, resp, bytes, mime, ct);
                }
                else { resp.StatusCode = 404; resp.OutputStream.Close(); }
                return;
            }

            if (path.StartsWith("/zustand/"))
            {
                var zustand = Path.GetFileNameWithoutExtension(path["/zustand/".Length..]);
                var ordner = BilderOrdner ?? "";
                var datei = "";
                // Only names listed in SidekickSettings.Zustaende become a path. Any other text,
                // including path parts, gets a 404.
                if (ordner.Length > 0 && SidekickSettings.Zustaende.Contains(zustand))
                    datei = Path.Combine(ordner, zustand + ".png");
                if (datei.Length > 0 && File.Exists(datei))
                {
                    var bytes = await File.ReadAllBytesAsync(datei, ct);
                    await SchickeBytes(req, resp, bytes, "image/png", ct);
                }
                else { resp.StatusCode = 404; resp.OutputStream.Close(); }
                return;
            }

            if (path == "/config")
            {
                var json = Encoding.UTF8.GetBytes(StilJson());
                resp.ContentType = "application/json; charset=utf-8";
                resp.ContentLength64 = json.Length;
                resp.Headers.Add("Cache-Control", "no-cache");
                CorsPolicy.Apply(req, resp, erlaubt: false);
                resp.StatusCode = 200;
                await resp.OutputStream.WriteAsync(json, 0, json.Length, ct);
                resp.OutputStream.Close();
                return;
            }

            if (path == "/ping")
            {
                var okb = Encoding.UTF8.GetBytes("ok");
                resp.ContentType = "text/plain";
                resp.ContentLength64 = okb.Length;
                resp.StatusCode = 200;
                await resp.OutputStream.WriteAsync(okb, 0, okb.Length, ct);
                resp.OutputStream.Close();
                return;
            }

            resp.StatusCode = 404;
            resp.OutputStream.Close();
        }
        catch { try { resp.OutputStream.Close(); } catch { } }
    }

    /// <summary>Schickt Bytes als Antwort, auch fuer Range-Anfragen (Teilinhalte).</summary>
    private static async Task SchickeBytes(HttpListenerRequest req, HttpListenerResponse resp,
        byte[] daten, string mime, CancellationToken ct)
    {
        resp.ContentType = mime;
        resp.Headers.Add("Accept-Ranges", "bytes");
        resp.Headers.Add("Cache-Control", "no-cache");

        var range = req.Headers["Range"] ?? "";
        if (range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
        {
            // With no usable numbers the range covers the whole array. A start that fails to parse
            // leaves von at 0; an end that fails leaves bis at the last index.
            long von = 0, bis = daten.Length - 1;
            var teile = range[6..].Split('-');
            if (teile.Length == 2)
            {
                if (teile[0].Length > 0)
                {
                    long.TryParse(teile[0], out von);
                    if (teile[1].Length > 0) long.TryParse(teile[1], out bis);
                }
                // "bytes=-N" heisst: die letzten N Bytes.
                else if (long.TryParse(teile[1], out var letzte)) von = daten.Length - letzte;
            }
            // Clamping keeps von inside the data and bis between von and the last byte.
            // "bytes=900-5000" on 1000 bytes becomes 900 to 999, and a start past the end is
            // pulled back to the last byte.
            von = Math.Clamp(von, 0, Math.Max(0, daten.Length - 1));
            bis = Math.Clamp(bis, von, daten.Length - 1);
            var laenge = bis - von + 1;
            resp.StatusCode = 206;
            resp.ContentLength64 = laenge;
            resp.Headers.Add("Content-Range", $"bytes {von}-{bis}/{daten.Length}");
            // The casts to int are safe because von and bis are clamped inside the array, and a
            // byte array never holds more than int.MaxValue bytes.
            await resp.OutputStream.WriteAsync(daten, (int)von, (int)laenge, ct);
        }
        else
        {
            resp.StatusCode = 200;
            resp.ContentLength64 = daten.Length;
            await resp.OutputStream.WriteAsync(daten, 0, daten.Length, ct);
        }
        resp.OutputStream.Close();
    }

    private static string LadeOverlayHtml()
    {
        try
        {
            var asm = typeof(SKOverlayServer).Assembly;
            const string res = "Streamlauncher.Resources.sk_overlay.html";
            using var s = asm.GetManifestResourceStream(res);
            if (s != null)
            {
                using var reader = new StreamReader(s, Encoding.UTF8);
                return reader.ReadToEnd();
            }
        }
        catch { }
        return "<html><body style='background:transparent'><p style='color:red;font:16px sans-serif'>sk_overlay.html fehlt</p></body></html>";
    }
}

// ----- Server-Sent-Events -----

/// <summary>Ein sich selbst beendender SSE-Sender: jede Verbindung bekommt eine eigene
/// Warteschlange, aus der ein einzelner Schreiber die fertigen Rahmen auf den Strom legt.
/// Laeuft die Schlange voll oder dauert ein Schreiben laenger als die Zeitgrenze, wird die
/// Verbindung abgebrochen und aus der Liste genommen.
///
/// NICHT ins Einreihen greifen — setzt immer einen fertig gebauten SSE-Rahmen voraus.</summary>
public sealed class SseSchreiber
{
    public const int MaxWartend = 64;

    /// <summary>Wie viel ein einzelnes Beschreiben hoechstens dauern darf, bevor die Verbindung
    /// als tot gilt.</summary>
    public static readonly TimeSpan StandardZeitgrenze = TimeSpan.FromSeconds(5);

    private readonly Stream _strom;
    private readonly Action _abbrechen;
    private readonly Action<SseSchreiber> _weg;
    private readonly TimeSpan _zeitgrenze;
    private int _tot;
    private readonly Channel<byte[]> _schlange = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(MaxWartend)
        {
            SingleReader = true,
            // Nicht verwerfen, nicht blockieren: eine volle Schlange heisst, der Empfaenger nimmt
            // nichts mehr auf — er geht damit genauso weg wie einer, der die Zeitgrenze reisst.
            FullMode = BoundedChannelFullMode.Wait
        });

    /// <param name="strom">Der Schreibstrom der Verbindung (z. B. der vom Listener).</param>
    /// <param name="abbrechen">Trennt die Verbindung von unten gewaltsam.</param>
    /// <param name="weg">Nimmt den Sender aus der Liste der lebenden Verbindungen.</param>
    /// <param name="zeitgrenze">Optional; ohne Angabe gilt <see cref="StandardZeitgrenze"/>.</param>
    public SseSchreiber(Stream strom, Action abbrechen, Action<SseSchreiber> weg,
        TimeSpan? zeitgrenze = default)
    {
        _strom = strom;
        _abbrechen = abbrechen;
        _weg = weg;
        _zeitgrenze = zeitgrenze is { } z ? z : StandardZeitgrenze;
        // The single reader starts in the constructor, so frames queued right after construction
        // are written in order.
        _ = Task.Run(SchreibenAsync);
    }

    public bool Lebt => Volatile.Read(ref _tot) == 0;

    /// <summary>Legt einen fertigen Rahmen zur Zustellung an. Mehrere Aufrufer duerfen parallel
    /// anlegen.
    ///
    /// Meldet <c>false</c>, wenn der Sender schon aufgegeben hat oder die Schlange voll ist —
    /// dann wird die Verbindung beendet.</summary>
    public bool Einreihen(byte[] daten)
    {
        if (!Lebt) return false;
        // In Wait mode, TryWrite does not wait. It returns false when 64 frames are queued, and
        // that ends the connection.
        if (_schlange.Writer.TryWrite(daten)) return true;
        // Schlange voll = der Strom kommt nicht mehr raus; die Verbindung wird beendet.
        Beenden();
        return false;
    }

    /// <summary>Wirft diesen Empfaenger aus der Liste und kappt die Verbindung von unten ab.</summary>
    public void Beenden()
    {
        // Only the first caller gets past the exchange. Timeout, full queue, write error and Stop
        // can all meet here, but abort and list removal run exactly once.
        if (Interlocked.Exchange(ref _tot, 1) == 1) return;
        // Completing the channel ends ReadAllAsync in SchreibenAsync, so the writer task finishes.
        // Later TryWrite calls fail.
        _schlange.Writer.TryComplete();
        try { _abbrechen(); } catch { }
        try { _weg(this); } catch { }
    }

    private async Task SchreibenAsync()
    {
        try
        {
            await foreach (var daten in _schlange.Reader.ReadAllAsync())
            {
                var schreiben = EinmalAsync(daten);
                // A write that outlasts the time limit marks the connection as dead. The loop
                // returns instead of waiting on the hanging write.
                if (await Task.WhenAny(schreiben, Task.Delay(_zeitgrenze)) != schreiben)
                {
                    Beenden();
                    // This continuation observes a later fault of the abandoned write, so it is
                    // not left as an unobserved task exception.
                    _ = schreiben.ContinueWith(t => t.Exception,
                        TaskContinuationOptions.OnlyOnFaulted);
                    return;
                }
                await schreiben;
            }
        }
        catch { Beenden(); }
    }

    private async Task EinmalAsync(byte[] daten)
    {
        await _strom.WriteAsync(daten, 0, daten.Length);
        await _strom.FlushAsync();
    }
}
