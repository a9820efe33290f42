/*
 * Holds the EN/FR choice in a BepInEx config entry and maps fixed English strings to French from
 * an embedded resource table. T returns its input unless French is on and the table holds that
 * exact string; F translates a format template before filling it in. The table is parsed on the
 * first French lookup and then kept. SetFrench stores the new choice and then re-letters every
 * recorded card.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using static LanroRex.LanroRex;

namespace LanroRex;

public static class Loc
{
    private static ConfigEntry<string> _language;
    private static Dictionary<string, string> _french;
    private const string Arrow = " => ";

    /// <summary>
    /// False until Bind has run; surrounding spaces and letter case are ignored, so " fr " also
    /// gives French.
    /// </summary>
    public static bool French => _language != null && _language.Value.Trim().ToUpperInvariant() == "FR";

    internal static void Bind(ConfigFile config)
    {
        _language = config.Bind("General", "Language", "EN", new ConfigDescription(
            "Language of this pack's cards and texts: EN (English) or FR (French)."
            + " Only changes what you see, so players can use different languages together.",
            new AcceptableValueList<string>("EN", "FR")));
    }

    /// <summary>Flips the language at runtime (in-game toggle).</summary>
    internal static void SetFrench(bool french)
    {
        if (_language == null)
        {
            return;
        }
        _language.Value = french ? "FR" : "EN";
        CardLanguage.ApplyAll();
    }

    /// <summary>Translate a fixed English string IF French and the string is known (else unchanged).</summary>
    public static string T(string en)
    {
        if (!French || string.IsNullOrEmpty(en))
        {
            return en;
        }
        return Table.TryGetValue(en, out var fr) ? fr : en;
    }

    /// <summary>Translate a format template (identical in both languages) then fill it in.</summary>
    public static string F(string enTemplate, params object[] args) => string.Format(T(enTemplate), args);

    /// <summary>
    /// Loaded once: a missing resource caches an empty map, so its warning is logged a single time
    /// and every later lookup falls back to English.
    /// </summary>
    private static Dictionary<string, string> Table => _french ?? (_french = Load("fr"));

    private static Dictionary<string, string> Load(string language)
    {
        var map = new Dictionary<string, string>();
        using (var stream = typeof(Loc).Assembly.GetManifestResourceStream("LanroRex.Lang." + language + ".txt"))
        {
            if (stream == null)
            {
                Log.LogWarning("Translation file not found: " + language);
                return map;
            }
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    // Splits at the first arrow, so an English key cannot contain " => " while the
                    // French side may. A line starting with the arrow has no key and is skipped.
                    var split = line.IndexOf(Arrow, System.StringComparison.Ordinal);
                    if (split <= 0)
                    {
                        continue;
                    }
                    string from = Unescape(line.Substring(0, split));
                    string to = Unescape(line.Substring(split + Arrow.Length));
                    if (to.Length > 0)   // empty target = not translated yet, keep English
                    {
                        // A later line with the same English key overwrites the earlier one.
                        map[from] = to;
                    }
                }
            }
        }
        Log.LogInfo($"Loaded {map.Count} {language} translations");
        return map;
    }

    /// <summary>
    /// Turns the two characters backslash and n into a line break, so one table line can hold
    /// multi-line card text.
    /// </summary>
    private static string Unescape(string s) => s.Replace("\\n", "\n");
}
