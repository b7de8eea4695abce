/*
 * Turns the local player into a dragon form and shows that form on every peer. The owner's Update
 * runs LocalUpdate, which handles the transform key, unlock checks, passives, breath, the primary
 * attack, the roar or dive special, takeoff and queued hits. LocalUpdate writes form, flight,
 * dive, breath, hidden, aim and look values into the player's ZDO, and sends one-off visual
 * actions through the RpcAct RPC. Unless the plugin is headless, SyncVisual on each peer reads
 * those ZDO values to build a Puppet, hide the viking renderers and run breath effects. LateUpdate
 * then animates the puppet from the observed transform. FlightFixedUpdate and AfterMotion handle
 * flight, diving and fall damping per physics step, using the same flight fields as LocalUpdate.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonBorn
{
    public class DragonPlayer : MonoBehaviour
    {
        /// <summary>
        /// Kinds of replicated visual action. RPC_Act casts the received int back to this enum, so
        /// each member's position is the number peers exchange (Primary 0, Roar 1, DiveStart 2,
        /// DiveImpact 3). Reordering the members changes what every receiver plays.
        /// </summary>
        internal enum Act
        {
            Primary,
            Roar,
            DiveStart,
            DiveImpact
        }

        /// <summary>
        /// Registered in Awake with the RPC_Act handler. Every InvokeRPC call in this class passes
        /// 0L as the target peer.
        /// </summary>
        private const string RpcAct = "DragonBorn_Act";

        // ---------- ZDO keys ----------
        internal static readonly int ZDragon = "dragonborn_form".GetStableHashCode();
        /// <summary>
        /// Keys are built with GetStableHashCode so every peer computes the same ints. ZDragon
        /// holds the form id as an int, with 0 meaning none. ZFly, ZHidden, ZBreath and ZDive are
        /// bools. ZAim is the breath pitch in degrees. ZHue, ZSat, ZVal and ZSize describe the
        /// look. Only the owner writes them, through the SetZdo helpers; every peer reads them.
        /// </summary>
        internal static readonly int ZFly = "dragonborn_fly".GetStableHashCode();
        internal static readonly int ZHidden = "dragonborn_hidden".GetStableHashCode();
        internal static readonly int ZBreath = "dragonborn_breath".GetStableHashCode();
        internal static readonly int ZAim = "dragonborn_aim".GetStableHashCode();
        internal static readonly int ZDive = "dragonborn_dive".GetStableHashCode();
        internal static readonly int ZHue = "dragonborn_hue".GetStableHashCode();
        internal static readonly int ZSat = "dragonborn_sat".GetStableHashCode();
        internal static readonly int ZVal = "dragonborn_val".GetStableHashCode();
        internal static readonly int ZSize = "dragonborn_size".GetStableHashCode();

        /// <summary>
        /// Reassigned every Update by the component whose Player is the local player, and cleared
        /// in OnDestroy.
        /// </summary>
        internal static DragonPlayer Local;

        /// <summary>
        /// Both are fetched in Awake from the same GameObject. Valid requires both, plus a live
        /// ZDO.
        /// </summary>
        internal Player Player { get; private set; }
        private ZNetView m_nview;

        /// <summary>
        /// The owner-side form; None means viking shape. Only Morph and Revert change it. Remote
        /// peers never rely on it and use ReadDragon instead.
        /// </summary>
        internal DragonId Dragon { get; private set; } = DragonId.None;
        /// <summary>
        /// Set in Morph from the dragon's base health and the scaling factors, and zeroed in
        /// Revert.
        /// </summary>
        internal float HpBonus { get; private set; }

        // visuals
        private DragonId m_shown = DragonId.None;
        /// <summary>
        /// Built by RebuildPuppet on every peer from the ZDO form. m_shown records which dragon it
        /// represents, so SyncVisual can detect a change.
        /// </summary>
        private Puppet m_puppet;
        /// <summary>
        /// Holds only the viking renderers this component forced off, so ShowPlayerModel re-enables
        /// exactly those. s_tmpRenderers is a shared scratch list, cleared before and after each
        /// use.
        /// </summary>
        private readonly List<Renderer> m_hidden = new List<Renderer>();
        private static readonly List<Renderer> s_tmpRenderers = new List<Renderer>();
        /// <summary>
        /// Countdown to the next full renderer rescan in AnimatePuppet, which runs every 0.25 s.
        /// </summary>
        private float m_rescanTimer;
        /// <summary>
        /// m_lastPos, m_vel, m_lastYaw and m_turn estimate speed and turning from frame-to-frame
        /// transform changes. Remote players move only through the network transform, so this is
        /// how their puppet motion is driven.
        /// </summary>
        private Vector3 m_lastPos;
        private Vector3 m_vel;
        private float m_lastYaw;
        private float m_turn;
        private float m_passiveFxTimer;
        /// <summary>
        /// While true, the next RebuildPuppet skips the morph-in and morph-out effects. A peer that
        /// first sees a player already in dragon form therefore just shows the dragon.
        /// </summary>
        private bool m_firstSync = true;
        /// <summary>
        /// Last flying state shown, so the wing animation plays once on each takeoff edge.
        /// </summary>
        private bool m_shownFlying;

        // flight (local)
        internal bool IsFlying => m_flying;
        /// <summary>
        /// m_flying covers both powered flight and gliding. m_gliding is the stamina-exhausted
        /// descent inside flight. m_safeFall caps the falling speed after leaving form, or after a
        /// morph, while in the air.
        /// </summary>
        private bool m_flying,
            m_gliding,
            m_safeFall;
        /// <summary>
        /// FlightFixedUpdate ignores nearby ground for 0.7 s after this time, so a takeoff close to
        /// the ground does not end at once.
        /// </summary>
        private float m_flyStart;
        /// <summary>
        /// Smoothed velocity that flight and dive write onto the rigidbody each physics step.
        /// </summary>
        private Vector3 m_flightVel;
        /// <summary>
        /// Time spent off the ground while not flying. Takeoff requires more than 0.12 s, which at
        /// 60 fps is about eight frames.
        /// </summary>
        private float m_airTime;
        /// <summary>
        /// Flight time accumulated toward the next skill raise, which happens every 10 s.
        /// </summary>
        private float m_flySkillTimer;

        // dive
        private bool m_diving;
        /// <summary>
        /// m_diveStart gives a 0.1 s grace before impact checks and a 3 s cutoff. m_diveDir is
        /// fixed when the dive starts.
        /// </summary>
        private float m_diveStart;
        private Vector3 m_diveDir;
        internal bool IsBreathing => m_breathing;

        // breath
        private bool m_breathing,
            m_breathDenied;
        /// <summary>
        /// Countdown to the next breath damage tick, one every 0.25 s while breathing.
        /// </summary>
        private float m_breathTick;
        /// <summary>
        /// Throttles the ZAim write to once every 0.15 s during a breath.
        /// </summary>
        private float m_aimSyncTimer;
        /// <summary>
        /// The breath visual exists on every peer that sees the breath flag, and is separate from
        /// the local damage ticks.
        /// </summary>
        private BreathFx m_breathFx;
        /// <summary>
        /// Re-triggers the cast animation and sounds every 1.1 s while the breath effect runs.
        /// </summary>
        private float m_breathAnimTimer;

        // cooldowns & input
        private float m_primaryCd,
            m_globalCd,
            m_roarCd,
            m_diveCd;
        /// <summary>
        /// Input intents read by LocalUpdate; this class only clears them. WantSpecial is cleared
        /// every frame after it is checked, so each setting fires at most once. WantPrimary and
        /// WantBreath keep their value until changed elsewhere, or reset by Morph or Revert.
        /// </summary>
        internal bool WantPrimary,
            WantBreath,
            WantSpecial;
        /// <summary>
        /// m_passiveTimer runs EnsureBlood once per second. m_auraTimer paces aura pulses at 1.5 s.
        /// </summary>
        private float m_passiveTimer,
            m_auraTimer;
        /// <summary>
        /// m_effectCheckTimer re-checks the form effect once per second. m_unlockTimer starts at 3,
        /// so the first unlock check happens 3 s after spawn and then every 5 s.
        /// </summary>
        private float m_effectCheckTimer,
            m_unlockTimer = 3f;
        /// <summary>
        /// When it reaches zero, SyncVisual re-reads the look. SetLook zeroes it to force an
        /// immediate refresh.
        /// </summary>
        private float m_lookCheckTimer;
        /// <summary>
        /// Last attached state written to ZHidden, so the ZDO is written only when it changes.
        /// </summary>
        private bool m_hiddenSent;
        /// <summary>
        /// State of the current transform-key press: whether it is held, whether the hold already
        /// cycled, and how long it has been held.
        /// </summary>
        private bool m_keyHeld,
            m_keyHandled;
        private float m_keyTime;
        /// <summary>
        /// A press released before 0.35 s toggles the form, and holding for 0.35 s cycles dragons.
        /// The same value caps the global cooldown after a primary attack.
        /// </summary>
        private const float HoldTime = 0.35f;

        /// <summary>
        /// Hits scheduled for later. Kind 0 is a primary attack due after HitDelay, and Kind 1 is a
        /// meteor due at its landing time. Each entry records its dragon, so entries from a
        /// previous form are dropped.
        /// </summary>
        private readonly List<Pending> m_pending = new List<Pending>();
        private struct Pending
        {
            public float Time;
            public int Kind;
            public DragonId Dragon;
            public Vector3 Pos;
        }

        // camera
        private float m_camMaxApplied,
            m_camDistApplied;
        /// <summary>
        /// The camera's max distance before ApplyCamera raised it. RestoreCamera returns to it only
        /// if nothing else has moved the value.
        /// </summary>
        private float m_camOriginalMax;
        /// <summary>
        /// NaN until a puppet is built. After that it is eased toward the puppet's pivot height in
        /// AnimatePuppet.
        /// </summary>
        private float m_camPivot = float.NaN;
        /// <summary>
        /// NaN means no dragon pivot applies: the player is not in form, no puppet exists, or the
        /// puppet is hidden while attached.
        /// </summary>
        internal float CameraPivot
        {
            get
            {
                if (Dragon == DragonId.None || m_puppet == null || m_puppetHidden)
                    return float.NaN;
                return m_camPivot;
            }
        }

        /// <summary>
        /// Normalized breath aim, recomputed every breathing frame. BreathDirection and AfterMotion
        /// reuse it on the owner.
        /// </summary>
        private Vector3 m_aim = Vector3.forward;
        /// <summary>
        /// Mirrors the ZHidden value that the puppet currently shows.
        /// </summary>
        private bool m_puppetHidden;

        // ---------- lifecycle ----------

        private void Awake()
        {
            // Runs on every peer, so each copy of the player can receive the replicated visual
            // actions.
            Player = GetComponent<Player>();
            m_nview = GetComponent<ZNetView>();
            if (m_nview != null)
                m_nview.Register<int, ZPackage>(RpcAct, RPC_Act);
            // Seeds the motion estimate; RebuildPuppet seeds it again whenever a puppet is made.
            m_lastPos = transform.position;
            m_lastYaw = transform.eulerAngles.y;
        }

        private bool Valid => Player != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null;
        private bool IsLocal => Player != null && Player == Player.m_localPlayer;

        private void Update()
        {
            // Nothing runs until the ZNetView has a ZDO, so the ZDO reads and writes below always
            // have a target.
            if (!Valid) return;
            float dt = Time.deltaTime;
            if (IsLocal)
            {
                // Refreshed every frame rather than once, so Local follows whichever component
                // belongs to the current local player.
                Local = this;
                // LocalUpdate and SyncVisual are wrapped separately. A failure in one is logged
                // once under its key and does not stop the other or repeat in the log every frame.
                try { LocalUpdate(dt); } catch (System.Exception e) { Util.LogOnce("local-update", e); }
            }
            try
            {
                // Runs for every player, local or remote, because every peer draws every dragon.
                SyncVisual(dt);
            }
            catch (System.Exception e)
            {
                Util.LogOnce("sync-visual", e);
            }
        }

        private void LateUpdate()
        {
            if (m_puppet == null || Player == null)
                return;
            try
            {
                // Runs after all Update calls, so it sees this frame's final transform and
                // ZDO-driven state.
                AnimatePuppet(Time.deltaTime);
            }
            catch (System.Exception e)
            {
                Util.LogOnce("animate-puppet", e);
            }
        }

        private void OnDestroy()
        {
            // Only the local component touched the camera, so only it restores the camera.
            if (Local == this)
            {
                RestoreCamera();
                Local = null;
            }

            // Breath effect and puppet are per-peer visuals and are torn down on every peer.
            StopBreathFx();
            if (m_puppet != null)
            {
                m_puppet.Destroy();
                m_puppet = null;
            }
        }

        /// <summary>
        /// Reads the replicated form id straight from the ZDO, so it works for any player,
        /// including remote ones.
        /// </summary>
        internal static bool IsDragon(Player p)
        {
            if (p == null) return false;
            ZNetView nv = p.m_nview;
            if (nv == null || !nv.IsValid()) return false;
            ZDO zdo = nv.GetZDO();
            return zdo != null && zdo.GetInt(ZDragon, 0) != 0;
        }

        /// <summary>
        /// False while the dragon menu is open. An exception from TakeInput is treated as no input.
        /// </summary>
        internal bool InputAllowed()
        {
            if (DragonMenu.IsOpen || Player == null) return false;
            try { return Player.TakeInput(); }
            catch { return false; }
        }

        // ============================================================
        // local logic
        // ============================================================

        private void LocalUpdate(float dt)
        {
            // EnsureBlood runs once per second in either shape, as long as the player is alive.
            m_passiveTimer -= dt;
            if (m_passiveTimer <= 0f)
            {
                m_passiveTimer = 1f;
                if (!Player.IsDead()) StatusEffects.EnsureBlood(Player);
            }

            // Each cooldown counts down only while positive and may finish slightly below zero,
            // which counts as ready.
            if (m_primaryCd > 0f) m_primaryCd -= dt;
            if (m_globalCd > 0f) m_globalCd -= dt;
            if (m_roarCd > 0f) m_roarCd -= dt;
            if (m_diveCd > 0f) m_diveCd -= dt;

            // Input permission is computed once per frame and shared by the key handler, the
            // actions and takeoff.
            bool input = InputAllowed();
            TransformKey(input, dt);
            CheckUnlocks(dt);

            if (Dragon != DragonId.None)
            {
                DragonDef d = Dragons.Get(Dragon);
                // An unknown form id or death reverts with Died, which leaves the form effect and
                // max health untouched.
                if (d == null || Player.IsDead())
                {
                    Revert(RevertReason.Died);
                }
                else
                {
                    bool attached = Player.IsAttached();
                    // ZHidden is written only when the attached state changes. Becoming attached
                    // also ends breath, dive and flight.
                    if (attached != m_hiddenSent)
                    {
                        m_hiddenSent = attached;
                        SetZdoBool(ZHidden, attached);
                        if (attached)
                        {
                            StopBreath();
                            m_diving = false;
                            StopFlying();
                        }
                    }

                    SyncFormEffect(d, dt);
                    Passives(d, dt);

                    // canAct feeds only breath and the attacks. Takeoff checks input separately,
                    // and so does TryTakeoff.
                    bool canAct = input && !attached && !Player.InPlaceMode() &&
                                  !Player.IsTeleporting();
                    // Called even when canAct is false, so an active breath can be stopped.
                    UpdateBreath(d, canAct, dt);

                    // A special takes priority over the primary in the same frame. Neither fires
                    // while breathing or diving.
                    if (canAct && !m_breathing && !m_diving)
                    {
                        if (WantSpecial) TrySpecial(d);
                        else if (WantPrimary) TryPrimary(d);
                    }

                    WantSpecial = false; // point/special is single-fire

                    // jump-from-air takeoff
                    if (d.Flying && !m_flying && !attached)
                    {
                        // Air time resets on the ground. Takeoff therefore needs a jump pressed
                        // after more than 0.12 s in the air, which in practice means jumping, then
                        // jumping again mid-air.
                        m_airTime = Player.IsOnGround() ? 0f : m_airTime + dt;
                        if (input && m_airTime > 0.12f && Util.JumpPressed())
                            TryTakeoff(d);
                    }

                    if (m_flying)
                    {
                        // Every 10 s of continuous flight raises the skill by 0.5. The timer is
                        // zeroed in Morph, not on landing.
                        m_flySkillTimer += dt;
                        if (m_flySkillTimer >= 10f)
                        {
                            m_flySkillTimer = 0f;
                            DragonSkill.Raise(Player, 0.5f);
                        }
                    }
                }
            }
            else
            {
                // Clearing it in viking form too stops a stale special from firing right after the
                // next morph.
                WantSpecial = false;
            }

            // Runs after the form branch in either shape. Revert and Morph already clear the
            // queue, and entries for another dragon are dropped inside.
            ProcessPending();
        }

        // ---------- transform key ----------

        private void TransformKey(bool input, float dt)
        {
            KeyCode key = DragonBornPlugin.TransformKey.Value;
            if (!input)
            {
                m_keyHeld = false;
                return;
            }

            // The press frame only starts timing. Returning here keeps that frame's dt out of the
            // hold time.
            if (Util.KeyDown(key))
            {
                m_keyHeld = true;
                m_keyHandled = false;
                m_keyTime = 0f;
                return;
            }

            if (!m_keyHeld) return;
            if (Util.Key(key))
            {
                m_keyTime += dt;
                // m_keyHandled makes the cycle fire once per hold. For example, holding for 0.5 s
                // cycles at 0.35 s, and the release then does nothing.
                if (!m_keyHandled && m_keyTime >= HoldTime)
                {
                    m_keyHandled = true;
                    CycleDragon();
                }
            }
            else
            {
                // A release before HoldTime toggles. For example, a 0.2 s tap transforms or
                // reverts.
                m_keyHeld = false;
                if (!m_keyHandled) Toggle();
            }
        }

        private void CycleDragon()
        {
            // Cycling starts from the current form when transformed, otherwise from the stored
            // active choice.
            DragonId current = Dragon != DragonId.None ? Dragon : DragonStore.GetActive(Player);
            DragonId next = Dragons.NextUnlocked(current);
            // No other unlocked dragon exists. The hint names the first locked dragon in
            // Dragons.All order, if there is one.
            if (next == current || next == DragonId.None)
            {
                DragonDef locked = null;
                foreach (DragonDef d in Dragons.All)
                    if (!d.IsUnlocked) { locked = d; break; }
                Util.Message(Player, locked != null ? "No other dragon yet - " + locked.Name + ": " + locked.UnlockText + "." : "You have only one dragon.");
                return;
            }

            // The new choice is stored even if the form swap below is skipped.
            DragonStore.SetActive(Player, next);
            DragonDef nd = Dragons.Get(next);
            if (Dragon != DragonId.None)
            {
                // When attached or in placement mode, only the stored choice changes, and the
                // current form stays.
                if (Player.IsAttached() || Player.InPlaceMode()) return;
                // A silent revert followed by Morph swaps dragons without the manual-revert
                // message. Morph re-reads the health fraction that Revert just applied.
                Revert(RevertReason.Silent);
                Morph(nd);
            }
            else
                Util.Message(Player, "Your dragon: " + nd.Name + " - tap " + Util.KeyName(DragonBornPlugin.TransformKey.Value) + " to transform.");
        }

        /// <summary>
        /// Menu selection. Unknown or locked ids are ignored entirely.
        /// </summary>
        internal void SelectDragon(DragonId id)
        {
            DragonDef d = Dragons.Get(id);
            if (d == null || !d.IsUnlocked) return;
            DragonStore.SetActive(Player, id);
            // The form swaps only when it differs and the player is alive and unattached.
            // Otherwise, while transformed, only the stored choice changes.
            if (Dragon != DragonId.None && Dragon != id && !Player.IsAttached() && !Player.IsDead())
            {
                Revert(RevertReason.Silent);
                Morph(d);
            }
            else if (Dragon == DragonId.None)
                Util.Message(Player, "Your dragon is now the " + d.Name + ".");
        }

        /// <summary>
        /// Reverting is allowed in any state. Only transforming is gated by the checks below.
        /// </summary>
        internal void Toggle()
        {
            if (Dragon != DragonId.None)
            {
                Revert(RevertReason.Manual);
                return;
            }

            if (Player.IsDead() || Player.IsAttached() || Player.InCutscene() ||
                Player.IsTeleporting() || Player.InPlaceMode())
            {
                Util.Message(Player, "You cannot transform right now.");
                return;
            }

            // Transforming always uses the stored active dragon, as set by CycleDragon or
            // SelectDragon.
            DragonDef d = Dragons.Get(DragonStore.GetActive(Player));
            if (d == null) return;
            if (!d.IsUnlocked)
            {
                Util.Message(Player, d.UnlockText ?? "This dragon is still locked.");
                return;
            }

            Morph(d);
        }

        // ---------- unlocks ----------

        private void CheckUnlocks(float dt)
        {
            // Runs every 5 s. A dragon with an empty UnlockKey is skipped. Otherwise its two
            // messages appear when it is unlocked and DragonStore.MarkSeen returns true.
            m_unlockTimer -= dt;
            if (m_unlockTimer > 0f) return;
            m_unlockTimer = 5f;
            foreach (DragonDef d in Dragons.All)
            {
                if (string.IsNullOrEmpty(d.UnlockKey)) continue;
                if (d.IsUnlocked && DragonStore.MarkSeen(Player, d.Id))
                {
                    Util.Message(Player, "A new dragon awakens in your blood: " + d.Name + "!", true);
                    Util.Message(Player, "Hold " + Util.KeyName(DragonBornPlugin.TransformKey.Value) + " to switch dragons, or pick it in the dragon menu (" + Util.KeyName(DragonBornPlugin.MenuKey.Value) + ").");
                }
            }
        }

        // ---------- morph ----------

        private void Morph(DragonDef d)
        {
            // The health fraction is captured before the form changes, so ApplyMaxHealth keeps the
            // same proportion.
            float pct = HealthPercent();
            int bosses = Progression.Bosses();

            Dragon = d.Id;
            // Example: BaseHp 100, HealthScale 1.5, skill bonus 0.2 and config multiplier 1 give
            // 100 × 1.5 × 1.2 × 1 = 180. A negative config multiplier is clamped to 0.
            HpBonus = d.BaseHp * Progression.HealthScale(bosses) *
                      (1f + DragonSkill.HealthBonus(Player)) *
                      Mathf.Max(0f, DragonBornPlugin.HealthMultiplier.Value);
            m_primaryCd = 0f;
            // The short global cooldown blocks attacks and breath right after the morph.
            m_globalCd = 0.4f;
            m_pending.Clear();
            m_flying = m_gliding = m_diving = false;
            m_breathing = false;
            // Safe fall carries over only if it was already set and the player is still airborne.
            m_safeFall &= !Player.IsOnGround();
            m_effectCheckTimer = 1f;
            m_auraTimer = 0.5f;
            // Forces the next LocalUpdate to write ZHidden again if the player is attached.
            m_hiddenSent = false;
            m_flySkillTimer = 0f;
            WantPrimary = WantBreath = WantSpecial = false;

            // The form effect is applied before the ZDO writes. SyncFormEffect re-adds it later if
            // it goes missing.
            StatusEffects.AddForm(Player, d, bosses);
            WriteLook(d.Id);
            SetZdoBool(ZFly, false);
            SetZdoBool(ZHidden, false);
            SetZdoBool(ZBreath, false);
            SetZdoBool(ZDive, false);
            // Writing the form id is what makes every peer's SyncVisual rebuild the puppet.
            SetZdoInt(ZDragon, (int)d.Id);
            ApplyMaxHealth(pct);
            ApplyCamera(d);

            Util.Message(Player, d.TransformText, true);
            Tutorial(d);
        }

        /// <summary>
        /// Lists controls only for attacks the dragon defines. It is shown only when
        /// DragonStore.MarkTutorial returns true for this dragon.
        /// </summary>
        private void Tutorial(DragonDef d)
        {
            if (!DragonStore.MarkTutorial(Player, d.Id)) return;
            List<string> lines = new List<string>();
            if (d.Primary != null) lines.Add("LMB: " + d.Primary.Name);
            if (d.Breath != null) lines.Add("hold RMB: " + d.Breath.Name);
            if (d.Roar != null) lines.Add("MMB: " + d.Roar.Name);
            Util.Message(Player, d.Name + " - " + string.Join(", ", lines.ToArray()));
            if (d.Flying)
                Util.Message(Player, "Jump, then Jump again in the air to fly." + (d.Dive != null ? " MMB in the air: " + d.Dive.Name + "." : ""));
        }

        private enum RevertReason
        {
            Manual,
            Died,
            Silent
        }

        private void Revert(RevertReason reason)
        {
            DragonDef d = Dragons.Get(Dragon);
            DragonId oldDragon = Dragon;
            float pct = HealthPercent();
            // Air and flight state are read before flight is stopped, to decide on safe fall.
            bool wasAir = !Player.IsOnGround();
            bool wasFlying = m_flying || m_gliding;

            StopBreath();
            m_diving = false;
            // StopFlying returns early when not flying. Gliding is therefore cleared separately.
            if (m_flying) StopFlying();
            m_gliding = false;

            Dragon = DragonId.None;
            HpBonus = 0f;
            m_pending.Clear();
            WantPrimary = WantBreath = WantSpecial = false;

            // After a death, the form effect and max health are left as they are.
            if (reason != RevertReason.Died)
            {
                // A flying dragon that reverts mid-air, or while off the ground, falls at a capped
                // speed instead of dropping freely.
                if (d != null && d.Flying && (wasFlying || wasAir))
                    m_safeFall = true;
                StatusEffects.RemoveForm(Player, oldDragon);
                ApplyMaxHealth(pct);
            }

            // The ZDO is cleared for every reason, so all peers drop the puppet and its effects.
            SetZdoInt(ZDragon, 0);
            SetZdoBool(ZFly, false);
            SetZdoBool(ZHidden, false);
            SetZdoBool(ZBreath, false);
            SetZdoBool(ZDive, false);
            m_hiddenSent = false;
            RestoreCamera();

            if (reason == RevertReason.Manual)
                Util.Message(Player, "You return to your viking shape.");
        }

        // ---------- health ----------

        private float HealthPercent()
        {
            // Returns 1 when max health is zero or the calls throw. Example: health 50 of 200
            // gives 0.25.
            try
            {
                float max = Player.GetMaxHealth();
                return max > 0f ? Mathf.Clamp01(Player.GetHealth() / max) : 1f;
            }
            catch
            {
                return 1f;
            }
        }

        /// <summary>
        /// Sets max health to the first value from GetTotalFoodValue. Example: pct 0.25 and base
        /// 200 give health 50; the result is clamped between 1 and the maximum. Nothing is done
        /// when dead or when the base is not positive.
        /// </summary>
        private void ApplyMaxHealth(float pct)
        {
            try
            {
                if (Player.IsDead()) return;
                Player.GetTotalFoodValue(out float baseHp, out _, out _);
                if (baseHp <= 0f) return;
                Player.SetMaxHealth(baseHp, true);
                Player.SetHealth(Mathf.Clamp(pct * baseHp, 1f, baseHp));
            }
            catch (System.Exception e)
            {
                Util.LogOnce("maxhealth", e);
            }
        }

        // ---------- status effects / passives ----------

        private void SyncFormEffect(DragonDef d, float dt)
        {
            // Once per second, re-adds the form effect if it has been removed.
            m_effectCheckTimer -= dt;
            if (m_effectCheckTimer > 0f) return;
            m_effectCheckTimer = 1f;
            if (!StatusEffects.HasForm(Player, d.Id))
                StatusEffects.AddForm(Player, d, Progression.Bosses());
        }

        private void Passives(DragonDef d, float dt)
        {
            // Only dragons with a positive aura radius pulse, every 1.5 s, and not while attached.
            if (d.AuraRadius <= 0f) return;
            m_auraTimer -= dt;
            if (m_auraTimer > 0f) return;
            m_auraTimer = 1.5f;
            if (!Player.IsAttached()) Combat.Aura(Player, d);
        }

        // ---------- look ----------

        private float SizeFor(DragonId id)
        {
            // Stored size multiplied by the skill growth. Peers clamp the result to 0.5–2 in
            // ReadSize.
            return DragonStore.GetLook(Player, id).Size * DragonSkill.Growth(Player);
        }

        /// <summary>
        /// Writes go through the owner-only helpers, so calls on other peers do nothing.
        /// </summary>
        private void WriteLook(DragonId id)
        {
            DragonLook look = DragonStore.GetLook(Player, id);
            SetZdoFloat(ZHue, look.Hue);
            SetZdoFloat(ZSat, look.Saturation);
            SetZdoFloat(ZVal, look.Value);
            SetZdoFloat(ZSize, SizeFor(id));
        }

        /// <summary>
        /// The look is always stored. It reaches the ZDO only if that dragon is the current form,
        /// and zeroing the timer makes SyncVisual reapply it at once.
        /// </summary>
        internal void SetLook(DragonId id, DragonLook look)
        {
            DragonStore.SetLook(Player, id, look);
            if (Dragon == id)
            {
                WriteLook(id);
                m_lookCheckTimer = 0f;
            }
        }

        // ---------- attack casting ----------

        private Vector3 MouthPos(DragonDef d)
        {
            // Uses the puppet's mouth when a puppet is built. Otherwise it scales the definition's
            // Mouth offset by size, with a minimum of 0.5. Example: Mouth (2, 1.5), size 1.2 and
            // OffsetY 0.5 give 2.4 forward and 2.3 up.
            if (m_puppet != null && m_puppet.Root != null)
                return m_puppet.MouthPos(transform);
            float s = Mathf.Max(0.5f, SizeFor(d.Id));
            return transform.position + transform.forward * (d.Mouth.x * s) + Vector3.up * (d.Mouth.y * s + d.OffsetY);
        }

        /// <summary>
        /// Falls back to the look direction if GetAimDir throws, and to the body's forward if the
        /// result is near zero.
        /// </summary>
        private Vector3 AimFrom(Vector3 origin)
        {
            Vector3 dir;
            try
            {
                dir = Player.GetAimDir(origin);
            }
            catch
            {
                dir = Player.GetLookDir();
            }
            if (dir.sqrMagnitude < 0.01f) dir = transform.forward;
            return dir.normalized;
        }

        /// <summary>
        /// Turns around the vertical axis only, by at most maxDegrees, and keeps the rigidbody
        /// rotation matched to the transform.
        /// </summary>
        private void FaceDirection(Vector3 dir, float maxDegrees)
        {
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (flat.sqrMagnitude < 0.001f) return;
            Quaternion target = Quaternion.LookRotation(flat.normalized);
            Quaternion next = Quaternion.RotateTowards(transform.rotation, target, maxDegrees);
            transform.rotation = next;
            if (Player.m_body != null) Player.m_body.rotation = next;
        }

        private void TryPrimary(DragonDef d)
        {
            AttackDef a = d.Primary;
            // Both the attack's own cooldown and the global cooldown must have run out.
            if (a == null || m_primaryCd > 0f || m_globalCd > 0f) return;
            if (Player.IsSwimming() || Player.IsStaggering()) return;

            // A failed stamina check still sets a 0.3 s cooldown, which limits how often the
            // stamina flash can repeat.
            if (!Player.HaveStamina(a.Stamina))
            {
                Util.StaminaFlash();
                m_primaryCd = 0.3f;
                return;
            }

            Player.UseStamina(a.Stamina);
            m_primaryCd = a.Cooldown;
            // Example: a cooldown of 1.2 gives a global cooldown of 0.35, and a cooldown of 0.2
            // gives 0.2.
            m_globalCd = Mathf.Min(HoldTime, a.Cooldown);
            // On the ground, the dragon snaps fully to the look direction before striking.
            if (!m_flying) FaceDirection(Player.GetLookDir(), 360f);

            // The RPC only plays visuals. Damage is applied later, when ProcessPending reaches the
            // queued entry after HitDelay.
            m_nview.InvokeRPC(0L, RpcAct, (int)Act.Primary, new ZPackage());
            m_pending.Add(new Pending
            {
                Time = Time.time + a.HitDelay,
                Kind = 0,
                Dragon = Dragon
            });
            Player.AddNoise(a.Noise);
        }

        private void ProcessPending()
        {
            // Iterates backward so RemoveAt does not skip entries. Due entries are removed before
            // the checks, so stale ones are discarded too.
            for (int i = m_pending.Count - 1; i >= 0; i--)
            {
                Pending p = m_pending[i];
                if (Time.time < p.Time) continue;
                m_pending.RemoveAt(i);
                // Hits queued under a different form are dropped, not applied with the new dragon.
                if (p.Dragon != Dragon) continue;
                DragonDef d = Dragons.Get(p.Dragon);
                if (d == null) continue;
                try
                {
                    if (p.Kind == 0)
                    {
                        // The skill rises only when the hit reports a positive result.
                        if (Combat.Primary(this, Player, d, MouthPos(d)) > 0f)
                            DragonSkill.Raise(Player, 1f);
                    }
                    else if (p.Kind == 1)
                    {
                        if (Combat.Meteor(Player, d, p.Pos) > 0) DragonSkill.Raise(Player, 0.5f);
                    }
                }
                catch (System.Exception e)
                {
                    // The log key includes dragon and kind, so each combination is logged once.
                    Util.LogOnce("pending-" + p.Dragon + p.Kind, e);
                }
            }
        }

        // ---------- breath ----------

        private void UpdateBreath(DragonDef d, bool canAct, float dt)
        {
            // Releasing breath clears the denial. After stamina runs out, the player must release
            // and press again to breathe.
            BreathDef b = d.Breath;
            if (!WantBreath) m_breathDenied = false;

            if (b == null)
            {
                // A dragon without a breath definition cannot keep a breath going.
                if (m_breathing) StopBreath();
                return;
            }

            bool wantThisFrame = WantBreath && canAct && !m_diving && !Player.IsSwimming() && !Player.IsStaggering();

            if (!m_breathing)
            {
                // Starting needs a clear global cooldown. MinStamina is only checked here, not
                // spent.
                if (!wantThisFrame || m_globalCd > 0f || m_breathDenied) return;
                if (!Player.HaveStamina(b.MinStamina))
                {
                    m_breathDenied = true;
                    Util.StaminaFlash();
                    return;
                }

                StartBreath(d);
                return;
            }

            // Any lost condition ends the breath at once, including release, swimming, stagger or
            // blocked input.
            if (!wantThisFrame)
            {
                StopBreath();
                return;
            }

            // Cost per frame. Example: 10 per second, multiplier 1, saving 0.2 and dt 0.016 give
            // 10 × 1 × 0.8 × 0.016 = 0.128.
            float cost = b.StaminaPerSecond * Mathf.Max(0f, DragonBornPlugin.BreathStaminaMultiplier.Value) * (1f - DragonSkill.StaminaSaving(Player)) * dt;
            if (cost > 0f)
            {
                if (!Player.HaveStamina(cost))
                {
                    StopBreath();
                    m_breathDenied = true;
                    Util.StaminaFlash();
                    return;
                }

                Player.UseStamina(cost);
            }

            Vector3 origin = MouthPos(d);
            m_aim = AimFrom(origin);
            m_aimSyncTimer -= dt;
            if (m_aimSyncTimer <= 0f)
            {
                m_aimSyncTimer = 0.15f;
                // Sends only the pitch, as asin(y) in degrees. Example: aim y of -0.5 sends -30.
                // Peers combine it with the body's facing in BreathDirection.
                SetZdoFloat(ZAim, Mathf.Asin(Mathf.Clamp(m_aim.y, -1f, 1f)) * Mathf.Rad2Deg);
            }

            m_breathTick -= dt;
            if (m_breathTick <= 0f)
            {
                // Damage ticks every 0.25 s, with the first tick 0.12 s after start. Each tick
                // covers 0.25 s of damage.
                m_breathTick = 0.25f;
                if (Combat.BreathTick(Player, d, origin, m_aim, 0.25f) > 0f)
                    DragonSkill.Raise(Player, 0.2f);
                Player.AddNoise(15f);
            }
        }

        private void StartBreath(DragonDef d)
        {
            m_breathing = true;
            m_breathTick = 0.12f;
            m_aimSyncTimer = 0f;
            m_aim = AimFrom(MouthPos(d));
            // The first pitch is written immediately, so peers aim the effect correctly from the
            // start.
            SetZdoFloat(ZAim, Mathf.Asin(Mathf.Clamp(m_aim.y, -1f, 1f)) * Mathf.Rad2Deg);
            SetZdoBool(ZBreath, true);
        }

        private void StopBreath()
        {
            if (!m_breathing) return;
            m_breathing = false;
            // Ending a breath enforces at least 0.3 s before the next primary attack or breath.
            m_globalCd = Mathf.Max(m_globalCd, 0.3f);
            SetZdoBool(ZBreath, false);
        }

        // ---------- roar / dive ----------

        private void TrySpecial(DragonDef d)
        {
            // In flight the special is only a dive, and on the ground only a roar. A flying dragon
            // without a dive does nothing.
            if (m_flying && d.Dive != null)
                TryDive(d);
            else if (!m_flying)
                TryRoar(d);
        }

        private void TryRoar(DragonDef d)
        {
            RoarDef r = d.Roar;
            if (r == null || Player.IsSwimming()) return;
            if (m_roarCd > 0f)
            {
                // The remaining cooldown is rounded up. Example: 2.1 s shows as 3 s.
                Util.Message(Player, $"Your roar is still gathering strength ({Mathf.CeilToInt(m_roarCd)} s).");
                return;
            }

            if (!Player.HaveStamina(r.Stamina))
            {
                Util.StaminaFlash();
                return;
            }

            Player.UseStamina(r.Stamina);
            m_roarCd = r.Cooldown;
            m_globalCd = 0.8f;
            StatusEffects.AddRoarCooldown(Player, r.Cooldown);
            StatusEffects.AddFury(Player, d, r.FuryDuration);

            // The meteor search radius grows with the skill growth factor.
            var targets = r.Meteors > 0
                ? Combat.MeteorTargets(Player, r.Radius * DragonSkill.Growth(Player), r.Meteors)
                : new List<Vector3>();

            // Layout: count, then each target. PlayRoar reads the same order and shows at most 32.
            var pkg = new ZPackage();
            pkg.Write(targets.Count);
            foreach (Vector3 t in targets)
                pkg.Write(t);
            m_nview.InvokeRPC(0L, RpcAct, (int)Act.Roar, pkg);

            // The roar's own damage is immediate. Meteor damage is queued for MeteorDelay(i) plus
            // MeteorFall, the same timing that PlayRoar passes to the visual meteors.
            int hits = Combat.Roar(Player, d);
            for (int i = 0; i < targets.Count; i++)
            {
                m_pending.Add(new Pending
                {
                    Time = Time.time + Combat.MeteorDelay(i) + Combat.MeteorFall,
                    Kind = 1,
                    Dragon = Dragon,
                    Pos = targets[i]
                });
            }

            Player.AddNoise(60f);
            if (hits > 0) DragonSkill.Raise(Player, 1f);
        }

        private void TryDive(DragonDef d)
        {
            DiveDef dd = d.Dive;
            if (dd == null || m_diving || m_diveCd > 0f) return;
            if (!Player.HaveStamina(dd.Stamina))
            {
                Util.StaminaFlash();
                return;
            }

            Player.UseStamina(dd.Stamina);
            m_diveCd = dd.Cooldown;

            // Dive in the direction you look, with forward momentum (a look
            // straight down keeps its own direction).
            Vector3 look = Player.m_lookDir.sqrMagnitude > 0.01f ? Player.m_lookDir.normalized : transform.forward;
            Vector3 flat = new Vector3(look.x, 0f, look.z);
            flat = flat.sqrMagnitude > 0.001f ? flat.normalized : transform.forward;
            // A look steeper than y -0.35 is kept as is. Otherwise half the flat heading plus 0.87
            // down is used, about 60° below the horizon.
            m_diveDir = look.y < -0.35f ? look : (flat * 0.5f + Vector3.down * 0.87f).normalized;

            m_diving = true;
            // Gliding is cleared so the dive moves at full dive speed. m_flying stays true and
            // routes FlightFixedUpdate into DiveFixedUpdate.
            m_gliding = false;
            m_diveStart = Time.time;
            SetZdoBool(ZDive, true);
            m_nview.InvokeRPC(0L, RpcAct, (int)Act.DiveStart, new ZPackage());
        }

        private void DiveImpact(DragonDef d, Vector3 point)
        {
            m_diving = false;
            SetZdoBool(ZDive, false);
            StopFlying();
            // Landing from a dive gives no capped fall.
            m_safeFall = false;

            if (Player.m_body != null)
            {
                Vector3 v = Player.m_body.linearVelocity;
                // Keeps 10% of the horizontal speed and removes any upward speed, so the dragon
                // stops where it hits.
                Player.m_body.linearVelocity = new Vector3(v.x * 0.1f, Mathf.Min(0f, v.y) * 0.1f, v.z * 0.1f);
            }

            var pkg = new ZPackage();
            pkg.Write(point);
            // The RPC plays visuals everywhere, while the damage below runs only on this owner.
            m_nview.InvokeRPC(0L, RpcAct, (int)Act.DiveImpact, pkg);

            if (Combat.DiveImpact(Player, d, point) > 0)
                DragonSkill.Raise(Player, 1f);
            Player.AddNoise(50f);
        }

        // ---------- flight ----------

        private void TryTakeoff(DragonDef d)
        {
            // Swimming depth or being attached blocks takeoff silently; the later checks show a
            // message or flash.
            if (Player.InLiquidSwimDepth() || Player.IsAttached()) return;
            if (Player.IsEncumbered())
            {
                Util.Message(Player, "You are too heavy to fly!");
                return;
            }

            // When the config is on, flight follows the game's teleport rule for the inventory.
            if (DragonBornPlugin.NoFlightWithOre.Value && !CanFlyWithInventory())
            {
                Util.Message(Player, "Metal and ore are too heavy for your wings.");
                return;
            }

            // Takeoff cost is scaled by the flight stamina config and the skill saving.
            float cost = d.TakeoffStamina * DragonBornPlugin.FlightStaminaMultiplier.Value * (1f - DragonSkill.StaminaSaving(Player));
            if (!Player.HaveStamina(cost))
            {
                Util.StaminaFlash();
                return;
            }

            Player.UseStamina(cost);

            m_flying = true;
            m_gliding = false;
            m_diving = false;
            m_safeFall = false;
            m_flyStart = Time.time;
            Vector3 vel = Player.m_body != null ? Player.m_body.linearVelocity : Vector3.zero;
            // Starts with at least 5 upward, keeping the current horizontal velocity.
            vel.y = Mathf.Max(vel.y, 5f);
            m_flightVel = vel;
            SetZdoBool(ZFly, true);
        }

        /// <summary>
        /// If the check throws, flight is allowed.
        /// </summary>
        private bool CanFlyWithInventory()
        {
            try
            {
                bool teleportAll = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
                return Player.IsTeleportable(teleportAll);
            }
            catch (System.Exception e)
            {
                Util.LogOnce("teleportable", e);
                return true;
            }
        }

        private void StopFlying()
        {
            // Safe to call when not flying. Gravity comes back, and the fall height starts from
            // the current altitude.
            if (!m_flying) return;
            m_flying = false;
            m_gliding = false;
            m_diving = false;
            if (Player.m_body != null) Player.m_body.useGravity = true;
            Player.m_maxAirAltitude = transform.position.y;
            SetZdoBool(ZFly, false);
            SetZdoBool(ZDive, false);
        }

        /// <summary>
        /// Casts from 0.3 above the feet, so ground slightly above the feet still counts.
        /// </summary>
        private bool GroundBelow(float distance)
        {
            return Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, 0.3f + distance, Combat.GroundMask, QueryTriggerInteraction.Ignore);
        }

        /// <returns>True when flight drove the body this physics step.</returns>
        internal bool FlightFixedUpdate(float dt)
        {
            if (!m_flying) return false;
            Player p = Player;
            Rigidbody body = p.m_body;
            DragonDef d = Dragons.Get(Dragon);
            // Any of these states ends flight and hands the body back to normal physics.
            if (body == null || d == null || !d.Flying || p.IsDead() || p.IsAttached() ||
                p.InLiquidSwimDepth() || p.IsDebugFlying() || p.IsTeleporting())
            {
                StopFlying();
                return false;
            }

            // While diving, the dive path replaces all flight control below.
            if (m_diving) return DiveFixedUpdate(p, body, d, dt);

            bool input = InputAllowed();
            bool up = input && Util.JumpHeld();
            bool down = input && Util.CrouchHeld();
            bool fast = input && p.m_run;
            // The speed config is floored at 0.1, so flight never stops entirely.
            float mult = Mathf.Max(0.1f, DragonBornPlugin.FlightSpeedMultiplier.Value);

            Vector3 look = p.m_lookDir.sqrMagnitude > 0.001f ? p.m_lookDir.normalized : transform.forward;
            Vector3 flatFwd = new Vector3(look.x, 0f, look.z);
            if (flatFwd.sqrMagnitude < 0.001f) flatFwd = transform.forward;
            flatFwd.Normalize();

            // Forward input follows the full look direction, including pitch, while strafing stays
            // horizontal. Example: looking 30° down and pressing forward moves along that downward
            // line.
            Vector3 move = input ? p.m_moveDir : Vector3.zero;
            move.y = 0f;
            float fwd = Vector3.Dot(move, flatFwd);
            Vector3 strafe = move - flatFwd * fwd;
            Vector3 flyDir = look * fwd + strafe;
            if (flyDir.sqrMagnitude > 1f) flyDir.Normalize();

            float verticalIn = (up ? 1f : 0f) - (down ? 1f : 0f);
            Vector3 target;

            if (!m_gliding)
            {
                float speed = (fast ? d.FlyFastSpeed : d.FlySpeed) * mult;
                // Pitch matters only while pushing forward (dot above 0.2). Example: look.y of
                // -0.5 gives ×1.3 speed, and +0.4 gives ×0.9.
                float pitch = fwd > 0.2f ? look.y : 0f;
                float pitchMul = pitch < 0f ? 1f + 0.6f * -pitch : 1f - 0.25f * pitch;
                target = flyDir * (speed * pitchMul) + Vector3.up * (verticalIn * d.FlyVertical * mult);

                // Any movement or climbing counts as active. Fast active flight uses the fast
                // drain, and otherwise the hover drain applies.
                bool active = flyDir.sqrMagnitude > 0.01f || verticalIn > 0f;
                float drain = active ? fast ? d.FlyFastStamina : d.FlyMoveStamina : d.FlyHoverStamina;
                // Diving forward without climbing costs 40%. Climbing, or pitching up past 0.3,
                // costs 125%.
                if (active && verticalIn <= 0f && pitch < -0.25f)
                    drain *= 0.4f;
                else if (verticalIn > 0f || pitch > 0.3f)
                    drain *= 1.25f;
                drain *= DragonBornPlugin.FlightStaminaMultiplier.Value * (1f - DragonSkill.StaminaSaving(p)) * dt;

                if (drain > 0f)
                {
                    if (p.HaveStamina(drain))
                        p.UseStamina(drain);
                    else
                    {
                        // Running out of stamina switches to gliding instead of ending flight.
                        m_gliding = true;
                        Util.Message(p, "Your wings are exhausted - gliding down!");
                    }
                }
            }
            else
            {
                Vector3 glide = flyDir;
                glide.y = 0f;
                // A glide moves at 70% speed and sinks at a fixed 3.5, or 7 while crouching.
                target = glide * (d.FlySpeed * 0.7f * mult);
                target.y = down ? -7f : -3.5f;

                // Powered flight resumes only with jump held and stamina of at least max(20, twice
                // the takeoff cost).
                if (up && p.GetStamina() >= Mathf.Max(20f, d.TakeoffStamina * 2f))
                    m_gliding = false;
            }

            // Exponential easing at rate 3.5. With dt 0.02 the factor is 1 - e^-0.07, about 0.068
            // of the gap closed per step.
            m_flightVel = Vector3.Lerp(m_flightVel, target, 1f - Mathf.Exp(-3.5f * dt));
            body.useGravity = false;
            body.linearVelocity = m_flightVel;
            body.angularVelocity = Vector3.zero;
            body.rotation = Quaternion.RotateTowards(body.rotation, Quaternion.LookRotation(flatFwd), 240f * dt);

            // These game fields get the flight values each step: velocity, fall-height start and
            // time since last ground touch.
            p.m_currentVel = m_flightVel;
            p.m_maxAirAltitude = transform.position.y;
            p.m_lastGroundTouch += dt;
            try { p.UpdateEyeRotation(); }
            catch {}

            // Landing needs more than 0.7 s of flight, no climb input, vertical speed of at most
            // 0.5, and ground within 0.45.
            if (Time.time - m_flyStart > 0.7f && verticalIn <= 0f && m_flightVel.y <= 0.5f && GroundBelow(0.45f))
            {
                StopFlying();
                // Only a downward vertical speed is kept on landing, so the dragon does not bounce
                // up.
                Vector3 end = body.linearVelocity;
                end.y = Mathf.Min(end.y, 0f);
                body.linearVelocity = end;
            }

            return true;
        }

        private bool DiveFixedUpdate(Player p, Rigidbody body, DragonDef d, float dt)
        {
            DiveDef dd = d.Dive;
            float age = Time.time - m_diveStart;
            // Speed defaults to 30 without a dive definition, and the config multiplier is floored
            // at 0.5.
            float speed = (dd != null ? dd.Speed : 30f) * Mathf.Max(0.5f, DragonBornPlugin.FlightSpeedMultiplier.Value);
            m_flightVel = Vector3.Lerp(m_flightVel, m_diveDir * speed, 1f - Mathf.Exp(-5f * dt));

            body.useGravity = false;
            body.linearVelocity = m_flightVel;
            body.angularVelocity = Vector3.zero;
            Vector3 flat = new Vector3(m_diveDir.x, 0f, m_diveDir.z);
            if (flat.sqrMagnitude > 0.01f)
                body.rotation = Quaternion.RotateTowards(body.rotation, Quaternion.LookRotation(flat.normalized), 360f * dt);

            p.m_currentVel = m_flightVel;
            p.m_maxAirAltitude = transform.position.y;
            p.m_lastGroundTouch += dt;

            // Impact checks wait 0.1 s, so a dive started near a surface does not end on its first
            // step.
            if (age > 0.1f)
            {
                Vector3 origin = transform.position;
                // Looks one step ahead plus margin. Example: speed 30 and dt 0.02 give 0.6 + 1, so
                // the cast length is 2.2.
                float reach = m_flightVel.magnitude * dt + 1f;

                if (Physics.SphereCast(origin + Vector3.up * 0.8f, 0.5f, m_flightVel.normalized, out RaycastHit hit, reach + 0.6f, Combat.GroundMask, QueryTriggerInteraction.Ignore))
                {
                    DiveImpact(d, hit.point);
                    return true;
                }

                if (p.IsOnGround() || GroundBelow(0.6f))
                {
                    // The ground fallback uses Combat.Ground from one unit above the player.
                    DiveImpact(d, Combat.Ground(origin + Vector3.up));
                    return true;
                }

                float waterLevel = Floating.GetLiquidLevel(origin, 1f, LiquidType.All);
                // Impact also happens on liquid whose level is above 0.3 below the player and
                // above -10000.
                if (waterLevel > origin.y - 0.3f && waterLevel > -10000f)
                {
                    DiveImpact(d, new Vector3(origin.x, waterLevel, origin.z));
                    return true;
                }
            }

            if (age > 3f) // safety: never lock the player mid-dive
            {
                // The timeout ends only the dive. Flight continues from the current velocity.
                m_diving = false;
                SetZdoBool(ZDive, false);
            }

            return true;
        }

        /// <summary>After the engine's fixed update: pin the breath into place
        /// and tame the fall.</summary>
        internal void AfterMotion(float dt)
        {
            // Runs every call, so safe fall keeps working even outside flight.
            SafeFall();
            if (m_breathing && !m_flying)
                FaceDirection(m_aim, 540f * dt); // locked aim, not slave to the wobbling third-person look
        }

        private void SafeFall()
        {
            // Only active outside flight. It clears itself on ground, in swimming depth, on death
            // or when attached.
            if (!m_safeFall || m_flying) return;
            Player p = Player;
            if (p.IsOnGround() || p.InLiquidSwimDepth() || p.IsDead() || p.IsAttached())
            {
                m_safeFall = false;
                return;
            }

            // Keeps the fall height at the current altitude, and caps descent at 5 per second.
            p.m_maxAirAltitude = transform.position.y;
            Rigidbody body = p.m_body;
            if (body != null)
            {
                Vector3 v = body.linearVelocity;
                if (v.y < -5f)
                {
                    v.y = -5f;
                    body.linearVelocity = v;
                }
            }
        }

        // ---------- camera ----------

        private void ApplyCamera(DragonDef d)
        {
            // Restoring first stops repeated morphs from stacking their camera offsets.
            RestoreCamera();
            GameCamera cam = GameCamera.instance;
            if (cam == null || d.CamDistance <= 0f) return;
            m_camOriginalMax = cam.m_maxDistance;
            cam.m_maxDistance += d.CamDistance;
            m_camMaxApplied = d.CamDistance;
            float before = cam.m_distance;
            // Example: max 6, distance 5 and CamDistance 4 give max 10, distance 9 and 4 applied.
            // From distance 8, the distance is capped at 10 and only 2 is recorded.
            cam.m_distance = Mathf.Min(cam.m_distance + d.CamDistance, cam.m_maxDistance);
            m_camDistApplied = cam.m_distance - before;
        }

        private void RestoreCamera()
        {
            GameCamera cam = GameCamera.instance;
            if (cam != null && (m_camMaxApplied != 0f || m_camDistApplied != 0f))
            {
                // The max distance is restored only if it still equals the raised value. Otherwise
                // the other change is kept.
                if (Mathf.Abs(cam.m_maxDistance - (m_camOriginalMax + m_camMaxApplied)) < 0.01f)
                    cam.m_maxDistance = m_camOriginalMax;
                // Removes only the zoom this class added, clamped to the camera's current range.
                cam.m_distance = Mathf.Clamp(cam.m_distance - m_camDistApplied, cam.m_minDistance, cam.m_maxDistance);
            }

            m_camMaxApplied = 0f;
            m_camDistApplied = 0f;
        }

        // ============================================================
        // networking: replicated visual actions
        // ============================================================

        private void RPC_Act(long sender, int kind, ZPackage pkg)
        {
            // The form is read from the ZDO, so an action arriving after the form is cleared plays
            // nothing.
            if (!Valid || DragonBornPlugin.Headless) return;
            DragonDef d = Dragons.Get(ReadDragon());
            if (d == null) return;
            try
            {
                switch ((Act)kind)
                {
                    case Act.Primary:
                        PlayPrimary(d);
                        break;
                    case Act.Roar:
                        PlayRoar(d, pkg);
                        break;
                    case Act.DiveStart:
                        if (m_puppet != null) m_puppet.PlayWings();
                        break;
                    case Act.DiveImpact:
                        // A missing package falls back to the player's position.
                        PlayDiveImpact(d, pkg != null ? pkg.ReadVector3() : transform.position);
                        break;
                }
            }
            catch (System.Exception e)
            {
                Util.LogOnce("rpc-act-" + kind, e);
            }
        }

        private void PlayPrimary(DragonDef d)
        {
            CreatureInfo info = Creatures.Get(d.Id);
            CreatureAttack ca = info != null ? info.Primary : null;
            // Uses the creature's attack animation, or the first matching generic trigger name as
            // a fallback.
            if (m_puppet != null && !m_puppet.TriggerAttack(ca))
                m_puppet.TriggerAny("attack", "attack0", "attack1");
            if (ca == null) return;
            float scale = m_puppet != null ? m_puppet.EffectiveScale : d.Scale;
            Vector3 p = transform.position + Vector3.up;
            Fx.Play(ca.StartEffect, p, transform.rotation, transform, scale);
            Fx.Play(ca.ItemStartEffect, p, transform.rotation, transform, scale);
            // Trigger effects are delayed by the primary's HitDelay, or 0.3 s, to line up with the
            // queued damage.
            StartCoroutine(TriggerEffectsLater(ca, d.Primary != null ? d.Primary.HitDelay : 0.3f, scale));
        }

        private IEnumerator TriggerEffectsLater(CreatureAttack ca, float delay, float scale)
        {
            yield return new WaitForSeconds(Mathf.Max(0f, delay));
            // The this == null check stops the coroutine after the component has been destroyed.
            if (ca == null || this == null) yield break;
            Vector3 p = transform.position + transform.forward + Vector3.up;
            Fx.Play(ca.TriggerEffect, p, transform.rotation, transform, scale);
            Fx.Play(ca.ItemTriggerEffect, p, transform.rotation, transform, scale);
        }

        private void PlayRoar(DragonDef d, ZPackage pkg)
        {
            CreatureInfo info = Creatures.Get(d.Id);
            if (m_puppet != null)
            {
                // Same animation fallback as the primary, with roar-like trigger names.
                if (info == null || !m_puppet.TriggerAttack(info.Roar))
                    m_puppet.TriggerAny("taunt", "alert", "roar", "scream", "howl");
                m_puppet.PlayRoarSound();
            }
            if (info?.Roar != null && DragonBornPlugin.DragonSounds.Value)
            {
                Fx.PlaySounds(info.Roar.StartEffect, transform.position + Vector3.up, transform);
                Fx.PlaySounds(info.Roar.ItemStartEffect, transform.position + Vector3.up, transform);
            }

            // The shockwave radius follows the puppet's size.
            float sizeMul = m_puppet != null ? m_puppet.SizeMul : 1f;
            Vector3 pos = transform.position;
            if (d.Roar != null)
                MorphFx.Shockwave(pos, d.FxColor, d.FxColor2, d.Roar.Radius * sizeMul);
            Util.Shake(pos, 30f, 1.4f);

            if (pkg == null) return;
            int count = pkg.ReadInt();
            // Reads the count and targets written by TryRoar. Showing at most 32 bounds the
            // meteors created per roar.
            for (int i = 0; i < count && i < 32; i++)
            {
                Vector3 t = pkg.ReadVector3();
                // t is declared inside the loop, so each callback keeps its own landing point.
                MorphFx.Meteor(t, Combat.MeteorDelay(i), Combat.MeteorFall, d.FxColor, d.FxColor2, 1f, () => MeteorLanded(d, info, t));
            }
        }

        private static void MeteorLanded(DragonDef d, CreatureInfo info, Vector3 pos)
        {
            float radius = d.Roar != null ? d.Roar.MeteorRadius : 3f;
            MorphFx.Impact(pos, d.FxColor, d.FxColor2, radius);
            Util.Shake(pos, 20f, 0.7f);
            if (info == null) return;
            // Uses the meteor attack's effects if defined, otherwise breath, otherwise primary.
            CreatureAttack ca = info.Meteor ?? info.Breath ?? info.Primary;
            if (ca == null) return;
            Fx.Play(ca.HitEffect, pos, Quaternion.identity, null, 1f);
            Fx.Play(ca.ItemHitEffect, pos, Quaternion.identity, null, 1f);
            Fx.Play(ca.TriggerEffect, pos, Quaternion.identity, null, 1f);
        }

        private void PlayDiveImpact(DragonDef d, Vector3 pos)
        {
            // Falls back to a radius of 5 without a dive definition; 1231 uses 3 for meteors the
            // same way.
            float radius = d.Dive != null ? d.Dive.Radius : 5f;
            MorphFx.Impact(pos, d.FxColor, d.FxColor2, radius);
            Fx.Smoke(pos + Vector3.up * 0.5f, 1.2f);
            Util.Shake(pos, 30f, 2f);
            if (m_puppet != null) m_puppet.Land();
            CreatureInfo info = Creatures.Get(d.Id);
            CreatureAttack ca = info?.Primary;
            if (ca != null)
            {
                Fx.Play(ca.HitEffect, pos, Quaternion.identity, null, 1f);
                Fx.Play(ca.ItemHitEffect, pos, Quaternion.identity, null, 1f);
            }
        }

        // ============================================================
        // visual puppet - EVERY peer builds it from ZDO state
        // ============================================================

        private ZDO Zdo => m_nview != null ? m_nview.GetZDO() : null;

        /// <summary>
        /// Ids with no definition read as None, so peers never build a puppet for an unknown form.
        /// </summary>
        private DragonId ReadDragon()
        {
            ZDO zdo = Zdo;
            int raw = zdo != null ? zdo.GetInt(ZDragon, 0) : 0;
            return Dragons.Get((DragonId)raw) != null ? (DragonId)raw : DragonId.None;
        }

        /// <summary>
        /// The owner uses its own fields, avoiding the ZDO round trip. Other peers read the
        /// replicated flag. ReadHidden always reads the ZDO.
        /// </summary>
        private bool ReadFlying()
        {
            if (IsLocal) return m_flying;
            ZDO zdo = Zdo;
            return zdo != null && zdo.GetBool(ZFly, false);
        }

        private bool ReadDiving()
        {
            if (IsLocal) return m_diving;
            ZDO zdo = Zdo;
            return zdo != null && zdo.GetBool(ZDive, false);
        }

        private bool ReadBreathing()
        {
            if (IsLocal) return m_breathing;
            ZDO zdo = Zdo;
            return zdo != null && zdo.GetBool(ZBreath, false);
        }

        private bool ReadHidden()
        {
            ZDO zdo = Zdo;
            return zdo != null && zdo.GetBool(ZHidden, false);
        }

        private DragonLook ReadLook()
        {
            ZDO zdo = Zdo;
            if (zdo == null)
                return DragonLook.Natural;
            // Size is fixed at 1 here because puppet size comes from ReadSize.
            return new DragonLook
            {
                Hue = zdo.GetFloat(ZHue, 0f),
                Saturation = zdo.GetFloat(ZSat, 0f),
                Value = zdo.GetFloat(ZVal, 0f),
                Size = 1f
            };
        }

        private float ReadSize()
        {
            ZDO zdo = Zdo;
            float s = zdo != null ? zdo.GetFloat(ZSize, 1f) : 1f;
            // A zero or negative size reads as 1. The result is clamped to 0.5–2.
            return Mathf.Clamp(s <= 0f ? 1f : s, 0.5f, 2f);
        }

        /// <summary>
        /// Last look applied to the puppet, compared by color before reapplying.
        /// </summary>
        private DragonLook m_shownLook = DragonLook.Natural;

        private Vector3 BreathDirection()
        {
            if (IsLocal) return m_aim;
            ZDO zdo = Zdo;
            // Remote peers rebuild the direction from the pitch and the body's facing, with -8° as
            // the default. Example: pitch -30 gives 0.866 forward and -0.5 up.
            float pitch = zdo != null ? zdo.GetFloat(ZAim, -8f) : -8f;
            Vector3 flat = transform.forward;
            flat.y = 0f;
            flat = flat.sqrMagnitude > 0.001f ? flat.normalized : Vector3.forward;
            float a = Mathf.Clamp(pitch, -89f, 89f) * Mathf.Deg2Rad;
            return flat * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a);
        }

        private void SyncVisual(float dt)
        {
            if (DragonBornPlugin.Headless) return;
            DragonId wanted = ReadDragon();
            // Any form change rebuilds the puppet. A frame with no change clears the first-sync
            // flag, so later changes animate.
            if (wanted != m_shown)
                RebuildPuppet(wanted);
            else
                m_firstSync = false;

            if (m_puppet == null)
            {
                StopBreathFx();
                return;
            }

            SyncHidden();

            m_lookCheckTimer -= dt;
            if (m_lookCheckTimer <= 0f)
            {
                // Looks are checked every 0.5 s. Color is reapplied only when it changed, while
                // size is set on every check.
                m_lookCheckTimer = 0.5f;
                DragonLook look = ReadLook();
                if (!look.SameColor(m_shownLook))
                {
                    m_puppet.ApplyLook(look);
                    m_shownLook = look;
                }
                m_puppet.SizeMul = ReadSize();
            }

            bool fly = ReadFlying();
            if (fly != m_shownFlying)
            {
                m_shownFlying = fly;
                // The wing animation plays only on takeoff, and only when the puppet is visible.
                if (fly && !m_puppetHidden) m_puppet.PlayWings();
            }
            SyncBreath(dt);
        }

        private void RebuildPuppet(DragonId desired)
        {
            // The first build a peer makes plays no morph effect.
            bool animate = !m_firstSync;
            m_firstSync = false;
            DragonDef oldDragon = Dragons.Get(m_shown);
            StopBreathFx();
            if (m_puppet != null)
            {
                m_puppet.Destroy();
                m_puppet = null;
            }

            // The viking model is always restored first, and hidden again only if a new puppet is
            // built.
            ShowPlayerModel();
            m_shown = desired;
            m_puppetHidden = false;
            m_shownFlying = false;
            if (desired == DragonId.None)
            {
                // Reverting plays the morph-out effect of the dragon that was shown.
                if (animate) Fx.MorphOut(transform, oldDragon);
                return;
            }

            DragonDef d = Dragons.Get(desired);
            // If creation fails, the viking model stays visible, but the morph-in effect still
            // plays.
            m_puppet = Puppet.Create(Player, d, ReadSize(), IsLocal);
            if (m_puppet != null)
            {
                DragonLook look = ReadLook();
                m_puppet.ApplyLook(look);
                m_shownLook = look;
                m_lookCheckTimer = 0.5f;
                HidePlayerModel();
                m_lastPos = transform.position;
                m_lastYaw = transform.eulerAngles.y;
                m_vel = Vector3.zero;
                m_turn = 0f;
                m_passiveFxTimer = 1f;
                // The camera pivot starts at eye height above the feet, or 1.7 when there is no
                // eye transform.
                m_camPivot = Player.m_eye != null ? Player.m_eye.position.y - transform.position.y : 1.7f;
                SyncHidden();
            }

            if (animate) Fx.MorphIn(transform, d);
        }

        /// <summary>
        /// While attached, the puppet hides, the viking model shows and the breath effect stops;
        /// detaching reverses this.
        /// </summary>
        private void SyncHidden()
        {
            if (m_puppet == null) return;
            bool attached = ReadHidden();
            if (attached == m_puppetHidden) return;
            m_puppetHidden = attached;
            m_puppet.SetHidden(attached);
            if (attached)
            {
                ShowPlayerModel();
                StopBreathFx();
            }
            else
                HidePlayerModel();
        }

        private void SyncBreath(float dt)
        {
            DragonDef d = m_puppet.Dragon;
            if (d.Breath == null || m_puppetHidden || !ReadBreathing())
            {
                StopBreathFx();
                return;
            }

            CreatureInfo info = m_puppet.Info;
            bool sounds = DragonBornPlugin.DragonSounds.Value;

            // A new effect is created when none exists or the old one has ended. Its scale is
            // clamped to 0.85–1.4.
            if (m_breathFx == null || !m_breathFx.Alive)
            {
                m_breathFx = BreathFx.Create(d.Breath, Mathf.Clamp(m_puppet.SizeMul, 0.85f, 1.4f));
                m_breathAnimTimer = 0f;
                if (m_breathFx != null)
                    m_breathFx.SetPose(m_puppet.MouthPos(transform), BreathDirection());
            }

            // keep the roar/breath cast animation alive
            m_breathAnimTimer -= dt;
            if (m_breathAnimTimer <= 0f)
            {
                // Re-triggers the cast animation and its sounds every 1.1 s while breathing.
                m_breathAnimTimer = 1.1f;
                CreatureAttack ca = info?.Breath ?? info?.Primary;
                if (!m_puppet.TriggerAttack(ca))
                    m_puppet.TriggerAny("attack", "attack0");
                if (sounds && ca != null)
                {
                    Vector3 p = m_puppet.MouthPos(transform);
                    Fx.PlaySounds(ca.StartEffect, p, transform);
                    Fx.PlaySounds(ca.ItemStartEffect, p, transform);
                    Fx.PlaySounds(ca.TriggerEffect, p, transform);
                }
            }
        }

        private void StopBreathFx()
        {
            if (m_breathFx == null) return;
            m_breathFx.Stop();
            m_breathFx = null;
        }

        // ---------- viking model swap ----------

        private void HidePlayerModel()
        {
            GameObject visual = Player.m_visual;
            if (visual == null) return;
            s_tmpRenderers.Clear();
            visual.GetComponentsInChildren(true, s_tmpRenderers);
            // Renderers under the puppet root are skipped, so the dragon is never hidden.
            Transform puppetRoot = m_puppet != null && m_puppet.Root != null ? m_puppet.Root.transform : null;
            foreach (Renderer r in s_tmpRenderers)
            {
                if (r == null || (puppetRoot != null && r.transform.IsChildOf(puppetRoot))) continue;
                if (!m_hidden.Contains(r))
                {
                    // Renderers already forced off that this class did not hide are left out, so
                    // ShowPlayerModel never re-enables them.
                    if (r.forceRenderingOff) continue;
                    m_hidden.Add(r);
                }

                r.forceRenderingOff = true;
            }

            s_tmpRenderers.Clear();
        }

        private void ShowPlayerModel()
        {
            // Re-enables only renderers this class hid; destroyed ones are skipped.
            foreach (Renderer r in m_hidden)
                if (r != null) r.forceRenderingOff = false;
            m_hidden.Clear();
        }

        // ============================================================
        // native puppet animation (positions from the network transform)
        // ============================================================

        private void AnimatePuppet(float dt)
        {
            if (dt <= 0f || m_puppetHidden) return;

            m_rescanTimer -= dt;
            // A full rescan every 0.25 s catches renderers added since the last scan. Between
            // scans, only the known ones are kept off and destroyed ones are pruned.
            if (m_rescanTimer <= 0f)
            {
                m_rescanTimer = 0.25f;
                HidePlayerModel();
            }
            else
            {
                for (int i = m_hidden.Count - 1; i >= 0; i--)
                {
                    Renderer r = m_hidden[i];
                    if (r == null)
                    {
                        m_hidden.RemoveAt(i);
                        continue;
                    }

                    if (!r.forceRenderingOff)
                        r.forceRenderingOff = true;
                }
            }

            Vector3 pos = transform.position;
            // Velocity comes from the position change over the frame. A speed above 50 per second
            // (2500 squared) is treated as a jump and ignored.
            Vector3 delta = (pos - m_lastPos) / dt;
            m_lastPos = pos;
            if (delta.sqrMagnitude > 2500f) delta = m_vel; // teleported - skip the spike
            m_vel = Vector3.Lerp(m_vel, delta, 1f - Mathf.Exp(-12f * dt));
            float yaw = transform.eulerAngles.y;
            float yawRate = Mathf.DeltaAngle(m_lastYaw, yaw) / dt;
            m_lastYaw = yaw;
            // Turn rate is normalized so that 120° per second equals 1. Example: 60° per second
            // eases toward 0.5.
            m_turn = Mathf.Lerp(m_turn, Mathf.Clamp(yawRate / 120f, -1f, 1f), 1f - Mathf.Exp(-8f * dt));

            bool flying = ReadFlying();
            // Diving counts only while flying, and grounded is tested only while not flying.
            bool diving = flying && ReadDiving();
            bool grounded = !flying && Physics.Raycast(pos + Vector3.up * 0.25f, Vector3.down, 0.6f, Combat.GroundMask, QueryTriggerInteraction.Ignore);
            bool swimming = false;
            // The puppet counts as swimming when liquid is more than 1 above its position. A
            // failed query means not swimming.
            try { swimming = Floating.GetLiquidLevel(pos, 1f, LiquidType.All) > pos.y + 1f; }
            catch {}

            m_puppet.Animate(transform, m_vel, m_turn, grounded, swimming, flying, diving, dt);
            m_puppet.TickSounds(Player, m_vel, grounded, swimming, flying, dt);

            if (IsLocal)
            {
                float target = m_puppet.CameraPivotHeight(transform);
                // The first value snaps to the target, and later values ease toward it at rate 3.
                m_camPivot = float.IsNaN(m_camPivot)
                    ? target
                    : Mathf.Lerp(m_camPivot, target, 1f - Mathf.Exp(-3f * dt));
            }

            AuraVisuals(dt);

            // The breath pose is updated after animating, so the effect follows this frame's mouth
            // position.
            if (m_breathFx != null)
                m_breathFx.SetPose(m_puppet.MouthPos(transform), BreathDirection());
        }

        private void AuraVisuals(float dt)
        {
            DragonDef d = m_puppet != null ? m_puppet.Dragon : null;
            // Every 1.5 s, pulses a ring of 60% of the aura radius, scaled by puppet size.
            if (d == null || d.AuraRadius <= 0f) return;
            m_passiveFxTimer -= dt;
            if (m_passiveFxTimer > 0f) return;
            m_passiveFxTimer = 1.5f;
            MorphFx.Pulse(transform.position + Vector3.up * 0.3f, d.FxColor, d.FxColor2,
                d.AuraRadius * 0.6f * m_puppet.SizeMul, 26, false);
        }

        // ============================================================
        // ZDO helpers
        // ============================================================

        private void SetZdoInt(int hash, int value)
        {
            // Non-owners return silently, so only the owning client changes replicated state.
            if (!Valid || !m_nview.IsOwner()) return;
            m_nview.GetZDO().Set(hash, value);
        }

        private void SetZdoBool(int hash, bool value)
        {
            if (!Valid || !m_nview.IsOwner()) return;
            m_nview.GetZDO().Set(hash, value);
        }

        private void SetZdoFloat(int hash, float value)
        {
            if (!Valid || !m_nview.IsOwner()) return;
            m_nview.GetZDO().Set(hash, value);
        }
    }
}
