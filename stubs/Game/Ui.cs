// Stand-in for the game's input, text and HUD classes: ZInput (buttons read from UnityEngine.Keys),
// Localization (English words; $KEY_ tokens read as the bound keys), KeyHints (hint tree, UpdateHints each frame), TextInput, Chat, Menu,
// InventoryGui, Game, GameCamera; and the static world queries Floating, LiquidType, PrivateArea.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class ZInput
{
    public static ZInput instance;
    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public class ButtonDef
    {
        public KeyCode m_key;

        public string GetActionPath(bool gamepad)
        {
            return KeyCodeToPath(m_key, gamepad);
        }
    }

    // The game's keyboard defaults.
    public ZInput()
    {
        Bind("Use", KeyCode.E);
        Bind("Jump", KeyCode.Space);
        Bind("Attack", KeyCode.Mouse0);
        Bind("SecondaryAttack", KeyCode.Mouse1);
        Bind("Forward", KeyCode.W);
        Bind("Backward", KeyCode.S);
        Bind("Left", KeyCode.A);
        Bind("Right", KeyCode.D);
        Bind("Run", KeyCode.LeftShift);
        Bind("AltPlace", KeyCode.LeftShift);
    }

    private void Bind(string name, KeyCode key)
    {
        m_buttons[name] = new ButtonDef { m_key = key };
    }

    // A gamepad button ("JoyUse") reads as its keyboard button here: no gamepad is simulated.
    private static KeyCode Key(string name)
    {
        if (name.StartsWith("Joy"))
        {
            name = name.Substring(3);
        }

        return instance != null && instance.m_buttons.TryGetValue(name, out ButtonDef b) ? b.m_key : KeyCode.None;
    }

    public static bool GetButton(string name)
    {
        KeyCode k = Key(name);
        return k != KeyCode.None && Keys.IsHeld(k);
    }

    public static bool GetButtonDown(string name)
    {
        KeyCode k = Key(name);
        return k != KeyCode.None && Keys.WentDown(k);
    }

    public static bool IsGamepadActive() { return false; }

    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false)
    {
        return m_buttons.TryGetValue(name, out ButtonDef b) ? b.m_key.ToString() : emptyStringOnMissing ? "" : name;
    }

    // The input system's control path of a key, e.g. "<Keyboard>/e", "<Keyboard>/leftShift", "<Mouse>/leftButton".
    private static string KeyCodeToPath(KeyCode key, bool gamepad)
    {
        string name = key.ToString();
        if (name.StartsWith("Mouse"))
        {
            return "<Mouse>/" + (key == KeyCode.Mouse0 ? "leftButton" : key == KeyCode.Mouse1 ? "rightButton" : "middleButton");
        }

        if (name.StartsWith("Alpha"))
        {
            name = name.Substring(5);
        }

        return "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name.Substring(1);
    }
}

public class Localization
{
    public static Localization instance;
    private static readonly Regex s_token = new Regex(@"\$\w+");
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "piece_noaccess", "You don't have access" }, { "msg_itsfull", "It's full" }, { "msg_added", "Added" },
        { "msg_donthaveany", "You don't have any" }, { "piece_smelter_add", "Add" }, { "piece_useitem", "Use item" },
        { "item_coal", "Coal" }, { "item_wood", "Wood" }, { "item_finewood", "Fine wood" }, { "item_iron", "Iron" },
        { "item_resin", "Resin" }
    };

    // $KEY_<button> becomes the key bound to that button, other known $tokens English words; unknown ones
    // stay as they are.
    public string Localize(string text)
    {
        return s_token.Replace(text, m => m.Value.StartsWith("$KEY_") && ZInput.instance != null
            ? ZInput.instance.GetBoundKeyString(m.Value.Substring(5))
            : m_words.TryGetValue(m.Value.Substring(1), out string w) ? w : m.Value);
    }
}

public class KeyHints : MonoBehaviour
{
    public GameObject m_combatHints;
    private bool m_keyHintsEnabled = true;

    private void Update()
    {
        UpdateHints();
    }

    // The combat hints show while hints are on and the player isn't building.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHints()
    {
        bool show = m_keyHintsEnabled && Player.m_localPlayer != null && !Player.m_localPlayer.InPlaceMode();
        if (m_combatHints != null && m_combatHints.activeSelf != show)
        {
            m_combatHints.SetActive(show);
        }
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public string m_topic;
    public string m_text;
    public int m_charLimit;
    private TextReceiver m_queuedSign;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() { return instance != null && instance.m_queuedSign != null; }

    // Opens the dialog, prefilled with the receiver's text.
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_text = sign.GetText();
    }

    // Host side: the player types text and presses OK.
    public void SetText(string text)
    {
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        if (sign != null)
        {
            sign.SetText(m_charLimit > 0 && text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
        }
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_chatWindowOpen;

    private void Awake()
    {
        instance = this;
    }

    public bool IsChatDialogWindowVisible() { return m_chatWindowOpen; }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake()
    {
        instance = this;
    }
}

public class Game : MonoBehaviour
{
    public static bool IsPaused() { return false; }
}

public class Menu
{
    public static bool IsVisible() { return false; }
}

public class InventoryGui
{
    public static bool IsVisible() { return false; }
}

public enum LiquidType
{
    Water
}

public class Floating : MonoBehaviour
{
    // The world has no water anywhere.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        return -10000f;
    }
}

public class PrivateArea : MonoBehaviour
{
    // No ward stands in the world, so access is always granted.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        return true;
    }
}
