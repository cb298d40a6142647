// Stand-in für den KI-Anbieter, der hier nicht zu erreichen ist: ein kleiner HTTP-Server auf
// localhost, der das Anthropic-Messages- und das OpenAI-Chat-Protokoll spricht und seine Antwort
// aus der Anfrage baut: Er wiederholt die letzte Zeile der Nachricht (die Frage des Zuschauers),
// mit "[froh] " davor, wenn der System-Prompt ein Stimmungswort verlangt und die Frage keins trägt.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Streamlauncher.Services;

namespace Streamlauncher.Host;

public sealed class KiAttrappe : IDisposable
{
    private readonly HttpListener _listener;

    /// <summary>Basisadresse für den KI-Zugang, z. B. http://localhost:51234/v1.</summary>
    public string Adresse { get; }

    /// <summary>Die zuletzt erhaltene Anfrage, wie der Anbieter sie sieht.</summary>
    public JObject? LetzteAnfrage { get; private set; }

    public KiAttrappe()
    {
        var frei = new TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        var port = ((IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();
        _listener = ListenerBinding.Starten(port, Reichweite.Lokal);
        Adresse = $"http://localhost:{port}/v1";
        _ = Task.Run(SchleifeAsync);
    }

    private async Task SchleifeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { await BeantwortenAsync(ctx); }
            catch { ctx.Response.StatusCode = 400; }
            ctx.Response.Close();
        }
    }

    private async Task BeantwortenAsync(HttpListenerContext ctx)
    {
        var anthropic = ctx.Request.Url!.AbsolutePath.EndsWith("/messages");
        var schluessel = anthropic ? ctx.Request.Headers["x-api-key"] : ctx.Request.Headers["Authorization"]?[7..];
        var anfrage = JObject.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync());
        LetzteAnfrage = anfrage;

        JObject antwort;
        if (string.IsNullOrWhiteSpace(schluessel))
        {
            ctx.Response.StatusCode = 401;
            antwort = new JObject { ["error"] = new JObject { ["message"] = "API-Schlüssel fehlt" } };
        }
        else
        {
            var nachrichten = (JArray)anfrage["messages"]!;
            var system = (string?)(anthropic ? anfrage["system"] : nachrichten[0]["content"]) ?? "";
            var zeile = ((string?)nachrichten.Last!["content"] ?? "").Trim().Split('\n')[^1].Trim();
            if (zeile.Length > 1 && zeile.StartsWith('"') && zeile.EndsWith('"'))
                zeile = JsonConvert.DeserializeObject<string>(zeile) ?? "";
            var text = (system.Contains("Stimmungswort") && !zeile.StartsWith('[') ? "[froh] " : "") + zeile;
            antwort = anthropic
                ? new JObject { ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = text }) }
                : new JObject { ["choices"] = new JArray(new JObject { ["message"] = new JObject { ["role"] = "assistant", ["content"] = text } }) };
        }
        var bytes = Encoding.UTF8.GetBytes(antwort.ToString());
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() => _listener.Close();
}
