using UnityEngine;

namespace Sydania.Bills;

internal sealed class Delivery
{
    private readonly GameObject banknote;
    private readonly Transform intake;
    private readonly int amount;

    internal Delivery(GameObject banknote, Transform intake, int amount)
    {
        this.banknote = banknote;
        this.intake = intake;
        this.amount = amount;
    }

    /// <summary>
    /// Each bill is a copy of a found banknote, placed at the intake so the shredder takes it in.
    /// </summary>
    internal string Deliver()
    {
        for (int index = 0; index < amount; index++)
            UnityEngine.Object.Instantiate(banknote, intake.position, intake.rotation);
        return $"Delivered {amount} bills.";
    }
}
