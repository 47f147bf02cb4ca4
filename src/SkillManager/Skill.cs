using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace SkillManager;

/// <summary>
/// A skill of the mod's own. The game learns of it through the patches below, which the plug-in's
/// PatchAll applies.
/// </summary>
[PublicAPI]
public class Skill
{
    private static readonly Dictionary<Skills.SkillType, Skill> skills = new();

    private readonly Skills.SkillDef skillDef;
    public readonly LocalizeKey Description;
    /// <summary>
    /// Every raise of this skill is multiplied by it.
    /// </summary>
    public float SkillGainFactor = 1f;
    /// <summary>
    /// The percent of its level the skill loses on death, in place of the game's own loss.
    /// </summary>
    public int SkillLoss;
    public bool Configurable = true;

    public Skill(string englishName, string iconFile)
    {
        Skills.SkillType type = fromName(englishName);
        string key = "skill_" + (int)type;
        Localization.instance.AddWord(key, englishName);
        Description = new LocalizeKey(key + "_description");
        skillDef = new Skills.SkillDef { m_skill = type, m_icon = loadSprite(iconFile), m_description = "$" + key + "_description" };
        skills[type] = this;
    }

    public static Skills.SkillType fromName(string englishName) => (Skills.SkillType)Math.Abs(englishName.GetStableHashCode());

    private static Sprite loadSprite(string iconFile)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        using Stream stream = assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(name => name.EndsWith(iconFile)))!;
        using MemoryStream data = new();
        stream.CopyTo(data);
        Texture2D texture = new(0, 0);
        texture.LoadImage(data.ToArray());
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillDef))]
    private static class Patch_Skills_GetSkillDef
    {
        private static void Postfix(Skills.SkillType type, ref Skills.SkillDef __result)
        {
            if (__result == null && skills.TryGetValue(type, out Skill skill)) __result = skill.skillDef;
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    private static class Patch_Skills_RaiseSkill
    {
        private static void Prefix(Skills.SkillType skillType, ref float factor)
        {
            if (skills.TryGetValue(skillType, out Skill skill)) factor *= skill.SkillGainFactor;
        }
    }

    /// <summary>
    /// The prefix keeps the levels of the mod's skills, so the postfix can put the mod's own loss in
    /// place of the game's.
    /// </summary>
    [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
    private static class Patch_Skills_OnDeath
    {
        private static void Prefix(Skills __instance, out Dictionary<Skills.Skill, float> __state) =>
            __state = __instance.m_skillData.Values.Where(s => skills.ContainsKey(s.m_info.m_skill)).ToDictionary(s => s, s => s.m_level);

        private static void Postfix(Dictionary<Skills.Skill, float> __state)
        {
            foreach (KeyValuePair<Skills.Skill, float> level in __state)
                level.Key.m_level = level.Value - level.Value * skills[level.Key.m_info.m_skill].SkillLoss / 100f;
        }
    }
}

[PublicAPI]
public class LocalizeKey
{
    private readonly string key;

    public LocalizeKey(string key) => this.key = key;

    public void English(string text) => Localization.instance.AddWord(key, text);
}

[PublicAPI]
public static class SkillExtensions
{
    public static float GetSkillFactor(this Character character, string name) => character.GetSkillFactor(Skill.fromName(name));

    public static void RaiseSkill(this Character character, string name, float value = 1f) => character.RaiseSkill(Skill.fromName(name), value);
}
