using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using CrackMorePlayers;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the host as the example does: the plug-in through the BepInEx stand-in's loader in a fresh
// working folder (holding `config` when given), then the level. The console is kept in Log.
internal static class Host
{
    internal const string CfgPath = "BepInEx/config/" + Plugin.Guid + ".cfg";
    internal const string AnnexOff = "[Quarters]\nAnnexEnabled = false\n";
    internal static StringWriter Log;

    internal static Plugin Start(string config = null, bool level = true)
    {
        foreach (Plugin old in Resources.FindObjectsOfTypeAll<Plugin>()) UnityEngine.Object.DestroyImmediate(old.gameObject);
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
            File.WriteAllText(CfgPath, config);
        }
        Console.SetOut(Log = new StringWriter());
        var plugin = (Plugin)Chainloader.LoadPlugin(typeof(Plugin).Assembly);
        if (level) Level.Load();
        return plugin;
    }

    internal static GameObject Find(string name) => Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == name);
}
