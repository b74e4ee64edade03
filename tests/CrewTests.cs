/*
 * Checks how seats beyond the four rooms are handled. The tests cover the connection limit taken
 * from MaxPlayers, lowest-first seat assignment, where wrapped seats spawn, and which doors and
 * beds such seats may use. Join adds players through GameManager, and Door finds a room's
 * QuartersDoor.
 */
using System.Linq;
using CrackMorePlayers;
using Mirror;
using UnityEngine;
using Xunit;

public class CrewTests
{
    private static Player[] Join(int count) => Enumerable.Range(0, count).Select(_ => GameManager.instance.Join()).ToArray();
    private static QuartersDoor Door(int room) => QuartersRoom.Get(room).GetComponentInChildren<QuartersDoor>();

    [Fact]
    public void ConnectionsFollowMaxPlayers()
    {
        Host.Start("[General]\nMaxPlayers = 6\n");
        Assert.Equal(6, NetworkManager.singleton.maxConnections);
        Assert.All(Join(6), p => Assert.NotNull(p));
        // A free seat doesn't help once the connections are used up.
        Plugin.MaxPlayers.Value = 10;
        Assert.Null(GameManager.instance.Join());
    }

    [Fact]
    public void SeatsFillLowestFirstUpToMaxPlayers()
    {
        Host.Start();
        // With the default config, seats 0 to 7 fill in order and then none is free (-1). A freed
        // seat 2 is the next one handed out.
        Player[] players = Join(8);
        Assert.Equal(Enumerable.Range(0, 8), players.Select(p => p.playerController.index));
        Assert.Equal(-1, GameManager.instance.GetAvailablePlayerIndex());
        GameManager.instance.Leave(players[2]);
        Assert.Equal(2, GameManager.instance.Join().playerController.index);
    }

    [Fact]
    public void WrappedSeatsSpawnBesideTheirRoom()
    {
        Host.Start("[General]\nMaxPlayers = 12\n" + Host.AnnexOff);
        Frame.Run();
        Player[] players = Join(9);
        Vector3 room0 = QuartersRoom.Get(0).SpawnPoint.position;
        Assert.Equal(room0, players[0].WorldPosition);
        // With the annex off, seats 4 and 8 both map to room 0 (seat modulo 4). Each wrap moves
        // the spawn 0.75 units along x, so seat 8 spawns 1.5 units from seat 0.
        Assert.Equal(room0 + new Vector3(0.75f, 0, 0), players[4].WorldPosition);
        Assert.Equal(room0 + new Vector3(1.5f, 0, 0), players[8].WorldPosition);
        Assert.Equal(0, Plugin.RoomOf(8));
    }

    [Fact]
    public void BadgesOpenTheWrappedRoomsDoor()
    {
        Host.Start(Host.AnnexOff);
        Frame.Run();
        Player seat5 = Join(6)[5];
        // Seat 5 wraps to room 1: its badge opens door 1, sets off door 2's alarm, and a null
        // swiper does nothing.
        Assert.Equal("opens", Door(1).Swipe(seat5));
        Assert.Equal("alarm", Door(2).Swipe(seat5));
        Assert.Equal("nothing", Door(1).Swipe(null));
    }

    [Fact]
    public void RoommatesUseTheBedOnlyInTheSleepPhase()
    {
        Host.Start(Host.AnnexOff);
        Frame.Run();
        Player[] players = Join(5);
        PlayerItemHolder owner = players[0].GetComponent<PlayerItemHolder>(), roommate = players[4].GetComponent<PlayerItemHolder>();
        Bed bed = QuartersRoom.Get(0).GetComponentInChildren<Bed>();
        // Seat 4 shares room 0 but may use the bed only while IsSleepPhase is set. After one use
        // it can't interact again, and room 1's bed stays closed to it.
        Assert.False(bed.CanInteract(roommate));
        Assert.True(bed.CanInteract(owner));
        BreakManager.instance.IsSleepPhase = true;
        Assert.True(bed.Use(roommate));
        Assert.False(bed.CanInteract(roommate));
        Assert.False(QuartersRoom.Get(1).GetComponentInChildren<Bed>().CanInteract(roommate));
    }
}
