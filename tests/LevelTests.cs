/*
 * Checks the level-dependent parts of the mod: spawning a companion after the set level, loading
 * its prefab by key, opening the exit after a delay, resetting on scene change and reading the
 * current level id. Each test configures Cfg, loads a level through Host and runs frames before
 * inspecting the scene or the log.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace FriendlyGabriel.Tests;

public class LevelTests : GameTest
{
    [Theory]
    [InlineData("4-1", "3-2", false, "Gabriel")]
    [InlineData("4-1", "3-2", true, "Gabriel Second")]
    [InlineData("3-2", "3-2", false, "Gabriel")]
    [InlineData("3-2", "1-1", false, "Gabriel")]
    [InlineData("4-1", "4-1", false, null)]
    [InlineData("3-1", "3-2", false, null)]
    public void ACompanionIsSpawnedInFrontOfThePlayerOnlyAfterTheSetLevel(string level, string after, bool second, string expected)
    {
        // A companion spawns only in a level later than SpawnAfterLevel, so 4-1 after 4-1 and 3-1
        // after 3-2 get none. In 3-2 only the level's own Gabriel is found, since SingleOrDefault
        // requires exactly one.
        Cfg.SpawnAfterLevel = after;
        Cfg.SpawnGabrielSecond = second;
        Host.LoadLevel(level);
        Host.Player.transform.forward = new Vector3(1, 0, 0);
        Host.Run(0.1f);
        EnemyIdentifier[] gabriels = Gabriels();
        Assert.Equal(expected, gabriels.SingleOrDefault()?.gameObject.name);
        // With the player facing +x, the spawned companion stands at x 4, four units along that
        // facing.
        if (level == "4-1" && expected != null) Assert.Equal(4, gabriels[0].transform.position.x, 3);
    }

    [Fact]
    public void AKeyThatLoadsNothingSpawnsNothing()
    {
        Cfg.PrefabKeys = "Assets/Missing.prefab";
        Host.LoadLevel("4-1");
        Engine.Step();
        Assert.Empty(Gabriels());
        Assert.Contains("No prefab loaded for key 'Assets/Missing.prefab'", GameFixture.Log.ToString());
    }

    [Fact]
    public void TheExitOpensOnceAfterTheDelayInListedLevelsOnly()
    {
        Host.LoadLevel("3-2");
        int raised = 0;
        Host.Boss.onDeath.AddListener(() => raised++);
        // The death event fires once, between 2.9 and 4.9 seconds, and never again. 6-2 also opens
        // the exit, 3-1's Gabriel never raises it, and with OpenExitWithoutKill off no exit opens.
        Host.Run(2.9f);
        Assert.Equal(0, raised);
        Host.Run(2);
        Assert.Equal(1, raised);

        Host.LoadLevel("6-2");
        Host.Run(3.2f);
        Assert.NotNull(Host.ExitOpenedAt);

        Host.LoadLevel("3-1");
        Host.Enemy("Gabriel", EnemyType.Gabriel, new Vector3(0, 0, 20)).onDeath.AddListener(() => raised++);
        Host.Run(3.5f);
        Assert.Equal(1, raised);

        Cfg.OpenExitWithoutKill = false;
        Host.LoadLevel("3-2");
        Host.Run(3.5f);
        Assert.Null(Host.ExitOpenedAt);
    }

    [Fact]
    public void ASceneChangeStartsTheLevelAfresh()
    {
        Host.LoadLevel("4-1");
        Host.Run(0.5f);
        Host.LoadLevel("4-2");
        Host.Run(0.5f);
        Assert.Single(Gabriels());
        // Exactly one companion and one decoy remain, so none from 4-1 survived the change or were
        // added twice.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<GameObject>(), g => g.name == "FriendlyGabriel_Decoy");
        Host.LoadLevel("6-2");
        Engine.Step();
        Assert.Equal("GabrielSecond", Assert.Single(Gabriels()).gameObject.name);
    }

    [Fact]
    public void TheLevelIsTakenFromTheFirstSourceThatNamesOne()
    {
        Host.LoadLevel("7-1");
        // The scene name is overwritten with a non-level name, yet Best still returns Level 7-1,
        // so an earlier source naming the level wins.
        SceneHelper.CurrentScene = "Main Menu";
        Assert.Equal("Level 7-1", LevelId.Best());
        Assert.True(LevelId.TryParse("6-2: THE DOGMA", out int layer, out int number));
        Assert.Equal((6, 2), (layer, number));
        Assert.False(LevelId.TryParse("Main Menu", out _, out _));
    }
}
