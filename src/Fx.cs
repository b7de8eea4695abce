/*
 * Spawns effect prefabs and plays effect lists, with Spawn as the one gate every effect path
 * passes through: it refuses any prefab that IsSafe rejects and does nothing when
 * DragonBornPlugin.Headless is set. Play, PlaySounds and PlayLoop walk the enabled entries of an
 * EffectList and hand each one to Spawn. PlayPrefab and Smoke look prefabs up by name through
 * ZNetScene. MorphIn and MorphOut combine smoke, MorphFx, Util.Shake and sound lists into the
 * transformation bursts. The per-prefab verdict caches are never cleared, so a verdict holds for
 * the life of the process.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonBorn
{
    // Spawns Valheim effect prefabs and plays sounds. Filters out gameplay
    // prefabs (the avoided pulsing/throwing kind) by component. Everything is
    // a no-op on headless servers.
    internal static class Fx
    {
        /// <summary>
        /// Default lifetime in seconds: Spawn destroys the instance after this delay unless it is
        /// given a lifetime of zero or less.
        /// </summary>
        internal const float MaxLifetime = 12f;

        /// <summary>
        /// IsSafe verdicts keyed by prefab object, filled on first query and never cleared.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> s_safe
            = new Dictionary<GameObject, bool>();
        /// <summary>
        /// IsSoundOnly verdicts, cached the same way as s_safe.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> s_soundOnly
            = new Dictionary<GameObject, bool>();

        /// <summary>
        /// A prefab passes only if neither it nor any child, inactive children included (the true
        /// argument), carries any of the eight listed components, so networked objects and anything
        /// that damages, spawns, drops or can be destroyed are refused. A null prefab returns false
        /// and is not cached.
        /// </summary>
        internal static bool IsSafe(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }
            bool safe;
            if (s_safe.TryGetValue(prefab, out safe))
            {
                return safe;
            }
            safe = prefab.GetComponentInChildren<ZNetView>(true) == null
                && prefab.GetComponentInChildren<Aoe>(true) == null
                && prefab.GetComponentInChildren<IProjectile>(true) == null
                && prefab.GetComponentInChildren<Character>(true) == null
                && prefab.GetComponentInChildren<ItemDrop>(true) == null
                && prefab.GetComponentInChildren<SpawnAbility>(true) == null
                && prefab.GetComponentInChildren<Ragdoll>(true) == null
                && prefab.GetComponentInChildren<IDestructible>(true) == null;
            s_safe[prefab] = safe;
            return safe;
        }

        // A sound-only effect (ZSFX / AudioSource with no particles or meshes).
        private static bool IsSoundOnly(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }
            bool audio;
            if (s_soundOnly.TryGetValue(prefab, out audio))
            {
                return audio;
            }
            // Needs at least one audio component and no particle system or mesh renderer anywhere;
            // for example, a prefab with a ZSFX and a ParticleSystem counts as visual, not
            // sound-only.
            audio = (prefab.GetComponentInChildren<ZSFX>(true) != null
                    || prefab.GetComponentInChildren<AudioSource>(true) != null)
                && prefab.GetComponentInChildren<ParticleSystem>(true) == null
                && prefab.GetComponentInChildren<MeshRenderer>(true) == null
                && prefab.GetComponentInChildren<SkinnedMeshRenderer>(true) == null;
            s_soundOnly[prefab] = audio;
            return audio;
        }

        internal static GameObject Spawn(GameObject prefab, Vector3 pos,
            Quaternion rot, Transform parent = null, float scale = 1f,
            float lifetime = MaxLifetime)
        {
            // Every public play method funnels through here, so an unsafe prefab yields null and
            // callers simply skip it.
            if (DragonBornPlugin.Headless || !IsSafe(prefab))
            {
                return null;
            }
            try
            {
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
                // Scale multiplies the prefab's own local scale: a prefab at 2 with scale 1.5
                // becomes 3. Values near 1 leave the instantiated scale alone.
                if (!Mathf.Approximately(scale, 1f))
                {
                    go.transform.localScale = prefab.transform.localScale * scale;
                }
                if (parent != null)
                {
                    // worldPositionStays is true, so the object keeps pos and rot in world space
                    // instead of being offset by the parent's transform.
                    go.transform.SetParent(parent, true);
                }
                // With a lifetime of zero or less, no timed destroy is scheduled and the caller
                // owns the object, as PlayLoop relies on.
                if (lifetime > 0f)
                {
                    UnityEngine.Object.Destroy(go, lifetime);
                }
                return go;
            }
            catch (Exception e)
            {
                // Failures are reported through Util.LogOnce, keyed per prefab name, and give null
                // like a refused prefab.
                Util.LogOnce("fx-" + prefab.name, e);
                return null;
            }
        }

        /// <summary>
        /// Returns true at the first enabled entry that has a prefab. It does not run IsSafe, so a
        /// list can report effects and still spawn nothing.
        /// </summary>
        internal static bool HasEffects(EffectList list)
        {
            if (list == null || list.m_effectPrefabs == null)
            {
                return false;
            }
            foreach (EffectList.EffectData data in list.m_effectPrefabs)
            {
                if (data != null && data.m_enabled && data.m_prefab != null)
                {
                    return true;
                }
            }
            return false;
        }

        internal static void Play(EffectList list, Vector3 pos, Quaternion rot,
            Transform parent, float scale, float lifetime = MaxLifetime)
        {
            if (DragonBornPlugin.Headless || list == null
                || list.m_effectPrefabs == null)
            {
                return;
            }
            foreach (EffectList.EffectData data in list.m_effectPrefabs)
            {
                if (data == null || !data.m_enabled || data.m_prefab == null)
                {
                    continue;
                }
                // Each entry picks its own rotation. m_attach decides whether it follows the
                // parent, and m_scale decides whether the scale argument applies or the entry
                // stays at 1.
                Quaternion r = data.m_randomRotation ? UnityEngine.Random.rotation : rot;
                // The spawned objects are not returned, so cleanup rests on the lifetime alone.
                Spawn(data.m_prefab, pos, r,
                    data.m_attach ? parent : null,
                    data.m_scale ? scale : 1f, lifetime);
            }
        }

        // The sound-only entries of an effect list, played on their own.
        // Transformation power definitions often pair sound with an aura
        // (e.g. the bear's adrenaline pop = glow decal + ZSFX burst); the
        // sound travels, the decorative part does not.
        internal static void PlaySounds(EffectList list, Vector3 pos, Transform parent)
        {
            if (DragonBornPlugin.Headless || list == null
                || list.m_effectPrefabs == null)
            {
                return;
            }
            foreach (EffectList.EffectData data in list.m_effectPrefabs)
            {
                if (data == null || !data.m_enabled || data.m_prefab == null
                    || !IsSoundOnly(data.m_prefab))
                {
                    continue;
                }
                // Sound entries are spawned unrotated and unscaled, and are removed after 8
                // seconds.
                Spawn(data.m_prefab, pos, Quaternion.identity,
                    data.m_attach ? parent : null, 1f, 8f);
            }
        }

        // Every effect of the list attached to the parent, without a lifetime;
        // the caller removes the returned objects.
        internal static List<GameObject> PlayLoop(EffectList list, Transform parent)
        {
            // Early exits return this empty list, so callers never receive null.
            List<GameObject> objects = new List<GameObject>();
            if (DragonBornPlugin.Headless || list == null
                || list.m_effectPrefabs == null || parent == null)
            {
                return objects;
            }
            foreach (EffectList.EffectData data in list.m_effectPrefabs)
            {
                if (data == null || !data.m_enabled || data.m_prefab == null)
                {
                    continue;
                }
                // Lifetime 0 means no timed destroy, and entries that Spawn refuses are left out
                // of the returned list.
                GameObject go = Spawn(data.m_prefab, parent.position, parent.rotation,
                    parent, 1f, 0f);
                if (go != null)
                {
                    objects.Add(go);
                }
            }
            return objects;
        }

        internal static bool PlayPrefab(string name, Vector3 pos,
            Quaternion rot, float scale = 1f)
        {
            if (DragonBornPlugin.Headless || ZNetScene.instance == null)
            {
                return false;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            // False both when the name is unknown and when Spawn refuses or fails the prefab.
            return prefab != null && Spawn(prefab, pos, rot, null, scale) != null;
        }

        // creature-sized smoke puff (cosmetic ONLY - never something that can hurt)
        private static readonly string[] s_smokeFx =
            { "vfx_odin_despawn", "vfx_spawn", "vfx_prespawn" };

        internal static void Smoke(Vector3 pos, float scale)
        {
            // Tries the names in order and stops at the first one that spawns, so a missing or
            // refused prefab falls through to the next. If none spawns, nothing appears.
            foreach (string name in s_smokeFx)
            {
                if (PlayPrefab(name, pos, Quaternion.identity, scale))
                {
                    return; // first one that exists
                }
            }
        }

        // The local player's own transformation (or the simulation stand-in).
        internal static void MorphIn(Transform player, DragonDef d)
        {
            if (player == null || d == null || DragonBornPlugin.Headless)
            {
                return;
            }
            // Effects are centred one unit above the player's feet.
            Vector3 pos = player.position + Vector3.up * 1f;
            // bigger creature = bigger burst: distance is a size proxy, capped so
            // fx never become unreadable
            float size = d.CamDistance >= 5f ? 1.6f
                : d.CamDistance >= 2.5f ? 1.3f : 1f;
            if (DragonBornPlugin.TransformEffects.Value)
            {
                Smoke(pos, 1.4f * size);         // bigger puff
                MorphFx.Transformation(pos, d.FxColor, d.FxColor2, size, false);
                Util.Shake(pos, 20f, 1.6f);      // right on top of the player
            }
            if (DragonBornPlugin.DragonSounds.Value)
            {
                // The power sound needs both settings enabled, while the creature's alert needs
                // only DragonSounds.
                if (DragonBornPlugin.TransformEffects.Value)
                {
                    // The power-up list plays for 6 seconds, and entries marked m_attach follow
                    // the player.
                    Play(GameSounds.Power(d), player.position, player.rotation,
                        player, 1f, 6f);
                }
                CreatureInfo info = Creatures.Get(d.Id);
                if (info != null && info.Alert != null)
                {
                    // The alert keeps the default 12-second lifetime.
                    Play(info.Alert, pos, player.rotation, player, 1f);
                }
            }
        }

        // Returning to human form (also used for real when losing a battle):
        // the same burst silent, the creature's shimmer back to human tones.
        internal static void MorphOut(Transform player, DragonDef d)
        {
            // Unlike MorphIn, d may be null here; the colours then start from plain white.
            if (player == null || DragonBornPlugin.Headless
                || !DragonBornPlugin.TransformEffects.Value)
            {
                return;
            }
            Vector3 pos = player.position + Vector3.up * 1f;
            Smoke(pos, 1f);
            // Halfway toward white, so a pure red (1,0,0) starts as (1,0.5,0.5).
            Color from = d != null
                ? Color.Lerp(d.FxColor, Color.white, 0.5f) : Color.white;
            // Compared with MorphIn this passes a fixed size of 0.7 and true as the last argument,
            // and the shake below uses a smaller third value.
            MorphFx.Transformation(pos, from,
                new Color(0.85f, 0.8f, 0.7f), 0.7f, true);
            Util.Shake(pos, 20f, 0.6f);
        }
    }
}
