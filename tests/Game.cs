using System;
using System.IO;
using System.Text;
using Il2CppScheduleOne.StandIn;
using MelonLoader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScheduleIEndgameArsenal.Tests;

/// <summary>
/// Loads the mod once through the loader stand-in, as the loader would, and gives each test a fresh
/// scene with the mod's scene load raised.
/// </summary>
internal static class Game
{
    private static readonly StringBuilder log = new();
    public static MelonMod Mod { get; private set; }

    public static string Log { get { lock (log) return log.ToString(); } }

    public static void EnsureLoaded()
    {
        if (Mod != null) return;
        // A fresh folder, so no preferences file of an earlier run is read back.
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory("arsenal-tests").FullName;
        Console.SetOut(new LogWriter());
        StandInScene.Build();
        Mod = MelonLoaderHost.Load(typeof(ArsenalMod).Assembly);
    }

    public static void Reload()
    {
        MelonLoaderHost.Unload(Mod);
        Mod = MelonLoaderHost.Load(typeof(ArsenalMod).Assembly);
    }

    /// <summary>A new scene as the game loads one; the mod sets itself up in the first frames.</summary>
    public static StandInScene Scene(bool host = true, bool ready = true)
    {
        EnsureLoaded();
        var scene = StandInScene.Build(host);
        MelonLoaderHost.SceneWasLoaded(1, "Main");
        if (ready) scene.RunFor(.1f);
        return scene;
    }

    private sealed class LogWriter : StringWriter
    {
        public override void Write(char value) { lock (log) log.Append(value); }
        public override void Write(string value) { lock (log) log.Append(value); }
        public override void WriteLine(string value) { lock (log) log.Append(value).Append('\n'); }
    }
}
