/*
 * Builds a token listing every loaded plugin whose GUID starts with GuidPrefix, sorted, each as
 * the GUID's remainder, "=", its version and an optional "+extra" read from a static
 * HandshakeExtra property, and stores it as Steam lobby data when a lobby is created or its modded
 * data refreshed. Before joining, the HostIsInLobby prefix compares the lobby's stored token with
 * the local one; on any difference it makes that check return false and keeps a readable list of
 * the differences. The FailConnect prefix then swaps that text in for the generic join-failed
 * message key, once. Publishing and checking happen only when the GUID passed to Install is the
 * first prefixed GUID in sort order, and Install must run before any patch fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace CrackMods.Shared
{
    // Makes sure every player in a Steam lobby runs the same CrackMods.
    // The mod list is published as a lobby data token and compared before
    // joining.
    internal static class ModHandshake
    {
        internal const string GuidPrefix = "com.pelvitra.crack.";
        private const string LobbyKey = "cmods";
        private static string _ownGuid;
        private static string _pendingReason;

        // Sorted so the token is identical on every member regardless of the
        // order plugins happen to load in.
        internal static string LocalToken()
        {
            var tokens = new List<string>();
            foreach (var pair in Chainloader.PluginInfos.OrderBy(k => k.Key))
            {
                if (!pair.Key.StartsWith(GuidPrefix)) continue;
                // A plugin whose GUID is the prefix followed by "moreplayers" at version 0.5.1
                // gives "moreplayers=0.5.1", or "moreplayers=0.5.1+annex" when its HandshakeExtra
                // returns "annex".
                var token = pair.Key.Substring(GuidPrefix.Length) + "=" + pair.Value.Metadata.Version;

                var instance = pair.Value.Instance;
                // Looked up by reflection on the plugin's runtime type; only a static getter
                // counts, since the value is read with a null target.
                var extra = instance != null
                    ? AccessTools.Property(instance.GetType(), "HandshakeExtra")
                    : null;
                if (extra != null && extra.GetGetMethod() != null && extra.GetGetMethod().IsStatic)
                    token += "+" + extra.GetValue(null, null);

                tokens.Add(token);
            }
            return string.Join(";", tokens.ToArray());
        }

        // One leader even with several CrackMods installed.
        private static bool IsLeader(string ownGuid)
        {
            var leader = Chainloader.PluginInfos.Keys
                .Where(k => k.StartsWith(GuidPrefix))
                .OrderBy(k => k)
                .FirstOrDefault();
            // A null leader means no prefixed plugin is loaded at all, which also counts as
            // leading.
            return leader == null || leader == ownGuid;
        }

        internal static void Install(string ownGuid)
        {
            // Until this runs _ownGuid is null, so IsLeader is false whenever any prefixed plugin
            // is loaded and every patch below stays inactive.
            _ownGuid = ownGuid;
        }

        private static void Publish(SteamLobby lobby)
        {
            // Non-leaders, a missing lobby and an invalid lobby ID publish nothing.
            if (!IsLeader(_ownGuid) || lobby == null || !lobby.currentLobbyID.IsValid()) return;
            var token = LocalToken();
            SteamMatchmaking.SetLobbyData(lobby.currentLobbyID, LobbyKey, token);
            Debug.Log("[CrackMods] lobby mods: " + token);
        }

        internal static string Describe(string host, string local)
        {
            // Each entry is split at its first '=' into name and value; entries without '=' are
            // dropped, and a null or empty token gives an empty map.
            Dictionary<string, string> Parse(string s) => (s ?? "")
                .Split(';')
                .Where(e => e.Contains("="))
                .ToDictionary(e => e.Substring(0, e.IndexOf('=')), e => e.Substring(e.IndexOf('=') + 1));
            var h = Parse(host);
            var l = Parse(local);
            var diffs = new List<string>();
            // Every name on either side is compared, so a mod only one side has is reported too:
            // host "moreplayers=0.5.1+annex" against local "moreplayers=0.5.1+noannex" gives
            // "moreplayers: host 0.5.1+annex, you 0.5.1+noannex".
            foreach (var k in h.Keys.Union(l.Keys).OrderBy(k => k))
            {
                h.TryGetValue(k, out var hv);
                l.TryGetValue(k, out var lv);
                if (hv != lv)
                    diffs.Add(k + ": host " + (hv ?? "doesn't have it") + ", you " + (lv ?? "don't have it"));
            }
            return "CrackMods don't match the host. " + string.Join(". ", diffs.ToArray());
        }

        [HarmonyPatch(typeof(SteamLobby), "OnLobbyCreated")]
        private static class PublishPatch
        {
            private static void Postfix(SteamLobby __instance) => Publish(__instance);
        }

        [HarmonyPatch(typeof(SteamLobby), "RefreshModdedLobbyData")]
        private static class RefreshPatch
        {
            private static void Postfix(SteamLobby __instance) => Publish(__instance);
        }

        [HarmonyPatch(typeof(SteamLobby), "HostIsInLobby")]
        private static class JoinCheckPatch
        {
            /// <summary>
            /// Returning true lets the original check run unchanged; returning false skips it and
            /// uses the __result set here.
            /// </summary>
            private static bool Prefix(CSteamID lobby, ref bool __result)
            {
                if (!IsLeader(_ownGuid)) return true;
                string host = SteamMatchmaking.GetLobbyData(lobby, LobbyKey);
                string local = LocalToken();
                // Plain string equality, so versions, extras and the set of mods must all match
                // exactly; LocalToken's sorting keeps load order from mattering.
                if (host == local) return true;

                _pendingReason = Describe(host, local);
                Debug.LogWarning("[CrackMods] refusing to join: " + _pendingReason);
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(SteamLobby), "FailConnect")]
        private static class FailMessagePatch
        {
            private static void Prefix(ref string messageKey)
            {
                // Only the generic join-failed key is replaced, and the reason is cleared so it is
                // shown for a single failure.
                if (_pendingReason == null || messageKey != "Error_JoinFailed") return;
                messageKey = _pendingReason;
                _pendingReason = null;
            }
        }
    }
}
