// Stand-in for the game's own classes, which are not here: a player whose stamina is checked and
// charged by each method the plug-in patches, attacks, items, the build tools and the HUD's stamina
// bar. Plain bodies with no game logic beyond that.
using System;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static float m_staminaRate = 1f;
}

public class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Pickaxes,
        Farming
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public Skills.SkillType m_skillType;
        }
    }
}

public class Piece : MonoBehaviour
{
}

public class TerrainModifier : MonoBehaviour
{
}

public class TerrainOp : MonoBehaviour
{
}

public class PieceTable : MonoBehaviour
{
    public Skills.SkillType m_skill;
    public Piece m_selectedPiece;

    public Piece GetSelectedPiece()
    {
        return m_selectedPiece;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
}

public class CharacterAnimEvent : MonoBehaviour
{
}

public class VisEquipment : MonoBehaviour
{
}

public class Character : MonoBehaviour
{
    public virtual bool HaveStamina(float amount = 0f)
    {
        return true;
    }

    public virtual void UseStamina(float stamina)
    {
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData RightItem { get; set; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_encumberedStaminaDrain = 10f;
    public float m_placeStamina = 10f;
    public bool m_running;
    public bool m_swimming;
    public bool m_onGround = true;
    public bool m_encumbered;
    public bool m_placeMode;
    public PieceTable m_buildPieces;

    public float GetStamina() => m_stamina;
    public bool IsRunning() => m_running;
    public bool IsSwimming() => m_swimming;
    public bool IsOnGround() => m_onGround;
    public bool IsEncumbered() => m_encumbered;
    public bool InPlaceMode() => m_placeMode;

    public override bool HaveStamina(float amount = 0f)
    {
        return m_stamina >= amount;
    }

    public override void UseStamina(float stamina)
    {
        RPC_UseStamina(0L, stamina * Game.m_staminaRate);
    }

    public void RPC_UseStamina(long sender, float v)
    {
        m_stamina = Math.Max(0f, m_stamina - v);
    }

    public bool CheckRun(Vector3 moveDir, float dt)
    {
        float cost = m_runStaminaDrain * dt;
        if (!HaveStamina(cost))
        {
            return false;
        }

        UseStamina(cost);
        return true;
    }

    public void OnSwimming(Vector3 targetVel, float dt)
    {
        float cost = m_swimStaminaDrain * dt;
        if (HaveStamina(cost))
        {
            UseStamina(cost);
        }
    }

    public void UpdateStats(float dt)
    {
        if (IsEncumbered())
        {
            UseStamina(m_encumberedStaminaDrain * dt);
        }
    }

    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (takeInput && HaveStamina(m_placeStamina))
        {
            UseStamina(m_placeStamina);
        }
    }

    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        if (HaveStamina(m_placeStamina))
        {
            UseStamina(m_placeStamina);
        }
    }
}

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_attackStamina = 10f;

    public float GetAttackStamina()
    {
        return m_attackStamina;
    }

    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent,
        VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack,
        float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        float stamina = GetAttackStamina();
        if (!m_character.HaveStamina(stamina))
        {
            return false;
        }

        m_character.UseStamina(stamina);
        return true;
    }

    public void Update(float dt)
    {
        float stamina = GetAttackStamina() * dt;
        if (m_character.HaveStamina(stamina))
        {
            m_character.UseStamina(stamina);
        }
    }

    public void FireProjectileBurst()
    {
        float stamina = GetAttackStamina();
        if (m_character.HaveStamina(stamina))
        {
            m_character.UseStamina(stamina);
        }
    }
}

public class Hud : MonoBehaviour
{
    public Animator m_staminaAnimator = new Animator();

    public void UpdateStamina(Player player, float dt)
    {
        m_staminaAnimator.SetBool("Visible", player.GetStamina() < player.m_maxStamina);
    }
}
