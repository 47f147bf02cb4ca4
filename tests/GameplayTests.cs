using Agility.Utils;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using AnimationState = ItemDrop.ItemData.AnimationState;

namespace Tests;

public class GameplayTests
{
    /// <summary>
    /// Agility is not a member of Skills.SkillType, so its type is looked up by name.
    /// </summary>
    private static readonly Skills.SkillType agilityType = Skill.fromName("Agility");

    [Fact]
    public void Agility_HasItsNameDescriptionAndIcon_GainFactorScalesIt_AndDeathTakesItsOwnLoss()
    {
        Player player = Game.NewPlayer();
        Skills.Skill agility = Game.AgilitySkill(player);
        // The shown name is found under the key "$skill_" plus the lower-cased skill type, so this
        // passes only if the plug-in added a translation for that key.
        Assert.Equal("Agility", Localization.instance.Localize("$skill_" + agility.m_info.m_skill.ToString().ToLower()));
        Assert.Equal("Makes your character very agile.", Localization.instance.Localize(agility.m_info.m_description));
        // The stub's LoadImage reads the width from the PNG header, so 32 shows that the plug-in's
        // icon image was read.
        Assert.Equal(32, agility.m_info.m_icon.texture.width);

        ConfigEntry<float> gain = Game.Field<ConfigEntry<float>>("_expGainFactor");
        ConfigEntry<int> loss = Game.Field<ConfigEntry<int>>("_expLoss");
        try
        {
            gain.Value = 2f;
            loss.Value = 50;
            // With gain factor 2, a raise of 0.15 adds 0.15 * 2 = 0.3.
            player.RaiseSkill(agilityType, 0.15f);
            Assert.Equal(0.3f, agility.m_accumulator, 4);

            agility.m_level = 10f;
            Skills.Skill run = player.GetSkills().GetSkill(Skills.SkillType.Run);
            run.m_level = 10f;
            // Agility drops by its own 50% (10 to 5) while Run drops to 7.5, so the Agility
            // setting leaves the game's own loss for other skills unchanged.
            player.GetSkills().OnDeath();
            Assert.Equal(5f, agility.m_level);
            Assert.Equal(7.5f, run.m_level);
        }
        finally
        {
            // These are the defaults; the next test sees the same config entries.
            gain.Value = 1f;
            loss.Value = 0;
        }
    }

    [Fact]
    public void RaisingJumpRunOrSwim_RaisesAgility_OtherSkillsDoNot()
    {
        Player player = Game.NewPlayer();
        // Jump, Run and Swim each add 0.15 to Agility (3 * 0.15 = 0.45); Swords adds nothing.
        foreach (Skills.SkillType skill in new[] { Skills.SkillType.Jump, Skills.SkillType.Run, Skills.SkillType.Swim, Skills.SkillType.Swords })
            player.RaiseSkill(skill);
        Assert.Equal(0.45f, Game.AgilitySkill(player).m_accumulator, 4);
    }

    [Fact]
    public void MeleeAndUnarmedHits_RaiseAgility_ABowHitDoesNot()
    {
        Player player = Game.NewPlayer();
        foreach (AnimationState state in new[] { AnimationState.OneHanded, AnimationState.Unarmed, AnimationState.Bow })
        {
            // The animation state of the right-hand item decides whether the hit counts.
            player.m_rightItem = new ItemDrop.ItemData { m_shared = { m_animationState = state } };
            // The player is the attacker on some other character; OneHanded and Unarmed add 0.15
            // each and Bow adds nothing, so the total is 0.3.
            new Character().RPC_Damage(0L, new HitData { m_attacker = player });
        }
        Assert.Equal(0.3f, Game.AgilitySkill(player).m_accumulator, 4);
    }

    [Fact]
    public void Jump_GrowsWithAgilityAndJumpForceFactor_AndNeedsGround()
    {
        Player player = Game.NewPlayer(50f);
        player.Jump();
        // 1 + Jump skill 0 * 0.4 + JumpForce Factor 1.4 * Agility 0.5
        Assert.Equal(player.m_jumpForce * 1.7f, player.m_body.velocity.y, 4);

        // The velocity is reset so that only the second jump is measured, and it must stay 0
        // because that jump needs ground.
        player.m_body.velocity = Vector3.zero;
        player.Jump();
        Assert.Equal(0f, player.m_body.velocity.y);

        // Another character jumps on its own Agility (0, so the 0.1 fallback), with or without a local player.
        foreach (Player local in new[] { null, player })
        {
            Player other = new();
            other.Awake();
            Player.m_localPlayer = local;
            other.Jump();
            Assert.Equal(other.m_jumpForce * 1.14f, other.m_body.velocity.y, 4);
        }
    }

    [Fact]
    public void JogAndRunSpeed_GrowByTheirFactorsTimesAgility()
    {
        Player player = Game.NewPlayer(40f);
        // Agility 40 counts as 0.4, so jog gives 1 + 1 * 0.4 = 1.4 and run gives 1 + 1.5 * 0.4 =
        // 1.6.
        Assert.Equal(1f + 1f * 0.4f, player.GetJogSpeedFactor(), 4);
        Assert.Equal(1f + 1.5f * 0.4f, player.GetRunSpeedFactor(), 4);
    }

    [Fact]
    public void LocalPlayersAttack_SpeedsUpItsAnimator_PrimaryMoreThanSecondary()
    {
        Player player = Game.NewPlayer(50f);
        // The primary and secondary attacks have different animation names, so the name of the
        // current attack tells which one is playing.
        player.m_rightItem = new ItemDrop.ItemData
            { m_shared = { m_skillType = Skills.SkillType.Knives, m_attack = { m_attackAnimation = "stab" }, m_secondaryAttack = { m_attackAnimation = "slash" } } };
        player.m_currentAttack = new Attack { m_attackAnimation = "stab", m_zanim = player.m_zanim };
        player.m_zanim.SyncParameters();
        // The primary stab gives 1 + 0.8 * 0.5 * 0.2 = 1.08.
        Assert.Equal(1f + 0.8f * 0.5f * 0.2f, player.m_zanim.m_animator.speed, 4);

        // Reset to 1 so that the secondary result, 1.008, is not measured on top of the primary
        // one.
        player.m_zanim.m_animator.speed = 1f;
        player.m_currentAttack.m_attackAnimation = "slash";
        player.m_zanim.SyncParameters();
        Assert.Equal(1f + 0.8f * 0.5f * 0.04f, player.m_zanim.m_animator.speed, 4);

        // An animation sync that belongs to no local attacker keeps speed 1.
        ZSyncAnimation other = new();
        other.SyncParameters();
        Assert.Equal(1f, other.m_animator.speed);
    }

    [Fact]
    public void WithFallDamageOff_AFallOf30MetersDealsNoDamage()
    {
        Character character = new() { m_maxAirAltitude = 30f };
        character.UpdateGroundContact(0.02f);
        // With fall damage turned off, landing after 30 m of height leaves health at 100.
        Assert.Equal(100f, character.m_health);
    }

    [Fact]
    public void AgilityGains_ShowLevelAndProgress_WhileDisplayIsOnAndBelowLevel100()
    {
        Player player = Game.NewPlayer();
        player.RaiseSkill(agilityType, 0.15f);
        // Level 0, 0.15 of the 1 needed for the next level, so 15%, shown with the skill's icon.
        Assert.Equal(("Level 0 Agility [0.15/1] (15%)", Game.AgilitySkill(player).m_info.m_icon), MessageHud.instance.m_lastMessage);

        // Cleared so that a message from either of the next raises would show.
        MessageHud.instance.m_lastMessage = default;
        // At level 100 a raise shows nothing; the level is set back before the next raise.
        Game.AgilitySkill(player).m_level = 100f;
        player.RaiseSkill(agilityType, 0.15f);
        Game.AgilitySkill(player).m_level = 0f;
        try
        {
            Agility.Plugin._displayExpGain.Value = Toggle.Off;
            player.RaiseSkill(agilityType, 0.15f);
        }
        finally
        {
            Agility.Plugin._displayExpGain.Value = Toggle.On;
        }
        // Neither the level 100 raise nor the raise with display off left a message.
        Assert.Null(MessageHud.instance.m_lastMessage.text);
    }

    [Fact]
    public void IncreaseSkillRpc_RaisesAgilityByItsFactor_AndTheLocalPlayerPublishesItsFactor()
    {
        Player player = Game.NewPlayer(20f);
        // The RPC adds its argument, 2, to the accumulator at gain factor 1.
        player.m_nview.InvokeRPC("Agility IncreaseSkill", 2);
        Assert.Equal(2f, Game.AgilitySkill(player).m_accumulator, 4);

        // The local player's update writes its factor to its ZDO: Agility 20 / 100 = 0.2.
        player.Update();
        Assert.Equal(0.2f, player.m_nview.GetZDO().GetFloat("Agility Skill Factor"), 4);

        Player other = new();
        other.Awake();
        other.Update();
        // The local player is still the first one, so this player writes nothing and the default
        // -1 comes back.
        Assert.Equal(-1f, other.m_nview.GetZDO().GetFloat("Agility Skill Factor", -1f));
    }
}
