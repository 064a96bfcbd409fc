using System.Collections.Generic;
using UnityEngine;

namespace GateOfOrethority
{
    /// <summary>
    /// Boss key handling: a boss kill must be BOTH world-wide (ZoneSystem
    /// global key) AND personal (custom data on the character).
    /// </summary>
    public static class KeyManager
    {
        /// <summary>
        /// An empty key counts as defeated, so such a rule never blocks. Without a ZoneSystem the
        /// result is false, and the item stays blocked.
        /// </summary>
        public static bool WorldHasDefeated(string globalKey)
        {
            if (string.IsNullOrEmpty(globalKey))
                return true;

            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(globalKey);
        }

        public static bool PlayerHasPersonalKey(Player player, string globalKey)
        {
            // A null player or empty key passes this half, leaving the world key to decide.
            if (player == null || string.IsNullOrEmpty(globalKey))
                return true;

            string key = Plugin.PersonalKeyPrefix + globalKey;
            // Only the exact string "true" counts. Any other stored value counts as not granted.
            return player.m_customData != null && player.m_customData.TryGetValue(key, out string value) && value == "true";
        }

        public static void GrantPersonalKey(Player player, string globalKey)
        {
            if (player == null || string.IsNullOrEmpty(globalKey))
                return;

            string key = Plugin.PersonalKeyPrefix + globalKey;
            if (player.m_customData == null)
                return;

            // Overwrites any previous value, so granting the same key twice is harmless.
            player.m_customData[key] = "true";
        }

        /// <summary>
        /// True only when the boss is dead world-wide AND this particular player has the personal key.
        /// </summary>
        public static bool IsCleared(Player player, string globalKey)
        {
            return WorldHasDefeated(globalKey) && PlayerHasPersonalKey(player, globalKey);
        }

        /// <summary>
        /// Returns the rule of every blocked item the player is currently carrying that is
        /// not yet fully cleared for its boss, one entry per carried item.
        /// </summary>
        public static List<BlockedItemRule> GetUnmetRules(Player player, IEnumerable<string> carriedItemNames)
        {
            List<BlockedItemRule> unmet = new List<BlockedItemRule>();
            foreach (string name in carriedItemNames)
            {
                if (Plugin.BlockedItems.TryGetValue(name, out BlockedItemRule rule))
                {
                    if (!IsCleared(player, rule.RequiredKey))
                        unmet.Add(rule);
                }
            }

            return unmet;
        }
    }
}
