// Stand-in für die App-Klasse von Streamlauncher: die App-Einstellungen, die das Modul liest
// (eigener Kanal, Bot-Konto), und der Datenordner der App. Der Host-Stand-in füllt sie.
namespace Streamlauncher;

public static class App
{
    public static AppEinstellungen Settings { get; } = new();

    /// <summary>Datenordner der App: sk_config.json, ki_anbieter.json, streamlauncher.log.</summary>
    public static string DatenOrdner { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Streamlauncher");
}

public sealed class AppEinstellungen
{
    public string TwitchName { get; set; } = "";
    public string BotLogin { get; set; } = "";
}
