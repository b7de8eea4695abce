using UnityEngine;

namespace DragonBorn
{
    // Every boss defeated in the world makes the dragons stronger.
    internal static class Progression
    {
        private static readonly string[] s_bossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        internal static bool HasKey(string key)
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
        }

        internal static int Bosses()
        {
            int n = 0;
            foreach (string key in s_bossKeys)
            {
                if (HasKey(key)) n++;
            }
            return n;
        }

        internal static float DamageScale(int bosses) { return 1f + 0.5f * bosses; }

        internal static float HealthScale(int bosses) { return 1f + 0.25f * bosses; }

        internal static int ToolTier(int bosses) { return Mathf.Min(bosses, 4); }
    }
}
