using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using InfiniteStaminaMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.ModGuid + ".cfg");
    // The plug-in is loaded once, as the loader does, on a config file that is not there yet.
    private static readonly Plugin Loaded = Load();

    private static readonly Dictionary<string, (Func<Plugin, ConfigEntry<bool>> Filter, Action<Player> Act)> Activities = new()
    {
        ["running"] = (plugin => plugin.NoRunningStaminaDrain, player => player.CheckRun(default, 1f)),
        ["swimming"] = (plugin => plugin.NoSwimmingStaminaDrain, player => player.OnSwimming(default, 1f)),
        ["encumbered"] = (plugin => plugin.NoEncumberedStaminaDrain, player => Encumbered(player, 10f)),
        ["building"] = (plugin => plugin.NoBuildingStaminaDrain, player => Hold(player, Skills.SkillType.None, Component<Piece>()).UpdatePlacement(true, 1f)),
        ["repairing"] = (plugin => plugin.NoBuildingStaminaDrain, player => Hold(player, Skills.SkillType.None, null).Repair(null, null)),
        ["shaping terrain"] = (plugin => plugin.NoHoeStaminaDrain, player => Hold(player, Skills.SkillType.None, TerrainPiece()).UpdatePlacement(true, 1f)),
        ["cultivating"] = (plugin => plugin.NoCultivatorStaminaDrain, player => Hold(player, Skills.SkillType.Farming, TerrainPiece()).UpdatePlacement(true, 1f)),
        ["pickaxe"] = (plugin => plugin.NoPickaxeStaminaDrain, player => Swing(player, Skills.SkillType.Pickaxes)),
        ["cultivator"] = (plugin => plugin.NoCultivatorStaminaDrain, player => Swing(player, Skills.SkillType.Farming)),
    };

    private readonly Plugin _plugin = Loaded;

    public PluginTests()
    {
        foreach (var entry in new[] { _plugin.OnlySelectedActivities, _plugin.DebugLogging }.Concat(Activities.Values.Select(activity => activity.Filter(_plugin))))
        {
            entry.Value = false;
        }

        _plugin.ModEnabled.Value = true;
        Game.m_staminaRate = 1f;
    }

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

    [Fact]
    public void OlderFiltersMoveToTheirSectionWhereAStoredValueWins()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "[General]\nModEnabled = false\nNoRunningStaminaDrain = true\nNoSwimmingStaminaDrain = true\n" +
                                "[Stamina Filters]\nNoSwimmingStaminaDrain = false\n");
        var config = new ConfigFile(path);
        var description = new ConfigDescription(string.Empty);

        Assert.False(ConfigMigration.BindBoolean(config, "ModEnabled", null, description).Value);
        Assert.True(ConfigMigration.BindActivityBoolean(config, "NoRunningStaminaDrain", null, description).Value);
        Assert.False(ConfigMigration.BindActivityBoolean(config, "NoSwimmingStaminaDrain", null, description).Value);
        Assert.DoesNotContain("StaminaDrain", Section(path, "General"));
        Assert.Contains("NoRunningStaminaDrain = True", Section(path, "Stamina Filters"));
        Assert.Contains("NoSwimmingStaminaDrain = False", Section(path, "Stamina Filters"));
        File.Delete(path);
    }

    [Fact]
    public void EverythingIsFreeForTheLocalPlayerAlone()
    {
        Player player = Component<Player>();
        Player.m_localPlayer = player;
        player.m_stamina = 0f;
        Assert.True(player.HaveStamina(50f));
        Assert.Equal(0f, Cost(local => local.UseStamina(10f)));
        Assert.Equal(10f, Cost(other => other.CheckRun(default, 1f), local: false));
        Assert.Equal(30f, Cost(other => Swing(other, Skills.SkillType.Pickaxes), local: false));

        // With only selected activities counting, a weapon that no filter names pays.
        _plugin.OnlySelectedActivities.Value = true;
        _plugin.NoPickaxeStaminaDrain.Value = true;
        _plugin.NoCultivatorStaminaDrain.Value = true;
        Assert.Equal(30f, Cost(local => Swing(local, Skills.SkillType.Swords)));
    }

    [Theory]
    [InlineData("running")]
    [InlineData("swimming")]
    [InlineData("encumbered")]
    [InlineData("building")]
    [InlineData("repairing")]
    [InlineData("shaping terrain")]
    [InlineData("cultivating")]
    [InlineData("pickaxe")]
    [InlineData("cultivator")]
    public void EachActivityIsFreeByDefaultAndThenByItsFilter(string name)
    {
        var activity = Activities[name];
        Assert.Equal(0f, Cost(activity.Act));

        _plugin.ModEnabled.Value = false;
        float gameCost = Cost(activity.Act);
        Assert.True(gameCost > 0f);

        _plugin.ModEnabled.Value = true;
        _plugin.OnlySelectedActivities.Value = true;
        Game.m_staminaRate = 0.5f;
        Assert.Equal(gameCost / 2, Cost(activity.Act));

        activity.Filter(_plugin).Value = true;
        Assert.Equal(0f, Cost(activity.Act));
    }

    [Fact]
    public void PlacementWithAFarmingItemIsCultivatingAndWithoutAPieceTableIsCharged()
    {
        _plugin.OnlySelectedActivities.Value = true;
        _plugin.NoCultivatorStaminaDrain.Value = true;
        Assert.Equal(0f, Cost(player =>
        {
            Hold(player, Skills.SkillType.None, TerrainPiece()).RightItem = Item(Skills.SkillType.Farming);
            player.UpdatePlacement(true, 1f);
        }));

        _plugin.NoBuildingStaminaDrain.Value = true;
        Assert.Equal(10f, Cost(player => player.UpdatePlacement(true, 1f)));
    }

    [Fact]
    public void ANaNCostIsNotCharged()
    {
        _plugin.OnlySelectedActivities.Value = true;
        Assert.Equal(0f, Cost(player => Encumbered(player, float.NaN)));
    }

    [Fact]
    public void TheBarIsHiddenWhileStaminaIsFree()
    {
        Assert.False(BarShown(player => { }));
        _plugin.ModEnabled.Value = false;
        Assert.True(BarShown(player => { }));
    }

    [Fact]
    public void WithSelectedActivitiesTheBarFollowsWhatThePlayerDoes()
    {
        _plugin.OnlySelectedActivities.Value = true;
        _plugin.NoRunningStaminaDrain.Value = true;
        Assert.True(BarShown(player => { }));
        Assert.False(BarShown(player => player.m_running = true));
        // Encumbered without its filter, swimming without its filter, or a pickaxe without its
        // filter in hand shows the bar although running is free.
        Assert.True(BarShown(player => player.m_running = player.m_encumbered = true));
        Assert.True(BarShown(player => { player.m_running = player.m_swimming = true; player.m_onGround = false; }));
        Assert.True(BarShown(player => { player.m_running = true; player.RightItem = Item(Skills.SkillType.Pickaxes); }));
        // Swimming with its filter hides the bar whatever is in hand.
        _plugin.NoSwimmingStaminaDrain.Value = true;
        Assert.False(BarShown(player => { player.m_swimming = true; player.m_onGround = false; player.RightItem = Item(Skills.SkillType.Pickaxes); }));
    }

    [Fact]
    public void ASettingChangeShowsTheBarForAWhileWhileStaminaIsNotFree()
    {
        _plugin.ShowStaminaUntil = DateTime.MinValue;
        _plugin.OnlySelectedActivities.Value = true;
        Assert.True(_plugin.ShowStaminaUntil > DateTime.UtcNow);
        Assert.True(BarShown(player => player.m_stamina = player.m_maxStamina));

        _plugin.ShowStaminaUntil = DateTime.UtcNow;
        Assert.False(BarShown(player => player.m_stamina = player.m_maxStamina));
    }

    [Fact]
    public void DebugLogShowsToolSwingsAtMostOnceASecond()
    {
        _plugin.DebugLogging.Value = true;
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            Cost(player => Swing(player, Skills.SkillType.Pickaxes));
            Cost(player => Swing(player, Skills.SkillType.Pickaxes));
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Single(Regex.Matches(log.ToString(), "Pickaxes: infinite=True, cost=0, worldRate=1, stamina=100->100"));
    }

    /// <summary>What the activity costs a new player with full stamina, local or not.</summary>
    private static float Cost(Action<Player> act, bool local = true)
    {
        Player player = Component<Player>();
        Player.m_localPlayer = local ? player : Component<Player>();
        act(player);
        return player.m_maxStamina - player.GetStamina();
    }

    /// <summary>Whether the HUD shows the bar of a local player whose stamina is not full.</summary>
    private static bool BarShown(Action<Player> act)
    {
        Player player = Component<Player>();
        Player.m_localPlayer = player;
        player.m_stamina = 50f;
        act(player);
        Hud hud = Component<Hud>();
        hud.UpdateStamina(player, 1f);
        return hud.m_staminaAnimator.GetBool("Visible");
    }

    private static string Section(string path, string name)
    {
        return File.ReadAllText(path).Split('[').Single(section => section.StartsWith(name + "]"));
    }

    private static void Encumbered(Player player, float drain)
    {
        player.m_encumbered = true;
        player.m_encumberedStaminaDrain = drain;
        player.UpdateStats(1f);
    }

    private static Player Hold(Player player, Skills.SkillType tableSkill, Piece piece)
    {
        player.m_placeMode = true;
        player.m_buildPieces = Component<PieceTable>();
        player.m_buildPieces.m_skill = tableSkill;
        player.m_buildPieces.m_selectedPiece = piece;
        return player;
    }

    private static Piece TerrainPiece()
    {
        Piece piece = Component<Piece>();
        piece.gameObject.AddComponent<TerrainModifier>();
        return piece;
    }

    private static void Swing(Player player, Skills.SkillType skill)
    {
        player.RightItem = Item(skill);
        var attack = new Attack();
        attack.Start(player, null, null, null, null, player.RightItem, null, 0f, 1f);
        attack.Update(1f);
        attack.FireProjectileBurst();
    }

    private static ItemDrop.ItemData Item(Skills.SkillType skill)
    {
        var item = new ItemDrop.ItemData();
        item.m_shared.m_skillType = skill;
        return item;
    }

    private static T Component<T>() where T : Component, new() => new GameObject().AddComponent<T>();
}
