using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using GateOfOrethority;
using Xunit;

/// <summary>
/// The example's world, started once per test process as the example starts it, over a config
/// file edited beforehand: tin's rule off, bronze's RequiredKey blank, silver's key without a boss line.
/// </summary>
public static class World
{
    public static readonly string ConfigPath =
        Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", Plugin.PluginGUID + ".cfg");

    public static readonly string StartLog;

    static World()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath,
            "[$item_tin]\nEnabled = false\n[$item_bronze]\nRequiredKey =\n[$item_silver]\nRequiredKey = defeated_troll\n");
        StartLog = Capture(() => Program.Start(new string[0]));
    }

    /// <summary>Empties the local player's inventory and personal keys, and starts a world with no global keys.</summary>
    public static void Reset()
    {
        lock (ZNet.MainThread)
        {
            Player.m_localPlayer.GetInventory().GetAllItems().Clear();
            Player.m_localPlayer.m_customData.Clear();
            new ZoneSystem();
        }
    }

    /// <summary>Types lines into the game's console and returns what it printed.</summary>
    public static string Run(params string[] lines) => Capture(() => Array.ForEach(lines, Program.Run));

    public static bool HasPersonalKey(string key) =>
        Player.m_localPlayer.m_customData.ContainsKey(Plugin.PersonalKeyPrefix + key);

    /// <summary>Waits, at most 20 s, for what another game sends to arrive.</summary>
    public static void WaitUntil(Func<bool> condition)
    {
        for (Stopwatch watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(50))
        {
            lock (ZNet.MainThread)
            {
                if (condition())
                    return;
            }
        }

        Assert.Fail("timed out");
    }

    private static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }

        return output.ToString();
    }
}

[CollectionDefinition("World", DisableParallelization = true)]
public class WorldCollection
{
}
