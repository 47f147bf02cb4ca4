/*
 * Patches Character so that melee and unarmed hits by a player raise Agility, jumps get an Agility
 * bonus, and constants in ground-contact handling follow the fall damage setting. The jump prefix
 * rebuilds the jump velocity from the Jump skill factor and the character's own Agility factor,
 * scaled by Plugin._jumpForceFactor. If every precondition passes, it then still lets the game's
 * Jump run. The two weapon checks read the current weapon's animation state and are used only by
 * the damage prefix. The transpiler runs once, when the patch is applied, so it reads
 * _enableFallDamage only at that moment.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using SkillManager;
using UnityEngine;

namespace Agility.Patches
{
    [HarmonyPatch]
    public static class CharacterPatch
    {
        /// <summary>
        /// Runs before the damage is applied. When the attacker is a player holding a weapon with a
        /// melee or unarmed animation state, Agility rises by 0.15. The null-weapon test comes
        /// first because both state checks dereference GetCurrentWeapon().
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        [HarmonyPrefix]
        public static void RpcDamage_Prefix(Character __instance, HitData hit)
        {
            if (hit.GetAttacker() is not Player player || player.GetCurrentWeapon() == null ||
                (!IsMeleeAttack(player) && !IsUnArmed(player))) return;
            player.RaiseSkill(Skill.fromName("Agility"), 0.15f);
        }

        /// <summary>
        /// Returning false cancels the jump entirely. Returning true lets the game's own Jump run
        /// after the velocity set here.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
        [HarmonyPrefix]
        public static bool Jump_Prefix(Character __instance, bool force = false)
        {
            if (!__instance.IsOnGround() || __instance.IsDead() || (!force && __instance.InAttack()) ||
                __instance.IsEncumbered() || __instance.InDodge() || __instance.IsKnockedBack() ||
                __instance.IsStaggering() || __instance == null)
            {
                return false;
            }

            // A tired jump still happens, but it is scaled by
            // m_jumpForceTiredFactor and the Jump skill is not raised.
            bool tired = false;
            if (!__instance.HaveStamina(__instance.m_jumpStaminaUsage))
            {
                if (__instance.IsPlayer())
                {
                    Hud.instance.StaminaBarEmptyFlash();
                }

                tired = true;
            }

            // A character whose status effects bring its speed to zero or below also jumps as if
            // tired.
            float speed = __instance.m_speed;
            __instance.m_seman.ApplyStatusEffectSpeedMods(ref speed);
            if (speed <= 0f)
            {
                tired = true;
            }

            float jumpSkillFactor = 0f;
            Skills skills = __instance.GetSkills();
            if (skills != null)
            {
                // With no Skills object the Jump factor stays 0, so jumpFactor above 1 comes from
                // the Agility term alone.
                jumpSkillFactor = skills.GetSkillFactor(Skills.SkillType.Jump);
                if (!tired)
                {
                    __instance.RaiseSkill(Skills.SkillType.Jump);
                }
            }

            Vector3 velocity = __instance.m_body.velocity;
            Vector3 jumpDirection = (__instance.m_lastGroundNormal + Vector3.up).normalized;
            // The factor is read from the jumping character itself; one with no Agility gets the fallback.
            float agilityFactor = __instance.GetSkillFactor("Agility");
            // Jump factor 0.5, config 1 and Agility 0.2 give jumpFactor = 1 + 0.2 + 0.2 = 1.4. At
            // Agility 0 the 0.1 fallback is used: 1 + 0.2 + 0.1 = 1.3.
            float jumpFactor = 1f + jumpSkillFactor * 0.4f + Plugin._jumpForceFactor.Value * ((agilityFactor <= 0f) ? 0.1f : agilityFactor);
            float jumpForce = __instance.m_jumpForce * jumpFactor;
            // Only the shortfall along the jump direction is added, so speed already in that
            // direction is not stacked. With jumpForce 8 and speedAlongJump 3, 5 is added.
            float speedAlongJump = Vector3.Dot(jumpDirection, velocity);
            if (speedAlongJump < jumpForce)
            {
                velocity += jumpDirection * (jumpForce - speedAlongJump);
            }

            // Players push forward along their movement direction and other characters along their
            // facing. Both scale that push by the same jumpFactor as the upward push.
            if (__instance.IsPlayer())
            {
                velocity += __instance.m_moveDir * __instance.m_jumpForceForward * jumpFactor;
            }
            else
            {
                velocity += __instance.transform.forward * __instance.m_jumpForceForward * jumpFactor;
            }

            // Tiredness scales the whole velocity, including speed the body already had, not just
            // the added jump.
            if (tired)
            {
                velocity *= __instance.m_jumpForceTiredFactor;
            }

            __instance.m_seman.ApplyStatusEffectJumpMods(ref velocity);
            // The jump is applied only if the status-effect mods leave some component positive. If
            // every component is zero or below, the body, animation and effects are left
            // untouched.
            if (velocity.x > 0f || velocity.y > 0f || velocity.z > 0f)
            {
                __instance.m_body.WakeUp();
                __instance.m_body.velocity = velocity;
                __instance.ResetGroundContact();
                __instance.m_lastGroundTouch = 1f;
                __instance.m_jumpTimer = 0f;
                __instance.m_zanim.SetTrigger("jump");
                __instance.AddNoise(30f);
                Transform transform = __instance.transform;
                __instance.m_jumpEffects.Create(transform.position, transform.rotation, transform, 1f);
                __instance.ResetCloth();
                __instance.OnJump();
                __instance.SetCrouch(false);
                __instance.UpdateBodyFriction();
            }
            
            return true;
        }
        /// <summary>
        /// Melee means one of six animation states: OneHanded, TwoHandedClub, Atgeir, TwoHandedAxe,
        /// Knives or Greatsword. The caller must make sure a current weapon exists.
        /// </summary>
        private static bool IsMeleeAttack(Player player) =>
            player.GetCurrentWeapon().m_shared.m_animationState is ItemDrop.ItemData.AnimationState.OneHanded
                or ItemDrop.ItemData.AnimationState.TwoHandedClub ||
            player.GetCurrentWeapon().m_shared.m_animationState is ItemDrop.ItemData.AnimationState.Atgeir
                or ItemDrop.ItemData.AnimationState.TwoHandedAxe or ItemDrop.ItemData.AnimationState.Knives
                or ItemDrop.ItemData.AnimationState.Greatsword;
        private static bool IsUnArmed(Player player) =>
            player.GetCurrentWeapon().m_shared.m_animationState is ItemDrop.ItemData.AnimationState.Unarmed;

        /// <summary>
        /// Rewrites float constants in Character.UpdateGroundContact. Every ldc.r4 that loads
        /// exactly 4, 16 or 100 is matched, wherever it appears in the method. With fall damage on,
        /// each keeps its value; with it off, they become 99, 9999 and 999.
        /// </summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundContact))]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction code in instructions)
            {
                if (code.opcode == OpCodes.Ldc_R4)
                {
                    float val = (float)code.operand;
                    switch (val)
                    {
                        case 4f: code.operand = Plugin._enableFallDamage.Value == Utils.Toggle.On ? 4f : 99f; break;
                        case 16f: code.operand = Plugin._enableFallDamage.Value == Utils.Toggle.On ? 16f : 9999f; break;
                        case 100f:
                            // Here val is always 100, so (100 - 4) / 16 = 6 clamps to 1 and
                            // fallDamage is 100, which leaves the constant unchanged.
                            float fallDamage = Mathf.Clamp01((val - 4f) / 16f) * 100f;
                            code.operand = Plugin._enableFallDamage.Value == Utils.Toggle.On ? fallDamage : 999f;
                            break;
                    }
                }
                // Every instruction is yielded, changed or not, so the method's instruction
                // sequence keeps its length and order.
                yield return code;
            }
            
            
        }
    }
}
