// Stand-in for the game's own classes (global namespace, as in the game): each patched method
// does what the game does before the plug-in changes it, plus the flows that call them (joins,
// badge swipes, beds, lobbies). Not the game itself; see README.md.
using System.Collections.Generic;
using System.Linq;
using Mirror;
using Steamworks;
using UnityEngine;

public class MyNetworkManager : NetworkManager
{
    public override void Awake()
    {
        base.Awake();
        maxConnections = 4;
    }
}

public class PlayerController : NetworkBehaviour
{
    public int index;
}

public class Player : NetworkBehaviour
{
    public PlayerController playerController;
    public bool IsSleepingInBed;
    public Vector3 WorldPosition => transform.position;
}

public class PlayerItemHolder : NetworkBehaviour
{
    public Player Player;
}

public class GameManager : NetworkBehaviour
{
    public static GameManager instance;
    public readonly List<PlayerController> players = new List<PlayerController>();

    private void Awake() => instance = this;

    public int GetAvailablePlayerIndex()
    {
        for (int i = 0; i < 4; i++)
        {
            if (!players.Any(p => p.index == i)) return i;
        }
        return -1;
    }

    public (Vector3 position, Quaternion rotation) GetSpawnPoint(int playerIndex)
    {
        QuartersRoom room = QuartersRoom.Get(playerIndex);
        return room == null ? (Vector3.zero, Quaternion.identity) : (room.SpawnPoint.position, room.SpawnPoint.rotation);
    }

    public Player[] GetAllPlayerCharacters() => players.Select(p => p.GetComponent<Player>()).ToArray();

    // A connection beyond maxConnections, or one without a seat, is refused (null).
    public Player Join()
    {
        if (players.Count >= NetworkManager.singleton.maxConnections) return null;
        int seat = GetAvailablePlayerIndex();
        if (seat < 0) return null;
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = "Player " + seat;
        PlayerController controller = go.AddComponent<PlayerController>();
        controller.index = seat;
        Player player = go.AddComponent<Player>();
        player.playerController = controller;
        go.AddComponent<PlayerItemHolder>().Player = player;
        (Vector3 position, Quaternion rotation) = GetSpawnPoint(seat);
        go.transform.SetPositionAndRotation(position, rotation);
        players.Add(controller);
        return player;
    }

    public void Leave(Player player)
    {
        players.Remove(player.playerController);
        Destroy(player.gameObject);
    }
}

public class QuartersRoom : MonoBehaviour
{
    private int _playerIndex;
    public Transform SpawnPoint;

    internal int Index { get => _playerIndex; set => _playerIndex = value; }

    public static QuartersRoom Get(int index) =>
        Resources.FindObjectsOfTypeAll<QuartersRoom>().FirstOrDefault(r => r._playerIndex == index && r.isActiveAndEnabled);
}

public class BadgeReader : NetworkBehaviour
{
    public Player SignedInPlayer;
    public bool HasBadgeAuthoritative => SignedInPlayer != null;
}

public class QuartersDoor : NetworkBehaviour
{
    private int _assignedPlayerIndex = -1;
    public QuartersRoom room;
    public BadgeReader reader;
    public bool IsOpen, AlarmRaised;

    private void Start() => _assignedPlayerIndex = room.Index;

    private bool ReaderHoldsAssignedPlayer(BadgeReader reader) =>
        reader.HasBadgeAuthoritative && reader.SignedInPlayer.playerController.index == _assignedPlayerIndex;

    private bool HasUnauthorizedBadge(BadgeReader reader) =>
        reader.HasBadgeAuthoritative && reader.SignedInPlayer.playerController.index != _assignedPlayerIndex;

    // A badge (or none) at the reader opens the door, raises the alarm, or does nothing.
    public string Swipe(Player badge)
    {
        reader.SignedInPlayer = badge;
        if (ReaderHoldsAssignedPlayer(reader))
        {
            IsOpen = true;
            return "opens";
        }
        if (!HasUnauthorizedBadge(reader)) return "nothing";
        AlarmRaised = true;
        return "alarm";
    }
}

public class Bed : MonoBehaviour
{
    private int _playerIndex = -1;
    public QuartersRoom room;

    private void Start() => _playerIndex = room.Index;

    public bool CanInteract(PlayerItemHolder holder) => holder.Player.playerController.index == _playerIndex;

    public bool Use(PlayerItemHolder holder)
    {
        if (!CanInteract(holder)) return false;
        holder.Player.IsSleepingInBed = true;
        return true;
    }
}

public class BreakManager : NetworkBehaviour
{
    public static BreakManager instance;
    public bool IsSleepPhase;

    private void Awake() => instance = this;
}

public class Ladder : MonoBehaviour { }

public class SteamLobby : MonoBehaviour
{
    private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
    {
        ["Error_JoinFailed"] = "Couldn't join the lobby.",
    };

    public CSteamID currentLobbyID;
    public string ShownMessage;

    public void CreateLobby()
    {
        currentLobbyID = SteamMatchmaking.CreateLobby();
        OnLobbyCreated();
    }

    private void OnLobbyCreated() => Debug.Log("lobby " + currentLobbyID + " created");

    // The game's own lobby data is not kept here; mods add theirs after it.
    public void RefreshModdedLobbyData() => Debug.Log("lobby " + currentLobbyID + " refreshed");

    public bool JoinLobby(CSteamID lobby)
    {
        if (!HostIsInLobby(lobby))
        {
            FailConnect("Error_JoinFailed");
            return false;
        }
        currentLobbyID = lobby;
        return true;
    }

    private bool HostIsInLobby(CSteamID lobby) => SteamMatchmaking.GetNumLobbyMembers(lobby) > 0;

    // Shows the message for a key; a key without a message is shown as it is.
    public void FailConnect(string messageKey)
    {
        ShownMessage = Messages.TryGetValue(messageKey, out string text) ? text : messageKey;
        Debug.Log(ShownMessage);
    }
}
