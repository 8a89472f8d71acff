/*
 * Checks how Settings.Parse reads key=value lines, comparing a tuple of every parsed field.
 */
namespace Sydania.Bills.Tests;

public class SettingsTests
{
    private static (string, string, int, bool, string, string, string) Values(Settings settings) =>
        (settings.Url.ToString(), settings.GiftName, settings.Bills, settings.Enabled, settings.TestKey, settings.PanicKey, settings.LogLevel);

    [Fact]
    public void ParseReadsEveryKeyIgnoringCaseUnderscoresAndComments()
    {
        // Comments are skipped, spaces are trimmed, and key case and underscores are ignored, so
        // giftname overrides Gift_Name; key names are upper-cased and the log level lower-cased.
        Settings settings = Settings.Parse([
            "# gift_name=Lion", "URL = wss://example.test:9000/events", "Gift_Name=Lion", "giftname=Galaxy",
            "bills=10", "enabled=False", "test_key=f2", "PANIC_KEY=F12", "log_level=DEBUG"]);
        Assert.Equal(("wss://example.test:9000/events", "Galaxy", 10, false, "F2", "F12", "debug"), Values(settings));
    }

    [Fact]
    public void ParseKeepsDefaultsForInvalidValues()
    {
        // Each bad value keeps the default: a non-ws scheme, a fragment, a missing scheme, an
        // empty name, bills outside 1 to 10 or with a sign, a non-boolean enabled, keys other than
        // F1 to F12 or with a leading zero, an unknown level, and lines with no key or no '='.
        Settings settings = Settings.Parse([
            "url=http://localhost:21213/", "url=ws://localhost/#part", "url=localhost", "gift_name=", "bills=0",
            "bills=11", "bills=+5", "enabled=yes", "test_key=F13", "test_key=F01", "panic_key=8",
            "log_level=trace", "=Lion", "bills"]);
        Assert.Equal(("ws://localhost:21213/", "Rose", 8, true, "F8", "F9", "info"), Values(settings));
    }

    [Fact]
    public void EqualKeysMoveTheTestKey()
    {
        // A panic key set to the default test key pushes the test key to F9, and a clash on F3
        // puts the test key back on F8.
        Assert.Equal("F9", Settings.Parse(["panic_key=F8"]).TestKey);
        Assert.Equal("F8", Settings.Parse(["test_key=F3", "panic_key=F3"]).TestKey);
    }
}
