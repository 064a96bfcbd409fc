// The example host: loads the plug-in as BepInEx does, builds the world as the game does, then
// feeds each typed line to the game's console until "quit" or the end of input.
//   dotnet run --project example [server PORT | connect PORT]
using System;
using System.Globalization;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    private static Terminal terminal;

    public static void Main(string[] args)
    {
        Start(args);
        string line;
        while ((line = Console.ReadLine()) != null && line != "quit")
            Run(line);
    }

    public static void Start(string[] args)
    {
        Chainloader.LoadPlugins(Assembly.Load("GateOfOrethority"));

        new ZNet().Awake();
        new ZoneSystem();
        Player.m_localPlayer = new Player("Player");
        TeleportWorld portal = new TeleportWorld();
        terminal = new Terminal();
        terminal.InitTerminal();

        new Terminal.ConsoleCommand("give", "give <item name>: puts the item into your inventory", a =>
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            item.m_shared.m_name = a[1];
            Player.m_localPlayer.GetInventory().AddItem(item);
            a.Context.AddString($"Got {a[1]}");
        });
        new Terminal.ConsoleCommand("kill", "kill <prefab> <metres>: a boss of that prefab dies that far from you", a =>
        {
            Character boss = new Character { name = a[1] + "(Clone)", m_boss = true };
            boss.transform.position = new Vector3(float.Parse(a[2], CultureInfo.InvariantCulture), 0, 0);
            boss.OnDeath();
        });
        new Terminal.ConsoleCommand("teleport", "teleport: you step into the portal", a => portal.Teleport(Player.m_localPlayer));
        new Terminal.ConsoleCommand("disconnect", "disconnect: leave the server or close it", a => ZNet.instance.Shutdown());

        if (args.Length == 2 && args[0] == "server")
            ZNet.instance.StartServer(int.Parse(args[1]));
        else if (args.Length == 2 && args[0] == "connect")
            ZNet.instance.Connect(int.Parse(args[1]));
    }

    /// <summary>Runs one typed line on the game's main thread.</summary>
    public static void Run(string line)
    {
        lock (ZNet.MainThread)
            terminal.TryRunCommand(line);
    }
}
