/*
 * Checks single rules directly: which attacks each dragon uses, the unlock order, breath cone
 * hits, target choice, the damage multiplier, stored values and their fallbacks, look comparison,
 * console errors, refusals to transform or fly, stamina limits, building damage, meteors and
 * switching. Most tests build a Game and drive it with script lines, like the job tests, but also
 * call the static helpers with chosen inputs.
 */
using System;
using System.Globalization;
using System.Threading;
using UnityEngine;
using Xunit;

namespace DragonBorn.Tests
{
    // The rules, branches and error paths the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void Creatures_PickEachAttackByTheItemNameHints()
        {
            using var g = new Game();
            // Each dragon's attacks are picked by hints in creature item names. The Drake uses the
            // hatchling spit for both primary and breath and has no meteor, while the Fader's
            // primary is a melee claw.
            CreatureInfo drake = Creatures.Get(DragonId.Drake), moder = Creatures.Get(DragonId.Moder), fader = Creatures.Get(DragonId.Fader);
            Assert.Equal("hatchling_spit", drake.Primary.ItemName);
            Assert.True(drake.Primary.IsProjectile);
            Assert.Equal("hatchling_spit", drake.Breath.ItemName);
            Assert.Equal("hatchling_taunt", drake.Roar.ItemName);
            Assert.Null(drake.Meteor);
            Assert.Equal("dragon_spit_shotgun", moder.Primary.ItemName);
            Assert.Equal("dragon_coldbreath", moder.Breath.ItemName);
            Assert.Equal("fader_claw", fader.Primary.ItemName);
            Assert.False(fader.Primary.IsProjectile);
            Assert.Equal("fader_flamebreath", fader.Breath.ItemName);
            Assert.Equal("fader_roar", fader.Roar.ItemName);
            Assert.Equal("fader_meteor", fader.Meteor.ItemName);
        }

        [Fact]
        public void Dragons_NextUnlockedSkipsLockedDragonsAndWrapsAround()
        {
            using var g = new Game();
            // With only the Drake unlocked, both Drake and None lead back to the Drake.
            Assert.Equal(DragonId.Drake, Dragons.NextUnlocked(DragonId.Drake));
            Assert.Equal(DragonId.Drake, Dragons.NextUnlocked(DragonId.None));
            // With the Fader unlocked but not the Moder, the next step skips the Moder, and the
            // Fader wraps back to the Drake.
            g.Run("globalkey defeated_fader");
            Assert.Equal(DragonId.Fader, Dragons.NextUnlocked(DragonId.Drake));
            Assert.Equal(DragonId.Drake, Dragons.NextUnlocked(DragonId.Fader));
            // Once the Moder is unlocked as well, it comes straight after the Drake.
            g.Run("globalkey defeated_gdking");
            Assert.Equal(DragonId.Moder, Dragons.NextUnlocked(DragonId.Drake));
        }

        [Fact]
        public void Breath_HurtsOnlyInsideTheConeWithinRangeAndInSight()
        {
            using var g = new Game();
            // Five dummies test each limit: one 4 m ahead, one behind, one beyond range at 11 m,
            // one off to the side at 45 degrees, and one behind the wall spawned at 5.5 m.
            Character front = g.Dummy(0f, 4f), behind = g.Dummy(0f, -3f), beyond = g.Dummy(0f, 11f), aside = g.Dummy(4f, 4f), hidden = g.Dummy(0f, 7f);
            g.World.Spawn("woodwall", 0f, 5.5f);
            // A single quarter-second tick from head height facing forward returns the damage
            // dealt: 18 × 0.25 = 4.5, landing only on the front dummy.
            float dealt = Combat.BreathTick(g.Player, Dragons.Get(DragonId.Drake), g.Player.transform.position + Vector3.up * 1.2f, Vector3.forward, 0.25f);
            Assert.Equal(18f * 0.25f, dealt, 3);
            Assert.Equal(1000f - dealt, front.GetHealth(), 3);
            foreach (Character missed in new[] { behind, beyond, aside, hidden }) Assert.Equal(1000f, missed.GetHealth());
        }

        [Fact]
        public void Targets_AreLivingEnemiesOrPvpPlayersButNotKinOrTamedCreatures()
        {
            using (var g = new Game())
            {
                Player p = g.Player;
                Character grey = g.Spawn("Greydwarf", 3f, 0f), tamed = g.Spawn("Greydwarf", -3f, 0f), hatchling = g.Spawn("Hatchling", 0f, 3f);
                Player other = g.World.Spawn("Player", 0f, -3f).GetComponent<Player>();
                // A tamed greydwarf, the player itself and a non-PvP player are all rejected.
                tamed.m_tamed = true;
                Assert.True(Combat.IsValidTarget(p, grey));
                Assert.False(Combat.IsValidTarget(p, tamed));
                Assert.False(Combat.IsValidTarget(p, p));
                Assert.False(Combat.IsValidTarget(p, other));
                // Another player becomes a target only when both players have PvP on.
                other.m_pvp = p.m_pvp = true;
                Assert.True(Combat.IsValidTarget(p, other));
                // A hatchling is a valid target for a viking, but not once the player is a dragon.
                Assert.True(Combat.IsValidTarget(p, hatchling));
                g.Run("tap G", "wait 0.1");
                Assert.False(Combat.IsValidTarget(p, hatchling));
                // A dead creature is never a target.
                grey.SetHealth(0f);
                Assert.False(Combat.IsValidTarget(p, grey));
            }
            // With the kin setting off, a hatchling stays hostile to the dragon and remains a
            // valid target.
            using var off = new Game("[2 - Gameplay]\nDrakes are your kin = false\n");
            Character wild = off.Spawn("Hatchling", 0f, 3f);
            off.Run("tap G", "wait 0.1");
            Assert.True(BaseAI.IsEnemy(wild, off.Player));
            Assert.True(Combat.IsValidTarget(off.Player, wild));
        }

        [Fact]
        public void DamageMultiplier_CombinesBossesSettingSkillAndFury()
        {
            using var g = new Game("[3 - Balance]\nDamage multiplier = 0.5\n");
            g.Run("globalkey defeated_eikthyr", "globalkey defeated_gdking");
            // Two bosses give a factor of 2, and the configured 0.5 halves it to 1.
            Assert.Equal(2f * 0.5f, Combat.DamageMultiplier(g.Player), 3);
            g.Run("console devcommands", "console dragonborn skill 100");
            // Skill 100 adds a 1.5 factor (1.5 in total). The roar's fury adds 1.25 (1.875 in
            // total).
            Assert.Equal(2f * 0.5f * 1.5f, Combat.DamageMultiplier(g.Player), 3);
            g.Run("tap G", "wait 0.1", "tap Mouse2");
            Assert.Equal(2f * 0.5f * 1.5f * 1.25f, Combat.DamageMultiplier(g.Player), 3);
        }

        [Fact]
        public void DragonStore_KeepsEachValueInTheInvariantCultureAndFallsBackOnBadData()
        {
            using var g = new Game(welcomed: false);
            Player p = g.Player;
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // A German culture uses a decimal comma, so a round trip here shows values are written
            // and read without the thread's culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // With nothing stored, the active dragon is the Drake.
                Assert.Equal(DragonId.Drake, DragonStore.GetActive(p));
                DragonStore.SetActive(p, DragonId.Fader);
                Assert.Equal(DragonId.Fader, DragonStore.GetActive(p));
                // An out-of-range number and a non-number both fall back to the Drake.
                foreach (string bad in new[] { "7", "x" })
                {
                    p.m_customData["dragonborn_active"] = bad;
                    Assert.Equal(DragonId.Drake, DragonStore.GetActive(p));
                }
                Assert.False(DragonStore.Welcomed(p));
                DragonStore.SetWelcomed(p);
                Assert.True(DragonStore.Welcomed(p));
                // MarkSeen returns true only the first time for a dragon.
                Assert.True(DragonStore.MarkSeen(p, DragonId.Moder));
                Assert.False(DragonStore.MarkSeen(p, DragonId.Moder));
                Assert.True(DragonStore.MarkTutorial(p, DragonId.Moder));
                var look = new DragonLook { Hue = -0.123f, Saturation = 0.456f, Value = -0.3f, Size = 1.15f };
                DragonStore.SetLook(p, DragonId.Moder, look);
                DragonLook back = DragonStore.GetLook(p, DragonId.Moder);
                // The look's four values must come back exactly as written.
                Assert.Equal(new[] { look.Hue, look.Saturation, look.Value, look.Size }, new[] { back.Hue, back.Saturation, back.Value, back.Size });
                // A dragon with no stored look gets size 1.
                Assert.Equal(1f, DragonStore.GetLook(p, DragonId.Drake).Size);
                // One unreadable field makes the whole stored look read as natural.
                p.m_customData["dragonborn_look_Fader"] = "0.1;oops;0;1";
                Assert.True(DragonStore.GetLook(p, DragonId.Fader).IsNatural);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void DragonLook_ComparesColorsWithinATolerance()
        {
            var look = new DragonLook { Hue = 0.1f, Size = 1f };
            // SameColor ignores size and allows a small hue difference: 0.0004 counts as the same,
            // 0.01 does not.
            Assert.True(look.SameColor(new DragonLook { Hue = 0.1004f, Size = 2f }));
            Assert.False(look.SameColor(new DragonLook { Hue = 0.11f, Size = 1f }));
            Assert.False(look.IsNatural);
            Assert.True(DragonLook.Natural.IsNatural);
            // The first preset is the natural look, and no preset changes the size.
            Assert.True(LookPreset.All[0].Look.IsNatural);
            Assert.All(LookPreset.All, preset => Assert.Equal(1f, preset.Look.Size));
        }

        [Fact]
        public void Console_SaysWhatItCannotDo()
        {
            using var g = new Game();
            // Without devcommands, setting the skill is refused.
            g.Run("console dragonborn skill 40");
            Assert.Contains("DragonBorn: setting the skill needs devcommands.", g.Output);
            // A non-number and a missing argument each print the skill usage line, so it appears
            // twice, and the skill stays at 0.
            g.Run("console devcommands", "console dragonborn skill abc", "console dragonborn skill");
            Assert.Equal(2, g.Output.Split("Usage: dragonborn skill <0-100>").Length - 1);
            Assert.Equal(0f, DragonSkill.Level(g.Player));
            // With no local player, the command asks the player to join a world first.
            Player.m_localPlayer = null;
            g.Run("console dragonborn");
            Assert.Contains("DragonBorn: join a world first.", g.Output);
        }

        [Fact]
        public void Skill_RisesWithFlightAndIsAbsentWhenTheSettingIsOff()
        {
            using (var g = new Game())
            {
                // Flying for about 10 s with no fighting leaves the skill accumulator at 0.5.
                g.Run("tap G", "wait 0.5", "tap Space", "wait 0.3", "tap Space", "wait 10.1");
                Assert.True(g.Dragon.IsFlying);
                Assert.Equal(0.5f, g.Player.m_skills.GetSkill(DragonSkill.Type).m_accumulator, 3);
            }
            // With the skill setting off, the console refuses to set it. Breath still hurts, but
            // no skill is gained and the multiplier stays 1.
            using var off = new Game("[2 - Gameplay]\nDragon skill = false\n");
            Character target = off.Dummy(0f, 6f);
            off.Run("console devcommands", "console dragonborn skill 40", "tap G", "wait 0.5", "press Mouse1", "wait 2");
            Assert.Contains("DragonBorn: the Dragon skill is disabled.", off.Output);
            Assert.True(target.GetHealth() < 1000f);
            Assert.DoesNotContain("Skill improved", off.Output);
            Assert.Equal(0f, DragonSkill.Level(off.Player));
            Assert.Equal(1f, Combat.DamageMultiplier(off.Player));
        }

        [Fact]
        public void Transform_IsRefusedWhenSittingTeleportingLockedOrDeadAndDeathTurnsBack()
        {
            using var g = new Game();
            Player p = g.Player;
            // Sitting and teleporting are each refused with the same message, giving two so far.
            p.m_attached = true;
            g.Run("tap G", "wait 0.1");
            p.m_attached = false;
            p.m_teleporting = true;
            g.Run("tap G", "wait 0.1");
            p.m_teleporting = false;
            Assert.Equal(2, g.Output.Split("You cannot transform right now.").Length - 1);
            // A locked dragon selected as active only brings up its unlock hint, and the player
            // stays a viking.
            DragonStore.SetActive(p, DragonId.Moder);
            g.Run("tap G", "wait 0.1");
            Assert.Contains("[TopLeft] Defeat The Elder to unlock", g.Output);
            Assert.Equal(DragonId.None, g.Dragon.Dragon);
            DragonStore.SetActive(p, DragonId.Drake);
            g.Run("tap G", "wait 0.1");
            // Death turns the dragon back. A tap while dead is refused, which makes the third
            // refusal.
            p.SetHealth(0f);
            g.Run("wait 0.1");
            Assert.Equal(DragonId.None, g.Dragon.Dragon);
            g.Run("tap G", "wait 0.1");
            Assert.Equal(3, g.Output.Split("You cannot transform right now.").Length - 1);
        }

        [Fact]
        public void Flight_IsRefusedWhenCarryingOreOrTooHeavyAndGlidesWhenStaminaIsSpent()
        {
            using (var g = new Game("[2 - Gameplay]\nNo flying with ore = true\n"))
            {
                // With the ore setting on, carrying copper ore blocks flight.
                g.Run("spawn CopperOre 0 0", "tap G", "wait 0.5", "tap Space", "wait 0.3", "tap Space", "wait 1");
                Assert.Contains("Metal and ore are too heavy for your wings.", g.Output);
                // Two dragon eggs add enough weight to block flight with their own message.
                g.Run("spawn DragonEgg 0 0", "spawn DragonEgg 0 0", "tap Space", "wait 0.3", "tap Space", "wait 1");
                Assert.Contains("You are too heavy to fly!", g.Output);
                Assert.False(g.Dragon.IsFlying);
            }
            using var tired = new Game();
            // Without the ore setting, ore does not stop flight.
            tired.Run("spawn CopperOre 0 0", "tap G", "wait 0.5", "tap Space", "wait 0.3", "tap Space", "press Space", "wait 0.5");
            Assert.True(tired.Dragon.IsFlying);
            // Spending all stamina mid-flight starts a glide. Over the next 0.5 s the dragon sinks
            // between 1 and 2.5 m instead of falling or holding height.
            tired.Player.UseStamina(tired.Player.GetStamina());
            tired.Run("wait 0.5", "release Space");
            Assert.Contains("Your wings are exhausted - gliding down!", tired.Output);
            float y = tired.Player.transform.position.y;
            tired.Run("wait 0.5");
            Assert.InRange(y - tired.Player.transform.position.y, 1f, 2.5f);
        }

        [Fact]
        public void Breath_StopsWhenStaminaRunsOutAndWaitsForANewPress()
        {
            using var g = new Game();
            g.Run("tap G", "wait 0.5");
            // Leaves little stamina, so the breath starts but stops within a second and flashes
            // the stamina bar.
            g.Player.UseStamina(42f);
            g.Run("press Mouse1", "wait 0.1");
            Assert.True(g.Dragon.IsBreathing);
            g.Run("wait 1");
            Assert.False(g.Dragon.IsBreathing);
            Assert.True(Hud.instance.m_staminaFlashes > 0);
            // Stamina recovers, but the held button alone does not restart the breath; only a
            // release and a new press does.
            g.Run("wait 3");
            Assert.True(g.Player.GetStamina() > 6f);
            Assert.False(g.Dragon.IsBreathing);
            g.Run("release Mouse1", "wait 0.1", "press Mouse1", "wait 0.1");
            Assert.True(g.Dragon.IsBreathing);
        }

        [Fact]
        public void Primary_ModerShootsThreeShardsAndFaderSlamsBuildingsOnlyWhenAllowed()
        {
            using (var g = new Game())
            {
                DragonStore.SetActive(g.Player, DragonId.Moder);
                // The Moder's primary gives three projectiles within 0.35 s.
                g.Run("globalkey defeated_gdking", "tap G", "wait 0.5", "tap Mouse0", "wait 0.35");
                Assert.Equal(3, Game.Find("Hatchling_spit_projectile(Clone)").Length);
            }
            // The Fader's slam is run once with building damage off and once with it on.
            foreach (bool allowed in new[] { false, true })
            {
                using var g = new Game(allowed ? "[2 - Gameplay]\nDragon attacks damage buildings = true\n" : null);
                DragonStore.SetActive(g.Player, DragonId.Fader);
                Character grey = g.Spawn("Greydwarf", -1f, 3f);
                WearNTear wall = g.World.Spawn("woodwall", 1.5f, 3f).GetComponent<WearNTear>();
                g.Run("globalkey defeated_fader", "tap G", "wait 0.5", "tap Mouse0", "wait 1");
                Assert.True(grey.IsDead());
                // With the Fader's boss down, the slam's 60 is scaled by 1.5 to 90, leaving the
                // wall at 10. With the setting off, the wall keeps 100.
                Assert.Equal(allowed ? 100f - 60f * 1.5f : 100f, wall.m_health, 2);
            }
        }

        [Fact]
        public void FaderRoar_DropsMeteorsOnTheNearestEnemiesAfterADelay()
        {
            using var g = new Game();
            DragonStore.SetActive(g.Player, DragonId.Fader);
            Character a = g.Dummy(0f, 8f), b = g.Dummy(-8f, 0f);
            g.Run("globalkey defeated_fader", "tap G", "wait 0.5", "tap Mouse2", "wait 0.3");
            // Roar damage of 2 is scaled by the boss factor of 1.5 and the fury factor of 1.25,
            // giving 3.75.
            float roar = 2f * 1.5f * 1.25f;
            Assert.Equal(1000f - roar, a.GetHealth(), 2);
            g.Run("wait 2.5");
            // After the delay, each dummy must also have taken a meteor of 60 × 1.5 × 1.25 =
            // 112.5.
            foreach (Character c in new[] { a, b }) Assert.True(c.GetHealth() <= 1000f - roar - 60f * 1.5f * 1.25f);
            // The spots that fill the field keep 3.5 m or more from the dragon.
            for (int i = 0; i < 20; i++)
                foreach (Vector3 t in Combat.MeteorTargets(g.Player, 11f, 6))
                    Assert.InRange(new Vector2(t.x, t.z).magnitude, 3.49f, 11.01f);
        }

        [Fact]
        public void Switching_ChoosesTheDragonFromTheMenuOrByHoldingTheKey()
        {
            using var g = new Game();
            // Choosing the Moder from the menu only changes the selection; the player stays a
            // viking.
            g.Run("globalkey defeated_gdking", "tap H", "wait 0.1", "click Dragons", "click Moder", "click Make the Moder your dragon");
            Assert.Contains("Your dragon is now the Moder.", g.Output);
            Assert.Equal(DragonId.Moder, DragonStore.GetActive(g.Player));
            Assert.Equal(DragonId.None, g.Dragon.Dragon);
            // Becoming the Drake from the menu transforms at once and closes the menu.
            g.Run("click Close", "tap G", "wait 0.1", "tap H", "wait 0.1", "click Drake", "click Become the Drake now");
            Assert.Equal(DragonId.Drake, g.Dragon.Dragon);
            Assert.False(DragonMenu.IsOpen);
            // Holding the key while a dragon switches to the Moder and swaps the form's status
            // effect.
            g.Run("press G", "wait 0.5", "release G", "wait 0.1");
            Assert.Equal(DragonId.Moder, g.Dragon.Dragon);
            Assert.Contains(g.Player.GetSEMan().m_statusEffects, s => s.m_name == "Dragon Queen");
            Assert.DoesNotContain(g.Player.GetSEMan().m_statusEffects, s => s.m_name == "Frost Drake");
        }
    }
}
