// Plays the host's part: the loader adds the plug-in to a GameObject, then the game lets a local
// player do each activity once and updates the stamina bar. Settings come from
// BepInEx/config/InfiniteStaminaMod.cfg in the working directory.
using System;
using InfiniteStaminaMod;
using UnityEngine;

new GameObject().AddComponent<Plugin>();
Hud hud = new GameObject().AddComponent<Hud>();

var hammer = Item(Skills.SkillType.None);
var hoe = Item(Skills.SkillType.None);
var cultivator = Item(Skills.SkillType.Farming);
var wall = Component<Piece>();
var path = Component<Piece>();
path.gameObject.AddComponent<TerrainOp>();

Play("runs", player => { player.m_running = true; player.CheckRun(default, 1f); });
Play("swims", player => { player.m_swimming = true; player.m_onGround = false; player.OnSwimming(default, 1f); });
Play("carries too much", player => { player.m_encumbered = true; player.UpdateStats(1f); });
Play("builds a wall", player => Hold(player, hammer, Skills.SkillType.None, wall).UpdatePlacement(true, 1f));
Play("shapes terrain", player => Hold(player, hoe, Skills.SkillType.None, path).UpdatePlacement(true, 1f));
Play("cultivates", player => Hold(player, cultivator, Skills.SkillType.Farming, path).UpdatePlacement(true, 1f));
Play("repairs a wall", player => Hold(player, hammer, Skills.SkillType.None, wall).Repair(hammer, wall));
Play("swings a pickaxe", player => Swing(player, Skills.SkillType.Pickaxes));
Play("swings a cultivator", player => Swing(player, Skills.SkillType.Farming));
Play("swings a sword", player => Swing(player, Skills.SkillType.Swords));
Play("runs (other player)", player => { player.m_running = true; player.CheckRun(default, 1f); }, local: false);

void Play(string activity, Action<Player> act, bool local = true)
{
    Player player = Component<Player>();
    Player.m_localPlayer = local ? player : Component<Player>();
    float before = player.GetStamina();
    act(player);
    hud.UpdateStamina(player, 1f);
    string bar = hud.m_staminaAnimator.GetBool("Visible") ? "shown" : "hidden";
    Console.WriteLine($"{activity,-22} stamina {before:0.#} -> {player.GetStamina():0.#}, bar {bar}");
}

Player Hold(Player player, ItemDrop.ItemData tool, Skills.SkillType skill, Piece piece)
{
    player.RightItem = tool;
    player.m_placeMode = true;
    player.m_buildPieces = Component<PieceTable>();
    player.m_buildPieces.m_skill = skill;
    player.m_buildPieces.m_selectedPiece = piece;
    return player;
}

void Swing(Player player, Skills.SkillType skill)
{
    player.RightItem = Item(skill);
    new Attack().Start(player, null, null, null, null, player.RightItem, null, 0f, 1f);
}

static ItemDrop.ItemData Item(Skills.SkillType skill)
{
    var item = new ItemDrop.ItemData();
    item.m_shared.m_skillType = skill;
    return item;
}

static T Component<T>() where T : Component, new() => new GameObject().AddComponent<T>();
