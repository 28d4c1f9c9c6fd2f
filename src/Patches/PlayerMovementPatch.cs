/*
 * Frees running, swimming and the extra over-encumbered drain for the local player, each under its
 * own filter. CheckRun and OnSwimming get the same call swap as the tool patches. IsFreeRunning or
 * IsFreeSwimming chooses the free flag, and the wrappers hand it to ActivityStamina. UpdateStats
 * is rewritten so each read of m_encumberedStaminaDrain passes through GetEncumberedStaminaDrain,
 * which can replace it with zero. Its UseStamina calls go through ActivityStamina with the free
 * flag always false.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace InfiniteStaminaMod.Patches
{
    [HarmonyPatch(typeof(Player), "CheckRun", new[] { typeof(Vector3), typeof(float) })]
    internal static class PlayerCheckRunPatch
    {
        [HarmonyTranspiler]
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var haveStamina = AccessTools.Method(typeof(Character), nameof(Character.HaveStamina), new[] { typeof(float) });
            var useStamina = AccessTools.Method(typeof(Character), nameof(Character.UseStamina), new[] { typeof(float) });

            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(haveStamina))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PlayerCheckRunPatch), nameof(HaveRunStamina));
                }
                else if (instruction.Calls(useStamina))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PlayerCheckRunPatch), nameof(UseRunStamina));
                }

                yield return instruction;
            }
        }

        private static bool IsFreeRunning(Character character)
        {
            // Free only for the local player with the mod on, and then either in global mode or
            // with NoRunningStaminaDrain set. Example: filter mode on with NoRunningStaminaDrain
            // false gives false, so running is charged.
            return PlayerToolStaminaPatch.IsLocalPlayer(character as Player) &&
                   Plugin.Instance.ModEnabled.Value &&
                   (!Plugin.Instance.OnlySelectedActivities.Value || Plugin.Instance.NoRunningStaminaDrain.Value);
        }

        private static bool HaveRunStamina(Character character, float stamina)
        {
            return ActivityStamina.HaveStamina(character, stamina, IsFreeRunning(character));
        }

        private static void UseRunStamina(Character character, float stamina)
        {
            ActivityStamina.UseStamina(character, stamina, IsFreeRunning(character));
        }
    }

    [HarmonyPatch(typeof(Player), "OnSwimming", new[] { typeof(Vector3), typeof(float) })]
    internal static class PlayerOnSwimmingPatch
    {
        [HarmonyTranspiler]
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var haveStamina = AccessTools.Method(typeof(Character), nameof(Character.HaveStamina), new[] { typeof(float) });
            var useStamina = AccessTools.Method(typeof(Character), nameof(Character.UseStamina), new[] { typeof(float) });

            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(haveStamina))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PlayerOnSwimmingPatch), nameof(HaveSwimStamina));
                }
                else if (instruction.Calls(useStamina))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PlayerOnSwimmingPatch), nameof(UseSwimStamina));
                }

                yield return instruction;
            }
        }

        private static bool IsFreeSwimming(Character character)
        {
            // Same rule as running, keyed on NoSwimmingStaminaDrain.
            return PlayerToolStaminaPatch.IsLocalPlayer(character as Player) &&
                   Plugin.Instance.ModEnabled.Value &&
                   (!Plugin.Instance.OnlySelectedActivities.Value || Plugin.Instance.NoSwimmingStaminaDrain.Value);
        }

        private static bool HaveSwimStamina(Character character, float stamina)
        {
            return ActivityStamina.HaveStamina(character, stamina, IsFreeSwimming(character));
        }

        private static void UseSwimStamina(Character character, float stamina)
        {
            ActivityStamina.UseStamina(character, stamina, IsFreeSwimming(character));
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateStats", new[] { typeof(float) })]
    internal static class PlayerUpdateStatsPatch
    {
        [HarmonyTranspiler]
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var drainField = AccessTools.Field(typeof(Player), "m_encumberedStaminaDrain");
            var getDrain = AccessTools.Method(typeof(PlayerUpdateStatsPatch), nameof(GetEncumberedStaminaDrain));
            var useStamina = AccessTools.Method(typeof(Character), nameof(Character.UseStamina), new[] { typeof(float) });
            // Records whether any load of the drain field was seen; it is checked once the
            // enumeration ends.
            bool found = false;

            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(useStamina))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PlayerUpdateStatsPatch), nameof(UseEncumberedStamina));
                }

                yield return instruction;

                // Only a plain ldfld of m_encumberedStaminaDrain matches, not a load of its
                // address. The field value is already on the stack, and ldarg.0 pushes this
                // Player. The call consumes both and leaves the adjusted drain where the field
                // value was.
                if (instruction.LoadsField(drainField, false))
                {
                    found = true;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, getDrain);
                }
            }

            // Reported only with DebugLogging on, and only after Harmony has read every
            // instruction.
            if (!found && Plugin.Instance.DebugLogging.Value)
            {
                Plugin.Log.LogError("Could not find encumbered stamina drain in Player.UpdateStats. Encumbrance patch was not applied.");
            }
        }

        private static void UseEncumberedStamina(Character character, float stamina)
        {
            // Always charged because free is false. For the local player, each UseStamina in
            // UpdateStats therefore goes to RPC_UseStamina scaled by Game.m_staminaRate, bypassing
            // PlayerUseStaminaPatch. Freeing the encumbrance drain is left to
            // GetEncumberedStaminaDrain.
            ActivityStamina.UseStamina(character, stamina, false);
        }

        // Argument order matches the stack: the field value first, then the player pushed after
        // it.
        private static float GetEncumberedStaminaDrain(float drain, Player player)
        {
            Plugin plugin = Plugin.Instance;
            // The drain is kept when there is no plugin instance, the mod is off, or filter mode
            // is on without NoEncumberedStaminaDrain.
            if (plugin == null || !plugin.ModEnabled.Value || (plugin.OnlySelectedActivities.Value && !plugin.NoEncumberedStaminaDrain.Value))
            {
                return drain;
            }

            // Example: a drain of 10 becomes 0 for the local player in global mode, and stays 10
            // for any other player.
            return Player.m_localPlayer != null && player == Player.m_localPlayer ? 0f : drain;
        }
    }
}
