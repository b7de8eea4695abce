using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonBorn
{
    internal class Puppet
    {
        /// <summary>
        /// Root is the scaled, height-offset holder parented to the player; Model is the stripped
        /// clone beneath it, so moving or scaling Root carries the whole body.
        /// </summary>
        public GameObject Root;
        public GameObject Model;
        public GameObject Ambient;
        public Animator Anim;
        public DragonDef Dragon;
        public CreatureInfo Info;
        public Transform Head;
        /// <summary>
        /// Only gates the camera shake in Step.
        /// </summary>
        public bool IsLocal;
        /// <summary>
        /// Multiplies Dragon.Scale; Animate re-reads it each call, so changing it resizes the body.
        /// </summary>
        public float SizeMul = 1f;

        /// <summary>
        /// Example: Scale 2 with SizeMul 1.5 gives 3.
        /// </summary>
        internal float EffectiveScale { get { return Dragon.Scale * SizeMul; } }
        /// <summary>
        /// Size relative to the profile's default, e.g. EffectiveScale 3 over DefScale 2 gives 1.5;
        /// a DefScale of zero or below yields 1 so nothing divides by zero.
        /// </summary>
        internal float ScaleRatio { get { return Dragon.DefScale > 0f ? EffectiveScale / Dragon.DefScale : 1f; } }

        /// <summary>
        /// Returns null when the player or profile is missing, when running headless, when the
        /// creature has no visual, or when cloning or stripping throws.
        /// </summary>
        internal static Puppet Create(Player player, DragonDef d, float sizeMul, bool local)
        {
            if (player == null || d == null || DragonBornPlugin.Headless) return null;
            CreatureInfo info = Creatures.Get(d.Id);
            if (info == null || info.Visual == null) return null;

            // Build the body under an inactive holder so its scripts are stripped before any of them wake up
            GameObject holder = new GameObject("DragonBorn_PuppetHolder");
            holder.SetActive(false);
            GameObject model;
            try
            {
                // Parented with worldPositionStays false, so the clone keeps its prefab-local
                // transform inside the holder.
                model = UnityEngine.Object.Instantiate(info.Visual, holder.transform, false);
                Strip(model);
            }
            catch (Exception ex)
            {
                Util.LogOnce("puppet-" + d.Name, ex);
                // On failure only the holder is destroyed, which also removes any half-built clone
                // under it.
                UnityEngine.Object.Destroy(holder);
                return null;
            }

            GameObject root = new GameObject("DragonBorn_" + d.Name);
            root.transform.SetParent(player.transform, false);
            // Starting height only; Animate replaces the DefOffsetY part with the ground-fitted
            // offset from GroundOffset.
            root.transform.localPosition = new Vector3(0f, d.DefOffsetY + d.ExtraHeight, 0f);
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one * d.Scale * sizeMul;
            // Moved out before the holder is destroyed, so only the empty holder goes.
            model.transform.SetParent(root.transform, false);
            UnityEngine.Object.Destroy(holder);
            // The prefab may be saved inactive; it is switched on only after Strip has run.
            if (!model.activeSelf) model.SetActive(true);

            Puppet p = new Puppet { Root = root, Model = model, Dragon = d, Info = info, SizeMul = sizeMul, IsLocal = local };

            // The first animator found, inactive ones included, is the one driven; any others
            // still animate but have events switched off below.
            p.Anim = model.GetComponentInChildren<Animator>(true);
            foreach (Animator a in model.GetComponentsInChildren<Animator>(true))
            {
                a.applyRootMotion = false; // root motion would drag the model away from the player
                a.logWarnings = false;
                a.fireEvents = (a == p.Anim); // only ours plays effect/sound animation events
            }
            if (p.Anim != null)
            {
                // AlwaysAnimate keeps the pose and its events updating even when the model is off
                // screen.
                p.Anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                p.Anim.enabled = true;
                p.Anim.gameObject.AddComponent<PuppetEvents>().Owner = p;
                // If this finds no parameters, Animate retries it later.
                p.CacheParams();
            }

            // Foot names that aren't found are skipped, so m_feet may be empty and Step then falls
            // back to the root position.
            foreach (string name in info.Feet)
            {
                Transform t = Utils.FindChild(model.transform, name);
                if (t != null) p.m_feet.Add(t);
            }
            // First match wins in this order; if none exist Head stays null and the camera, mouth
            // and HeadPos use their fallbacks.
            p.Head = Utils.FindChild(model.transform, "Head") ??
                     Utils.FindChild(model.transform, "head") ??
                     Utils.FindChild(model.transform, "Jaw") ??
                     Utils.FindChild(model.transform, "jaw");
            // A random start spreads the first idle sound of several puppets apart.
            p.m_idleTimer = UnityEngine.Random.Range(0f, 4f);
            // GroundOffset eases from this value, so the body starts at the profile height rather
            // than jumping.
            p.m_autoOffset = d.DefOffsetY;
            // Read by UpdateGround to wait 0.25 s after creation.
            p.m_created = Time.time;
            p.InitGroundBones();

            if (DragonBornPlugin.DragonParticles.Value)
                p.Ambient = MorphFx.Ambient(player.transform, d, p.ScaleRatio);
            return p;
        }
        #region Ground fitting

        // The skinned bones that can reach the ground (not wings, tail, jaw, eyes or helper bones)
        private readonly List<Transform> m_groundBones = new List<Transform>();
        /// <summary>
        /// Name of the lowest bone, kept only for the calibration log line.
        /// </summary>
        private string m_groundBone = "-";
        /// <summary>
        /// Lowest bone height below Root in unscaled model units; NaN means nothing has been read
        /// yet.
        /// </summary>
        private float m_groundLow = float.NaN;
        private int m_groundSamples;
        /// <summary>
        /// Adds up only sampled frames and never resets, so the 1.6 s need not be continuous.
        /// </summary>
        private float m_steadyTime;
        /// <summary>
        /// Once set, UpdateGround stops and m_groundLow is final.
        /// </summary>
        private bool m_calibrated;
        private float m_autoOffset;
        private float m_created;

        /// <summary>
        /// Matched as substrings of the lower-cased bone name, so a name only has to contain one of
        /// these to be skipped.
        /// </summary>
        private static readonly string[] s_skipBones = { "wing", "finger", "feather", "membrane", "tail", "cloth", "hair", "ik", "target",
                                                         "pole", "root", "attach", "effect", "fx", "eye", "spawn", "point", "jaw", "tongue", "tooth", "teeth" };

        /// <summary>
        /// Collects every bone any skinned mesh uses, minus mesh root bones and skip-listed names.
        /// If that leaves nothing, all used bones are taken instead so fitting still has data. A
        /// model with no skinned meshes leaves the list empty, and ground fitting then never runs.
        /// </summary>
        private void InitGroundBones()
        {
            HashSet<Transform> used = new HashSet<Transform>();
            HashSet<Transform> roots = new HashSet<Transform>();
            foreach (SkinnedMeshRenderer smr in Model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null) continue;
                if (smr.rootBone != null) roots.Add(smr.rootBone);
                Transform[] bones = smr.bones;
                if (bones == null) continue;
                foreach (Transform t in bones) if (t != null) used.Add(t);
            }
            foreach (Transform t in used)
            {
                if (roots.Contains(t)) continue; // the skeleton root only holds things together
                string n = t.name.ToLowerInvariant();
                bool skip = false;
                foreach (string bad in s_skipBones) if (n.Contains(bad)) { skip = true; break; }
                if (!skip) m_groundBones.Add(t);
            }
            if (m_groundBones.Count == 0) m_groundBones.AddRange(used);
        }

        private void UpdateGround(bool onGround, bool flying, float dt)
        {
            if (!Dragon.SnapToGround || m_calibrated || m_groundBones.Count == 0) return;
            if (Time.time - m_created < 0.25f) return; // let the animator pose the model first
            // Dividing by the world scale turns the measured height into model units, so the
            // reading stays valid after a size change.
            float s = Root.transform.lossyScale.y;
            if (s < 0.0001f) return;

            // sample only on the ground, out of water, with no recent trigger and the body level;
            // until then a single rough reading is kept so there is something to fit to
            bool sample = onGround && !flying && !m_inWater &&
                          Time.time - m_lastTrigger > 1.3f &&
                          Quaternion.Angle(Root.transform.localRotation, Quaternion.identity) < 4f;
            // Outside sampling conditions, only the very first rough reading is taken; later
            // frames return here.
            if (!sample && !float.IsNaN(m_groundLow)) return;

            float low = float.MaxValue;
            string lowName = null;
            foreach (Transform t in m_groundBones)
            {
                if (t == null) continue;
                float h = t.position.y;
                if (h < low) { low = h; lowName = t.name; }
            }
            if (low == float.MaxValue) return;
            // Example: lowest bone at world y 9.2, Root at 10, scale 2 gives -0.4.
            float height = (low - Root.transform.position.y) / s;
            // A rough reading is stored but not counted, so the first real sample replaces it.
            if (!sample) { m_groundLow = height; return; }

            // The first sample replaces the rough reading even if higher; after that only a lower
            // height wins.
            if (m_groundSamples == 0 || height < m_groundLow) { m_groundLow = height; m_groundBone = lowName; }
            m_groundSamples++;
            m_steadyTime += dt;
            // Logged standing height is -m_groundLow times scale, e.g. -(-0.4) x 2 = 0.8 m.
            if (m_steadyTime >= 1.6f)
            {
                m_calibrated = true;
                Util.InfoOnce("ground-" + Dragon.Name, string.Format("{0}: standing height {1:0.00} m at scale {2:0.###} (lowest body part: {3}).",
                    Dragon.Name, -m_groundLow * s, s, m_groundBone));
            }
        }

        // while the pose is still settling, ease toward the ground-fitting height so nothing pops
        private float GroundOffset(float dt)
        {
            if (!Dragon.SnapToGround) return Dragon.DefOffsetY;
            if (!float.IsNaN(m_groundLow))
            {
                float s = Root.transform.lossyScale.y;
                // re-derived every frame from the live scale, so a mid-air size change still lands the feet on the ground
                float target = Mathf.Clamp(-m_groundLow * s, -3f, 6f);
                // Exponential easing that is independent of frame rate: at dt 1/60 it covers about
                // 9.5% of the gap per frame.
                m_autoOffset = Mathf.Lerp(m_autoOffset, target, 1f - Mathf.Exp(-6f * dt));
            }
            // before anything has been read the profile offset is used as-is
            return m_autoOffset;
        }

        #endregion

        #region Model

        /// <summary>
        /// Scripts kept by type name; AudioSources on objects with ZSFX are kept as well.
        /// </summary>
        private static readonly HashSet<string> s_keepScripts = new HashSet<string> { "ZSFX", "LightFlicker" };

        /// <summary>
        /// Removes all other MonoBehaviours, plus joints, rigidbodies, colliders and unkept audio
        /// sources. DestroyImmediate is used so the recount at the end of each pass sees the
        /// removals.
        /// </summary>
        private static void Strip(GameObject model)
        {
            // MonoBehaviours can reference one another through [RequireComponent], so a single removal pass can leave the model full of "required by" leftovers
            for (int pass = 0; pass < 3; pass++)
            {
                bool removedAny;
                foreach (MonoBehaviour mb in model.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    // Failed removals are ignored; a later pass tries again, e.g. once the
                    // component that required it is gone.
                    if (!s_keepScripts.Contains(mb.GetType().Name)) { try { UnityEngine.Object.DestroyImmediate(mb); } catch { } }
                }
                foreach (Joint j in model.GetComponentsInChildren<Joint>(true)) { try { UnityEngine.Object.DestroyImmediate(j); } catch { } }
                foreach (Rigidbody r in model.GetComponentsInChildren<Rigidbody>(true)) { try { UnityEngine.Object.DestroyImmediate(r); } catch { } }
                foreach (Collider c in model.GetComponentsInChildren<Collider>(true)) { try { UnityEngine.Object.DestroyImmediate(c); } catch { } }
                foreach (AudioSource a in model.GetComponentsInChildren<AudioSource>(true))
                    if (a.GetComponent<ZSFX>() == null) { try { UnityEngine.Object.DestroyImmediate(a); } catch { } }
                // Up to three passes, ending early once only kept scripts remain.
                removedAny = false;
                foreach (MonoBehaviour mb in model.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null && !s_keepScripts.Contains(mb.GetType().Name)) removedAny = true;
                if (!removedAny) break;
            }
        }

        #endregion

        #region Animation

        /// <summary>
        /// Hashes for the creature controller's inputs; each is set only if the controller declares
        /// it with the matching type.
        /// </summary>
        private static readonly int s_forward = Animator.StringToHash("forward_speed");
        private static readonly int s_sideway = Animator.StringToHash("sideway_speed");
        private static readonly int s_turn = Animator.StringToHash("turn_speed");
        private static readonly int s_onGround = Animator.StringToHash("onGround");
        private static readonly int s_inWater = Animator.StringToHash("inWater");
        private static readonly int s_flying = Animator.StringToHash("flying");
        private static readonly int s_encumbered = Animator.StringToHash("encumbered");
        private static readonly int s_footstep = Animator.StringToHash("footstep");

        /// <summary>
        /// Maps parameter hash to type, filled by CacheParams; every Set and Trigger call checks it
        /// first.
        /// </summary>
        private readonly Dictionary<int, AnimatorControllerParameterType> m_params = new Dictionary<int, AnimatorControllerParameterType>();
        /// <summary>
        /// Counts CacheParams retries from Animate, capped at 30.
        /// </summary>
        private int m_paramTries;
        /// <summary>
        /// Starts far in the past so the 1.3 s trigger hold in UpdateGround doesn't block early
        /// samples.
        /// </summary>
        private float m_lastTrigger = -10f;

        /// <summary>
        /// Rebuilds the map from the animator's parameters and logs their names once. An exception
        /// leaves the map partly filled or empty, and Animate retries only while it is empty.
        /// </summary>
        private void CacheParams()
        {
            m_params.Clear();
            if (Anim == null) return;
            try
            {
                List<string> names = new List<string>();
                foreach (AnimatorControllerParameter p in Anim.parameters)
                {
                    m_params[p.nameHash] = p.type;
                    names.Add(p.name + "(" + p.type + ")");
                }
                if (names.Count > 0) Util.InfoOnce("params-" + Dragon.Name, Dragon.Name + " animator: " + string.Join(", ", names.ToArray()));
            }
            catch (Exception e) { Util.LogOnce("puppet-params", e); }
        }

        private bool HasFloat(int hash)
        {
            AnimatorControllerParameterType t;
            return m_params.TryGetValue(hash, out t) && t == AnimatorControllerParameterType.Float;
        }
        /// <summary>
        /// A missing parameter, or one of another type, is skipped silently rather than passed to
        /// the animator.
        /// </summary>
        private void SetFloat(int hash, float value) { if (HasFloat(hash)) Anim.SetFloat(hash, value); }
        private void SetBool(int hash, bool value)
        {
            AnimatorControllerParameterType t;
            if (m_params.TryGetValue(hash, out t) && t == AnimatorControllerParameterType.Bool) Anim.SetBool(hash, value);
        }

        /// <summary>
        /// Returns false for no animator, an empty name, or a name that isn't a trigger parameter.
        /// A fired trigger stamps m_lastTrigger, which holds ground sampling off for 1.3 s.
        /// </summary>
        internal bool Trigger(string name)
        {
            if (Anim == null || string.IsNullOrEmpty(name)) return false;
            int hash = Animator.StringToHash(name);
            AnimatorControllerParameterType t;
            if (!m_params.TryGetValue(hash, out t) || t != AnimatorControllerParameterType.Trigger) return false;
            Anim.SetTrigger(hash);
            m_lastTrigger = Time.time;
            return true;
        }

        /// <summary>
        /// Tries the attack's picked animation, then its base animation name, then that name with
        /// "0" appended; the first existing trigger fires.
        /// </summary>
        internal bool TriggerAttack(CreatureAttack ca)
        {
            if (ca == null || ca.Attack == null) return false;
            return Trigger(ca.PickAnimation()) ||
                   Trigger(ca.Attack.m_attackAnimation) ||
                   Trigger(ca.Attack.m_attackAnimation + "0");
        }

        /// <summary>
        /// Fires only the first name that exists; an empty list returns false.
        /// </summary>
        internal bool TriggerAny(params string[] names)
        {
            foreach (string n in names) if (Trigger(n)) return true;
            return false;
        }

        internal void Animate(Transform player, Vector3 velocity, float turn, bool onGround, bool inWater, bool flying, bool diving, float dt)
        {
            if (Root == null) return;
            // Set before UpdateGround, which reads it to decide whether to sample.
            m_inWater = inWater;
            UpdateGround(onGround, flying, dt);
            Root.transform.localPosition = new Vector3(0f, GroundOffset(dt) + Dragon.ExtraHeight, 0f);

            // keep the scale in step with size changes
            float es = EffectiveScale;
            // Only x is compared because the scale is always uniform; Approximately avoids
            // reassigning over tiny float drift.
            if (!Mathf.Approximately(Root.transform.localScale.x, es))
                Root.transform.localScale = Vector3.one * es;

            Quaternion target = Quaternion.identity;
            if (flying)
            {
                // Horizontal speed in the player's frame, used as the run in the pitch angle.
                Vector3 rel = player.InverseTransformDirection(velocity);
                float horizontal = new Vector2(rel.x, rel.z).magnitude;
                float limit = diving ? 70f : 35f; // pitch the body, not just the head, steeper while diving
                // Example: falling at 10 with horizontal 10 gives atan2(-10,10) = -45°, negated to
                // 45 (nose down), then clamped to 35 unless diving. Flooring horizontal at 3 stops
                // a hover from pitching to 90°.
                float pitch = Mathf.Clamp(-Mathf.Atan2(velocity.y, Mathf.Max(horizontal, 3f)) * Mathf.Rad2Deg, -limit, limit);
                // Example: turn 1 gives -25° of bank, held within ±30°.
                float bank = Mathf.Clamp(-turn * 25f, -30f, 30f);
                target = Quaternion.Euler(pitch, 0f, bank);
            }
            // When not flying the target is identity, so the body eases back to level at rate 5.
            Root.transform.localRotation = Quaternion.Slerp(Root.transform.localRotation, target, 1f - Mathf.Exp(-5f * dt));

            if (Anim == null) return;
            // Keeps retrying the parameter cache for up to 30 calls while it is empty.
            if (m_params.Count == 0 && m_paramTries < 30) { m_paramTries++; CacheParams(); }

            Vector3 localVel = player.InverseTransformDirection(velocity);
            SetFloat(s_forward, localVel.z);
            SetFloat(s_sideway, localVel.x);
            SetFloat(s_turn, turn);
            SetBool(s_onGround, onGround);
            SetBool(s_inWater, inWater);
            SetBool(s_flying, flying);
            // Always false, so a controller with this input never plays its encumbered state.
            SetBool(s_encumbered, false);
        }

        /// <summary>
        /// Head height above the player plus 0.15 scaled, held to 0.5..8. Without a head: e.g.
        /// BodyRadius 2, ratio 1 and Root offset 0.5 give 3.1.
        /// </summary>
        internal float CameraPivotHeight(Transform player)
        {
            float s = ScaleRatio;
            if (Head != null && Root != null) return Mathf.Clamp(Head.position.y - player.position.y + 0.15f * s, 0.5f, 8f);
            return Mathf.Clamp(Dragon.BodyRadius * 1.3f * s + (Root != null ? Root.transform.localPosition.y : 0f), 0.5f, 8f);
        }

        internal Vector3 MouthPos(Transform player)
        {
            // With a head, the mouth sits MouthOffset (scaled) ahead along the body's facing;
            // otherwise it is Mouth.x forward and Mouth.y up in the player's frame, plus OffsetY.
            if (Head != null && Root != null) return Head.position + Root.transform.forward * (Dragon.MouthOffset * ScaleRatio);
            float s = ScaleRatio;
            return player.position + player.forward * (Dragon.Mouth.x * s) + Vector3.up * (Dragon.Mouth.y * s + Dragon.OffsetY);
        }

        private Vector3 HeadPos
        {
            // Without a head bone, sounds start 1.5 m above Root.
            get { return Head != null ? Head.position : Root.transform.position + Vector3.up * 1.5f; }
        }

        #endregion

        #region Looks & attachments

        private static readonly int s_hue = Shader.PropertyToID("_Hue");
        private static readonly int s_sat = Shader.PropertyToID("_Saturation");
        private static readonly int s_val = Shader.PropertyToID("_Value");

        /// <summary>
        /// m_renderers and m_baseHsv are parallel lists matched by index.
        /// </summary>
        private readonly List<Renderer> m_renderers = new List<Renderer>();
        private readonly List<Vector3> m_baseHsv = new List<Vector3>();
        private MaterialPropertyBlock m_mpb;
        private bool m_lookInit;

        /// <summary>
        /// Runs once, lazily on the first ApplyLook. Keeps only mesh renderers whose shared
        /// material has _Hue, and records that material's hue, saturation and value; missing
        /// saturation or value count as 0.
        /// </summary>
        private void InitLook()
        {
            if (m_lookInit || Model == null) return;
            m_lookInit = true;
            int n = 0;
            foreach (Renderer r in Model.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                Material m = r.sharedMaterial;
                if (m == null || !m.HasProperty(s_hue)) continue;
                m_renderers.Add(r);
                m_baseHsv.Add(new Vector3(m.GetFloat(s_hue), m.HasProperty(s_sat) ? m.GetFloat(s_sat) : 0f, m.HasProperty(s_val) ? m.GetFloat(s_val) : 0f));
                n++;
            }
            Util.InfoOnce("look-" + Dragon.Name, n > 0 ? string.Format("{0} model: {1} part(s) can be recolored.", Dragon.Name, n)
                                                        : Dragon.Name + " model: no recolorable parts found - dragon colors won't change this model.");
        }

        /// <summary>
        /// The look is applied as offsets on each renderer's own base values through a property
        /// block, so shared materials are never changed.
        /// </summary>
        internal void ApplyLook(DragonLook look)
        {
            InitLook();
            if (m_renderers.Count == 0) return;
            if (m_mpb == null) m_mpb = new MaterialPropertyBlock();
            bool natural = look.IsNatural;
            for (int i = 0; i < m_renderers.Count; i++)
            {
                Renderer r = m_renderers[i];
                if (r == null) continue;
                try
                {
                    // A natural look clears the renderer's whole property block.
                    if (natural) { r.SetPropertyBlock(null); continue; }
                    Vector3 b = m_baseHsv[i];
                    // The current block is read first so any other properties already on it are
                    // kept.
                    r.GetPropertyBlock(m_mpb);
                    m_mpb.SetFloat(s_hue, b.x + look.Hue);
                    m_mpb.SetFloat(s_sat, b.y + look.Saturation);
                    m_mpb.SetFloat(s_val, b.z + look.Value);
                    r.SetPropertyBlock(m_mpb);
                }
                catch (Exception e) { Util.LogOnce("look-apply", e); }
            }
        }

        // hides the dragon and its ambient effects
        internal void SetHidden(bool hidden)
        {
            if (Root != null) Root.SetActive(!hidden);
            if (Ambient != null) Ambient.SetActive(!hidden);
            // Hiding stops the fly loop; TickSounds starts a new one on its next flying call with
            // sounds on.
            if (hidden) StopFlyLoop();
        }

        #endregion

        #region Sound effects

        private readonly List<Transform> m_feet = new List<Transform>();
        private bool m_wasGrounded = true;
        /// <summary>
        /// -1 means no health reading yet, so the first call can't play a hurt sound.
        /// </summary>
        private float m_lastHealth = -1f;
        private readonly List<GameObject> m_attachments = new List<GameObject>();
        private float m_lastStep;
        /// <summary>
        /// Last footstep curve value, compared for a sign change.
        /// </summary>
        private float m_footCurve;
        /// <summary>
        /// Distance walked since the last distance-based step.
        /// </summary>
        private float m_distance;
        private float m_idleTimer;
        private float m_airTime;
        private float m_lastHurt;
        private float m_speed;
        private bool m_inWater;
        private List<GameObject> m_flyLoop;
        /// <summary>
        /// Full-path hash of the state that spawned the current attachments; each attach event
        /// overwrites it.
        /// </summary>
        private int m_attachState;

        // Footstep, jump, idle and hurt sounds follow the creature's own effects; animation events arrive through PuppetEvents.
        internal void TickSounds(Player player, Vector3 velocity, bool onGround, bool inWater, bool flying, float dt)
        {
            if (Root == null || Info == null) return;
            // Runs even with sounds off, so attachments are still cleaned up.
            UpdateAttachments();
            bool sounds = DragonBornPlugin.DragonSounds.Value;
            m_speed = new Vector2(velocity.x, velocity.z).magnitude;
            m_inWater = inWater;

            if (sounds && flying)
            {
                // Started once and kept until flight or sound stops.
                if (m_flyLoop == null) m_flyLoop = Fx.PlayLoop(Info.FlyLoop, Root.transform);
            }
            else if (!sounds || !flying)
            {
                if (m_flyLoop != null) StopFlyLoop();
            }

            if (!sounds)
            {
                // Grounded state is tracked even when silent, so turning sounds back on doesn't
                // fire a false jump or landing.
                m_wasGrounded = onGround;
                return;
            }

            if (onGround && !flying)
            {
                if (HasFloat(s_footstep))
                {
                    // models with a 'footstep' curve take a step wherever the curve changes sign
                    float c = Anim.GetFloat(s_footstep);
                    // Example: the curve going from 0.2 to -0.1 steps, but only above 0.3 m/s.
                    // Mathf.Sign treats 0 as positive.
                    if (Mathf.Sign(c) != Mathf.Sign(m_footCurve) && m_speed > 0.3f) Step(null, false);
                    m_footCurve = c;
                }
                else if (!Info.HasStepEvents)
                {
                    // models without step events step by distance travelled
                    m_distance += m_speed * dt;
                    // Example: Stride 3 at ratio 0.25 is floored at 0.4, giving 1.2 m.
                    float stride = Info.Footless ? Info.FootlessDistance : Dragon.Stride * Mathf.Max(0.4f, ScaleRatio);
                    // The counter resets to zero and drops the overshoot.
                    if (m_distance >= stride) { m_distance = 0f; Step(null, false); }
                }
            }

            if (!flying)
            {
                // A jump needs leaving the ground with upward speed over 2.5.
                if (m_wasGrounded && !onGround && velocity.y > 2.5f)
                    Fx.Play(Info.Jump, Root.transform.position, Root.transform.rotation, null, 1f, Fx.MaxLifetime);
                // Landings count only after 0.45 s in the air, so small hops stay quiet.
                if (!m_wasGrounded && onGround && m_airTime > 0.45f) Step(null, true);
            }
            m_airTime = onGround ? 0f : m_airTime + dt;
            m_wasGrounded = onGround;

            m_idleTimer += dt;
            // The interval is held to 6..30 s and the chance to at least 40%.
            if (m_idleTimer >= Mathf.Clamp(Info.IdleInterval, 6f, 30f))
            {
                m_idleTimer = 0f;
                if (UnityEngine.Random.value < Mathf.Max(0.4f, Info.IdleChance))
                    Fx.Play(Info.Idle, HeadPos, Root.transform.rotation, Root.transform, 1f, Fx.MaxLifetime);
            }

            float h = player.GetHealth();
            // A hurt sound needs a drop of more than 0.5 health and at least 0.35 s since the last
            // one.
            if (m_lastHealth >= 0f && h < m_lastHealth - 0.5f && Time.time - m_lastHurt > 0.35f)
            {
                m_lastHurt = Time.time;
                Fx.Play(Info.Hit, HeadPos, Root.transform.rotation, null, 1f, Fx.MaxLifetime);
            }
            m_lastHealth = h;
        }

        internal void PlayRoarSound()
        {
            if (Root == null || Info == null || !DragonBornPlugin.DragonSounds.Value) return;
            // Falls back to the idle sound when the creature has no alert effect.
            if (Fx.HasEffects(Info.Alert)) { Fx.Play(Info.Alert, HeadPos, Root.transform.rotation, Root.transform, 1f, Fx.MaxLifetime); return; }
            Fx.Play(Info.Idle, HeadPos, Root.transform.rotation, Root.transform, 1f, Fx.MaxLifetime);
        }

        internal void PlayWings()
        {
            if (Root == null || Info == null || !DragonBornPlugin.DragonSounds.Value) return;
            Fx.Play(Info.Jump, Root.transform.position, Root.transform.rotation, null, 1f, Fx.MaxLifetime);
        }

        /// <summary>
        /// Clearing m_lastStep stops the 0.2 s throttle from swallowing the landing.
        /// </summary>
        internal void Land() { m_lastStep = 0f; Step(null, true); }

        private Transform LowestFoot()
        {
            Transform best = null;
            foreach (Transform t in m_feet)
                if (t != null && (best == null || t.position.y < best.position.y)) best = t;
            return best;
        }

        /// <summary>
        /// Looks among the known feet first, then anywhere in the model.
        /// </summary>
        private Transform FindFoot(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (Transform t in m_feet) if (t != null && t.name == name) return t;
            return Utils.FindChild(Model.transform, name);
        }

        private void Step(string footName, bool land)
        {
            if (Root == null || Info == null) return;
            if (Time.time - m_lastStep < 0.2f) return; // at most 5 steps a second
            m_lastStep = Time.time;
            Transform foot = FindFoot(footName) ?? LowestFoot();
            Vector3 pos = foot != null ? foot.position : Root.transform.position;

            // The shake comes before the sound check, so it still happens with sounds off.
            if (Dragon.HeavySteps && IsLocal)
                Util.Shake(pos, 14f, land ? 0.8f : 0.15f);

            // Example: 7 m/s is Run, 4 is Jog, 2 is Walk; water and landing take priority.
            FootStep.MotionType motion = land ? FootStep.MotionType.Land
                                        : m_inWater ? FootStep.MotionType.Swimming
                                        : m_speed > 6.5f ? FootStep.MotionType.Run
                                        : m_speed > 3f ? FootStep.MotionType.Jog
                                        : FootStep.MotionType.Walk;
            if (!DragonBornPlugin.DragonSounds.Value) return;
            FootStep.StepEffect effect = BestStep(motion);
            // use the running impact on landing when the creature has no landing effect of its own
            if (effect == null && land) effect = BestStep(FootStep.MotionType.Run);
            if (effect == null || effect.m_effectPrefabs == null) return;
            foreach (GameObject pf in effect.m_effectPrefabs)
                if (pf != null) Fx.Spawn(pf, pos, Quaternion.identity, null, 1f, Fx.MaxLifetime);
        }

        // The creature's step effect for this motion on ordinary ground (or water); otherwise the first one for the motion.
        private FootStep.StepEffect BestStep(FootStep.MotionType motion)
        {
            // Motion and material are flag masks; ordinary ground matches any of four materials.
            FootStep.GroundMaterial g = m_inWater ? FootStep.GroundMaterial.Water
                : FootStep.GroundMaterial.Default | FootStep.GroundMaterial.Mud | FootStep.GroundMaterial.Grass | FootStep.GroundMaterial.GenericGround;
            FootStep.StepEffect fallback = null;
            foreach (FootStep.StepEffect s in Info.Steps)
            {
                if (s == null || (s.m_motionType & motion) == 0) continue;
                if ((s.m_material & g) != 0) return s;
                if (fallback == null) fallback = s;
            }
            return fallback;
        }

        internal void OnFootStepEvent(AnimationEvent e)
        {
            if (Root == null) return;
            // Steps from animation are ignored while airborne, judged by the last TickSounds call.
            if (!m_wasGrounded) return;
            Step(e != null ? e.stringParameter : null, false);
        }

        internal void OnEffectEvent(AnimationEvent e)
        {
            if (Root == null || e == null || !DragonBornPlugin.DragonSounds.Value) return;
            GameObject prefab = e.objectReferenceParameter as GameObject;
            if (prefab == null) return;
            Transform at = !string.IsNullOrEmpty(e.stringParameter) ? Utils.FindChild(Model.transform, e.stringParameter) : null;
            if (at == null) at = Model.transform;
            // Spawned at the named bone or the model root, scaled with the body.
            Fx.Spawn(prefab, at.position, at.rotation, null, EffectiveScale, Fx.MaxLifetime);
        }

        /// <summary>
        /// Parents the spawned effect to the named bone at zero offset and records the current
        /// state; UpdateAttachments removes it once that state ends.
        /// </summary>
        internal void OnAttachEvent(AnimationEvent e)
        {
            if (Root == null || e == null) return;
            GameObject prefab = e.objectReferenceParameter as GameObject;
            if (prefab == null || string.IsNullOrEmpty(e.stringParameter)) return;
            Transform bone = Utils.FindChild(Model.transform, e.stringParameter);
            if (bone == null) return;
            GameObject go = Fx.Spawn(prefab, bone.position, bone.rotation, null, 1f, Fx.MaxLifetime);
            if (go == null) return;
            go.transform.SetParent(bone, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            m_attachments.Add(go);
            m_attachState = e.animatorStateInfo.fullPathHash;
        }

        private void UpdateAttachments()
        {
            if (m_attachments.Count == 0 || Anim == null) return;
            int state = Anim.GetCurrentAnimatorStateInfo(0).fullPathHash;
            int next = Anim.GetNextAnimatorStateInfo(0).fullPathHash;
            // Attachments live while layer 0's current or next state is the one that spawned them;
            // otherwise every attachment is destroyed at once.
            if (state == m_attachState || next == m_attachState) return;
            foreach (GameObject go in m_attachments) if (go != null) UnityEngine.Object.Destroy(go);
            m_attachments.Clear();
        }

        private void StopFlyLoop()
        {
            if (m_flyLoop == null) return;
            foreach (GameObject go in m_flyLoop) if (go != null) UnityEngine.Object.Destroy(go);
            m_flyLoop = null;
        }

        /// <summary>
        /// Destroys the fly loop, attachments, ambient effect and Root (and the model with it),
        /// then nulls the references so later calls return early.
        /// </summary>
        internal void Destroy()
        {
            StopFlyLoop();
            foreach (GameObject go in m_attachments) if (go != null) UnityEngine.Object.Destroy(go);
            m_attachments.Clear();
            if (Ambient != null) UnityEngine.Object.Destroy(Ambient);
            if (Root != null) UnityEngine.Object.Destroy(Root);
            Ambient = null;
            Root = null;
            Model = null;
            Anim = null;
            Head = null;
        }

        #endregion
    }
}
