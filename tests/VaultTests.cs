/*
 * Checks UnityVault.TryFindDelivery step by step in one scene. It fails with a reason until
 * banknotes and exactly one intake exist, and then it returns a Delivery whose Deliver call spawns
 * copies.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Sydania.Bills.Tests;

// Delivery lies behind SteamSolo, which always refuses here, so this starts behind it.
public class VaultTests
{
    [Fact]
    public void FindsBanknotesAndOneIntakeThenDeliversCopiesAtTheIntake()
    {
        Assert.False(UnityVault.TryFindDelivery(4, out _, out string reason));
        Assert.Equal("No physical banknotes in the active scene.", reason);
        new GameObject("Banknote_Flat");
        new GameObject("Banknote_100").AddComponent<Rigidbody>();
        // Now that banknotes are present, the search fails on the intake count instead.
        Assert.False(UnityVault.TryFindDelivery(4, out _, out reason));
        Assert.Equal("Expected a single shredder intake, found 0.", reason);
        var intake = new GameObject("ShredderIntake");
        intake.transform.position = new Vector3(1, 2, 3);

        Assert.True(UnityVault.TryFindDelivery(4, out Delivery delivery, out _));
        Assert.Equal("Delivered 4 bills.", delivery.Deliver());
        // Four root-level clones of Banknote_100 appear at the intake position, and each keeps its
        // Rigidbody.
        GameObject[] copies = SceneManager.GetActiveScene().GetRootGameObjects().Where(item => item.name == "Banknote_100(Clone)").ToArray();
        Assert.Equal(4, copies.Length);
        Assert.All(copies, copy => Assert.Equal(new Vector3(1, 2, 3), copy.transform.position));
        Assert.All(copies, copy => Assert.NotNull(copy.GetComponent<Rigidbody>()));

        // Intake2 counts as a second intake, so the search fails again with a count of 2.
        new GameObject("Intake2");
        Assert.False(UnityVault.TryFindDelivery(4, out _, out reason));
        Assert.Equal("Expected a single shredder intake, found 2.", reason);
    }
}
