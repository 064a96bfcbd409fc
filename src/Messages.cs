/*
 * Chooses the centre-screen text for a blocked teleport. With exactly one unmet rule, it uses that
 * rule's configured message. If that message is blank, it falls back to a per-boss line keyed by
 * global key, or to a generic ward line for unknown keys. Any other count returns one generic
 * line.
 */
using System.Collections.Generic;

namespace GateOfOrethority
{
    /// <summary>
    /// Narrative flavour text the gate shows when it rejects an item.
    /// A blank per-item Message config value falls back to ForBossKey(requiredKey);
    /// several carried rejected items just shows one generic "several old wards" line.
    /// </summary>
    public static class Messages
    {
        /// <summary>
        /// Keyed by the same global keys that BossDeathPatch sets. The default comparer is
        /// case-sensitive, so "Defeated_Eikthyr" gets the generic fallback.
        /// </summary>
        private static readonly Dictionary<string, string> BossMessages = new Dictionary<string, string>
        {
            { "defeated_eikthyr",        "The forest spirits reject this metal - Eikthyr's antlers still guard the old ways." },
            { "defeated_gdking",         "The roots hold tight and the Elder denies your passage" },
            { "defeated_bonemass",       "Iron groans with the weight of decay. Bonemass’s curse clings to its core." },
            { "defeated_dragon",         "The metal remembers the cold breath of Moder. You are not yet worthy." },
            { "defeated_goblinking",     "Black metal hums with scorched defiance. Yagluth’s embers burn too bright to pass." },
            { "defeated_queen",          "The metal clinks with defiance. The Queen’s will must be broken." },
            { "defeated_fader",          "The metal smolders with unspent vengeance. Fader’s dominion endures." },
            { "defeated_deepnorth_boss", "The frozen north does not yet release its gold to you." },
        };

        public static string ForBossKey(string globalKey)
        {
            if (BossMessages.TryGetValue(globalKey, out string msg))
                return msg;
            return "An old ward blocks this metal from the portal - a great foe must fall first.";
        }

        /// <summary>
        /// The count is per carried stack, not per distinct rule. For example, two stacks of copper
        /// ore give two entries for one rule and produce the generic line. An empty list also
        /// produces the generic line.
        /// </summary>
        public static string Combined(List<BlockedItemRule> unmetRules)
        {
            if (unmetRules.Count == 1)
            {
                BlockedItemRule only = unmetRules[0];
                // RebuildBlockedItems turns a blank message into null, which selects the per-boss
                // fallback.
                return !string.IsNullOrEmpty(only.Message) ? only.Message : ForBossKey(only.RequiredKey);
            }

            return "The portal rejects your burden - several old wards still hold your items fast.";
        }
    }
}
