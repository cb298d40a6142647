// Stand-in für die Netz-Helfer von Streamlauncher: HttpListener nur auf dieser Maschine,
// der Wächter gegen Aufrufer von anderen Geräten und die CORS-Regel.
using System.Net;

namespace Streamlauncher.Services;

public enum Reichweite { Lokal }

public static class ListenerBinding
{
    /// <summary>Startet einen Listener auf localhost:port; ein belegter Port wirft.</summary>
    public static HttpListener Starten(int port, Reichweite reichweite)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        return listener;
    }
}

public static class AnfrageWaechter
{
    /// <summary>Nur Aufrufer von dieser Maschine; alle anderen bekommen 403.</summary>
    public static bool LokalZulassen(HttpListenerContext ctx)
    {
        if (ctx.Request.RemoteEndPoint is { } ende && IPAddress.IsLoopback(ende.Address)) return true;
        ctx.Response.StatusCode = 403;
        ctx.Response.Close();
        return false;
    }
}

public static class CorsPolicy
{
    /// <summary>Fremde Seiten dürfen nur lesen, wo es erlaubt ist.</summary>
    public static void Apply(HttpListenerRequest req, HttpListenerResponse resp, bool erlaubt)
    {
        if (erlaubt && req.Headers["Origin"] is { Length: > 0 } herkunft)
            resp.Headers["Access-Control-Allow-Origin"] = herkunft;
    }
}
