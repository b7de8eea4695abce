/*
 * Draws and runs an in-game IMGUI menu where the player picks a dragon form, reads its stats and
 * abilities, tunes its colors and size, and sees the controls. Tick runs every frame. It opens or
 * closes the menu on the menu key, keeps the cursor free while the menu is open, and shows a
 * one-time welcome. Draw renders the panel during a GUI pass: it builds styles lazily, scales
 * everything to the screen height, then hands off to DrawDragons, DrawAppearance or DrawControls
 * based on the current tab. All state sits in static fields, and choices are passed to
 * DragonPlayer through SelectDragon, Toggle and SetLook.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonBorn
{
    // The dragon menu: pick your dragon, read every ability, color your dragons, learn the controls.
    internal static class DragonMenu
    {
        /// <summary>
        /// Only this class sets the flag. Draw does nothing while it is false, and Tick forces it
        /// false whenever there is no local player or no dragon state.
        /// </summary>
        internal static bool IsOpen { get; private set; }

        /// <summary>
        /// One scroll position is shared by the scroll view of every tab. Each switch of tab or
        /// selected dragon resets it to zero, so a new page never opens partway down.
        /// </summary>
        private static Vector2 s_scroll;
        /// <summary>
        /// Seconds counted while the player has not been welcomed and CanOpen holds. It drops back
        /// to zero as soon as either stops being true.
        /// </summary>
        private static float s_welcomeTimer;

        /// <summary>
        /// Open and Close never reset this, so the menu reopens on whichever tab was last shown.
        /// </summary>
        private static Tab s_tab = Tab.Dragons;
        /// <summary>
        /// The dragon whose details fill the Dragons tab. Open sets it to the current dragon form,
        /// or to the stored active dragon when the player is a viking.
        /// </summary>
        private static DragonId s_selected = DragonId.Drake;
        /// <summary>
        /// The dragon being edited on the Appearance tab. Open copies s_selected into it, and the
        /// Colors button sets it to the dragon on display.
        /// </summary>
        private static DragonId s_lookDragon = DragonId.Drake;

        private enum Tab
        {
            Dragons,
            Appearance,
            Controls
        }

        /// <summary>
        /// Colors written as hex strings, used both inside rich-text color tags by Colored and as
        /// text colors by Style. ElementColor uses Ember for fire-breath dragons and Ice for all
        /// others.
        /// </summary>
        private const string Gold = "#d8a657";
        private const string Ember = "#7ee08a";
        private const string Ice = "#8fd3e8";
        private const string Green = "#a6d189";
        private const string Red = "#e78284";
        private const string Grey = "#a89f91";
        private const string Text = "#eadfcc";

        // Styled GUI resources (built once, from the game's own font).
        private static bool s_stylesReady;
        /// <summary>
        /// Stays null when FindFont finds no matching font; Style then keeps the base skin font.
        /// </summary>
        private static Font s_font;
        /// <summary>
        /// Each texture is one pixel of flat color, made by Tex, stretched by GUI.DrawTexture or
        /// used as a button background.
        /// </summary>
        private static Texture2D s_texWindow;
        private static Texture2D s_texBorder;
        private static Texture2D s_texButton;
        private static Texture2D s_texButtonHover;
        private static Texture2D s_texButtonActive;
        private static Texture2D s_texSelected;
        private static Texture2D s_texLine;
        private static Texture2D s_texAccent;
        private static Texture2D s_texAccentHover;
        private static Texture2D s_texDisabled;
        private static Texture2D s_texWhite;
        private static Texture2D s_texCard;

        /// <summary>
        /// All these styles are copied from GUI.skin inside EnsureStyles, so they stay null until
        /// Draw has run once.
        /// </summary>
        private static GUIStyle s_title, s_subtitle, s_header, s_body, s_small, s_card, s_cardSelected;
        private static GUIStyle s_bigButton, s_smallButton, s_disabledButton, s_tagline, s_tabOn, s_tabOff;
        private static GUIStyle s_bigName, s_center;

        /// <summary>
        /// Returns quietly when there is no local player or the game runs headless. Otherwise the
        /// details page opens on the dragon the player is now, or on the stored active dragon when
        /// the player is in viking shape.
        /// </summary>
        internal static void Open()
        {
            var player = Player.m_localPlayer; if (player == null || DragonBornPlugin.Headless) return;
            var dp = DragonPlayer.Local;
            s_selected = dp != null && dp.Dragon != DragonId.None ? dp.Dragon : DragonStore.GetActive(player);
            s_lookDragon = s_selected;
            s_scroll = Vector2.zero;
            IsOpen = true;
            // The cursor is freed right away here, and Tick frees it again on every frame while
            // the menu stays open.
            FreeCursor();
        }

        /// <summary>
        /// Does nothing when the menu is already closed. If another game window is showing, the
        /// cursor is left unlocked for that window; otherwise it is locked and hidden again. Two of
        /// the calls fall back to Unity's Cursor when the ZCursor call throws.
        /// </summary>
        internal static void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            if (OtherGuiOpen()) return;
            try { ZCursor.SetRequested(false); } catch { }
            try { ZCursor.LockState = CursorLockMode.Locked; } catch { Cursor.lockState = CursorLockMode.Locked; }
            try { ZCursor.Hide(); } catch { Cursor.visible = false; }
        }

        /// <summary>
        /// Asks ZCursor to request, unlock and show the pointer, ignoring any failure. It then sets
        /// Unity's Cursor directly, so the pointer ends up unlocked and visible even if those calls
        /// threw.
        /// </summary>
        internal static void FreeCursor()
        {
            try { ZCursor.SetRequested(true); } catch { }
            try { ZCursor.LockState = CursorLockMode.None; } catch { }
            try { ZCursor.Show(); } catch { }
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }

        /// <summary>
        /// True when any listed game window is visible, chat has focus or build piece selection is
        /// shown. An exception counts as no other window, so it never blocks the menu.
        /// </summary>
        private static bool OtherGuiOpen()
        {
            try
            {
                return InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible()
                    || StoreGui.IsVisible() || Minimap.IsOpen() || (Chat.instance != null && Chat.instance.HasFocus()) || Hud.IsPieceSelectionVisible();
            }
            catch { return false; }
        }

        /// <summary>
        /// Refuses a null or dead player. The cutscene, intro and teleport checks run inside a try;
        /// if they throw, those states are skipped and only the other-window check decides.
        /// </summary>
        private static bool CanOpen(Player p)
        {
            if (p == null || p.IsDead()) return false;
            try
            {
                if (p.InCutscene() || p.InIntro() || p.IsTeleporting()) return false;
            }
            catch { }
            return !OtherGuiOpen();
        }

        /// <summary>
        /// Reads key presses and Time.deltaTime, so it expects to run once per frame.
        /// </summary>
        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            // With no player, a headless game or no dragon state, the menu is forced shut and the
            // welcome timer restarts. Welcome time therefore only builds up while a player is
            // fully set up.
            if (player == null || DragonBornPlugin.Headless || DragonPlayer.Local == null) { if (IsOpen) IsOpen = false; s_welcomeTimer = 0f; return; }

            if (IsOpen)
            {
                // The menu key toggles the menu, so pressing it again closes it; dying also closes
                // it.
                if (player.IsDead() || Util.KeyDown(DragonBornPlugin.MenuKey.Value)) { Close(); return; }
                // Escape closes the menu here only while "Patch_MenuUpdate" is missing from
                // AppliedPatches.
                if (!DragonBornPlugin.AppliedPatches.Contains("Patch_MenuUpdate") && Util.KeyDown(KeyCode.Escape)) { Close(); return; }
                // Applied again each frame so the pointer stays free for as long as the menu is
                // open.
                FreeCursor();
                return;
            }

            // Opening needs CanOpen. The return stops the same frame from also advancing the
            // welcome timer.
            if (Util.KeyDown(DragonBornPlugin.MenuKey.Value) && CanOpen(player)) { Open(); return; }

            // The welcome fires after more than 3 seconds in a row of openable time. At 60 fps
            // that is about 181 frames, each adding 1/60 s. SetWelcomed is called before the
            // messages are sent, so the welcome happens once per player. If ShowMenuOnFirstJoin is
            // set, the menu then opens.
            if (!DragonStore.Welcomed(player))
            {
                if (CanOpen(player))
                {
                    s_welcomeTimer += Time.deltaTime;
                    if (s_welcomeTimer > 3f)
                    {
                        DragonStore.SetWelcomed(player);
                        string transform = Util.KeyName(DragonBornPlugin.TransformKey.Value);
                        string menu = Util.KeyName(DragonBornPlugin.MenuKey.Value);
                        Util.Message(player, "Dragon blood stirs in your veins...", true);
                        Util.Message(player, "Press " + transform + " to become a dragon, " + menu + " for the dragon menu.", false);
                        if (DragonBornPlugin.ShowMenuOnFirstJoin.Value) { Open(); return; }
                    }
                }
                else s_welcomeTimer = 0f;
            }
        }

        // ---------------------------------------------------- styles

        private static Texture2D Tex(Color c)
        {
            // Makes a 1x1 RGBA texture filled with one color. HideAndDontSave keeps it out of the
            // hierarchy and out of scene saving and unloading, so it lasts while the menu is
            // reused.
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>
        /// The alpha always comes from the parameter, so any alpha written in the hex string is
        /// ignored.
        /// </summary>
        private static Color Hex(string hex, float alpha = 1f)
        {
            ColorUtility.TryParseHtmlString(hex, out Color c);
            c.a = alpha;
            return c;
        }

        // The Viking font: prefer the serif family the game uses for its own screens.
        private static Font FindFont()
        {
            // Tries the exact names in the order listed: the outer loop runs over names, so an
            // earlier name wins even if a later name's font comes first in the array. If none
            // match, it takes the first font whose name contains "Averia". It returns null when
            // nothing matches or lookup throws.
            try
            {
                string[] names = { "AveriaSerifLibre-Bold", "AveriaSerifLibre-Regular", "AveriaSerifLibre", "Norsebold", "Norse" };
                // FindObjectsOfTypeAll also returns loaded font assets that are not in the scene.
                Font[] all = Resources.FindObjectsOfTypeAll<Font>();
                foreach (string name in names)
                    foreach (Font f in all)
                        if (f != null && string.Equals(f.name, name, System.StringComparison.OrdinalIgnoreCase)) return f;
                foreach (Font f in all)
                    if (f != null && f.name.IndexOf("Averia", System.StringComparison.OrdinalIgnoreCase) >= 0) return f;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Copies the base style and applies one size and color to the normal, hover, active and
        /// focused states, so text keeps its color on hover and press. Rich text is on so the color
        /// and size tags built by Colored and DrawDragons render.
        /// </summary>
        private static GUIStyle Style(GUIStyle baseStyle, int size, string color, FontStyle fontStyle = FontStyle.Normal)
        {
            var s = new GUIStyle(baseStyle);
            s.fontSize = size; s.fontStyle = fontStyle; s.richText = true; s.wordWrap = true;
            if (s_font != null) s.font = s_font;
            Color c = Hex(color);
            s.normal.textColor = c; s.hover.textColor = c; s.active.textColor = c; s.focused.textColor = c;
            return s;
        }

        /// <summary>
        /// The on-states reuse the same backgrounds as the plain states, so a toggled button looks
        /// like an untoggled one. The border is zero because each texture is one pixel stretched
        /// whole, with no slicing.
        /// </summary>
        private static GUIStyle ButtonStyle(int size, Texture2D normal, Texture2D hover, Texture2D active, string textColor, TextAnchor anchor)
        {
            var b = Style(GUI.skin.button, size, textColor, FontStyle.Bold);
            b.alignment = anchor; b.wordWrap = false;
            b.normal.background = normal; b.hover.background = hover; b.active.background = active;
            b.focused.background = normal; b.onNormal.background = normal; b.onHover.background = hover; b.onActive.background = active;
            b.border = new RectOffset(0, 0, 0, 0);
            b.padding = new RectOffset(12, 12, 6, 6);
            b.margin = new RectOffset(0, 0, 3, 3);
            return b;
        }

        /// <summary>
        /// Rebuilds everything when s_texWindow has been destroyed, even if the ready flag is set,
        /// because Unity's null check is also true for a destroyed texture.
        /// </summary>
        private static void EnsureStyles()
        {
            if (s_stylesReady && s_texWindow != null) return;
            s_font = FindFont();
            s_texWindow = Tex(Hex("#120f0c", 0.96f));
            s_texCard = Tex(Hex("#0d0b09", 0.70f));
            s_texBorder = Tex(Hex(Gold, 0.9f));
            s_texLine = Tex(Hex(Gold, 0.35f));
            s_texButton = Tex(Hex("#2a2118", 0.95f));
            s_texButtonHover = Tex(Hex("#3b2e20", 0.95f));
            s_texButtonActive = Tex(Hex("#4d3b26", 0.95f));
            s_texSelected = Tex(Hex("#5a4325", 0.95f));
            s_texAccent = Tex(Hex("#8a5a1c", 0.98f));
            s_texAccentHover = Tex(Hex("#a86e22", 0.98f));
            s_texDisabled = Tex(Hex("#2b2723", 0.90f));
            s_texWhite = Tex(Color.white);

            // Single-line styles turn word wrap off so titles and the subtitle never break across
            // lines.
            s_title = Style(GUI.skin.label, 32, Gold, FontStyle.Bold); s_title.wordWrap = false;
            s_bigName = Style(GUI.skin.label, 28, Gold, FontStyle.Bold); s_bigName.wordWrap = false;
            s_subtitle = Style(GUI.skin.label, 15, Grey); s_subtitle.wordWrap = false; s_subtitle.alignment = TextAnchor.MiddleRight;
            s_header = Style(GUI.skin.label, 15, Gold, FontStyle.Bold); s_header.margin = new RectOffset(0, 0, 10, 2);
            s_body = Style(GUI.skin.label, 15, Text); s_body.margin = new RectOffset(0, 0, 1, 1);
            s_small = Style(GUI.skin.label, 13, Grey);
            s_tagline = Style(GUI.skin.label, 16, "#d9ccb6", FontStyle.Italic);
            s_center = Style(GUI.skin.label, 14, Text); s_center.alignment = TextAnchor.MiddleCenter;

            // A left padding of 66 keeps card text clear of the 52-pixel icon that DrawDragons
            // paints at x+8 (8 + 52 = 60, plus a 6-pixel gap).
            s_card = ButtonStyle(18, s_texButton, s_texButtonHover, s_texButtonActive, Text, TextAnchor.MiddleLeft);
            s_card.padding = new RectOffset(66, 10, 6, 6); s_card.wordWrap = true;
            s_cardSelected = ButtonStyle(18, s_texSelected, s_texSelected, s_texSelected, Gold, TextAnchor.MiddleLeft);
            s_cardSelected.padding = new RectOffset(66, 10, 6, 6); s_cardSelected.wordWrap = true;
            s_bigButton = ButtonStyle(17, s_texAccent, s_texAccentHover, s_texButtonActive, "#fff4e0", TextAnchor.MiddleCenter);
            s_smallButton = ButtonStyle(15, s_texButton, s_texButtonHover, s_texButtonActive, Text, TextAnchor.MiddleCenter);
            s_disabledButton = ButtonStyle(15, s_texDisabled, s_texDisabled, s_texDisabled, Grey, TextAnchor.MiddleCenter);
            s_tabOn = ButtonStyle(16, s_texSelected, s_texSelected, s_texSelected, Gold, TextAnchor.MiddleCenter);
            s_tabOff = ButtonStyle(16, s_texButton, s_texButtonHover, s_texButtonActive, Text, TextAnchor.MiddleCenter);
            s_stylesReady = true;
        }

        // ---------------------------------------------------- drawing helpers

        private static void DrawSprite(Rect r, UnityEngine.Sprite sprite)
        {
            // A sprite can be one region of a larger atlas. Dividing its pixel rect by the texture
            // size gives normalized UVs: a 64x64 sprite at (64,0) in a 256x256 texture gives
            // (0.25, 0, 0.25, 0.25).
            if (sprite == null || sprite.texture == null) return;
            var tex = sprite.texture; var tr = sprite.textureRect;
            var uv = new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
            GUI.DrawTextureWithTexCoords(r, tex, uv, true);
        }

        // Double frame border.
        private static void Frame(Rect r, Texture2D tex, float t)
        {
            // Draws four strips of thickness t along the edges; the corners overlap. Draw calls
            // this twice, a 2-pixel gold frame and a 1-pixel inner line, for a double border.
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), tex);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), tex);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), tex);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), tex);
        }

        private static void Line()
        {
            // Reserves a full-width, 1-pixel-high layout slot, draws the rule 4 pixels lower, then
            // adds 8 pixels of space below.
            Rect r = GUILayoutUtility.GetRect(10f, 1f, GUILayout.ExpandWidth(true));
            GUI.DrawTexture(new Rect(r.x, r.y + 4f, r.width, 1f), s_texLine);
            GUILayout.Space(8f);
        }

        private static string Colored(string color, string text) { return "<color=" + color + ">" + text + "</color>"; }

        /// <summary>
        /// Fire breath gives Ember. Any other element, or no breath at all, gives Ice.
        /// </summary>
        private static string ElementColor(DragonDef d) { return d.Breath != null && d.Breath.Element == Element.Fire ? Ember : Ice; }

        private static string Key(KeyCode k) { return Colored(Gold, Util.KeyName(k)); }

        // ---------------------------------------------------- draw

        internal static void Draw()
        {
            // Uses GUI and GUILayout, so it must run inside an OnGUI pass.
            if (!IsOpen || DragonBornPlugin.Headless) return;
            var player = Player.m_localPlayer; var dp = DragonPlayer.Local; if (player == null || dp == null) return;
            EnsureStyles();

            // Scale is screen height over 1080, clamped to 0.7 to 3, times MenuScale. For a
            // 2560x1440 screen with MenuScale 1 the scale is about 1.333, so layout works in a
            // virtual 1920x1080 space.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 3f) * DragonBornPlugin.MenuScale.Value;
            // The previous matrix and depth are restored at the end, so other IMGUI drawing keeps
            // its own scale and order.
            Matrix4x4 oldMatrix = GUI.matrix; int oldDepth = GUI.depth;
            // A lower depth draws on top of GUI with a higher depth.
            GUI.depth = -1000;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            float w = Screen.width / scale, h = Screen.height / scale;

            Rect panel;
            // The Appearance panel is narrower and sits near the left edge. With w = 1920, pw =
            // 560 and x = min(40, 680) = 40, leaving the rest of the screen uncovered. The other
            // tabs use a centered panel of at most 1020x680.
            if (s_tab == Tab.Appearance)
            {
                float pw = Mathf.Min(560f, w - 40f), ph = Mathf.Min(700f, h - 40f);
                panel = new Rect(Mathf.Min(40f, (w - pw) * 0.5f), (h - ph) * 0.5f, pw, ph);
            }
            else
            {
                float pw = Mathf.Min(1020f, w - 40f), ph = Mathf.Min(680f, h - 40f);
                panel = new Rect((w - pw) * 0.5f, (h - ph) * 0.5f, pw, ph);
            }
            GUI.DrawTexture(panel, s_texWindow);
            Frame(panel, s_texBorder, 2f);
            // The inner line is inset 5 pixels on every side inside the gold frame.
            Frame(new Rect(panel.x + 5f, panel.y + 5f, panel.width - 10f, panel.height - 10f), s_texLine, 1f);

            // Content is inset 22 pixels from the sides and 14 from the top and bottom, inside the
            // frame lines.
            GUILayout.BeginArea(new Rect(panel.x + 22f, panel.y + 14f, panel.width - 44f, panel.height - 28f));
            GUILayout.BeginHorizontal();
            GUILayout.Label("DRAGONBORN", s_title);
            GUILayout.FlexibleSpace();
            // The progress summary is left out on the narrow Appearance panel.
            if (s_tab != Tab.Appearance)
            {
                GUILayout.BeginVertical();
                GUILayout.Space(12f);
                int bosses = Progression.Bosses();
                // The skill level only appears when DragonSkill.Available is true; otherwise the
                // summary begins with the boss count.
                string skill = DragonSkill.Available ? "Dragon skill " + Colored(Gold, DragonSkill.Level(player).ToString("0")) + "     " : "";
                GUILayout.Label(skill + "Bosses defeated " + Colored(Gold, bosses.ToString()) + "     Dragon power " + Colored(Gold, "x" + Combat.DamageMultiplier(player).ToString("0.0")), s_subtitle);
                GUILayout.EndVertical();
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            TabButton(Tab.Dragons, "Dragons");
            TabButton(Tab.Appearance, "Appearance");
            TabButton(Tab.Controls, "Controls & tips");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            Line();

            // The default branch covers the Controls tab.
            switch (s_tab)
            {
                case Tab.Dragons: DrawDragons(player, dp); break;
                case Tab.Appearance: DrawAppearance(player, dp); break;
                default: DrawControls(); break;
            }

            GUILayout.EndArea();
            GUI.matrix = oldMatrix; GUI.depth = oldDepth;
        }

        /// <summary>
        /// Clicking the tab already shown does nothing; switching tabs resets the scroll. The
        /// Controls tab is wider to fit its longer label.
        /// </summary>
        private static void TabButton(Tab tab, string label)
        {
            bool on = s_tab == tab;
            if (GUILayout.Button(label, on ? s_tabOn : s_tabOff, GUILayout.Height(34f), GUILayout.Width(tab == Tab.Controls ? 180f : 150f)) && !on)
            { s_tab = tab; s_scroll = Vector2.zero; }
            GUILayout.Space(6f);
        }

        // ------------------------------------------------------------ dragons tab

        private static void DrawDragons(Player p, DragonPlayer dp)
        {
            // The stored active dragon, which can differ from dp.Dragon, the current form (None in
            // viking shape).
            DragonId active = DragonStore.GetActive(p);
            GUILayout.BeginHorizontal();

            // left column: the dragon list
            GUILayout.BeginVertical(GUILayout.Width(250f));
            foreach (DragonDef d in Dragons.All)
            {
                GUIStyle card = d.Id == s_selected ? s_cardSelected : s_card;
                // A locked dragon shows its unlock text in red. An unlocked one shows "you are
                // this dragon" if it is the current form, then "your dragon" if it is the stored
                // active one, else "unlocked".
                string status = d.IsUnlocked ? (dp.Dragon == d.Id ? Colored(Green, "you are this dragon") : active == d.Id ? Colored(Green, "your dragon") : Colored(Grey, "unlocked")) : Colored(Red, d.UnlockText);
                string label = d.Name + "\n<size=13>" + status + "</size>";
                // The rect is reserved through layout and then drawn with GUI.Button, so the icon
                // below can be painted into exactly the same rect.
                Rect r = GUILayoutUtility.GetRect(new GUIContent(label), card, GUILayout.Height(64f), GUILayout.ExpandWidth(true));
                if (GUI.Button(r, label, card)) { s_selected = d.Id; s_scroll = Vector2.zero; }
                // The icon is drawn only during Repaint, over the card's left padding. Locked
                // dragons are dimmed to 35% alpha by tinting GUI.color, which is restored straight
                // after.
                if (Event.current.type == EventType.Repaint)
                {
                    var iconRect = new Rect(r.x + 8f, r.y + 6f, 52f, 52f);
                    Color old = GUI.color;
                    if (!d.IsUnlocked) GUI.color = new Color(1f, 1f, 1f, 0.35f);
                    DrawSprite(iconRect, Util.ItemIcon(d.Icon));
                    GUI.color = old;
                }
            }
            GUILayout.Space(10f);
            GUILayout.Label(Colored(Gold, "Dragon blood") + Colored(Grey, " - always active"), s_header);
            GUILayout.Label("The cold can't freeze you, falls hurt less and you resist frost - even in viking shape.", s_small);
            GUILayout.FlexibleSpace();
            GUILayout.Label(Key(DragonBornPlugin.TransformKey.Value) + " transform    hold " + Key(DragonBornPlugin.TransformKey.Value) + " switch    " + Key(DragonBornPlugin.MenuKey.Value) + " menu", s_small);
            GUILayout.EndVertical();

            GUILayout.Space(18f);

            // right column: dragon details + actions
            GUILayout.BeginVertical();
            // Falls back to the first dragon when the selected id has no definition.
            DragonDef selected = Dragons.Get(s_selected) ?? Dragons.All[0];
            // GUIStyle.none for the horizontal bar hides it; only vertical scrolling is offered.
            s_scroll = GUILayout.BeginScrollView(s_scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.ExpandHeight(true));
            DrawDetails(p, selected);
            GUILayout.EndScrollView();
            GUILayout.Space(6f);
            // The action buttons sit outside the scroll view, so they stay in view however long
            // the details get.
            DrawDragonButtons(p, dp, selected, active);
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Fills the scroll view with the dragon's name, blurb, lock notice, stats, passive,
        /// abilities and resistances. Ability colors come from the element.
        /// </summary>
        private static void DrawDetails(Player p, DragonDef d)
        {
            string el = ElementColor(d);

            // name + title
            GUILayout.BeginHorizontal();
            GUILayout.Label(d.Name.ToUpperInvariant(), s_bigName);
            GUILayout.Space(10f);
            GUILayout.BeginVertical();
            GUILayout.Space(12f);
            GUILayout.Label(Colored(el, d.Title), s_body);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Label(d.Blurb, s_tagline);

            if (!d.IsUnlocked)
            {
                GUILayout.Label(Colored(Red, d.UnlockText + " - a new dragon awakens in your blood with every great victory."), s_body);
            }

            // bonuses
            float mult = Progression.HealthScale(Progression.Bosses()) * (1f + DragonSkill.HealthBonus(p)) * Mathf.Max(0f, DragonBornPlugin.HealthMultiplier.Value);
            var stats = new List<string>();
            stats.Add(Colored(Green, "+" + Mathf.RoundToInt(d.BaseHp * mult)) + " health");
            stats.Add(Colored(Green, "+" + Mathf.RoundToInt(d.Armor * mult)) + " armor");
            // Speed is a fraction: 0.15 shows a green "+15%", -0.1 shows a red "-10%" with the
            // minus sign from the number itself. Values within 0.001 of zero are left out.
            if (Mathf.Abs(d.Speed) > 0.001f) stats.Add(Colored(d.Speed > 0f ? Green : Red, (d.Speed > 0f ? "+" : "") + Mathf.RoundToInt(d.Speed * 100f) + "%") + " speed");
            // Carry weight is only listed when it is positive.
            if (d.Carry > 0f) stats.Add(Colored(Green, "+" + Mathf.RoundToInt(d.Carry)) + " carry weight");
            stats.Add(d.Flying ? Colored(Ice, "flies") : Colored(Grey, "grounded"));
            GUILayout.Label("STATS", s_header);
            GUILayout.Label("  " + string.Join("     ", stats.ToArray()), s_body);

            // The passive section is shown only when the dragon has a passive name.
            if (!string.IsNullOrEmpty(d.PassiveName))
            {
                GUILayout.Label("PASSIVE", s_header);
                GUILayout.Label("  " + Colored(el, d.PassiveName) + " - " + d.PassiveText, s_body);
            }

            GUILayout.Label("ABILITIES", s_header);
            // Each ability line appears only when that ability exists. Stamina, range and cooldown
            // figures are rounded to whole numbers.
            if (d.Primary != null)
                GUILayout.Label("  " + Colored(Gold, "Left mouse") + "  " + Colored(el, d.Primary.Name) + " - " + d.Primary.Desc + Colored(Grey, "  (" + Mathf.RoundToInt(d.Primary.Stamina) + " stamina)"), s_body);
            if (d.Breath != null)
                GUILayout.Label("  " + Colored(Gold, "Hold right mouse") + "  " + Colored(el, d.Breath.Name) + " - " + d.Breath.Desc + Colored(Grey, "  (" + Mathf.RoundToInt(d.Breath.StaminaPerSecond) + " stamina/s, " + Mathf.RoundToInt(d.Breath.Range) + " m)"), s_body);
            if (d.Roar != null)
                GUILayout.Label("  " + Colored(Gold, "Middle mouse") + "  " + Colored(el, d.Roar.Name) + " - " + d.Roar.Desc + Colored(Grey, "  (" + Mathf.RoundToInt(d.Roar.Cooldown) + " s cooldown)"), s_body);
            if (d.Dive != null)
                GUILayout.Label("  " + Colored(Gold, "Middle mouse in the air") + "  " + Colored(el, d.Dive.Name) + " - " + d.Dive.Desc + Colored(Grey, "  (" + Mathf.RoundToInt(d.Dive.Stamina) + " stamina)"), s_body);
            if (d.Flying)
                GUILayout.Label("  " + Colored(Gold, "Jump twice") + "  " + Colored(el, "Flight") + " - Jump / Crouch to rise and sink, Run to fly fast, look down to swoop", s_body);

            GUILayout.Label("NATURE", s_header);
            // One bullet per resistance entry, marked in the element color.
            foreach (string n in d.Resistances)
                GUILayout.Label("  " + Colored(el, "*") + "  " + n, s_body);
        }

        /// <summary>
        /// Chooses one main action. A locked dragon gets a grey button that does nothing. The
        /// current form gets a button to turn back. The stored dragon, while in viking shape, gets
        /// "Transform now". Any other unlocked dragon gets a button to select it.
        /// </summary>
        private static void DrawDragonButtons(Player p, DragonPlayer dp, DragonDef d, DragonId active)
        {
            GUILayout.BeginHorizontal();
            if (!d.IsUnlocked)
            {
                GUILayout.Button(d.UnlockText, s_disabledButton, GUILayout.Height(42f), GUILayout.Width(280f));
            }
            else if (dp.Dragon == d.Id)
            {
                // Toggle here changes back to viking shape and leaves the menu open.
                if (GUILayout.Button("Turn back into a viking", s_smallButton, GUILayout.Height(42f), GUILayout.Width(280f))) dp.Toggle();
            }
            else if (active == d.Id && dp.Dragon == DragonId.None)
            {
                // The menu closes before Toggle, so the transform happens with the menu already
                // shut.
                if (GUILayout.Button("Transform now", s_bigButton, GUILayout.Height(42f), GUILayout.Width(280f))) { Close(); dp.Toggle(); }
            }
            else
            {
                string label = dp.Dragon != DragonId.None ? "Become the " + d.Name + " now" : "Make the " + d.Name + " your dragon";
                if (GUILayout.Button(label, s_bigButton, GUILayout.Height(42f), GUILayout.Width(280f)))
                {
                    // dp.Dragon is checked after this call. If the player is in dragon form then,
                    // the menu closes; otherwise it stays open with the new choice stored.
                    dp.SelectDragon(d.Id);
                    if (dp.Dragon != DragonId.None) Close();
                }
            }
            GUILayout.Space(8f);
            // Switches to the Appearance tab editing this dragon, from the top of the page.
            if (GUILayout.Button("Colors", s_smallButton, GUILayout.Height(42f), GUILayout.Width(120f)))
            { s_lookDragon = d.Id; s_tab = Tab.Appearance; s_scroll = Vector2.zero; }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", s_smallButton, GUILayout.Height(42f), GUILayout.Width(130f))) Close();
            GUILayout.EndHorizontal();
        }

        // ------------------------------------------------------------ appearance tab

        private static void DrawAppearance(Player p, DragonPlayer dp)
        {
            // Edits the look of one dragon at a time. Presets and sliders change a local look, and
            // SetLook is sent only when it actually differs from the loaded one.
            GUILayout.Label("Pick colors and size for each of your dragons. Other players see them too.", s_small);
            GUILayout.BeginHorizontal();
            foreach (DragonDef d in Dragons.All)
            {
                bool on = s_lookDragon == d.Id;
                if (GUILayout.Button(d.Name, on ? s_tabOn : s_tabOff, GUILayout.Height(32f), GUILayout.Width(120f)) && !on) s_lookDragon = d.Id;
                GUILayout.Space(4f);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // Falls back to the first dragon when s_lookDragon has no definition.
            DragonDef target = Dragons.Get(s_lookDragon) ?? Dragons.All[0];
            DragonLook look = DragonStore.GetLook(p, target.Id);
            // before holds the look as loaded. The check after the scroll view compares against it
            // to decide whether SetLook is needed.
            DragonLook before = look;

            s_scroll = GUILayout.BeginScrollView(s_scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.ExpandHeight(true));
            GUILayout.Label("PRESETS", s_header);
            int cols = 3;
            // Presets are laid out in rows of three. Seven presets give rows 0-2, 3-5 and 6, and
            // the inner bound stops the last row early.
            for (int i = 0; i < LookPreset.All.Length; i += cols)
            {
                GUILayout.BeginHorizontal();
                for (int j = i; j < i + cols && j < LookPreset.All.Length; j++)
                {
                    LookPreset preset = LookPreset.All[j];
                    // A preset is highlighted when its color matches, whatever the size.
                    bool on = look.SameColor(preset.Look);
                    var r = GUILayoutUtility.GetRect(new GUIContent(preset.Name), on ? s_tabOn : s_tabOff, GUILayout.Height(34f), GUILayout.Width(160f));
                    // Four leading spaces leave room for the 16-pixel swatch drawn at x+10.
                    if (GUI.Button(r, "    " + preset.Name, on ? s_tabOn : s_tabOff))
                    {
                        // Picking a preset changes the colors but keeps the chosen size.
                        float size = look.Size;
                        look = preset.Look; look.Size = size;
                    }
                    if (Event.current.type == EventType.Repaint)
                    {
                        Color old = GUI.color;
                        GUI.color = preset.Swatch;
                        GUI.DrawTexture(new Rect(r.x + 10f, r.y + 9f, 16f, 16f), s_texWhite);
                        GUI.color = old;
                    }
                    GUILayout.Space(6f);
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Label("FINE TUNING", s_header);
            // Hue gets a "+" added by hand for zero and positive values. The other sliders use a
            // section format, so zero prints as "0.00" with no sign.
            look.Hue = Slider("Hue", look.Hue, -0.5f, 0.5f, look.Hue >= 0f ? "+" + look.Hue.ToString("0.00") : look.Hue.ToString("0.00"));
            look.Saturation = Slider("Saturation", look.Saturation, -1f, 1f, look.Saturation.ToString("+0.00;-0.00;0.00"));
            look.Value = Slider("Brightness", look.Value, -0.6f, 0.6f, look.Value.ToString("+0.00;-0.00;0.00"));
            // Size runs from 0.85 to 1.2 and shows as a percentage: 1.07 displays "107%".
            look.Size = Slider("Size", look.Size, 0.85f, 1.2f, Mathf.RoundToInt(look.Size * 100f).ToString() + "%");

            GUILayout.Space(6f);
            GUILayout.Label(dp.Dragon == target.Id ? Colored(Green, "You are this dragon - the changes show right away.") : Colored(Grey, "Become the " + target.Name + " to see the changes live."), s_small);
            GUILayout.Label(Colored(Grey, "Colors use the game's own creature tinting. Your Dragon skill makes your dragon grow on top of the size you pick here."), s_small);
            GUILayout.EndScrollView();

            // SetLook is called only when the color changed or the size moved by more than 0.0005,
            // not on every GUI event.
            if (!look.SameColor(before) || Mathf.Abs(look.Size - before.Size) > 0.0005f)
                dp.SetLook(target.Id, look);

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // Reset sends the natural look at once, apart from the change check above.
            if (GUILayout.Button("Reset", s_smallButton, GUILayout.Height(40f), GUILayout.Width(120f))) dp.SetLook(target.Id, DragonLook.Natural);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Back", s_smallButton, GUILayout.Height(40f), GUILayout.Width(110f))) { s_tab = Tab.Dragons; s_scroll = Vector2.zero; }
            if (GUILayout.Button("Close", s_smallButton, GUILayout.Height(40f), GUILayout.Width(110f))) Close();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Returns the input unchanged unless the slider moved by more than 0.0001. A moved value
        /// is rounded to two decimals, so dragging to 0.12345 gives 0.12. A still slider therefore
        /// returns its exact input and causes no save.
        /// </summary>
        private static float Slider(string label, float value, float min, float max, string shown)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, s_body, GUILayout.Width(110f));
            GUILayout.BeginVertical();
            // The 9-pixel space lowers the slider so it lines up with the label text beside it.
            GUILayout.Space(9f);
            float v = GUILayout.HorizontalSlider(value, min, max, GUILayout.ExpandWidth(true));
            GUILayout.EndVertical();
            GUILayout.Space(10f);
            GUILayout.Label(Colored(Gold, shown), s_body, GUILayout.Width(60f));
            GUILayout.EndHorizontal();
            return Mathf.Abs(v - value) > 0.0001f ? Mathf.Round(v * 100f) / 100f : value;
        }

        // ------------------------------------------------------------ controls tab

        private static void DrawControls()
        {
            // Key names are read from the config values on every draw, so rebound keys show at
            // once.
            s_scroll = GUILayout.BeginScrollView(s_scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.ExpandHeight(true));
            KeyCode t = DragonBornPlugin.TransformKey.Value;
            GUILayout.Label("CONTROLS", s_header);
            ControlRow(Key(t) + " (tap)", "become a dragon / turn back");
            ControlRow(Key(t) + " (hold)", "switch to your next dragon");
            ControlRow(Key(DragonBornPlugin.MenuKey.Value), "this menu");
            ControlRow(Colored(Gold, "Left mouse"), "dragon attack (spit, ice barrage, claw slam)");
            ControlRow(Colored(Gold, "Hold right mouse"), "breath - frost or fire as long as your stamina lasts");
            ControlRow(Colored(Gold, "Middle mouse"), "roar on the ground, dive bomb in the air");
            ControlRow(Colored(Gold, "Jump, then Jump"), "take off (Drake and Moder)");
            ControlRow(Colored(Gold, "Jump / Crouch"), "fly up / down");
            ControlRow(Colored(Gold, "Run"), "fast flight (more stamina)");
            ControlRow(Colored(Gold, "Look down"), "swoop: diving forward is faster and costs little stamina");

            GUILayout.Label("TIPS", s_header);
            Tip("Your " + Colored(Gold, "Dragon skill") + " grows while you fight and fly as a dragon: more damage and health, cheaper flight and breath, and a bigger dragon.");
            Tip("Every boss you defeat makes your dragons stronger - Moder and Fader awaken as new dragons.");
            Tip("Roar to stagger everything around you and fill yourself with " + Colored(Gold, "Dragon's fury") + " (+25% damage).");
            Tip("Out of stamina in the air? You glide down safely. Get your stamina back and press Jump to flap again.");
            Tip("Wild Drakes are your kin while you are a dragon - they leave you alone.");
            Tip("Frost dragons are weak to fire, Fader is weak to frost. Pick the right dragon for the land you fight in.");
            Tip("Sitting, sleeping or steering a ship shows your viking for a moment - you stay a dragon.");
            Tip("Colors, model sizes, cameras and balance can all be changed in the config file (lanvoria.dragonborn.cfg).");
            GUILayout.EndScrollView();
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", s_smallButton, GUILayout.Height(40f), GUILayout.Width(130f))) Close();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The fixed 220-pixel key column keeps every description starting at the same x.
        /// </summary>
        private static void ControlRow(string key, string text)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("  " + key, s_body, GUILayout.Width(220f));
            GUILayout.Label(text, s_body);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// One bulleted tip line, using the same indent and gold marker as the resistance list.
        /// </summary>
        private static void Tip(string text) { GUILayout.Label("  " + Colored(Gold, "*") + "  " + text, s_body); }
    }
}
