// Stand-in für den Aktivitäts-Feed (AppStatus) und das Datei-Log (FileLog) von Streamlauncher:
// der Feed schreibt auf die Konsole, das Log nach streamlauncher.log im Datenordner.
namespace Streamlauncher.Services;

public sealed class AppStatus
{
    public static AppStatus Instance { get; } = new();

    public void AddActivity(string quelle, string text, string farbe)
    {
        Console.WriteLine($"[{quelle}] {text}");
        FileLog.Write(quelle, text);
    }
}

public static class FileLog
{
    private static readonly object Sperre = new();

    public static void Write(string quelle, string text)
    {
        lock (Sperre)
        {
            Directory.CreateDirectory(App.DatenOrdner);
            File.AppendAllText(Path.Combine(App.DatenOrdner, "streamlauncher.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{quelle}] {text}{Environment.NewLine}");
        }
    }
}
