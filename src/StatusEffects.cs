using UnityEngine;

namespace DragonBorn
{
    // The dragon's status effects on the player: Dragon blood (always), the form, the fury and the roar cooldown.
    internal static class StatusEffects
    {
        private const string Blood = "DragonBorn_Blood";
        private const string Fury = "DragonBorn_Fury";
        private const string RoarCooldown = "DragonBorn_RoarCooldown";

        private static string FormName(DragonId id) { return "DragonBorn_Form_" + id; }

        private static SEMan Seman(Player p) { return p != null ? p.GetSEMan() : null; }

        private static SE_Stats Make(string name, string shown, string tooltip, Sprite icon, float ttl)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_name = shown;
            se.m_tooltip = tooltip;
            se.m_icon = icon;
            se.m_ttl = ttl;
            return se;
        }

        internal static void EnsureBlood(Player p)
        {
            SEMan seman = Seman(p);
            if (seman == null || seman.HaveStatusEffect(Blood.GetStableHashCode())) return;
            SE_Stats se = Make(Blood, "Dragon blood", "The cold can't freeze you, falls hurt less and you resist frost.",
                Util.AnyIcon("DragonTear", "TrophyHatchling"), 0f);
            se.m_mods.Add(DefHelpers.Mod(HitData.DamageType.Frost, HitData.DamageModifier.Resistant));
            se.m_fallDamageModifier = -0.5f;
            seman.AddStatusEffect(se, true);
        }

        // One form at a time, with the armor the dragon menu shows.
        internal static void AddForm(Player p, DragonDef d, int bosses)
        {
            SEMan seman = Seman(p);
            if (seman == null || d == null) return;
            foreach (DragonDef other in Dragons.All) seman.RemoveStatusEffect(FormName(other.Id).GetStableHashCode());
            SE_Stats se = Make(FormName(d.Id), d.Title, string.Join("\n", d.Resistances), Util.ItemIcon(d.Icon), 0f);
            se.m_mods.AddRange(d.Mods);
            se.m_addArmor = d.Armor * Progression.HealthScale(bosses) * (1f + DragonSkill.HealthBonus(p))
                * Mathf.Max(0f, DragonBornPlugin.HealthMultiplier.Value);
            se.m_speedModifier = d.Speed;
            se.m_jumpModifier = new Vector3(0f, d.JumpUp, d.JumpForward);
            se.m_addMaxCarryWeight = d.Carry;
            se.m_healthRegenMultiplier = d.HealthRegen;
            se.m_staminaRegenMultiplier = d.StaminaRegen;
            se.m_fallDamageModifier = d.FallDamage < 0f ? -1f : d.FallDamage;
            seman.AddStatusEffect(se, true);
        }

        internal static bool HasForm(Player p, DragonId id)
        {
            SEMan seman = Seman(p);
            return seman != null && seman.HaveStatusEffect(FormName(id).GetStableHashCode());
        }

        internal static void RemoveForm(Player p, DragonId id)
        {
            Seman(p)?.RemoveStatusEffect(FormName(id).GetStableHashCode());
        }

        internal static void AddFury(Player p, DragonDef d, float duration)
        {
            AddTimed(p, Make(Fury, "Dragon's fury", "+25% dragon damage", Util.ItemIcon(d.Icon), duration));
        }

        internal static bool HasFury(Player p)
        {
            SEMan seman = Seman(p);
            return seman != null && seman.HaveStatusEffect(Fury.GetStableHashCode());
        }

        internal static void AddRoarCooldown(Player p, float cooldown)
        {
            AddTimed(p, Make(RoarCooldown, "Roar cooldown", "Your roar gathers strength.", null, cooldown));
        }

        // A timed effect starts over when it is added again.
        private static void AddTimed(Player p, SE_Stats se)
        {
            SEMan seman = Seman(p);
            if (seman == null) return;
            seman.RemoveStatusEffect(se.name.GetStableHashCode());
            seman.AddStatusEffect(se, true);
        }
    }
}
