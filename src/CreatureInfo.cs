using System.Collections.Generic;
using UnityEngine;

namespace DragonBorn
{
    /// One attack of a creature: its animation, the <see cref="Attack"/> definition under it
    /// (transition, hit window, speed, cost) and the item drop that carries the game's effect
    /// and projectile data.
    internal class CreatureAttack
    {
        public string ItemName;
        public ItemDrop.ItemData Item;
        public Attack Attack;
        public bool IsProjectile;

        public GameObject Projectile
        {
            // Only attacks flagged as projectile expose a prefab, even when the underlying Attack
            // has one.
            get { return IsProjectile && Attack != null ? Attack.m_attackProjectile : null; }
        }

        /// The animation a strike should play – random variants and combo levels respected.
        public string PickAnimation()
        {
            // No animation name means the caller gets null and has to pick its own trigger.
            if (Attack == null || string.IsNullOrEmpty(Attack.m_attackAnimation))
            {
                return null;
            }
            string basic = Attack.m_attackAnimation;
            // Combo attacks start at their first chain level, suffix "0" ("attack" becomes
            // "attack0"). This takes precedence over random variants.
            if (Attack.m_attackChainLevels > 1)
            {
                return basic + "0";
            }
            if (Attack.m_attackRandomAnimations >= 2)
            {
                // The integer Random.Range excludes its upper bound, so three variants give
                // suffixes 0 to 2.
                return basic + UnityEngine.Random.Range(0, Attack.m_attackRandomAnimations);
            }
            return basic;
        }

        public EffectList StartEffect
        {
            get { return Attack != null ? Attack.m_startEffect : null; }
        }

        public EffectList TriggerEffect
        {
            get { return Attack != null ? Attack.m_triggerEffect : null; }
        }

        public EffectList HitEffect
        {
            get { return Attack != null ? Attack.m_hitEffect : null; }
        }

        public EffectList ItemStartEffect
        {
            get { return Item != null && Item.m_shared != null ? Item.m_shared.m_startEffect : null; }
        }

        public EffectList ItemTriggerEffect
        {
            get { return Item != null && Item.m_shared != null ? Item.m_shared.m_triggerEffect : null; }
        }

        public EffectList ItemHitEffect
        {
            get { return Item != null && Item.m_shared != null ? Item.m_shared.m_hitEffect : null; }
        }
    }

    /// Everything the plugin needs to know about one creature prefab: its attacks, its sounds,
    /// how it walks and how far a footless one goes between steps.
    internal class CreatureInfo
    {
        public GameObject Prefab;
        public GameObject Visual;
        /// <summary>
        /// Primary, Breath, Roar and Meteor below can each be null when the creature has no
        /// matching attack.
        /// </summary>
        public readonly List<CreatureAttack> Attacks = new List<CreatureAttack>();
        public CreatureAttack Primary;
        public CreatureAttack Breath;
        public CreatureAttack Roar;
        public CreatureAttack Meteor;

        // Sounds.
        public EffectList Alert;
        public EffectList Idle;
        public EffectList Hit;
        public EffectList Jump;
        public EffectList FlyLoop;

        public float IdleInterval = 10f;
        public float IdleChance = 0.5f;

        // Movement.
        public bool Footless;
        public bool HasStepEvents;
        public readonly List<FootStep.StepEffect> Steps = new List<FootStep.StepEffect>();
        public readonly List<string> Feet = new List<string>();

        /// How far a footless creature goes between two steps.
        public float FootlessDistance = 1.5f;
    }
}
