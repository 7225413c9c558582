// Stand-in for the host game's own types: enemies with the friendly-AI fields, the two Gabriel
// forms with a state step that picks a target as the game's AI does, the player and the level name.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public enum EnemyType { Filth, Stray, Schism, Soldier, Gabriel = 16, GabrielSecond = 28 }

public class EnemyTarget
{
    public Transform targetTransform;

    public EnemyTarget(Transform targetTransform) { this.targetTransform = targetTransform; }
}

public class EnemyIdentifier : MonoBehaviour
{
    public EnemyType enemyType;
    public float health = 100;
    public bool dead;
    public EnemyTarget target;
    public bool ignorePlayer;
    public bool attackEnemies;
    public UnityEvent onDeath = new UnityEvent();
    private EnemyTarget _fallback;

    public void SetFallbackTarget(Transform fallback) { _fallback = new EnemyTarget(fallback); }

    public bool IsCurrentTargetFallback => target != null && target == _fallback;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeliverDamage(float damage)
    {
        if (dead) return;
        health -= damage;
        if (health > 0) return;
        dead = true;
        onDeath.Invoke();
    }

    // The game's own targeting: the nearest living enemy not on the player's side when it attacks
    // enemies, else the player unless ignored, else the fallback.
    internal void Retarget()
    {
        if (dead) return;
        EnemyIdentifier nearest = null;
        float best = float.MaxValue;
        if (attackEnemies)
            foreach (EnemyIdentifier other in FindObjectsOfType<EnemyIdentifier>())
            {
                float d = Vector3.Distance(transform.position, other.transform.position);
                if (other != this && !other.dead && !other.ignorePlayer && d < best) { best = d; nearest = other; }
            }
        GameObject player = GameObject.FindWithTag("Player");
        target = nearest != null ? new EnemyTarget(nearest.transform)
            : !ignorePlayer && player != null ? new EnemyTarget(player.transform)
            : _fallback;
    }
}

public class Gabriel : MonoBehaviour
{
    private void Update() => GetComponent<EnemyIdentifier>().Retarget();
}

public class GabrielSecond : MonoBehaviour
{
    private void Update() => GetComponent<EnemyIdentifier>().Retarget();
}

public class NewMovement : MonoBehaviour
{
    public int hp = 100;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHurt(int damage) { hp -= damage; }
}

public static class SceneHelper
{
    public static string CurrentScene { get; set; }
}
