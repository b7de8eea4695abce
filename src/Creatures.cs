/*
 * Resolves a dragon id to a cached description of a creature prefab: its model node, its usable
 * weapon attacks, the attacks chosen for each dragon ability, and its vocal, hit, jump, flying and
 * footstep effects. Get finds the definition and prefab, then calls Build, which gathers the
 * Humanoid's weapon items into attack entries and matches them to the definition's hints through
 * PickPrimary and PickByHints. Build also copies effects from the BaseAI, Character and FootStep
 * components and runs PrepareClips on the model's animator. The static cache and the set of
 * rewritten clips are shared by every call, and Get returns null until ZNetScene.instance exists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DragonBorn
{
    /// <summary>
    /// Everything a creature prefab offers for a dragon's performance: its model, its weapons and
    /// attacks by item name (claw, bite, tail, taunt...), and its vocal, hit and footstep effects.
    /// Built once per dragon from whatever that prefab really has, then cached.
    /// </summary>
    internal static class Creatures
    {
        /// <summary>
        /// Holds one entry per dragon id, and only for builds that found a prefab, so a failed
        /// lookup is tried again on the next call.
        /// </summary>
        private static readonly Dictionary<DragonId, CreatureInfo> s_cache = new Dictionary<DragonId, CreatureInfo>();
        // Animation clips whose events have already been rewritten (clips can be shared between prefabs,
        // so this is done once per clip).
        private static readonly HashSet<AnimationClip> s_preparedClips = new HashSet<AnimationClip>();

        internal static CreatureInfo Get(DragonId id)
        {
            // Unity's overloaded null check makes an entry whose prefab has been destroyed count
            // as missing, so it is rebuilt and replaced.
            if (s_cache.TryGetValue(id, out var cached) && cached != null && cached.Prefab != null)
            {
                return cached;
            }

            var def = Dragons.Get(id);
            var scene = ZNetScene.instance;
            // Nothing is cached here, so a call made before the scene or definition exists simply
            // retries later.
            if (def == null || scene == null)
            {
                return null;
            }

            GameObject prefab = null;
            // An exception from GetPrefab is logged once per prefab name and then handled the same
            // as a prefab that was not found.
            try { prefab = scene.GetPrefab(def.Prefab); } catch (Exception e) { Util.LogOnce("getprefab-" + def.Prefab, e); }
            if (prefab == null)
            {
                Util.WarnOnce("noprefab-" + def.Prefab, "Creature prefab '" + def.Prefab + "' for the " + def.Name + " was not found - the dragon works, but without its model.");
                return null;
            }

            CreatureInfo info;
            // If Build throws, an info holding only the prefab is cached, so the failing build is
            // not repeated on every call.
            try { info = Build(prefab, def); } catch (Exception e) { Util.LogOnce("build-" + def.Prefab, e); info = new CreatureInfo { Prefab = prefab }; }
            s_cache[id] = info;
            return info;
        }

        private static CreatureInfo Build(GameObject prefab, DragonDef d)
        {
            var info = new CreatureInfo { Prefab = prefab };

            // The model: the "Visual" node (or the first child animator).
            var visual = prefab.transform.Find("Visual");
            if (visual == null)
            {
                // The search includes inactive children. An Animator on the prefab root itself is
                // rejected, which leaves Visual null.
                var anim = prefab.GetComponentInChildren<Animator>(true);
                if (anim != null && anim.gameObject != prefab)
                {
                    visual = anim.transform;
                }
            }
            info.Visual = visual != null ? visual.gameObject : null;

            // --- Weapons: everything the prefab can legally hold. ---
            var items = new List<GameObject>();
            // Items come from the default items, the random weapons and each random set, in that
            // order. AddItems drops repeated references, and this order matters because the
            // pickers return the first match.
            var humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                AddItems(items, humanoid.m_defaultItems);
                AddItems(items, humanoid.m_randomWeapon);
                if (humanoid.m_randomSets != null)
                {
                    foreach (var set in humanoid.m_randomSets)
                    {
                        if (set != null) AddItems(items, set.m_items);
                    }
                }
            }

            foreach (var w in items)
            {
                var drop = w.GetComponent<ItemDrop>();
                var data = drop != null ? drop.m_itemData : null;
                var attack = data != null && data.m_shared != null ? data.m_shared.m_attack : null;
                // An item is kept if it has an attack animation or a projectile. For example, an
                // item with an empty animation name but a projectile prefab still becomes an
                // attack.
                if (attack == null || (string.IsNullOrEmpty(attack.m_attackAnimation) && attack.m_attackProjectile == null))
                {
                    continue;
                }

                // Both conditions must hold, so a melee-type attack that carries a projectile
                // prefab is recorded as non-projectile.
                bool projectile = attack.m_attackProjectile != null &&
                                  (attack.m_attackType == Attack.AttackType.Projectile || attack.m_attackType == Attack.AttackType.TriggerProjectile);
                info.Attacks.Add(new CreatureAttack
                {
                    ItemName = w.name.ToLowerInvariant(),
                    Item = data,
                    Attack = attack,
                    IsProjectile = projectile
                });
            }

            if (d.Primary != null)
            {
                info.Primary = PickPrimary(info.Attacks, d.Primary);
            }

            if (d.Breath != null)
            {
                // Breath skips taunt items and falls back to the primary attack when none of its
                // hints match.
                info.Breath = PickByHints(info.Attacks, d.Breath.Hints, false) ?? info.Primary;
            }

            if (d.Roar != null)
            {
                // Roar is the one choice that accepts taunt and idle items, since those often
                // carry the creature's shout.
                info.Roar = PickByHints(info.Attacks, d.Roar.Hints, true);
            }

            if (d.Roar != null && d.Roar.Meteors > 0)
            {
                // A meteor attack is searched for only when the roar calls for meteors. It uses
                // fixed hints and stays null if none of them match.
                info.Meteor = PickByHints(info.Attacks, new[] { "meteor", "fireball", "rain" }, false);
            }

            // --- Vocal / hit / footstep pools from the prefab's own components. ---
            var baseAi = prefab.GetComponent<BaseAI>();
            if (baseAi != null)
            {
                info.Alert = baseAi.m_alertedEffects;
                info.Idle = baseAi.m_idleSound;
                // Zero or negative values leave whatever defaults CreatureInfo holds, and the same
                // holds for the chance on the next line.
                if (baseAi.m_idleSoundInterval > 0f) info.IdleInterval = baseAi.m_idleSoundInterval;
                if (baseAi.m_idleSoundChance > 0f) info.IdleChance = baseAi.m_idleSoundChance;
            }
            var ch = prefab.GetComponent<Character>();
            if (ch != null)
            {
                info.Hit = ch.m_hitEffects;
                info.Jump = ch.m_jumpEffects;
                info.FlyLoop = ch.m_flyingContinuousEffect;
            }
            // Only the first FootStep found, inactive ones included, supplies the step effects,
            // feet names and footless settings.
            var steps = prefab.GetComponentInChildren<FootStep>(true);
            if (steps != null)
            {
                if (steps.m_effects != null)
                {
                    info.Steps.AddRange(steps.m_effects);
                }
                if (steps.m_feet != null)
                {
                    foreach (var f in steps.m_feet)
                    {
                        if (f != null) info.Feet.Add(f.name);
                    }
                }
                info.Footless = steps.m_footlessFootsteps;
                // A footless trigger distance of 0.1 or less is ignored and the default is kept.
                if (steps.m_footlessTriggerDistance > 0.1f) info.FootlessDistance = steps.m_footlessTriggerDistance;
            }

            // Make the model's animation events tolerate a missing receiver, and note whether the
            // animations carry their own "FootStep" events.
            if (info.Visual != null)
            {
                var anim = info.Visual.GetComponentInChildren<Animator>(true);
                if (anim != null)
                {
                    // HasStepEvents reflects only the animator under Visual. If there is no Visual
                    // or no animator, it keeps its default.
                    info.HasStepEvents = PrepareClips(anim.runtimeAnimatorController);
                }
            }

            // For every dragon, log what the prefab really offers (and what is missing).
            var names = new StringBuilder();
            foreach (var a in info.Attacks)
            {
                names.Append(a.ItemName).Append(a.IsProjectile ? "(projectile)" : "").Append(' ');
            }
            DragonBornPlugin.Log.LogInfo(d.Name + " uses '" + prefab.name + "'. " +
                                         "Visual: " + (info.Visual != null ? info.Visual.name : "missing") + ". " +
                                         "Attacks: " + names + "| primary=" + (info.Primary?.ItemName ?? "-") + " breath=" + (info.Breath?.ItemName ?? "-") + " " +
                                         "roar=" + (info.Roar?.ItemName ?? "-") + " meteor=" + (info.Meteor?.ItemName ?? "-") + " | " +
                                         "steps=" + info.Steps.Count +
                                         " feet=" + info.Feet.Count +
                                         " stepEvents=" + info.HasStepEvents + " footless=" + info.Footless);

            return info;
        }

        /// <summary>
        /// Sets every animation event of the controller's clips to not require a receiver, so the
        /// mimicked model's events do not fail when nothing answers them. Each clip is rewritten once.
        /// Returns whether any clip carries a "FootStep" event.
        /// </summary>
        private static bool PrepareClips(RuntimeAnimatorController controller)
        {
            var stepEvents = false;
            if (controller == null)
            {
                return false;
            }

            AnimationClip[] clips;
            // If the controller throws while listing its clips, the controller is treated as
            // having no footstep events.
            try { clips = controller.animationClips; }
            catch { return false; }
            if (clips == null)
            {
                return false;
            }

            foreach (var clip in clips)
            {
                if (clip == null)
                {
                    continue;
                }
                try
                {
                    // The events array is read and changed in place, and the change takes effect
                    // only when the array is assigned back below.
                    var events = clip.events;
                    if (events == null || events.Length == 0)
                    {
                        continue;
                    }

                    bool changed = false;
                    foreach (var ev in events)
                    {
                        // Footstep detection runs on every call, even for clips that are already
                        // prepared, so a shared clip still reports its step events to each prefab.
                        if (ev.functionName == "FootStep")
                        {
                            stepEvents = true;
                        }
                        if (ev.messageOptions != SendMessageOptions.DontRequireReceiver)
                        {
                            ev.messageOptions = SendMessageOptions.DontRequireReceiver;
                            changed = true;
                        }
                    }

                    // The array is written back only the first time a clip is prepared. Later
                    // calls on the same clip find nothing changed anyway, because its events
                    // already have DontRequireReceiver.
                    if (changed && s_preparedClips.Add(clip))
                    {
                        clip.events = events;
                    }
                }
                catch (Exception e)
                {
                    // A failing clip is logged once by name and skipped, and the remaining clips
                    // are still processed.
                    Util.LogOnce("clip-" + clip.name, e);
                }
            }

            return stepEvents;
        }

        private static void AddItems(List<GameObject> list, GameObject[] items)
        {
            if (items == null)
            {
                return;
            }
            foreach (var it in items)
            {
                // Duplicates are found by reference with List.Contains, so the same item listed in
                // several arrays yields a single attack.
                if (it != null && !list.Contains(it))
                {
                    list.Add(it);
                }
            }
        }

        private static bool IsTaunt(CreatureAttack a)
        {
            // This is a substring test on the lowercased item name, so a name such as "taunt2" or
            // one containing "idle" anywhere counts as a taunt.
            return a.ItemName.Contains("taunt") || a.ItemName.Contains("idle");
        }

        private static CreatureAttack PickPrimary(List<CreatureAttack> list, AttackDef def)
        {
            if (def == null || list.Count == 0)
            {
                return null;
            }

            // The search runs in up to four passes: a hint match of the wanted kind, then any
            // attack of the wanted kind, then a hint match of any kind, then the first non-taunt.
            // It returns null only when every attack is a taunt. For example, with a melee kind,
            // list [bite, spit(projectile)] and hints ["spit", "bite"], spit fails the kind test,
            // so bite is chosen in the first pass.
            bool wantProjectile = def.Kind == AttackKind.Projectile;
            foreach (var h in def.Hints)
            {
                foreach (var a in list)
                {
                    if (a.IsProjectile == wantProjectile && !IsTaunt(a) && a.ItemName.Contains(h))
                    {
                        return a;
                    }
                }
            }
            foreach (var a in list)
            {
                if (a.IsProjectile == wantProjectile && !IsTaunt(a))
                {
                    return a;
                }
            }

            return PickByHints(list, def.Hints, false) ?? FirstNonTaunt(list);
        }

        private static CreatureAttack PickByHints(List<CreatureAttack> list, string[] hints, bool allowTaunt)
        {
            if (hints == null)
            {
                return null;
            }
            // Hints are looped outermost, so an earlier hint wins over list order. For example,
            // hints ["fire", "bite"] with list [bite, firebreath] return firebreath.
            foreach (var h in hints)
            {
                foreach (var a in list)
                {
                    if (!allowTaunt && IsTaunt(a))
                    {
                        continue;
                    }
                    if (a.ItemName.Contains(h))
                    {
                        return a;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// This is the last fallback for the primary attack: list order alone decides, and the
        /// result is null if every attack is a taunt or the list is empty.
        /// </summary>
        private static CreatureAttack FirstNonTaunt(List<CreatureAttack> list)
        {
            foreach (var a in list)
            {
                if (!IsTaunt(a))
                {
                    return a;
                }
            }
            return null;
        }
    }
}
