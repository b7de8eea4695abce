/*
 * Holds one dragon's look as three colour offsets and a size, with a Natural look of zero offsets
 * and size 1, plus a fixed list of named colour presets. Colour comparisons allow a small
 * tolerance and ignore size, so a scaled look with no colour offset still counts as natural.
 */
using UnityEngine;

namespace DragonBorn
{
    // The colors (offsets to the model's own hue, saturation and brightness) and size of one dragon.
    internal struct DragonLook
    {
        /// <summary>
        /// For example, a hue of 0.0004 against 0 differs by less than 0.001, so the two count as
        /// the same colour.
        /// </summary>
        private const float Tolerance = 0.001f;

        public float Hue;
        public float Saturation;
        public float Value;
        public float Size;

        internal static DragonLook Natural
        {
            get { return new DragonLook { Hue = 0f, Saturation = 0f, Value = 0f, Size = 1f }; }
        }

        internal bool IsNatural
        {
            get { return SameColor(Natural); }
        }

        internal bool SameColor(DragonLook other)
        {
            return Mathf.Abs(Hue - other.Hue) < Tolerance
                && Mathf.Abs(Saturation - other.Saturation) < Tolerance
                && Mathf.Abs(Value - other.Value) < Tolerance;
        }
    }

    internal class LookPreset
    {
        public string Name;
        public DragonLook Look;
        public Color Swatch;

        /// <summary>
        /// Every preset keeps size 1, and Swatch is set separately from the offsets.
        /// </summary>
        internal static readonly LookPreset[] All =
        {
            Make("Natural", 0f, 0f, 0f, new Color(0.8f, 0.8f, 0.8f)),
            Make("Crimson", -0.45f, 0.3f, -0.05f, new Color(0.75f, 0.15f, 0.12f)),
            Make("Emerald", -0.2f, 0.2f, 0f, new Color(0.2f, 0.7f, 0.35f)),
            Make("Gold", 0.35f, 0.4f, 0.1f, new Color(0.9f, 0.72f, 0.2f)),
            Make("Violet", 0.2f, 0.1f, -0.1f, new Color(0.55f, 0.3f, 0.8f)),
            Make("Shadow", 0f, -0.5f, -0.45f, new Color(0.18f, 0.18f, 0.2f)),
            Make("Ivory", 0f, -0.7f, 0.35f, new Color(0.95f, 0.93f, 0.85f)),
        };

        private static LookPreset Make(string name, float hue, float saturation, float value, Color swatch)
        {
            return new LookPreset
            {
                Name = name,
                Look = new DragonLook { Hue = hue, Saturation = saturation, Value = value, Size = 1f },
                Swatch = swatch,
            };
        }
    }
}
