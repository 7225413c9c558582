/*
 * Holds the mod's settings as static fields that other code reads directly on each use. Each field
 * is tagged with a section and label for the Configgy settings menu. The one method, IsIgnored,
 * turns the comma-separated IgnoredEnemyTypes text into a set of enum values. It reparses that
 * text only when it differs from the last text it parsed, so later calls are a single set lookup.
 */
using System;
using System.Collections.Generic;
using Configgy;

namespace FriendlyGabriel;

internal static class Cfg
{
    [Configgable("General", "Enable Friendly Gabriel")]
    public static bool Enabled = true;

    [Configgable("General", "Debug logging")]
    public static bool DebugLogging = false;

    [Configgable("Companions", "Gabriel, Judge of Hell is friendly")]
    public static bool FirstGabriel = true;

    [Configgable("Companions", "Gabriel, Apostate of Hope is friendly")]
    public static bool SecondGabriel = true;

    [Configgable("Durability", "Immortal")]
    public static bool Immortal = true;

    /// <summary>
    /// Tick raises a companion's health to at least Max(1, MaxHealth) on every pass while Immortal
    /// is on, so values below 1 act as 1.
    /// </summary>
    [Configgable("Durability", "Health pool")]
    public static float MaxHealth = 999;

    [Configgable("Durability", "Revive if killed anyway")]
    public static bool ReviveIfKilled = true;

    [Configgable("Following", "Follow player")]
    public static bool FollowPlayer = true;

    [Configgable("Following", "Stay within distance")]
    public static float FollowDistance = 5;

    [Configgable("Following", "Follow speed")]
    public static float FollowSpeed = 12;

    [Configgable("Following", "Face the player while following")]
    public static bool FacePlayer = true;

    /// <summary>
    /// Zero or less turns off the snap back to the player.
    /// </summary>
    [Configgable("Following", "Teleport distance")]
    public static float TeleportDistance = 80;

    [Configgable("Spawning", "Spawn companion Gabriel")]
    public static bool SpawnCompanion = true;

    [Configgable("Spawning", "Spawn after level")]
    public static string SpawnAfterLevel = "3-2";

    [Configgable("Spawning", "Spawn Gabriel Second instead")]
    public static bool SpawnGabrielSecond = false;

    [Configgable("Spawning", "Spawn distance")]
    public static float SpawnDistance = 4f;

    [Configgable("Spawning", "Prefab keys")]
    public static string PrefabKeys =
        "Assets/Prefabs/Enemies/Gabriel.prefab," +
        "Assets/Prefabs/Enemies/Gabriel Second.prefab";

    [Configgable("Protection", "Block damage to me near friendly Gabriel")]
    public static bool ProtectPlayer = true;

    /// <summary>
    /// PlayerShouldBeProtected clamps this to at least 1.
    /// </summary>
    [Configgable("Protection", "Protection radius")]
    public static float ProtectRadius = 30;

    [Configgable("Combat", "Attack enemies")]
    public static bool AttackEnemies = true;

    /// <summary>
    /// Zero or less means no limit, because FindNearestEnemy then starts from positive infinity.
    /// </summary>
    [Configgable("Combat", "Max target range")]
    public static float TargetRange = 0;

    /// <summary>
    /// RefreshEnemies never rescans more often than every 0.1 seconds, whatever this is set to.
    /// </summary>
    [Configgable("Combat", "Enemy scan interval")]
    public static float ScanInterval = 0.5f;

    [Configgable("Advanced", "Ignored enemy types")]
    public static string IgnoredEnemyTypes = "None";

    [Configgable("Advanced", "Decoy target when no enemies left")]
    public static bool UseDecoyTarget = true;

    public static bool IsIgnored(EnemyType type)
    {
        // A null setting is treated as empty and yields an empty ignore set.
        string raw = IgnoredEnemyTypes ?? string.Empty;
        // The comparison is ordinal, so even a change of letter case forces a rebuild. The cached
        // text starts as null, so the first call always builds the set.
        if (!string.Equals(raw, _lastIgnoredRaw, StringComparison.Ordinal))
        {
            _lastIgnoredRaw = raw;
            _ignored.Clear();
            foreach (string entry in raw.Split(','))
            {
                string trimmed = entry.Trim();
                // Blank entries from stray commas, and the default "None", are skipped rather than
                // warned about.
                if (trimmed.Length == 0 ||
                    trimmed.Equals("None", StringComparison.OrdinalIgnoreCase))
                    continue;

                // The parse ignores case. Enum.TryParse also accepts numeric text, so "16" adds
                // value 16. An unknown name is logged again on every rebuild.
                if (Enum.TryParse<EnemyType>(trimmed, true, out EnemyType parsed))
                    _ignored.Add((int)parsed);
                else
                    FriendlyGabrielPlugin.Log.LogWarning(
                        "Unknown enemy type in ignore list: " + trimmed);
            }
        }
        return _ignored.Contains((int)type);
    }


    [Configgable("Level Progression", "Open exit without killing Gabriel")]
    public static bool OpenExitWithoutKill = true;

    [Configgable("Level Progression", "Exit delay")]
    public static float OpenExitDelay = 3f;


    [Configgable("Level Progression", "Exit levels")]
    public static string ExitLevels = "3-2,6-2";

    // Trimmed ignore set; rebuilt when IgnoredEnemyTypes changes.
    private static string _lastIgnoredRaw;
    private static readonly HashSet<int> _ignored = new HashSet<int>();
}
