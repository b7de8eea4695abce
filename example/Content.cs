// The example's blank placeholder content, made once per run and kept across worlds: creature
// prefabs for the three dragons (named as in Dragons.cs), a plain enemy, trophies with blank icons,
// items to carry, a building piece, and the guardian powers (GP_*) with sound-only start effects.
// Nothing here is Valheim's art or data: just enough of each for the plug-in to find.
using System.Collections.Generic;
using UnityEngine;

namespace DragonBorn.Example
{
    /// <summary>
    /// Build creates every template as an inactive child of one hidden root. World then hands
    /// Prefabs to ZNetScene and Items and Powers to ObjectDB, so Build has to finish before those
    /// managers are filled. Calling Build a second time changes nothing.
    /// </summary>
    internal static class Content
    {
        /// <summary>
        /// Everything meant to be found by prefab name: the copper ore and the egg, the spit
        /// projectile, the four creatures, the wall and the spawn effect. Sound prefabs and attack
        /// items are made under the same root but are never added here.
        /// </summary>
        internal static readonly List<GameObject> Prefabs = new List<GameObject>();
        /// <summary>
        /// Holds the four trophies, then whatever Prefabs held when Build copied it in, which is
        /// only CopperOre and DragonEgg. Anything added to Prefabs later does not reach Items.
        /// </summary>
        internal static readonly List<GameObject> Items = new List<GameObject>();
        internal static readonly List<StatusEffect> Powers = new List<StatusEffect>();
        /// <summary>
        /// Parent of every template. It is no longer null once Build has run, which is what stops a
        /// second build.
        /// </summary>
        private static Transform s_root;

        internal static void Build()
        {
            if (s_root != null) return;
            var root = new GameObject("Prefabs");
            // An inactive root keeps each template under it inactive in the hierarchy. A copy made
            // by Instantiate without a parent keeps only the template's own active flag, so it
            // comes out active.
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            s_root = root.transform;

            // One blank 64 by 64 texture with its pivot in the middle, shared as the single icon
            // of every item.
            var icon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            foreach (string trophy in new[] { "TrophyHatchling", "TrophyDragonQueen", "TrophyFader", "DragonTear" })
            {
                // Trophies weigh 2 and may be teleported; the ore and the egg below weigh 10 and
                // 200 and may not.
                Items.Add(Item(trophy, 2f, true, icon));
            }
            Prefabs.Add(Item("CopperOre", 10f, false, icon));
            Prefabs.Add(Item("DragonEgg", 200f, false, icon));
            Items.AddRange(Prefabs);

            // Each power's StatusEffect is named after the power and starts with its own sound
            // object, so GP_Moder gets sfx_GP_Moder.
            foreach (string power in new[] { "GP_Eikthyr", "GP_TheElder", "GP_Moder", "GP_Yagluth", "GP_Fader" })
            {
                var se = ScriptableObject.CreateInstance<StatusEffect>();
                se.name = power;
                se.m_startEffects = Sounds("sfx_" + power);
                Powers.Add(se);
            }

            // The projectile has to exist before the attack items that point at it. The Hatchling
            // spit and the Dragon shotgun share this one object.
            GameObject spit = New("Hatchling_spit_projectile", s_root);
            spit.AddComponent<Projectile>();
            Prefabs.Add(spit);
            // The two numbers after the faction are health and size. Size only scales the
            // skeleton, so the Hatchling's bones sit 1.5 times further from its root than a size 1
            // creature's.
            Prefabs.Add(Creature("Hatchling", Character.Faction.MountainMonsters, 40f, 1.5f, AttackItem("Hatchling_spit", Attack.AttackType.Projectile, "attack_spit", spit),
                AttackItem("Hatchling_taunt", Attack.AttackType.None, "taunt", null)));
            Prefabs.Add(Creature("Dragon", Character.Faction.Boss, 600f, 8f, AttackItem("Dragon_spit_shotgun", Attack.AttackType.Projectile, "attack_spit", spit),
                AttackItem("Dragon_coldbreath", Attack.AttackType.None, "breath", null), AttackItem("Dragon_taunt", Attack.AttackType.None, "taunt", null)));
            Prefabs.Add(Creature("Fader", Character.Faction.Boss, 900f, 10f, AttackItem("Fader_claw", Attack.AttackType.Horizontal, "claw", null),
                AttackItem("Fader_flamebreath", Attack.AttackType.None, "breath", null), AttackItem("Fader_roar", Attack.AttackType.None, "roar", null),
                AttackItem("Fader_meteor", Attack.AttackType.None, "meteor", null)));
            // With no attack items, the Greydwarf's animator gets only the general attack trigger.
            Prefabs.Add(Creature("Greydwarf", Character.Faction.ForestMonsters, 40f, 1f));

            // A 2 by 2 by 0.2 box centred 1 m up, so its bottom rests on the ground plane at y 0.
            GameObject wall = New("woodwall", s_root);
            wall.layer = LayerMask.NameToLayer("piece");
            wall.AddComponent<Piece>().m_name = "Wood wall";
            wall.AddComponent<WearNTear>();
            BoxCollider box = wall.AddComponent<BoxCollider>();
            box.size = new Vector3(2f, 2f, 0.2f);
            box.center = new Vector3(0f, 1f, 0f);
            Prefabs.Add(wall);

            Prefabs.Add(Effect("vfx_spawn"));
        }

        /// <summary>
        /// Passing false to SetParent keeps the new object's default local placement under the
        /// parent instead of keeping its world placement.
        /// </summary>
        private static GameObject New(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        // A sound-only effect prefab (ZSFX with an AudioSource), in an effect list of its own.
        private static EffectList Sounds(string name)
        {
            // Every call builds a new object under the root, even for a name already used, and the
            // returned list holds just this one prefab.
            GameObject sfx = New(name, s_root);
            sfx.AddComponent<AudioSource>();
            sfx.AddComponent<ZSFX>();
            return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sfx } } };
        }

        private static GameObject Effect(string name)
        {
            // Gets a particle system and nothing else.
            GameObject vfx = New(name, s_root);
            vfx.AddComponent<ParticleSystem>();
            return vfx;
        }

        private static GameObject Item(string name, float weight, bool teleportable, Sprite icon)
        {
            // The item's shared name is the prefab name itself. It sits on the item layer with a
            // 0.3 m sphere collider.
            GameObject go = New(name, s_root);
            go.layer = LayerMask.NameToLayer("item");
            go.AddComponent<SphereCollider>().radius = 0.3f;
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_weight = weight;
            drop.m_itemData.m_shared.m_teleportable = teleportable;
            drop.m_itemData.m_shared.m_icons = new[] { icon };
            return go;
        }

        private static GameObject AttackItem(string name, Attack.AttackType type, string animation, GameObject projectile)
        {
            // Attack items get no layer and no collider, and they go into no list; they are
            // reached only through the m_defaultItems of the creature built with them. Each one
            // gets its own start and hit sounds, so Dragon_taunt makes sfx_Dragon_taunt_start and
            // sfx_Dragon_taunt_hit.
            GameObject go = New(name, s_root);
            ItemDrop.ItemData data = go.AddComponent<ItemDrop>().m_itemData;
            data.m_shared.m_name = name;
            data.m_shared.m_attack = new Attack
            {
                m_attackType = type,
                m_attackAnimation = animation,
                m_attackProjectile = projectile,
                m_startEffect = Sounds("sfx_" + name + "_start"),
                m_hitEffect = Sounds("sfx_" + name + "_hit"),
            };
            return go;
        }

        // A creature: collider, body and network view, a Humanoid with its attack items, a BaseAI with
        // its sounds, a FootStep, and a "Visual" with an Animator and a skinned mesh over feet and a head.
        private static GameObject Creature(string name, Character.Faction faction, float health, float size, params GameObject[] items)
        {
            GameObject go = New(name, s_root);
            go.layer = LayerMask.NameToLayer("character");
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            CapsuleCollider cap = go.AddComponent<CapsuleCollider>();
            cap.radius = 0.5f;
            cap.height = 2f;
            cap.center = new Vector3(0f, 1f, 0f);
            Humanoid h = go.AddComponent<Humanoid>();
            h.m_name = name;
            h.m_faction = faction;
            // Only the Boss faction marks a boss, so Dragon and Fader are bosses and Hatchling and
            // Greydwarf are not.
            h.m_boss = faction == Character.Faction.Boss;
            h.m_health = health;
            h.m_defaultItems = items;
            // Sound names follow the creature name: the Dragon gets sfx_Dragon_hit,
            // sfx_Dragon_wings, sfx_Dragon_alert and sfx_Dragon_idle.
            h.m_hitEffects = Sounds("sfx_" + name + "_hit");
            h.m_jumpEffects = Sounds("sfx_" + name + "_wings");
            BaseAI ai = go.AddComponent<BaseAI>();
            ai.m_alertedEffects = Sounds("sfx_" + name + "_alert");
            ai.m_idleSound = Sounds("sfx_" + name + "_idle");

            GameObject visual = New("Visual", go.transform);
            // One trigger for each attack animation plus the general attack trigger; for the
            // Dragon that gives attack, attack_spit, breath and taunt. This reads each item's
            // Attack, so every item passed in must be one that AttackItem built.
            var triggers = new List<string> { "attack" };
            foreach (GameObject item in items) triggers.Add(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackAnimation);
            var parameters = new List<AnimatorControllerParameter>();
            // The controller is made of three float parameters, then four bool parameters, then
            // the triggers, and it is named after the creature.
            foreach (string f in new[] { "forward_speed", "sideway_speed", "turn_speed" }) parameters.Add(new AnimatorControllerParameter { name = f, type = AnimatorControllerParameterType.Float });
            foreach (string b in new[] { "onGround", "inWater", "flying", "encumbered" }) parameters.Add(new AnimatorControllerParameter { name = b, type = AnimatorControllerParameterType.Bool });
            foreach (string t in triggers) parameters.Add(new AnimatorControllerParameter { name = t, type = AnimatorControllerParameterType.Trigger });
            visual.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = name, parameters = parameters.ToArray() };

            GameObject bones = New("Root", visual.transform);
            // The root sits at 0.6 × size and the feet at 0.6 × size below it, so the feet always
            // land at y 0. For the Dragon, at size 8, the root is 4.8 m up and the head is 8.8 m
            // up and 4.8 m forward.
            bones.transform.localPosition = new Vector3(0f, 0.6f * size, 0f);
            Transform left = Bone("LeftFoot", bones.transform, new Vector3(-0.3f, -0.6f, 0f) * size);
            Transform right = Bone("RightFoot", bones.transform, new Vector3(0.3f, -0.6f, 0f) * size);
            Transform head = Bone("Head", bones.transform, new Vector3(0f, 0.5f, 0.6f) * size);
            // The material uses the Custom/Creature shader, is named after the creature, and has
            // its hue, saturation and value offsets all set to zero.
            var material = new Material(Shader.Find("Custom/Creature")) { name = name };
            material.SetFloat("_Hue", 0f);
            material.SetFloat("_Saturation", 0f);
            material.SetFloat("_Value", 0f);
            SkinnedMeshRenderer skin = New("Body", visual.transform).AddComponent<SkinnedMeshRenderer>();
            skin.sharedMaterial = material;
            skin.rootBone = bones.transform;
            // The bone list runs root, left foot, right foot, head.
            skin.bones = new[] { bones.transform, left, right, head };

            FootStep steps = go.AddComponent<FootStep>();
            // Footsteps come from the two foot bones. One step effect covers walking, jogging,
            // running and landing, and it uses the single prefab taken from a fresh
            // sfx_<name>_step sound list.
            steps.m_feet = new[] { left, right };
            steps.m_effects.Add(new FootStep.StepEffect
            {
                m_motionType = FootStep.MotionType.Walk | FootStep.MotionType.Jog | FootStep.MotionType.Run | FootStep.MotionType.Land,
                m_effectPrefabs = new[] { Sounds("sfx_" + name + "_step").m_effectPrefabs[0].m_prefab },
            });
            return go;
        }

        private static Transform Bone(string name, Transform parent, Vector3 localPosition)
        {
            // Callers pass offsets that are already multiplied by the creature's size.
            Transform t = New(name, parent).transform;
            t.localPosition = localPosition;
            return t;
        }
    }
}
