using UnityEngine;

namespace FriendlyGabriel;

/// <summary>
/// Opens the exit of a listed boss level without the kill: once the delay has passed since the
/// first companion tick, the companion's onDeath, which the level wires its exit to, is raised once.
/// </summary>
internal static class LevelProgression
{
    private static string _level;
    private static bool _exitLevel;
    // Game time of the first companion tick in this scene, or null before it.
    private static float? _startTime;
    private static bool _opened;

    public static void OnSceneLoaded()
    {
        _level = LevelId.Best(out string candidates);
        _exitLevel = IsListed(_level);
        _startTime = null;
        _opened = false;
        FriendlyGabrielPlugin.Log.LogInfo($"Level '{_level}' ({candidates}), exit level: {_exitLevel}");
    }

    public static void Tick(EnemyIdentifier eid)
    {
        if (!Cfg.OpenExitWithoutKill || !_exitLevel || _opened) return;
        _startTime ??= Time.time;
        if (Time.time - _startTime.Value < Cfg.OpenExitDelay) return;
        _opened = true;
        FriendlyGabrielPlugin.Log.LogInfo($"Opening the exit of '{_level}' without killing {eid.enemyType}");
        eid.onDeath.Invoke();
    }

    // Matched by layer and number, so "LEVEL 3-2" and "3-2: ..." both count.
    private static bool IsListed(string level)
    {
        if (!LevelId.TryParse(level, out int layer, out int number)) return false;
        foreach (string entry in (Cfg.ExitLevels ?? "").Split(','))
            if (LevelId.TryParse(entry, out int l, out int n) && l == layer && n == number) return true;
        return false;
    }
}
