using HarmonyLib;
using UnityEngine;

namespace GateOfOrethority.Patches
{
    /// <summary>
    /// Sets BOTH keys for a defeated boss:
    ///   1. Sets the world-wide ZoneSystem global key (e.g. "defeated_eikthyr").
    ///   2. Sets a personal custom-data key on every player within 50m of the boss at death
    ///      time, locally or via RPC.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class BossDeathPatch
    {
        // Radius around the boss within which players receive the personal key.
        private const float ProximityRadius = 50f;
        /// <summary>
        /// Must match the registration in RegisterGrantKeyRpcPatch on every peer.
        /// </summary>
        private const string GrantKeyRpcName = "GateOfOrethority_GrantPersonalKey";

        /// <summary>
        /// Runs on a client that is told to grant a personal key, and grants it to that
        /// client's local player, if any.
        /// </summary>
        private static void OnReceiveGrantKey(long sender, string globalKey)
        {
            // A peer with no local player, such as a dedicated server, ignores the grant.
            if (Player.m_localPlayer == null)
                return;

            KeyManager.GrantPersonalKey(Player.m_localPlayer, globalKey);
        }

        /// <summary>
        /// As a prefix this reads the boss's position and sets the keys before the original OnDeath
        /// runs.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Character __instance)
        {
            if (!Plugin.ModEnabled.Value)
                return;

            // Only characters flagged as bosses grant keys.
            if (__instance == null || !__instance.m_boss)
                return;

            string globalKey = ResolveGlobalKeyForBoss(__instance);
            // Boss prefabs without a mapping grant neither key.
            if (string.IsNullOrEmpty(globalKey))
                return;

            if (ZoneSystem.instance != null)
            {
                // The world key is set on whichever peer runs OnDeath for this boss.
                ZoneSystem.instance.SetGlobalKey(globalKey);
            }

            Vector3 bossPosition = __instance.transform.position;
            foreach (Player nearby in Player.GetAllPlayers())
            {
                if (nearby == null)
                    continue;

                float distance = Vector3.Distance(nearby.transform.position, bossPosition);
                // The check is inclusive: a player exactly 50m away still receives the key.
                if (distance > ProximityRadius)
                    continue;

                // The local player is granted directly, without a round trip over RPC.
                if (nearby == Player.m_localPlayer)
                {
                    KeyManager.GrantPersonalKey(nearby, globalKey);
                    continue;
                }

                // Not the local player - send them their own key through their network peer, or, on a
                // client whose only peer is the server, to the game that created their character.
                ZNetPeer peer = FindPeerForPlayer(nearby);
                long target = peer != null ? peer.m_uid : nearby.GetZDOID().UserID;
                // Zero means no owner could be resolved, so that player gets no key.
                if (target == 0 || ZRoutedRpc.instance == null)
                    continue;

                ZRoutedRpc.instance.InvokeRoutedRPC(target, GrantKeyRpcName, globalKey);
            }
        }

        /// <summary>
        /// Finds the network peer whose controlled character is the given player, to target
        /// personal-key RPCs at. Null when there's no network session or no matching peer.
        /// </summary>
        private static ZNetPeer FindPeerForPlayer(Player player)
        {
            if (ZNet.instance == null)
                return null;

            // A peer matches when the character it controls has this player's ZDOID.
            ZDOID charZDOID = player.GetZDOID();
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                if (p.m_characterID == charZDOID)
                    return p;
            }

            return null;
        }

        /// <summary>
        /// Resolves the boss's ZoneSystem global key, matched by prefab name.
        /// </summary>
        private static string ResolveGlobalKeyForBoss(Character boss)
        {
            // Spawned instances carry a "(Clone)" suffix, e.g. "Eikthyr(Clone)" becomes "Eikthyr".
            string prefabName = boss.name.Replace("(Clone)", "");

            switch (prefabName)
            {
                case "Eikthyr":
                    return "defeated_eikthyr";
                case "gd_king":
                    return "defeated_gdking";
                case "Bonemass":
                    return "defeated_bonemass";
                case "Dragon":
                    return "defeated_dragon";
                case "GoblinKing":
                    return "defeated_goblinking";
                case "SeekerQueen":
                    return "defeated_queen";
                case "Fader":
                    return "defeated_fader";
                case "DeepNorthBoss":
                    return "defeated_deepnorth_boss";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Registers the RPC handler used to tell specific clients about THEIR personal
        /// (custom data) keys.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class RegisterGrantKeyRpcPatch
        {
            private static void Postfix()
            {
                ZRoutedRpc.instance.Register<string>(GrantKeyRpcName, OnReceiveGrantKey);
            }
        }
    }
}
