/*
 * Decides whether a portal teleport proceeds. It collects the names of carried items and asks
 * KeyManager which blocked items lack either the world key or the player's personal key. Returning
 * false from the Harmony prefix skips the original Teleport and shows the Messages.Combined text.
 * Returning true lets Teleport run.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace GateOfOrethority.Patches
{
    /// <summary>
    /// Intercepts a player's portal teleport attempt by patching TeleportWorld.Teleport
    /// with a prefix, so we can return false to block the teleport outright.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    public static class PortalPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(TeleportWorld __instance, Player player)
        {
            // Debug Logging
            Debug.Log($"[GateOfOrethority] Teleport prefix called for player={player?.GetPlayerName()}");
            if (!Plugin.ModEnabled.Value)
                return true;

            if (player == null)
                return true;

            Inventory inventory = player.GetInventory();
            if (inventory == null)
                return true;

            // The shared name is a localisation token such as "$item_copper". BlockedItems matches
            // it case-insensitively, and the drop prefab name is used only when the shared data is
            // null.
            List<string> carriedItemNames = inventory.GetAllItems()
                .Select(item => item.m_shared != null ? item.m_shared.m_name : (item.m_dropPrefab?.name ?? ""))
                .Where(n => !string.IsNullOrEmpty(n))
                .ToList();

            List<BlockedItemRule> unmetRules =
                KeyManager.GetUnmetRules(player, carriedItemNames);

            Debug.Log($"[GateOfOrethority] carried item names: {string.Join(", ", carriedItemNames)}");
            Debug.Log($"[GateOfOrethority] unmet item rules: {string.Join(", ", unmetRules.Select(r => r.ItemId))}");

            // Every carried blocked item is cleared, or none was carried, so the teleport goes
            // ahead.
            if (unmetRules.Count == 0)
                return true;

            player.Message(MessageHud.MessageType.Center, Messages.Combined(unmetRules));
            return false;
        }
    }
}
