/*
 * Checks an answer before it goes out. It first maps full stops from other scripts to '.', then
 * tests for link schemes and for domain names in plain, spaced or spelled-out form. A match
 * returns the trimmed text with a German reason. Otherwise leading command characters are
 * stripped, and the reason is null unless nothing is left.
 */
using System.Text.RegularExpressions;

namespace Streamlauncher.Modules.Sidekick;

public static class AusgabeFilter
{
    private const string Endungen =
        "com|de|net|org|tv|gg|io|ly|me|co|info|biz|xyz|at|ch|eu|uk|us|ru|fr|nl|pl|" +
        "app|dev|link|live|shop|store|site|online|club|top|to|be|cc|ws|sh|gl|bio|" +
        "page|click|win|tk|ml|ga|cf|gq";

    /// <summary>
    /// Matches at least two letters, digits or hyphens, a dot, then a listed ending not followed by
    /// a letter or digit. "abc.de" matches; "abc.def" does not.
    /// </summary>
    static readonly Regex Dicht = new(
        @"[\p{L}\p{N}-]{2,}\.(?:" + Endungen + @")(?![\p{L}\p{N}])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Needs whitespace on both sides of the dot, as in "abc . de".
    /// </summary>
    static readonly Regex Gespreizt = new(
        @"[\p{L}\p{N}-]{2,}\s+\.\s+(?:" + Endungen + @")(?![\p{L}\p{N}])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // Ein Satzpunkt nach dem Namen, sofort eine Seite dahinter
    static readonly Regex Satzende = new(
        @"[\p{L}\p{N}-]{2,}\.\s+(?:com|de|net|org|tv|gg|io)(?![\p{L}\p{N}])",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Catches a written-out "punkt" or "dot", optionally in brackets, as in "abc (dot) com".
    /// </summary>
    static readonly Regex Ausgeschrieben = new(
        @"[\p{L}\p{N}-]{2,}\s*[\(\[\{]?\s*(?:punkt|dot)\s*[\)\]\}]?\s*(?:" + Endungen + @")(?![\p{L}\p{N}])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // hxxp ist die Schreibweise, mit der Adressen harmlos aussehen sollen. Dazu kommt
    // die gespreizte Form (« https : // »).
    static readonly Regex Schema = new(
        @"(?:https?|hxxps?|ftp)\s*:\s*/\s*/|://|\bwww\s*\.",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static (string Text, string? Grund) Pruefen(string antwort)
    {
        var text = (antwort ?? "").Trim();

        // Punkte aus anderen Schriftsystemen werden vor der Prüfung zum üblichen Punkt.
        var einheitlich = text
            .Replace('。', '.')
            .Replace('．', '.')
            .Replace('﹒', '.')
            .Replace('․', '.');

        // The regexes test the normalized copy, but the returned text keeps the original
        // characters.
        if (Schema.IsMatch(einheitlich)) return (text, "enthält einen Link");
        if (Dicht.IsMatch(einheitlich)) return (text, "enthält eine Domain");
        if (Gespreizt.IsMatch(einheitlich)) return (text, "enthält eine Domain");
        if (Satzende.IsMatch(einheitlich)) return (text, "enthält eine Domain");
        if (Ausgeschrieben.IsMatch(einheitlich)) return (text, "enthält eine Domain");

        // Am Anfang Befehlszeichen, Schrägstriche, Leerraum und unsichtbare Zeichen abschälen.
        int n = 0;
        // Stops at the first other character, so "!! /hi" gives n = 4 and "hi".
        while (n < text.Length)
        {
            char c = text[n];
            if (c is '!' or '.' or '/' or '\\' || char.IsWhiteSpace(c)
                || c is '\u200B' or '\u200C' or '\u200D' or '\uFEFF')
            { n++; continue; }
            break;
        }
        text = text[n..].Trim();
        if (text.Length == 0) return ("", "bestand nur aus Befehlszeichen");

        return (text, null);
    }
}
