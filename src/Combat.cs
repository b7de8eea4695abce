/*
 * Resolves the dragon's attacks through Unity physics queries and the game's HitData and
 * IDestructible damage calls. Primary either sweeps a sphere in front of the player or fires
 * projectiles, and RayHit takes over for any shot whose projectile could not be spawned. Breath,
 * roar, meteor, dive and aura each gather enemies through EnemiesInSphere and send one hit per
 * target. Every path scales damage by DamageMultiplier except the aura, which leaves out the skill
 * bonus and fury. The static buffers s_hits, s_done and s_targets are shared by all queries, so
 * the list EnemiesInSphere returns is cleared and refilled by the next query; MeteorTargets copies
 * it for that reason. Layer masks are built on first read and then cached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonBorn
{
    /// Combat resolution for the dragon: area hits, projectiles, the fire/ice breath cone,
    /// the meteor, and the roar shockwave. Damage scales with boss progression, the
    /// global difficulty slider and the dragon skill.
    internal static class Combat
    {
        /// <summary>
        /// Shared buffer for the non-allocating overlap queries; a query returns at most 256
        /// colliders and any beyond that are dropped.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[256];
        /// <summary>
        /// Objects already handled in the current query, so a character with several colliders
        /// (body plus hitbox) is hit only once. EnemiesInSphere and AreaHit both clear it before
        /// use.
        /// </summary>
        private static readonly HashSet<GameObject> s_done = new HashSet<GameObject>();
        /// <summary>
        /// Result list handed out by EnemiesInSphere; every caller gets this same instance back.
        /// </summary>
        private static readonly List<Character> s_targets = new List<Character>();

        /// <summary>
        /// A value of zero marks a mask that has not been built yet; each property below fills its
        /// field on first read.
        /// </summary>
        private static int s_attackMask;
        private static int s_groundMask;
        private static int s_characterMask;
        private static int s_blockMask;

        internal static int AttackMask
        {
            get
            {
                if (s_attackMask == 0)
                {
                    // World geometry, building pieces, characters and hitboxes, so area hits reach
                    // both creatures and destructible objects.
                    s_attackMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                        "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
                }
                return s_attackMask;
            }
        }

        internal static int GroundMask
        {
            get
            {
                if (s_groundMask == 0)
                {
                    // Used by Ground; it includes terrain and buildings but no character layers,
                    // so ground points land on surfaces rather than on creatures.
                    s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                }
                return s_groundMask;
            }
        }

        internal static int CharacterMask
        {
            get
            {
                if (s_characterMask == 0)
                {
                    // Character-related layers only, used by EnemiesInSphere, which looks for
                    // living targets.
                    s_characterMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
                }
                return s_characterMask;
            }
        }

        private static int BlockMask
        {
            get
            {
                if (s_blockMask == 0)
                {
                    // Line-of-sight mask for the breath: terrain, static solids and building
                    // pieces stop it, while characters and the Default layers do not.
                    s_blockMask = LayerMask.GetMask("terrain", "static_solid", "piece");
                }
                return s_blockMask;
            }
        }

        // ---------------------------------------------------------------- scaling

        /// Difficulty scale for damage: boss progression, global multiplier and the skill bonus.
        internal static float DamageMultiplier(Player p)
        {
            // Progression scale times the global slider, which is floored at 0.01 so a zero or
            // negative setting cannot zero out or flip damage. Example: scale 1.5, slider 1, skill
            // bonus 0.2 and fury give 1.5 × 1 × 1.2 × 1.25 = 2.25.
            float mult = Progression.DamageScale(Progression.Bosses()) * Mathf.Max(0.01f, DragonBornPlugin.DamageMultiplier.Value);
            mult *= 1f + DragonSkill.DamageBonus(p);
            if (StatusEffects.HasFury(p))
            {
                mult *= 1.25f;
            }
            return mult;
        }

        /// A mostly empty attack with the dragon as attacker.
        private static HitData BaseHit(Player p)
        {
            HitData hit = new HitData();
            hit.m_hitType = HitData.HitType.PlayerHit;
            // Every hit built here carries the dragon skill and raises it by 1, so any path that
            // starts from BaseHit trains that skill.
            hit.m_skill = DragonSkill.HitSkill;
            hit.m_skillRaiseAmount = 1f;
            hit.SetAttacker(p);
            return hit;
        }

        private static HitData MakeHit(Player p, AttackDef def, float mult, int toolTier)
        {
            HitData hit = BaseHit(p);
            // Each of the nine damage types is scaled by the same multiplier; push and stagger
            // come straight from the definition and are not scaled. Example: Slash 20 with mult 2
            // gives 40.
            hit.m_damage.m_blunt = def.Blunt * mult;
            hit.m_damage.m_slash = def.Slash * mult;
            hit.m_damage.m_pierce = def.Pierce * mult;
            hit.m_damage.m_fire = def.Fire * mult;
            hit.m_damage.m_frost = def.Frost * mult;
            hit.m_damage.m_poison = def.Poison * mult;
            hit.m_damage.m_spirit = def.Spirit * mult;
            hit.m_damage.m_chop = def.Chop * mult;
            hit.m_damage.m_pickaxe = def.Pickaxe * mult;
            // Projectiles always pass 0 here; only area hits can carry a tool tier.
            hit.m_toolTier = (short)toolTier;
            hit.m_pushForce = def.Push;
            hit.m_staggerMultiplier = def.Stagger;
            // Backstab hits deal double damage.
            hit.m_backstabBonus = 2f;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            return hit;
        }

        // ---------------------------------------------------------------- targets

        internal static bool IsValidTarget(Player p, Character target)
        {
            // Null targets, the player itself and dead characters are rejected first.
            if (target == null || target == p || target.IsDead())
            {
                return false;
            }
            if (target.IsPlayer())
            {
                // Another player can be hit only when both sides have PvP switched on.
                return p.IsPVPEnabled() && target.IsPVPEnabled();
            }
            // Non-players count as targets only when the game's faction check calls them enemies.
            return BaseAI.IsEnemy(p, target);
        }

        private static List<Character> EnemiesInSphere(Player p, Vector3 center, float radius)
        {
            s_targets.Clear();
            s_done.Clear();
            // UseGlobal follows the project's physics setting for whether trigger colliders are
            // counted.
            int num = Physics.OverlapSphereNonAlloc(center, radius, s_hits, CharacterMask, QueryTriggerInteraction.UseGlobal);
            for (int i = 0; i < num; i++)
            {
                Collider col = s_hits[i];
                // The slot is cleared as soon as it is read, so the shared buffer holds no stale
                // colliders for the next query.
                s_hits[i] = null;
                if (col == null)
                {
                    continue;
                }
                // Colliders often sit on child bones or hitboxes, so the Character is looked up in
                // the parents.
                Character c = col.GetComponentInParent<Character>();
                if (c == null || s_done.Contains(c.gameObject) || !IsValidTarget(p, c))
                {
                    continue;
                }
                s_done.Add(c.gameObject);
                s_targets.Add(c);
            }
            return s_targets;
        }

        private static void TryStagger(Character target, Vector3 dir)
        {
            // Bosses are never staggered here, and a failed Stagger call is logged once under a
            // fixed key rather than breaking the attack.
            if (target == null || target.IsBoss() || target.IsDead())
            {
                return;
            }
            try
            {
                target.Stagger(dir);
            }
            catch (Exception e)
            {
                Util.LogOnce("stagger", e);
            }
        }

        private static Vector3 FlatDir(Vector3 from, Vector3 to, Vector3 fallback)
        {
            Vector3 d = to - from;
            d.y = 0f;
            // Horizontal direction between the points; when they nearly coincide (squared length
            // up to 0.0001, about 1 cm), the fallback is returned so a zero vector is never
            // normalized.
            return d.sqrMagnitude > 0.0001f ? d.normalized : fallback;
        }

        // ------------------------------------------------------------- primary attack

        /// Fires the dragon's primary attack. Returns damage dealt immediately; projectile
        /// damage is dealt by the shot when it connects.
        internal static float Primary(DragonPlayer owner, Player p, DragonDef d, Vector3 origin)
        {
            AttackDef def = d?.Primary;
            // A missing dragon definition, primary attack or player means there is nothing to
            // resolve.
            if (p == null || def == null)
            {
                return 0f;
            }
            float mult = DamageMultiplier(p);
            CreatureInfo info = Creatures.Get(d.Id);
            // The creature info may be absent; with a null ca there are no hit effects and no
            // projectile prefab.
            CreatureAttack ca = info?.Primary;
            if (def.Kind == AttackKind.Projectile)
            {
                Shoot(p, def, ca, mult, origin);
                // Projectile damage lands later, so nothing is counted now; the returned total
                // covers only area hits.
                return 0f;
            }
            return AreaHit(p, def, ca, mult);
        }

        private static float AreaHit(Player p, AttackDef def, CreatureAttack ca, float mult)
        {
            Transform t = p.transform;
            // The sphere sits Range metres ahead and 1 m up. Example: Range 3 and Radius 2 cover
            // roughly 1 to 5 m in front of the dragon.
            Vector3 center = t.position + t.forward * def.Range + Vector3.up * 1f;
            // A tool tier is applied only when the definition asks for one, and it then follows
            // how many bosses are down.
            int toolTier = def.ToolTier ? Progression.ToolTier(Progression.Bosses()) : 0;
            int num = Physics.OverlapSphereNonAlloc(center, def.Radius, s_hits, AttackMask, QueryTriggerInteraction.UseGlobal);
            s_done.Clear();
            bool any = false;
            float dealt = 0f;
            for (int i = 0; i < num; i++)
            {
                Collider col = s_hits[i];
                s_hits[i] = null;
                if (col == null)
                {
                    continue;
                }
                // Maps the collider to the object that owns its damage handling.
                GameObject hitObject = Projectile.FindHitObject(col);
                // Skips the dragon's own body and children and anything already struck in this
                // sweep.
                if (hitObject == null || hitObject == p.gameObject || s_done.Contains(hitObject) || hitObject.transform.IsChildOf(t))
                {
                    continue;
                }
                IDestructible d = hitObject.GetComponent<IDestructible>();
                // Objects that cannot take damage are ignored, and they do not block the sweep
                // either.
                if (d == null)
                {
                    continue;
                }
                Character character = hitObject.GetComponent<Character>();
                if (character != null)
                {
                    if (!IsValidTarget(p, character))
                    {
                        continue;
                    }
                }
                else if (!DragonBornPlugin.AttacksHitBuildings.Value
                    && (hitObject.GetComponent<WearNTear>() != null || hitObject.GetComponent<Piece>() != null))
                {
                    // Building pieces are skipped unless the AttacksHitBuildings setting is on;
                    // characters never reach this check.
                    continue;
                }
                s_done.Add(hitObject);
                // The hit point is the spot on the collider's bounds nearest the sphere centre,
                // used for both the hit and the effects.
                Vector3 point = col.bounds.ClosestPoint(center);
                Vector3 dir = point - t.position;
                dir.y = 0f;
                // A target straight above or below the dragon has no flat direction, so the
                // dragon's facing is used instead.
                if (dir.sqrMagnitude < 0.0001f)
                {
                    dir = t.forward;
                }
                HitData hit = MakeHit(p, def, mult, toolTier);
                hit.m_point = point;
                hit.m_dir = dir.normalized;
                hit.m_hitCollider = col;
                // Nominal total of the seven combat types, leaving out chop and pickaxe, before
                // any resistance. Example: Slash 30 plus Fire 10 with mult 1.5 reports 60.
                float baseDamage = def.Blunt + def.Slash + def.Pierce + def.Fire + def.Frost + def.Poison + def.Spirit;
                try
                {
                    d.Damage(hit);
                    any = true;
                    if (character != null)
                    {
                        // Only characters add to the returned total; damage to objects is dealt
                        // but not counted.
                        dealt += baseDamage * mult;
                    }
                }
                catch (Exception e)
                {
                    // The log key includes the object name, so each failing kind of object is
                    // logged once.
                    Util.LogOnce("damage-" + hitObject.name, e);
                }
                if (ca != null)
                {
                    Fx.Play(ca.HitEffect, point, Quaternion.identity, null, 1f, Fx.MaxLifetime);
                    Fx.Play(ca.ItemHitEffect, point, Quaternion.identity, null, 1f, Fx.MaxLifetime);
                }
            }
            // Shakes the camera for heavy-push attacks, or when a blunt attack struck at least one
            // thing.
            if (def.Push >= 50f || (any && def.Blunt > 0f))
            {
                Util.Shake(center, 20f, 0.6f);
            }
            return dealt;
        }

        private static void Shoot(Player p, AttackDef def, CreatureAttack ca, float mult, Vector3 origin)
        {
            Transform t = p.transform;
            Vector3 dir;
            try
            {
                // If aiming fails, the look direction is used instead.
                dir = p.GetAimDir(origin);
            }
            catch
            {
                dir = p.GetLookDir();
            }
            // A near-zero direction falls back to the dragon's facing.
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = t.forward;
            }
            dir.Normalize();

            GameObject projectile = ca != null ? ca.Projectile : null;
            // Speed is taken from the definition first, then from the creature's own attack, then
            // defaults to 25.
            float speed = def.ProjectileSpeed;
            if (speed <= 0f && ca != null && ca.Attack != null)
            {
                speed = ca.Attack.m_projectileVel;
            }
            if (speed <= 0f)
            {
                speed = 25f;
            }
            // At least one shot is fired even when the definition gives zero or a negative count.
            int count = Mathf.Max(1, def.Projectiles);
            // The horizontal axis perpendicular to the aim, used to tilt shots up or down. It
            // vanishes when aiming straight up or down, in which case the dragon's right is used.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            if (side.sqrMagnitude < 0.001f)
            {
                side = t.right;
            }
            side.Normalize();

            for (int i = 0; i < count; i++)
            {
                Vector3 rotated = dir;
                if (def.Spread > 0f)
                {
                    // Several shots fan evenly from −Spread to +Spread with ±2° jitter; a single
                    // shot gets a random yaw within ±Spread. Example: 3 shots with Spread 10 aim
                    // near −10°, 0° and +10°. Pitch varies by up to 35% of Spread.
                    float yaw = count > 1 ? Mathf.Lerp(-def.Spread, def.Spread, i / (float)(count - 1)) + UnityEngine.Random.Range(-2f, 2f)
                                          : UnityEngine.Random.Range(-def.Spread, def.Spread);
                    float pitch = UnityEngine.Random.Range(-def.Spread * 0.35f, def.Spread * 0.35f);
                    rotated = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, side) * dir;
                }
                HitData hit = MakeHit(p, def, mult, 0);
                hit.m_ranged = true;
                hit.m_point = origin;
                hit.m_dir = rotated;
                bool spawned = false;
                if (projectile != null)
                {
                    try
                    {
                        // The projectile is spawned facing its own spread direction.
                        GameObject go = UnityEngine.Object.Instantiate(projectile, origin, Quaternion.LookRotation(rotated));
                        IProjectile ip = go.GetComponent<IProjectile>();
                        if (ip != null)
                        {
                            ItemDrop.ItemData ammo = ca.Item != null ? ca.Item.Clone() : null;
                            // Setup receives the velocity, the noise, the prepared hit and the
                            // creature's item when it has one.
                            ip.Setup(p, rotated * speed, def.Noise, hit, ammo, null);
                            spawned = true;
                        }
                        else
                        {
                            // A prefab without a projectile component is removed again, through
                            // its network view when that view is valid; spawned stays false, so
                            // RayHit resolves the shot instead.
                            ZNetView zn = go.GetComponent<ZNetView>();
                            if (zn != null && zn.IsValid())
                            {
                                zn.Destroy();
                            }
                            else
                            {
                                UnityEngine.Object.Destroy(go);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Util.LogOnce("projectile-" + projectile.name, e);
                    }
                }
                if (!spawned)
                {
                    // Runs when there is no prefab, when the prefab had no projectile component,
                    // or when spawning threw.
                    RayHit(p, origin, rotated, hit, ca);
                }
            }
        }

        /// Sphere-cast damage resolution used when no projectile could be spawned.
        private static void RayHit(Player p, Vector3 origin, Vector3 dir, HitData hit, CreatureAttack ca)
        {
            // Terrain is added so the ground stops the shot.
            int mask = AttackMask | LayerMask.GetMask("terrain");
            // A 0.4 m sphere swept up to 40 m; SphereCastAll returns results unordered, so they
            // are sorted nearest first.
            RaycastHit[] hits = Physics.SphereCastAll(origin, 0.4f, dir, 40f, mask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit rh in hits)
            {
                if (rh.collider == null)
                {
                    continue;
                }
                GameObject h = Projectile.FindHitObject(rh.collider);
                if (h == null || h == p.gameObject || h.transform.IsChildOf(p.transform))
                {
                    continue;
                }
                // Casts that start inside a collider report a zero point, so the nearest point on
                // its bounds stands in for it.
                Vector3 point = rh.point == Vector3.zero ? rh.collider.bounds.ClosestPoint(origin) : rh.point;
                IDestructible d = h.GetComponent<IDestructible>();
                Character c = h.GetComponent<Character>();
                // Anything that cannot take damage counts as an obstacle that ends the shot.
                bool blocked = d == null;
                if (d != null)
                {
                    if (c != null && !IsValidTarget(p, c))
                    {
                        // Non-target characters such as allies are passed through without ending
                        // the shot.
                        continue;
                    }
                    if (c == null && !DragonBornPlugin.AttacksHitBuildings.Value
                        && (h.GetComponent<WearNTear>() != null || h.GetComponent<Piece>() != null))
                    {
                        // Buildings stop the shot but take no damage when AttacksHitBuildings is
                        // off.
                        blocked = true;
                    }
                    else
                    {
                        hit.m_point = point;
                        hit.m_hitCollider = rh.collider;
                        try
                        {
                            d.Damage(hit);
                        }
                        catch (Exception e)
                        {
                            Util.LogOnce("raydamage", e);
                        }
                    }
                }
                if (ca != null)
                {
                    Fx.Play(ca.HitEffect, point, Quaternion.identity, null, 1f, Fx.MaxLifetime);
                    Fx.Play(ca.ItemHitEffect, point, Quaternion.identity, null, 1f, Fx.MaxLifetime);
                }
                // The shot ends at the first obstacle or the first thing it damages, so each ray
                // hits at most one target. Hit effects still play at the point where it stopped.
                if (blocked || d != null)
                {
                    break;
                }
            }
        }

        // ----------------------------------------------------------------- breath

        internal static float BreathRange(Player p, DragonDef d)
        {
            if (d.Breath == null)
            {
                return 0f;
            }
            // Breath reach grows with the dragon skill.
            return d.Breath.Range * DragonSkill.Growth(p);
        }

        /// Cone damage for one tick of the breath. Returns damage dealt.
        internal static float BreathTick(Player p, DragonDef d, Vector3 origin, Vector3 dir, float tick)
        {
            BreathDef breath = d?.Breath;
            if (p == null || breath == null || dir.sqrMagnitude < 0.001f)
            {
                return 0f;
            }
            dir.Normalize();
            float range = BreathRange(p, d);
            // The half-angle is clamped to 1–70°, and its tangent gives how much the cone widens
            // per metre. Example: 30° gives about 0.577.
            float tan = Mathf.Tan(Mathf.Clamp(breath.HalfAngle, 1f, 70f) * Mathf.Deg2Rad);
            float mult = DamageMultiplier(p);
            // Damage for this tick is Dps times the tick length times the multiplier. Example: Dps
            // 20, tick 0.25 and mult 2 give 10.
            float perTick = breath.Dps * tick * mult;
            float dealt = 0f;
            // Broad search sphere centred halfway along the breath, with half the range plus 2.5 m
            // as radius. Example: range 10 gives a centre 5 m ahead and a radius of 7.5.
            List<Character> enemies = EnemiesInSphere(p, origin + dir * (range * 0.5f), range * 0.5f + 2.5f);
            for (int i = 0; i < enemies.Count; i++)
            {
                Character c = enemies[i];
                Vector3 point = c.GetCenterPoint();
                float along = Vector3.Dot(point - origin, dir);
                // Targets up to 0.5 m behind the mouth or 1 m past the range are still accepted.
                if (along < -0.5f || along > range + 1f)
                {
                    continue;
                }
                Vector3 axis = origin + dir * Mathf.Max(0f, along);
                // Compares the distance from the cone axis with the cone's radius at that depth
                // plus 0.9 m of slack. Example: 6 m along at tan 0.577 allows about 4.36 m.
                if (Vector3.Distance(point, axis) > Mathf.Max(0f, along) * tan + 0.9f)
                {
                    continue;
                }
                // Terrain, static solids or building pieces between the mouth and the target
                // shield it.
                if (Physics.Linecast(origin, point, BlockMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                HitData hit = BaseHit(p);
                if (breath.Element == Element.Fire)
                {
                    hit.m_damage.m_fire = perTick;
                }
                else
                {
                    hit.m_damage.m_frost = perTick;
                }
                hit.m_point = point;
                hit.m_dir = dir;
                hit.m_pushForce = breath.Push;
                // Breath never staggers and cannot be blocked or dodged.
                hit.m_staggerMultiplier = 0f;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_ranged = true;
                try
                {
                    c.Damage(hit);
                    // The returned total is nominal, counted only when Damage did not throw.
                    dealt += perTick;
                }
                catch (Exception e)
                {
                    Util.LogOnce("breath-damage", e);
                }
            }
            return dealt;
        }

        // ------------------------------------------------------------------- roar

        internal static int Roar(Player p, DragonDef d)
        {
            RoarDef roar = d?.Roar;
            if (p == null || roar == null)
            {
                return 0;
            }
            Vector3 center = p.transform.position;
            float mult = DamageMultiplier(p);
            // The radius grows with the dragon skill, and the search is centred 1 m above the
            // feet.
            float radius = roar.Radius * DragonSkill.Growth(p);
            List<Character> enemies = EnemiesInSphere(p, center + Vector3.up, radius);
            int count = 0;
            for (int i = 0; i < enemies.Count; i++)
            {
                Character c = enemies[i];
                Vector3 dir = FlatDir(center, c.transform.position, p.transform.forward);
                HitData hit = BaseHit(p);
                // The roar deals only light blunt damage (2 × mult) but pushes and staggers hard,
                // then forces a stagger on every non-boss.
                hit.m_damage.m_blunt = 2f * mult;
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = dir;
                hit.m_pushForce = 40f;
                hit.m_staggerMultiplier = 4f;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_ranged = true;
                try
                {
                    c.Damage(hit);
                }
                catch (Exception e)
                {
                    Util.LogOnce("roar-damage", e);
                }
                TryStagger(c, dir);
                // The count includes targets whose Damage call threw.
                count++;
            }
            return count;
        }

        // ---------------------------------------------------------------- meteor

        /// Ground positions for one storm: on top of the nearest enemies first, then filling the
        /// field with random spots around the player.
        internal static List<Vector3> MeteorTargets(Player p, float radius, int count)
        {
            List<Vector3> targets = new List<Vector3>();
            if (p == null || count <= 0)
            {
                return targets;
            }
            Vector3 center = p.transform.position;
            // Copied because the shared list would be cleared by the next enemy query.
            List<Character> enemies = new List<Character>(EnemiesInSphere(p, center + Vector3.up, radius));
            // Nearest enemies first, compared by squared distance.
            enemies.Sort((a, b) =>
            {
                float da = (a.transform.position - center).sqrMagnitude;
                float db = (b.transform.position - center).sqrMagnitude;
                return da.CompareTo(db);
            });

            foreach (Character c in enemies)
            {
                if (targets.Count >= count)
                {
                    break;
                }
                // Each enemy, nearest first, gets one impact snapped to the ground under it until
                // count is reached.
                targets.Add(Ground(c.transform.position));
            }
            int guard = 0;
            // Up to 40 random tries fill the remaining slots, so fewer than count positions can
            // come back.
            while (targets.Count < count && guard++ < 40)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle;
                // The distance runs from 3.5 m out to the radius according to how far the random
                // point lies from the centre, keeping impacts off the player. Example: radius 20
                // and magnitude 0.5 give about 11.75 m.
                Vector3 pos = center + new Vector3(r.x, 0f, r.y).normalized * Mathf.Lerp(3.5f, radius, r.magnitude);
                pos = Ground(pos);
                bool overlap = false;
                foreach (Vector3 t in targets)
                {
                    // A random spot within 2 m (squared distance 4) of an existing target is
                    // rejected; enemy targets are not spaced against each other.
                    if ((t - pos).sqrMagnitude < 4f)
                    {
                        overlap = true;
                        break;
                    }
                }
                if (!overlap)
                {
                    targets.Add(pos);
                }
            }
            return targets;
        }

        internal static float MeteorDelay(int index)
        {
            // Staggers impacts in sequence. Example: index 0 falls after 0.45 s, index 3 after
            // 1.11 s.
            return 0.45f + index * 0.22f;
        }

        internal static Vector3 Ground(Vector3 pos)
        {
            // Casts down from 30 m above over 80 m, covering ground from 30 m above to 50 m below
            // the point; on a miss the point is returned unchanged.
            if (Physics.Raycast(pos + Vector3.up * 30f, Vector3.down, out RaycastHit hit, 80f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }
            return pos;
        }

        /// Area hit used by the meteor and the dive impact.
        internal static int Blast(Player p, Vector3 pos, float radius, float blunt, float elemental, Element element, float push, bool stagger)
        {
            if (p == null)
            {
                return 0;
            }
            // Blunt and elemental damage both use the full multiplier; any element other than Fire
            // is dealt as frost.
            float mult = DamageMultiplier(p);
            List<Character> enemies = EnemiesInSphere(p, pos + Vector3.up * 0.5f, radius);
            int count = 0;
            for (int i = 0; i < enemies.Count; i++)
            {
                Character c = enemies[i];
                Vector3 dir = FlatDir(pos, c.transform.position, p.transform.forward);
                HitData hit = BaseHit(p);
                hit.m_damage.m_blunt = blunt * mult;
                if (element == Element.Fire)
                {
                    hit.m_damage.m_fire = elemental * mult;
                }
                else
                {
                    hit.m_damage.m_frost = elemental * mult;
                }
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = dir;
                hit.m_pushForce = push;
                // Blast hits stagger strongly but can be blocked or dodged; a forced stagger
                // follows only when the caller asks for it.
                hit.m_staggerMultiplier = 3f;
                hit.m_blockable = true;
                hit.m_dodgeable = true;
                hit.m_ranged = true;
                try
                {
                    c.Damage(hit);
                }
                catch (Exception e)
                {
                    Util.LogOnce("blast-damage", e);
                }
                if (stagger)
                {
                    TryStagger(c, dir);
                }
                count++;
            }
            return count;
        }

        internal static int DiveImpact(Player p, DragonDef d, Vector3 pos)
        {
            DiveDef dive = d?.Dive;
            if (dive == null)
            {
                return 0;
            }
            // The dive grows with the skill and always pushes at 80 and forces a stagger.
            return Blast(p, pos, dive.Radius * DragonSkill.Growth(p), dive.Blunt, dive.Elemental, dive.Element, 80f, true);
        }

        internal const float MeteorFall = 0.6f;

        internal static int Meteor(Player p, DragonDef d, Vector3 pos)
        {
            RoarDef roar = d?.Roar;
            if (roar == null)
            {
                return 0;
            }
            // The meteor always deals fire, and its radius does not grow with the skill; it pushes
            // at 50 with no forced stagger.
            return Blast(p, pos, roar.MeteorRadius, roar.MeteorBlunt, roar.MeteorFire, Element.Fire, 50f, false);
        }

        /// Continuous elemental aura damage to nearby enemies.
        internal static void Aura(Player p, DragonDef d)
        {
            if (p == null || d == null || d.AuraRadius <= 0f)
            {
                return;
            }
            Vector3 center = p.transform.position + Vector3.up;
            float radius = d.AuraRadius * DragonSkill.Growth(p);
            // The amount is flat per call, scaled by progression and the global slider only,
            // without the skill bonus, fury or tick length.
            float dmg = d.AuraDamage * Progression.DamageScale(Progression.Bosses()) * Mathf.Max(0.01f, DragonBornPlugin.DamageMultiplier.Value);
            List<Character> enemies = EnemiesInSphere(p, center, radius);
            for (int i = 0; i < enemies.Count; i++)
            {
                Character c = enemies[i];
                // Built without BaseHit, so it does not set the dragon skill or raise it.
                HitData hit = new HitData();
                // A Fire aura type deals fire; any other type deals frost.
                if (d.AuraType == HitData.DamageType.Fire)
                {
                    hit.m_damage.m_fire = dmg;
                }
                else
                {
                    hit.m_damage.m_frost = dmg;
                }
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = FlatDir(p.transform.position, c.transform.position, p.transform.forward);
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_ranged = true;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.SetAttacker(p);
                try
                {
                    c.Damage(hit);
                }
                catch (Exception e)
                {
                    Util.LogOnce("aura", e);
                }
                // Each enemy touched gets its own visual pulse at its centre.
                MorphFx.Pulse(hit.m_point, d.FxColor, d.FxColor2, 0.4f, 10, true);
            }
        }
    }
}
