// Stand-in für den Twitch-Dienst von Streamlauncher: Verbindung (BroadcasterId), Kanalpunkte-
// Belohnungen, Chat-Eingang, Einlösungen und Chat-Nachrichten als Bot. Der Host-Stand-in speist
// den Eingang von der Konsole und zeigt, was der Bot schreibt.
namespace Streamlauncher.Services;

public sealed class TwitchService
{
    public static TwitchService Instance { get; } = new();

    private readonly List<TwitchReward> _belohnungen = new();

    /// <summary>Gesetzt, solange mit Twitch verbunden.</summary>
    public string? BroadcasterId { get; set; }

    public event Action<TwitchChatMessage>? ChatMessageReceived;
    public event Action<TwitchRedemption>? RewardRedeemed;
    public event Action<string>? ChatMessageSent;

    /// <summary>Legt die Belohnung an; null ohne Verbindung oder bei einem Titel, den es schon gibt.</summary>
    public Task<TwitchReward?> CreateRewardAsync(TwitchReward belohnung)
    {
        lock (_belohnungen)
        {
            if (string.IsNullOrEmpty(BroadcasterId)
                || _belohnungen.Any(b => string.Equals(b.Title, belohnung.Title, StringComparison.OrdinalIgnoreCase)))
                return Task.FromResult<TwitchReward?>(null);
            _belohnungen.Add(belohnung);
            return Task.FromResult<TwitchReward?>(belohnung);
        }
    }

    /// <summary>Schreibt als Bot in den Chat; false ohne Verbindung.</summary>
    public Task<bool> SendChatMessageAsync(string text)
    {
        if (string.IsNullOrEmpty(BroadcasterId)) return Task.FromResult(false);
        ChatMessageSent?.Invoke(text);
        return Task.FromResult(true);
    }

    public void ChatEmpfangen(TwitchChatMessage nachricht) => ChatMessageReceived?.Invoke(nachricht);

    public void EinloesungEmpfangen(TwitchRedemption einloesung) => RewardRedeemed?.Invoke(einloesung);
}

public sealed class TwitchReward
{
    public string Title { get; set; } = "";
    public int Cost { get; set; }
    public bool IsUserInputRequired { get; set; }
    public string Prompt { get; set; } = "";
    public string BackgroundColor { get; set; } = "";
    public bool IsEnabled { get; set; }
}

public sealed record TwitchChatMessage(string User, string Message);

public sealed record TwitchRedemption(string RewardTitle, string User, string UserInput);
