// Stand-in for the game: characters and players, their inventory, the portal, the world's global
// keys and the console, with the members that the plug-in and the example host call.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static uint lastId;

    public bool m_boss;
    public ZDOID m_zdoid = new ZDOID(ZNet.GetUID(), ++lastId);

    public ZDOID GetZDOID() => m_zdoid;

    /// <summary>
    /// OnDeath only prints here, whereas in the game it plays the death effects and removes the
    /// character from the world.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() => Console.WriteLine($"{name} dies.");

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");
}

public class Player : Character
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly Inventory m_inventory = new Inventory();

    public Player(string playerName)
    {
        name = playerName;
        s_players.Add(this);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public Inventory GetInventory() => m_inventory;

    public string GetPlayerName() => name;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
    }

    public class SharedData
    {
        public string m_name;
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

public class TeleportWorld : MonoBehaviour
{
    /// <summary>
    /// Teleport only prints here, whereas in the game it checks whether the player may teleport and
    /// moves them to the linked portal.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player) => Console.WriteLine($"{player.GetPlayerName()} goes through the portal.");
}

/// <summary>The world's global keys. A key set anywhere reaches the server, which hands all of them to every peer.</summary>
public class ZoneSystem
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public ZoneSystem()
    {
        instance = this;
        ZRoutedRpc.instance.Register<string>("SetGlobalKey", (sender, name) => SetGlobalKey(name));
        ZRoutedRpc.instance.Register<ZPackage>("GlobalKeys", (sender, pkg) =>
        {
            for (int count = pkg.ReadInt(); count > 0; count--)
                m_globalKeys.Add(pkg.ReadString());
        });
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public void SetGlobalKey(string name)
    {
        m_globalKeys.Add(name);
        if (!ZNet.instance.IsServer())
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "SetGlobalKey", name);
            return;
        }

        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            SendGlobalKeys(peer.m_uid);
    }

    public void SendGlobalKeys(long target)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_globalKeys.Count);
        foreach (string key in m_globalKeys)
            pkg.Write(key);
        ZRoutedRpc.instance.InvokeRoutedRPC(target, "GlobalKeys", pkg);
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>
    /// The body is empty here, so no built-in command exists, whereas in the game InitTerminal
    /// registers the vanilla console commands.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
    }

    public void AddString(string text) => Console.WriteLine(text);

    /// <summary>Runs a typed line; a line ending in a Tab lists its command's options instead.</summary>
    public void TryRunCommand(string line)
    {
        string[] words = line.TrimEnd('\t').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return;

        if (!commands.TryGetValue(words[0], out ConsoleCommand command))
            AddString($"Unknown command: {words[0]}");
        else if (!line.EndsWith("\t"))
            command.m_action(new ConsoleEventArgs { Args = words, Context = this });
        else if (command.m_optionsFetcher != null)
        {
            string typed = line.EndsWith(" \t") || words.Length == 1 ? "" : words[words.Length - 1];
            foreach (string option in command.m_optionsFetcher())
            {
                if (option.StartsWith(typed))
                    AddString(option);
            }
        }
    }

    public class ConsoleCommand
    {
        public readonly ConsoleEvent m_action;
        public readonly ConsoleOptionsFetcher m_optionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, ConsoleOptionsFetcher optionsFetcher = null)
        {
            m_action = action;
            m_optionsFetcher = optionsFetcher;
            commands[command] = this;
        }
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }
}
