/*
 * Hooks around the dragon menu and camera, plus the "dragonborn" console command. While
 * DragonMenu.IsOpen, both TakeInput checks return false, the cursor is released after every
 * mouse-capture update, and Menu.Update is skipped so Esc closes the dragon menu instead. For the
 * local dragon, the camera is raised by the dragon's camera height. The command prints status,
 * opens the menu, or sets the Dragon skill when cheats are on.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace DragonBorn
{
    // While the dragon menu is open the player takes no input.
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class Patch_PlayerTakeInput
    {
        /// <summary>
        /// Player and PlayerController each have their own TakeInput, so both are forced to false
        /// while the menu is open.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (DragonMenu.IsOpen)
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class Patch_ControllerTakeInput
    {
        private static void Postfix(ref bool __result)
        {
            if (DragonMenu.IsOpen)
            {
                __result = false;
            }
        }
    }

    // Keep the cursor free after the game's mouse capture update while the menu is open.
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class Patch_MouseCapture
    {
        /// <summary>
        /// Runs after the game has applied its cursor lock, so freeing the cursor here overrides it
        /// for that update.
        /// </summary>
        private static void Postfix()
        {
            if (DragonMenu.IsOpen)
            {
                DragonMenu.FreeCursor();
            }
        }
    }

    // Raise the camera to the dragon's height while transformed.
    [HarmonyPatch(typeof(GameCamera), "GetCameraBaseOffset")]
    internal static class Patch_CameraOffset
    {
        private static void Postfix(Player player, ref Vector3 __result)
        {
            DragonPlayer dp = DragonPlayer.Local;
            if (dp == null || dp.Player != player || dp.Dragon == DragonId.None)
            {
                return;
            }
            // While attached or in bed, the game's camera offset is left unchanged.
            if (player.IsAttached() || player.InBed())
            {
                return;
            }
            DragonDef d = Dragons.Get(dp.Dragon);
            if (d == null)
            {
                return;
            }
            float pivot = dp.CameraPivot;
            // NaN means no pivot is set, so the dragon's camera height is added to the game's
            // offset.
            if (float.IsNaN(pivot))
            {
                __result += Vector3.up * d.CamHeight;
                return;
            }
            // A set pivot height replaces the vertical offset.
            __result = new Vector3(__result.x, pivot + d.CamHeight, __result.z);
        }
    }

    // While the dragon menu is open, Esc closes it instead of reaching the game menu.
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class Patch_MenuUpdate
    {
        /// <summary>
        /// Skips Menu.Update completely while the dragon menu is open, so the game menu cannot
        /// open; Esc only closes the dragon menu.
        /// </summary>
        private static bool Prefix()
        {
            if (!DragonMenu.IsOpen)
            {
                return true;
            }
            if (Util.KeyDown(KeyCode.Escape))
            {
                DragonMenu.Close();
            }
            return false;
        }
    }

    // Register the dragonborn console command.
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class Patch_InitTerminal
    {
        private static void Postfix()
        {
            try
            {
                Commands.Register();
            }
            catch (Exception e)
            {
                Util.LogOnce("commands", e);
            }
        }
    }

    internal static class Commands
    {
        internal static void Register()
        {
            // Skips registration when the command already exists, so repeated InitTerminal calls
            // don't add it twice.
            if (Terminal.commands != null && Terminal.commands.ContainsKey("dragonborn"))
            {
                return;
            }
            new Terminal.ConsoleCommand("dragonborn",
                "[menu|skill <0-100>] - DragonBorn: show your dragon status, open the menu or set the Dragon skill (devcommands)",
                new Terminal.ConsoleEvent(Run));
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            DragonPlayer dp = DragonPlayer.Local;
            if (player == null || dp == null)
            {
                args.Context.AddString("DragonBorn: join a world first.");
                return;
            }
            // The subcommand is matched case-insensitively; when it is missing or not recognized,
            // the status output runs.
            string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            if (sub == "menu")
            {
                DragonMenu.Open();
                return;
            }
            if (sub == "skill")
            {
                if (!Terminal.m_cheat)
                {
                    args.Context.AddString("DragonBorn: setting the skill needs devcommands.");
                    return;
                }
                // Parsing uses the invariant culture, so "42.5" parses the same in every locale.
                // The reply shows the level clamped to 0–100 and rounded, so an input of 150
                // prints 100, and SetLevel returning false means the skill setting is off.
                if (args.Length < 3 || !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float level))
                {
                    args.Context.AddString("Usage: dragonborn skill <0-100>");
                    return;
                }
                args.Context.AddString(DragonSkill.SetLevel(player, level)
                    ? $"DragonBorn: Dragon skill set to {Mathf.Clamp(level, 0f, 100f):0}."
                    : "DragonBorn: the Dragon skill is disabled.");
                return;
            }
            int bosses = Progression.Bosses();
            string current = dp.Dragon == DragonId.None ? "none" : Dragons.Get(dp.Dragon).Name;
            args.Context.AddString("DragonBorn " + DragonBornPlugin.ModVersion + ": current dragon = " + current + ", "
                + $"selected = {DragonStore.GetActive(player)}, Dragon skill = {DragonSkill.Level(player):0}, "
                + $"bosses defeated = {bosses} (dragon power x{Progression.DamageScale(bosses):0.0}).");
            args.Context.AddString("Usage: dragonborn menu | dragonborn skill <0-100>");
        }
    }
}
