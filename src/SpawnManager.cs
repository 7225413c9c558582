using UnityEngine;
using UnityEngine.AddressableAssets;

namespace FriendlyGabriel;

/// <summary>
/// Spawns a companion Gabriel, at most once per scene, in levels after "Spawn after level" where
/// no Gabriel is present.
/// </summary>
internal static class SpawnManager
{
    private static bool _checked;

    public static void OnSceneLoaded() { _checked = false; }

    // Called every frame by the plug-in; checks once the player is found.
    public static void Tick()
    {
        if (_checked || !Cfg.Enabled || !Cfg.SpawnCompanion) return;
        Transform player = CompanionManager.PlayerTransform();
        if (player == null) return;
        _checked = true;
        string level = LevelId.Best();
        if (!IsAfter(level, Cfg.SpawnAfterLevel) || CompanionManager.HasAnyGabriel()) return;

        string[] keys = (Cfg.PrefabKeys ?? "").Split(',');
        int index = Cfg.SpawnGabrielSecond ? 1 : 0;
        string key = index < keys.Length ? keys[index].Trim() : "";
        GameObject prefab = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
        if (prefab == null)
        {
            FriendlyGabrielPlugin.Log.LogWarning($"No prefab loaded for key '{key}', nothing spawned");
            return;
        }
        GameObject companion = UnityEngine.Object.Instantiate(prefab);
        companion.transform.position = player.position + player.forward * Cfg.SpawnDistance;
        FriendlyGabrielPlugin.Log.LogInfo($"Spawned companion {prefab.name} in '{level}'");
    }

    // Compared by layer, then number.
    private static bool IsAfter(string level, string after)
    {
        if (!LevelId.TryParse(level, out int layer, out int number) ||
            !LevelId.TryParse(after, out int afterLayer, out int afterNumber))
            return false;
        return layer > afterLayer || (layer == afterLayer && number > afterNumber);
    }
}
