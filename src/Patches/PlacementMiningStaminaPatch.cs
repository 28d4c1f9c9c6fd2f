/*
 * Decides, per call, whether the local player pays stamina for building, repairing, terraforming,
 * cultivating and mining, and frees it everywhere in global mode. Transpilers on UpdatePlacement
 * and Repair swap their HaveStamina and UseStamina calls for static wrappers. These ask
 * IsFreePlacement which filter applies and pass the answer to ActivityStamina. A GetAttackStamina
 * postfix zeroes swing cost for cultivators and pickaxes. When the mod is on and
 * OnlySelectedActivities is off, the Player.UseStamina and HaveStamina prefixes skip the real
 * calls for the local player. In filter mode those prefixes let the calls run, and only the
 * wrappers decide.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace InfiniteStaminaMod.Patches
{
    [HarmonyPatch]
    internal static class PlayerToolStaminaPatch
    {
        /// <summary>
        /// Also false when Plugin.Instance is null, so callers can read Plugin.Instance right after
        /// a true result.
        /// </summary>
        internal static bool IsLocalPlayer(Player player)
        {
            return Plugin.Instance != null && Player.m_localPlayer != null && player == Player.m_localPlayer;
        }

        /// <summary>
        /// Patches the UpdatePlacement overload taking (bool, float) and the Repair overload taking
        /// (ItemData, Piece).
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Player), "UpdatePlacement", new[] { typeof(bool), typeof(float) });
            yield return AccessTools.Method(typeof(Player), "Repair", new[] { typeof(ItemDrop.ItemData), typeof(Piece) });
        }

        [HarmonyTranspiler]
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var haveStamina = AccessTools.Method(typeof(Character), nameof(Character.HaveStamina), new[] { typeof(float) });
            var useStamina = AccessTools.Method(typeof(Character), nameof(Character.UseStamina), new[] { typeof(float) });

            foreach (var instruction in instructions)
            {
                if (instruction.Calls(haveStamina))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PlayerToolStaminaPatch), nameof(HaveToolStamina));
                }
                else if (instruction.Calls(useStamina))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PlayerToolStaminaPatch), nameof(UseToolStamina));
                }

                yield return instruction;
            }
        }

        private static readonly AccessTools.FieldRef<Player, PieceTable> BuildPieces = AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");

        /// <summary>
        /// With OnlySelectedActivities on, a Farming piece table or Farming right-hand item returns
        /// NoCultivatorStaminaDrain. Otherwise, a selected piece carrying TerrainModifier or
        /// TerrainOp returns NoHoeStaminaDrain. Anything else, repairs included, returns
        /// NoBuildingStaminaDrain.
        /// </summary>
        internal static bool IsFreePlacement(Player player)
        {
            if (!IsLocalPlayer(player) || !Plugin.Instance.ModEnabled.Value)
            {
                return false;
            }

            Plugin plugin = Plugin.Instance;
            if (!plugin.OnlySelectedActivities.Value)
            {
                return true;
            }

            PieceTable buildPieces = BuildPieces(player);
            if (buildPieces == null)
            {
                // Without a piece table no category can be chosen, so stamina is charged in filter
                // mode.
                return false;
            }

            ItemDrop.ItemData rightItem = player.RightItem;
            // Either the table's skill or the held item marks farming. This test comes first, so a
            // farming piece with a terrain component counts as cultivating.
            if (buildPieces.m_skill == Skills.SkillType.Farming || rightItem != null && rightItem.m_shared.m_skillType == Skills.SkillType.Farming)
            {
                return plugin.NoCultivatorStaminaDrain.Value;
            }

            Piece selectedPiece = buildPieces.GetSelectedPiece();
            if (selectedPiece != null && (selectedPiece.GetComponent<TerrainModifier>() != null || selectedPiece.GetComponent<TerrainOp>() != null))
            {
                return plugin.NoHoeStaminaDrain.Value;
            }

            return plugin.NoBuildingStaminaDrain.Value;
        }

        private static bool HaveToolStamina(Character character, float stamina)
        {
            // A non-Player character becomes null here and IsLocalPlayer returns false, so it is
            // charged normally.
            return ActivityStamina.HaveStamina(character, stamina, IsFreePlacement(character as Player));
        }

        private static void UseToolStamina(Character character, float stamina)
        {
            ActivityStamina.UseStamina(character, stamina, IsFreePlacement(character as Player));
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina), new Type[] { })]
    internal static class AttackGetAttackStaminaPatch
    {
        [HarmonyPostfix]
        internal static void Postfix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, ref float __result)
        {
            if (!PlayerToolStaminaPatch.IsLocalPlayer(___m_character as Player) || !Plugin.Instance.ModEnabled.Value || ___m_weapon == null)
            {
                // A missing weapon leaves the cost unchanged.
                return;
            }

            Plugin plugin = Plugin.Instance;
            Skills.SkillType weaponSkill = ___m_weapon.m_shared.m_skillType;
            if ((weaponSkill == Skills.SkillType.Farming && (!plugin.OnlySelectedActivities.Value || plugin.NoCultivatorStaminaDrain.Value))
                || (weaponSkill == Skills.SkillType.Pickaxes && (!plugin.OnlySelectedActivities.Value || plugin.NoPickaxeStaminaDrain.Value)))
            {
                __result = 0f;
            }
        }
    }

    internal static class ActivityStamina
    {
        /// <summary>
        /// Bound once to the private Player.RPC_UseStamina(long, float). The long argument is
        /// passed as 0 below.
        /// </summary>
        private static readonly Action<Player, long, float> ConsumeStamina =
            AccessTools.MethodDelegate<Action<Player, long, float>>(
                AccessTools.Method(typeof(Player), "RPC_UseStamina", new[] { typeof(long), typeof(float) }));

        internal static bool HaveStamina(Character character, float stamina, bool free)
        {
            // Short-circuits, so when free the game's check is never called. Otherwise the virtual
            // call still passes through PlayerHaveStaminaPatch for players.
            return free || character.HaveStamina(stamina);
        }

        internal static void UseStamina(Character character, float stamina, bool free)
        {
            if (free)
            {
                return;
            }

            // The local player's cost goes straight to RPC_UseStamina, scaled by
            // Game.m_staminaRate, so PlayerUseStaminaPatch does not see it. Other characters use
            // the normal virtual UseStamina. Example: an amount of 10 at a rate of 0.5 sends 5.
            if (character is Player player && PlayerToolStaminaPatch.IsLocalPlayer(player))
            {
                // Zero and NaN amounts are dropped without a call.
                if (stamina != 0f && !float.IsNaN(stamina))
                {
                    ConsumeStamina(player, 0L, stamina * Game.m_staminaRate);
                }
            }
            else
            {
                character.UseStamina(stamina);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UseStamina), new Type[] { typeof(float) })]
    internal static class PlayerUseStaminaPatch
    {
        [HarmonyPrefix]
        internal static bool Prefix(Player __instance)
        {
            Plugin plugin = Plugin.Instance;
            // Returning false skips the game's UseStamina, which happens only for the local player
            // with the mod on and filter mode off. IsLocalPlayer is tested first, so plugin is
            // read only once it is known to be non-null.
            return !(PlayerToolStaminaPatch.IsLocalPlayer(__instance) && plugin.ModEnabled.Value && !plugin.OnlySelectedActivities.Value);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveStamina), new Type[] { typeof(float) })]
    internal static class PlayerHaveStaminaPatch
    {
        [HarmonyPrefix]
        internal static bool Prefix(Player __instance, ref bool __result)
        {
            Plugin plugin = Plugin.Instance;
            if (!PlayerToolStaminaPatch.IsLocalPlayer(__instance) || !plugin.ModEnabled.Value || plugin.OnlySelectedActivities.Value)
            {
                return true;
            }

            // Forces "has stamina" and skips the original in the same case as the UseStamina
            // prefix. All other cases run the game's check.
            __result = true;
            return false;
        }
    }
}
