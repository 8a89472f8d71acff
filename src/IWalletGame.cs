/*
 * Gives the bridge one call that adds bills and reports the outcome as text.
 */
namespace Sydania.Bills;

public interface IWalletGame
{
    string AddBills(int amount);
}
