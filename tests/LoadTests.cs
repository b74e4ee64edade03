/*
 * Starts the plugin through a test host and checks its registration, setting values, written
 * config and load log.
 */
using System.IO;
using BepInEx.Bootstrap;
using CrackMorePlayers;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoaderRegistersThePluginAndWritesItsDefaults()
    {
        // The returned instance must be the one the chainloader holds under the plugin's GUID.
        Plugin plugin = Host.Start(level: false);
        Assert.Same(plugin, Chainloader.PluginInfos[Plugin.Guid].Instance);
        Assert.Equal((8, true), (Plugin.MaxPlayers.Value, Plugin.AnnexEnabled.Value));
        string cfg = File.ReadAllText(Host.CfgPath);
        Assert.Contains("MaxPlayers = 8", cfg);
        Assert.Contains("AnnexEnabled = true", cfg);
        Assert.Contains("CRACK More Players 0.5.1 loaded, MaxPlayers = 8", Host.Log.ToString());
    }

    [Theory]
    [InlineData("12", 12)]
    [InlineData("40", 32)]
    [InlineData("abc", 8)]
    public void MaxPlayersIsReadClampedOrDefaulted(string text, int expected)
    {
        // 40 clamps to 32 and unparsable text falls back to the default 8.
        Host.Start("[General]\nMaxPlayers = " + text + "\n", level: false);
        Assert.Equal(expected, Plugin.MaxPlayers.Value);
        // The file must hold the corrected value, not the raw text.
        Assert.Contains("MaxPlayers = " + expected, File.ReadAllText(Host.CfgPath));
    }
}
