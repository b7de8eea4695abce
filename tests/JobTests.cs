/*
 * Each test builds a Game, drives it with script lines such as tap, press, release, wait, click,
 * slide, look, globalkey and console, then checks the printed Output, StandIn.ScreenText, the
 * player's stats and status effects, and the live objects found by name. Several tests rebind keys
 * or change balance through the config text given to Game. The last test runs the example as a
 * separate headless process and reads its console output instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace DragonBorn.Tests
{
    // One test for each job of the plug-in, run through the example as a player runs it.
    public class JobTests
    {
        /// <summary>
        /// Reads a bool parameter, looked up by hash, from the first Animator under the model. The
        /// tests use it to see whether a mirrored model played an act.
        /// </summary>
        private static bool Trigger(GameObject model, string name)
        {
            return model.GetComponentInChildren<Animator>().GetBool(Animator.StringToHash(name));
        }

        [Fact]
        public void Job01_PluginLoadsBindsConfigAndAppliesAllPatches()
        {
            // With no config given, the plug-in writes its defaults to the file. The checked
            // entries are default keys, values and one model section header.
            using var g = new Game();
            Assert.Contains("[Info   :DragonBorn] DragonBorn 1.0.2 loaded - 14 patches applied.", g.Output);
            string cfg = File.ReadAllText(Game.ConfigFile);
            foreach (string entry in new[] { "Transform key = G", "Dragon menu key = H", "Damage multiplier = 1", "Camera shake = true", "[5 - Model - Fader]" })
            {
                Assert.Contains(entry, cfg);
            }
        }

        [Fact]
        public void Job02_SettingsInTheConfigFileChangeKeysBalanceEffectsAndModels()
        {
            // Rebinds transform to J, doubles damage, turns off the transform effect and halves
            // the Drake model. The menu scale of 9 is expected to read back as 2, which is checked
            // later.
            using var g = new Game("[1 - Controls]\nTransform key = J\nMenu scale = 9\n[3 - Balance]\nDamage multiplier = 2\n"
                                   + "[4 - Effects]\nTransformation effect = false\n[5 - Model - Drake]\nModel scale = 0.5\n");
            Character target = g.Dummy(0f, 10f);
            // G is no longer the transform key, so nothing happens until J is tapped.
            g.Run("tap G", "wait 0.5");
            Assert.Equal(DragonId.None, g.Dragon.Dragon);
            g.Run("tap J", "wait 0.5");
            Assert.Equal(DragonId.Drake, g.Dragon.Dragon);
            Assert.Empty(Game.Find("DragonBorn_TransformFx"));
            Assert.Equal(0.5f, Game.Find("DragonBorn_Drake")[0].transform.localScale.x, 3);
            g.Run("tap Mouse0", "wait 1");
            // One spit is expected to deal 22 scaled by the configured multiplier of 2, so health
            // falls from 1000 to 956.
            Assert.Equal(1000f - 2f * 22f, target.GetHealth(), 2);
            Assert.Equal(2f, DragonBornPlugin.MenuScale.Value);
        }

        [Fact]
        public void Job03_TheWelcomeComesAfterThreeSecondsAndOpensTheMenuOnceACharacter()
        {
            Dictionary<string, string> saved;
            using (var g = new Game(welcomed: false))
            {
                // At 2.8 s nothing has appeared; after 0.4 s more (3.2 s in total) the welcome
                // text shows and the menu opens.
                g.Run("wait 2.8");
                Assert.DoesNotContain("Dragon blood stirs", g.Output);
                g.Run("wait 0.4");
                Assert.Contains("[Center] Dragon blood stirs in your veins...", g.Output);
                Assert.Contains("[TopLeft] Press G to become a dragon, H for the dragon menu.", g.Output);
                Assert.True(DragonMenu.IsOpen);
                g.Run("click Close");
                // Clears the captured text, so the check after the next wait sees only new output
                // and proves the welcome does not repeat.
                g.Take();
                g.Run("wait 4");
                Assert.DoesNotContain("Dragon blood stirs", g.Output);
                // Copied before Dispose so the next Game can reuse the same character data,
                // including the mark that the welcome was shown.
                saved = new Dictionary<string, string>(g.Player.m_customData);
            }
            using var again = new Game(welcomed: false);
            // With the mark restored, the fresh world must stay quiet and leave the menu closed.
            foreach (var kv in saved) again.Player.m_customData[kv.Key] = kv.Value;
            again.Run("wait 4");
            Assert.DoesNotContain("Dragon blood stirs", again.Output);
            Assert.False(DragonMenu.IsOpen);
        }

        [Fact]
        public void Job04_TapTheKeyToBecomeTheDragonAndAgainToTurnBack()
        {
            using var g = new Game();
            // At 20 of 25 health the viking is at 80%. The Drake's 50 maximum keeps that share,
            // giving 40, and turning back gives 20 of 25 again.
            g.Player.SetHealth(20f);
            float vikingCamera = GameCamera.instance.transform.position.y;
            g.Run("tap G", "wait 0.1");
            Assert.Contains("[Center] You become a Frost Drake!", g.Output);
            Assert.Contains("[TopLeft] Drake - LMB: Frost spit, hold RMB: Frost breath, MMB: Dragon roar", g.Output);
            Assert.Contains(g.Player.GetSEMan().m_statusEffects, s => s.m_name == "Frost Drake");
            Assert.Equal(50f, g.Player.GetMaxHealth());
            Assert.Equal(40f, g.Player.GetHealth(), 3);
            // The camera pulls back to 6 while in dragon form; it returns to 4 on turning back.
            Assert.Equal(6f, GameCamera.instance.m_distance);
            GameObject model = Game.Find("DragonBorn_Drake").Single();
            Assert.Same(g.Player.transform, model.transform.parent);
            Assert.NotNull(model.transform.Find("Visual(Clone)/Root/Head"));
            // The viking's own renderers are hidden, not removed, while the dragon model is shown.
            Assert.All(g.Player.m_visual.GetComponentsInChildren<Renderer>(), r => Assert.True(r.forceRenderingOff));
            Assert.NotEmpty(Game.Find("DragonBorn_TransformFx"));
            Assert.NotEmpty(Game.Find("sfx_GP_Moder(Clone)"));
            // After 3.1 s the transform effect is gone and the camera height no longer matches the
            // viking's.
            g.Run("wait 3.1");
            Assert.Empty(Game.Find("DragonBorn_TransformFx"));
            Assert.NotEqual(vikingCamera, GameCamera.instance.transform.position.y, 1);
            Assert.Equal(50f, g.Player.GetMaxHealth());
            // The form is an SE_Stats effect named after the dragon. It carries armor 3, a fall
            // damage modifier of -1 and frost immunity.
            var form = (SE_Stats)g.Player.GetSEMan().m_statusEffects.Find(s => s.m_name == "Frost Drake");
            Assert.Equal(3f, form.m_addArmor);
            Assert.Equal(-1f, form.m_fallDamageModifier);
            Assert.Contains(form.m_mods, m => m.m_type == HitData.DamageType.Frost && m.m_modifier == HitData.DamageModifier.Immune);

            g.Run("tap G", "wait 0.1");
            Assert.Contains("[TopLeft] You return to your viking shape.", g.Output);
            Assert.DoesNotContain(g.Player.GetSEMan().m_statusEffects, s => s.m_name == "Frost Drake");
            Assert.Equal(25f, g.Player.GetMaxHealth());
            Assert.Equal(20f, g.Player.GetHealth(), 3);
            Assert.Equal(4f, GameCamera.instance.m_distance);
            Assert.Empty(Game.Find("DragonBorn_Drake"));
            Assert.All(g.Player.m_visual.GetComponentsInChildren<Renderer>(), r => Assert.False(r.forceRenderingOff));
        }

        [Fact]
        public void Job05_HoldTheKeyToSwitchAndBossesUnlockAndStrengthenTheDragons()
        {
            using var g = new Game();
            // Holding G for 0.5 s means switch, not transform. With only the Drake unlocked it
            // prints the unlock hint for the Moder.
            g.Run("press G", "wait 0.5", "release G", "wait 0.1");
            Assert.Contains("No other dragon yet - Moder: Defeat The Elder to unlock.", g.Output);
            // Setting the boss key unlocks the Moder; the wait gives time for the announcement to
            // appear.
            g.Run("globalkey defeated_gdking", "wait 5.5");
            Assert.Contains("[Center] A new dragon awakens in your blood: Moder!", g.Output);
            g.Run("console dragonborn");
            Assert.Contains("bosses defeated = 1 (dragon power x1.5)", g.Output);
            g.Run("press G", "wait 0.5", "release G", "wait 0.1");
            Assert.Contains("Your dragon: Moder - tap G to transform.", g.Output);
            g.Run("tap G", "wait 0.1");
            Assert.Equal(DragonId.Moder, g.Dragon.Dragon);
            // With one boss down, the Moder's 110 bonus health is scaled by 1.25: 25 + 137.5 =
            // 162.5.
            Assert.Equal(25f + 110f * 1.25f, g.Player.GetMaxHealth(), 2);
            // After a second boss, turning back and transforming again re-applies the form. The
            // bonus is then scaled by 1.5: 25 + 165 = 190.
            g.Run("globalkey defeated_eikthyr", "wait 5.5", "tap G", "wait 0.1", "tap G", "wait 0.1");
            Assert.Equal(25f + 110f * 1.5f, g.Player.GetMaxHealth(), 2);
            // The awakening notice and the Moder's attack tips must each appear only once, despite
            // the second boss and the re-transform.
            Assert.Equal(1, g.Output.Split("awakens in your blood: Moder").Length - 1);
            Assert.Equal(1, g.Output.Split("Moder - LMB: Ice barrage").Length - 1);
        }

        [Fact]
        public void Job06_TheDragonsTabListsChoosesAndTransformsWhileGameInputWaits()
        {
            using var g = new Game();
            // H opens the menu and the click picks the Dragons tab. The list shows the Drake as
            // the player's own and the Moder with its lock hint.
            g.Run("tap H", "wait 0.1", "click Dragons");
            Assert.True(DragonMenu.IsOpen);
            Assert.Contains("[Drake - your dragon]", StandIn.ScreenText);
            Assert.Contains("[Moder - Defeat The Elder to unlock]", StandIn.ScreenText);
            Assert.Contains("DRAKE  Frost Drake", StandIn.ScreenText);
            // While the menu is open, the cursor is free and both the player and its controller
            // refuse game input.
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.False(g.Player.TakeInput());
            Assert.False(g.Player.GetComponent<PlayerController>().TakeInput());
            // Holding W moves nothing (z stays 0). Clicking the locked Moder shows its lock text
            // in place of an action button.
            g.Run("press W", "wait 0.5", "release W", "click Moder");
            Assert.Equal(0f, g.Player.transform.position.z, 2);
            Assert.Contains("[Defeat The Elder to unlock]  [Colors]  [Close]", StandIn.ScreenText);
            // Escape closes the dragon menu without opening the game's own menu, and it hides the
            // cursor again.
            g.Run("tap Escape");
            Assert.False(DragonMenu.IsOpen);
            Assert.False(Menu.IsVisible());
            Assert.False(Cursor.visible);
            // Transforming from the menu also closes it.
            g.Run("tap H", "wait 0.1", "click Drake", "click Transform now");
            Assert.False(DragonMenu.IsOpen);
            Assert.Equal(DragonId.Drake, g.Dragon.Dragon);
            g.Run("tap H", "wait 0.1", "click Turn back into a viking");
            Assert.Equal(DragonId.None, g.Dragon.Dragon);
            // Once the menu is closed, W moves the player forward again.
            g.Run("click Close", "press W", "wait 0.5", "release W");
            Assert.False(DragonMenu.IsOpen);
            Assert.True(g.Player.transform.position.z > 1f);
        }

        [Fact]
        public void Job07_AppearanceIsKeptWithTheCharacterShownOnTheModelAndSentToOthers()
        {
            using var g = new Game();
            // Picks the Crimson preset and a size of 1.1. The wait lets the change be stored and
            // shared before the checks.
            g.Run("tap G", "wait 0.1", "tap H", "wait 0.1", "click Dragons", "click Colors", "click Crimson", "slide Size 1.1", "wait 0.6");
            DragonLook look = DragonStore.GetLook(g.Player, DragonId.Drake);
            Assert.Equal(-0.45f, look.Hue, 3);
            Assert.Equal(1.1f, look.Size, 3);
            // The look is kept under a per-dragon key in the character's custom data and also
            // written to the ZDO, where other clients read it.
            Assert.Contains("dragonborn_look_Drake", g.Player.m_customData.Keys);
            ZDO zdo = g.Player.m_nview.GetZDO();
            Assert.Equal(-0.45f, zdo.GetFloat(DragonPlayer.ZHue, 0f), 3);
            Assert.Equal(1.1f, zdo.GetFloat(DragonPlayer.ZSize, 0f), 3);
            GameObject model = Game.Find("DragonBorn_Drake")[0];
            var block = new MaterialPropertyBlock();
            model.GetComponentInChildren<SkinnedMeshRenderer>().GetPropertyBlock(block);
            Assert.Equal(-0.45f, block.GetFloat(Shader.PropertyToID("_Hue")), 3);
            // The Drake model's base scale of 0.75 times the look size of 1.1 gives 0.825.
            Assert.Equal(0.75f * 1.1f, model.transform.localScale.x, 3);

            // Reset brings back the natural look, and the renderer loses its property block
            // entirely.
            g.Run("click Reset", "wait 0.6");
            Assert.True(DragonStore.GetLook(g.Player, DragonId.Drake).IsNatural);
            Assert.False(model.GetComponentInChildren<SkinnedMeshRenderer>().HasPropertyBlock());
            // Back returns to the Dragons tab. The player is still a dragon, so that tab offers
            // turning back.
            g.Run("click Back");
            Assert.Contains("[Turn back into a viking]", StandIn.ScreenText);
        }

        [Fact]
        public void Job08_TheControlsTabShowsTheBoundKeys()
        {
            // Both keys are rebound, and the Controls tab must show the new keys, not the
            // defaults.
            using var g = new Game("[1 - Controls]\nTransform key = J\nDragon menu key = K\n");
            g.Run("tap K", "wait 0.1", "click Controls & tips");
            Assert.Contains("J (tap)  become a dragon / turn back", StandIn.ScreenText);
            Assert.Contains("J (hold)  switch to your next dragon", StandIn.ScreenText);
            Assert.Contains("K  this menu", StandIn.ScreenText);
        }

        [Fact]
        public void Job09_ThePrimaryAttackSpitsFrostForStaminaWithACooldown()
        {
            using var g = new Game();
            Character target = g.Dummy(0f, 10f);
            g.Run("tap G", "wait 0.5", "tap Mouse0");
            // One spit is expected to leave 44 stamina.
            Assert.Equal(44f, g.Player.GetStamina(), 1);
            // This second tap falls inside the cooldown, so only one spit of 22 reaches the
            // target.
            g.Run("tap Mouse0", "wait 1");
            Assert.Equal(1000f - 22f, target.GetHealth(), 2);
        }

        [Fact]
        public void Job10_HeldBreathHurtsInFrontEachQuarterSecondForStamina()
        {
            using var g = new Game();
            Character target = g.Dummy(0f, 6f);
            g.Run("tap G", "wait 0.5", "press Mouse1", "wait 1", "release Mouse1", "wait 0.5");
            // Holding for one second gives four quarter-second ticks of 18 × 0.25 = 4.5, so 18
            // damage in all.
            Assert.Equal(1000f - 4 * 18f * 0.25f, target.GetHealth(), 2);
            Assert.InRange(g.Player.GetStamina(), 39f, 41f);
        }

        [Fact]
        public void Job11_TheRoarStaggersAndHurtsAroundThenGivesFuryAndACooldown()
        {
            using var g = new Game();
            // The near dummy is inside the roar's reach and the far one outside it. The near one's
            // expected loss is 2 × 1.25 = 2.5.
            Character near = g.Dummy(0f, 6f);
            Character far = g.Dummy(0f, 12f);
            g.Run("tap G", "wait 0.5", "tap Mouse2", "wait 0.1");
            Assert.True(near.IsStaggering());
            Assert.Equal(1000f - 2f * 1.25f, near.GetHealth(), 2);
            Assert.False(far.IsStaggering());
            // The multiplier is read while fury is active. After 12.5 s fury has ended, so the
            // ratio of the two values is the fury factor of 1.25.
            float fury = Combat.DamageMultiplier(g.Player);
            Assert.Contains(g.Player.GetSEMan().m_statusEffects, s => s.m_name == "Roar cooldown");
            g.Run("tap Mouse2");
            // A second roar during the cooldown is refused, and the message shows the seconds
            // left.
            Assert.Contains("Your roar is still gathering strength (18 s).", g.Output);
            g.Run("wait 12.5");
            Assert.Equal(1.25f, fury / Combat.DamageMultiplier(g.Player), 3);
        }

        [Fact]
        public void Job12_JumpTwiceToFlyRiseAndLandNearTheGround()
        {
            using var g = new Game();
            // Two jump taps 0.3 s apart start flight.
            g.Run("tap G", "wait 0.5", "tap Space", "wait 0.3", "tap Space");
            Assert.True(g.Dragon.IsFlying);
            // Holding jump climbs, and Shift with W flies forward fast. Both spend stamina.
            g.Run("press Space", "wait 1", "release Space", "press LeftShift", "press W", "wait 1", "release W", "release LeftShift");
            Assert.True(g.Player.transform.position.y > 6f);
            Assert.True(g.Player.transform.position.z > 10f);
            Assert.True(g.Player.GetStamina() < 40f);
            // Holding Control descends. Reaching the ground ends flight at height 0.
            g.Run("press LeftControl", "wait 3", "release LeftControl", "wait 0.2");
            Assert.False(g.Dragon.IsFlying);
            Assert.Equal(0f, g.Player.transform.position.y, 1);
        }

        [Fact]
        public void Job13_TheDiveBombBlastsWhereItLands()
        {
            using var g = new Game();
            Character target = g.Dummy(2.5f, 6f);
            // After climbing, looking 60 degrees down and using the roar key while flying starts a
            // dive that ends with a blast where it lands. The target at (2.5, 6) is expected to
            // lose between 48 and 56.
            g.Run("tap G", "wait 0.5", "tap Space", "wait 0.3", "tap Space", "press Space", "wait 1", "release Space", "look 0 -60", "tap Mouse2", "wait 1.5");
            Assert.False(g.Dragon.IsFlying);
            Assert.Equal(0f, g.Player.transform.position.y, 1);
            Assert.InRange(1000f - target.GetHealth(), 22f + 26f, 22f + 26f + 8f);
        }

        [Fact]
        public void Job14_TheAuraHurtsAroundTheDragonAndDragonBloodIsAlwaysOn()
        {
            using var g = new Game();
            Character near = g.Dummy(0f, 3f);
            // Before any transform, the only status effect after 1.1 s is Dragon blood.
            g.Run("wait 1.1");
            StatusEffect blood = Assert.Single(g.Player.GetSEMan().m_statusEffects);
            Assert.Equal("Dragon blood", blood.m_name);
            g.Run("tap G", "wait 2.2");
            // Over 2.2 s in dragon form the aura ticks twice at 4, so the dummy 3 m away loses 8.
            Assert.Equal(1000f - 2 * 4f, near.GetHealth(), 2);
        }

        [Fact]
        public void Job15_WildHatchlingsAreKinOfADragonPlayer()
        {
            using var g = new Game();
            Character hatchling = g.Spawn("Hatchling", 0f, 3f);
            Character greydwarf = g.Spawn("Greydwarf", 3f, 0f);
            // A wild hatchling is hostile to a viking. Once the player is a dragon, it stops being
            // an enemy.
            Assert.True(BaseAI.IsEnemy(hatchling, g.Player));
            g.Run("tap G", "wait 2.2");
            Assert.False(BaseAI.IsEnemy(hatchling, g.Player));
            Assert.True(BaseAI.IsEnemy(greydwarf, g.Player));
            // The aura hurt the greydwarf, but the hatchling keeps its full 40 health.
            Assert.Equal(40f, hatchling.GetHealth());
            Assert.True(greydwarf.GetHealth() < 40f);
        }

        [Fact]
        public void Job16_TheDragonSkillRisesWithFightingAndMakesTheDragonStronger()
        {
            using var g = new Game();
            // The skill is registered with the player's skills and has a translated display name.
            Assert.Equal("Dragon", Localization.m_instance.m_translations[DragonSkill.LocKey]);
            Assert.True(g.Player.m_skills.IsSkillValid(DragonSkill.Type));
            g.Dummy(0f, 6f);
            // Two seconds of breath on a dummy is enough to raise the skill to level 1.
            g.Run("tap G", "wait 0.5", "press Mouse1", "wait 2", "release Mouse1");
            Assert.Contains("[TopLeft] Skill improved Dragon: 1", g.Output);
            Assert.Equal(1f, DragonSkill.Level(g.Player), 3);
            // Setting the skill needs devcommands. Turning back and transforming again re-applies
            // the form at skill 100.
            g.Run("console devcommands", "console dragonborn skill 100", "tap G", "wait 0.1", "tap G", "wait 0.1");
            // Skill 100 gives a 1.5 damage factor and 25 × 1.5 = 37.5 bonus health (62.5 maximum).
            // The shared size becomes 1.15.
            Assert.Equal(1.5f, Combat.DamageMultiplier(g.Player), 3);
            Assert.Equal(25f + 25f * 1.5f, g.Player.GetMaxHealth(), 2);
            Assert.Equal(1.15f, g.Player.m_nview.GetZDO().GetFloat(DragonPlayer.ZSize, 0f), 3);
        }

        [Fact]
        public void Job17_TheConsoleCommandShowsOpensAndSetsTheSkill()
        {
            using var g = new Game();
            g.Run("console dragonborn");
            // With no console arguments, the command prints the current state and the usage line.
            Assert.Contains("DragonBorn 1.0.2: current dragon = none, selected = Drake, Dragon skill = 0, bosses defeated = 0 (dragon power x1.0).", g.Output);
            Assert.Contains("Usage: dragonborn menu | dragonborn skill <0-100>", g.Output);
            g.Run("console dragonborn menu");
            Assert.True(DragonMenu.IsOpen);
            g.Run("console devcommands", "console dragonborn skill 40");
            Assert.Contains("DragonBorn: Dragon skill set to 40.", g.Output);
            Assert.Equal(40f, DragonSkill.Level(g.Player), 3);
        }

        [Fact]
        public void Job18_OtherPlayersSeeTheDragonFromItsZdoAndItsActsFromTheRpc()
        {
            using var g = new Game();
            // The spawned Player stands in for another client's view. Its dragon copy is the model
            // parented to it, built from the shared ZDO.
            Player peer = g.World.Spawn("Player", -3f, 0f).GetComponent<Player>();
            // The look is set before transforming, so the copy must show hue 0.2 and the 0.75 ×
            // 1.1 scale.
            DragonStore.SetLook(g.Player, DragonId.Drake, new DragonLook { Hue = 0.2f, Saturation = 0f, Value = 0f, Size = 1.1f });
            g.Run("tap G", "wait 0.6");
            GameObject model = Game.Find("DragonBorn_Drake").Single(m => m.transform.parent == peer.transform);
            var block = new MaterialPropertyBlock();
            model.GetComponentInChildren<SkinnedMeshRenderer>().GetPropertyBlock(block);
            Assert.Equal(0.2f, block.GetFloat(Shader.PropertyToID("_Hue")), 3);
            Assert.Equal(0.75f * 1.1f, model.transform.localScale.x, 3);
            Assert.All(peer.m_visual.GetComponentsInChildren<Renderer>(), r => Assert.True(r.forceRenderingOff));

            // The spit reaches the copy through the RPC and sets its spit animation parameter.
            g.Run("tap Mouse0", "wait 0.1");
            Assert.True(Trigger(model, "attack_spit"));
            g.Run("press Mouse1", "wait 0.6");
            // One breath object exists for the local dragon and one for the copy. The same count
            // of two is expected below for the roar and impact effects.
            Assert.Equal(2, Game.Find("DragonBorn_Breath").Length);
            g.Run("release Mouse1", "wait 0.5", "tap Mouse2", "wait 0.1");
            Assert.True(Trigger(model, "taunt"));
            Assert.Equal(2, Game.Find("DragonBorn_RoarFx").Length);

            // Being attached hides the copy and shows the peer's viking renderers. Detaching
            // restores the copy.
            g.Player.m_attached = true;
            g.Run("wait 0.1");
            Assert.False(model.activeSelf);
            Assert.All(peer.m_visual.GetComponentsInChildren<Renderer>(), r => Assert.False(r.forceRenderingOff));
            g.Player.m_attached = false;
            // Taking flight sets the copy's flying parameter.
            g.Run("wait 0.1", "tap Space", "wait 0.3", "tap Space", "wait 0.1");
            Assert.True(model.activeSelf);
            Assert.True(Trigger(model, "flying"));
            // A steep dive lands and makes an impact effect on both sides.
            g.Run("look 0 -80", "tap Mouse2", "wait 1.5");
            Assert.Equal(2, Game.Find("DragonBorn_ImpactFx").Length);
        }

        [Fact]
        public void Job19_ADedicatedServerRunsTheJobsWithoutVisualsMenuOrErrors()
        {
            // The script runs in its own temporary folder, which is the working directory of the
            // new process.
            string dir = Path.Combine(Path.GetTempPath(), "dragonborn-headless-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "script.txt"), "tap G\nwait 1\nspawn Greydwarf 0 5\npress Mouse1\nwait 1\nrelease Mouse1\ntap Mouse2\n"
                + "console dragonborn menu\ntap H\nwait 4\nscreen\nstatus\nquit\n");
            // Starts the example's DLL in a separate dotnet process with --headless and the script
            // file name.
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "DragonBorn.Example.dll") + "\" --headless script.txt")
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using Process p = Process.Start(start);
            // Both streams are read to the end before waiting. The folder is deleted before the
            // checks, so a failing check still leaves it removed.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Directory.Delete(dir, true);
            Assert.Contains("DragonBorn 1.0.2 loaded - 14 patches applied.", output);
            Assert.Contains("[Center] You become a Frost Drake!", output);
            // Headless, the screen shows nothing and the model stays a viking, while the form and
            // the roar cooldown still apply.
            Assert.Contains("(nothing on screen)", output);
            Assert.Contains("form: Drake", output);
            Assert.Contains("model: viking", output);
            Assert.Contains("Roar cooldown", output);
            // The greydwarf must not be at full health, which shows the breath hurt it without
            // visuals.
            Assert.DoesNotContain("Greydwarf at 5.0 m: health 40/40", output);
            Assert.DoesNotContain("Exception", output);
            Assert.DoesNotContain("[Error", output);
        }
    }
}
