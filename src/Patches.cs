using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FriendlyGabriel;

// Ticks a companion from its own state step, so the loop need not drive it.
[HarmonyPatch]
internal static class GabrielHookPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Gabriel), "Update");
        yield return AccessTools.Method(typeof(GabrielSecond), "Update");
    }

    private static void Postfix(Component __instance) => CompanionManager.TickFromHook(__instance);
}

// The player takes no damage while a companion is close.
[HarmonyPatch(typeof(NewMovement), nameof(NewMovement.GetHurt))]
internal static class PlayerProtectionPatch
{
    private static bool Prefix() => !CompanionManager.PlayerShouldBeProtected();
}

// An immortal companion takes no damage; each form has its own switch.
[HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.DeliverDamage))]
internal static class ImmortalPatch
{
    private static bool Prefix(EnemyIdentifier __instance) =>
        __instance.enemyType == EnemyType.Gabriel ? !CompanionManager.FirstIsImmortal
        : __instance.enemyType != EnemyType.GabrielSecond || !CompanionManager.SecondIsImmortal;
}
