/*
 * Reads and writes per-character DragonBorn values as strings in the player's m_customData, with
 * every key prefixed by dragonborn_. A null player or a null dictionary makes reads return null
 * and writes do nothing, so the getters fall back to their defaults: Drake for the active dragon
 * and Natural for a look. The Mark methods set a flag once and report whether it was new.
 */
using System.Globalization;

namespace DragonBorn
{
    // What DragonBorn remembers per character, kept with the character in its custom data.
    internal static class DragonStore
    {
        private const string Prefix = "dragonborn_";

        private static string Get(Player p, string key)
        {
            if (p == null || p.m_customData == null) return null;
            return p.m_customData.TryGetValue(Prefix + key, out string value) ? value : null;
        }

        private static void Set(Player p, string key, string value)
        {
            if (p == null || p.m_customData == null) return;
            p.m_customData[Prefix + key] = value;
        }

        internal static DragonId GetActive(Player p)
        {
            // A missing or unparsable value, or any id for which Dragons.Get returns null, falls
            // back to Drake.
            if (int.TryParse(Get(p, "active"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int raw)
                && Dragons.Get((DragonId)raw) != null)
            {
                return (DragonId)raw;
            }
            return DragonId.Drake;
        }

        internal static void SetActive(Player p, DragonId id)
        {
            Set(p, "active", ((int)id).ToString(CultureInfo.InvariantCulture));
        }

        internal static bool Welcomed(Player p)
        {
            return Get(p, "welcomed") != null;
        }

        internal static void SetWelcomed(Player p)
        {
            Set(p, "welcomed", "1");
        }

        // True the first time for this dragon, false after.
        internal static bool MarkSeen(Player p, DragonId id)
        {
            // Keys use the enum name, so Moder's flag is dragonborn_seen_Moder.
            return MarkOnce(p, "seen_" + id);
        }

        internal static bool MarkTutorial(Player p, DragonId id)
        {
            return MarkOnce(p, "tutorial_" + id);
        }

        private static bool MarkOnce(Player p, string key)
        {
            // A null player gives false, so nothing is reported as new.
            if (p == null || Get(p, key) != null) return false;
            Set(p, key, "1");
            return true;
        }

        internal static DragonLook GetLook(Player p, DragonId id)
        {
            string raw = Get(p, "look_" + id);
            string[] parts = raw != null ? raw.Split(';') : new string[0];
            float[] v = new float[4];
            // The look is stored as hue;saturation;value;size in the invariant culture, so Crimson
            // at size 1 is written as -0.45;0.3;-0.05;1. Any count other than four parts, or any
            // part that fails to parse, gives Natural as a whole.
            if (parts.Length != 4) return DragonLook.Natural;
            for (int i = 0; i < 4; i++)
            {
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return DragonLook.Natural;
            }
            return new DragonLook { Hue = v[0], Saturation = v[1], Value = v[2], Size = v[3] };
        }

        internal static void SetLook(Player p, DragonId id, DragonLook look)
        {
            Set(p, "look_" + id, string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3}", look.Hue, look.Saturation, look.Value, look.Size));
        }
    }
}
