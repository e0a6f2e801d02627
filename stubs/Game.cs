// A plain stand-in for the game's own assembly: the item, recipe, skill and hit types that the
// plugin and its host use. No game logic runs here.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
    }

    public class SharedData
    {
        public string m_name;
        public Sprite[] m_icons = new Sprite[1];
    }
}

public class CraftingStation : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public int m_amountPerLevel;
        public bool m_recover;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources;
}

public class SE_Stats : ScriptableObject
{
    /// <summary>Called for each hit of the player who has the effect; the base does nothing.</summary>
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }
}

public class Skills
{
    public enum SkillType { Swords, Unarmed }

    private readonly Dictionary<SkillType, float> levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skillType) => levels.GetValueOrDefault(skillType);

    /// <summary>For the host to give the player a level.</summary>
    public void SetSkillLevel(SkillType skillType, float level) => levels[skillType] = level;
}

public class Player
{
    public static Player m_localPlayer;

    private readonly Skills m_skills = new Skills();

    public Skills GetSkills() => m_skills;
}

public class HitData
{
    public DamageTypes m_damage;
    public float m_pushForce;

    public struct DamageTypes
    {
        public float m_spirit;
    }
}
