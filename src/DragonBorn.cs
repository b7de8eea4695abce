/*
 * Turns the local player into a dragon through Harmony hooks and drives the dragon menu from
 * Update and OnGUI. Awake binds every setting into static config entries that hooks and other
 * classes read later, then patches each patch class in the assembly separately and logs the count.
 * The hooks take no action unless the patched instance is DragonPlayer.Local: they reroute attack
 * and block input into its Want flags, let it take over motion while flying, add its health bonus,
 * and stop wild drakes treating it as an enemy. BreathFx and FadeLight build and fade the visual
 * effects.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace DragonBorn
{
    [BepInPlugin(Guid, ModName, ModVersion)]
    [BepInIncompatibility("lanvoria.notraces")]
    public class DragonBornPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is also the Harmony instance id, so UnpatchSelf in OnDestroy removes only the
        /// patches made under it.
        /// </summary>
        public const string Guid = "lanvoria.dragonborn";
        public const string ModName = "DragonBorn";
        public const string ModVersion = "1.0.2";

        /// <summary>
        /// Instance and Log are assigned first in Awake; anything reading them before Awake has run
        /// gets null.
        /// </summary>
        internal static DragonBornPlugin Instance;
        internal static ManualLogSource Log;

        // Controls
        internal static ConfigEntry<KeyCode> TransformKey;
        internal static ConfigEntry<KeyCode> MenuKey;
        internal static ConfigEntry<float> MenuScale;
        internal static ConfigEntry<bool> ShowMenuOnFirstJoin;
        // Gameplay
        internal static ConfigEntry<bool> DragonKin;
        internal static ConfigEntry<bool> UseDragonSkill;
        internal static ConfigEntry<bool> NoFlightWithOre;
        internal static ConfigEntry<bool> AttacksHitBuildings;
        // Balance
        internal static ConfigEntry<float> DamageMultiplier;
        internal static ConfigEntry<float> HealthMultiplier;
        internal static ConfigEntry<float> FlightStaminaMultiplier;
        internal static ConfigEntry<float> BreathStaminaMultiplier;
        internal static ConfigEntry<float> FlightSpeedMultiplier;
        // Effects
        internal static ConfigEntry<bool> TransformEffects;
        internal static ConfigEntry<bool> PassiveEffects;
        internal static ConfigEntry<bool> DragonParticles;
        internal static ConfigEntry<bool> DragonSounds;
        internal static ConfigEntry<bool> CameraShake;

        private Harmony _harmony;
        /// <summary>
        /// Holds the class names of patch classes that patched without throwing; a class whose
        /// patching failed is never added.
        /// </summary>
        internal static readonly HashSet<string> AppliedPatches = new HashSet<string>();

        /// <summary>
        /// Cache for Headless: -1 means not checked yet, 1 means no graphics device, 0 means there
        /// is one.
        /// </summary>
        private static int s_headless = -1;
        /// <summary>
        /// The first read queries the graphics device type once and stores the answer, and later
        /// reads only compare the cached value. For example, a process running with the Null device
        /// type stores 1 and returns true from then on.
        /// </summary>
        internal static bool Headless =>
            s_headless < 0
                ? (s_headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ? 1 : 0) == 1
                : s_headless == 1;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            TransformKey = Config.Bind("1 - Controls", "Transform key", KeyCode.G,
                "Tap: become a dragon / turn back. Hold: switch to your next dragon.");
            MenuKey = Config.Bind("1 - Controls", "Dragon menu key", KeyCode.H,
                "Opens the dragon menu (your dragons, colors and controls).");
            // AcceptableValueRange keeps this value between 0.5 and 2; the balance entries below
            // use the same mechanism with their own bounds.
            MenuScale = Config.Bind("1 - Controls", "Menu scale", 1f,
                new ConfigDescription("Extra size multiplier for the dragon menu.", new AcceptableValueRange<float>(0.5f, 2f)));
            ShowMenuOnFirstJoin = Config.Bind("2 - Gameplay", "Show menu on first join", true,
                "Open the dragon menu once when a character joins a world with DragonBorn for the first time.");
            DragonKin = Config.Bind("2 - Gameplay", "Drakes are your kin", true,
                "While you are a dragon, wild Drakes don't attack you (and your dragon attacks don't hurt them).");
            UseDragonSkill = Config.Bind("2 - Gameplay", "Dragon skill", true,
                "Adds the 'Dragon' skill. It levels up while you fight and fly as a dragon and makes your dragons stronger and bigger.");
            NoFlightWithOre = Config.Bind("2 - Gameplay", "No flying with ore", false,
                "If true, you cannot take off while carrying items that can't go through portals (ore, metal...).");
            AttacksHitBuildings = Config.Bind("2 - Gameplay", "Dragon attacks damage buildings", false,
                "If true, dragon claw slams also hit building pieces. Careful with your base!");

            DamageMultiplier = Config.Bind("3 - Balance", "Damage multiplier", 1f,
                new ConfigDescription("Multiplier for the damage of all dragon attacks.", new AcceptableValueRange<float>(0.1f, 10f)));
            // The lower bound here is 0, unlike the damage multiplier, which cannot go below 0.1.
            HealthMultiplier = Config.Bind("3 - Balance", "Health multiplier", 1f,
                new ConfigDescription("Multiplier for the extra health and armor of the dragon forms.", new AcceptableValueRange<float>(0f, 10f)));
            FlightStaminaMultiplier = Config.Bind("3 - Balance", "Flight stamina multiplier", 1f,
                new ConfigDescription("Multiplier for stamina used while flying. 0 = free flight.", new AcceptableValueRange<float>(0f, 10f)));
            BreathStaminaMultiplier = Config.Bind("3 - Balance", "Breath stamina multiplier", 1f,
                new ConfigDescription("Multiplier for stamina used by dragon breath.", new AcceptableValueRange<float>(0f, 10f)));
            FlightSpeedMultiplier = Config.Bind("3 - Balance", "Flight speed multiplier", 1f,
                new ConfigDescription("Multiplier for flying speed.", new AcceptableValueRange<float>(0.3f, 3f)));

            TransformEffects = Config.Bind("4 - Effects", "Transformation effect", true,
                "Light flash, particles, smoke and the forsaken power surge when someone transforms.");
            PassiveEffects = Config.Bind("4 - Effects", "Aura effects", true,
                "Particle pulses of the frost and inferno auras.");
            DragonParticles = Config.Bind("4 - Effects", "Dragon particles", true,
                "Snowflakes drifting from frost dragons and embers rising from Fader.");
            DragonSounds = Config.Bind("4 - Effects", "Dragon sounds", true,
                "Game sounds of the dragons: roars, wing beats, footsteps, breath, attacks and hurt sounds.");
            CameraShake = Config.Bind("4 - Effects", "Camera shake", true,
                "Camera shake for roars, dive impacts, meteors and Fader's heavy steps.");

            // Per-dragon settings go into the same config file through Dragons.BindConfig, after
            // the general sections.
            Dragons.BindConfig(Config);

            _harmony = new Harmony(Guid);
            // Each patch class is processed on its own, so an exception in one class is counted
            // and logged while the remaining classes still get patched.
            int applied = 0, failed = 0;
            foreach (Type t in typeof(DragonBornPlugin).Assembly.GetTypes())
            {
                // Only types that carry HarmonyPatch directly are processed, because inherited
                // attributes are not searched.
                if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                {
                    continue;
                }
                try
                {
                    // CreateClassProcessor applies all patch methods declared in this one class as
                    // a unit.
                    _harmony.CreateClassProcessor(t).Patch();
                    AppliedPatches.Add(t.Name);
                    applied++;
                }
                catch (Exception e)
                {
                    failed++;
                    Log.LogError($"Could not apply patch {t.Name}: {e.Message}");
                }
            }
            Log.LogInfo($"{ModName} {ModVersion} loaded - {applied} patches applied" + (failed > 0 ? $", {failed} failed" : "") + ".");
        }

        private void Update()
        {
            // Exceptions from ticking and drawing go to Util.LogOnce under separate keys, so an
            // error in the menu never propagates out of Update or OnGUI.
            try { DragonMenu.Tick(); } catch (Exception e) { Util.LogOnce("menu-tick", e); }
        }

        private void OnGUI()
        {
            try { DragonMenu.Draw(); } catch (Exception e) { Util.LogOnce("menu-draw", e); }
        }

        private void OnDestroy()
        {
            // The null check covers the case where Awake threw before the Harmony instance was
            // created.
            _harmony?.UnpatchSelf();
        }
    }

    // ---------------------------------------------------------------------
    // Effects
    // ---------------------------------------------------------------------

    internal class BreathFx
    {
        /// <summary>
        /// Root object that parents both particle systems and the light, so destroying it removes
        /// the whole effect.
        /// </summary>
        private GameObject m_root;
        private ParticleSystem m_core;
        private ParticleSystem m_mist;
        private Light m_light;
        private bool m_fire;
        private float m_baseIntensity;
        private float m_seed;

        /// <summary>
        /// Uses Unity's object-to-bool conversion, so Alive is false once the root is set to null
        /// by Stop or destroyed by the engine.
        /// </summary>
        internal bool Alive => m_root;

        // A cone of fire or mist shot forward from the dragon's mouth while the breath button is held.
        internal static BreathFx Create(BreathDef b, float rangeScale)
        {
            if (DragonBornPlugin.Headless || b == null || MorphFx.Glow == null)
            {
                return null;
            }
            // A random seed per breath offsets the Perlin flicker, so two breaths at the same time
            // don't pulse in step.
            BreathFx f = new BreathFx { m_fire = b.Element == Element.Fire, m_seed = UnityEngine.Random.value * 100f };
            try
            {
                f.m_root = new GameObject("DragonBorn_Breath");
                // Particles live about 0.55 s and travel at range divided by 0.55, so they cover
                // roughly the range. For example, Range 10 with rangeScale 1.5 gives range 15, a
                // speed of about 27.3, and a core speed band of about 23.2 to 28.6.
                float range = Mathf.Max(2f, b.Range * rangeScale);
                float width = Mathf.Max(0.3f, b.Width);
                float speed = range / 0.55f;
                // Core stream.
                f.m_core = MorphFx.MakeSystem(f.m_root.transform, "core", MorphFx.Glow, true, 90f, 0,
                    new Vector2(0.55f * 0.85f, 0.55f * 1.05f), new Vector2(speed * 0.85f, speed * 1.05f),
                    new Vector2(0.45f, 0.75f) * width, b.Color1, b.Color2, f.m_fire ? -0.2f : 0.05f,
                    ParticleSystemSimulationSpace.World, 240);
                // The core cone uses 70% of the breath's half angle and stays narrower than the
                // mist, which uses 90%.
                ConfigureStream(f.m_core, b.HalfAngle * 0.7f, 0.06f * width, 0.25f, 2.8f);
                // Mist/smoke trailing along.
                Material mistMat = MorphFx.Mist;
                // Frost breath always gets a mist layer and falls back to Glow if there is no Mist
                // material, while fire breath gets smoke only when Mist exists.
                if (mistMat != null || !f.m_fire)
                {
                    // Fire trails dark gray smoke and frost trails a pale blue-white mist, with
                    // the second color fainter than the first.
                    Color mc = f.m_fire ? new Color(0.22f, 0.22f, 0.2f, 0.35f) : new Color(0.85f, 0.93f, 1f, 0.22f);
                    Color mc2 = f.m_fire ? new Color(0.1f, 0.1f, 0.1f, 0.25f) : new Color(1f, 1f, 1f, 0.12f);
                    f.m_mist = MorphFx.MakeSystem(f.m_root.transform, "mist", mistMat ?? MorphFx.Glow, true, 28f, 0,
                        new Vector2(0.8f, 1.1f), new Vector2(speed * 0.55f, speed * 0.75f),
                        new Vector2(0.8f, 1.4f) * width, mc, mc2, f.m_fire ? -0.35f : 0.08f,
                        ParticleSystemSimulationSpace.World, 90);
                    ConfigureStream(f.m_mist, b.HalfAngle * 0.9f, 0.1f * width, 0.4f, 3.4f);
                }
                // Light.
                GameObject lo = new GameObject("light");
                lo.transform.SetParent(f.m_root.transform, false);
                // The light sits a quarter of the way along the stream, capped at 3 m; at range 15
                // that gives 3.75, which is capped to 3.
                lo.transform.localPosition = new Vector3(0f, 0f, Mathf.Min(3f, range * 0.25f));
                f.m_light = lo.AddComponent<Light>();
                f.m_light.type = LightType.Point;
                f.m_light.color = b.LightColor;
                // At range 15 the light reaches 4 + 9 = 13 m.
                f.m_light.range = 4f + range * 0.6f;
                f.m_baseIntensity = f.m_fire ? 2.2f : 1.4f;
                f.m_light.intensity = f.m_baseIntensity;
                f.m_light.shadows = LightShadows.None;
                f.m_core.Play();
                if (f.m_mist != null)
                {
                    f.m_mist.Play();
                }
            }
            catch (Exception e)
            {
                Util.LogOnce("breath-fx", e);
                // On failure any partly built root is destroyed and null is returned, so callers
                // never hold a half-built effect.
                if (f.m_root)
                {
                    UnityEngine.Object.Destroy(f.m_root);
                }
                return null;
            }
            return f;
        }

        /// <summary>
        /// The cone angle is clamped to 1–60 degrees and the radius to at least 0.01. Size scales
        /// from sizeFrom to sizeTo over each particle's life, and alpha starts at 0.2, peaks at 12%
        /// of life, drops to 0.7 at 60% and fades to 0 at the end.
        /// </summary>
        private static void ConfigureStream(ParticleSystem ps, float angle, float radius, float sizeFrom, float sizeTo)
        {
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = Mathf.Clamp(angle, 1f, 60f);
            shape.radius = Mathf.Max(0.01f, radius);
            shape.rotation = Vector3.zero;
            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, sizeFrom), new Keyframe(1f, sizeTo)));
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.2f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.9f;
            noise.frequency = 0.8f;
            noise.scrollSpeed = 1.5f;
        }

        /// <summary>
        /// Meant to be called every frame with the mouth position and aim. A near-zero direction
        /// keeps the last rotation, because LookRotation needs a non-zero vector.
        /// </summary>
        internal void SetPose(Vector3 pos, Vector3 dir)
        {
            if (m_root == null)
            {
                return;
            }
            m_root.transform.position = pos;
            if (dir.sqrMagnitude > 0.0001f)
            {
                m_root.transform.rotation = Quaternion.LookRotation(dir.normalized);
            }
            if (m_light != null)
            {
                // Fire flickers faster and wider, between 0.75 and 1.25 times 2.2, while frost
                // varies between 0.9 and 1.1 times 1.4; a noise value of 0.5 gives the base
                // intensity in both cases.
                float flicker = m_fire
                    ? 0.75f + 0.5f * Mathf.PerlinNoise(Time.time * 9f, m_seed)
                    : 0.9f + 0.2f * Mathf.PerlinNoise(Time.time * 3f, m_seed);
                m_light.intensity = m_baseIntensity * flicker;
            }
        }

        /// <summary>
        /// Stops emission but keeps particles already in flight, switches the light off and
        /// destroys the root after 1.4 s so the stream can finish. If that throws, the root is
        /// destroyed at once.
        /// </summary>
        internal void Stop()
        {
            if (m_root == null)
            {
                return;
            }
            try
            {
                if (m_core != null) { m_core.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
                if (m_mist != null) { m_mist.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
                if (m_light != null) { m_light.enabled = false; }
                UnityEngine.Object.Destroy(m_root, 1.4f);
            }
            catch (Exception e)
            {
                Util.LogOnce("breath-stop", e);
                UnityEngine.Object.Destroy(m_root);
            }
            // Clearing the reference makes Alive false right away and turns later SetPose and Stop
            // calls into no-ops, even while the root is still fading out.
            m_root = null;
        }
    }

    // Fades the light on this object to zero over Duration seconds.
    internal class FadeLight : MonoBehaviour
    {
        internal float Duration = 0.7f;
        private Light m_light;
        private float m_start;
        private float m_time;

        private void Awake()
        {
            m_light = GetComponent<Light>();
            // When Light intensity is 0 at Awake, for example because it is set after
            // AddComponent, Update reads the start value again on its first frame.
            m_start = m_light != null ? m_light.intensity : 0f;
        }

        private void Update()
        {
            if (m_light == null)
            {
                return;
            }
            if (m_start <= 0f)
            {
                m_start = m_light.intensity;
            }
            m_time += Time.deltaTime;
            // Duration is floored at 0.05 s. The squared t eases the fade, so halfway through,
            // intensity is still 75% of the start; Lerp clamps t, so the value stays 0 after the
            // end.
            float t = m_time / Mathf.Max(0.05f, Duration);
            m_light.intensity = Mathf.Lerp(m_start, 0f, t * t);
            if (t >= 1f)
            {
                m_light.enabled = false;
            }
        }
    }

    // ---------------------------------------------------------------------
    // Hooks
    // ---------------------------------------------------------------------

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class Patch_PlayerAwake
    {
        /// <summary>
        /// Adds exactly one DragonPlayer per Player object, since the check prevents duplicates;
        /// EnsureWord runs on every player Awake.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance.GetComponent<DragonPlayer>() == null)
                {
                    __instance.gameObject.AddComponent<DragonPlayer>();
                }
                DragonSkill.EnsureWord();
            }
            catch (Exception e)
            {
                Util.LogOnce("player-awake", e);
            }
        }
    }

    // Reroute button presses: primary attack/guard/secondary drive the dragon controls.
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class Patch_SetControls
    {
        /// <summary>
        /// Runs before the game consumes these ref inputs, so zeroing a value here hides that press
        /// from the game. Only the local player's controls are touched.
        /// </summary>
        private static void Prefix(Player __instance,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool dodge)
        {
            DragonPlayer dp = DragonPlayer.Local;
            if (dp == null || dp.Player != __instance)
            {
                return;
            }
            if (dp.Dragon == DragonId.None)
            {
                // In human form the dragon intents are cleared, so no leftover press carries over
                // after turning back.
                dp.WantPrimary = dp.WantBreath = dp.WantSpecial = false;
                return;
            }
            dp.WantPrimary = attack || attackHold;
            dp.WantBreath = block || blockHold;
            // WantSpecial is only set here and never cleared in this method, so a press stays
            // pending until something else resets it.
            if (secondaryAttack)
            {
                dp.WantSpecial = true;
            }

            // Attack, secondary attack and block go only to the dragon, so the player's held
            // weapon or shield never acts.
            attack = attackHold = false;
            secondaryAttack = secondaryAttackHold = false;
            block = blockHold = false;
            DragonDef d = Dragons.Get(dp.Dragon);
            bool flying = dp.IsFlying;
            // If the dragon definition is missing, only the flying rules block jump, crouch and
            // dodge.
            if (flying || (d != null && !d.CanJump))
            {
                jump = false;
            }
            if (flying)
            {
                crouch = false;
            }
            if (flying || dp.IsBreathing || (d != null && !d.CanDodge))
            {
                dodge = false;
            }
        }
    }

    // Flight: take over UpdateMotion while the air control is running.
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class Patch_UpdateMotion
    {
        /// <summary>
        /// Returning false skips the game's UpdateMotion. FlightFixedUpdate returns true when it
        /// has moved the character, and any exception falls back to the game's motion. The object
        /// casts compare references directly, without Unity's overloaded equality.
        /// </summary>
        private static bool Prefix(Character __instance, float dt)
        {
            DragonPlayer dp = DragonPlayer.Local;
            if (dp == null || !dp.IsFlying || (object)dp.Player != __instance)
            {
                return true;
            }
            try
            {
                return !dp.FlightFixedUpdate(dt);
            }
            catch (Exception e)
            {
                Util.LogOnce("flight", e);
                return true;
            }
        }

        /// <summary>
        /// Runs for the local player on every UpdateMotion, flying or not, and also when the prefix
        /// skipped the original.
        /// </summary>
        private static void Postfix(Character __instance, float dt)
        {
            DragonPlayer dp = DragonPlayer.Local;
            if (dp == null || (object)dp.Player != __instance)
            {
                return;
            }
            try
            {
                dp.AfterMotion(dt);
            }
            catch (Exception e)
            {
                Util.LogOnce("after-motion", e);
            }
        }
    }

    // While transformed, the dragon's health bonus is added to the food health total.
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class Patch_TotalFood
    {
        /// <summary>
        /// Raises the food health total by HpBonus, but only while the local player is in dragon
        /// form.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp)
        {
            DragonPlayer dp = DragonPlayer.Local;
            if (dp != null && dp.Player == __instance && dp.Dragon != DragonId.None)
            {
                hp += dp.HpBonus;
            }
        }
    }

    // While you are a dragon you are kin of the wild Drakes: they stop attacking you (and yours).
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
    internal static class Patch_DragonKin
    {
        // Only ever turns an enemy result into false and never makes anyone hostile, so pairs that
        // are already non-enemies are not checked.
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (!__result)
            {
                return;
            }
            try
            {
                if (Kin.AreKin(a, b))
                {
                    __result = false;
                }
            }
            catch (Exception e)
            {
                Util.LogOnce("kin", e);
            }
        }
    }

    internal static class Kin
    {
        /// <summary>
        /// Caches the drake test by Unity instance id, so the prefab name lookup runs once per
        /// creature.
        /// </summary>
        private static readonly Dictionary<int, bool> s_drakes = new Dictionary<int, bool>();

        /// <summary>
        /// Returns true only when exactly one side is a Player, the other side is a wild drake, and
        /// the player is currently a dragon. A player facing a tamed Hatchling fails the tamed
        /// check, so the pair stays enemies.
        /// </summary>
        internal static bool AreKin(Character a, Character b)
        {
            if (a == null || b == null || DragonBornPlugin.DragonKin == null || !DragonBornPlugin.DragonKin.Value)
            {
                return false;
            }
            Player player;
            Character other;
            if (a is Player pa)
            {
                player = pa;
                other = b;
            }
            else if (b is Player pb)
            {
                player = pb;
                other = a;
            }
            else
            {
                return false;
            }
            if (player == null || other == null || other is Player)
            {
                return false;
            }
            return IsWildDrake(other) && DragonPlayer.IsDragon(player);
        }

        private static bool IsWildDrake(Character c)
        {
            int id = c.GetInstanceID();
            if (s_drakes.TryGetValue(id, out bool known))
            {
                return known;
            }
            // Once more than 4000 ids are cached, the whole cache is dropped and rebuilt on
            // demand, which keeps it from growing without limit as creatures spawn.
            if (s_drakes.Count > 4000)
            {
                s_drakes.Clear();
            }
            try
            {
                // A wild drake is a non-boss, untamed character whose prefab name is "Hatchling".
                known = !c.IsBoss() && !c.IsTamed() && Utils.GetPrefabName(c.gameObject) == "Hatchling";
            }
            catch
            {
                // If any check throws, the creature is treated as not a drake, and that answer is
                // cached like any other.
                known = false;
            }
            s_drakes[id] = known;
            return known;
        }
    }
}
