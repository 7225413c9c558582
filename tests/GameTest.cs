using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FriendlyGabriel.Tests;

// The host's part, once: the loader starts the plug-in beside a saved settings file, and the game
// registers its prefabs. Everything the plug-in logs is kept in Log.
public class GameFixture
{
    public static readonly StringWriter Log = new StringWriter();

    public GameFixture()
    {
        Console.SetOut(Log);
        string file = FriendlyGabrielPlugin.Guid + ".cfg";
        File.WriteAllText(file,
            "Durability/Health pool = 500\nGeneral/Debug logging = true\nAdvanced/Ignored enemy types = Schism\n");
        Host.StartLoader();
        File.Delete(file);
        Host.RegisterPrefabs();
    }
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameFixture> { }

// Tests run one at a time; the settings a test changes are put back after it.
[Collection("game")]
public abstract class GameTest : IDisposable
{
    private static readonly FieldInfo[] Settings = typeof(Cfg).GetFields(BindingFlags.Public | BindingFlags.Static);
    private readonly object[] _saved = Settings.Select(f => f.GetValue(null)).ToArray();

    public void Dispose()
    {
        for (int i = 0; i < Settings.Length; i++) Settings[i].SetValue(null, _saved[i]);
    }

    protected static float Distance(Component a, Component b) =>
        Vector3.Distance(a.transform.position, b.transform.position);

    protected static EnemyIdentifier[] Gabriels() =>
        UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>()
            .Where(e => e.GetComponent<Gabriel>() || e.GetComponent<GabrielSecond>()).ToArray();
}
