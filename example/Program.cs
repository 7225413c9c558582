// Runs the plug-in through the levels named on the command line and prints what came of each.
using System;
using UnityEngine;

Host.StartLoader();
Host.RegisterPrefabs();
foreach (string level in args.Length > 0 ? args : new[] { "3-2", "4-1" })
{
    Host.LoadLevel(level);
    Host.Enemy("Filth", EnemyType.Filth, new Vector3(8, 0, 12));
    Host.Enemy("Stray", EnemyType.Stray, new Vector3(-10, 0, 25));
    // Six seconds; every second the player and every enemy are hurt, so the enemies fall at four.
    for (int second = 1; second <= 6; second++)
    {
        Host.Run(1);
        Host.Player.GetHurt(10);
        foreach (EnemyIdentifier e in UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>()) e.DeliverDamage(30);
        if (second % 3 == 0) Report($"{level} after {second} s");
    }
}

void Report(string when)
{
    string exit = Host.ExitOpenedAt is float at ? $"opened {at:F2} s in" : "shut";
    Console.WriteLine($"== {when}: player hp {Host.Player.hp}, exit {exit}");
    foreach (EnemyIdentifier e in UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>())
        if (e.enemyType is EnemyType.Gabriel or EnemyType.GabrielSecond)
            Console.WriteLine($"   {e.gameObject.name} at {e.transform.position}, " +
                $"target {(e.target == null ? "none" : e.target.targetTransform.gameObject.name)}, " +
                $"health {e.health}, dead {e.dead}, ignorePlayer {e.ignorePlayer}, attackEnemies {e.attackEnemies}");
}
