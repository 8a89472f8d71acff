/*
 * Drives Bridge through gift events, keys, panic and session changes, and reads every outcome from
 * one shared log list. Create wires a GameWallet and the bridge to that same list, so wallet
 * results and bridge messages appear in call order. Receive and Test only queue; nothing reaches
 * the wallet until Drain, and in these runs the wallet reports the skipped message.
 */
namespace Sydania.Bills.Tests;

public class BridgeTests
{
    private const string Skipped = "Skipped: The full Windows x64 game is required.";
    private readonly List<string> log = [];

    private Bridge Create(params string[] settings) =>
        new(Settings.Parse(settings), new GameWallet(log.Add), log.Add);

    /// <summary>
    /// Builds a gift event from a viewer nicknamed Ann, and splices rest into data so callers can
    /// replace the default repeatEnd flag.
    /// </summary>
    private static string Gift(string name, string rest = "\"repeatEnd\":true") =>
        $"{{\"event\":\"gift\",\"data\":{{\"giftName\":\"{name}\",\"user\":{{\"nickname\":\"Ann\"}},{rest}}}}}";

    [Fact]
    public void MatchingGiftIsQueuedOnceAndDrained()
    {
        Bridge bridge = Create("gift_name=rose", "bills=3");
        bridge.Receive(Gift("Rose", "\"repeatEnd\":true,\"repeatCount\":5"));
        // The second Drain finds an empty queue, which shows the action ran only once.
        bridge.Drain();
        bridge.Drain();
        Assert.Equal([
            "Gift: gift=Rose viewer=Ann repeatCount=5, queued.",
            $"Action (gift=Rose viewer=Ann repeatCount=5, 3 bills): {Skipped}"], log);
    }

    [Fact]
    public void GiftsThatAreNotQueuedLogTheirOutcome()
    {
        Bridge bridge = Create();
        bridge.Receive(Gift("Lion"));
        // repeatCount comes as the string "4" and is still read, and repeatEnd false holds the
        // gift until the streak ends.
        bridge.Receive(Gift("Rose", "\"repeatEnd\":false,\"repeatCount\":\"4\""));
        // With giftType present and no repeatEnd, the gift queues at once, and repeatCount
        // defaults to 1.
        bridge.Receive(Gift("Rose", "\"giftType\":1"));
        // The gift name is read from giftDetails and the viewer falls back to uniqueId, whose
        // newline becomes a space.
        bridge.Receive("{\"event\":\"gift\",\"data\":{\"giftDetails\":{\"giftName\":\"Lion\"},\"uniqueId\":\"bo\\nb\"}}");
        bridge.Receive("{\"event\":\"gift\",\"data\":[]}");
        bridge.Receive("{\"event\":\"chat\",\"data\":{}}");
        bridge.Receive("{\"event\":");
        bridge.Drain();
        Assert.Equal([
            "Gift: gift=Lion viewer=Ann repeatCount=1, no matching gift.",
            "Gift: gift=Rose viewer=Ann repeatCount=4, waiting for end of streak.",
            "Gift: gift=Rose viewer=Ann repeatCount=1, queued.",
            "Gift: gift=Lion viewer=bo b repeatCount=1, no matching gift.",
            "Gift ignored: missing data.",
            "Ignored malformed JSON event.",
            $"Action (gift=Rose viewer=Ann repeatCount=1, 8 bills): {Skipped}"], log);
    }

    [Fact]
    public void PanicAndSceneChangeCancelQueuedActions()
    {
        Bridge bridge = Create();
        bridge.Receive(Gift("Rose"));
        // Test queues without logging, so Panic cancels two actions: the gift and this one.
        bridge.Test();
        bridge.Panic();
        bridge.Test();
        // ClearPending cancels the one action queued after the panic, so Drain has nothing to run.
        bridge.ClearPending();
        bridge.Drain();
        Assert.Equal([
            "Gift: gift=Rose viewer=Ann repeatCount=1, queued.",
            "Panic: cancelled 2 queued action(s).",
            "Session change: cancelled 1 queued action(s)."], log);
    }

    [Fact]
    public void TestKeyQueuesOneActionUnlessDisabled()
    {
        Bridge disabled = Create("enabled=false");
        // When disabled, the bridge refuses both the test key and gifts before queuing.
        disabled.Test();
        disabled.Receive(Gift("Rose"));
        disabled.Drain();
        Bridge bridge = Create();
        bridge.Test();
        bridge.Drain();
        Assert.Equal([
            "Test action ignored: disabled.",
            "Gift: gift=Rose viewer=Ann repeatCount=1, disabled.",
            $"Action (test key, 8 bills): {Skipped}"], log);
    }

    [Fact]
    public void GameFailureIsLoggedAndLaterActionsStillRun()
    {
        var bridge = new Bridge(Settings.Parse([]), new FailingGame(), log.Add);
        bridge.Test();
        bridge.Test();
        // Each failure logs the exception's type and message with the newline flattened, and the
        // first failure does not stop the second action.
        bridge.Drain();
        string failed = "Action (test key, 8 bills): failed (InvalidOperationException): no shredder";
        Assert.Equal([failed, failed], log);
    }

    private sealed class FailingGame : IWalletGame
    {
        public string AddBills(int amount) => throw new InvalidOperationException("no\nshredder");
    }
}
