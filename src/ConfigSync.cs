/*
 * Makes clients use the server's values for the registered config entries while connected, and
 * restores their own values on disconnect. When ServerAuthoritative is on, the server serialises
 * each entry as TOML text into a package. It sends that package by routed RPC to each peer that
 * finishes connecting. The client accepts the package only from the server peer. It backs up each
 * entry's pre-sync value, overwrites the entry and rebuilds Plugin.BlockedItems. ZNet shutdown
 * puts the backups back and rebuilds again.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GateOfOrethority
{
    /// <summary>
    /// Forces every player in a server to use the same GateOfOrethority config.
    ///
    /// ConfigSync.Register is called once per synced ConfigEntryBase; its actual value is then sent
    /// to every joining peer and overrides their local config while connected.
    /// </summary>
    public static class ConfigSync
    {
        /// <summary>
        /// Both ends must use this name, since every peer registers its handler under it in
        /// ZNet.Awake.
        /// </summary>
        private const string RpcName = "GateOfOrethority_ConfigSync";

        private static readonly Dictionary<string, ConfigEntryBase> Registered = new Dictionary<string, ConfigEntryBase>();
        /// <summary>
        /// Only the first overwrite of an id is backed up, so repeated syncs never replace the real
        /// local value with a server value.
        /// </summary>
        private static readonly Dictionary<string, object> LocalBackup = new Dictionary<string, object>();
        /// <summary>
        /// Gates the restore step, so a shutdown without any applied sync leaves the config
        /// untouched.
        /// </summary>
        private static bool serverValuesApplied;

        public static void Register(ConfigEntryBase entry)
        {
            string id = Id(entry);
            if (!Registered.ContainsKey(id))
                Registered[id] = entry;
        }

        /// <summary>
        /// For example, section "$item_iron" with key "Enabled" gives "$item_iron.Enabled". This
        /// same string identifies the entry on both sides of the wire.
        /// </summary>
        private static string Id(ConfigEntryBase entry) =>
            entry.Definition.Section + "." + entry.Definition.Key;

        /// <summary>
        /// The layout is an int count followed by that many id/value string pairs. ApplyPackage
        /// reads in exactly this order, so both must change together.
        /// </summary>
        private static ZPackage BuildPackage()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Registered.Count);
            foreach (KeyValuePair<string, ConfigEntryBase> kvp in Registered)
            {
                pkg.Write(kvp.Key);
                pkg.Write(TomlTypeConverter.ConvertToString(kvp.Value.BoxedValue, kvp.Value.SettingType));
            }

            return pkg;
        }

        private static void ApplyPackage(ZPackage pkg)
        {
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string id = pkg.ReadString();
                string serialized = pkg.ReadString();

                // Unknown ids are skipped after both strings have been read, which keeps the
                // stream aligned for the next pair.
                if (!Registered.TryGetValue(id, out ConfigEntryBase entry))
                    continue;

                // A conversion failure is logged for that entry only, and the remaining entries
                // are still applied.
                try
                {
                    if (!LocalBackup.ContainsKey(id))
                        LocalBackup[id] = entry.BoxedValue;

                    entry.BoxedValue = TomlTypeConverter.ConvertToValue(serialized, entry.SettingType);
                }
                catch (System.Exception ex)
                {
                    Debug.LogWarning($"[GateOfOrethority] Could not apply synced config '{id}': {ex.Message}");
                }
            }

            // This is set even if every entry was skipped or failed. Restore then only touches ids
            // that actually have a backup.
            serverValuesApplied = true;

            // Rebuild our parsed rule cache from the freshly-overwritten synced config entries.
            Plugin.RebuildBlockedItems();
        }

        private static void RestoreLocalValues()
        {
            if (!serverValuesApplied)
                return;

            foreach (KeyValuePair<string, object> kvp in LocalBackup)
            {
                if (Registered.TryGetValue(kvp.Key, out ConfigEntryBase entry))
                {
                    try
                    {
                        entry.BoxedValue = kvp.Value;
                    }
                    catch
                    {
                    }
                }
            }

            // Cleared so that the next session backs up the freshly restored local values.
            LocalBackup.Clear();
            serverValuesApplied = false;

            Plugin.RebuildBlockedItems();
        }

        /// <summary>
        /// Rejects the packet when there is no network, when running on the server (whose own
        /// values rule), when the sender is not the server peer, or when the package is null.
        /// </summary>
        private static void OnReceiveConfig(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null)
                return;

            if (ZNet.instance.IsServer())
                return;

            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID())
                return;

            if (pkg == null)
                return;

            ApplyPackage(pkg);
        }

        /// <summary>
        /// Registers the sync RPC handler on every peer.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class RegisterRpcPatch
        {
            private static void Postfix()
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcName, OnReceiveConfig);
            }
        }

        /// <summary>
        /// Runs on the server for every peer that finishes connecting, and sends them the
        /// server's current synced config values immediately.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class SendOnPeerConnectPatch
        {
            /// <summary>
            /// Finds the peer whose connection matches the rpc passed in, then sends to that peer's
            /// uid. Nothing is sent when ServerAuthoritative is off on the server, so clients keep
            /// their local values.
            /// </summary>
            private static void Postfix(ZNet __instance, ZRpc rpc)
            {
                if (!__instance.IsServer())
                    return;

                if (!Plugin.ServerAuthoritative.Value)
                    return;

                ZNetPeer peer = null;
                foreach (ZNetPeer p in __instance.GetPeers())
                {
                    if (p.m_rpc == rpc)
                    {
                        peer = p;
                        break;
                    }
                }

                if (peer == null)
                    return;

                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcName, BuildPackage());
            }
        }

        /// <summary>
        /// On disconnect, restore local BepInEx config values that were temporarily
        /// overridden by the server's values.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class RestoreOnDisconnectPatch
        {
            /// <summary>
            /// Runs as a prefix, so values are restored before shutdown proceeds.
            /// </summary>
            private static void Prefix()
            {
                RestoreLocalValues();
            }
        }
    }
}
