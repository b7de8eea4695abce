// Plain stand-in for Valheim's screens, camera, input and text (Localization, Terminal, Console,
// GameCamera, Hud, MessageHud, Menu, the other game windows, Chat, ZInput, ZCursor): not Valheim's
// code. Nothing is drawn; messages and console text go to standard output.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Windows report as closed here, except Menu, whose visibility Escape flips. ZInput resolves named
/// buttons through a fixed key table over UnityEngine.Input. GameCamera follows
/// Player.m_localPlayer each LateUpdate and locks the cursor unless Player.GameWindowOpen reports a
/// window.
/// </summary>
public class Localization
{
    public static Localization m_instance;
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public Localization() { m_instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_translations.Clear();
        m_translations["skill_unarmed"] = "Unarmed";
        m_translations["skill_jump"] = "Jump";
        m_translations["skill_run"] = "Run";
    }

    public void AddWord(string key, string text) { m_translations[key] = text; }

    // The shown name of a skill: its word, else the enum name.
    public static string Name(Skills.SkillType type)
    {
        string key = "skill_" + type.ToString().ToLowerInvariant();
        return m_instance != null && m_instance.m_translations.TryGetValue(key, out string word) ? word : type.ToString();
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length { get { return Args.Length; } }
        public string this[int i] { get { return Args[i]; } }
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        public ConsoleEvent Action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            Action = action;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void InitTerminal()
    {
        new ConsoleCommand("devcommands", "enables cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    public void AddString(string text) { System.Console.WriteLine(text); }

    public void TryRunCommand(string line)
    {
        var args = new ConsoleEventArgs(line, this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand cmd)) cmd.Action(args);
        else AddString("Unknown command " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
        m_cheat = false;
        InitTerminal();
    }

    /// <summary>
    /// This is always false here, as are InventoryGui, TextInput, StoreGui, Minimap, Chat.HasFocus
    /// and Hud.IsPieceSelectionVisible. In the game these report whether that window, field or
    /// panel is shown.
    /// </summary>
    public static bool IsVisible() { return false; }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_shake;

    private void Awake() { instance = this; }

    // Behind the local player, at m_distance along the line of sight from the base offset.
    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        UpdateMouseCapture();
        Vector3 look = p.m_lookDir.sqrMagnitude > 0.001f ? p.m_lookDir.normalized : p.transform.forward;
        transform.position = p.transform.position + GetCameraBaseOffset(p) - look * m_distance;
        transform.rotation = Quaternion.LookRotation(look);
        m_shake = Mathf.Max(0f, m_shake - Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = Player.GameWindowOpen();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 GetCameraBaseOffset(Player player)
    {
        return player.m_eye != null ? player.m_eye.position - player.transform.position : Vector3.up * 1.6f;
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float d = Vector3.Distance(point, transform.position);
        if (d < range) m_shake = Mathf.Max(m_shake, strength * (1f - d / range));
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public int m_staminaFlashes;

    private void Awake() { instance = this; }

    public void StaminaBarEmptyFlash() { m_staminaFlashes++; }

    public static bool IsPieceSelectionVisible() { return false; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text) { System.Console.WriteLine("[" + type + "] " + text); }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() { instance = this; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    // Escape opens and closes the game menu.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape, true)) m_visible = !m_visible;
    }
}

public static class InventoryGui { public static bool IsVisible() { return false; } }

public static class TextInput { public static bool IsVisible() { return false; } }

public static class StoreGui { public static bool IsVisible() { return false; } }

public static class Minimap { public static bool IsOpen() { return false; } }

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool HasFocus() { return false; }
}

// The game's named buttons over the keyboard and mouse.
public class ZInput
{
    public class ButtonDef
    {
        public KeyCode m_key;
    }

    public static ZInput instance = new ZInput();
    public Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public ZInput()
    {
        Bind("Attack", KeyCode.Mouse0);
        Bind("Block", KeyCode.Mouse1);
        Bind("SecondaryAttack", KeyCode.Mouse2);
        Bind("Jump", KeyCode.Space);
        Bind("Crouch", KeyCode.LeftControl);
        Bind("Run", KeyCode.LeftShift);
        Bind("Forward", KeyCode.W);
        Bind("Backward", KeyCode.S);
        Bind("Left", KeyCode.A);
        Bind("Right", KeyCode.D);
    }

    private void Bind(string name, KeyCode key) { m_buttons[name] = new ButtonDef { m_key = key }; }

    /// <summary>
    /// The bindings are fixed here when the instance is constructed, whereas the game lets players
    /// rebind them. An unknown button name falls back to KeyCode.None.
    /// </summary>
    private static KeyCode Key(string name) { return instance.m_buttons.TryGetValue(name, out ButtonDef b) ? b.m_key : KeyCode.None; }

    public static bool GetButton(string name) { return Input.GetKey(Key(name)); }
    public static bool GetButtonDown(string name) { return Input.GetKeyDown(Key(name)); }
    public static bool GetKey(KeyCode key, bool logWarning) { return Input.GetKey(key); }
    public static bool GetKeyDown(KeyCode key, bool logWarning) { return Input.GetKeyDown(key); }
}

public static class ZCursor
{
    public static bool m_requested;

    public static CursorLockMode LockState { get { return Cursor.lockState; } set { Cursor.lockState = value; } }

    public static void SetRequested(bool requested) { m_requested = requested; }
    public static void Hide() { Cursor.visible = false; }
    public static void Show() { Cursor.visible = true; }
}
