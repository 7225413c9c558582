/*
 * Works out the current level id as text and splits it into layer and level numbers. Best reads
 * three sources: SceneHelper.CurrentScene, the mission name from StatsManager's level number, and
 * the active scene's name. It returns the first source that contains a digits-dash-digits token.
 * The game's types are reached by name through reflection, and any lookup failure yields null so
 * the next source is used. TryParse then pulls the two numbers out of whichever string was chosen.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine.SceneManagement;

namespace FriendlyGabriel;

internal static class LevelId
{
    private const BindingFlags Static =
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

    /// <summary>
    /// Game types are looked up in the assembly that defines EnemyIdentifier.
    /// </summary>
    private static Assembly Game => typeof(EnemyIdentifier).Assembly;

    // Recognises level tokens of the form "3-2", also inside longer names
    // such as "LEVEL 6-2" or "6-2: THE DOGMA".
    private static readonly Regex LevelPattern = new Regex(@"(\d+)-(\d+)");

    // Best identification tried in order of how closely each source represents the
    // CURRENT level: SceneHelper first, then StatsManager's mission, and the scene
    // name as the last resort.
    public static string Best(out string candidates)
    {
        string fromHelper = FromSceneHelper();
        string fromStats  = FromStats(out int levelNumber);
        string fromScene  = SceneManager.GetActiveScene().name;
        candidates =
            $"SceneHelper.CurrentScene='{fromHelper}', " +
            $"StatsManager mission='{fromStats}' (levelNumber={levelNumber}), " +
            $"scene='{fromScene}'";

        // For example, with the helper null and the stats mission "LEVEL 6-2", the stats string is
        // returned unchanged, prefix and all.
        foreach (string s in new[] { fromHelper, fromStats, fromScene })
            if (!string.IsNullOrEmpty(s) && LevelPattern.IsMatch(s)) return s;
        // If no source matches, the first non-null one is returned, which may be an empty string.
        return fromHelper ?? fromStats ?? fromScene ?? "";
    }

    public static string Best()
    {
        return Best(out _);
    }

    public static bool TryParse(string id, out int layer, out int number)
    {
        // Both outputs are zero whenever the method returns false.
        layer = number = 0;
        Match m = LevelPattern.Match(id ?? "");
        if (!m.Success) return false;
        // Only the first match counts, so "LEVEL 6-2" gives layer 6 and number 2.
        layer = int.Parse(m.Groups[1].Value);
        number = int.Parse(m.Groups[2].Value);
        return true;
    }

    // Current level id, e.g. "6-2". The game keeps this on the static SceneHelper.
    private static string FromSceneHelper()
    {
        try
        {
            Type t = Game.GetType("SceneHelper");
            if (t == null) return null;
            // The property is tried before a field of the same name.
            PropertyInfo pi = t.GetProperty("CurrentScene", Static);
            if (pi != null) return pi.GetValue(null, null) as string;
            FieldInfo fi = t.GetField("CurrentScene", Static);
            return fi != null ? fi.GetValue(null) as string : null;
        }
        catch
        {
            // A reflection failure returns null, so Best moves on to the next source.
            return null;
        }
    }

    // Fallback: StatsManager.levelNumber plus GetMissionName.GetMission(n).
    private static string FromStats(out int levelNumber)
    {
        // The value stays -1 when any step fails, and Best shows it that way in its candidates
        // text.
        levelNumber = -1;
        try
        {
            Type statsType = Game.GetType("StatsManager");
            if (statsType == null) return null;

            UnityEngine.Object stats = UnityEngine.Object.FindObjectOfType(statsType);
            if (stats == null) return null;

            FieldInfo fi = statsType.GetField("levelNumber",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fi == null) return null;
            // The cast requires the field to be an int; any other type throws and is caught below.
            levelNumber = (int)fi.GetValue(stats);

            Type misType = Game.GetType("GetMissionName");
            // The lookup asks for the static GetMission overload taking exactly one int.
            MethodInfo gm = misType != null
                ? misType.GetMethod("GetMission", Static, null, new Type[] { typeof(int) }, null)
                : null;
            return gm != null ? gm.Invoke(null, new object[] { levelNumber }) as string : null;
        }
        catch
        {
            return null;
        }
    }
}
