// Stand-in for the game's characters and the interfaces its world objects implement: Character, Humanoid,
// Player (messages, inventory, doodad control driven from the keys), IDoodadController, Hoverable,
// Interactable, TextReceiver, MessageHud.MessageType.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Characters keep plain fields that their getters read back, and Message localizes each text and
/// records it. A Player whose id is zero gets the next id above the last one handed out, and joins
/// a static list that GetPlayer searches. For the local player only, Update passes the move keys
/// and the camera's forward direction to a held doodad controller while no chat or text dialog is
/// showing. The player lets go of the controller through StopDoodadControl on a use press, on a
/// jump read in FixedUpdate, or when the controller reports it is no longer valid.
/// </summary>
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "Character";
    public bool m_isDead;
    public bool m_flying;
    public bool m_attached;
    public bool m_onGround = true;
    // Every message shown to this character, localized as the HUD shows it.
    public readonly List<string> Messages = new List<string>();

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        string text = Localization.instance != null ? Localization.instance.Localize(msg) : msg;
        Messages.Add(text);
        Console.WriteLine("[Message] " + text);
    }

    public virtual string GetHoverName() { return m_name; }
    public bool IsDead() { return m_isDead; }
    public bool IsFlying() { return m_flying; }
    public bool IsAttached() { return m_attached; }
    public bool IsOnGround() { return m_onGround; }

    // Simulated by this game: its view is owned here (a character without one is local).
    public bool IsOwner()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view == null || view.IsOwner();
    }

    public Vector3 GetVelocity()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        return body != null ? body.linearVelocity : Vector3.zero;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected virtual void Awake()
    {
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() { return m_inventory; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_lastId = 1000L;
    public long m_playerID;
    public string m_playerName = "Player";
    public bool m_inPlaceMode;
    private IDoodadController m_doodadController;

    protected override void Awake()
    {
        base.Awake();
        if (m_playerID == 0L)
        {
            m_playerID = ++s_lastId;
        }

        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
    }

    public static Player GetPlayer(long playerID)
    {
        return s_players.Find(p => p != null && p.m_playerID == playerID);
    }

    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_playerName; }
    public override string GetHoverName() { return m_playerName; }
    public bool InPlaceMode() { return m_inPlaceMode; }
    public IDoodadController GetDoodadController() { return m_doodadController; }

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    // Every way of letting go ends here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopDoodadControl()
    {
        if (m_doodadController != null)
        {
            m_doodadController.OnUseStop(this);
            m_doodadController = null;
        }
    }

    private bool TakeInput()
    {
        return !(Chat.instance != null && Chat.instance.IsChatDialogWindowVisible()) && !TextInput.IsVisible()
            && !Menu.IsVisible() && !InventoryGui.IsVisible();
    }

    // The physics step reads the jump button: a jump lets go of a held controller (outside Update, which is where
    // only use presses let go).
    private void FixedUpdate()
    {
        if (this == m_localPlayer && m_doodadController != null && TakeInput() && ZInput.GetButton("Jump"))
        {
            StopDoodadControl();
        }
    }

    // The local player's frame: a held controller gets the move keys, and a use press lets go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (this != m_localPlayer || m_doodadController == null)
        {
            return;
        }

        if (!m_doodadController.IsValid())
        {
            StopDoodadControl();
            return;
        }

        bool input = TakeInput();
        if (input && ZInput.GetButtonDown("Use"))
        {
            StopDoodadControl();
            if (m_doodadController == null)
            {
                return;
            }
        }

        Vector3 move = Vector3.zero;
        if (input)
        {
            move.z = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
            move.x = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
            if (move.magnitude > 1f)
            {
                move = move.normalized;
            }
        }

        Vector3 look = GameCamera.instance != null ? GameCamera.instance.transform.forward : transform.forward;
        m_doodadController.ApplyControlls(move, look, input && ZInput.GetButton("Run"), false, false);
    }
}
