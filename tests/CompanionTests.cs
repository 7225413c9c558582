/*
 * Drives the loaded mod through a simulated host and checks the companion behaviour that each
 * setting controls. Each test edits Cfg, loads a level through Host, then advances frames with
 * Engine.Step or Host.Run. It then inspects the enemies, the player or the captured log. Host.Boss
 * is the level's boss, which these tests treat as the first form.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace FriendlyGabriel.Tests;

public class CompanionTests : GameTest
{
    [Fact]
    public void LoadingAppliesEveryPatchAndHandsTheTicksToTheHook()
    {
        // This passes only because the plugin has already loaded: the flag turns false only after
        // the hook patch succeeded, and each listed method must carry a patch owned by the
        // plugin's Guid.
        Assert.False(CompanionManager.LoopDrivesTick);
        foreach (MethodBase method in new[] {
            AccessTools.Method(typeof(Gabriel), "Update"), AccessTools.Method(typeof(GabrielSecond), "Update"),
            AccessTools.Method(typeof(NewMovement), "GetHurt"), AccessTools.Method(typeof(EnemyIdentifier), "DeliverDamage") })
            Assert.Contains(FriendlyGabrielPlugin.Guid, Harmony.GetPatchInfo(method).Owners);
    }

    [Fact]
    public void SavedSettingsReachTheModAndAreHonoured()
    {
        // Neither value is set by the test, so both must have been read from settings saved before
        // the mod loaded.
        Assert.True(Cfg.DebugLogging);
        Assert.Equal("Schism", Cfg.IgnoredEnemyTypes);
        Host.LoadLevel("3-2");
        Engine.Step();
        Assert.Equal(500, Host.Boss.health);
    }

    [Fact]
    public void BothFormsBecomeFriendlyWithADecoyAwayFromThePlayer()
    {
        Host.LoadLevel("3-2");
        EnemyIdentifier second = Host.Enemy("Gabriel Second", EnemyType.GabrielSecond, new Vector3(10, 0, 0));
        Host.Run(0.1f);
        foreach (EnemyIdentifier gabriel in new[] { Host.Boss, second })
        {
            Assert.True(gabriel.ignorePlayer);
            Assert.True(gabriel.attackEnemies);
            Assert.True(gabriel.IsCurrentTargetFallback);
            // The decoy must sit farther from the player than Gabriel does and roughly 40 units
            // from Gabriel itself.
            Assert.True(Distance(gabriel.target.targetTransform, Host.Player) > Distance(gabriel, Host.Player));
            Assert.InRange(Distance(gabriel.target.targetTransform, gabriel), 39f, 41f);
        }
    }

    [Fact]
    public void EachFormHasItsOwnSwitchAndAGabrielComponentCounts()
    {
        Cfg.SecondGabriel = false;
        Cfg.AttackEnemies = false;
        Host.LoadLevel("3-2");
        EnemyIdentifier second = Host.Enemy("Gabriel Second", EnemyType.GabrielSecond, new Vector3(10, 0, 0));
        EnemyIdentifier odd = Host.Enemy("Odd", EnemyType.Soldier, new Vector3(-10, 0, 0));
        // A Soldier given a Gabriel component counts as the first form and turns friendly. The
        // second form stays hostile because its own switch is off. With AttackEnemies off, the
        // boss ignores the player but does not attack enemies.
        odd.gameObject.AddComponent<Gabriel>();
        Engine.Step();
        Assert.True(Host.Boss.ignorePlayer);
        Assert.False(Host.Boss.attackEnemies);
        Assert.False(second.ignorePlayer);
        Assert.True(odd.ignorePlayer);
    }

    // A companion follows only when no enemy is left for it to fight.
    [Theory]
    [InlineData("alive", false)]
    [InlineData("dead", true)]
    [InlineData("ignored", true)]
    [InlineData("out of range", true)]
    [InlineData("companion", true)]
    public void OnlyAnEligibleEnemyKeepsTheCompanionFromFollowing(string enemy, bool follows)
    {
        Cfg.TargetRange = 15;
        Cfg.IgnoredEnemyTypes = "Stray";
        Host.LoadLevel("3-2");
        // 'companion' uses GabrielSecond, a friendly form, and 'ignored' uses Stray, the type just
        // added to the ignore list. 'out of range' differs from 'alive' only by standing at z 40
        // instead of 30. Only the live Filth of the 'alive' case is an enemy that keeps the
        // companion away.
        EnemyType type = enemy == "companion" ? EnemyType.GabrielSecond : enemy == "ignored" ? EnemyType.Stray : EnemyType.Filth;
        EnemyIdentifier other = Host.Enemy("Other", type, new Vector3(0, 0, enemy == "out of range" ? 40 : 30));
        other.dead = enemy == "dead";
        Host.Run(0.5f);
        // Ending within 19 units of the player is taken as having followed.
        Assert.Equal(follows, Distance(Host.Boss, Host.Player) < 19);
    }

    [Fact]
    public void AnUnknownIgnoredTypeIsLoggedAndSkipped()
    {
        // Entries are split on commas, trimmed and matched regardless of case, so 'stray' selects
        // Stray. The unknown 'Nobody' is logged and dropped without spoiling the rest of the list.
        Cfg.IgnoredEnemyTypes = "Nobody, stray";
        Assert.True(Cfg.IsIgnored(EnemyType.Stray));
        Assert.False(Cfg.IsIgnored(EnemyType.Filth));
        Assert.Contains("Unknown enemy type in ignore list: Nobody", GameFixture.Log.ToString());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void OnlyAnImmortalFormIsSparedDamage(bool secondIsFriendly)
    {
        Cfg.SecondGabriel = secondIsFriendly;
        Host.LoadLevel("3-2");
        EnemyIdentifier second = Host.Enemy("Gabriel Second", EnemyType.GabrielSecond, new Vector3(5, 0, 0));
        Engine.Step();
        // Both forms take the same 50 damage. The boss stays at 500, and the second form ends at
        // 500 only while its switch makes it friendly, or at 50 otherwise.
        Host.Boss.DeliverDamage(50);
        second.DeliverDamage(50);
        Assert.Equal(500, Host.Boss.health);
        Assert.Equal(secondIsFriendly ? 500 : 50, second.health);
    }

    [Fact]
    public void AKilledCompanionIsRevivedOnlyWhileImmortal()
    {
        Host.LoadLevel("3-2");
        Engine.Step();
        // Setting dead and zero health by hand stands in for a kill, and the next frame revives
        // the boss at full health. With Immortal off, a lethal hit stays fatal through the
        // following frame.
        Host.Boss.dead = true;
        Host.Boss.health = 0;
        Engine.Step();
        Assert.False(Host.Boss.dead);
        Assert.Equal(500, Host.Boss.health);
        Cfg.Immortal = false;
        Host.Boss.DeliverDamage(500);
        Engine.Step();
        Assert.True(Host.Boss.dead);
    }

    [Fact]
    public void AnIdleCompanionWalksBackFacingThePlayerAndIsPutBehindWhenFarAway()
    {
        Host.LoadLevel("3-2");
        Host.Run(0.5f);
        // After half a second the idle boss is 13 to 15 units away and faces negative z. Two more
        // seconds bring it to a stop at exactly 5 units.
        Assert.InRange(Distance(Host.Boss, Host.Player), 13, 15);
        Assert.Equal(-1, Host.Boss.transform.forward.z, 3);
        Host.Run(2);
        Assert.Equal(5, Distance(Host.Boss, Host.Player), 3);
        // Moved 200 units away along z, it is placed at z -5 within one frame instead of walking
        // back.
        Host.Boss.transform.position = new Vector3(0, 0, 200);
        Engine.Step();
        Assert.Equal(-5, Host.Boss.transform.position.z, 3);
    }

    [Fact]
    public void ThePlayerIsSparedOnlyWhileACompanionWasSeenNearby()
    {
        Host.LoadLevel("3-2");
        Engine.Step();
        // A hit is absorbed while a companion was seen nearby. A 10-unit radius leaves the player
        // outside protection, 30 restores it, and ProtectPlayer off lets damage through.
        Host.Player.GetHurt(10);
        Assert.Equal(100, Host.Player.hp);
        Cfg.ProtectRadius = 10;
        Host.Player.GetHurt(10);
        Assert.Equal(90, Host.Player.hp);
        Cfg.ProtectRadius = 30;
        Cfg.ProtectPlayer = false;
        Host.Player.GetHurt(10);
        Assert.Equal(80, Host.Player.hp);
        Cfg.ProtectPlayer = true;
        // With the first form disabled, 1.1 seconds without a sighting is long enough for
        // protection to lapse.
        Cfg.FirstGabriel = false;
        Host.Run(1.1f);
        Host.Player.GetHurt(10);
        Assert.Equal(70, Host.Player.hp);
    }

    [Fact]
    public void TheDiagnosticLinesAreWritten()
    {
        Host.LoadLevel("3-2");
        Host.Run(0.1f);
        // The lines are matched as substrings of the captured log, so rewording any diagnostic
        // message breaks this test.
        foreach (string line in new[] {
            "Game friendly-AI fields: ignorePlayer=True, attackEnemies=True, SetFallbackTarget=True, IsCurrentTargetFallback=True",
            "Gabriel recognised: enemy type Gabriel (16), kind 1", "Gabriel hook running on Gabriel", "Scan found",
            "--- EnemyIdentifier members of interest (base: MonoBehaviour) ---", "field Boolean ignorePlayer",
            "Fallback target set for Gabriel" })
            Assert.Contains(line, GameFixture.Log.ToString());
    }
}
