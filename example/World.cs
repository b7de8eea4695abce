// The game's part, and no more: loads the plug-in the way BepInEx does, builds a small world (ground,
// the game's managers, the local player) and runs it in frames of 0.02 s while it takes typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;

namespace DragonBorn.Example
{
    /// <summary>
    /// Each command line goes through Run, and time advances only through Step, one StandIn tick
    /// per frame. The constructor must run first, since it sets up the plug-in, the content, the
    /// managers and the player that every command relies on.
    /// </summary>
    public class World
    {
        /// <summary>
        /// 50 frames make one simulated second.
        /// </summary>
        public const float Frame = 0.02f;

        /// <summary>
        /// Hash key of the form value in the player's ZDO. Status reads 0 as the viking and any
        /// other value as a DragonId.
        /// </summary>
        private static readonly int s_form = "dragonborn_form".GetStableHashCode();
        /// <summary>
        /// Every object that Spawn made, the peer included. Destroyed ones compare equal to null,
        /// and Status skips them.
        /// </summary>
        private readonly List<GameObject> m_spawned = new List<GameObject>();

        public Player Player { get; private set; }
        public Player Peer { get; private set; }
        public bool Quit { get; private set; }

        public World(bool headless)
        {
            // StandIn is reset and given a graphics device, the Null device when headless. The
            // plug-in assembly is then loaded through Chainloader before Content.Build runs and
            // before any manager or the player exists.
            StandIn.Reset();
            StandIn.SetGraphicsDevice(headless ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan);
            Chainloader.Load(Assembly.Load("DragonBorn"));
            Content.Build();

            // A 2000 m square slab 10 m thick, centred 5 m down, so its top is the y 0 plane that
            // Spawn places objects on.
            var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") };
            BoxCollider box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(2000f, 10f, 2000f);
            box.center = new Vector3(0f, -5f, 0f);

            var game = new GameObject("Game");
            // The prefab list goes to ZNetScene, and the items and powers go to ObjectDB.
            game.AddComponent<ZNetScene>().m_prefabs.AddRange(Content.Prefabs);
            ObjectDB db = game.AddComponent<ObjectDB>();
            db.m_items.AddRange(Content.Items);
            db.m_StatusEffects.AddRange(Content.Powers);
            game.AddComponent<ZoneSystem>();
            new Localization().SetupLanguage("English");
            game.AddComponent<Console>();
            game.AddComponent<Menu>();
            game.AddComponent<Hud>();
            game.AddComponent<MessageHud>();
            new GameObject("Main Camera").AddComponent<GameCamera>();

            // With no shared ZDO this is the controlled local player at the origin. One frame runs
            // before the first command.
            Player = SpawnPlayer(Vector3.zero, null);
            Player.m_localPlayer = Player;
            Step(1);
        }

        // A viking: body, capsule, network view, a visual with renderers, an eye and the Player.
        // A peer's view of the local player shares its ZDO and has no controller.
        private Player SpawnPlayer(Vector3 position, ZDO shared)
        {
            // The object is built inactive, so the components added below only wake at the
            // SetActive at the end, by which time the Player's fields are set.
            var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
            go.SetActive(false);
            go.transform.position = position;
            ZNetView view = go.AddComponent<ZNetView>();
            if (shared != null) view.ShowPeerObject(shared);
            go.AddComponent<Rigidbody>();
            CapsuleCollider cap = go.AddComponent<CapsuleCollider>();
            cap.radius = 0.4f;
            cap.height = 1.8f;
            cap.center = new Vector3(0f, 0.9f, 0f);
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            var body = new GameObject("body");
            body.transform.SetParent(visual.transform, false);
            body.AddComponent<SkinnedMeshRenderer>();
            body.AddComponent<MeshRenderer>();
            var eye = new GameObject("EyePos");
            eye.transform.SetParent(go.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            Player p = go.AddComponent<Player>();
            p.m_name = "Viking";
            p.m_eye = eye.transform;
            p.m_visual = visual;
            // Only the local player gets a PlayerController; nothing here drives the peer's copy.
            if (shared == null) go.AddComponent<PlayerController>();
            go.SetActive(true);
            return p;
        }

        public void Step(int frames)
        {
            for (int i = 0; i < frames; i++) StandIn.Step(Frame);
        }

        /// <summary>
        /// Rounds to whole frames: wait 0.5 runs 25 frames and wait 1 runs 50.
        /// </summary>
        public void Wait(float seconds) { Step(Mathf.RoundToInt(seconds / Frame)); }

        // X metres to the player's right and Z ahead, on the ground.
        public GameObject Spawn(string prefab, float x, float z)
        {
            Transform t = Player.transform;
            // The player's facing is flattened onto the ground, and Cross(up, fwd) is then the
            // player's right. Facing +Z, spawn Hatchling 2 5 puts it 2 m along x and 5 m along z
            // from the player, turned to face back at the player.
            Vector3 fwd = new Vector3(t.forward.x, 0f, t.forward.z).normalized;
            Vector3 pos = t.position + Vector3.Cross(Vector3.up, fwd) * x + fwd * z;
            pos.y = 0f;
            // Player is not a prefab: it makes a peer's copy of the local player that shares its
            // ZDO. A second one replaces Peer, while the first stays in m_spawned.
            if (prefab == "Player")
            {
                Peer = SpawnPlayer(pos, Player.m_nview.GetZDO());
                m_spawned.Add(Peer.gameObject);
                return Peer.gameObject;
            }
            GameObject source = ZNetScene.instance.GetPrefab(prefab);
            // An unknown name returns null, and Run then prints No prefab.
            if (source == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(source, pos, Quaternion.LookRotation(-fwd));
            m_spawned.Add(go);
            return go;
        }

        public void Run(string line)
        {
            // The first word is the command, and the rest is kept whole for names; a holds the
            // rest split into words. Blank lines and lines starting with # are skipped.
            string[] w = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            string rest = w.Length > 1 ? w[1].Trim() : "";
            string[] a = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (w[0])
            {
                case "wait": Wait(Number(a[0])); break;
                // Key names are parsed without regard to case, so press space and press Space both
                // give KeyCode.Space.
                case "press": StandIn.Press(Key(rest)); break;
                case "release": StandIn.Release(Key(rest)); break;
                case "tap":
                    // A tap holds the key for one frame, then steps one more frame after the
                    // release.
                    StandIn.Press(Key(rest));
                    Step(1);
                    StandIn.Release(Key(rest));
                    Step(1);
                    break;
                case "look":
                    float yaw = Number(a[0]), pitch = a.Length > 1 ? Number(a[1]) : 0f;
                    // Yaw turns about the vertical axis, and pitch is negated so positive values
                    // look up. For example, look 90 faces +X, and look 0 30 gives about (0, 0.5,
                    // 0.87).
                    Player.m_lookDir = Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
                    break;
                case "click":
                    StandIn.Click(rest);
                    // Click and slide both go through Input, which reports when nothing used the
                    // input.
                    Input(rest);
                    break;
                case "slide":
                    // The value is the last word and everything before it names the control, so a
                    // name may hold spaces: slide Camera distance 4 passes Camera distance and 4
                    // to StandIn.Slide.
                    int cut = rest.LastIndexOf(' ');
                    StandIn.Slide(rest.Substring(0, cut).Trim(), Number(rest.Substring(cut + 1)));
                    Input(rest);
                    break;
                // An empty screen text prints a placeholder instead of a blank line.
                case "screen": System.Console.WriteLine(StandIn.ScreenText.Length > 0 ? StandIn.ScreenText : "(nothing on screen)"); break;
                case "console": Console.instance.TryRunCommand(rest); break;
                case "spawn":
                    GameObject go = Spawn(a[0], Number(a[1]), Number(a[2]));
                    System.Console.WriteLine(go != null ? "Spawned " + a[0] + " at " + go.transform.position : "No prefab " + a[0]);
                    break;
                case "globalkey": ZoneSystem.instance.SetGlobalKey(rest); break;
                case "status": System.Console.Write(Status()); break;
                case "quit": Quit = true; break;
                default: System.Console.WriteLine("Unknown command: " + w[0]); break;
            }
        }

        // The frame that takes the input, and one more that shows its result.
        private void Input(string what)
        {
            // LastInputUsed is checked after the first frame, the one that takes the input, and
            // before the second frame runs.
            Step(1);
            if (!StandIn.LastInputUsed) System.Console.WriteLine("Nothing on screen answers '" + what + "'");
            Step(1);
        }

        /// <summary>
        /// Parsed with the invariant culture, so a decimal point is expected in every locale.
        /// </summary>
        private static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        private static KeyCode Key(string s) { return (KeyCode)Enum.Parse(typeof(KeyCode), s, true); }

        // The shown model: the active child with an Animator, its size and the hue on its skin.
        private static string Model(Player p)
        {
            // Starts as viking and is overwritten by each active child that has an Animator, so
            // the last such child wins. The player's own Visual has no Animator and is passed
            // over. The output looks like Dragon  size 1.00  hue +0.00.
            string model = "viking";
            for (int i = 0; i < p.transform.childCount; i++)
            {
                GameObject child = p.transform.GetChild(i).gameObject;
                if (!child.activeSelf || child.GetComponentInChildren<Animator>() == null) continue;
                var block = new MaterialPropertyBlock();
                child.GetComponentInChildren<SkinnedMeshRenderer>().GetPropertyBlock(block);
                model = string.Format(CultureInfo.InvariantCulture, "{0}  size {1:0.00}  hue {2:+0.00;-0.00}",
                    child.name, child.transform.localScale.x, block.GetFloat(Shader.PropertyToID("_Hue")));
            }
            return model;
        }

        public string Status()
        {
            Player p = Player;
            var sb = new StringBuilder();
            int form = p.m_nview.GetZDO().GetInt(s_form, 0);
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "form: {0}  health: {1:0.#}/{2:0.#}  stamina: {3:0.#}/{4:0.#}",
                form == 0 ? "viking" : ((DragonId)form).ToString(), p.GetHealth(), p.GetMaxHealth(), p.GetStamina(), p.GetMaxStamina()));
            sb.AppendLine("model: " + Model(p) + "  position: " + p.transform.position + "  velocity: " + p.m_body.linearVelocity);
            var effects = new List<string>();
            foreach (StatusEffect se in p.GetSEMan().m_statusEffects)
            {
                // Effects with a time to live show their remaining seconds as a whole number; the
                // others show only their name.
                effects.Add(se.m_ttl > 0f ? string.Format(CultureInfo.InvariantCulture, "{0} ({1:0} s)", se.m_name, se.GetRemaningTime()) : se.m_name);
            }
            sb.AppendLine("status effects: " + (effects.Count > 0 ? string.Join(", ", effects) : "none"));
            var skills = new List<string>();
            foreach (Skills.Skill s in p.m_skills.GetSkillList())
            {
                skills.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1:0}", Localization.Name(s.m_info.m_skill), s.m_level));
            }
            sb.AppendLine("skills: " + (skills.Count > 0 ? string.Join(", ", skills) : "none"));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "camera distance: {0:0.0}  cursor: {1}",
                GameCamera.instance.m_distance, Cursor.visible ? "free" : "locked"));
            if (Peer != null) sb.AppendLine("another player sees: " + Model(Peer));
            foreach (GameObject go in m_spawned)
            {
                if (go == null) continue;
                Character c = go.GetComponent<Character>();
                WearNTear w = go.GetComponent<WearNTear>();
                float d = Vector3.Distance(go.transform.position, p.transform.position);
                // Characters are listed with current and maximum health, and pieces with their
                // WearNTear health. The peer is left out here because it has its own line above,
                // and other objects are not listed.
                if (c != null && c != Peer) sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} at {1:0.0} m: health {2:0.#}/{3:0.#}", Utils.GetPrefabName(go), d, c.GetHealth(), c.GetMaxHealth()));
                else if (w != null) sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} at {1:0.0} m: health {2:0.#}", Utils.GetPrefabName(go), d, w.m_health));
            }
            return sb.ToString();
        }
    }
}
