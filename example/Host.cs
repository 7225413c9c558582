// The host's part around the plug-in: what the mod loader and the game do.
using FriendlyGabriel;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

public static class Host
{
    public static NewMovement Player;
    public static EnemyIdentifier Boss;
    // Seconds from the level's start until its exit opened, or null while it is shut.
    public static float? ExitOpenedAt;

    // The loader: a kept manager object that the plug-in is added to.
    public static void StartLoader()
    {
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<FriendlyGabrielPlugin>();
    }

    // The game's Gabriel prefabs under their keys.
    public static void RegisterPrefabs()
    {
        Addressables.Register("Assets/Prefabs/Enemies/Gabriel.prefab",
            Enemy("Gabriel", EnemyType.Gabriel, Vector3.zero).gameObject);
        Addressables.Register("Assets/Prefabs/Enemies/Gabriel Second.prefab",
            Enemy("Gabriel Second", EnemyType.GabrielSecond, Vector3.zero).gameObject);
    }

    // Loads a level such as "3-2": the player at the origin and, in 3-2 and 6-2, the boss 20 units
    // ahead, whose death opens the exit.
    public static void LoadLevel(string level)
    {
        SceneHelper.CurrentScene = "Level " + level;
        SceneManager.LoadScene("Level " + level);
        Player = new GameObject("Player") { tag = "Player" }.AddComponent<NewMovement>();
        EnemyType? boss = level == "3-2" ? EnemyType.Gabriel : level == "6-2" ? EnemyType.GabrielSecond : null;
        Boss = boss == null ? null : Enemy(boss.ToString(), boss.Value, new Vector3(0, 0, 20));
        ExitOpenedAt = null;
        float start = Time.time;
        Boss?.onDeath.AddListener(() => ExitOpenedAt ??= Time.time - start);
    }

    public static EnemyIdentifier Enemy(string name, EnemyType type, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        EnemyIdentifier eid = go.AddComponent<EnemyIdentifier>();
        eid.enemyType = type;
        if (type == EnemyType.Gabriel) go.AddComponent<Gabriel>();
        if (type == EnemyType.GabrielSecond) go.AddComponent<GabrielSecond>();
        return eid;
    }

    public static void Run(float seconds)
    {
        for (float t = 0; t < seconds; t += 1f / 60f) Engine.Step();
    }
}
