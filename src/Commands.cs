/*
 * Registers three console commands that list, grant and remove personal boss keys on the local
 * character, and it does so on the first terminal initialisation only. Personal keys live in the
 * character's custom data under the shared prefix. Listing and autocomplete strip that prefix, so
 * users type bare global keys. Granting goes through KeyManager.GrantPersonalKey, while removal
 * edits the custom-data dictionary directly. Tab hints for the add command come from configured
 * rules, and those for the remove command come from the keys currently set.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace GateOfOrethority
{
    /// <summary>
    /// Debug console commands for inspecting and manipulating personal boss-defeat keys directly
    /// on the current character.
    ///
    /// Personal keys always use a fixed "GateOfOrethority_" prefix, independent of the configured
    /// RequiredKey.
    ///
    /// These exist mainly to let you test portal-blocking without actually killing bosses.
    ///
    /// The two *_key commands take the globalKey directly, including the
    /// "defeated_" prefix, e.g.:
    ///     gateoforethority_addkey defeated_eikthyr
    /// </summary>
    public static class Commands
    {
        /// <summary>
        /// Static, so it is shared by every Terminal instance. Once it is set, later InitTerminal
        /// postfixes return early and the commands are not built again.
        /// </summary>
        private static bool registered;

        /// <summary>
        /// Returns the global-key part of each custom-data key that starts with the prefix. For
        /// example, "GateOfOrethority_defeated_eikthyr" yields "defeated_eikthyr". It returns an
        /// empty sequence for a null player or null custom data, so the remove command's
        /// autocomplete still works when there is no local player.
        /// </summary>
        private static IEnumerable<string> PersonalKeys(Player player)
        {
            if (player?.m_customData == null)
                return Enumerable.Empty<string>();

            return player.m_customData.Keys
                .Where(k => k.StartsWith(Plugin.PersonalKeyPrefix))
                .Select(k => k.Substring(Plugin.PersonalKeyPrefix.Length));
        }

        /// <summary>
        /// Many items share a boss, so Distinct collapses the duplicates. For example, five copper
        /// and tin rules all require defeated_gdking, which is suggested only once. Only enabled
        /// rules with a non-blank key exist in BlockedItems.
        /// </summary>
        private static IEnumerable<string> KnownConfiguredKeys()
        {
            // Suggest every globalKey currently blocked by config, handy for autocomplete/tab hints.
            return Plugin.BlockedItems.Values.Select(r => r.RequiredKey).Distinct();
        }

        /// <summary>
        /// Registers the commands once, when the terminal is first initialised.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class RegisterCommandsPatch
        {
            private static void Postfix()
            {
                if (registered)
                    return;

                // The flag is set before any command is constructed, so a repeated InitTerminal
                // call skips this whole block.
                registered = true;

                new Terminal.ConsoleCommand(
                    "gateoforethority_keys",
                    "Lists your character's personal GateOfOrethority boss-defeat keys.",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        Player player = Player.m_localPlayer;
                        if (player == null || player.m_customData == null)
                        {
                            args.Context.AddString("[GateOfOrethority] No local player found.");
                            return;
                        }

                        // The list is built once, so the count line and the entries come from the
                        // same snapshot.
                        List<string> personalKeys = PersonalKeys(player).ToList();
                        if (personalKeys.Count == 0)
                        {
                            args.Context.AddString("[GateOfOrethority] No personal boss keys set on this character yet.");
                            return;
                        }

                        args.Context.AddString($"[GateOfOrethority] {personalKeys.Count} personal key(s) on this character:");
                        foreach (string globalKey in personalKeys)
                            args.Context.AddString($"  {globalKey} = true");
                    });

                new Terminal.ConsoleCommand(
                    "gateoforethority_addkey",
                    "Grants a personal boss-defeat key to your current character. Usage: gateoforethority_addkey <key>",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        Player player = Player.m_localPlayer;
                        if (player == null || player.m_customData == null)
                        {
                            args.Context.AddString("[GateOfOrethority] No local player found.");
                            return;
                        }

                        // args[0] is the command name itself, so a length below 2 means no key was
                        // typed. Any words after args[1] are ignored.
                        if (args.Length < 2)
                        {
                            args.Context.AddString("[GateOfOrethority] Usage: gateoforethority_addkey <key>");
                            return;
                        }

                        // The key is used verbatim, including "defeated_", and is not checked
                        // against configured rules. GrantPersonalKey stores "true" under the
                        // prefixed key and ignores empty keys.
                        string globalKey = args[1];
                        KeyManager.GrantPersonalKey(player, globalKey);
                        args.Context.AddString($"[GateOfOrethority] Granted personal key: {globalKey}");
                    },
                    optionsFetcher: () => KnownConfiguredKeys().ToList());

                new Terminal.ConsoleCommand(
                    "gateoforethority_removekey",
                    "Removes a personal boss-defeat key from your current character. Usage: gateoforethority_removekey <key>",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        Player player = Player.m_localPlayer;
                        if (player == null || player.m_customData == null)
                        {
                            args.Context.AddString("[GateOfOrethority] No local player found.");
                            return;
                        }

                        if (args.Length < 2)
                        {
                            args.Context.AddString("[GateOfOrethority] Usage: gateoforethority_removekey <key>");
                            return;
                        }

                        string globalKey = args[1];
                        // Builds the same stored key that KeyManager uses. For example,
                        // "defeated_bonemass" becomes "GateOfOrethority_defeated_bonemass".
                        string personalKey = Plugin.PersonalKeyPrefix + globalKey;

                        // Only presence is checked, so a key is removed whatever value it holds.
                        if (!player.m_customData.ContainsKey(personalKey))
                        {
                            args.Context.AddString($"[GateOfOrethority] Key not set: {globalKey}");
                            return;
                        }

                        // After removal, PlayerHasPersonalKey is false for this key, so items
                        // requiring it are blocked again even though the world key stays set.
                        player.m_customData.Remove(personalKey);
                        args.Context.AddString($"[GateOfOrethority] Removed personal key: {globalKey}");
                    },
                    optionsFetcher: () => PersonalKeys(Player.m_localPlayer).ToList());
            }
        }
    }
}
