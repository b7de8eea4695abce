using UnityEngine;

namespace DragonBorn
{
    // Sits on the puppet's Animator object and hands the creature animation's events to the puppet.
    internal class PuppetEvents : MonoBehaviour
    {
        internal Puppet Owner;

        private void FootStep(AnimationEvent e)
        {
            Owner?.OnFootStepEvent(e);
        }

        private void Effect(AnimationEvent e)
        {
            Owner?.OnEffectEvent(e);
        }

        private void Attach(AnimationEvent e)
        {
            Owner?.OnAttachEvent(e);
        }
    }
}
