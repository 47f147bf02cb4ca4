/*
 * Extends Player so that movement skills feed Agility and Agility speeds up jogging and running.
 * Each player registers an RPC that raises Agility by an integer factor, and the local player
 * copies its Agility skill factor into its networked ZDO every frame.
 */
using Agility.Utils;
using HarmonyLib;
using JetBrains.Annotations;
using SkillManager;
namespace Agility.Patches;
[HarmonyPatch]
public class PlayerPatch
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    static void Awake_Postfix(Player __instance)
    {
        __instance.m_nview.Register<int>("Agility IncreaseSkill", delegate(long _, int factor)
        {
            __instance.RaiseSkill("Agility", factor);
        });
    }
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    static void Update_Postfix(ref Player __instance)
    {
        // Only the local player writes this value, so each player's ZDO carries its own Agility
        // factor.
        if (__instance != Player.m_localPlayer) return;
        __instance.m_nview.GetZDO().Set("Agility Skill Factor", __instance.GetSkillFactor(Skill.fromName("Agility")));
    }
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
    static void RaiseSkill_Postfix(Skills.SkillType skill, ref Player __instance)
    {
        // The nested RaiseSkill call reenters this postfix with the Agility type, which falls to
        // the default arm, so the chain stops after one step.
        bool isMovementSkill = skill switch
        {
            Skills.SkillType.Jump => true,
            Skills.SkillType.Run => true,
            Skills.SkillType.Swim => true,
            
            _ => false,
        };
        if(isMovementSkill) __instance.RaiseSkill(Skill.fromName("Agility"), 0.15f);
    }
    [HarmonyPatch(typeof(Player), nameof(Player.GetJogSpeedFactor))]
    [HarmonyPostfix]
    public static void GetJogSpeedFactor_Postfix(Player __instance, ref float __result)
    {
        if (__instance == null) return;
        // Adds the config value times the Agility factor: a walk factor of 0.5 and Agility 0.4 add
        // 0.2.
        __result += Plugin._walkSpeedFactor.Value * __instance.GetSkillFactor("Agility");
    }
    [HarmonyPatch(typeof(Player), nameof(Player.GetRunSpeedFactor))]
    [HarmonyPostfix]
    public static void GetRunSpeedFactor_Postfix(Player __instance, ref float __result)
    {
        if (__instance == null) return;
        __result += Plugin._runSpeedFactor.Value * __instance.GetSkillFactor("Agility");
    }
}
