/*
 * Parses key=value config lines into settings that start from defaults. Blank lines, lines
 * starting with # or ;, lines with no key and invalid values are ignored, so a bad line keeps the
 * default or an earlier value. Keys match case-insensitively with underscores removed, so
 * Gift_Name matches giftname, and later lines override earlier ones.
 */
using System.Globalization;

namespace Sydania.Bills;

public sealed class Settings
{
    public Uri Url { get; private set; } = new("ws://localhost:21213/");
    public string GiftName { get; private set; } = "Rose";
    public int Bills { get; private set; } = 8;
    public bool Enabled { get; private set; } = true;
    public string TestKey { get; private set; } = "F8";
    public string PanicKey { get; private set; } = "F9";
    public string LogLevel { get; private set; } = "info";

    public static Settings Parse(IEnumerable<string> lines)
    {
        var settings = new Settings();
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] is '#' or ';') continue;
            int equals = line.IndexOf('=');
            if (equals <= 0) continue;
            string key = line[..equals].Trim().Replace("_", "").ToLowerInvariant();
            string value = line[(equals + 1)..].Trim();
            switch (key)
            {
                case "url":
                    // Only absolute ws or wss URLs with a host and no fragment are accepted.
                    if (Uri.TryCreate(value, UriKind.Absolute, out Uri? url) && url.Scheme is "ws" or "wss"
                        && url.Host.Length > 0 && url.Fragment.Length == 0)
                        settings.Url = url;
                    break;
                case "giftname":
                    if (value.Length > 0) settings.GiftName = value;
                    break;
                case "bills":
                    // NumberStyles.None rejects signs and spaces; values outside 1 to 10 are
                    // ignored.
                    if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int bills) &&
                        bills is >= 1 and <= 10) settings.Bills = bills;
                    break;
                case "enabled":
                    if (bool.TryParse(value, out bool enabled)) settings.Enabled = enabled;
                    break;
                case "testkey":
                case "panickey":
                    string keyName = value.ToUpperInvariant();
                    if (IsFunctionKey(keyName))
                    {
                        if (key == "testkey") settings.TestKey = keyName;
                        else settings.PanicKey = keyName;
                    }
                    break;
                case "loglevel":
                    string level = value.ToLowerInvariant();
                    if (level is "debug" or "info") settings.LogLevel = level;
                    break;
            }
        }
        // Equal keys would make one press trigger Panic, which wins; the test key moves to F8 or
        // F9 instead, e.g. both set to F8 leaves test F9 and panic F8.
        if (settings.TestKey == settings.PanicKey)
            settings.TestKey = settings.PanicKey == "F8" ? "F9" : "F8";
        return settings;
    }

    /// <summary>
    /// Accepts F1 to F12 only in canonical form; the round-trip comparison rejects forms like F08.
    /// </summary>
    private static bool IsFunctionKey(string value) =>
        value.Length >= 2 && value[0] == 'F'
        && int.TryParse(value[1..], NumberStyles.None, CultureInfo.InvariantCulture, out int number)
        && number is >= 1 and <= 12 && value == "F" + number.ToString(CultureInfo.InvariantCulture);
}
