using System;
using HarmonyLib;
using UnityEngine;

namespace InfiniteStaminaMod.Patches;

/// <summary>
/// Runs after the HUD updates the stamina bar and can override whether the bar is shown.
/// </summary>
[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateStamina), typeof(Player), typeof(float))]
internal static class HudUpdateStaminaPatch
{
    [HarmonyPostfix]
    internal static void Postfix(Player player, Animator ___m_staminaAnimator)
    {
        var plugin = Plugin.Instance;
        if (plugin == null || player == null || player != Player.m_localPlayer || ___m_staminaAnimator == null)
        {
            return;
        }

        // Hiding takes priority over the timed reveal below. If neither applies, the visibility
        // the game chose is kept.
        if (ShouldHideStamina(player))
        {
            ___m_staminaAnimator.SetBool("Visible", false);
            return;
        }

        if (DateTime.UtcNow < plugin.ShowStaminaUntil)
        {
            ___m_staminaAnimator.SetBool("Visible", true);
        }
    }

    /// <summary>
    /// Earlier checks win. Encumbrance without its setting ends at false. Swimming off the ground
    /// returns its setting at once. Running without its setting returns false. Place mode and a
    /// pickaxe or Farming tool then decide directly. For example, an encumbered player with that
    /// setting on, not swimming or running and holding no such tool, gets true from the final line.
    /// </summary>
    internal static bool ShouldHideStamina(Player player)
    {
        var plugin = Plugin.Instance;
        if (!PlayerToolStaminaPatch.IsLocalPlayer(player) || !plugin.ModEnabled.Value)
        {
            return false;
        }

        if (!plugin.OnlySelectedActivities.Value)
        {
            return true;
        }

        var isFreeActivity = false;
        if (player.IsEncumbered())
        {
            if (!plugin.NoEncumberedStaminaDrain.Value)
            {
                return false;
            }

            isFreeActivity = true;
        }

        if (player.IsSwimming() && !player.IsOnGround())
        {
            return plugin.NoSwimmingStaminaDrain.Value;
        }

        if (player.IsRunning())
        {
            if (!plugin.NoRunningStaminaDrain.Value)
            {
                return false;
            }

            isFreeActivity = true;
        }

        if (player.InPlaceMode())
        {
            return PlayerToolStaminaPatch.IsFreePlacement(player);
        }

        var weapon = player.RightItem;
        if (weapon != null)
        {
            switch (weapon.m_shared.m_skillType)
            {
                case Skills.SkillType.Pickaxes:
                    return plugin.NoPickaxeStaminaDrain.Value;
                case Skills.SkillType.Farming:
                    return plugin.NoCultivatorStaminaDrain.Value;
            }
        }

        return isFreeActivity;
    }
}
