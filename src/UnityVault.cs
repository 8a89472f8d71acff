using UnityEngine;
using UnityEngine.SceneManagement;

namespace Sydania.Bills;

internal static class UnityVault
{
    /// <summary>
    /// Physical banknotes are objects whose name holds "Banknote" and that carry a Rigidbody. The
    /// shredder intake is the one object whose name holds "Intake". Only the active scene is
    /// searched, inactive parts included.
    /// </summary>
    internal static bool TryFindDelivery(int amount, out Delivery delivery, out string reason)
    {
        delivery = null!;
        var banknotes = new List<GameObject>();
        var intakes = new List<Transform>();
        foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
            foreach (Transform part in root.GetComponentsInChildren<Transform>(true))
            {
                GameObject item = part.gameObject;
                if (item.name.Contains("Banknote", StringComparison.OrdinalIgnoreCase))
                {
                    if (item.GetComponent<Rigidbody>() != null) banknotes.Add(item);
                }
                else if (item.name.Contains("Intake", StringComparison.OrdinalIgnoreCase)) intakes.Add(part);
            }
        if (banknotes.Count == 0) { reason = "No physical banknotes in the active scene."; return false; }
        if (intakes.Count != 1) { reason = $"Expected a single shredder intake, found {intakes.Count}."; return false; }
        delivery = new Delivery(banknotes[0], intakes[0], amount);
        reason = "";
        return true;
    }
}
