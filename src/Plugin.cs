using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace GateOfOrethority
{
    /// <summary>
    /// One rule: if any item matching ItemId is carried through a portal, the boss identified by
    /// RequiredKey (ZoneSystem global key) must be defeated AND that player must have the matching
    /// personal key.
    /// </summary>
    public class BlockedItemRule
    {
        public string ItemId;
        public string RequiredKey;
        public string Message;
    }

    /// <summary>
    /// Gate of Ore-thority - personalizable portal blocking.
    ///
    /// NOTE:
    ///   - Items are referenced by localization key or item name, matched against the player's
    ///     inventory items - no asset loading at config-bind time.
    ///   - Boss keys use a double-key model: ZoneSystem global key (world-wide)
    ///     AND custom personal data on the character.
    ///   - Portal enforcement patches TeleportWorld.Teleport.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id. BepInEx names the config file after the GUID, so changing
        /// it leaves existing settings behind.
        /// </summary>
        public const string PluginGUID = "Zenvatia.valheim.gateoforethority";
        public const string PluginName = "Gate of Ore-thority";
        public const string PluginVersion = "1.0.6";

        public static ConfigEntry<bool> ModEnabled;
        public static ConfigEntry<bool> ServerAuthoritative;

        // Personal keys all share this fixed prefix, independent of the configured RequiredKey.
        public const string PersonalKeyPrefix = "GateOfOrethority_";

        private readonly Harmony harmony = new Harmony(PluginGUID);

        // (itemId, enabled, requiredKey, message)
        private static readonly List<ItemConfigEntries> ItemConfigs = new List<ItemConfigEntries>();

        // Runtime-resolved rules, rebuilt whenever config changes (including after a
        // server-authoritative sync arrives).
        public static readonly Dictionary<string, BlockedItemRule> BlockedItems =
            new Dictionary<string, BlockedItemRule>(StringComparer.OrdinalIgnoreCase);

        // itemId => (requiredKey, message). A blank Message falls back to the per-boss
        // default in Messages.ForBossKey.
        private static readonly (string itemId, string requiredKey, string message)[] KnownItems =
        {
            ("$item_copper",       "defeated_gdking",         ""),
            ("$item_copperore",    "defeated_gdking",         ""),
            ("$item_tin",          "defeated_gdking",         ""),
            ("$item_tinore",       "defeated_gdking",         ""),
            ("$item_bronze",       "defeated_gdking",         ""),
            ("$item_iron",         "defeated_bonemass",       ""),
            ("$item_ironpit",      "defeated_bonemass",       ""),
            ("$item_ironscrap",    "defeated_bonemass",       ""),
            ("$item_ironore",      "defeated_bonemass",       "Leeches will feed upon the fish that gave this treasure"),
            ("$item_dragonegg",    "defeated_dragon",         "Moder binds her clutch to the mountain realm"),
            ("$item_silver",       "defeated_dragon",         ""),
            ("$item_silverore",    "defeated_dragon",         ""),
            ("$item_blackmetalscrap", "defeated_goblinking",  ""),
            ("$item_blackmetal",     "defeated_goblinking",   ""),
            ("$item_mechanicalspring", "defeated_goblinking", ""),
            ("$item_dvergrneedle", "defeated_queen",    "The extractor trembles, the Dvergr do not yet recognise your ability"),
            ("$item_bronzescrap",  "defeated_queen",    ""),
            ("$item_flametal_old",    "defeated_fader",   "Fader things you should try the new Flametal"),
            ("$item_flametalore_old", "defeated_fader",   "Fader says you spawned the wrong ore"),
            ("$item_flametalore",  "defeated_fader",    ""),
            ("$item_flametal",        "defeated_fader",   ""),
            ("$item_charredcogwheel", "defeated_fader",    "The cogwheel crackles with emerald flame. Fader’s wrath must be extinguished"),
        };

        /// <summary>
        /// Order matters: config must be bound before rules are built, and rules must exist before
        /// patches can run a teleport check.
        /// </summary>
        private void Awake()
        {
            BindConfig();
            RebuildBlockedItems();
            harmony.PatchAll();

            // Log every method Harmony reports as patched.
            foreach (System.Reflection.MethodBase method in harmony.GetPatchedMethods())
            {
                Logger.LogInfo($"[GateOfOrethority] Harmony reports patched: {method.DeclaringType?.FullName}.{method.Name}");
            }

            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        private void BindConfig()
        {
            // General
            ModEnabled = Config.Bind(
                "General", "Enabled", true,
                "Master on/off switch for the mod.");

            ServerAuthoritative = Config.Bind(
                "General", "ServerAuthoritative", true,
                "If true, clients joining a server running this mod use the SERVER's config values below, not their own local ones.");

            // ServerAuthoritative is not synced: only the server's own value decides whether
            // config is sent.
            List<ConfigEntryBase> synced = new List<ConfigEntryBase>
            {
                ModEnabled,
            };

            // Each item gets its own config section named by its id, e.g. section "$item_iron"
            // with Enabled, RequiredKey and Message, synced as "$item_iron.Enabled" and so on.
            foreach (var (itemId, requiredKey, message) in KnownItems)
            {
                ItemConfigEntries entries = new ItemConfigEntries
                {
                    ItemId      = itemId,
                    Enabled     = Config.Bind(itemId, "Enabled",     true,    "Whether this item is blocked at all. Set false to remove the rule without deleting it."),
                    RequiredKey = Config.Bind(itemId, "RequiredKey", requiredKey, "The global key that must be defeated (both world-wide AND personally) to carry this item through a portal."),
                    Message     = Config.Bind(itemId, "Message",     message, "Shown when this item blocks the portal. Leave blank to fall back to a generic message for that boss."),
                };
                // ItemConfigs follows KnownItems order. If two entries shared an id, the later one
                // would win in BlockedItems.
                ItemConfigs.Add(entries);

                synced.Add(entries.Enabled);
                synced.Add(entries.RequiredKey);
                synced.Add(entries.Message);
            }

            // Registered after every bind, giving ModEnabled plus three entries per item: 1 + 22 ×
            // 3 = 67 synced entries.
            foreach (ConfigEntryBase entry in synced)
            {
                ConfigSync.Register(entry);
            }
        }

        /// <summary>
        /// Clears first so disabled or emptied rules disappear. This runs at startup, after a
        /// server sync is applied, and after local values are restored.
        /// </summary>
        public static void RebuildBlockedItems()
        {
            BlockedItems.Clear();
            foreach (ItemConfigEntries e in ItemConfigs)
            {
                if (!e.Enabled.Value)
                    continue;

                string requiredKey = e.RequiredKey.Value?.Trim();
                // An empty or whitespace-only RequiredKey drops the rule, so that item is never
                // blocked.
                if (string.IsNullOrEmpty(requiredKey))
                    continue;

                BlockedItems[e.ItemId] = new BlockedItemRule
                {
                    ItemId      = e.ItemId,
                    RequiredKey = requiredKey,
                    Message     = string.IsNullOrWhiteSpace(e.Message.Value) ? null : e.Message.Value.Trim(),
                };
            }
        }

        private class ItemConfigEntries
        {
            public string ItemId;
            public ConfigEntry<bool> Enabled;
            public ConfigEntry<string> RequiredKey;
            public ConfigEntry<string> Message;
        }
    }
}
