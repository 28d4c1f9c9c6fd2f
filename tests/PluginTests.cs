using System;
using System.IO;
using System.Linq;
using InfiniteStaminaMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.ModGuid + ".cfg");
    // The plug-in is loaded once, as the loader does, on a config file that is not there yet.
    private static readonly Plugin Loaded = Load();

    private static Plugin Load()
    {
        if (File.Exists(ConfigPath))
        {
            File.Delete(ConfigPath);
        }

        return new GameObject().AddComponent<Plugin>();
    }

    [Fact]
    public void LoadingWritesEverySettingAndAppliesThePatches()
    {
        Assert.Same(Loaded, Plugin.Instance);
        Assert.NotNull(Plugin.Log);
        string general = Section(ConfigPath, "General");
        Assert.Contains("ModEnabled = True", general);
        Assert.Contains("OnlySelectedActivities = False", general);
        Assert.Contains("DebugLogging = False", general);
        string filters = Section(ConfigPath, "Stamina Filters");
        foreach (string filter in new[] { "Running", "Swimming", "Encumbered", "Building", "Hoe", "Cultivator", "Pickaxe" })
        {
            Assert.Contains($"No{filter}StaminaDrain = False", filters);
        }

        Assert.Equal(0f, Cost(player => player.CheckRun(default, 1f)));
    }

    /// <summary>What the activity costs a new player with full stamina, local or not.</summary>
    private static float Cost(Action<Player> act, bool local = true)
    {
        Player player = Component<Player>();
        Player.m_localPlayer = local ? player : Component<Player>();
        act(player);
        return player.m_maxStamina - player.GetStamina();
    }

    private static string Section(string path, string name)
    {
        return File.ReadAllText(path).Split('[').Single(section => section.StartsWith(name + "]"));
    }

    private static T Component<T>() where T : Component, new() => new GameObject().AddComponent<T>();
}
