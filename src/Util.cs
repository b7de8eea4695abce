/*
 * Logs messages once per key, reads keys and bound buttons with fallbacks, shows player messages
 * and HUD or camera effects, and looks up item icons. Logging, button lookups and icons each keep
 * a static cache that lives across all calls. Button reads always pass through ButtonKnown first,
 * and a failure there or in a button read turns button input off for good. Most methods catch
 * exceptions and return false, null or nothing, so callers get a quiet default rather than an
 * error.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonBorn
{
    internal static class Util
    {
        /// <summary>
        /// Shared by all three Once methods, so a key used by one also silences the others. Once
        /// the set holds more than 300 keys, every later message is dropped.
        /// </summary>
        private static readonly HashSet<string> s_logged = new HashSet<string>();

        internal static void LogOnce(string key, Exception e)
        {
            // Add returns false for a key already present, which limits each key to one message.
            if (s_logged.Count > 300 || !s_logged.Add(key))
            {
                return;
            }

            // If Log is null the message is lost, but the key stays marked, so it will not be
            // retried.
            DragonBornPlugin.Log?.LogError($"[{key}] {e}");
        }

        internal static void WarnOnce(string key, string msg)
        {
            if (s_logged.Count > 300 || !s_logged.Add(key))
            {
                return;
            }

            DragonBornPlugin.Log?.LogWarning(msg);
        }

        internal static void InfoOnce(string key, string msg)
        {
            if (s_logged.Count > 300 || !s_logged.Add(key))
            {
                return;
            }

            DragonBornPlugin.Log?.LogInfo(msg);
        }

        // ----------------------------------------------------------------------
        // Input. Keys are read through ZInput and fall back to raw Input when
        // ZInput fails.
        // ----------------------------------------------------------------------
        private static readonly Dictionary<string, bool> s_knownButtons = new Dictionary<string, bool>();
        /// <summary>
        /// The ZInput instance that s_knownButtons was filled for. When ZInput.instance changes,
        /// the cache is cleared.
        /// </summary>
        private static ZInput s_buttonsFor;
        private static bool s_buttonsBroken; // once set, button reads stay off

        internal static bool KeyDown(KeyCode key)
        {
            if (key == KeyCode.None)
            {
                return false;
            }

            try
            {
                return ZInput.GetKeyDown(key, false);
            }
            catch
            {
                // Unity's Input is the fallback when ZInput throws. If that throws too, the key
                // reads as not pressed.
                try { return Input.GetKeyDown(key); } catch { return false; }
            }
        }

        internal static bool Key(KeyCode key)
        {
            if (key == KeyCode.None)
            {
                return false;
            }

            try
            {
                return ZInput.GetKey(key, false);
            }
            catch
            {
                try { return Input.GetKey(key); } catch { return false; }
            }
        }

        // A button name is checked against ZInput's bound buttons. The result is
        // cached per ZInput instance and read defensively.
        private static bool ButtonKnown(string name)
        {
            if (s_buttonsBroken)
            {
                return false;
            }

            try
            {
                ZInput input = ZInput.instance;
                if (input == null)
                {
                    return false;
                }

                // Comparing references detects a replaced ZInput instance, so answers cached for
                // the old one are dropped.
                if (!ReferenceEquals(s_buttonsFor, input))
                {
                    s_buttonsFor = input;
                    s_knownButtons.Clear();
                }

                if (!s_knownButtons.TryGetValue(name, out bool known))
                {
                    // A null m_buttons counts as unknown. False answers are cached too, so an
                    // unbound name is not checked again until the instance changes.
                    known = input.m_buttons != null && input.m_buttons.ContainsKey(name);
                    s_knownButtons[name] = known;
                }

                return known;
            }
            catch
            {
                // Any exception here stops button reads for the rest of the session. Key and
                // KeyDown ignore this flag, so raw keys keep working.
                s_buttonsBroken = true;
                return false;
            }
        }

        internal static bool Button(string name)
        {
            // Checking the name first keeps unbound names away from ZInput.GetButton.
            if (!ButtonKnown(name))
            {
                return false;
            }

            try
            {
                return ZInput.GetButton(name);
            }
            catch
            {
                // A throwing read trips the same flag as ButtonKnown, so ButtonKnown returns false
                // on every later call.
                s_buttonsBroken = true;
                return false;
            }
        }

        internal static bool ButtonDown(string name)
        {
            if (!ButtonKnown(name))
            {
                return false;
            }

            try
            {
                return ZInput.GetButtonDown(name);
            }
            catch
            {
                s_buttonsBroken = true;
                return false;
            }
        }

        internal static bool JumpHeld()
        {
            // The two buttons are checked first, and Space is the last fallback, which still works
            // after button reads are turned off.
            return Button("Jump") || Button("JoyJump") || Key(KeyCode.Space);
        }

        internal static bool JumpPressed()
        {
            return ButtonDown("Jump") || ButtonDown("JoyJump") || KeyDown(KeyCode.Space);
        }

        internal static bool CrouchHeld()
        {
            // LeftControl is the raw-key fallback when neither crouch button is held or readable.
            return Button("Crouch") || Button("JoyCrouch") || Key(KeyCode.LeftControl);
        }

        /// <summary>
        /// Builds a short label: None becomes "-", the mouse keys become LMB, RMB and MMB, and
        /// number-row keys lose their prefix. For example, Alpha3 gives "3". Any other key keeps
        /// its enum name.
        /// </summary>
        internal static string KeyName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.None:
                    return "-";
                case KeyCode.Mouse0:
                    return "LMB";
                case KeyCode.Mouse1:
                    return "RMB";
                case KeyCode.Mouse2:
                    return "MMB";
                default:
                {
                    string s = key.ToString();
                    if (s.StartsWith("Alpha"))
                    {
                        // 5 is the length of "Alpha".
                        s = s.Substring(5);
                    }

                    return s;
                }
            }
        }

        // ----------------------------------------------------------------------
        // Feedback.
        // ----------------------------------------------------------------------
        internal static void Message(Player player, string text, bool center = false)
        {
            // A null player or empty text shows nothing.
            if (player == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            try
            {
                player.Message(center
                    ? MessageHud.MessageType.Center
                    : MessageHud.MessageType.TopLeft, text, 0, null, false);
            }
            catch (Exception e)
            {
                // Failures share the "message" key, so only the first one is logged.
                LogOnce("message", e);
            }
        }

        internal static void StaminaFlash()
        {
            try
            {
                if (Hud.instance != null)
                {
                    Hud.instance.StaminaBarEmptyFlash();
                }
            }
            catch
            {
                // Cosmetic.
            }
        }

        internal static void Shake(Vector3 pos, float range, float strength)
        {
            // Shaking is skipped when running headless or when the CameraShake setting is off.
            if (DragonBornPlugin.Headless || !DragonBornPlugin.CameraShake.Value)
            {
                return;
            }

            try
            {
                if (GameCamera.instance != null)
                {
                    GameCamera.instance.AddShake(pos, range, strength, false);
                }
            }
            catch
            {
                // Cosmetic.
            }
        }

        // ----------------------------------------------------------------------
        // Icons, taken from existing items.
        // ----------------------------------------------------------------------
        private static readonly Dictionary<string, Sprite> s_icons = new Dictionary<string, Sprite>();

        internal static Sprite ItemIcon(string itemName)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                return null;
            }

            // The null test also catches a cached sprite that Unity has destroyed, because
            // destroyed objects compare equal to null. Such a sprite is fetched again.
            if (s_icons.TryGetValue(itemName, out Sprite cached) && cached != null)
            {
                return cached;
            }

            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null)
                {
                    return null;
                }

                GameObject prefab = db.GetItemPrefab(itemName);
                if (prefab == null)
                {
                    return null;
                }

                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                Sprite icon = drop != null && drop.m_itemData != null ? drop.m_itemData.GetIcon() : null;
                // Only found icons are cached, so a miss, such as one that occurs before ObjectDB
                // exists, is retried on the next call.
                if (icon != null)
                {
                    s_icons[itemName] = icon;
                }

                return icon;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the names in order and returns the first icon found. Returns null when the list is
        /// empty or no name gives an icon.
        /// </summary>
        internal static Sprite AnyIcon(params string[] itemNames)
        {
            foreach (string name in itemNames)
            {
                Sprite icon = ItemIcon(name);
                if (icon != null)
                {
                    return icon;
                }
            }

            return null;
        }
    }
}
