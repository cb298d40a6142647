/*
 * Drives the overlay HTTP server through a Buehne with a real HttpClient on the Buehne's port. The
 * first test covers the page, ping, the JSON config built from the images in ZustandsOrdner, state
 * images and the avatar, 404 answers, and byte-range reads of a sound stored with LegeTonAb. The
 * second counts a connected event stream and expects it to drop out after disposal once writes are
 * attempted. The third expects applied settings to push a style event and move the server to a new
 * port, and a blocked port to be logged rather than thrown.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;

namespace Streamlauncher.Tests;

/// <summary>Der Overlay-Server, wie das Modul ihn startet.</summary>
public class OverlayTests
{
    [Fact]
    public async Task Overlay_liefert_Seite_Bilder_und_Ton()
    {
        // A fresh temporary folder keeps the image set exactly as written here, so the config can
        // be expected to list exactly one state.
        var ordner = Directory.CreateTempSubdirectory("sk-bilder").FullName;
        File.WriteAllBytes(Path.Combine(ordner, "idle.png"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(ordner, "logo.gif"), [4, 5]);
        using var b = new Buehne(s => { s.ZustandsOrdner = ordner; s.AvatarPfad = Path.Combine(ordner, "logo.gif"); });
        using var http = new HttpClient { BaseAddress = new($"http://localhost:{b.Port}") };

        Assert.Contains("new EventSource('/events')", await http.GetStringAsync("/"));
        Assert.Equal("ok", await http.GetStringAsync("/ping"));
        var stil = JsonDocument.Parse(await http.GetStringAsync("/config")).RootElement;
        // Only idle.png is a state image, so the array holds just "idle". logo.gif is set as
        // AvatarPfad, and logo reports true.
        Assert.Equal("idle", stil.GetProperty("zustaende")[0].GetString());
        Assert.Equal(1, stil.GetProperty("zustaende").GetArrayLength());
        Assert.True(stil.GetProperty("logo").GetBoolean());
        Assert.Equal([1, 2, 3], await http.GetByteArrayAsync("/zustand/idle.png"));
        // happy.png was never written, so a state without an image file answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/zustand/happy.png")).StatusCode);
        Assert.Equal([4, 5], await http.GetByteArrayAsync("/avatar"));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/gibtsnicht")).StatusCode);

        var ton = b.Modul.OverlaySrv.LegeTonAb([10, 11, 12, 13, 14]);
        Assert.Equal([10, 11, 12, 13, 14], await http.GetByteArrayAsync(ton));
        // Range 1-2 is inclusive. Of the five stored bytes 10 to 14 it returns positions 1 and 2,
        // which are 11 and 12, with Content-Range "bytes 1-2/5".
        var teil = new HttpRequestMessage(HttpMethod.Get, ton) { Headers = { Range = new RangeHeaderValue(1, 2) } };
        var antwort = await http.SendAsync(teil);
        Assert.Equal(HttpStatusCode.PartialContent, antwort.StatusCode);
        Assert.Equal("bytes 1-2/5", antwort.Content.Headers.ContentRange!.ToString());
        Assert.Equal([11, 12], await antwort.Content.ReadAsByteArrayAsync());
        // A range with no start and an end of 2 is sent as bytes=-2, an HTTP suffix range, so the
        // expected bytes are 13 and 14.
        teil = new HttpRequestMessage(HttpMethod.Get, ton) { Headers = { Range = new RangeHeaderValue(null, 2) } };
        Assert.Equal([13, 14], await (await http.SendAsync(teil)).Content.ReadAsByteArrayAsync());   // die letzten zwei
    }

    [Fact]
    public async Task Ereignisse_erreichen_verbundene_Browserquellen()
    {
        using var b = new Buehne();
        var srv = b.Modul.OverlaySrv;
        Assert.Equal(0, srv.LiveClientCount);
        var sse = await b.EreignisseAsync();
        Assert.Equal(1, srv.LiveClientCount);
        b.Modul.ZeigeZustand("love");
        Assert.Equal("love", (await sse.WartenAsync("zustand")).GetProperty("zustand").GetString());

        // Eine getrennte Quelle fällt beim Schreiben heraus.
        sse.Dispose();
        // Disposing the reader alone does not change the count. The loop keeps causing writes
        // through ZeigeZustand for at most 50 rounds of 100 ms, about five seconds, until the
        // count reaches zero.
        for (var i = 0; i < 50 && srv.LiveClientCount > 0; i++)
        {
            b.Modul.ZeigeZustand("idle");
            await Task.Delay(100);
        }
        Assert.Equal(0, srv.LiveClientCount);
    }

    [Fact]
    public async Task Gespeicherte_Anzeige_zieht_das_Overlay_nach()
    {
        using var b = new Buehne();
        var alterPort = b.Port;
        using (var sse = await b.EreignisseAsync())
        {
            b.S.OverlayFarbe = "#FF0000";
            // The port stays the same here, and the open event stream is expected to receive a
            // style event carrying the new colour.
            b.Modul.EinstellungenUebernommen(alterPort);
            Assert.Equal("#FF0000", (await sse.WartenAsync("style")).GetProperty("farbe").GetString());
        }

        b.S.OverlayPort = Buehne.FreierPort();
        // With a different OverlayPort, the same call is expected to leave the server running on
        // that new port.
        b.Modul.EinstellungenUebernommen(alterPort);
        Assert.Equal(b.S.OverlayPort, b.Modul.OverlaySrv.Port);
        Assert.True(b.Modul.OverlaySrv.IsRunning);

        // Ein belegter Port wird gemeldet, nicht geworfen.
        b.Modul.OverlaySrv.Stop();
        // Holding a TcpListener on the port makes the restart through OverlayStarten unable to
        // bind.
        using var belegt = new TcpListener(IPAddress.Loopback, b.Port);
        belegt.Start();
        b.Modul.OverlayStarten();
        Assert.False(b.Modul.OverlaySrv.IsRunning);
        Assert.Contains($"Port {b.Port} ist nicht frei", b.Log);
    }
}
