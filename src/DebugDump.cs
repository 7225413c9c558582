/*
 * Logs, through reflection, the members of a companion's identifier and Gabriel components whose
 * names hint at targeting, players, damage or death. CompanionManager.Tick calls Once on every
 * deduplicated pass, and the set of type names already dumped keeps each type's dump to a single
 * run for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace FriendlyGabriel;

// One-shot reflection dump of the companion's own types:
// logs anything that looks targeting- or player-related.
internal static class DebugDump
{
    private static readonly HashSet<string> _done = new HashSet<string>();

    public static void Once(EnemyIdentifier eid)
    {
        Dump(eid);
        Dump(eid.GetComponent<Gabriel>());
        Dump(eid.GetComponent<GabrielSecond>());
    }

    private static void Dump(object comp)
    {
        if (comp == null) return;
        Type t = comp.GetType();
        // The set is keyed by type name and never cleared, so a type logs once even across scenes.
        if (!_done.Add(t.Name)) return;

        FriendlyGabrielPlugin.Log.LogInfo(
            $"--- {t.Name} members of interest (base: {(t.BaseType != null ? t.BaseType.Name : "none")}) ---");

        // DeclaredOnly leaves out inherited members, which is why the base type name is printed in
        // the header.
        var flags = BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance | BindingFlags.DeclaredOnly;

        foreach (FieldInfo f in t.GetFields(flags))
            if (Interesting(f.Name) || Interesting(f.FieldType.Name))
                FriendlyGabrielPlugin.Log.LogInfo($"field {f.FieldType.Name} {f.Name}");

        foreach (MethodInfo m in t.GetMethods(flags))
            if (Interesting(m.Name))
                FriendlyGabrielPlugin.Log.LogInfo(
                    $"method {m.Name} ({m.GetParameters().Length} params)");
    }

    private static bool Interesting(string n)
    {
        // Lowercasing makes the match case-insensitive, so a name such as "PlayerPos" matches
        // "player".
        string s = n.ToLowerInvariant();
        return s.Contains("target") || s.Contains("player") || s.Contains("damage") ||
               s.Contains("hurt") || s.Contains("ignore") || s.Contains("friend") ||
               s.Contains("attack") || s.Contains("death");
    }
}
