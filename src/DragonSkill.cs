/*
 * Registers an extra player skill and turns its level into bonus factors for the dragon form. A
 * fixed id is hashed from a constant string. Harmony postfixes make the game accept that id,
 * return the definition built here for it, and add its display word to the localization. The
 * reading helpers check Available first and return a neutral value while the skill is off: 0, a
 * growth of 1, or SkillType.None.
 */
using HarmonyLib;
using UnityEngine;

namespace DragonBorn
{
    // A custom skill for the dragon form. It only takes effect while the config option is on
    // and both skill patches were applied; otherwise the factor is zero everywhere.
    internal static class DragonSkill
    {
        /// <summary>
        /// Computed once when the class is first touched and then fixed for the session.
        /// </summary>
        internal static readonly Skills.SkillType Type = (Skills.SkillType)ComputeId();

        internal const string DisplayName = "Dragon";

        private static int ComputeId()
        {
            // The modulo keeps the value within ±999999999, so negating it cannot overflow. A hash
            // of -1234567890 becomes -234567890, then 234567890, and a hash of 500 ends at 1500.
            int h = ("lanvoria.dragonborn.skill.dragon".GetStableHashCode() % 1000000000);
            if (h < 0) h = -h;
            if (h < 1000) h += 1000; // below the reserved range
            return h;
        }

        internal static string LocKey
        {
            // When no SkillType member has this value, ToString yields its digits, so an id of
            // 1500 gives "skill_1500".
            get { return "skill_" + Type.ToString().ToLowerInvariant(); }
        }

        internal static bool Available
        {
            get
            {
                return DragonBornPlugin.UseDragonSkill != null && DragonBornPlugin.UseDragonSkill.Value
                    && DragonBornPlugin.AppliedPatches.Contains("Patch_SkillValid")
                    && DragonBornPlugin.AppliedPatches.Contains("Patch_SkillDef");
            }
        }

        private static Skills.SkillDef s_def;
        internal static Skills.SkillDef Def
        {
            get
            {
                if (s_def == null)
                {
                    // Built on the first read and cached, so every later caller, Patch_SkillDef
                    // included, gets the same instance.
                    s_def = new Skills.SkillDef
                    {
                        m_skill = Type,
                        m_description = "Your mastery of the dragon form. Raises dragon damage and health, "
                            + "makes flight and breath cheaper and lets your dragons grow.",
                        m_increseStep = 1f,
                    };
                }
                // Re-resolved until an icon turns up - the skill may be first queried
                // while the trophies are not loaded yet.
                if (s_def.m_icon == null)
                {
                    s_def.m_icon = Util.AnyIcon(new[] { "TrophyHatchling", "TrophyDragonQueen", "DragonTear" });
                }
                return s_def;
            }
        }

        /// <summary>
        /// True while AddWord runs, so a call that reaches AddWord again meanwhile returns at once.
        /// The finally block clears it even when adding fails.
        /// </summary>
        private static bool s_addingWord;

        internal static void EnsureWord()
        {
            AddWord(Localization.m_instance);
        }

        internal static void AddWord(Localization loc)
        {
            if (loc == null || s_addingWord) return;
            s_addingWord = true;
            try
            {
                string key = LocKey;
                // Adds the word only when the key is missing, so an existing translation is kept.
                // With no translation table nothing is added.
                if (loc.m_translations != null && !loc.m_translations.ContainsKey(key))
                    loc.AddWord(key, DisplayName);
            }
            catch (System.Exception ex)
            {
                Util.LogOnce("skill-word", ex);
            }
            finally { s_addingWord = false; }
        }

        // 0..1. Clamped: skill multipliers can push the factor past 1.
        internal static float Factor(Player p)
        {
            if (p == null || !Available) return 0f;
            try
            {
                // An exception from the game's skill code is logged once and treated as no skill.
                return Mathf.Clamp01(p.GetSkillFactor(Type));
            }
            catch (System.Exception ex)
            {
                Util.LogOnce("skill-factor", ex);
                return 0f;
            }
        }

        /// <summary>
        /// A factor of 0.37 reads as level 37.
        /// </summary>
        internal static float Level(Player p) { return Factor(p) * 100f; }

        internal static void Raise(Player p, float amount)
        {
            if (p == null || amount <= 0f || !Available) return;
            try
            {
                p.RaiseSkill(Type, amount);
            }
            catch (System.Exception ex)
            {
                Util.LogOnce("skill-raise", ex);
            }
        }

        internal static Skills.SkillType HitSkill
        {
            // While the skill is disabled this gives None, so no hit is attributed to the custom
            // id.
            get { return Available ? Type : Skills.SkillType.None; }
        }

        /// <summary>
        /// At a factor of 0.4 these give a 0.2 damage bonus, a 0.2 health bonus, a 0.14 stamina
        /// saving and a growth of 1.06. At factor 0 growth stays exactly 1.
        /// </summary>
        internal static float DamageBonus(Player p) { return 0.50f * Factor(p); }      // +50%
        internal static float HealthBonus(Player p) { return 0.50f * Factor(p); }      // +50%
        internal static float StaminaSaving(Player p) { return 0.35f * Factor(p); }    // -35% cost
        internal static float Growth(Player p) { return 1f + 0.15f * Factor(p); }      // +15% size

        // The admin console command (dragonborn skill N): set the level directly and clear the accumulator.
        internal static bool SetLevel(Player p, float level)
        {
            if (p == null || !Available || p.m_skills == null) return false;
            var s = p.m_skills.GetSkill(Type);
            if (s == null) return false;
            // Clamped, so 150 sets 100 and -5 sets 0. Clearing the accumulator drops any partial
            // progress toward the next level.
            s.m_level = Mathf.Clamp(level, 0f, 100f);
            s.m_accumulator = 0f;
            return true;
        }
    }

    [HarmonyPatch(typeof(Skills), "IsSkillValid")]
    internal static class Patch_SkillValid
    {
        private static void Postfix(Skills.SkillType type, ref bool __result)
        {
            // Only a false answer for this mod's id is flipped; every other skill type passes
            // through unchanged.
            if (!__result && type == DragonSkill.Type)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(Skills), "GetSkillDef")]
    internal static class Patch_SkillDef
    {
        private static void Postfix(Skills.SkillType type, ref Skills.SkillDef __result)
        {
            // Fills in only when the game found no definition for this id, and ensures the word
            // first so the skill's name has a translation entry.
            if (__result != null || type != DragonSkill.Type) return;
            DragonSkill.EnsureWord();
            __result = DragonSkill.Def;
        }
    }

    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class Patch_SkillWord
    {
        /// <summary>
        /// Runs after every language setup so the newly set up instance gets the key; AddWord skips
        /// it when already present.
        /// </summary>
        private static void Postfix(Localization __instance) { DragonSkill.AddWord(__instance); }
    }
}
