/*
 * Finds transformation sounds among the start effects of status effects looked up in ObjectDB,
 * caching each lookup by name. Power tries the form's own PowerEffects names first, then a fixed
 * list of names, then the local player's adrenaline and level-up effects, and takes the first list
 * that Fx.HasEffects accepts. Each chosen source is logged once per form name.
 */
using System;
using System.Collections.Generic;

namespace DragonBorn
{
    // Valheim's own boss power-up sounds, taken from the global power status
    // effects (activation == power-up for Eikthyr, Moder, Yagluth...).
    // Everything resolved at runtime, with fallbacks.
    internal static class GameSounds
    {
        /// <summary>
        /// Fallback names, tried in this order once none of the form's own names yields effects.
        /// </summary>
        private static readonly string[] s_allPowers =
            { "GP_Moder", "GP_Fader", "GP_Eikthyr", "GP_TheElder", "GP_Bonemass",
              "GP_Yagluth", "GP_Queen" };
        /// <summary>
        /// Also caches null for a name whose status effect is absent or whose lookup threw, so it
        /// is not looked up again.
        /// </summary>
        private static readonly Dictionary<string, EffectList> s_powers
            = new Dictionary<string, EffectList>();
        /// <summary>
        /// Form names whose choice has already been logged, with "-" standing for a null form.
        /// </summary>
        private static readonly HashSet<string> s_logged = new HashSet<string>();

        private static EffectList Gp(string name)
        {
            EffectList cached;
            if (s_powers.TryGetValue(name, out cached))
            {
                return cached;
            }
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                return null; // not resolved yet - do not cache the miss
            }
            EffectList list = null;
            try
            {
                // Status effects are looked up by the stable hash of their name.
                StatusEffect se = db.GetStatusEffect(name.GetStableHashCode());
                if (se != null)
                {
                    list = se.m_startEffects;
                }
            }
            catch (Exception e)
            {
                Util.LogOnce("gp-" + name, e);
            }
            s_powers[name] = list;
            return list;
        }

        // The transformation sound of this form: the boss power-up, else
        // any boss power-up with effects, else the generic fanfare.
        internal static EffectList Power(DragonDef d)
        {
            string used = null;
            EffectList result = null;
            // A cached list may exist with no enabled entries, which is why every candidate goes
            // through Fx.HasEffects rather than a null check.
            if (d != null)
            {
                foreach (string name in d.PowerEffects)
                {
                    EffectList e = Gp(name);
                    if (Fx.HasEffects(e))
                    {
                        result = e;
                        used = name;
                        break;
                    }
                }
            }
            if (result == null)
            {
                foreach (string name in s_allPowers)
                {
                    EffectList e = Gp(name);
                    if (Fx.HasEffects(e))
                    {
                        result = e;
                        used = name;
                        break;
                    }
                }
            }
            if (result == null)
            {
                Player p = Player.m_localPlayer;
                if (p != null && Fx.HasEffects(p.m_adrenalinePopEffects))
                {
                    result = p.m_adrenalinePopEffects;
                    used = "adrenaline";
                }
                else if (p != null && Fx.HasEffects(p.m_skillLevelupEffects))
                {
                    result = p.m_skillLevelupEffects;
                    used = "levelup";
                }
            }
            string what = d != null ? d.Name : "-";
            // Only the first call for each form name is logged, so a later call that settles on a
            // different source leaves no log line.
            if (s_logged.Add(what))
            {
                DragonBornPlugin.Log.LogInfo(
                    "Transformation sound for " + what + ": " + (used ?? "none found"));
            }
            // May be null when nothing has effects yet, for example before ObjectDB or the local
            // player exists; Fx.Play returns early on a null list.
            return result;
        }
    }
}
