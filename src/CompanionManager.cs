using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FriendlyGabriel;

/// <summary>
/// Finds Gabriel instances, makes the enabled ones friendly, keeps them alive and near the player,
/// and picks their targets. All state is per scene and is cleared in OnSceneLoaded, except the
/// per-type caches.
/// </summary>
internal static class CompanionManager
{
    private static readonly Dictionary<int, int> _kindCache = new Dictionary<int, int>();

    // Enemy types already logged, so discovery is logged once per type.
    private static readonly HashSet<int> _loggedTypes = new HashSet<int>();

    // Per-instance target memo and decoy objects, keyed by EnemyIdentifier
    // instance id so companions never share or stomp one another's state.
    private static readonly Dictionary<int, TargetCache> _cache =
        new Dictionary<int, TargetCache>();

    private class TargetCache
    {
        public Transform Victim;          // what we last aimed at legitimately
        public EnemyTarget VictimTarget;  // constructed once per victim, reused
        public GameObject Decoy;          // hidden target when nothing is left
        public bool FallbackSet;
        public EnemyTarget DecoyTarget;
    }

    // Type check by enemy type number and name.
    // 0=no, 1=type 16 / Gabriel, 2=type 28 / GabrielSecond.
    private static int Kind(EnemyType t)
    {
        int key = (int)t;
        if (_kindCache.TryGetValue(key, out int k)) return k;
        string s = t.ToString();
        // The numeric value is checked before the name, so either one identifies the form. A
        // result of 0 is cached too, so unknown types are not re-checked.
        k = key == 16 ? 1 : key == 28 ? 2 : s == "Gabriel" ? 1 : s == "GabrielSecond" ? 2 : 0;
        _kindCache[key] = k;
        return k;
    }

    private static EnemyIdentifier[] _enemies = new EnemyIdentifier[0];
    private static readonly Dictionary<int, Seen> _seen = new Dictionary<int, Seen>();

    private class Seen
    {
        public Transform Transform;
        public float Time;
    }
    /// <summary>
    /// Per-instance kind, including 0 for "not Gabriel". TickFromComponent may later replace a 0
    /// with the kind of the component it found.
    /// </summary>
    private static readonly Dictionary<int, int> _instanceKind = new Dictionary<int, int>();

    // Confirmed companions, keyed by EnemyIdentifier instance id. Populated from
    // the scan loop and from the Harmony hook, both through Tick.
    private static readonly Dictionary<int, EnemyIdentifier> _companions =
        new Dictionary<int, EnemyIdentifier>();
    /// <summary>
    /// Frame number of each instance's last full Tick, used to drop the second call when both the
    /// hook and the loop fire.
    /// </summary>
    private static readonly Dictionary<int, int> _lastTickFrame = new Dictionary<int, int>();
    private static Gabriel[] _gabriels = new Gabriel[0];
    private static GabrielSecond[] _gabrielSeconds = new GabrielSecond[0];
    /// <summary>
    /// Compared against unscaled time, so scan throttling does not stall when the game's time scale
    /// is changed.
    /// </summary>
    private static float _nextScan;

    // When Harmony patches Gabriel/GabrielSecond state methods directly we don't need
    // the loop to also drive those ticks, which would just run Tick twice per frame.
    public static bool LoopDrivesTick = true;

    private static Transform _player;

    private const BindingFlags AnyInstance =
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    // -- native friendly-AI: set the game's own targeting/threat fields --
    // ignorePlayer makes the enemy ignore the player's side entirely; attackEnemies
    // lets it attack other enemies itself through its own target search.
    private static bool _nativeLooked;
    private static FieldInfo _fIgnorePlayer, _fAttackEnemies;
    private static MethodInfo _mSetFallbackTarget;
    private static PropertyInfo _pIsCurrentTargetFallback;
    private static bool _fallbackBroken;

    /// <summary>
    /// Reflection is resolved once. Native mode needs both fields. SetFallbackTarget and
    /// IsCurrentTargetFallback are optional and are checked separately where used.
    /// </summary>
    private static bool Native
    {
        get
        {
            if (!_nativeLooked)
            {
                _nativeLooked = true;
                Type eidType = typeof(EnemyIdentifier);
                _fIgnorePlayer = eidType.GetField("ignorePlayer", AnyInstance);
                _fAttackEnemies = eidType.GetField("attackEnemies", AnyInstance);
                _mSetFallbackTarget = eidType.GetMethod("SetFallbackTarget", AnyInstance);
                _pIsCurrentTargetFallback = eidType.GetProperty("IsCurrentTargetFallback", AnyInstance);
                FriendlyGabrielPlugin.Log.LogInfo(
                    $"Game friendly-AI fields: ignorePlayer={_fIgnorePlayer != null}, " +
                    $"attackEnemies={_fAttackEnemies != null}, " +
                    $"SetFallbackTarget={_mSetFallbackTarget != null}, " +
                    $"IsCurrentTargetFallback={_pIsCurrentTargetFallback != null}");
            }
            return _fIgnorePlayer != null && _fAttackEnemies != null;
        }
    }

    /// <summary>
    /// Precondition: Native returned true, so both fields are non-null.
    /// </summary>
    private static void ApplyNative(EnemyIdentifier eid)
    {
        _fIgnorePlayer.SetValue(eid, true);
        _fAttackEnemies.SetValue(eid, Cfg.AttackEnemies);
    }

    // True while the game has no real living target and is retargeting itself onto
    // the player's position (that is when melee enemies walk into the player).
    private static bool CurrentTargetIsFallback(EnemyIdentifier eid)
    {
        // A missing or throwing property is read as "fallback".
        if (_pIsCurrentTargetFallback == null) return true;
        try { return (bool)_pIsCurrentTargetFallback.GetValue(eid, null); }
        catch { return true; }
    }

    private static void SetFallback(EnemyIdentifier eid, TargetCache cache,
        Transform self, Transform player)
    {
        // One failed invoke disables the decoy for the rest of the session, not just this scene.
        if (!Cfg.UseDecoyTarget || _mSetFallbackTarget == null || _fallbackBroken)
            return;
        if (cache.Decoy == null)
            cache.Decoy = new GameObject("FriendlyGabriel_Decoy");

        // The decoy sits 40 units out along the flat player-to-companion direction. If the
        // companion is almost directly above or below the player, that vector is near zero and the
        // companion's forward is used instead.
        Vector3 away = player != null ? self.position - player.position : self.forward;
        away = new Vector3(away.x, 0f, away.z);
        if (Vector3.Distance(away, Vector3.zero) < 0.01f) away = self.forward;
        cache.Decoy.transform.position = self.position + away.normalized * 40f;

        // The game holds the decoy by transform, so after one registration only its position needs
        // updating.
        if (cache.FallbackSet) return;
        try
        {
            _mSetFallbackTarget.Invoke(eid, new object[] { cache.Decoy.transform });
            cache.FallbackSet = true;
            FriendlyGabrielPlugin.Log.LogInfo(
                $"Fallback target set for {eid.enemyType}");
        }
        catch (Exception e)
        {
            _fallbackBroken = true;
            FriendlyGabrielPlugin.Log.LogWarning(
                $"SetFallbackTarget failed, decoy disabled: {e.Message}");
        }
    }

    // Record that a real companion instance exists, so the player is protected from
    // damage while one is around. Keyed by instance id.

    private static void MarkSeen(EnemyIdentifier eid)
    {
        int id = eid.GetInstanceID();
        if (!_seen.TryGetValue(id, out Seen s)) { s = new Seen(); _seen[id] = s; }
        s.Transform = eid.transform;
        // PlayerShouldBeProtected only counts entries stamped within the last second.
        s.Time = Time.time;
    }

    /// <summary>
    /// True if any companion ticked in the last second is within the radius (at least 1) of the
    /// player. Destroyed transforms are skipped. A companion that stops ticking stops protecting
    /// within a second.
    /// </summary>
    public static bool PlayerShouldBeProtected()
    {
        if (!Cfg.Enabled || !Cfg.ProtectPlayer) return false;
        Transform pl = GetPlayer();
        if (pl == null) return false;
        float r = Mathf.Max(1f, Cfg.ProtectRadius);
        foreach (Seen s in _seen.Values)
        {
            if (s.Transform == null) continue;
            if (Time.time - s.Time > 1f) continue;          // only recently seen
            if (Vector3.Distance(s.Transform.position, pl.position) <= r) return true;
        }
        return false;
    }

    // ---- detection ----------------------------------------------------

    private static int KindOf(EnemyIdentifier eid)
    {
        int id = eid.GetInstanceID();
        if (_instanceKind.TryGetValue(id, out int k)) return k;
        k = Kind(eid.enemyType);
        if (k == 0)
        {
            // If the type is unrecognised, the attached component decides.
            if (eid.GetComponent<Gabriel>() != null) k = 1;
            else if (eid.GetComponent<GabrielSecond>() != null) k = 2;
        }
        _instanceKind[id] = k;
        if (k != 0)
            FriendlyGabrielPlugin.Log.LogInfo(
                $"Gabriel recognised: enemy type {eid.enemyType} ({(int)eid.enemyType}), kind {k}");
        return k;
    }

    public static bool IsCompanion(EnemyIdentifier eid)
    {
        if (!Cfg.Enabled || eid == null) return false;
        int k = KindOf(eid);
        return (k == 1 && Cfg.FirstGabriel) || (k == 2 && Cfg.SecondGabriel);
    }

    public static bool FirstIsImmortal =>
        Cfg.Enabled && Cfg.FirstGabriel && Cfg.Immortal;

    public static bool SecondIsImmortal =>
        Cfg.Enabled && Cfg.SecondGabriel && Cfg.Immortal;

    /// <summary>
    /// Decoys must be destroyed before the cache is cleared, or they would stay in the scene with
    /// no owner.
    /// </summary>
    public static void OnSceneLoaded()
    {
        LevelProgression.OnSceneLoaded();
        SpawnManager.OnSceneLoaded();
        _scanLoggedThisScene = false;
        _lastTickFrame.Clear();
        _companions.Clear();
        _hookEid.Clear();
        _instanceKind.Clear();
        _gabriels = new Gabriel[0];
        _gabrielSeconds = new GabrielSecond[0];
        _seen.Clear();
        _player = null;
        _enemies = new EnemyIdentifier[0];
        _nextScan = 0;
        foreach (TargetCache tc in _cache.Values)
            if (tc.Decoy != null) UnityEngine.Object.Destroy(tc.Decoy);
        _cache.Clear();
    }

    public static Transform PlayerTransform() { return GetPlayer(); }

    public static bool HasAnyGabriel()
    {
        // May answer from arrays up to one scan interval old. Destroyed entries compare equal to
        // null.
        RefreshEnemies();
        for (int i = 0; i < _gabriels.Length; i++) if (_gabriels[i] != null) return true;
        for (int i = 0; i < _gabrielSeconds.Length; i++) if (_gabrielSeconds[i] != null) return true;
        return false;
    }

    // Keep a companion with the player. Native mode only: while a companion has a
    // real living enemy to target, the game's AI handles everything including its
    // own combat movement. Idle we walk it back; too far we snap it close.
    public static void MoveAll()
    {
        // Only used in native mode. Without it, Tick moves companions itself.
        if (!Cfg.Enabled || !Native) return;
        Transform player = GetPlayer();
        if (player == null) return;
        foreach (EnemyIdentifier eid in _companions.Values)
        {
            if (eid == null) continue;
            if (!IsCompanion(eid)) continue;
            Transform self = eid.transform;

            // snap in only when beyond the teleport distance
            if (Cfg.TeleportDistance > 0 &&
                Vector3.Distance(self.position, player.position) > Cfg.TeleportDistance)
            {
                // Puts the companion behind the player at FollowDistance, or at least 2 units
                // back. With the default of 5, that is 5 units behind where the player faces.
                self.position = player.position -
                    player.forward * Mathf.Max(2f, Cfg.FollowDistance);
            }

            // idle only: with a real target the game's AI must keep full control
            if (Cfg.FollowPlayer && FindNearestEnemy(eid) == null)
                FollowStep(self, player);
        }
    }

    public static void Tick(EnemyIdentifier eid)
    {
        if (!IsCompanion(eid)) return;

        // Deduplicate: one full pass per instance per frame is enough.
        int iid = eid.GetInstanceID();
        // The Harmony hook and the scan loop can both reach this in one frame.
        if (_lastTickFrame.TryGetValue(iid, out int f) && f == Time.frameCount) return;
        _lastTickFrame[iid] = Time.frameCount;

        MarkSeen(eid);
        _companions[eid.GetInstanceID()] = eid;

        LevelProgression.Tick(eid);

        DebugDump.Once(eid);

        // After-the-fact hold, in immortal mode only.
        if (Cfg.Immortal)
        {
            // The order matters: un-die first, then restore health to the floor. With a MaxHealth
            // of 999, anything below is reset to 999 every tick.
            if (Cfg.ReviveIfKilled && eid.dead) eid.dead = false;
            float min = Mathf.Max(1f, Cfg.MaxHealth);
            if (eid.health < min) eid.health = min;
        }

        Transform player = GetPlayer();
        Transform self = eid.transform;
        // only rescue when genuinely out of reach -- and only when the manager owns movement
        if (!Native && player != null && Cfg.TeleportDistance > 0 &&
            Vector3.Distance(self.position, player.position) > Cfg.TeleportDistance)
        {
            self.position = player.position -
                player.forward * Mathf.Max(2f, Cfg.FollowDistance);
        }

        TargetCache cache = GetCache(eid);

        // Native mode returns before manual targeting, so eid.target is never overwritten here.
        if (Native)
        {
            // The game drives combat; we set the friendly state and the fallback decoy.
            ApplyNative(eid);
            SetFallback(eid, cache, self, player);
            // The game owns eid.target here; it is left untouched.
            return;
        }

        EnemyIdentifier victim = Cfg.AttackEnemies ? FindNearestEnemy(eid) : null;

        if (victim != null)
        {
            // A new EnemyTarget is only built when the victim changes, not every frame.
            if (cache.Victim != victim.transform)
            {
                cache.Victim = victim.transform;
                cache.VictimTarget = new EnemyTarget(victim.transform);
                if (Cfg.DebugLogging)
                    FriendlyGabrielPlugin.Log.LogInfo(
                        $"{eid.enemyType} now targeting {victim.enemyType}");
            }

            eid.target = cache.VictimTarget;   // attacks nearby enemies, not the player
        }
        else
        {
            cache.Victim = null;
            if (Cfg.UseDecoyTarget)
            {
                if (cache.Decoy == null)
                {
                    cache.Decoy = new GameObject("FriendlyGabriel_Decoy");
                    cache.DecoyTarget = new EnemyTarget(cache.Decoy.transform);
                }
                // The decoy sits 30 units ahead of the companion's facing and moves with it each
                // tick.
                cache.Decoy.transform.position = self.position + self.forward * 30f;
                eid.target = cache.DecoyTarget;
            }
            else
            {
                eid.target = null;
            }

            if (Cfg.FollowPlayer && player != null)
                FollowStep(self, player); // back off and face only when idle
        }
    }

    private static void FollowStep(Transform self, Transform player)
    {
        Vector3 to = player.position;
        float dist = Vector3.Distance(self.position, to);
        // The dead zone is at least 0.5 units, so a FollowDistance of 0 does not cause jitter on
        // top of the player.
        if (dist <= Mathf.Max(0.5f, Cfg.FollowDistance)) return;

        // Speed is in units per second. A negative value is clamped to 0, so the companion never
        // moves away. LookAt uses the companion's own height, so it only turns around the vertical
        // axis.
        self.position = Vector3.MoveTowards(self.position, to,
            Mathf.Max(0f, Cfg.FollowSpeed) * Time.deltaTime);
        if (Cfg.FacePlayer)
            self.LookAt(new Vector3(to.x, self.position.y, to.z));
    }

    // ---- lookup -------------------------------------------------------

    // Cache the player transform; FindWithTag every tick would stall the game.
    private static Transform GetPlayer()
    {
        // Unity's null check also catches a destroyed player, which triggers a fresh lookup.
        if (_player == null)
        {
            GameObject p = GameObject.FindWithTag("Player");
            _player = p != null ? p.transform : null;
        }
        return _player;
    }

    private static TargetCache GetCache(EnemyIdentifier eid)
    {
        int id = eid.GetInstanceID();
        if (!_cache.TryGetValue(id, out TargetCache c))
        {
            c = new TargetCache();
            _cache[id] = c;
        }
        return c;
    }

    // Called by the Harmony patches on Gabriel/GabrielSecond state methods.
    public static void TickFromHook(Component gabriel)
    {
        if (gabriel == null || !Cfg.Enabled) return;
        // Resolve the EnemyIdentifier on the GameObject, cached per component.
        int gid = gabriel.GetInstanceID();
        if (!_hookEid.TryGetValue(gid, out EnemyIdentifier eid))
        {
            eid = gabriel.GetComponent<EnemyIdentifier>();
            // A null result is cached too, so a component without an identifier is not queried
            // again.
            _hookEid[gid] = eid;
        }
        if (eid == null) return;
        if (!_hookLogged)
        {
            _hookLogged = true;
            FriendlyGabrielPlugin.Log.LogInfo(
                $"Gabriel hook running on {gabriel.GetType().Name} (enemy type {eid.enemyType}, companion={IsCompanion(eid)})");
        }
        if (IsCompanion(eid)) Tick(eid);
    }
    private static bool _hookLogged;
    private static readonly Dictionary<int, EnemyIdentifier> _hookEid = new Dictionary<int, EnemyIdentifier>();

    // ---- driving loop -------------------------------------------------

    private static void RefreshEnemies()
    {
        // Throttled to the scan interval. Both callers share the same arrays.
        if (Time.unscaledTime < _nextScan) return;
        _enemies = UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>();
        _gabriels = UnityEngine.Object.FindObjectsOfType<Gabriel>();
        _gabrielSeconds = UnityEngine.Object.FindObjectsOfType<GabrielSecond>();
        _nextScan = Time.unscaledTime + Mathf.Max(0.1f, Cfg.ScanInterval);
        // Logs once per scene, and only after a scan finds something.
        if (!_scanLoggedThisScene && (_enemies.Length != 0 || _gabriels.Length != 0 || _gabrielSeconds.Length != 0))
        {
            _scanLoggedThisScene = true;
            FriendlyGabrielPlugin.Log.LogInfo(
                $"Scan found {_enemies.Length} enemies, {_gabriels.Length} Gabriel and {_gabrielSeconds.Length} GabrielSecond components");
        }
    }

    private static bool _scanLoggedThisScene;

    public static void TickAll()
    {
        if (!_loopLogged)
        {
            _loopLogged = true;
            FriendlyGabrielPlugin.Log.LogInfo($"Companion loop running (Enabled={Cfg.Enabled})");
        }
        // When hooks drive the ticks, the loop is idle. The first-run log above still fires.
        if (!Cfg.Enabled || !LoopDrivesTick) return;
        RefreshEnemies();

        for (int i = 0; i < _enemies.Length; i++)
        {
            EnemyIdentifier eid = _enemies[i];
            if (eid == null) continue;
            // HashSet.Add is true only the first time a type value is seen.
            if (_loggedTypes.Add((int)eid.enemyType))
                FriendlyGabrielPlugin.Log.LogInfo(
                    "Enemy type seen: " + eid.enemyType + " (" + (int)eid.enemyType + ")" +
                    (Kind(eid.enemyType) != 0 ? " <- treated as Gabriel" : ""));
            if (IsCompanion(eid)) Tick(eid);
        }

        // Fallback pass over the Gabriel components themselves, for identifiers
        // whose enemy type was not recognised.
        for (int i = 0; i < _gabriels.Length; i++)
            TickFromComponent(_gabriels[i], 1);
        for (int i = 0; i < _gabrielSeconds.Length; i++)
            TickFromComponent(_gabrielSeconds[i], 2);
    }

    private static void TickFromComponent(Component c, int kind)
    {
        if (c == null) return;
        EnemyIdentifier eid = c.GetComponent<EnemyIdentifier>();
        if (eid == null) return;
        int iid = eid.GetInstanceID();
        // A kind already recognised as non-zero is kept. Only unknown or 0 entries take the
        // component's kind.
        if (!_instanceKind.TryGetValue(iid, out int k) || k == 0)
        {
            _instanceKind[iid] = kind;
            FriendlyGabrielPlugin.Log.LogInfo(
                $"Gabriel recognised from component: enemy type {eid.enemyType} ({(int)eid.enemyType}), kind {kind}");
        }
        if (IsCompanion(eid)) Tick(eid);
    }
    private static bool _loopLogged;

    private static EnemyIdentifier FindNearestEnemy(EnemyIdentifier self)
    {
        RefreshEnemies();
        Vector3 from = self.transform.position;
        // The limit shrinks to each closer hit. The strict comparison keeps the earlier enemy on
        // ties.
        float limit = Cfg.TargetRange > 0 ? Cfg.TargetRange : float.PositiveInfinity;
        EnemyIdentifier best = null;
        for (int i = 0; i < _enemies.Length; i++)
        {
            EnemyIdentifier eid = _enemies[i];
            if (eid == null || eid == self || eid.dead) continue;
            // Companions are excluded, so two friendly Gabriels never target each other.
            if (IsCompanion(eid) || Cfg.IsIgnored(eid.enemyType)) continue;

            float d = Vector3.Distance(from, eid.transform.position);
            if (d < limit) { limit = d; best = eid; }
        }
        return best;
    }
}
