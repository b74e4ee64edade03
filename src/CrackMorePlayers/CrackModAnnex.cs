/*
 * Raises the crew limit and maps lobby seats onto quarters rooms: a seat with its own QuartersRoom
 * uses it, and any other seat wraps onto an existing room by modulo, which the spawn, door badge
 * and bed patches all apply through Plugin.RoomOf or the same arithmetic. Plugin.Awake binds the
 * configuration, registers its GUID with ModHandshake and applies every Harmony patch in the
 * assembly; its Update calls QuartersAnnex.EnsureBuilt every frame. AnnexLighting gives the
 * annex's lights realtime twins on a separate rendering layer and, four times a second, adds or
 * removes that layer on each player's renderers depending on whether the player stands in the
 * annex. HandshakeExtra adds the annex setting to the lobby token so members whose setting differs
 * are refused.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace CrackMorePlayers
{
    // The upper quarters are lit by baked lightmap data that a running level
    // doesn't have. Each of their lights gets a realtime twin parented under
    // it, in a rendering layer the level doesn't use; only the annex's
    // unlightmapped renderers and the players standing in the annex are put
    // in that layer.
    internal class AnnexLighting : MonoBehaviour
    {
        /// <summary>
        /// Static and shared by every twin and renderer; holds 2 until Setup picks a layer.
        /// </summary>
        internal static uint Layer { get; private set; } = 2;
        private const uint UsedByLevel = 5;
        private const float PlayerCheckInterval = 0.25f; // seconds

        private float _nextCheck;

        private static uint PickLayer()
        {
            int last = RenderingLayerMask.GetLastDefinedRenderingLayerIndex();
            for (int bit = 1; bit <= Mathf.Max(last, 1); bit++)
            {
                // UsedByLevel 5 has bits 0 and 2 set, so the first bit tried, bit 1, is free and
                // the result is 2 (0x2).
                if ((UsedByLevel & (1u << bit)) == 0) { return 1u << bit; }
            }
            return 2u;
        }

        internal static string Describe()
        {
            return $"annex light layer 0x{Layer:X} (defined layers: "
                + $"{string.Join(", ", RenderingLayerMask.GetDefinedRenderingLayerNames())}; "
                + $"last index {RenderingLayerMask.GetLastDefinedRenderingLayerIndex()})";
        }

        internal static void Setup(GameObject annex)
        {
            // Chosen before any twin or renderer is tagged so both use the same bit.
            Layer = PickLayer();
            foreach (Light light in annex.GetComponentsInChildren<Light>(true))
            {
                GameObject twinObject = new GameObject("CMP_RealtimeTwin");
                // Passing false keeps the twin at the parent light's own position and rotation,
                // and it moves with that light.
                twinObject.transform.SetParent(light.transform, false);
                Light twin = twinObject.AddComponent<Light>();
                twin.type = light.type;
                twin.color = light.color;
                twin.intensity = light.intensity;
                twin.range = light.range;
                twin.spotAngle = light.spotAngle;
                twin.innerSpotAngle = light.innerSpotAngle;
                twin.shadows = LightShadows.None;
                // The rendering layer is set both on URP's additional light data and on the Light
                // itself; existing light data is reused rather than added twice.
                if (!twinObject.TryGetComponent(out UniversalAdditionalLightData lightData))
                {
                    lightData = twinObject.AddComponent<UniversalAdditionalLightData>();
                }
                lightData.renderingLayers = (RenderingLayerMask)Layer;
                twin.renderingLayerMask = (int)Layer;
            }
            foreach (Renderer renderer in annex.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers with a negative index or one of 65534 and up are treated as having no
                // baked lightmap; renderers with a real lightmap index are left out of the twin
                // layer.
                if (renderer.lightmapIndex < 0 || renderer.lightmapIndex >= 65534)
                {
                    // OR keeps whatever layer bits the renderer already has.
                    renderer.renderingLayerMask |= Layer;
                }
            }
            // Attaching to the annex ties the periodic player check to the annex object's
            // lifetime.
            annex.AddComponent<AnnexLighting>();
        }

        private void Update()
        {
            // Unscaled time keeps the check running when the game's time scale is zero.
            if (Time.unscaledTime < _nextCheck || GameManager.instance == null) { return; }
            _nextCheck = Time.unscaledTime + PlayerCheckInterval;
            foreach (Player player in GameManager.instance.GetAllPlayerCharacters())
            {
                if (player == null) { continue; }
                bool present = QuartersAnnex.Contains(player.WorldPosition);
                foreach (var renderer in player.GetComponentsInChildren<Renderer>(true))
                {
                    // Sets the layer bit inside the annex and clears it outside; all other bits of
                    // the mask are kept.
                    renderer.renderingLayerMask = present
                        ? renderer.renderingLayerMask | Layer
                        : renderer.renderingLayerMask & ~Layer;
                }
            }
        }
    }

    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.pelvitra.crack.moreplayers";
        public const string Name = "CRACK More Players";
        public const string Version = "0.5.1";

        internal static ManualLogSource Log;
        internal static ConfigEntry<int> MaxPlayers;
        internal static ConfigEntry<bool> AnnexEnabled;

        private void Awake()
        {
            Log = Logger;
            // Values are limited to 1 through 32; 8 seats give every player a room when the annex
            // exists.
            MaxPlayers = Config.Bind(
                "General", "MaxPlayers", 8,
                new ConfigDescription(
                    "Maximum crew size. Every player in the lobby must run the mod. "
                    + "Players 5-8 get rooms in the upper quarters; beyond that, players "
                    + "share rooms (player 9 with player 1, 10 with 2, ...).",
                    new AcceptableValueRange<int>(1, 32)));
            AnnexEnabled = Config.Bind(
                "Quarters", "AnnexEnabled", true,
                "Build the upper quarters (4 extra rooms for players 5-8, reached by a ladder "
                + "through a ceiling hatch). Must be the same for every player in the lobby "
                + "(joining is refused otherwise).");
            // Registered before patching so ModHandshake already knows this GUID when its patches
            // first fire.
            CrackMods.Shared.ModHandshake.Install(Guid);
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo($"{Name} {Version} loaded, MaxPlayers = {MaxPlayers.Value}");
        }

        private void Update()
        {
            QuartersAnnex.EnsureBuilt();
        }

        /// <summary>
        /// Read by ModHandshake through reflection as a static property; before Awake binds the
        /// setting it reports "noannex".
        /// </summary>
        public static string HandshakeExtra =>
            (AnnexEnabled != null && AnnexEnabled.Value) ? "annex" : "noannex";

        /// <summary>
        /// Calls compile away unless the DEV symbol is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEV")]
        internal static void LogDev(string message) { Log.LogInfo(message); }

        internal static int RoomCount
        {
            get
            {
                // Counts rooms from index 0 up to the first missing one: if rooms 0 to 3 exist and
                // 4 does not, the count is 4.
                int count = 0;
                while (QuartersRoom.Get(count) != null)
                {
                    count++;
                }
                return count;
            }
        }

        /// <summary>
        /// With 8 rooms, seat 8 maps to room 0 and seat 9 to room 1; negative seats and seats with
        /// their own room are returned as they are, as is any seat when no room exists.
        /// </summary>
        internal static int RoomOf(int playerIndex)
        {
            if (playerIndex < 0 || QuartersRoom.Get(playerIndex) != null)
            {
                return playerIndex;
            }
            int rooms = RoomCount;
            return rooms > 0 ? playerIndex % rooms : playerIndex;
        }
    }

    [HarmonyPatch(typeof(MyNetworkManager), "Awake")]
    internal static class MaxConnectionsPatch
    {
        private static void Postfix(MyNetworkManager __instance)
        {
            // Runs after the original Awake so the configured limit replaces its value.
            __instance.maxConnections = Plugin.MaxPlayers.Value;
        }
    }

    [HarmonyPatch(typeof(GameManager), "GetAvailablePlayerIndex")]
    internal static class AvailablePlayerIndexPatch
    {
        /// <summary>
        /// Replaces the original: returns the lowest index below MaxPlayers that no player holds
        /// (players at 0, 1 and 3 give 2), or -1 when all are taken.
        /// </summary>
        private static bool Prefix(GameManager __instance, ref int __result)
        {
            int max = Plugin.MaxPlayers.Value;
            for (int i = 0; i < max; i++)
            {
                if (!__instance.players.Any(p => p.index == i))
                {
                    __result = i;
                    return false;
                }
            }
            __result = -1;
            return false;
        }
    }

    [HarmonyPatch(typeof(GameManager), "GetSpawnPoint")]
    internal static class SpawnPointPatch
    {
        // playerIndex is the lobby seat; use its own room when there is one,
        // otherwise wrap seats onto the existing rooms (stack every 0.75 m).
        private static bool Prefix(int playerIndex,
            ref (Vector3 position, Quaternion rotation) __result)
        {
            // Seats with their own room, negative seats, and cases with no rooms or no spawn point
            // fall back to the original method.
            if (playerIndex < 0 || QuartersRoom.Get(playerIndex) != null) { return true; }
            int rooms = Plugin.RoomCount;
            if (rooms == 0) { return true; }
            QuartersRoom room = QuartersRoom.Get(playerIndex % rooms);
            if (room == null || room.SpawnPoint == null) { return true; }
            Transform spawn = room.SpawnPoint;
            // Each full wrap moves the spawn 0.75 m along the spawn point's right axis: with 4
            // rooms, seat 5 lands in room 1 offset 0.75 m and seat 9 in room 1 offset 1.5 m.
            int offset = playerIndex / rooms;
            __result = (spawn.position + spawn.right * (0.75f * offset), spawn.rotation);
            return false;
        }
    }

    [HarmonyPatch(typeof(QuartersDoor), "ReaderHoldsAssignedPlayer")]
    internal static class DoorAuthorizedPatch
    {
        /// <summary>
        /// The four-underscore parameter is Harmony's injection of the door's private
        /// _assignedPlayerIndex field; the original method is always skipped.
        /// </summary>
        private static bool Prefix(BadgeReader reader, int ____assignedPlayerIndex,
            ref bool __result)
        {
            __result = BadgeRoom(reader, out int room) && room == ____assignedPlayerIndex;
            return false;
        }

        internal static bool BadgeRoom(BadgeReader reader, out int room)
        {
            room = -1;
            // Without an authoritative badge, or a signed-in player with a controller, room stays
            // -1 and both door checks return false.
            if (reader == null || !reader.HasBadgeAuthoritative) { return false; }
            Player player = reader.SignedInPlayer;
            if (player == null || player.playerController == null) { return false; }
            room = Plugin.RoomOf(player.playerController.index);
            return true;
        }
    }

    [HarmonyPatch(typeof(QuartersDoor), "HasUnauthorizedBadge")]
    internal static class DoorUnauthorizedPatch
    {
        private static bool Prefix(BadgeReader reader, int ____assignedPlayerIndex,
            ref bool __result)
        {
            // Unauthorized means a valid badge whose wrapped room differs from the door's room; a
            // reader with no badge is neither authorized nor unauthorized.
            __result = DoorAuthorizedPatch.BadgeRoom(reader, out int room)
                && room != ____assignedPlayerIndex;
            return false;
        }
    }

    [HarmonyPatch(typeof(Bed), "CanInteract")]
    internal static class BedRoommatePatch
    {
        // Original checks playerIndex == holder's index; accept the wrapped roommate too
        private static void Postfix(Bed __instance, PlayerItemHolder holder,
            int ____playerIndex, ref bool __result)
        {
            // Only turns a refusal into a permission; results already true and beds with no
            // assigned seat are left alone.
            if (__result || ____playerIndex < 0 || holder == null) { return; }
            Player player = holder.Player;
            if (player == null || player.playerController == null) { return; }
            int occupant = player.playerController.index;
            // Lets through only a roommate, another seat that wraps onto this bed's room, such as
            // seat 9 at the bed of room 1 when 8 rooms exist.
            if (occupant == ____playerIndex || Plugin.RoomOf(occupant) != ____playerIndex) { return; }
            BreakManager breakManager = BreakManager.instance;
            // The roommate may use the bed only during the sleep phase and only when not already
            // asleep in a bed.
            if (breakManager == null || !breakManager.IsSleepPhase) { return; }
            if (player.IsSleepingInBed) { return; }
            __result = true;
        }
    }
}
