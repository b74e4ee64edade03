/*
 * Checks the version handshake through the Steam lobby. The host publishes a token under the
 * "cmods" lobby key, and a joiner whose token differs is refused with a message listing each
 * difference. Lobby returns the game's SteamLobby object.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CrackMods.Shared;
using CrackMorePlayers;
using Steamworks;
using UnityEngine;
using Xunit;

/// <summary>
/// A second plug-in, loaded by OnlyTheFirstCrackModPublishesAndChecks and removed again in its
/// finally block.
/// </summary>
[BepInPlugin("com.pelvitra.crack.aaa", "Another CrackMod", "1.0.0")]
public class AnotherCrackMod : BaseUnityPlugin { }

public class HandshakeTests
{
    private static SteamLobby Lobby() => Resources.FindObjectsOfTypeAll<SteamLobby>().First();

    [Fact]
    public void HostPublishesAndAMatchingJoinerGetsIn()
    {
        Host.Start();
        SteamLobby lobby = Lobby();
        lobby.CreateLobby();
        Assert.Equal("moreplayers=0.5.1+annex", SteamMatchmaking.GetLobbyData(lobby.currentLobbyID, "cmods"));
        Assert.True(lobby.JoinLobby(lobby.currentLobbyID));
    }

    [Fact]
    public void AMismatchIsRefusedWithItsReasonOnce()
    {
        Host.Start();
        SteamLobby lobby = Lobby();
        lobby.CreateLobby();
        // Turning the annex off after creating the lobby makes the local token end in noannex,
        // while the published one still ends in annex.
        Plugin.AnnexEnabled.Value = false;
        Assert.False(lobby.JoinLobby(lobby.currentLobbyID));
        Assert.Equal("CrackMods don't match the host. moreplayers: host 0.5.1+annex, you 0.5.1+noannex", lobby.ShownMessage);
        // A later connection failure replaces the mismatch text with the generic message.
        lobby.FailConnect("Error_JoinFailed");
        Assert.Equal("Couldn't join the lobby.", lobby.ShownMessage);
        // A refresh publishes the host's current token.
        lobby.RefreshModdedLobbyData();
        Assert.True(lobby.JoinLobby(lobby.currentLobbyID));
    }

    [Fact]
    public void ALobbyWithoutTokenIsRefused()
    {
        Host.Start();
        Assert.False(Lobby().JoinLobby(SteamMatchmaking.CreateLobby()));
        Assert.EndsWith("moreplayers: host doesn't have it, you 0.5.1+annex", Lobby().ShownMessage);
    }

    [Fact]
    public void OnlyTheFirstCrackModPublishesAndChecks()
    {
        Host.Start();
        BaseUnityPlugin other = Chainloader.LoadPlugin(typeof(AnotherCrackMod).Assembly);
        try
        {
            SteamLobby lobby = Lobby();
            lobby.CreateLobby();
            // With the other plug-in loaded, this one publishes an empty value and lets the join
            // through.
            Assert.Equal("", SteamMatchmaking.GetLobbyData(lobby.currentLobbyID, "cmods"));
            Assert.True(lobby.JoinLobby(lobby.currentLobbyID));
        }
        finally
        {
            Chainloader.PluginInfos.Remove("com.pelvitra.crack.aaa");
            Object.DestroyImmediate(other.gameObject);
        }
    }

    [Fact]
    public void DescribeListsEachDifference()
    {
        // Pairs are name=version joined by semicolons, and an entry without '=' such as junk is
        // ignored on both sides.
        Assert.Equal("CrackMods don't match the host. a: host 1, you don't have it. b: host 2+x, you 2. c: host doesn't have it, you 3",
            ModHandshake.Describe("a=1;b=2+x;junk", "b=2;c=3;junk"));
    }
}
