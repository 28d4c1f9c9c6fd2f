/*
 * Rewrites three Attack methods so that their stamina checks and stamina spending go through this
 * class, letting pickaxe and cultivator-type (Farming skill) attacks by the local player follow
 * this mod's settings. The transpiler redirects each Character.HaveStamina(float) and
 * Character.UseStamina(float) call to a static replacement that also receives the Attack.
 * GetFreeAttack picks the weapon's rule. A null result sends the call back to the game's own
 * method. The debug log timestamp is shared static state across all patched calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace InfiniteStaminaMod.Patches;

[HarmonyPatch]
internal static class AttackToolStaminaPatch
{
    /// <summary>
    /// Reads the private m_weapon field of a given Attack; the weapon can be null, which
    /// GetFreeAttack treats as no override.
    /// </summary>
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
    /// <summary>
    /// UseAttackStamina writes one debug line at most once per second, so logs are not flooded on
    /// every hit.
    /// </summary>
    private static DateTime _lastStaminaLogTime;

    /// <summary>
    /// Harmony patches each method yielded here with the same Transpiler, and the exact overloads
    /// are chosen by parameter types.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Attack), nameof(Attack.Start), new[]
        {
            typeof(Humanoid), typeof(Rigidbody), typeof(ZSyncAnimation), typeof(CharacterAnimEvent),
            typeof(VisEquipment), typeof(ItemDrop.ItemData), typeof(Attack), typeof(float), typeof(float)
        });
        yield return AccessTools.Method(typeof(Attack), nameof(Attack.Update), new[] { typeof(float) });
        yield return AccessTools.Method(typeof(Attack), nameof(Attack.FireProjectileBurst), Type.EmptyTypes);
    }

    [HarmonyTranspiler]
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var haveStamina = AccessTools.Method(typeof(Character), nameof(Character.HaveStamina), new[] { typeof(float) });
        var useStamina = AccessTools.Method(typeof(Character), nameof(Character.UseStamina), new[] { typeof(float) });

        foreach (var instruction in instructions)
        {
            // The character and cost are already on the stack when the original call runs. Pushing
            // ldarg_0, which is the Attack itself in these instance methods, adds it as the third
            // argument of the replacement.
            if (instruction.Calls(haveStamina) || instruction.Calls(useStamina))
            {
                var checksStamina = instruction.Calls(haveStamina);
                var loadAttack = new CodeInstruction(OpCodes.Ldarg_0);
                // Labels and exception blocks move to the new first instruction so that jumps to
                // the old call still run the ldarg_0 before the call.
                loadAttack.labels.AddRange(instruction.labels);
                loadAttack.blocks.AddRange(instruction.blocks);
                instruction.labels.Clear();
                instruction.blocks.Clear();

                yield return loadAttack;
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(
                    typeof(AttackToolStaminaPatch),
                    checksStamina ? nameof(HaveAttackStamina) : nameof(UseAttackStamina));
            }

            yield return instruction;
        }
    }

    /// <summary>
    /// Returns null to keep the game's behaviour: for anyone but the local player, when there is no
    /// weapon, or for skills other than Pickaxes and Farming. Otherwise it returns true only when
    /// the mod is on and either every activity is covered or that tool's setting is on. For
    /// example, with the mod on, only selected activities on and the pickaxe setting off, it
    /// returns false.
    /// </summary>
    private static bool? GetFreeAttack(Character character, Attack attack)
    {
        if (!PlayerToolStaminaPatch.IsLocalPlayer(character as Player))
        {
            return null;
        }

        var weapon = Weapon(attack);
        if (weapon == null)
        {
            return null;
        }

        switch (weapon.m_shared.m_skillType)
        {
            case Skills.SkillType.Pickaxes:
                return Plugin.Instance.ModEnabled.Value &&
                       (!Plugin.Instance.OnlySelectedActivities.Value || Plugin.Instance.NoPickaxeStaminaDrain.Value);
            case Skills.SkillType.Farming:
                return Plugin.Instance.ModEnabled.Value &&
                       (!Plugin.Instance.OnlySelectedActivities.Value || Plugin.Instance.NoCultivatorStaminaDrain.Value);
            default:
                return null;
        }
    }

    private static bool HaveAttackStamina(Character character, float stamina, Attack attack)
    {
        var isFreeAttack = GetFreeAttack(character, attack);
        return isFreeAttack == null ?
            character.HaveStamina(stamina) :
            ActivityStamina.HaveStamina(character, stamina, isFreeAttack.Value);
    }

    private static void UseAttackStamina(Character character, float stamina, Attack attack)
    {
        var isFreeAttack = GetFreeAttack(character, attack);
        if (isFreeAttack != null)
        {
            var player = character as Player;
            // The value is read before spending so the log can show stamina before and after the
            // cost.
            var staminaBeforeAttack = player.GetStamina();
            ActivityStamina.UseStamina(character, stamina, isFreeAttack.Value);

            if (Plugin.Instance.DebugLogging.Value && DateTime.UtcNow - _lastStaminaLogTime >= TimeSpan.FromSeconds(1))
            {
                _lastStaminaLogTime = DateTime.UtcNow;
                var weapon = Weapon(attack);
                Plugin.Log.LogInfo(
                    $"{weapon.m_shared.m_skillType}: infinite={isFreeAttack.Value}, cost={stamina:0.##}, worldRate={Game.m_staminaRate:0.##}, " +
                    $"stamina={staminaBeforeAttack:0.##}->{player.GetStamina():0.##}");
            }
        }
        else
        {
            character.UseStamina(stamina);
        }
    }
}
