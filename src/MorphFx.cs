/*
 * Builds short-lived particle effects and point lights at world positions, plus one looping mote
 * cloud and a falling meteor that triggers a callback on landing. The Glow and Mist materials are
 * created on first access from the first shader found in a preference list, and both share one
 * texture drawn in code. A failure flag stops later retries. Each builder creates a root object,
 * adds child systems through MakeSystem, shapes them with FlatCircle, Sphere or a custom shape,
 * plays them and schedules the root's destruction. Ambient instead returns its looping object to
 * the caller. Meteor hands its systems and light to MeteorMover, which animates the fall and
 * invokes the impact action.
 */
namespace DragonBorn;

using System;
using UnityEngine;

// All particle effects for the mod: protected particle materials, a factory for
// one particle system, and the transformation / pulse / roar / impact / meteor builders.
internal static class MorphFx
{
    // -- materials -----------------------------------------------------------
    // A soft-dot particle material, built once from the first shader found and
    // kept with HideAndDontSave flags so unloading unused assets can't remove it.
    // If no shader is found the effects are skipped.
    private static Material s_glow;
    /// <summary>
    /// Alpha-blended counterpart of s_glow, used for dust and smoke when a matching shader exists.
    /// </summary>
    private static Material s_mist;
    private static Texture2D s_dot;
    /// <summary>
    /// These flags are set once creation fails and are never reset, so the getters return null from
    /// then on without calling Shader.Find again.
    /// </summary>
    private static bool s_glowFailed, s_mistFailed;

    // Preferred shaders for our own particle textures, tried in order: additive
    // particle shaders for glow, alpha-blended ones for mist.
    private static readonly string[] s_additive =
    {
        "Legacy Shaders/Particles/Additive",
        "Mobile/Particles/Additive",
        "Particles/Additive",
        "Legacy Shaders/Particles/Alpha Blended",
        "Sprites/Default",
    };
    private static readonly string[] s_alpha =
    {
        "Legacy Shaders/Particles/Alpha Blended",
        "Particles/Alpha Blended",
        "Mobile/Particles/Alpha Blended",
        "Sprites/Default",
    };

    /// <summary>
    /// Tries each name in order and keeps the first shader Shader.Find returns. If the list runs
    /// out it returns null, which callers treat as a failure.
    /// </summary>
    private static Material MakeMaterial(string[] shaders, string name)
    {
        Shader shader = null;
        for (int i = 0; i < shaders.Length; i++)
        {
            shader = Shader.Find(shaders[i]);
            if (shader != null) break;
        }
        if (shader == null) return null;
        Material mat = new Material(shader) { name = name, hideFlags = HideFlags.HideAndDontSave };
        mat.mainTexture = Dot;
        // Only shaders that expose _TintColor get the neutral half-grey tint; shaders without that
        // property are left as they are.
        if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        return mat;
    }

    internal static Material Glow
    {
        get
        {
            // Returns the cached material, or null once creation has failed. A destroyed material
            // compares equal to null under Unity's equality, so it would be rebuilt unless the
            // flag is set.
            if (s_glow != null || s_glowFailed) return s_glow;
            try
            {
                s_glow = MakeMaterial(s_additive, "DragonBorn_Glow");
                // Every builder checks Glow, so a missing shader turns off all effects, with one
                // warning under the key "noshader".
                if (s_glow == null) { s_glowFailed = true; Util.WarnOnce("noshader", "No particle shader found - dragon particles are disabled."); }
            }
            catch (Exception e) { s_glowFailed = true; Util.LogOnce("glow-material", e); }
            return s_glow;
        }
    }

    internal static Material Mist
    {
        get
        {
            if (s_mist != null || s_mistFailed) return s_mist;
            // A missing mist shader fails silently, because callers fall back to Glow with `Mist
            // ?? Glow`.
            try { s_mist = MakeMaterial(s_alpha, "DragonBorn_Mist"); if (s_mist == null) s_mistFailed = true; }
            catch (Exception e) { s_mistFailed = true; Util.LogOnce("mist-material", e); }
            return s_mist;
        }
    }

    // Flat white soft-dot, computed once and cached so it can't be unloaded.
    private static Texture2D Dot
    {
        get
        {
            if (s_dot != null) return s_dot;
            const int W = 64;
            // No mipmaps, and Clamp wrapping keeps the faded edges from sampling the opposite
            // border.
            s_dot = new Texture2D(W, W, TextureFormat.RGBA32, false) { name = "DragonBorn_Dot", hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            var px = new Color[W * W];
            for (int y = 0; y < W; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Pixel centres map to the range -1..1, so d is the distance from the texture
                    // centre and reaches 1 at the edge midpoints.
                    float nx = (x + 0.5f) / W * 2f - 1f, ny = (y + 0.5f) / W * 2f - 1f;
                    float d = Mathf.Sqrt(nx * nx + ny * ny);
                    float a = Mathf.Clamp01(1f - d);
                    // The smoothstep softens the linear falloff. At the centre pixel (32,32),
                    // d≈0.022 gives a≈0.978 and then ≈0.998. At the edge pixel (0,31), d≈0.984
                    // gives a≈0.016 and then ≈0.0008. The corners, where d>1, are fully
                    // transparent.
                    a = a * a * (3f - 2f * a);
                    px[y * W + x] = new Color(1f, 1f, 1f, a);
                }
            }
            s_dot.SetPixels(px);
            // Apply uploads the pixel array; SetPixels alone changes only the CPU copy.
            s_dot.Apply();
            return s_dot;
        }
    }

    // -- factory for one child system ---------------------------------------
    internal static ParticleSystem MakeSystem(Transform parent, string name, Material material, bool loop, float rate,
                                              int burst, Vector2 life, Vector2 speed, Vector2 size, Color a, Color b,
                                              float gravity, ParticleSystemSimulationSpace space, int maxParticles)
    {
        // Creates a child object holding a stopped, fully configured system. The caller must add a
        // shape and call Play.
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var ps = go.AddComponent<ParticleSystem>();
        // Unity rejects changes to duration while a system plays, so the new component is stopped
        // and cleared before main is configured.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.playOnAwake = false;
        main.loop = loop;
        main.duration = 1f;
        // Each Vector2 is a (min, max) pair from which Unity picks a random value per particle.
        main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed.x, speed.y);
        main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
        main.startColor = new ParticleSystem.MinMaxGradient(a, b);
        main.gravityModifier = gravity;
        main.simulationSpace = space;
        // Capped at no fewer than 8 particles, whatever the caller passes.
        main.maxParticles = Mathf.Max(8, maxParticles);
        // With Shape scaling, transform scale moves only the spawn shape and not the particle size
        // or speed.
        main.scalingMode = ParticleSystemScalingMode.Shape;

        var emission = ps.emission;
        emission.enabled = true;
        emission.rateOverTime = rate;
        // One burst at time 0 is the only emission for the one-shot effects, which pass a rate of
        // 0. Looping callers pass a burst of 0 and rely on the rate instead.
        if (burst > 0) emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)burst) });

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var gradient = new Gradient();
        // The white colour keys leave each particle's start colour unchanged. Alpha goes 1 → 0.9
        // at 35% of life → 0 at death.
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.35f), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(gradient);

        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        // Particles shrink with easing from full size to 15% over their lifetime.
        sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.15f));

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        // sharedMaterial assigns the cached material directly, so every system uses the same
        // instance.
        renderer.sharedMaterial = material;
        // Billboard draws the dot texture camera-facing.
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return ps;
    }

    /// <summary>
    /// Unity's circle lies in the local XY plane, so the 90° X rotation lays it flat on the ground
    /// and particles fly outward horizontally. A thickness of 0 emits from the rim only, while 1
    /// emits across the whole disc.
    /// </summary>
    private static void FlatCircle(ParticleSystem ps, float radius, float thickness)
    {
        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = Mathf.Max(0.01f, radius);
        shape.radiusThickness = thickness;
        shape.rotation = new Vector3(90f, 0f, 0f);
    }

    /// <summary>
    /// Emits from a sphere around the system's origin. Radius is floored at 0.01, as in FlatCircle.
    /// </summary>
    private static void Sphere(ParticleSystem ps, float radius)
    {
        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = Mathf.Max(0.01f, radius);
    }

    /// <summary>
    /// Adds an unshadowed point light as a child of the effect root and passes the fade time to a
    /// FadeLight component. The light is destroyed with the root at the latest.
    /// </summary>
    private static void Flash(Transform parent, Vector3 localPos, Color color, float range, float intensity, float fade)
    {
        var go = new GameObject("flash");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = range;
        light.intensity = intensity;
        light.shadows = LightShadows.None;
        go.AddComponent<FadeLight>().Duration = fade;
    }

    // -- builders ------------------------------------------------------------
    internal static void Transformation(Vector3 pos, Color color, Color color2, float scale, bool small)
    {
        // Skipped entirely when Headless is set or no glow material could be made.
        if (DragonBornPlugin.Headless || Glow == null) return;
        try
        {
            // The root is not parented, so the effect stays at pos even if the caller moves on.
            var go = new GameObject("DragonBorn_TransformFx") { transform = { position = pos } };
            // small scales only the burst counts: 110, 90 and 70 become 60, 49 and 38 after
            // truncation. Speeds, sizes and radii scale with scale.
            float mul = small ? 0.55f : 1f;

            // Sparks fly up out of the body.
            var sparks = MakeSystem(go.transform, "sparks", Glow, false, 0f, (int)(110 * mul), new Vector2(0.5f, 1.2f),
                new Vector2(3f * scale, 10f * scale), new Vector2(0.12f * scale, 0.38f * scale), color, color2,
                -0.1f, ParticleSystemSimulationSpace.World, 140);
            Sphere(sparks, 0.6f * scale);

            // A ring expands and fades on the ground.
            var ring = MakeSystem(go.transform, "ring", Glow, false, 0f, (int)(90 * mul), new Vector2(0.45f, 0.7f),
                new Vector2(9f * scale, 12f * scale), new Vector2(0.3f * scale, 0.55f * scale), color2, color,
                0f, ParticleSystemSimulationSpace.World, 110);
            // Placed 0.85 below pos so the ring spreads near ground level under a body-centred
            // position.
            ring.transform.localPosition = new Vector3(0f, -0.85f, 0f);
            FlatCircle(ring, 0.4f * scale, 0f);

            // Swirl of dust that orbits while rising.
            var swirl = MakeSystem(go.transform, "swirl", Glow, false, 0f, (int)(70 * mul), new Vector2(0.9f, 1.6f),
                new Vector2(0f, 0.5f), new Vector2(0.15f * scale, 0.3f * scale), color, Color.white,
                -0.35f, ParticleSystemSimulationSpace.World, 90);
            swirl.transform.localPosition = new Vector3(0f, -0.9f, 0f);
            FlatCircle(swirl, 1.1f * scale, 0f);
            // Linear velocity is set to zero constants. orbitalY spins the particles at 4 around
            // the local Y axis and radial -0.4 draws them slowly inward, while gravity -0.35 lifts
            // them.
            var vel = swirl.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            vel.y = new ParticleSystem.MinMaxCurve(0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(4f);
            vel.radial = new ParticleSystem.MinMaxCurve(-0.4f);

            sparks.Play(); ring.Play(); swirl.Play();
            // Range is 10×scale (6×scale when small) with intensity 6 (or 3), handed a 0.7 s fade.
            Flash(go.transform, Vector3.zero, color, (small ? 6f : 10f) * scale, small ? 3f : 6f, 0.7f);
            // The 3 s lifetime outlasts the longest particle life (1.6 s), so every particle
            // finishes before removal.
            UnityEngine.Object.Destroy(go, 3f);
        }
        catch (Exception e) { Util.LogOnce("transform-fx", e); }
    }

    // `rising` – the breath-charge flavour: a sustained rising spiral column.
    internal static void Pulse(Vector3 pos, Color color, Color color2, float radius, int count, bool rising)
    {
        // Also switched off by the PassiveEffects config value, unlike the other builders.
        if (DragonBornPlugin.Headless || !DragonBornPlugin.PassiveEffects.Value || Glow == null) return;
        try
        {
            var go = new GameObject("DragonBorn_PulseFx") { transform = { position = pos } };
            // count sets the burst size and, plus 8 spare slots, the particle cap. In rising mode
            // particles drift slowly up from anywhere on a disc of at least 0.4. Otherwise they
            // fly out from a 0.3 rim at 1.2–1.8× radius per second, so radius 4 gives 4.8–7.2 m/s.
            var sys = MakeSystem(go.transform, "pulse", Glow, false, 0f, count,
                rising ? new Vector2(0.8f, 1.3f) : new Vector2(0.5f, 0.9f),
                rising ? new Vector2(0.2f, 0.8f) : new Vector2(radius * 1.2f, radius * 1.8f),
                new Vector2(0.08f, 0.22f), color, color2,
                rising ? -0.25f : 0f, ParticleSystemSimulationSpace.World, count + 8);
            FlatCircle(sys, rising ? Mathf.Max(0.4f, radius) : 0.3f, rising ? 1f : 0f);
            sys.Play();
            // 2 s outlasts the longest life of 1.3 s.
            UnityEngine.Object.Destroy(go, 2f);
        }
        catch (Exception e) { Util.LogOnce("pulse-fx", e); }
    }

    internal static void Shockwave(Vector3 groundPos, Color color, Color color2, float radius)
    {
        if (DragonBornPlugin.Headless || Glow == null) return;
        try
        {
            // Raised 0.25 above the ground point so the flat rings are not hidden by terrain.
            var go = new GameObject("DragonBorn_RoarFx") { transform = { position = groundPos + Vector3.up * 0.25f } };
            // Radius is floored at 2. Ring speed scales with it: for r = 5, speed 8–9.5 over
            // 0.5–0.6 s carries the ring about 4–5.7 m out.
            float r = Mathf.Max(2f, radius);

            // Expanding shockwave ring + slower inner ring.
            var ring = MakeSystem(go.transform, "ring", Glow, false, 0f, 160, new Vector2(0.5f, 0.6f),
                new Vector2(r * 1.6f, r * 1.9f), new Vector2(0.35f, 0.7f), color, color2, 0f,
                ParticleSystemSimulationSpace.World, 180);
            FlatCircle(ring, 0.5f, 0f);
            var ring2 = MakeSystem(go.transform, "ring2", Glow, false, 0f, 90, new Vector2(0.7f, 0.9f),
                new Vector2(r * 1.0f, r * 1.2f), new Vector2(0.6f, 1.1f), color2, Color.white, -0.15f,
                ParticleSystemSimulationSpace.World, 110);
            FlatCircle(ring2, 0.3f, 0f);

            // Ground dust kick-up.
            var dust = MakeSystem(go.transform, "dust", Mist ?? Glow, false, 0f, 40, new Vector2(0.9f, 1.4f),
                new Vector2(r * 0.5f, r * 0.8f), new Vector2(1.2f, 2.2f),
                new Color(color.r, color.g, color.b, 0.25f), new Color(1f, 1f, 1f, 0.15f), -0.05f,
                ParticleSystemSimulationSpace.World, 60);
            FlatCircle(dust, 0.5f, 0f);

            ring.Play(); ring2.Play(); dust.Play();
            // The flash sits 1.5 above the root and its range grows with the clamped radius (r ×
            // 1.2).
            Flash(go.transform, Vector3.up * 1.5f, color, r * 1.2f, 2.5f, 0.6f);
            UnityEngine.Object.Destroy(go, 3f);
        }
        catch (Exception e) { Util.LogOnce("roar-fx", e); }
    }

    internal static void Impact(Vector3 pos, Color color, Color color2, float radius)
    {
        if (DragonBornPlugin.Headless || Glow == null) return;
        try
        {
            var go = new GameObject("DragonBorn_ImpactFx") { transform = { position = pos + Vector3.up * 0.3f } };
            // Radius is floored at 1.5. It drives shard, ring and smoke speeds and the flash range
            // (r × 2.5).
            float r = Mathf.Max(1.5f, radius);

            // Burst of fire shards flung outward and up.
            var shards = MakeSystem(go.transform, "shards", Glow, false, 0f, 120, new Vector2(0.5f, 1.1f),
                new Vector2(r * 1.5f, r * 3.2f), new Vector2(0.15f, 0.45f), color, color2, 1.2f,
                ParticleSystemSimulationSpace.World, 140);
            var shape = shards.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.4f;
            // The hemisphere opens along local +Z by default, and rotating -90° about X turns it
            // to face +Y, so shards spray upward.
            shape.rotation = new Vector3(-90f, 0f, 0f);

            var ring = MakeSystem(go.transform, "ring", Glow, false, 0f, 110, new Vector2(0.4f, 0.55f),
                new Vector2(r * 2.0f, r * 2.4f), new Vector2(0.4f, 0.8f), color2, color, 0f,
                ParticleSystemSimulationSpace.World, 130);
            FlatCircle(ring, 0.4f, 0f);

            var smoke = MakeSystem(go.transform, "dust", Mist ?? Glow, false, 0f, 36, new Vector2(1f, 1.6f),
                new Vector2(r * 0.6f, r * 1.0f), new Vector2(1.4f, 2.6f),
                new Color(0.75f, 0.75f, 0.72f, 0.3f), new Color(color.r, color.g, color.b, 0.2f), -0.05f,
                ParticleSystemSimulationSpace.World, 50);
            FlatCircle(smoke, 0.6f, 0f);

            shards.Play(); ring.Play(); smoke.Play();
            Flash(go.transform, Vector3.up, color, r * 2.5f, 5f, 0.8f);
            // 3.5 s covers the longest smoke life of 1.6 s.
            UnityEngine.Object.Destroy(go, 3.5f);
        }
        catch (Exception e) { Util.LogOnce("impact-fx", e); }
    }

    // Soft looping motes around the dragon's body.
    internal static GameObject Ambient(Transform parent, DragonDef d, float scaleRatio)
    {
        // Returns null when skipped or on error. Otherwise the caller owns the returned looping
        // object, since nothing here destroys it.
        if (DragonBornPlugin.Headless || Glow == null || d == null) return null;
        try
        {
            // The scale ratio is clamped to 0.5–2. For example, BodyRadius 1.5 at ratio 3 gives r
            // = 3, a rate of 5 + 4×3 = 17 per second and a size factor of 0.7 + 0.9 = 1.6, for
            // sizes of 0.064–0.16.
            float r = d.BodyRadius * Mathf.Clamp(scaleRatio, 0.5f, 2f);
            var go = new GameObject("DragonBorn_Ambient");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, d.OffsetY + r * 0.8f, 0f);
            // World-space simulation leaves motes behind as the parent moves. A negative gravity
            // makes them drift upward when AmbientRise is set, and a small positive one lets them
            // sink.
            var motes = MakeSystem(go.transform, "motes", Glow, true, 5f + 4f * r, 0, new Vector2(1.4f, 2.4f),
                new Vector2(0.05f, 0.35f), new Vector2(0.04f, 0.1f) * (0.7f + 0.3f * r),
                new Color(d.AmbientColor1.r, d.AmbientColor1.g, d.AmbientColor1.b, 0.85f),
                new Color(d.AmbientColor2.r, d.AmbientColor2.g, d.AmbientColor2.b, 0.7f),
                d.AmbientRise ? -0.06f : 0.04f, ParticleSystemSimulationSpace.World, 90);
            Sphere(motes, r);
            motes.Play();
            return go;
        }
        catch (Exception e) { Util.LogOnce("ambient-fx", e); return null; }
    }

    // -- meteor --------------------------------------------------------------
    internal static void Meteor(Vector3 target, float delay, float fall, Color color, Color color2, float size, Action onImpact)
    {
        // Without visuals the impact action still runs: a bare mover stays at target and fires
        // after delay + fall + 0.01 s. It does so only when DragonBornPlugin.Instance is set.
        if (DragonBornPlugin.Headless || Glow == null)
        {
            // Still land the damage after the delay.
            if (onImpact != null && DragonBornPlugin.Instance != null)
            {
                var timer = new GameObject("DragonBorn_MeteorTimer");
                timer.AddComponent<MeteorMover>().Setup(target, target, delay + fall, 0.01f, onImpact, null, null);
            }
            return;
        }
        try
        {
            // Starts 30 units above the target with up to 7 units of random horizontal offset, so
            // each meteor falls at a slight slant.
            Vector3 from = target + new Vector3(UnityEngine.Random.Range(-7f, 7f), 30f, UnityEngine.Random.Range(-7f, 7f));
            var go = new GameObject("DragonBorn_Meteor");
            go.transform.position = from;

            // A looping world-space trail is left along the path, while the local-space head moves
            // with the object. Both stay stopped until MeteorMover plays them after the delay.
            var trail = MakeSystem(go.transform, "trail", Glow, true, 90f, 0, new Vector2(0.35f, 0.6f),
                new Vector2(0f, 0.6f), new Vector2(0.5f * size, 1.0f * size), color, color2,
                -0.1f, ParticleSystemSimulationSpace.World, 120);
            Sphere(trail, 0.3f * size);
            var head = MakeSystem(go.transform, "head", Glow, true, 45f, 0, new Vector2(0.12f, 0.2f),
                new Vector2(0f, 0.2f), new Vector2(1.4f * size, 2.0f * size), Color.white, color,
                0f, ParticleSystemSimulationSpace.Local, 30);
            Sphere(head, 0.1f);

            var lightGo = new GameObject("light");
            lightGo.transform.SetParent(go.transform, false);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = 8f * size;
            // Dark until the fall begins, then driven by MeteorMover.
            light.intensity = 0f;
            light.shadows = LightShadows.None;

            // If anything above throws, the exception is reported and onImpact is never invoked.
            go.AddComponent<MeteorMover>().Setup(from, target, delay, fall, onImpact, new[] { trail, head }, light);
        }
        catch (Exception e) { Util.LogOnce("meteor-fx", e); }
    }
}

// Flies a meteor down to the target, fires the impact, and cleans up.
internal class MeteorMover : MonoBehaviour
{
    private Vector3 m_from, m_to;
    private float m_delay, m_fall, m_time;
    private Action m_onImpact;
    private ParticleSystem[] m_systems;
    private Light m_light;
    private bool m_started, m_landed;

    /// <summary>
    /// Must be called in the same frame as AddComponent, before the first Update. Clamping fall to
    /// at least 0.01 keeps the division in Update finite.
    /// </summary>
    internal void Setup(Vector3 from, Vector3 to, float delay, float fall, Action onImpact, ParticleSystem[] systems, Light light)
    {
        m_from = from; m_to = to; m_delay = Mathf.Max(0f, delay); m_fall = Mathf.Max(0.01f, fall);
        m_onImpact = onImpact; m_systems = systems; m_light = light;
    }

    private void Update()
    {
        // Time counts from creation, so the delay is measured against the same clock as the fall.
        m_time += Time.deltaTime;
        if (m_landed)
        {
            // After landing only the light is dimmed, at 6 per second, so it goes from 3 to 0 in
            // 0.5 s, before the 1.5 s destruction.
            if (m_light != null) m_light.intensity = Mathf.MoveTowards(m_light.intensity, 0f, Time.deltaTime * 6f);
            return;
        }
        if (m_time < m_delay) return;

        if (!m_started)
        {
            m_started = true;
            if (m_systems != null)
                foreach (var ps in m_systems) if (ps != null) ps.Play();
        }

        // t runs 0→1 over the fall. Squaring it eases in: halfway through the time covers only a
        // quarter of the distance, and the last half covers three quarters.
        float t = Mathf.Clamp01((m_time - m_delay) / m_fall);
        // Accelerate into the impact.
        transform.position = Vector3.Lerp(m_from, m_to, t * t);
        // Brightens linearly from 0.5 to 3 as t rises.
        if (m_light != null) m_light.intensity = Mathf.Lerp(0.5f, 3f, t);

        if (t >= 1f)
        {
            // Setting m_landed before the callback ensures the impact fires only once, even if
            // later frames run.
            m_landed = true;
            if (m_systems != null)
                foreach (var ps in m_systems) if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // The callback is guarded so an exception in it cannot skip the scheduled destruction.
            try { m_onImpact?.Invoke(); }
            catch (Exception e) { Util.LogOnce("meteor-impact", e); }
            UnityEngine.Object.Destroy(gameObject, 1.5f);
        }
    }
}
