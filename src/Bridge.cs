/*
 * Turns gift events from the socket thread into queued actions that the game thread executes
 * later. Receive parses each JSON event, keeps only the configured gift once its streak has ended,
 * and enqueues a descriptor; Test enqueues one directly. Drain, called each frame, dequeues
 * descriptors and asks the wallet game to add the configured bill count for each. Panic and
 * ClearPending empty the queue and bump a generation counter under the same lock, so an event that
 * was mid-parse during a cancel is not queued afterwards.
 */
using System.Globalization;
using System.Text.Json;

namespace Sydania.Bills;

public sealed class Bridge
{
    private readonly Settings settings;
    private readonly IWalletGame game;
    private readonly Action<string> log;
    /// <summary>
    /// Guards pending and generation, which both the socket thread and the game thread touch.
    /// </summary>
    private readonly object gate = new();
    private readonly Queue<string> pending = new();
    /// <summary>
    /// Incremented on every cancel; Receive compares it before enqueueing.
    /// </summary>
    private long generation;

    public Bridge(Settings settings, IWalletGame game, Action<string> log)
    {
        this.settings = settings;
        this.game = game;
        this.log = log;
    }

    public void Receive(string json)
    {
        long receivedGeneration;
        // Snapshot taken before parsing, so a cancel that lands while this event is being parsed
        // makes the later generation check reject it.
        lock (gate) receivedGeneration = generation;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (ReadText(root, "event") != "gift") return;
            if (!Get(root, "data", out JsonElement data) || data.ValueKind != JsonValueKind.Object)
            {
                log("Gift ignored: missing data.");
                return;
            }
            string gift = ReadText(data, "giftName");
            // Falls back to a nested giftDetails.giftName when the flat field is empty or absent.
            if (gift.Length == 0 && Get(data, "giftDetails", out JsonElement details))
                gift = ReadText(details, "giftName");
            // Viewer name tries user.nickname, then nickname, then uniqueId, then a placeholder;
            // it only appears in the log text.
            string viewer = Get(data, "user", out JsonElement user) ? ReadText(user, "nickname") : "";
            if (viewer.Length == 0) viewer = ReadText(data, "nickname");
            if (viewer.Length == 0) viewer = ReadText(data, "uniqueId");
            if (viewer.Length == 0) viewer = "unknown viewer";
            // Zero, negative or unreadable counts become 1. The count is logged only: one queue
            // entry is made either way, so a streak of 5 still adds Bills once.
            int repeats = Math.Max(1, ReadNumber(data, "repeatCount", 1));
            string descriptor = $"gift={LogText(gift)} viewer={LogText(viewer)} repeatCount={repeats}";
            string outcome;
            if (!settings.Enabled) outcome = "disabled";
            else if (!string.Equals(gift, settings.GiftName, StringComparison.OrdinalIgnoreCase)) outcome = "no matching gift";
            else if (WaitingForEnd(data)) outcome = "waiting for end of streak";
            else lock (gate)
            {
                    if (receivedGeneration != generation) outcome = "cancelled";
                    else
                    {
                        pending.Enqueue(descriptor);
                        outcome = "queued";
                    }
                }
            // Every gift event is logged with its outcome, including unmatched and cancelled ones.
            log($"Gift: {descriptor}, {outcome}.");
        }
        catch (JsonException)
        {
            // Only parse errors are caught here; any other exception reaches the socket, which
            // logs it and keeps reading.
            log("Ignored malformed JSON event.");
        }
    }

    public void Test()
    {
        if (!settings.Enabled) { log("Test action ignored: disabled."); return; }
        // Test entries skip the gift checks and the generation check.
        lock (gate) pending.Enqueue("test key");
    }

    public void Drain()
    {
        int count;
        // The count is fixed first, so entries added during the loop wait for the next frame; the
        // Count check inside covers a cancel that empties the queue mid-loop.
        lock (gate) count = pending.Count;
        for (int index = 0; index < count; index++)
        {
            string descriptor;
            lock (gate)
            {
                if (pending.Count == 0) break;
                descriptor = pending.Dequeue();
            }
            string result;
            // AddBills runs outside the lock so the socket thread can keep queuing meanwhile; a
            // throw is logged as a failed result and the loop moves to the next entry.
            try { result = game.AddBills(settings.Bills); }
            catch (Exception exception)
            { result = "failed (" + exception.GetType().Name + "): " + LogText(exception.Message); }
            log($"Action ({descriptor}, {settings.Bills} bills): {result}");
        }
    }

    public void Panic() => Cancel("Panic");
    public void ClearPending() => Cancel("Session change");

    private void Cancel(string reason)
    {
        int dropped;
        lock (gate)
        {
            generation++;
            dropped = pending.Count;
            pending.Clear();
        }
        log($"{reason}: cancelled {dropped} queued action(s).");
    }

    /// <summary>
    /// True when repeatEnd is present and not true, unless giftType is a non-negative value other
    /// than 1. Example: repeatEnd=false with no giftType gives true and the event is skipped;
    /// repeatEnd=false with giftType=2 gives false and it is queued.
    /// </summary>
    private static bool WaitingForEnd(JsonElement data)
    {
        if (!Get(data, "repeatEnd", out JsonElement end)) return false;
        int type = ReadNumber(data, "giftType", -1);
        if (type >= 0 && type != 1) return false;
        return end.ValueKind is not JsonValueKind.True;
    }

    private static bool Get(JsonElement element, string key, out JsonElement value)
    {
        value = default;
        // Non-object elements report the key as missing, so callers can probe any value without
        // TryGetProperty throwing.
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out value);
    }

    /// <summary>
    /// Non-string values read as empty; strings come back trimmed.
    /// </summary>
    private static string ReadText(JsonElement element, string key) =>
        !Get(element, key, out JsonElement value) || value.ValueKind != JsonValueKind.String
            ? "" : (value.GetString() ?? "").Trim();

    private static int ReadNumber(JsonElement element, string key, int fallback)
    {
        if (!Get(element, key, out JsonElement value)) return fallback;
        // Accepts a JSON integer that fits an int, or a string holding one such as "3"; decimals,
        // overflow and other kinds give the fallback.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number)) return number;
        return value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out number) ? number : fallback;
    }

    /// <summary>
    /// Caps text at 120 characters and replaces control characters with spaces, so viewer-supplied
    /// text cannot break a log entry across lines.
    /// </summary>
    private static string LogText(string value)
    {
        int length = Math.Min(value.Length, 120);
        char[] text = value[..length].ToCharArray();
        for (int index = 0; index < text.Length; index++)
            if (char.IsControl(text[index])) text[index] = ' ';
        return new string(text);
    }
}
