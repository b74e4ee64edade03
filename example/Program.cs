// The start: the host's part, run in a working folder (the plug-in's config is BepInEx/config there).
//   host [players]  loads the plug-in and the level, creates a lobby, runs frames and joins the players
//   join <lobby>    loads the plug-in and the level and joins that lobby
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using CrackMorePlayers;
using Steamworks;
using UnityEngine;

if (args.Length == 0 || (args[0] != "host" && !(args[0] == "join" && args.Length == 2)))
{
    Console.WriteLine("usage: host [players] | join <lobby>");
    return 1;
}
Chainloader.LoadPlugin(typeof(Plugin).Assembly);
Level.Load();
SteamLobby lobby = Resources.FindObjectsOfTypeAll<SteamLobby>().First();
if (args[0] == "join")
{
    Console.WriteLine(lobby.JoinLobby(new CSteamID(ulong.Parse(args[1]))) ? "joined lobby " + args[1] : "join failed: " + lobby.ShownMessage);
    return 0;
}

lobby.CreateLobby();
Console.WriteLine($"lobby {lobby.currentLobbyID}: cmods = {SteamMatchmaking.GetLobbyData(lobby.currentLobbyID, "cmods")}");
Frame.Run();
Console.WriteLine($"rooms: {Plugin.RoomCount}");
var players = new List<Player>();
for (int i = 1; i <= (args.Length > 1 ? int.Parse(args[1]) : 4); i++)
{
    Player player = GameManager.instance.Join();
    if (player == null) Console.WriteLine($"join {i}: refused");
    else players.Add(player);
}
Frame.Run(3);
BreakManager.instance.IsSleepPhase = true;
foreach (Player player in players)
{
    int seat = player.playerController.index, room = Plugin.RoomOf(seat), other = (room + 1) % Plugin.RoomCount;
    QuartersDoor Door(int index) => QuartersRoom.Get(index).GetComponentInChildren<QuartersDoor>();
    Bed bed = QuartersRoom.Get(room).GetComponentInChildren<Bed>();
    bool lit = player.GetComponentsInChildren<Renderer>(true).All(r => (r.renderingLayerMask & AnnexLighting.Layer) != 0);
    Console.WriteLine($"seat {seat}: spawn {player.WorldPosition}, room {room}, door {room} {Door(room).Swipe(player)}, "
        + $"door {other} {Door(other).Swipe(player)}, bed {(bed.CanInteract(player.GetComponent<PlayerItemHolder>()) ? "yes" : "no")}, "
        + $"annex light {(lit ? "yes" : "no")}");
}
return 0;
