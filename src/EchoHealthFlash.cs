using HarmonyLib;
using UnityEngine;

namespace RepoEnemyMod;

// Mirrors enemy color flashes onto the Echo's visual, except red flashes
// that its damage feedback already shows.
[HarmonyPatch(typeof(EnemyHealth), "MaterialColorFlash")]
internal static class EchoHealthFlash
{
    /// <summary>
    /// Red flashes are skipped only when the Echo has damage feedback, so that red is not shown
    /// twice.
    /// </summary>
    internal static void Postfix(EnemyHealth __instance, Color color)
    {
        if (color == Color.red && __instance.GetComponent<EchoDamageFeedback>()) return;
        EchoAppearance appearance = __instance.GetComponent<EchoAppearance>();
        if (appearance) appearance.Flash(color);
    }
}
