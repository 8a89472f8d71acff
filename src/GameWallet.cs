/*
 * Adds bills to the running game only after the Steam check allows it and a delivery target is
 * found; otherwise it returns a Skipped message carrying the reason.
 */
namespace Sydania.Bills;

internal sealed class GameWallet : IWalletGame
{
    private readonly Action<string> debug;
    internal GameWallet(Action<string> debug) => this.debug = debug;

    public string AddBills(int amount)
    {
        if (!SteamSolo.CanDeliver(out string reason)) return "Skipped: " + reason;
        if (!UnityVault.TryFindDelivery(amount, out Delivery delivery, out reason)) return "Skipped: " + reason;
        debug("Matched physical banknotes and a single shredder intake in the active scene.");
        return delivery.Deliver();
    }
}
