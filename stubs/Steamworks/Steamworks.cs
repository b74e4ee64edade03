// Stand-in for Steamworks.NET's CSteamID and lobby data: a lobby is a file of key=value lines in one
// folder (CRACK_STEAM_LOBBIES, else steam-lobbies under the temp folder), so a host process and a
// joining process meet in it. Not Steam itself; see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        public bool IsValid() => m_SteamID != 0;
        public override string ToString() => m_SteamID.ToString();
    }

    public static class SteamMatchmaking
    {
        private static string Folder =>
            Environment.GetEnvironmentVariable("CRACK_STEAM_LOBBIES") ?? Path.Combine(Path.GetTempPath(), "steam-lobbies");

        private static string FileOf(CSteamID lobby) => Path.Combine(Folder, lobby + ".lobby");

        public static CSteamID CreateLobby()
        {
            Directory.CreateDirectory(Folder);
            var lobby = new CSteamID(109775240000000000UL + (ulong)new Random().Next(1, int.MaxValue));
            File.WriteAllText(FileOf(lobby), "");
            return lobby;
        }

        // The host is the only member, for as long as its lobby exists.
        public static int GetNumLobbyMembers(CSteamID lobby) => File.Exists(FileOf(lobby)) ? 1 : 0;

        public static bool SetLobbyData(CSteamID lobby, string key, string value)
        {
            Dictionary<string, string> data = Read(lobby);
            if (data == null) return false;
            data[key] = value;
            File.WriteAllLines(FileOf(lobby), data.Select(p => p.Key + "=" + p.Value));
            return true;
        }

        public static string GetLobbyData(CSteamID lobby, string key)
        {
            Dictionary<string, string> data = Read(lobby);
            return data != null && data.TryGetValue(key, out string value) ? value : "";
        }

        private static Dictionary<string, string> Read(CSteamID lobby) => !File.Exists(FileOf(lobby)) ? null
            : File.ReadAllLines(FileOf(lobby)).Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
    }
}
