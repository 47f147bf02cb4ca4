/*
 * Speeds up the local player's attack animations in proportion to its Agility skill factor and
 * Plugin._attackSpeedFactor. Two field references reach a Humanoid's private current attack and
 * that attack's animation component. After each parameter sync, the postfix acts only when the
 * synced component belongs to the local player's current attack and the player is attacking. It
 * then adds a bonus to the animator speed, with a multiplier chosen by the weapon's skill type and
 * by whether the attack's animation matches the weapon's primary or secondary attack.
 */
using HarmonyLib;
using SkillManager;
using UnityEngine;

namespace Agility.Patches;
[HarmonyPatch]
public static class ZSyncAnimationPatch
{
    /// <summary>
    /// These references are bound to private fields by name once, so each read avoids a reflection
    /// lookup.
    /// </summary>
    static AccessTools.FieldRef<Humanoid, Attack> _currentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    static AccessTools.FieldRef<Attack, ZSyncAnimation> _zanim =  AccessTools.FieldRefAccess<Attack, ZSyncAnimation>("m_zanim");
        
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZSyncAnimation), "SyncParameters")]
    public static void SyncParameters_Postfix(ZSyncAnimation __instance, Animator ___m_animator, ZNetView ___m_nview)
    {
        // Comparing the attack's animation component with __instance limits the boost to the local
        // player's own animator; syncs for other characters return here.
        if (Player.m_localPlayer == null || _currentAttack(Player.m_localPlayer) == null ||
            _zanim(_currentAttack(Player.m_localPlayer)) != __instance) return;
        if (!Player.m_localPlayer.InAttack()) return;
        float agilityFactor = Player.m_localPlayer.GetSkillFactor("Agility");
        ItemDrop.ItemData weapon = Player.m_localPlayer.GetCurrentWeapon();
        // Skill types without a case leave the speed unchanged.
        switch (weapon.m_shared.m_skillType)
        {
            case Skills.SkillType.Swords:
                // Two-handed swords first set the speed to a base above 1 and then take the
                // primary bonus on top. With an attack factor of 1 and Agility 0.5 the base is
                // 1.15, and the primary attack's +0.15 makes 1.3.
                if(weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) ___m_animator.speed = 1f + Plugin._attackSpeedFactor.Value * agilityFactor * 0.3f;
                // Attacks are told apart by animation name; an attack that matches neither the
                // primary nor the secondary animation gets no bonus here.
                if (_currentAttack(Player.m_localPlayer).m_attackAnimation == weapon.m_shared.m_attack.m_attackAnimation)
                {
                    ___m_animator.speed += Plugin._attackSpeedFactor.Value * agilityFactor * 0.3f;
                }else if (_currentAttack(Player.m_localPlayer).m_attackAnimation == weapon.m_shared.m_secondaryAttack.m_attackAnimation)
                {
                    // In every case with two branches the secondary multiplier is far below the
                    // primary one, for example 0.05 here against 0.3.
                    ___m_animator.speed += Plugin._attackSpeedFactor.Value * agilityFactor * 0.05f;
                }
                break;
            case Skills.SkillType.Knives:
                if(_currentAttack(Player.m_localPlayer).m_attackAnimation == weapon.m_shared.m_attack.m_attackAnimation)
                {
                    // Knives use 0.2 for the primary attack, so an attack factor of 1 and Agility
                    // 1 add 0.2 to the speed.
                    ___m_animator.speed += Plugin._attackSpeedFactor.Value * agilityFactor * 0.2f;
                }else if (_currentAttack(Player.m_localPlayer).m_attackAnimation == weapon.m_shared.m_secondaryAttack.m_attackAnimation)
                {
                    ___m_animator.speed += Plugin._attackSpeedFactor.Value * agilityFactor * 0.04f;
                }
                break;
            case Skills.SkillType.Unarmed:
                if(_currentAttack(Player.m_localPlayer).m_attackAnimation == weapon.m_shared.m_attack.m_attackAnimation)
                {
                    ___m_animator.speed += Plugin._attackSpeedFactor.Value * agilityFactor * 0.3f;
                }else if (_currentAttack(Player.m_localPlayer).m_attackAnimation == weapon.m_shared.m_secondaryAttack.m_attackAnimation)
                {
                    ___m_animator.speed += Plugin._attackSpeedFactor.Value * agilityFactor * 0.04f;
                }
                break;
            case Skills.SkillType.Clubs:
                if(_currentAttack(Player.m_localPlayer).m_attackAnimation == weapon.m_shared.m_attack.m_attackAnimation)
                {
                    ___m_animator.speed += Plugin._attackSpeedFactor.Value * agilityFactor * 0.3f;
                }else if (_currentAttack(Player.m_localPlayer).m_attackAnimation == weapon.m_shared.m_secondaryAttack.m_attackAnimation)
                {
                    ___m_animator.speed += Plugin._attackSpeedFactor.Value * agilityFactor * 0.07f;
                }
                break;
            case Skills.SkillType.Axes:
                if(_currentAttack(Player.m_localPlayer).m_attackAnimation == weapon.m_shared.m_attack.m_attackAnimation)
                {
                    ___m_animator.speed += Plugin._attackSpeedFactor.Value * agilityFactor * 0.3f;
                }else if (_currentAttack(Player.m_localPlayer).m_attackAnimation == weapon.m_shared.m_secondaryAttack.m_attackAnimation)
                {
                    ___m_animator.speed += Plugin._attackSpeedFactor.Value * agilityFactor * 0.05f;
                }
                break;
            case Skills.SkillType.Polearms:
                if(_currentAttack(Player.m_localPlayer).m_attackAnimation == weapon.m_shared.m_attack.m_attackAnimation)
                {
                    // Polearms and spears share the same pair of multipliers, 0.15 and 0.06.
                    ___m_animator.speed += Plugin._attackSpeedFactor.Value * agilityFactor * 0.15f;
                }else if (_currentAttack(Player.m_localPlayer).m_attackAnimation == weapon.m_shared.m_secondaryAttack.m_attackAnimation)
                {
                    ___m_animator.speed += Plugin._attackSpeedFactor.Value * agilityFactor * 0.06f;
                }
                break;
            case Skills.SkillType.Spears:
                if(_currentAttack(Player.m_localPlayer).m_attackAnimation == weapon.m_shared.m_attack.m_attackAnimation)
                {
                    ___m_animator.speed += Plugin._attackSpeedFactor.Value * agilityFactor * 0.15f;
                }else if (_currentAttack(Player.m_localPlayer).m_attackAnimation == weapon.m_shared.m_secondaryAttack.m_attackAnimation)
                {
                    ___m_animator.speed += Plugin._attackSpeedFactor.Value * agilityFactor * 0.06f;
                }
                break;
            case Skills.SkillType.Pickaxes:
                // Pickaxes get the 0.3 bonus for any attack, without checking which animation is
                // playing.
                ___m_animator.speed += Plugin._attackSpeedFactor.Value * agilityFactor * 0.3f;
                break;
        }
    }
}
