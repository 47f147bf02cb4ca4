/*
 * When the display toggle is on, shows a top-left message after each Agility raise. The message
 * gives the level, the accumulated experience against the next level's requirement, and the
 * percent progress.
 */
using Agility.Utils;
using HarmonyLib;
using JetBrains.Annotations;
namespace Agility.Patches;
[HarmonyPatch]
public class SkillsPatch
{
    // ReSharper disable once InconsistentNaming
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    private static void RaiseSkill_Postfix(Skills __instance, Skills.SkillType skillType, float factor = 1f)
    {
        if (Plugin._displayExpGain.Value != Toggle.On) return;
        // Agility is looked up under the skill type its name gives.
        __instance.m_player.GetSkills().m_skillData.TryGetValue(Skill.fromName("Agility"), out Skills.Skill skill);
        // If Agility is missing from the skill data, skill is null and the comparison fails, so
        // nothing is shown.
        if (skillType != skill?.m_info.m_skill) return;
        try
        {
            if (skill.m_level >= 100f) return;
            // Gives a percentage: an accumulator of 30 against a requirement of 60 gives 30 / 0.6
            // = 50.
            float progress = skill.m_accumulator / (skill.GetNextLevelRequirement() / 100f);
            __instance.m_player.Message(MessageHud.MessageType.TopLeft, $"Level {Helper.tFloat(skill.m_level, 0)} Agility [{Helper.tFloat(skill.m_accumulator)}/{Helper.tFloat(skill.GetNextLevelRequirement())}] ({Helper.tFloat(progress, 0)}%)", 0, skill.m_info.m_icon);
        }
        catch
        {
            // ignored
        }
    }
}
