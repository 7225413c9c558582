/*
 * Boots the mod under BepInEx: builds the Configgy settings, applies the Harmony patches and
 * routes scene loads and every frame into CompanionManager and SpawnManager. The two protection
 * patches are applied unguarded. The Gabriel hook is applied separately, and only if it succeeds
 * does ticking move from TickAll to the hook. Each frame runs in a fixed order: companion ticks
 * first, then movement, then spawning.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using Configgy;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace FriendlyGabriel;

[BepInPlugin(Guid, "Friendly Gabriel", "1.0.0")]
public class FriendlyGabrielPlugin : BaseUnityPlugin
{
    public const string Guid = "FriendlyGabriel";

    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        new ConfigBuilder(Guid, "Friendly Gabriel").BuildAll();

        var harmony = new Harmony(Guid);
        harmony.CreateClassProcessor(typeof(PlayerProtectionPatch)).Patch();
        harmony.CreateClassProcessor(typeof(ImmortalPatch)).Patch();
        // Patched on its own: if it fails, TickAll keeps driving the ticks.
        try
        {
            harmony.CreateClassProcessor(typeof(GabrielHookPatch)).Patch();
            // This line is reached only after Patch returned without throwing, so the loop keeps
            // ticking whenever the hook is absent.
            CompanionManager.LoopDrivesTick = false;
            Log.LogInfo("Gabriel state hook installed");
        }
        catch (Exception e)
        {
            Log.LogWarning("Gabriel state hook failed, the loop drives the ticks: " + e.Message);
        }

        SceneManager.sceneLoaded += (scene, mode) => CompanionManager.OnSceneLoaded();
        Log.LogInfo("Friendly Gabriel loaded");
    }

    private void Update()
    {
        CompanionManager.TickAll();
        CompanionManager.MoveAll();
        SpawnManager.Tick();
    }
}
