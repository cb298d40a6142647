// Stand-in für die Streamer.bot-Anbindung von Streamlauncher: reicht Raids weiter.
namespace Streamlauncher.Services;

public sealed class SbRaidEvent
{
    public string User { get; set; } = "";
    public int ViewerCount { get; set; }
}

public sealed class StreamerBotService
{
    public static StreamerBotService Instance { get; } = new();

    public event Action<SbRaidEvent>? RaidReceived;

    public void RaidEmpfangen(SbRaidEvent ev) => RaidReceived?.Invoke(ev);
}
