/*
 * Set effect that, on each unarmed attack, adds spirit damage and push force equal to the local
 * player's unarmed skill level times the plugin's two server-synced multipliers.
 */
using MonkArmor;

public class SetEffect_MonkArmor : SE_Stats
{
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (skill != Skills.SkillType.Unarmed) return;
        hitData.m_damage.m_spirit += Player.m_localPlayer.GetSkills().GetSkillLevel(Skills.SkillType.Unarmed) * MonkArmor.MonkArmor.MonkSetDamageSkillConfig.Value;
        hitData.m_pushForce += Player.m_localPlayer.GetSkills()
                .GetSkillLevel(Skills.SkillType.Unarmed) *
                         MonkArmor.MonkArmor.MonkSetPushForceConfig.Value;
    }
}
