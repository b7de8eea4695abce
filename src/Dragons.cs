/*
 * Holds the fixed stats of each dragon form: attack, breath, roar and dive definitions nest inside
 * one DragonDef per form. Dragons builds the three forms once in its static constructor and keeps
 * them in a list and an id map. BindConfig attaches per-form BepInEx config entries for model
 * size, ground snapping, height and camera. Until it runs, the computed properties on DragonDef
 * fall back to their built-in values. Each form is unlocked by a global key, and NextUnlocked
 * cycles through the list in its fixed order.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace DragonBorn
{
    /// <summary>
    /// Numbers for one primary attack. Fields a dragon leaves unset keep the defaults below, and
    /// any damage type not named stays 0.
    /// </summary>
    public class AttackDef
    {
        public string Name;
        public AttackKind Kind;
        /// <summary>
        /// Starts as an empty array rather than null; every array field in these classes starts
        /// non-null.
        /// </summary>
        public string[] Hints = new string[0];

        // Damage by damage type
        public float Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Poison, Spirit, Spread;
        /// <summary>
        /// Only Fader's claw slam sets this, together with its Chop and Pickaxe damage.
        /// </summary>
        public bool ToolTier;

        /// <summary>
        /// Default cost and timing. Drake overrides them with 6 stamina and a 0.6 s cooldown.
        /// </summary>
        public float Stamina = 10f;
        public float Cooldown = 1f;
        public float HitDelay = 0.3f;     // seconds before the hit
        public float Range = 1.5f;        // melee reach in meters
        public float Radius = 2f;         // melee hit box width in meters
        public float Push = 20f;
        public float Stagger = 1f;
        public int Projectiles = 1;       // >1 for multi-shot attacks
        public float ProjectileSpeed = 25f;
        public float Noise = 20f;
        public string Desc;
    }

    /// <summary>
    /// Breath is described per second: the default 20 damage per second held for 3 s deals 60, and
    /// a half angle of 22 degrees spans a 44 degree cone.
    /// </summary>
    public class BreathDef
    {
        public string Name;
        public Element Element;
        public string[] Hints = new string[0];
        public string Desc;

        public float Range = 9f;          // reach in meters
        public float HalfAngle = 22f;     // cone half angle in degrees
        public float Dps = 20f;           // damage per second
        public float Push = 3f;
        public float StaminaPerSecond = 12f;
        public float MinStamina = 8f;
        /// <summary>
        /// Colors stay full-alpha white unless set. The dragons below give Color1 and Color2
        /// partial alpha such as 0.55 and 0.35.
        /// </summary>
        public Color Color1 = Color.white;
        public Color Color2 = Color.white;
        public Color LightColor = Color.white;
        public float Width = 1f;          // breath width (scale)
    }

    /// <summary>
    /// Meteors stays 0 for every form except Fader, whose roar sets 6 along with their fire, blunt
    /// and radius values.
    /// </summary>
    public class RoarDef
    {
        public string Name, Desc;
        public int Meteors;
        public float MeteorFire;
        public float MeteorBlunt;
        public float MeteorRadius = 3f;
        public float Radius = 8f;         // radius in meters
        public float Stamina = 15f;
        public float Cooldown = 20f;
        public float FuryDuration = 12f;
        /// <summary>
        /// Default keywords kept by the Drake and Moder roars; Fader's roar swaps "alert" for
        /// "summon".
        /// </summary>
        public string[] Hints = new string[] { "roar", "taunt", "scream", "alert" };
    }

    public class DiveDef
    {
        public string Name, Desc;
        public float Radius = 5f;
        public float Blunt = 25f;
        public float Elemental = 25f;
        public Element Element;
        public float Stamina = 20f;
        public float Cooldown = 6f;
        public float Speed = 30f;
    }

    /// <summary>
    /// One dragon form. Stat fields left unset default to 0, false or the values shown, and
    /// Dragons.BindConfig attaches the config entries later.
    /// </summary>
    public class DragonDef
    {
        public DragonId Id;
        public string Name;
        public string Title;
        public string Prefab;
        public string Icon;
        public string Blurb;
        public string TransformText;

        public float BaseHp;
        public float Armor;
        public float Speed;
        public float JumpUp;
        public float JumpForward = 0f;
        public float Carry;
        public float HealthRegen = 1f;
        public float StaminaRegen = 1f;
        /// <summary>
        /// A new list per instance, so the Mods.Add calls in Dragons fill each dragon's own list.
        /// </summary>
        public List<HitData.DamageModPair> Mods = new List<HitData.DamageModPair>();
        public string[] Resistances = new string[0];
        public bool CanJump = true;
        public bool CanDodge = true;
        public float FallDamage;        // negative = immune to fall damage
        public string PassiveName;
        public string PassiveText;
        public float AuraRadius;
        public float AuraDamage;
        public HitData.DamageType AuraType = HitData.DamageType.Frost;
        /// <summary>
        /// Only Drake and Moder set this; Fader stays grounded and its Fly fields keep the
        /// defaults.
        /// </summary>
        public bool Flying;
        public float FlySpeed = 10f;
        public float FlyFastSpeed = 18f;
        public float FlyVertical = 7f;
        public float FlyHoverStamina = 2f;
        public float FlyMoveStamina = 4f;
        public float FlyFastStamina = 9f;
        public float TakeoffStamina = 8f;
        public float MouthOffset = 0.4f;

        public AttackDef Primary;
        public BreathDef Breath;
        public RoarDef Roar;
        /// <summary>
        /// Null for Fader, the only form without a dive.
        /// </summary>
        public DiveDef Dive;

        public string UnlockKey;        // GlobalKey needed to unlock (null = always)
        public string UnlockText;

        public Vector2 Mouth = new Vector2(1.2f, 1.6f);
        public Color FxColor = Color.white;
        public Color FxColor2 = Color.gray;
        public Color AmbientColor1 = Color.white;
        public Color AmbientColor2 = Color.white;
        public float BodyRadius = 1f;
        public bool AmbientRise = false;        // fire-type effects rise up
        public bool HeavySteps = false;         // footstep shake
        public string[] PowerEffects = new string[0]; // vanilla guardian power effects (GP_*)
        public float Stride = 1.6f;
        public float DefScale = 1f;     // base size
        public float DefOffsetY;        // the model's height from the ground when not snapped; the height offset adds on top
        public float DefCamHeight;
        public float DefCamDistance;    // extra camera distance behind
        /// <summary>
        /// Null until BindConfig runs; each property below checks for that and falls back to its
        /// built-in value.
        /// </summary>
        internal ConfigEntry<float> CfgScale, CfgHeight, CfgCamHeight, CfgCamDistance;
        internal ConfigEntry<bool> CfgSnap;

        /// <summary>
        /// A configured 10 is cut to 5 and 0 is raised to 0.02, so a configured scale never reaches
        /// zero.
        /// </summary>
        public float Scale => CfgScale == null ? DefScale : Mathf.Clamp(CfgScale.Value, 0.02f, 5f);
        /// <summary>
        /// Snapping counts as on when no entry is bound, matching the entry's default of true.
        /// </summary>
        public bool SnapToGround => CfgSnap == null || CfgSnap.Value;
        /// <summary>
        /// Clamped to ±5 m. With Drake's 0.3 m fixed height and an offset of 0.5, OffsetY below is
        /// 0.8 with snapping off and 0.5 with it on.
        /// </summary>
        public float ExtraHeight => CfgHeight == null ? 0f : Mathf.Clamp(CfgHeight.Value, -5f, 5f);
        // With snapping on, the character height above the model comes from its own animation - this just adds on top.
        // With it off, it is a fixed value (each config has one suitable for its own model).
        public float OffsetY => (SnapToGround ? 0f : DefOffsetY) + ExtraHeight;
        /// <summary>
        /// Range -5 to 10 m; 0 when unbound.
        /// </summary>
        public float CamHeight => CfgCamHeight == null ? 0f : Mathf.Clamp(CfgCamHeight.Value, -5f, 10f);
        /// <summary>
        /// Only a lower bound applies: negative entries become 0 and large ones pass through.
        /// Unbound, it uses DefCamDistance, which is 6 for Moder.
        /// </summary>
        public float CamDistance => CfgCamDistance == null ? DefCamDistance : Mathf.Max(0f, CfgCamDistance.Value);

        /// <summary>
        /// An empty key counts like null, so Drake, with no key, is always unlocked, while Moder
        /// and Fader wait for their keys.
        /// </summary>
        public bool IsUnlocked => string.IsNullOrEmpty(UnlockKey) || Progression.HasKey(UnlockKey);
    }

    /// <summary>
    /// Shorthands the Dragons static constructor uses to keep the definitions compact.
    /// </summary>
    internal static class DefHelpers
    {
        internal static HitData.DamageModPair Mod(HitData.DamageType type, HitData.DamageModifier mod)
        {
            return new HitData.DamageModPair { m_type = type, m_modifier = mod };
        }

        /// <summary>
        /// Alpha defaults to 1 when only three components are given.
        /// </summary>
        internal static Color Rgb(float r, float g, float b, float a = 1f)
        {
            return new Color(r, g, b, a);
        }
    }

    public static class Dragons
    {
        /// <summary>
        /// The list keeps insertion order, which sets the order of All and of NextUnlocked; the map
        /// serves lookups by id.
        /// </summary>
        private static readonly List<DragonDef> s_list = new List<DragonDef>();
        private static readonly Dictionary<DragonId, DragonDef> s_map = new Dictionary<DragonId, DragonDef>();

        /// <summary>
        /// Hands out the backing list itself, not a copy.
        /// </summary>
        public static IList<DragonDef> All { get { return s_list; } }

        public static DragonDef Get(DragonId id)
        {
            DragonDef d;
            // Null for an id that no form was added under.
            return s_map.TryGetValue(id, out d) ? d : null;
        }

        /// <summary>
        /// Runs once, on first use of Dragons, before All, Get, BindConfig or NextUnlocked can read
        /// the tables. Forms are added as Drake, Moder, then Fader.
        /// </summary>
        static Dragons()
        {
            // ---------------- Drake ----------------
            DragonDef drake = new DragonDef
            {
                Id = DragonId.Drake,
                Name = "Drake",
                Title = "Frost Drake",
                Prefab = "Hatchling",
                Icon = "TrophyHatchling",
                Blurb = "A young frost drake - light, quick and born for the open sky.",
                TransformText = "You become a Frost Drake!",
                BaseHp = 25f,
                Armor = 3f,
                Speed = 0.05f,
                JumpUp = 0.2f,
                FallDamage = -1f,
                PassiveName = "Frost aura",
                PassiveText = "enemies within 5 m are chilled and slowed",
                AuraRadius = 5f,
                AuraDamage = 4f,
                AuraType = HitData.DamageType.Frost,
                Flying = true,
                FlySpeed = 11f,
                FlyFastSpeed = 20f,
                FlyVertical = 7.5f,
                FlyHoverStamina = 1.5f,
                FlyMoveStamina = 3f,
                FlyFastStamina = 7f,
                TakeoffStamina = 6f,
                MouthOffset = 0.35f,
                Mouth = new Vector2(1.6f, 1.2f),
                FxColor = DefHelpers.Rgb(0.55f, 0.88f, 1f, 1f),
                FxColor2 = DefHelpers.Rgb(0.9f, 0.98f, 1f, 1f),
                AmbientColor1 = DefHelpers.Rgb(0.85f, 0.95f, 1f, 1f),
                AmbientColor2 = DefHelpers.Rgb(0.6f, 0.85f, 1f, 1f),
                BodyRadius = 0.9f,
                PowerEffects = new[] { "GP_Moder" },
                Stride = 1.2f,
                DefScale = 0.75f,
                DefOffsetY = 0.3f,
                DefCamHeight = 0.6f,
                DefCamDistance = 2f,
                UnlockKey = null,
                UnlockText = null,
            };
            // The Resistances strings below are separate text and do not follow from Mods, so both
            // need changing together.
            drake.Mods.Add(DefHelpers.Mod(HitData.DamageType.Frost, HitData.DamageModifier.Immune));
            drake.Mods.Add(DefHelpers.Mod(HitData.DamageType.Fire, HitData.DamageModifier.Weak));
            drake.Resistances = new[]
            {
                "Immune to frost and fall damage",
                "Weak to fire",
            };
            // A single fast projectile. Fields not set here, such as Range and Radius, keep the
            // AttackDef defaults.
            drake.Primary = new AttackDef
            {
                Name = "Frost spit",
                Kind = AttackKind.Projectile,
                Hints = new[] { "spit", "cold", "frost", "attack" },
                Frost = 16f,
                Pierce = 6f,
                Stamina = 6f,
                Cooldown = 0.6f,
                HitDelay = 0.2f,
                Projectiles = 1,
                ProjectileSpeed = 32f,
                Push = 10f,
                Noise = 15f,
                Desc = "a fast shard of ice",
            };
            // Narrower and shorter than Moder's breath: 8 m at 20 degrees against 13 m at 24.
            drake.Breath = new BreathDef
            {
                Name = "Frost breath",
                Element = Element.Frost,
                Hints = new[] { "breath", "spit", "cold", "attack" },
                Range = 8f,
                HalfAngle = 20f,
                Dps = 18f,
                Push = 2f,
                StaminaPerSecond = 10f,
                MinStamina = 6f,
                Color1 = DefHelpers.Rgb(0.6f, 0.85f, 1f, 0.55f),
                Color2 = DefHelpers.Rgb(0.9f, 0.97f, 1f, 0.35f),
                LightColor = DefHelpers.Rgb(0.55f, 0.8f, 1f, 1f),
                Width = 0.8f,
                Desc = "a cone of biting cold that chills and slows",
            };
            // Only name, radius, costs and fury length are set; Meteors stays 0 and Hints keep the
            // roar defaults.
            drake.Roar = new RoarDef
            {
                Name = "Dragon roar",
                Radius = 7f,
                Stamina = 15f,
                Cooldown = 18f,
                FuryDuration = 12f,
                Desc = "staggers enemies around you, then +25% damage for 12 s",
            };
            drake.Dive = new DiveDef
            {
                Name = "Dive bomb",
                Radius = 4.5f,
                Blunt = 22f,
                Elemental = 26f,
                Element = Element.Frost,
                Stamina = 18f,
                Cooldown = 6f,
                Speed = 30f,
                Desc = "dive down and crash into the ground in an icy blast",
            };
            Add(drake);

            // ---------------- Moder ----------------
            DragonDef moder = new DragonDef
            {
                Id = DragonId.Moder,
                Name = "Moder",
                Title = "Dragon Queen",
                Prefab = "Dragon",
                Icon = "TrophyDragonQueen",
                Blurb = "The great frost dragon of the mountains. Her blood was in you all along.",
                TransformText = "You become Moder, the Dragon Queen!",
                BaseHp = 110f,
                Armor = 12f,
                Speed = -0.1f,
                FallDamage = -1f,
                CanDodge = false,
                PassiveName = "Winter's breath",
                PassiveText = "enemies within 8 m are chilled and slowed",
                AuraRadius = 8f,
                AuraDamage = 8f,
                AuraType = HitData.DamageType.Frost,
                Flying = true,
                FlySpeed = 10f,
                FlyFastSpeed = 18f,
                FlyVertical = 6.5f,
                FlyHoverStamina = 2f,
                FlyMoveStamina = 4f,
                FlyFastStamina = 8f,
                TakeoffStamina = 10f,
                MouthOffset = 0.8f,
                Mouth = new Vector2(3f, 1.6f),
                FxColor = DefHelpers.Rgb(0.7f, 0.95f, 1f, 1f),
                FxColor2 = DefHelpers.Rgb(0.35f, 0.6f, 1f, 1f),
                AmbientColor1 = DefHelpers.Rgb(1f, 1f, 1f, 1f),
                AmbientColor2 = DefHelpers.Rgb(0.7f, 0.9f, 1f, 1f),
                BodyRadius = 2f,
                PowerEffects = new[] { "GP_Moder" },
                Stride = 2.6f,
                DefScale = 0.2f,
                DefOffsetY = 0f,
                DefCamHeight = 2f,
                DefCamDistance = 6f,
                UnlockKey = "defeated_gdking",
                UnlockText = "Defeat The Elder to unlock",
            };
            moder.Mods.Add(DefHelpers.Mod(HitData.DamageType.Frost, HitData.DamageModifier.Immune));
            moder.Mods.Add(DefHelpers.Mod(HitData.DamageType.Fire, HitData.DamageModifier.Weak));
            moder.Resistances = new[]
            {
                "Immune to frost and fall damage",
                "Weak to fire",
            };
            // Three shards with a Spread of 5, the only attack here with more than one projectile.
            moder.Primary = new AttackDef
            {
                Name = "Ice barrage",
                Kind = AttackKind.Projectile,
                Hints = new[] { "spit", "shotgun", "cold", "ice" },
                Frost = 24f,
                Pierce = 8f,
                Stamina = 10f,
                Cooldown = 1f,
                HitDelay = 0.3f,
                Projectiles = 3,
                Spread = 5f,
                ProjectileSpeed = 32f,
                Push = 15f,
                Noise = 25f,
                Desc = "three shards of ice",
            };
            moder.Breath = new BreathDef
            {
                Name = "Frost breath",
                Element = Element.Frost,
                Hints = new[] { "breath", "cold", "spit" },
                Range = 13f,
                HalfAngle = 24f,
                Dps = 32f,
                Push = 4f,
                StaminaPerSecond = 13f,
                MinStamina = 8f,
                Color1 = DefHelpers.Rgb(0.6f, 0.85f, 1f, 0.55f),
                Color2 = DefHelpers.Rgb(0.9f, 0.97f, 1f, 0.35f),
                LightColor = DefHelpers.Rgb(0.55f, 0.8f, 1f, 1f),
                Width = 1.5f,
                Desc = "a storm of frost that chills and slows everything in front of you",
            };
            moder.Roar = new RoarDef
            {
                Name = "Queen's roar",
                Radius = 11f,
                Stamina = 20f,
                Cooldown = 20f,
                FuryDuration = 14f,
                Desc = "staggers enemies around you, then +25% damage for 14 s",
            };
            moder.Dive = new DiveDef
            {
                Name = "Avalanche dive",
                Radius = 7f,
                Blunt = 40f,
                Elemental = 40f,
                Element = Element.Frost,
                Stamina = 25f,
                Cooldown = 7f,
                Speed = 32f,
                Desc = "dive down and crash into the ground like an avalanche",
            };
            Add(moder);

            // ---------------- Fader ----------------
            DragonDef fader = new DragonDef
            {
                Id = DragonId.Fader,
                Name = "Fader",
                Title = "Fallen Fire Dragon",
                Prefab = "Fader",
                Icon = "TrophyFader",
                Blurb = "An undead dragon wreathed in emerald fire - the terror of the Ashlands.",
                TransformText = "You become Fader, the fallen fire dragon!",
                BaseHp = 200f,
                Armor = 20f,
                Speed = -0.15f,
                Carry = 100f,
                HealthRegen = 1.3f,
                FallDamage = -1f,
                CanDodge = false,
                PassiveName = "Inferno aura",
                PassiveText = "enemies within 6 m burn",
                AuraRadius = 6f,
                AuraDamage = 6f,
                AuraType = HitData.DamageType.Fire,
                MouthOffset = 0.9f,
                Mouth = new Vector2(3.2f, 2.2f),
                FxColor = DefHelpers.Rgb(0.35f, 1f, 0.55f, 1f),
                FxColor2 = DefHelpers.Rgb(0.9f, 1f, 0.4f, 1f),
                AmbientColor1 = DefHelpers.Rgb(0.4f, 1f, 0.5f, 1f),
                AmbientColor2 = DefHelpers.Rgb(1f, 0.7f, 0.25f, 1f),
                AmbientRise = true,
                BodyRadius = 2.2f,
                PowerEffects = new[] { "GP_Fader", "GP_Yagluth" },
                Stride = 3f,
                HeavySteps = true,
                DefScale = 0.18f,
                DefCamHeight = 2.5f,
                DefCamDistance = 7f,
                UnlockKey = "defeated_fader",
                UnlockText = "Defeat Fader to unlock",
            };
            // Reverses Drake's and Moder's elements: immune to fire and weak to frost, and the
            // only form resistant to spirit.
            fader.Mods.Add(DefHelpers.Mod(HitData.DamageType.Fire, HitData.DamageModifier.Immune));
            fader.Mods.Add(DefHelpers.Mod(HitData.DamageType.Spirit, HitData.DamageModifier.Resistant));
            fader.Mods.Add(DefHelpers.Mod(HitData.DamageType.Frost, HitData.DamageModifier.Weak));
            // The third line tells the player Fader cannot fly, matching Flying being left false
            // above.
            fader.Resistances = new[]
            {
                "Immune to fire and fall damage, resistant to spirit",
                "Weak to frost",
                "Cannot fly - a titan of the ground",
            };
            // The only melee primary. Range and Radius set its reach and hit width, and Chop and
            // Pickaxe with ToolTier back the tree and rock claim in its Desc.
            fader.Primary = new AttackDef
            {
                Name = "Claw slam",
                Kind = AttackKind.Melee,
                Hints = new[] { "claw", "slam", "bite", "attack" },
                Blunt = 40f,
                Fire = 20f,
                Chop = 30f,
                Pickaxe = 30f,
                ToolTier = true,
                Stamina = 14f,
                Cooldown = 1.2f,
                HitDelay = 0.5f,
                Range = 3f,
                Radius = 3.2f,
                Push = 70f,
                Stagger = 2.5f,
                Noise = 35f,
                Desc = "also fells trees and breaks rocks",
            };
            fader.Breath = new BreathDef
            {
                Name = "Emerald flame",
                Element = Element.Fire,
                Hints = new[] { "breath", "flame", "fire" },
                Range = 12f,
                HalfAngle = 24f,
                Dps = 34f,
                Push = 3f,
                StaminaPerSecond = 13f,
                MinStamina = 8f,
                Color1 = DefHelpers.Rgb(0.35f, 1f, 0.45f, 0.6f),
                Color2 = DefHelpers.Rgb(0.85f, 1f, 0.35f, 0.4f),
                LightColor = DefHelpers.Rgb(0.4f, 1f, 0.5f, 1f),
                Width = 1.5f,
                Desc = "a river of green fire that sets enemies ablaze",
            };
            // The only roar with meteors: six, with 40 fire, 20 blunt and a 3 m radius set.
            fader.Roar = new RoarDef
            {
                Name = "Ashen roar",
                Hints = new[] { "roar", "taunt", "scream", "summon" },
                Radius = 11f,
                Stamina = 25f,
                Cooldown = 24f,
                FuryDuration = 14f,
                Meteors = 6,
                MeteorFire = 40f,
                MeteorBlunt = 20f,
                MeteorRadius = 3f,
                Desc = "staggers enemies and calls down a rain of meteors, then +25% damage for 14 s",
            };
            // Set explicitly to null, so Fader has no dive at all.
            fader.Dive = null;
            Add(fader);
        }

        /// <summary>
        /// Appends to the list and indexes by id. A second def with the same id would replace the
        /// map entry while the list kept both.
        /// </summary>
        private static void Add(DragonDef d)
        {
            s_list.Add(d);
            s_map[d.Id] = d;
        }

        /// <summary>
        /// Creates one config section per form, such as "5 - Model - Moder". Scale and camera
        /// distance default to the def's own values; the rest default to snapping on and zero
        /// offsets.
        /// </summary>
        internal static void BindConfig(ConfigFile cfg)
        {
            foreach (DragonDef d in s_list)
            {
                string s = "5 - Model - " + d.Name;
                d.CfgScale = cfg.Bind(s, "Model scale", d.DefScale, "Base size of the dragon model.");
                d.CfgSnap = cfg.Bind(s, "Snap to ground", true,
                    "Measures the dragon's feet in its own animation and puts them on the ground. Turn off to use a fixed height.");
                d.CfgHeight = cfg.Bind(s, "Height offset", 0f,
                    "Extra height of the dragon model in meters (+ up, - down), added on top of the ground placement.");
                d.CfgCamHeight = cfg.Bind(s, "Camera height offset", 0f,
                    "The camera follows the dragon's head. This moves it up (+) or down (-) from there, in meters.");
                d.CfgCamDistance = cfg.Bind(s, "Camera distance", d.DefCamDistance,
                    "Extra camera distance while you are this dragon (meters).");
            }
        }

        /// <summary>
        /// Returns the next unlocked form after current in list order, wrapping around. It returns
        /// current when no other form is unlocked.
        /// </summary>
        internal static DragonId NextUnlocked(DragonId current)
        {
            int start = -1;
            // There is no break, so with duplicate ids the last match wins. An unknown id leaves
            // start at -1.
            for (int i = 0; i < s_list.Count; i++)
            {
                if (s_list[i].Id == current)
                {
                    start = i;
                }
            }
            for (int step = 1; step <= s_list.Count; step++)
            {
                // With Drake, Moder, Fader and current Drake, if Moder is locked then step 1 skips
                // Moder and step 2 returns Fader if unlocked. From Fader, step 1 wraps to Drake,
                // which is always unlocked. An unknown id is treated as index 0, so the search
                // starts at Moder and reaches Drake last.
                DragonDef d = s_list[((start < 0 ? 0 : start) + step) % s_list.Count];
                if (d.IsUnlocked)
                {
                    return d.Id;
                }
            }
            // Also reached with an empty list, where the loop never runs and the modulo is never
            // evaluated.
            return current;
        }
    }
}
