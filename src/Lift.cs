/*
 * Runs a networked scissor lift: the deck moves up and down, the whole lift can be driven over the
 * ground, the pump burns fuel, the lift tips over on slopes that are too steep, and the arms,
 * ramps, sounds and hover text are drawn from that state. The owning game writes the move plan,
 * fall pose, fuel, steering and driver id into the shared ZDO. Every game reads them back in
 * ReadState and evaluates the same plan against the shared LiftClock, so all games place the deck
 * at the same height. Games that don't own the lift send requests by RPC, and only the owner
 * applies them. FixedUpdate runs movement and physics, Update shows falls, and LateUpdate rebuilds
 * meshes and plays effects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ScissorLift;

/// <summary>
/// Implements Hoverable for the hover text, Interactable for use presses, TextReceiver for typing
/// the top height and IDoodadController for driving with the player's movement keys.
/// </summary>
public class Lift : MonoBehaviour, Hoverable, Interactable, TextReceiver, IDoodadController
{
    /// <summary>
    /// Geometry buffers reused by every rebuild; BuildArms clears each one before filling it again.
    /// </summary>
    private readonly LiftShape m_armsShape = new LiftShape();
    private readonly LiftShape m_bronzeShape = new LiftShape();
    private readonly LiftShape m_steelShape = new LiftShape();

    /// <summary>
    /// RPC names are registered in SetUp. Every handler except Say returns at once unless this game
    /// owns the lift.
    /// </summary>
    internal const string RpcMove = "sylero_ScissorLift_Move";
    internal const string RpcTop = "sylero_ScissorLift_Top";
    internal const string RpcSay = "sylero_ScissorLift_Say";
    internal const string RpcFuel = "sylero_ScissorLift_Fuel";
    internal const string RpcLetGo = "sylero_ScissorLift_LetGo";
    internal const string RpcStand = "sylero_ScissorLift_Stand";
    internal const string RpcHold = "sylero_ScissorLift_Hold";
    /// <summary>
    /// ZDO keys are hashed with GetStableHashCode, so every game works out the same integer key
    /// from the same text.
    /// </summary>
    internal static readonly int KeyTop = "sylero_sl_top".GetStableHashCode();
    internal static readonly int KeyFrom = "sylero_sl_from".GetStableHashCode();
    internal static readonly int KeyVel = "sylero_sl_vel".GetStableHashCode();
    internal static readonly int KeyTo = "sylero_sl_to".GetStableHashCode();
    internal static readonly int KeySpeed = "sylero_sl_speed".GetStableHashCode();
    internal static readonly int KeyAccel = "sylero_sl_accel".GetStableHashCode();
    internal static readonly int KeyStart = "sylero_sl_start".GetStableHashCode();
    internal static readonly int KeyDir = "sylero_sl_dir".GetStableHashCode();
    internal static readonly int KeySeq = "sylero_sl_seq".GetStableHashCode();
    internal static readonly int KeyBlocked = "sylero_sl_blocked".GetStableHashCode();
    internal static readonly int KeyFuel = "sylero_sl_fuel".GetStableHashCode();
    internal static readonly int KeyDriver = "sylero_sl_driver".GetStableHashCode();
    internal static readonly int KeySteer = "sylero_sl_steer".GetStableHashCode();

    /// <summary>
    /// Names for messages and logs, indexed by the same wheel number passed to LiftDesign.WheelAt
    /// and used in the wheel loops below.
    /// </summary>
    internal static readonly string[] WheelNames =
    {
        "front left", "front right", "back left", "back right"
    };

    /// <summary>
    /// Fall keys: KeyFall holds 0 while standing, 1 once fallen and 2 while being stood up. The
    /// remaining keys keep the pose from before the fall and the motion of the fall.
    /// </summary>
    internal static readonly int KeyFall = "sylero_sl_fall".GetStableHashCode();
    internal static readonly int KeyFallTime = "sylero_sl_fall_time".GetStableHashCode();
    internal static readonly int KeyFallDur = "sylero_sl_fall_dur".GetStableHashCode();
    internal static readonly int KeyFallPivot = "sylero_sl_fall_pivot".GetStableHashCode();
    internal static readonly int KeyFallAxis = "sylero_sl_fall_axis".GetStableHashCode();
    internal static readonly int KeyFallAngle = "sylero_sl_fall_angle".GetStableHashCode();
    internal static readonly int KeyFallShift = "sylero_sl_fall_shift".GetStableHashCode();
    internal static readonly int KeyFallPos = "sylero_sl_fall_pos".GetStableHashCode();
    internal static readonly int KeyFallRot = "sylero_sl_fall_rot".GetStableHashCode();
    internal static readonly int KeyStandTime = "sylero_sl_stand_time".GetStableHashCode();

    /// <summary>
    /// Which piece of the lift the camera points at. It decides what a use press does and which
    /// hover text is shown.
    /// </summary>
    internal enum Part
    {
        Lift,
        Lever,
        Pump,
        Drive
    }

    /// <summary>
    /// Filled once in SetUp from every child collider, and searched by LookedAt for the nearest
    /// hit.
    /// </summary>
    [NonSerialized]
    private readonly Dictionary<Collider, Part> m_parts = new Dictionary<Collider, Part>();

    private ZNetView m_nview;
    private bool m_setUp;
    private Transform m_deck;
    private Transform m_lever;
    private Transform m_groundLever;
    private Transform m_stick;
    private Transform m_face;
    private Rigidbody m_body;
    private MeshFilter m_armsFilter;
    private MeshFilter m_ramsBronzeFilter;
    private MeshFilter m_ramsSteelFilter;
    private Mesh m_armsMesh;
    private Mesh m_ramsBronzeMesh;
    private Mesh m_ramsSteelMesh;
    /// <summary>
    /// NaN and -1 match no real height or stage count, so the first LateUpdate always builds the
    /// arms.
    /// </summary>
    private float m_builtHeight = float.NaN;
    private int m_builtStages = -1;

    private State m_state;
    private LiftDesign.Plan m_plan;
    /// <summary>
    /// The first ReadState call passes first=true and reads anyway. After that, a read only happens
    /// when the ZDO's DataRevision differs from this value.
    /// </summary>
    private uint m_rev = uint.MaxValue;
    /// <summary>
    /// int.MinValue marks that no move sequence has been seen yet, so the first value read is
    /// stored without announcing a move.
    /// </summary>
    private int m_seenSeq = int.MinValue;
    private bool m_wasMoving;
    private bool m_ownerWasMoving;
    private float m_nextIdleCheck;
    private float m_nextWake;
    /// <summary>
    /// Last deck target, position and rotation; PlaceDeck skips the physics move when all three are
    /// unchanged.
    /// </summary>
    private float m_lastTarget = float.NaN;
    private Vector3 m_lastDeckAt;
    private Quaternion m_lastDeckRot = Quaternion.identity;
    private float m_moveVelocity;
    /// <summary>
    /// m_fuelUsed builds up burn on the owner that hasn't been written to the ZDO yet; FuelNow
    /// subtracts it. m_fuelPrevH is NaN until the first height is seen, so the first step burns
    /// nothing.
    /// </summary>
    private float m_fuelPrevH = float.NaN;
    private float m_fuelUsed;
    private float m_nextFuelWrite;
    private bool m_wasOwner;

    private Vector3 m_driveInput;
    /// <summary>
    /// Far in the past so drive input counts as stale (older than 0.3 s) until ApplyControlls first
    /// runs.
    /// </summary>
    private float m_driveInputTime = -100f;
    private Vector3 m_rootVel;
    private bool m_driveRun;
    private bool m_wasFast;
    private float m_nextWearReset;
    private float m_speed;
    private float m_steer;
    private float m_yaw;
    private float m_writtenSteer;
    private float m_nextSteerWrite;
    private bool m_drove;
    private bool m_haveYaw;
    /// <summary>
    /// These timers use -1 to mean "not timing right now".
    /// </summary>
    private float m_offDeckSince = -1f;
    private float m_foreignDriverSince = -1f;
    private float m_otherDriverSince = -1f;
    private float m_nextDriverReport;
    private float m_nextBlockSay;
    private float m_nextDriveLog;
    private float m_nextDeckWaitSay;
    private Quaternion m_lastSetRot = Quaternion.identity;
    private Quaternion m_stickTilt = Quaternion.identity;

    private readonly Transform[] m_wheelTurn = new Transform[4];
    private readonly Transform[] m_wheelSpin = new Transform[4];
    private float m_shownSteer;
    private float m_spin;
    private Vector3 m_lastWheelPos;
    /// <summary>
    /// NaN markers: m_fallSeen is the fall start already reacted to, m_restKey the fall state whose
    /// resting pose is already shown.
    /// </summary>
    private double m_fallSeen = double.NaN;
    private double m_restKey = double.NaN;
    private Fall m_fall;
    private bool m_fallShown;
    private bool m_fallMoving;
    private readonly List<Collider> m_offColliders = new List<Collider>();
    /// <summary>
    /// The deck body's interpolation setting. ShowFall turns interpolation off while the fall pose
    /// is set by hand and puts this value back when the lift stands again.
    /// </summary>
    private RigidbodyInterpolation m_interpolation = RigidbodyInterpolation.Interpolate;
    private float m_nextLeanCheck;
    private float m_lastLean = float.NaN;

    private AudioSource m_loop;
    private float m_baseVolume = 0.6f;
    private float m_loopVolume;
    private float m_leverAngle;

    private int m_logged;
    private static int s_logged;
    private const int LogLimit = 6;
    /// <summary>
    /// Caps logging at 8 lines per lift and 60 across all lifts. The &amp;&amp; short-circuits, so
    /// the shared count only rises while this lift is under its own cap: a lift's ninth call
    /// returns false and leaves s_logged as it was.
    /// </summary>
    private bool LogMore()
    {
        return m_logged++ < 8 && s_logged++ < 60;
    }

    private static int s_loadsLogged;
    private static int s_failLogged;
    private static int s_leanLogs;

    /// <summary>
    /// SetUp returns early until the network view is valid, so the calls from Awake, Start and
    /// FixedUpdate together finish it once.
    /// </summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        SetUp();
    }

    private void Start()
    {
        SetUp();
    }

    private bool Valid
    {
        get { return m_nview != null && m_nview.IsValid(); }
    }

    /// <summary>
    /// Finds the named child parts, classifies colliders, registers RPCs, then reads the synced
    /// state and places the deck. m_setUp is set before any of that work, so later calls return at
    /// once.
    /// </summary>
    private void SetUp()
    {
        if (m_setUp || !Valid)
        {
            return;
        }

        m_setUp = true;
        m_deck = transform.Find(LiftLook.DeckName);
        m_lever = m_deck != null ? m_deck.Find(LiftLook.LeverName) : null;
        m_stick = m_deck != null ? m_deck.Find(LiftLook.StickName) : null;
        Transform post = transform.Find(LiftLook.GroundPostName);
        m_groundLever = post != null ? post.Find(LiftLook.GroundLeverName) : null;
        m_body = m_deck != null ? m_deck.GetComponent<Rigidbody>() : null;
        Transform arms = transform.Find(LiftLook.ArmsName);
        m_armsFilter = arms != null ? arms.GetComponent<MeshFilter>() : null;
        Transform bronzeRams = transform.Find(LiftLook.RamsBronzeName);
        Transform steelRams = transform.Find(LiftLook.RamsSteelName);
        m_ramsBronzeFilter = bronzeRams != null ? bronzeRams.GetComponent<MeshFilter>() : null;
        m_ramsSteelFilter = steelRams != null ? steelRams.GetComponent<MeshFilter>() : null;

        // The Pump and Drive colliders pick their parts by name. Both post colliders count as the
        // lever, and every other collider, including inactive ones, is the lift body.
        foreach (Collider c in GetComponentsInChildren<Collider>(true))
        {
            if (c == null)
            {
                continue;
            }

            string n = c.gameObject.name;
            m_parts[c] = n == LiftLook.PumpName ? Part.Pump
                : n == LiftLook.DriveName ? Part.Drive
                : n == LiftLook.PostName || n == LiftLook.GroundPostName ? Part.Lever : Part.Lift;
        }

        // A plain child object that GetControlledComponent hands to the game while a player
        // drives.
        GameObject face = new GameObject("sylero_sl_face");
        face.transform.SetParent(transform, false);
        m_face = face.transform;

        for (int w = 0; w < 4; w++)
        {
            m_wheelTurn[w] = transform.Find(LiftLook.WheelName + w);
            m_wheelSpin[w] = m_wheelTurn[w] != null ? m_wheelTurn[w].Find(LiftLook.SpinName) : null;
        }

        m_lastWheelPos = transform.position;

        // Keeps the prefab's interpolation mode unless it is None, so that restoring it after a
        // fall never switches smoothing off.
        if (m_body != null && m_body.interpolation != RigidbodyInterpolation.None)
        {
            m_interpolation = m_body.interpolation;
        }

        LiftLook.Refresh();
        LiftLook.Dress(transform);
        // Only the first two lifts across all lifts schedule a drawing report, 2 s after setting
        // up.
        if (s_reports < 2)
        {
            m_reportAt = Time.time + 2f;
        }

        if (!Dedicated)
        {
            KeyCheck.InWorld();
        }

        // Handlers are registered before the state is read, so RPCs sent once the deck has been
        // placed find them.
        m_nview.Register<int>(RpcMove, RPC_Move);
        m_nview.Register(RpcStand, RPC_Stand);
        m_nview.Register<float>(RpcTop, RPC_Top);
        m_nview.Register<string>(RpcSay, RPC_Say);
        m_nview.Register<int>(RpcFuel, RPC_Fuel);
        m_nview.Register<long>(RpcLetGo, RPC_LetGo);
        m_nview.Register<int>(RpcHold, RPC_Hold);

        // Starts by teleporting the deck to the height the current plan gives at this moment, so a
        // lift loaded mid-move appears at the right place rather than at the bottom.
        ReadState(true);
        double nowHeight;
        double nowVelocity;
        HeightAt(LiftClock.Now, out nowHeight, out nowVelocity);
        float current = (float)nowHeight;
        PlaceDeck(current, true);
        if (m_fall.State != 0)
        {
            ShowFall(LiftClock.Now);
        }

        // The same 0.0001 velocity threshold that FixedUpdate uses, so a lift loaded while still
        // moving plays its stop sound when it arrives.
        m_wasMoving = Math.Abs(nowVelocity) > 0.0001;
        m_ownerWasMoving = m_wasMoving;
        // At most three load lines across all lifts: one for a raised deck (more than 0.3 m above
        // the bottom) or, otherwise, one for a fallen lift.
        if (s_loadsLogged < 3 && current > Bottom + 0.3)
        {
            s_loadsLogged++;
            ScissorLiftPlugin.Log.LogInfo("Lift at " + Where() + " loaded with its deck at "
                                          + LiftDesign.Format(current) + " (top " + LiftDesign.Format(Top) + ", "
                                          + Stages + " stages, highest allowed "
                                          + LiftDesign.Format(ScissorLiftPlugin.Highest) + ", "
                                          + (m_nview.IsOwner() ? "run by this game" : "run by another game")
                                          + (m_state.Set ? "" : ", never moved")
                                          + (m_fall.State != 0 ? ", fallen over" : "") + ").");
        }
        else if (m_fall.State != 0 && s_loadsLogged < 3)
        {
            s_loadsLogged++;
            ScissorLiftPlugin.Log.LogInfo("Lift at " + Where() + " loaded "
                                          + (m_fall.State == 2 ? "being stood up again" : "lying where it fell over")
                                          + " (turned " + m_fall.Angle.ToString("0", CultureInfo.InvariantCulture) + " degrees).");
        }
    }

    /// <summary>
    /// Frees the meshes made by BuildArms, and the ramp object, which MakeRamps creates with no
    /// parent and so doesn't go away with the lift.
    /// </summary>
    private void OnDestroy()
    {
        Mesh[] owned = { m_armsMesh, m_ramsBronzeMesh, m_ramsSteelMesh };
        foreach (Mesh mesh in owned)
        {
            if (mesh != null)
            {
                Destroy(mesh);
            }
        }

        m_armsMesh = m_ramsBronzeMesh = m_ramsSteelMesh = null;
        if (m_ramps != null)
        {
            Destroy(m_ramps);
        }

        m_ramps = null;
    }

    private ZDO Zdo
    {
        get { return m_nview.GetZDO(); }
    }

    /// <summary>
    /// Uses 4 when the key is missing or the view isn't valid, then clamps the value to the
    /// configured highest top.
    /// </summary>
    internal float Top
    {
        get { return LiftDesign.ClampTop(Valid ? Zdo.GetFloat(KeyTop, 4f) : 4f, ScissorLiftPlugin.Highest); }
    }

    /// <summary>
    /// Stages and Bottom are derived from Top, so writing KeyTop changes both on the next read.
    /// </summary>
    internal int Stages
    {
        get { return LiftDesign.Stages(Top); }
    }

    internal float Bottom
    {
        get { return LiftDesign.Lowest(Stages); }
    }

    /// <summary>
    /// Rebuilds the local copy of the move and the fall from the ZDO, but only when its revision
    /// changed or on the first call. Callers run it again right after writing keys so that later
    /// steps in the same frame see the new plan.
    /// </summary>
    private void ReadState(bool first = false)
    {
        if (!Valid)
        {
            return;
        }

        ZDO z = Zdo;
        if (!first && z.DataRevision == m_rev)
        {
            return;
        }

        m_rev = z.DataRevision;

        State s = new State();
        // A missing KeyTo reads as -1, which sets Set to false: the lift has never moved and rests
        // at Bottom.
        s.To = z.GetFloat(KeyTo, -1f);
        s.Set = s.To >= 0f;
        s.From = z.GetFloat(KeyFrom, s.To);
        s.Vel = z.GetFloat(KeyVel, 0f);
        s.Speed = z.GetFloat(KeySpeed, 1f);
        s.Accel = z.GetFloat(KeyAccel, 1.6f);
        // Start times are stored as whole milliseconds of the shared clock and turned back into
        // seconds here.
        s.Start = z.GetLong(KeyStart, 0L) / 1000.0;
        s.Dir = z.GetInt(KeyDir, 0);
        s.Seq = z.GetInt(KeySeq, 0);
        s.Blocked = z.GetInt(KeyBlocked, 0);
        m_state = s;
        // The plan is worked out once per revision from the start height, start velocity, target,
        // top speed and acceleration, and then sampled at any time by LiftDesign.Evaluate.
        m_plan = s.Set ? LiftDesign.MakePlan(s.From, s.Vel, s.To, s.Speed, s.Accel) : new LiftDesign.Plan();

        Fall fall = new Fall();
        fall.State = z.GetInt(KeyFall, 0);
        if (fall.State != 0)
        {
            fall.Start = z.GetLong(KeyFallTime, 0L) / 1000.0;
            fall.StandStart = z.GetLong(KeyStandTime, 0L) / 1000.0;
            // The duration is kept at 0.1 s or more because FallPose divides the elapsed time by
            // it.
            fall.Dur = Math.Max(0.1f, z.GetFloat(KeyFallDur, 1.4f));
            fall.Angle = z.GetFloat(KeyFallAngle, 90f);
            fall.Pivot = z.GetVec3(KeyFallPivot, transform.position);
            fall.Axis = z.GetVec3(KeyFallAxis, Vector3.right);
            // An axis of near-zero length would give no rotation, so it falls back to the lift's
            // right axis.
            if (fall.Axis.sqrMagnitude < 0.000001f)
            {
                fall.Axis = Vector3.right;
            }

            fall.Shift = z.GetVec3(KeyFallShift, Vector3.zero);
            fall.Pos = z.GetVec3(KeyFallPos, transform.position);
            fall.Rot = z.GetQuaternion(KeyFallRot, transform.rotation);
        }

        m_fall = fall;

        // Every Write raises KeySeq by one, so a change here means a new move was written by any
        // game. It is announced with sound or a message except on the first read.
        if (m_seenSeq != s.Seq)
        {
            bool announce = m_seenSeq != int.MinValue && !first;
            m_seenSeq = s.Seq;
            if (announce)
            {
                OnNewMove(s);
            }
        }
    }

    /// <summary>
    /// Gives the deck height and vertical speed at a shared-clock time. Before any move was
    /// written, the deck sits at Bottom with zero speed.
    /// </summary>
    private void HeightAt(double now, out double h, out double v)
    {
        if (!m_state.Set)
        {
            h = Bottom;
            v = 0;
            return;
        }

        LiftDesign.Evaluate(m_plan, Since(now), out h, out v);
    }

    /// <summary>
    /// Returns seconds since the move started. A start more than 2 s in the future counts as long
    /// finished (MaxValue), while smaller negative gaps between clocks are kept. With now 100 and
    /// start 101.5 it returns -1.5; with start 103 it returns MaxValue.
    /// </summary>
    private double Since(double now)
    {
        double since = now - m_state.Start;
        return since < -2.0 ? double.MaxValue : since;
    }

    /// <summary>
    /// True while a move with a direction is written and its plan hasn't reached its end time.
    /// </summary>
    private bool MovingAt(double now)
    {
        return m_state.Set && m_plan.Dir != 0 && Since(now) < m_plan.End;
    }

    /// <summary>
    /// Direction from the vertical speed with a 0.0001 dead band, or, when nearly still, toward the
    /// target. With v 0, h 2 and To 3 it returns 1.
    /// </summary>
    private int Going(float h, float v)
    {
        return v > 0.0001f ? 1 : v < -0.0001f ? -1 : Math.Sign(m_state.To - h);
    }

    /// <summary>
    /// The physics tick for every game. The owner runs the deck safety checks, deck-key holds,
    /// driving, fuel burn and tipping in that order, while other games glide toward the synced
    /// position. Then every game places the deck one step ahead and carries riders.
    /// </summary>
    private void FixedUpdate()
    {
        if (!Valid)
        {
            return;
        }

        if (!m_setUp)
        {
            SetUp();
        }

        if (m_body == null)
        {
            return;
        }

        try
        {
            // Advances the shared clock before any height is evaluated, so all steps in this tick
            // use the same now.
            LiftClock.Tick();
            ReadState();
            double now = LiftClock.FixedNow;
            float step = Time.fixedDeltaTime;
            double nowHeight;
            double nowVelocity;
            HeightAt(now, out nowHeight, out nowVelocity);
            bool owner = m_nview.IsOwner();
            // On gaining ownership, fuel burn starts from the current height, yaw is read again
            // from the transform, and steering continues from the last value written by the
            // previous owner.
            if (owner && !m_wasOwner)
            {
                m_fuelPrevH = (float)nowHeight;
                m_fuelUsed = 0f;
                m_haveYaw = false;
                m_steer = m_writtenSteer = Zdo.GetFloat(KeySteer, 0f);
            }

            // On losing ownership, unwritten burn and rolling speed are dropped, because the new
            // owner works them out from the ZDO.
            if (!owner && m_wasOwner)
            {
                m_fuelUsed = 0f;
                m_speed = 0f;
            }

            m_wasOwner = owner;

            // While fallen, nothing moves the deck or root here; the owner only finishes the fall
            // or stand-up, and Update shows the pose.
            if (m_fall.State != 0)
            {
                if (owner)
                {
                    FallOwnerStep(now);
                }

                return;
            }

            // The root position before moving, used afterwards for the root velocity that drives
            // the stick tilt, sound, beeps and ramps.
            Vector3 before = transform.position;
            if (owner)
            {
                // Each owner step may write a new move, so state and height are read again before
                // the next step. That way OwnerHold sees a stop from OwnerStep, and DriveStep sees
                // a move started by OwnerHold.
                OwnerStep(now, (float)nowHeight, (float)nowVelocity, step);
                ReadState();
                double afterHeight;
                double afterVelocity;
                HeightAt(now, out afterHeight, out afterVelocity);
                OwnerHold(now, (float)afterHeight, (float)afterVelocity);
                ReadState();
                HeightAt(now, out nowHeight, out nowVelocity);
                // Returns horizontal metres driven this step, which feeds both the fuel burn and
                // the tip check.
                float driven = DriveStep((float)nowHeight, step, MovingAt(now));
                BurnFuel((float)nowHeight, driven);
                CheckTip(now, (float)nowHeight, (float)nowVelocity, driven > 0f);
                // CheckTip may have started a fall this step; in that case the deck and riders are
                // left for ShowFall.
                if (m_fall.State != 0)
                {
                    return;
                }
            }
            else
            {
                FollowPosition((float)nowHeight, step);
            }

            // Root velocity in metres per second, with the step kept at 0.0001 s or more so a zero
            // step doesn't divide by zero.
            m_rootVel = (transform.position - before) / Math.Max(0.0001f, step);
            LocalDriver((float)nowHeight);

            // The deck is aimed at the height for the end of this step because
            // Rigidbody.MovePosition takes effect during the next physics step. The difference
            // also gives the deck speed used to carry riders.
            double later;
            double laterVelocity;
            HeightAt(now + step, out later, out laterVelocity);
            m_moveVelocity = (float)((later - nowHeight) / Math.Max(0.0001, step));
            PlaceDeck((float)later, false);
            bool moving = MovingAt(now);
            // Riders are carried while a plan is running or the deck still has speed, and loose
            // items on the deck are woken four times a second so they don't float in place.
            if (moving || Math.Abs(m_moveVelocity) > 0.0001f)
            {
                CarryRiders(m_moveVelocity, (float)nowHeight);
                if (Time.time >= m_nextWake)
                {
                    m_nextWake = Time.time + 0.25f;
                    WakeItems((float)nowHeight);
                }
            }

            // Stop sound on the step the plan ends, on every game.
            if (m_wasMoving && !moving)
            {
                OnStopped();
            }

            m_wasMoving = moving;
        }
        catch (Exception e)
        {
            // The failure count is shared by all lifts and all their update methods, so only the
            // first three failures are logged.
            if (s_failLogged++ < 3)
            {
                ScissorLiftPlugin.Log.LogWarning("Moving a lift failed: " + e);
            }
        }
    }

    /// <summary>
    /// Moves the deck to a height above the root. A jump teleports both the transform and the body;
    /// otherwise the body is moved with MovePosition and MoveRotation so physics follows the
    /// motion. Repeated calls with the same target, position and rotation do nothing unless
    /// jumping.
    /// </summary>
    private void PlaceDeck(float height, bool jump)
    {
        if (m_deck == null)
        {
            return;
        }

        Vector3 pos = transform.TransformPoint(new Vector3(0f, height, 0f));
        Quaternion rot = transform.rotation;
        if (!jump && height == m_lastTarget && pos == m_lastDeckAt && rot == m_lastDeckRot)
        {
            return;
        }

        m_lastTarget = height;
        m_lastDeckAt = pos;
        m_lastDeckRot = rot;
        if (jump || m_body == null)
        {
            // The deck is a child of the root, so its local position is the height straight up the
            // lift's own axis.
            m_deck.localPosition = new Vector3(0f, height, 0f);
            m_deck.localRotation = Quaternion.identity;
            if (m_body != null)
            {
                m_body.position = pos;
                m_body.rotation = rot;
            }
        }
        else
        {
            m_body.MovePosition(pos);
            m_body.MoveRotation(rot);
        }
    }

    private bool Fallen
    {
        get { return m_fall.State != 0; }
    }

    /// <summary>
    /// Seconds to whole milliseconds for the ZDO long keys: 12.3456 becomes 12346.
    /// </summary>
    private static long Ms(double seconds)
    {
        return (long)Math.Round(seconds * 1000.0);
    }

    /// <summary>
    /// The owner calls this each step. A lift is only checked while it is being driven or its deck
    /// is rising faster than 0.001 m/s, so a lift at rest on a slope never tips by itself.
    /// </summary>
    private void CheckTip(double now, float h, float v, bool drove)
    {
        if (!ScissorLiftPlugin.TippingOn || Fallen)
        {
            return;
        }

        if (!drove && v <= 0.001f)
        {
            return;
        }

        int side;
        // TipRatio works from gravity seen in the lift's own frame and the deck height. A ratio of
        // 1 or more means the weight has passed the edge of the base on the side it reports.
        float ratio = LiftDesign.TipRatio(transform.InverseTransformDirection(Vector3.down), h, out side);
        if (ratio < 1f)
        {
            return;
        }

        StartFall(now, h, v, side, drove ? "driven onto ground too steep" : "its deck went up too high for the slope");
    }

    /// <summary>
    /// Works out how the lift topples toward the tipping side, writes the whole fall into the ZDO,
    /// clears the driver and stops rolling. If the deck is raised, it also writes a fast descent so
    /// the deck folds down during the fall.
    /// </summary>
    private void StartFall(double now, float h, float v, int side, string why)
    {
        Vector3 dir = LiftDesign.TipSides[side];
        Vector3 localDown = transform.InverseTransformDirection(Vector3.down);
        float bottom = Bottom;
        float falls;
        Vector2 pivot;
        Vector2 shift;
        int edges;
        // Topple works in a 2D plane made of the tipping direction and the lift's up axis, using
        // the base outline, the height of the weight and gravity projected into that plane. It
        // returns the turn angle, the pivot, a final shift and the number of edges rolled over.
        LiftDesign.Topple(LiftDesign.Outline(bottom), dir, LiftDesign.WeightHeight(bottom), new Vector2(Vector3.Dot(localDown, dir), localDown.y), out falls, out pivot, out shift, out edges);
        Vector3 pivotWorld = transform.TransformPoint(dir * pivot.x + Vector3.up * pivot.y);
        // Turning about up × side tips the top toward that side, around an axis that lies along
        // the edge it falls over.
        Vector3 axis = transform.TransformDirection(Vector3.Cross(Vector3.up, dir)).normalized;
        Vector3 shiftWorld = transform.TransformDirection(dir * shift.x + Vector3.up * shift.y);
        float dur = LiftDesign.FallTime(h);
        float leaning = Vector3.Angle(transform.up, Vector3.up);

        ZDO z = Zdo;
        // The pose from before the fall is stored so that FallPose can rotate from it and standing
        // up can bring it back. KeyFall is written after the other fall keys.
        z.Set(KeyFallPos, transform.position);
        z.Set(KeyFallRot, transform.rotation);
        z.Set(KeyFallPivot, pivotWorld);
        z.Set(KeyFallAxis, axis);
        z.Set(KeyFallAngle, falls);
        z.Set(KeyFallShift, shiftWorld);
        z.Set(KeyFallDur, dur);
        z.Set(KeyFallTime, Ms(now));
        z.Set(KeyFall, 1);
        z.Set(KeyDriver, 0L);
        m_speed = 0f;
        if (h > bottom + 0.01f)
        {
            // The descent runs at 2 m/s or more with acceleration 12 so that the deck is down
            // within about 60% of the fall. Example: h 6, bottom 1, duration 2 s gives 5 / 1.2 ≈
            // 4.17 m/s.
            Write(now, h, v, bottom, Math.Max(2f, (h - bottom) / (dur * 0.6f)), 12f, -1, false);
        }

        ReadState();
        ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + " FALLS OVER to its "
                                      + LiftDesign.TipSideNames[side] + ": " + why + " (leaning "
                                      + leaning.ToString("0.0", CultureInfo.InvariantCulture) + " degrees with its deck at "
                                      + LiftDesign.Format(h) + "; it stands on up to "
                                      + LiftDesign.SteepestFor(h, side).ToString("0", CultureInfo.InvariantCulture)
                                      + " degrees that way at that height). It turns "
                                      + falls.ToString("0", CultureInfo.InvariantCulture) + " degrees over " + edges
                                      + " edge" + (edges == 1 ? "" : "s") + " in "
                                      + dur.ToString("0.0", CultureInfo.InvariantCulture) + " s.");
    }

    /// <summary>
    /// Elapsed time since a fall or stand-up started, never below 0. A start more than 2 s in the
    /// future counts as finished (MaxValue), the same rule Since uses.
    /// </summary>
    private static double FallSince(double now, double start)
    {
        double since = now - start;
        return since < -2.0 ? double.MaxValue : Math.Max(0.0, since);
    }

    /// <summary>
    /// Pose at a time: progress runs from 0 to 1 over the fall duration with FallEase. While
    /// standing up (state 2), it runs back from 1 to 0 over a fixed 2 s with StandEase. The stored
    /// pose is rotated about the pivot by Angle × progress, plus the shift scaled by progress; at
    /// progress 0.5 and angle 90 the lift is turned 45°.
    /// </summary>
    private void FallPose(double now, out Vector3 pos, out Quaternion rot)
    {
        float progress = m_fall.State == 2
            ? 1f - LiftDesign.StandEase((float)Math.Min(1.0, FallSince(now, m_fall.StandStart) / 2.0))
            : LiftDesign.FallEase((float)Math.Min(1.0, FallSince(now, m_fall.Start) / m_fall.Dur));
        Quaternion turn = Quaternion.AngleAxis(m_fall.Angle * progress, m_fall.Axis);
        rot = turn * m_fall.Rot;
        pos = m_fall.Pivot + turn * (m_fall.Pos - m_fall.Pivot) + m_fall.Shift * progress;
    }

    /// <summary>
    /// True while the fall or the stand-up animation is still running; always false in state 0.
    /// </summary>
    private bool FallMoving(double now)
    {
        if (m_fall.State == 1)
        {
            return FallSince(now, m_fall.Start) < m_fall.Dur;
        }

        return m_fall.State == 2 && FallSince(now, m_fall.StandStart) < 2.0;
    }

    /// <summary>
    /// The owner finishes a fall. After tipping, it writes the resting pose into the ZDO position
    /// and rotation, but only when they differ, so saving and reloading keep the lift lying down.
    /// After a stand-up, it clears the fall and restores the stored pose from before the fall.
    /// </summary>
    private void FallOwnerStep(double now)
    {
        if (m_fall.State == 1)
        {
            if (FallMoving(now))
            {
                return;
            }

            Vector3 rest;
            Quaternion restRot;
            FallPose(now, out rest, out restRot);
            if ((Zdo.GetPosition() - rest).sqrMagnitude > 0.000001f
                || Quaternion.Angle(Zdo.GetRotation(), restRot) > 0.05f)
            {
                Zdo.SetPosition(rest);
                Zdo.SetRotation(restRot);
            }
        }
        else if (m_fall.State == 2 && !FallMoving(now))
        {
            Zdo.Set(KeyFall, 0);
            Zdo.SetPosition(m_fall.Pos);
            Zdo.SetRotation(m_fall.Rot);
            ReadState();
            if (LogMore())
            {
                ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + " stands on its wheels again.");
            }
        }
    }

    /// <summary>
    /// Per-frame display of a fall. It does nothing for a standing lift unless a fall pose is still
    /// showing, so the single frame that switches back to standing still runs ShowFall.
    /// </summary>
    private void Update()
    {
        if (!Valid || !m_setUp || m_body == null)
        {
            return;
        }

        if (m_fall.State == 0 && !m_fallShown)
        {
            return;
        }

        try
        {
            double now = LiftClock.Now;
            // Once the lift is at rest in a given fall, the rest key matches and nothing moves, so
            // the pose isn't set again every frame. Any change of start time, stand time or state
            // gives a different key.
            if (m_fall.State != 0 && m_restKey == m_fall.Start + m_fall.StandStart * 3 + m_fall.State
                && !FallMoving(now) && !MovingAt(now))
            {
                return;
            }

            ShowFall(now);
        }
        catch (Exception e)
        {
            if (s_failLogged++ < 3)
            {
                ScissorLiftPlugin.Log.LogWarning("Showing a lift falling over failed: " + e);
            }
        }
    }

    /// <summary>
    /// Puts the lift in the pose its fall state calls for. State 0 puts back the synced transform,
    /// colliders, interpolation and deck. Otherwise it reacts once to a new fall, sets the fall
    /// pose, places the deck at its planned height, and turns colliders off only while the pose is
    /// animating.
    /// </summary>
    private void ShowFall(double now)
    {
        if (m_fall.State == 0)
        {
            m_fallShown = false;
            m_fallMoving = false;
            m_restKey = double.NaN;
            m_wasMoving = m_ownerWasMoving = false;
            // The root transform and the ramps are set back to the ZDO pose, which FallOwnerStep
            // restored to the pose from before the fall.
            transform.SetPositionAndRotation(Zdo.GetPosition(), Zdo.GetRotation());
            SyncRamps();
            SetColliders(true);
            if (m_body != null)
            {
                m_body.interpolation = m_interpolation;
            }

            m_haveYaw = false;
            double nowHeight;
            double nowVelocity;
            HeightAt(now, out nowHeight, out nowVelocity);
            PlaceDeck((float)nowHeight, true);
            ResetWear();
            return;
        }

        // Interpolation is switched off while the pose is set directly every frame; the previous
        // non-None mode is remembered so that standing up restores it.
        if (!m_fallShown)
        {
            m_fallShown = true;
            if (m_body != null)
            {
                if (m_body.interpolation != RigidbodyInterpolation.None)
                {
                    m_interpolation = m_body.interpolation;
                }

                m_body.interpolation = RigidbodyInterpolation.None;
            }
        }

        // m_fallSeen holds the start time of the last fall reacted to, so OnFallStart runs once
        // for each fall even though ShowFall runs every frame.
        if (m_fall.State == 1 && m_fallSeen != m_fall.Start)
        {
            m_fallSeen = m_fall.Start;
            OnFallStart(now);
        }

        Vector3 pose;
        Quaternion rot;
        FallPose(now, out pose, out rot);
        transform.SetPositionAndRotation(pose, rot);
        SyncRamps();

        double height;
        double velocity;
        HeightAt(now, out height, out velocity);
        PlaceDeck((float)height, true);
        m_moveVelocity = 0f;
        bool falling = FallMoving(now);
        SetColliders(!falling);
        // NaN while anything moves, so Update keeps calling; otherwise a key unique to this fall
        // and state, so Update can skip once the pose is final.
        m_restKey = falling || MovingAt(now) ? double.NaN : m_fall.Start + m_fall.StandStart * 3 + m_fall.State;
        // When the animation has just ended, support is worked out again at the new pose; a
        // finished fall, but not a stand-up, plays the stop effect at the deck and at the root.
        if (m_fallMoving && !falling)
        {
            ResetWear();
            if (m_fall.State == 1 && !Dedicated)
            {
                Vector3 ground = m_deck != null ? m_deck.position : transform.position;
                LiftLook.Play(LiftLook.StopEffect, ground, ScissorLiftPlugin.SoundVolume);
                LiftLook.Play(LiftLook.StopEffect, transform.position, ScissorLiftPlugin.SoundVolume);
            }
        }

        m_fallMoving = falling;
    }

    /// <summary>
    /// Reacts to a fall on the local player's game. If the fall already finished, for example
    /// because the lift was loaded later, nothing happens. A player driving it is released.
    /// </summary>
    private void OnFallStart(double now)
    {
        Player local = Player.m_localPlayer;
        if (local == null || FallSince(now, m_fall.Start) > m_fall.Dur)
        {
            return;
        }

        if (local.GetDoodadController() == (IDoodadController)this)
        {
            LetGoOnPurpose(local);
        }

        // The player's position in the frame the lift had before falling, checked against the deck
        // as it was at the fall's start with 0.3 m of slack.
        Vector3 localPos = Quaternion.Inverse(m_fall.Rot) * (local.transform.position - m_fall.Pos);
        double height;
        double velocity;
        HeightAt(m_fall.Start, out height, out velocity);
        float near = Vector3.Distance(local.transform.position, m_fall.Pos);
        if (!LiftDesign.StandsOn(localPos, (float)height, 0.3f))
        {
            // Bystanders within 15 m only get a message.
            if (near < 15f)
            {
                local.Message(MessageHud.MessageType.TopLeft, "A scissor lift falls over!");
            }

            return;
        }

        Rigidbody body = local.GetComponent<Rigidbody>();
        // A horizontal direction across the fall axis. Riders are thrown 2.5 m/s along it and 2
        // m/s upward, unless their body is kinematic.
        Vector3 away = Vector3.Cross(m_fall.Axis, m_fall.Rot * Vector3.up).normalized;
        if (body != null && !body.isKinematic)
        {
            body.linearVelocity += away * 2.5f + Vector3.up * 2f;
        }

        Tell(local, "The lift falls over!");
    }

    /// <summary>
    /// Disables or re-enables the lift's colliders during a fall. Only colliders that this call
    /// itself turned off are turned back on, and a second disable call is ignored while the list is
    /// not empty, so the list is never replaced by an empty one.
    /// </summary>
    private void SetColliders(bool on)
    {
        if (!on)
        {
            if (m_offColliders.Count > 0)
            {
                return;
            }

            foreach (Collider c in GetComponentsInChildren<Collider>(false))
            {
                if (c != null && c.enabled)
                {
                    c.enabled = false;
                    m_offColliders.Add(c);
                }
            }
        }
        else
        {
            if (m_offColliders.Count == 0)
            {
                return;
            }

            foreach (Collider c in m_offColliders)
            {
                if (c != null)
                {
                    c.enabled = true;
                }
            }

            m_offColliders.Clear();
        }
    }

    /// <summary>
    /// The owner stands a fallen lift up, but only once it lies still in state 1. It writes the
    /// stand time first, then state 2, and everything else follows from FallPose and FallOwnerStep.
    /// </summary>
    private void RPC_Stand(long sender)
    {
        if (!Valid || !m_nview.IsOwner())
        {
            return;
        }

        try
        {
            ReadState();
            if (m_fall.State != 1)
            {
                return;
            }

            double now = LiftClock.Now;
            if (FallMoving(now))
            {
                return;
            }

            Zdo.Set(KeyStandTime, Ms(now));
            Zdo.Set(KeyFall, 2);
            ReadState();
            if (LogMore())
            {
                ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + " is stood up again.");
            }
        }
        catch (Exception e)
        {
            ScissorLiftPlugin.Log.LogWarning("Standing a lift up failed: " + e.Message);
        }
    }

    /// <summary>
    /// The owner's deck safety work. While moving, it looks ahead by the stopping distance plus two
    /// steps of travel plus 0.12 m, and stops short if something is within reach. While idle, it
    /// returns the deck to the allowed range if it is outside it.
    /// </summary>
    private void OwnerStep(double now, float h, float v, float dt)
    {
        bool moving = MovingAt(now);
        if (moving)
        {
            int dir = Going(h, v);
            if (dir != 0)
            {
                float speed = Math.Abs(v);
                // Example: at 1 m/s with a 0.02 s step, the distance is the plan's braking
                // distance + 0.04 + 0.12 m. The clearance probe reaches 5 cm further than that.
                float stopping = LiftDesign.StoppingDistance(speed, m_state.Accel) + speed * dt * 2f + 0.12f;
                string why;
                float clear = Clearance(h, dir, stopping + 0.05f, out why);
                float stop;
                // StopShort decides whether the clearance forces a stop and where. The stop is
                // written as a new move flagged as blocked, so every game shows the "in the way"
                // message.
                if (LiftDesign.StopShort(h, dir, clear, stopping, m_state.To, out stop))
                {
                    Write(now, h, v, stop, m_state.Speed, m_state.Accel, dir, true);
                    if (LogMore())
                    {
                        ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + " stops at " + LiftDesign.Format(stop)
                                                      + " going " + (dir > 0 ? "up" : "down") + ": something is in the way ("
                                                      + why + ").");
                    }
                }
            }
        }
        else if (Time.time >= m_nextIdleCheck)
        {
            // Checked about once a second. The low two bits of the instance id add 0 to 0.3 s, so
            // lifts don't all check on the same frame.
            m_nextIdleCheck = Time.time + 1f + (GetInstanceID() & 3) * 0.1f;
            float top = Top;
            float bottom = Bottom;
            // A deck above a lowered top goes down to it. A deck below the bottom, for example
            // after the stage count grew, is lifted to the bottom with free=true, so no fuel is
            // needed.
            if (h > top + 0.02f)
            {
                StartMove(now, h, 0f, top, 0L, false);
            }
            else if (h < bottom - 0.02f)
            {
                StartMove(now, h, 0f, bottom, 0L, true);
            }
        }

        // Logs arrivals only; stops flagged as blocked were already logged when they were written.
        if (m_ownerWasMoving && !moving)
        {
            if (m_state.Blocked == 0 && LogMore())
            {
                ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + " stopped at "
                                              + LiftDesign.Format(m_state.To) + ".");
            }
        }

        m_ownerWasMoving = moving;
    }

    /// <summary>
    /// Writes a move from h toward target and returns whether one was written. Moves up may be cut
    /// short by fuel, and any move is refused when the first 0.1 m is blocked. sender is the game
    /// to tell, or 0 when the owner starts the move itself.
    /// </summary>
    private bool StartMove(double now, float h, float v, float target, long sender, bool free = false)
    {
        int dir = Math.Sign(target - h);
        if (dir == 0)
        {
            return false;
        }

        // Only upward moves that aren't free use fuel. FuelTarget gives the highest height the
        // remaining fuel reaches.
        if (dir > 0 && !free && ScissorLiftPlugin.NeedsFuel)
        {
            float fuel = FuelNow;
            float reachable = LiftDesign.FuelTarget(h, target, fuel, ScissorLiftPlugin.MetresPerFuel);
            // Less than 5 cm of climb left counts as no fuel; a shorter shortfall only lowers the
            // target.
            if (reachable < h + 0.05f)
            {
                Say(sender, "The pump has no fuel: put " + ScissorLiftPlugin.FuelName + " in it.");
                if (LogMore())
                {
                    ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + " can't go up from "
                                                  + LiftDesign.Format(h) + ": no fuel in its pump ("
                                                  + fuel.ToString("0.###", CultureInfo.InvariantCulture) + ").");
                }

                return false;
            }

            if (reachable < target - 0.01f)
            {
                Say(sender, "Fuel left for " + LiftDesign.Format(reachable - h) + " up: put " + ScissorLiftPlugin.FuelName + " in the pump.");
                if (LogMore())
                {
                    ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + " goes up only to "
                                                  + LiftDesign.Format(reachable) + " of " + LiftDesign.Format(target)
                                                  + ": fuel for " + LiftDesign.Format(reachable - h) + " left ("
                                                  + fuel.ToString("0.###", CultureInfo.InvariantCulture) + ").");
                }

                target = reachable;
            }
        }

        float speed = ScissorLiftPlugin.LiftSpeed;
        float accel = LiftDesign.AccelFor(speed);
        string why;
        // Under 3 cm of room means blocked. A deck still moving is pinned where it is by a move to
        // its own height flagged as blocked.
        if (Clearance(h, dir, 0.1f, out why) < 0.03f)
        {
            if (Math.Abs(v) > 0.001f)
            {
                Write(now, h, v, h, speed, accel, dir, true);
            }

            Say(sender, "Something is in the way.");
            if (LogMore())
            {
                ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + " can't go " + (dir > 0 ? "up" : "down")
                                              + " from " + LiftDesign.Format(h) + ": something is in the way (" + why + ").");
            }

            return false;
        }

        Write(now, h, v, target, speed, accel, dir, false);
        if (LogMore())
        {
            ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + " going " + (dir > 0 ? "up" : "down")
                                          + " from " + LiftDesign.Format(h) + " to " + LiftDesign.Format(target)
                                          + " at " + speed.ToString("0.##", CultureInfo.InvariantCulture) + " m/s ("
                                          + Stages + " stages).");
        }

        return true;
    }

    /// <summary>
    /// Stores the start of a move and raises the sequence number, so every game rebuilds the plan
    /// and notices the new move even if the values repeat. Then it reads the state back at once.
    /// The target is kept at 0 or above so that ReadState counts the move as written.
    /// </summary>
    private void Write(double now, float from, float vel, float to, float speed, float accel, int dir, bool blocked)
    {
        ZDO z = Zdo;
        z.Set(KeyFrom, from);
        z.Set(KeyVel, vel);
        z.Set(KeyTo, Math.Max(0f, to));
        z.Set(KeySpeed, speed);
        z.Set(KeyAccel, accel);
        z.Set(KeyStart, (long)Math.Round(now * 1000.0));
        z.Set(KeyDir, dir);
        z.Set(KeyBlocked, blocked ? 1 : 0);
        z.Set(KeySeq, z.GetInt(KeySeq, 0) + 1);
        ReadState();
    }

    /// <summary>
    /// A use press forwarded to the owner: stop if the deck is moving, otherwise go to the top (dir
    /// &gt; 0) or the bottom. A deck already within 2 cm of the target only gets a message to the
    /// sender.
    /// </summary>
    private void RPC_Move(long sender, int dir)
    {
        if (!Valid || !m_nview.IsOwner())
        {
            return;
        }

        try
        {
            ReadState();
            if (Fallen)
            {
                Say(sender, "The lift has fallen over.");
                return;
            }

            double now = LiftClock.Now;
            double heightNow;
            double heightNowVelocity;
            HeightAt(now, out heightNow, out heightNowVelocity);
            float height = (float)heightNow;
            float velocity = (float)heightNowVelocity;
            if (MovingAt(now))
            {
                StopSoon(now, height, velocity, sender);
                return;
            }

            float target = dir > 0 ? Top : Bottom;
            if ((dir > 0 ? height >= target - 0.02f : height <= target + 0.02f))
            {
                Say(sender, dir > 0 ? "The deck is at its top." : "The deck is all the way down.");
                return;
            }

            StartMove(now, height, velocity, target, sender);
        }
        catch (Exception e)
        {
            ScissorLiftPlugin.Log.LogWarning("Using a lift failed: " + e.Message);
        }
    }

    /// <summary>
    /// Brakes a moving deck to the height LiftDesign.StopTarget gives for its current speed and
    /// acceleration, within Bottom and Top. If the stored acceleration is 0.01 or less, the default
    /// acceleration for the configured speed is used.
    /// </summary>
    private void StopSoon(double now, float h, float v, long sender)
    {
        int dir = Going(h, v);
        float accel = m_state.Accel > 0.01f ? m_state.Accel : LiftDesign.AccelFor(ScissorLiftPlugin.LiftSpeed);
        float stop = LiftDesign.StopTarget(h, v, accel, Bottom, Top);
        Write(now, h, v, stop, m_state.Speed, accel, dir, false);
        if (LogMore())
        {
            ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + " told to stop at " + LiftDesign.Format(h)
                                          + " going " + (dir > 0 ? "up" : "down") + " at "
                                          + Math.Abs(v).ToString("0.00", CultureInfo.InvariantCulture) + " m/s: it stops at "
                                          + LiftDesign.Format(stop) + ".");
        }
    }

    /// <summary>
    /// The owner applies a new top height. It notes the old bottom and whether the deck was rising
    /// before writing, because writing KeyTop and re-reading changes Top, Stages and Bottom.
    /// </summary>
    private void RPC_Top(long sender, float top)
    {
        if (!Valid || !m_nview.IsOwner())
        {
            return;
        }

        try
        {
            top = LiftDesign.ClampTop(top, ScissorLiftPlugin.Highest);
            ReadState();
            if (Fallen)
            {
                Say(sender, "The lift has fallen over.");
                return;
            }

            double now = LiftClock.Now;
            double heightNow;
            double heightNowVelocity;
            HeightAt(now, out heightNow, out heightNowVelocity);
            float height = (float)heightNow;
            float velocity = (float)heightNowVelocity;
            float down = Bottom;
            bool moving = MovingAt(now);
            bool goingUp = moving && Going(height, velocity) > 0;
            Zdo.Set(KeyTop, top);
            ReadState();
            float newTop = Top;
            float newDown = Bottom;
            // A rising deck is sent to the new top, so a lower top becomes the new target. A deck
            // above the new top comes down, and one below the new bottom goes up.
            if (goingUp || height > newTop + 0.02f)
            {
                StartMove(now, height, velocity, newTop, 0L);
            }
            else if (height < newDown - 0.02f)
            {
                StartMove(now, height, velocity, newDown, 0L);
            }
            else if (!moving && Math.Abs(height - down) < 0.02f && Math.Abs(newDown - down) > 0.005f)
            {
                StartMove(now, height, velocity, newDown, 0L);
            }
        }
        catch (Exception e)
        {
            ScissorLiftPlugin.Log.LogWarning("Setting a lift's top failed: " + e.Message);
        }
    }

    /// <summary>
    /// Runs on the game that the owner addressed with Say, and shows the text to the local player
    /// there.
    /// </summary>
    private void RPC_Say(long sender, string text)
    {
        Tell(Player.m_localPlayer, text);
    }

    /// <summary>
    /// Does nothing for a missing player or empty text; otherwise the text goes to the centre or
    /// the top left, depending on the setting.
    /// </summary>
    internal static void Tell(Player p, string text)
    {
        if (p == null || string.IsNullOrEmpty(text))
        {
            return;
        }

        p.Message(ScissorLiftPlugin.MiddleMessages ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
            text);
    }

    /// <summary>
    /// A sender of 0 marks a request the owner made itself, so there is nobody to tell.
    /// </summary>
    private void Say(long sender, string text)
    {
        if (sender == 0 || !Valid)
        {
            return;
        }

        m_nview.InvokeRPC(sender, RpcSay, text);
    }

    /// <summary>
    /// Runs on every game that sees a new move number. A blocked stop is told to players within 10
    /// m of the deck, and a real start plays the start effect.
    /// </summary>
    private void OnNewMove(State s)
    {
        if (Dedicated)
        {
            return;
        }

        Vector3 ground = m_deck != null ? m_deck.position : transform.position;
        if (s.Blocked != 0)
        {
            Player local = Player.m_localPlayer;
            if (local != null && Vector3.Distance(local.transform.position, ground) < 10f)
            {
                local.Message(MessageHud.MessageType.TopLeft, "The lift stops: something is in the way.");
            }

            return;
        }

        if (MovingAt(LiftClock.Now))
        {
            LiftLook.Play(LiftLook.StartEffect, ground, ScissorLiftPlugin.SoundVolume);
        }
    }

    private void OnStopped()
    {
        if (Dedicated)
        {
            return;
        }

        Vector3 ground = m_deck != null ? m_deck.position : transform.position;
        LiftLook.Play(LiftLook.StopEffect, ground, ScissorLiftPlugin.SoundVolume);
    }

    /// <summary>
    /// True on a server without a local player, where sounds, effects and drawing are skipped.
    /// </summary>
    private static bool Dedicated
    {
        get { return ZNet.instance != null && ZNet.instance.IsDedicated(); }
    }

    /// <summary>
    /// Layer masks are looked up once; a solid mask of 0 means they haven't been looked up yet.
    /// </summary>
    private static int s_charMask;
    private static int s_solidMask;
    private static int s_downMask;
    private static int s_itemMask;
    /// <summary>
    /// Result buffers shared by all lifts. Each query overwrites them, so results must be used
    /// before the next query. s_found holds at most 48 colliders.
    /// </summary>
    private static readonly Collider[] s_found = new Collider[48];
    private static readonly RaycastHit[] s_hits = new RaycastHit[64];
    /// <summary>
    /// The list Riders returns is the same shared list every time and is cleared by the next call,
    /// so MoveRoot copies it before running further queries.
    /// </summary>
    private static readonly List<Character> s_riders = new List<Character>();

    private static void Masks()
    {
        if (s_solidMask != 0)
        {
            return;
        }

        s_charMask = LayerMask.GetMask("character", "character_net", "character_noenv");
        s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        s_downMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "character",
            "character_net", "character_noenv");
        s_itemMask = LayerMask.GetMask("item");
    }

    /// <summary>
    /// Characters standing on the deck. A box 2.16 m square and 1 m plus twice the slack tall,
    /// centred 0.4 m above the deck, finds candidates. Each living character is added once if
    /// StandsOn accepts its feet. Characters owned by other games get the slack; owned ones get
    /// none.
    /// </summary>
    private List<Character> Riders(float height, float slack = 0f)
    {
        Masks();
        s_riders.Clear();
        Vector3 deck = transform.TransformPoint(new Vector3(0f, height, 0f));
        Vector3 half = new Vector3(1.08f, 0.5f + slack, 1.08f);
        int n = Physics.OverlapBoxNonAlloc(deck + transform.up * 0.4f, half, s_found, transform.rotation, s_charMask,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Collider c = s_found[i];
            if (c == null)
            {
                continue;
            }

            // A character's collider may sit on its rigidbody or lower in its hierarchy, so both
            // ways of finding it are tried.
            Character who = c.attachedRigidbody != null ? c.attachedRigidbody.GetComponent<Character>() : null;
            if (who == null)
            {
                who = c.GetComponentInParent<Character>();
            }

            if (who == null || s_riders.Contains(who) || who.IsDead())
            {
                continue;
            }

            if (!LiftDesign.StandsOn(transform.InverseTransformPoint(who.transform.position), height,
                 who.IsOwner() ? 0f : slack))
            {
                continue;
            }

            s_riders.Add(who);
        }

        return s_riders;
    }

    /// <summary>
    /// Slack that grows with deck speed: 0.1 m plus 0.3 s of travel, so at 1 m/s it is 0.4 m.
    /// </summary>
    private float RemoteSlack
    {
        get { return 0.1f + Math.Abs(m_moveVelocity) * 0.3f; }
    }

    /// <summary>
    /// Uses the drawn deck height and 0.2 m more slack than the obstacle checks use.
    /// </summary>
    internal bool HasRiders()
    {
        if (!Valid || m_deck == null)
        {
            return false;
        }

        return Riders(m_deck.localPosition.y, RemoteSlack + 0.2f).Count > 0;
    }

    private static readonly List<Character> s_carry = new List<Character>();
    private static int s_carryLogged;

    /// <summary>
    /// Sets the vertical speed of characters this game simulates so they stay on a moving deck.
    /// Characters that are attached, flying or have kinematic bodies are left alone. RideSpeed
    /// decides from the feet's height above the boards whether to change the speed and what to set
    /// it to.
    /// </summary>
    private void CarryRiders(float deckV, float height)
    {
        foreach (Character who in Riders(height))
        {
            if (!who.IsOwner() || who.IsAttached() || who.IsFlying())
            {
                continue;
            }

            Rigidbody body = who.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic)
            {
                continue;
            }

            Vector3 v = body.linearVelocity;
            float wanted;
            float above = transform.InverseTransformPoint(body.position).y - height;
            if (LiftDesign.RideSpeed(v.y, deckV, above, out wanted))
            {
                v.y = wanted;
                body.linearVelocity = v;
            }
        }
    }

    private static readonly Collider[] s_itemsFound = new Collider[32];

    /// <summary>
    /// Wakes sleeping loose items resting on the deck so physics moves them with it. This uses the
    /// shared s_found buffer.
    /// </summary>
    private void WakeItems(float height)
    {
        Masks();
        Vector3 deck = transform.TransformPoint(new Vector3(0f, height, 0f));
        Vector3 half = new Vector3(0.98f, 0.4f, 0.98f);
        int n = Physics.OverlapBoxNonAlloc(deck + transform.up * 0.3f, half, s_found, transform.rotation, s_itemMask,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Rigidbody body = s_found[i] != null ? s_found[i].attachedRigidbody : null;
            if (body != null && !body.isKinematic && body.IsSleeping())
            {
                body.WakeUp();
            }
        }
    }

    /// <summary>
    /// Free distance, up to dist, for the deck to move in a direction. Going up, it sweeps a box
    /// over the deck area that is tall enough for the riders' heads. Going down, it sweeps a thin
    /// slab under the deck that also hits characters.
    /// </summary>
    internal float Clearance(float height, int dir, float dist, out string what)
    {
        Masks();
        what = "";
        Quaternion rot = transform.rotation;
        Vector3 up = transform.up;
        Vector3 deck = transform.TransformPoint(new Vector3(0f, height, 0f));
        float near = dist;

        if (dir > 0)
        {
            List<Character> riders = Riders(height, RemoteSlack);
            float topSpace = 1.3f;
            foreach (Character who in riders)
            {
                // The headroom is at least 1.3 m. Owned riders use their collider top plus 0.1 m;
                // other riders, whose exact height isn't known here, count as 2 m. A rider whose
                // head is 1.8 m above the deck gives 1.9 m.
                topSpace = Math.Max(topSpace, who.IsOwner() ? RiderTop(who) - deck.y + 0.1f : 2f);
            }

            Vector3 half = new Vector3(0.95f, topSpace * 0.5f, 0.95f);
            near = Cast(deck + up * (0.02f + topSpace * 0.5f), half, rot, up, near, s_solidMask, ref what);
            foreach (Character who in riders)
            {
                Bounds b = RiderBounds(who);
                Vector3 at = transform.InverseTransformPoint(b.center);
                // Riders fully inside the 0.95 m half-width are covered by the main box. Those
                // leaning out over the edge get a thin box swept up from just above their head.
                if (Math.Abs(at.x) + b.extents.x <= 0.95f
                    && Math.Abs(at.z) + b.extents.z <= 0.95f)
                {
                    continue;
                }

                Vector3 h = new Vector3(Math.Max(0.05f, b.extents.x - 0.03f), 0.05f, Math.Max(0.05f, b.extents.z - 0.03f));
                near = Cast(new Vector3(b.center.x, b.max.y + 0.06f, b.center.z), h, Quaternion.identity, Vector3.up, near,
                    s_solidMask, ref what);
            }
        }
        else
        {
            Vector3 half = new Vector3(0.95f, 0.03f, 0.95f);
            near = Cast(deck - up * 0.13f, half, rot, -up, near, s_downMask, ref what);
        }

        return Math.Max(0f, near);
    }

    /// <summary>
    /// Box sweep that returns the nearest hit that counts and names it. Colliders are skipped if
    /// they belong to the lift or its ramps, or are moving non-character bodies. Characters are
    /// also skipped when sweeping upward, since riders move up with the deck.
    /// </summary>
    private float Cast(Vector3 center, Vector3 half, Quaternion rot, Vector3 dir, float dist, int mask, ref string what)
    {
        int n = Physics.BoxCastNonAlloc(center, half, dir, s_hits, rot, dist, mask, QueryTriggerInteraction.Ignore);
        float near = dist;
        for (int i = 0; i < n; i++)
        {
            RaycastHit hit = s_hits[i];
            Collider c = hit.collider;
            if (c == null || Own(c))
            {
                continue;
            }

            Rigidbody body = c.attachedRigidbody;
            Character who = c.GetComponentInParent<Character>();
            if (who == null && body != null && !body.isKinematic)
            {
                continue;
            }

            if (who != null && dir.y > 0f)
            {
                continue;
            }

            if (hit.distance >= near)
            {
                continue;
            }

            near = hit.distance;
            what = who != null ? who.GetHoverName() : Utils.GetPrefabName(c.transform.root.gameObject);
        }

        return near;
    }

    /// <summary>
    /// True for the lift's own colliders and for its ramp boxes, which are not its children.
    /// </summary>
    private bool Own(Collider c)
    {
        return c.transform.IsChildOf(transform)
               || (m_ramps != null && c.transform.IsChildOf(m_ramps.transform));
    }

    /// <summary>
    /// Uses the capsule bounds when there is one; otherwise a 0.8 × 1.8 × 0.8 m box standing on the
    /// feet.
    /// </summary>
    private static Bounds RiderBounds(Character c)
    {
        CapsuleCollider cap = c.GetComponent<CapsuleCollider>();
        return cap != null
            ? cap.bounds
            : new Bounds(c.transform.position + Vector3.up * 0.9f, new Vector3(0.8f, 1.8f, 0.8f));
    }

    private static float RiderTop(Character c)
    {
        return RiderBounds(c).max.y;
    }

    private string Where()
    {
        return "(" + transform.position.x.ToString("0", CultureInfo.InvariantCulture) + ", "
               + transform.position.z.ToString("0", CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>
    /// float.MaxValue means no drawing report is due.
    /// </summary>
    private float m_reportAt = float.MaxValue;
    private float m_nextCheck;

    /// <summary>
    /// Drawing on every game with a screen. It rebuilds the arms when the drawn height moves more
    /// than 0.8 mm or the stage count changes, then animates the levers, stick, wheels, sounds and
    /// warnings from the motion worked out in FixedUpdate.
    /// </summary>
    private void LateUpdate()
    {
        if (!Valid || !m_setUp || m_deck == null || Dedicated)
        {
            return;
        }

        try
        {
            float height = m_deck.localPosition.y;
            int stages = LiftDesign.DrawStages(Stages, height);
            if (stages != m_builtStages || float.IsNaN(m_builtHeight) || Math.Abs(height - m_builtHeight) > 0.0008f)
            {
                BuildArms(height, stages);
            }

            if (s_reports < 2 && Time.time >= m_reportAt)
            {
                Report(height);
            }

            if (Time.time >= m_nextCheck)
            {
                CheckArms(height);
            }

            Ramps(height);
            float v = m_moveVelocity;
            // A deck rising faster than 0.02 m/s pulls the lever to -26°, a falling one pushes it
            // to 26°, and a still one lets it return to 0. It turns at up to 160° per second, and
            // the ground lever mirrors it.
            float wanted = v > 0.02f ? -26f : v < -0.02f ? 26f : 0f;
            m_leverAngle = Mathf.MoveTowards(m_leverAngle, wanted, 160f * Time.deltaTime);
            if (m_lever != null)
            {
                m_lever.localRotation = Quaternion.Euler(m_leverAngle, 0f, 0f);
            }

            if (m_groundLever != null)
            {
                m_groundLever.localRotation = Quaternion.Euler(-m_leverAngle, 0f, 0f);
            }

            float topSpeed = Math.Max(0.05f, ScissorLiftPlugin.DriveSpeed);
            float fore = Fallen ? 0f : Vector3.Dot(m_rootVel, transform.forward);
            float steerNow = Wheels();
            // The stick tilts up to 22° forward or back with speed relative to the drive speed,
            // and sideways with steering relative to the maximum steer, turning at up to 90° per
            // second.
            Quaternion wantedTilt = Quaternion.Euler(22f * Mathf.Clamp(fore / topSpeed, -1f, 1f), 0f,
                -22f * Mathf.Clamp(steerNow / LiftDesign.MaxSteer, -1f, 1f));
            m_stickTilt = Quaternion.RotateTowards(m_stickTilt, wantedTilt, 90f * Time.deltaTime);
            if (m_stick != null)
            {
                m_stick.localRotation = m_stickTilt;
            }

            UpdateSound(Fallen ? 0f : Math.Max(Math.Abs(v), new Vector2(m_rootVel.x, m_rootVel.z).magnitude));
            UpdateBeep(v);
            WarnLean(height);
            LocalDeckKeys();
            DriveStats.Tick();
            FuelStats.Tick();
        }
        catch (Exception e)
        {
            if (s_failLogged++ < 3)
            {
                ScissorLiftPlugin.Log.LogWarning("Drawing a lift failed: " + e);
            }
        }
    }

    /// <summary>
    /// Turns the front wheels toward the steer angle and spins all four by the distance the root
    /// moved forward. The owner uses its own steer value, other games the synced one, and a fallen
    /// lift keeps its last angle.
    /// </summary>
    private float Wheels()
    {
        float target = Fallen ? m_shownSteer : m_nview.IsOwner() ? m_steer : Zdo.GetFloat(KeySteer, 0f);
        m_shownSteer = Mathf.MoveTowards(m_shownSteer, target, 150f * Time.deltaTime);
        Vector3 moved = transform.position - m_lastWheelPos;
        m_lastWheelPos = transform.position;
        if (!Fallen && moved.sqrMagnitude < 1f)
        {
            // Rolling distance over a 0.1 m radius, in degrees: 0.05 m forward turns 0.5 rad,
            // about 28.6°. Jumps of 1 m or more, such as teleports, don't spin the wheels.
            m_spin = (m_spin + Vector3.Dot(moved, transform.forward) / 0.1f * Mathf.Rad2Deg) % 360f;
        }

        for (int i = 0; i < 4; i++)
        {
            if (LiftDesign.FrontWheel(i) && m_wheelTurn[i] != null)
            {
                m_wheelTurn[i].localRotation = Quaternion.Euler(0f, m_shownSteer, 0f);
            }

            if (m_wheelSpin[i] != null)
            {
                m_wheelSpin[i].localRotation = Quaternion.Euler(m_spin, 0f, 0f);
            }
        }

        return m_shownSteer;
    }

    /// <summary>
    /// Checked four times a second. A warning appears when the tip ratio is rising between 0.8 and
    /// just under 1 and the local player is within 15 m, after which checks pause for 3 s. Example:
    /// 0.85 after 0.84 is rising and warns.
    /// </summary>
    private void WarnLean(float h)
    {
        if (Time.time < m_nextLeanCheck)
        {
            return;
        }

        m_nextLeanCheck = Time.time + 0.25f;
        if (Fallen || !ScissorLiftPlugin.TippingOn)
        {
            m_lastLean = float.NaN;
            return;
        }

        int side;
        float ratio = LiftDesign.TipRatio(transform.InverseTransformDirection(Vector3.down), h, out side);
        bool rising = !float.IsNaN(m_lastLean) && ratio > m_lastLean + 0.005f;
        m_lastLean = ratio;
        if (!rising || ratio < 0.8f || ratio >= 1f)
        {
            return;
        }

        Player local = Player.m_localPlayer;
        if (local == null || Vector3.Distance(local.transform.position, transform.position) > 15f)
        {
            return;
        }

        local.Message(MessageHud.MessageType.TopLeft, "The lift is leaning dangerously!");
        m_nextLeanCheck = Time.time + 3f;
        if (s_leanLogs++ < 4)
        {
            ScissorLiftPlugin.Log.LogInfo("Lift at " + Where() + " leans "
                                          + Vector3.Angle(transform.up, Vector3.up).ToString("0.0", CultureInfo.InvariantCulture)
                                          + " degrees to its " + LiftDesign.TipSideNames[side] + " with its deck at "
                                          + LiftDesign.Format(h) + ": " + (ratio * 100f).ToString("0", CultureInfo.InvariantCulture)
                                          + "% of the way to falling over.");
        }
    }

    /// <summary>
    /// Rebuilds the arm and ram meshes for a height and stage count into meshes owned by this lift
    /// and marked dynamic for frequent updates. OnDestroy frees them. The rams are drawn only when
    /// both ram filters exist.
    /// </summary>
    private void BuildArms(float height, int stages)
    {
        if (m_armsFilter == null)
        {
            return;
        }

        if (m_armsMesh == null)
        {
            m_armsMesh = new Mesh();
            m_armsMesh.MarkDynamic();
        }

        m_armsShape.Clear();
        LiftDesign.BuildArms(m_armsShape, height, stages);
        LiftLook.ToMesh(m_armsShape, "sylero_scissorlift_arms", m_armsMesh);
        m_armsFilter.sharedMesh = m_armsMesh;

        if (m_ramsBronzeFilter != null && m_ramsSteelFilter != null)
        {
            if (m_ramsBronzeMesh == null)
            {
                m_ramsBronzeMesh = new Mesh();
                m_ramsBronzeMesh.MarkDynamic();
            }

            if (m_ramsSteelMesh == null)
            {
                m_ramsSteelMesh = new Mesh();
                m_ramsSteelMesh.MarkDynamic();
            }

            m_bronzeShape.Clear();
            m_steelShape.Clear();
            LiftDesign.BuildRams(m_bronzeShape, m_steelShape, height, stages);
            LiftLook.ToMesh(m_bronzeShape, "sylero_scissorlift_rams_bronze", m_ramsBronzeMesh);
            LiftLook.ToMesh(m_steelShape, "sylero_scissorlift_rams_steel", m_ramsSteelMesh);
            m_ramsBronzeFilter.sharedMesh = m_ramsBronzeMesh;
            m_ramsSteelFilter.sharedMesh = m_ramsSteelMesh;
        }

        // Logs, at most three times across all lifts, when the drawn stage count changes and
        // differs from the lift's own count.
        if (stages != m_builtStages && m_builtStages > 0 && stages != Stages)
        {
            if (s_stageLogs++ < 3)
            {
                ScissorLiftPlugin.Log.LogInfo("Lift at " + Where() + " drawn with " + stages + " stages (its own "
                                              + Stages + ") while its deck is at " + LiftDesign.Format(height)
                                              + ", above what its own stages reach ("
                                              + LiftDesign.Format(LiftDesign.Highest(Stages)) + ").");
            }
        }

        m_builtHeight = height;
        m_builtStages = stages;
    }

    /// <summary>
    /// -2 means not looked up yet, -1 means use the lift's own layer, and any other value is the
    /// blocker layer.
    /// </summary>
    private static int s_rampLayer = -2;

    private GameObject m_ramps;
    private bool m_rampsOn;
    private readonly List<BoxCollider> m_rampBoxes = new List<BoxCollider>();
    private float m_rampsFor = float.NaN;
    private static int s_rampLogs;

    /// <summary>
    /// Invisible ramps onto the folded deck. They exist only while ramps are on, the lift stands,
    /// the deck is within 3 cm of the bottom, nobody drives, the root is still and the local player
    /// isn't building. They are created lazily and their colliders are toggled only when that state
    /// changes.
    /// </summary>
    private void Ramps(float h)
    {
        Player local = Player.m_localPlayer;
        float bottom = Bottom;
        bool walkable = ScissorLiftPlugin.RampsOn && !Fallen && h <= bottom + 0.03f
                        && (local == null || !local.InPlaceMode()) && Driver == 0L && m_rootVel.sqrMagnitude < 0.0001f;
        if (walkable && m_ramps == null)
        {
            MakeRamps();
        }

        if (m_ramps == null)
        {
            return;
        }

        SyncRamps();
        // The test is written as !(≤) so that a NaN m_rampsFor, meaning never placed, also places
        // them.
        if (walkable && !(Math.Abs(m_rampsFor - bottom) <= 0.001f))
        {
            PlaceRamps(bottom);
        }

        if (walkable == m_rampsOn)
        {
            return;
        }

        m_rampsOn = walkable;
        foreach (BoxCollider c in m_rampBoxes)
        {
            if (c != null)
            {
                c.enabled = walkable;
            }
        }
    }

    /// <summary>
    /// The ramps have no parent, so they are moved to the root's pose whenever it differs.
    /// </summary>
    private void SyncRamps()
    {
        if (m_ramps == null)
        {
            return;
        }

        Transform t = m_ramps.transform;
        if (t.position != transform.position || t.rotation != transform.rotation)
        {
            t.SetPositionAndRotation(transform.position, transform.rotation);
        }
    }

    /// <summary>
    /// The blocker layer is used only if it exists and collides with characters, so that players
    /// can still walk on the ramps. The choice is made once for all lifts.
    /// </summary>
    private int RampLayer()
    {
        if (s_rampLayer == -2)
        {
            int blocker = LayerMask.NameToLayer("blocker");
            int character = LayerMask.NameToLayer("character");
            if (blocker >= 0 && character >= 0 && !Physics.GetIgnoreLayerCollision(blocker, character))
            {
                s_rampLayer = blocker;
                ScissorLiftPlugin.Log.LogInfo("Lift ramps are on the game's blocker layer (" + blocker
                                              + "): walked on, but not looked at or hit.");
            }
            else
            {
                s_rampLayer = -1;
                ScissorLiftPlugin.Log.LogWarning("The game's blocker layer (" + blocker
                                                 + ") doesn't stop players (character layer " + character
                                                 + "), so lift ramps are on the lift's own layer and can catch the crosshair.");
            }
        }

        return s_rampLayer < 0 ? gameObject.layer : s_rampLayer;
    }

    /// <summary>
    /// A kinematic body with one disabled box per ramp side. m_rampsOn starts false, so the next
    /// walkable check turns the boxes on.
    /// </summary>
    private void MakeRamps()
    {
        int layer = RampLayer();
        m_ramps = new GameObject("sylero_sl_ramps");
        m_ramps.layer = layer;
        m_ramps.transform.SetPositionAndRotation(transform.position, transform.rotation);
        Rigidbody body = m_ramps.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        foreach (Vector3 side in LiftDesign.RampSides)
        {
            GameObject g = new GameObject("sylero_sl_ramp");
            g.layer = layer;
            g.transform.SetParent(m_ramps.transform, false);
            BoxCollider box = g.AddComponent<BoxCollider>();
            box.enabled = false;
            m_rampBoxes.Add(box);
        }

        m_rampsOn = false;
    }

    /// <summary>
    /// Each box is 1.8 m wide and 0.1 m thick, as long as its slope from the ground edge to the
    /// deck edge, and faces along the slope with its up axis normal to it.
    /// </summary>
    private void PlaceRamps(float top)
    {
        m_rampsFor = top;
        float length = 0f;
        for (int i = 0; i < m_rampBoxes.Count && i < LiftDesign.RampSides.Length; i++)
        {
            Vector3 bottomEdge;
            Vector3 topEdge;
            Vector3 along;
            Vector3 up;
            Vector3 centre;
            LiftDesign.Ramp(LiftDesign.RampSides[i], top, out bottomEdge, out topEdge, out along, out up, out centre);
            length = (topEdge - bottomEdge).magnitude;
            Transform t = m_rampBoxes[i].transform;
            t.localPosition = centre;
            t.localRotation = Quaternion.LookRotation(along, up);
            m_rampBoxes[i].size = new Vector3(1.8f, 0.1f, length);
            m_rampBoxes[i].center = Vector3.zero;
        }

        if (s_rampLogs++ < 2)
        {
            ScissorLiftPlugin.Log.LogInfo("Lift at " + Where() + ": " + m_rampBoxes.Count + " invisible ramps onto its folded deck ("
                                          + LiftDesign.Format(top) + " up, "
                                          + length.ToString("0.00", CultureInfo.InvariantCulture) + " m long, "
                                          + LiftDesign.RampDeg.ToString("0") + " degrees); gone while the deck is up or you build.");
        }
    }

    private static int s_reports;
    private static int s_stageLogs;

    /// <summary>
    /// Once a second, compares the arms as built against the deck. It checks the top pin 0.125 m
    /// below the deck, the deck and body offsets sideways and up, and the arm renderer's top
    /// against the deck underside. Mismatches are logged up to LogLimit times across all lifts, and
    /// decks above 4 m up to twice.
    /// </summary>
    private void CheckArms(float h)
    {
        m_nextCheck = Time.time + 1f;
        if (m_armsFilter == null || m_deck == null)
        {
            return;
        }

        LiftDesign.Pose pose = LiftDesign.PoseAt(m_builtHeight, m_builtStages);
        float topPin = pose.TopPinY;
        float want = h - 0.125f;
        Vector3 deckPose = m_deck.localPosition;
        Vector3 body = m_body != null ? transform.InverseTransformPoint(m_body.position) : deckPose;
        double nowHeight;
        double nowVelocity;
        HeightAt(LiftClock.Now, out nowHeight, out nowVelocity);
        Renderer r = m_armsFilter.GetComponent<Renderer>();
        float armsTop = r != null ? r.bounds.max.y : float.NaN;
        float deckUnder = m_deck.position.y - 0.09f;
        bool mismatched = Math.Abs(topPin - want) > 0.05f || Math.Abs(deckPose.x) > 0.1f || Math.Abs(deckPose.z) > 0.1f
                          || Math.Abs(body.y - deckPose.y) > 0.15f
                          || Math.Abs(body.x) > 0.15f || Math.Abs(body.z) > 0.15f
                          || (!float.IsNaN(armsTop) && armsTop < deckUnder - 0.1f);
        bool reportHigh = h > 4f && s_highLogs < 2;
        if (!mismatched && !reportHigh)
        {
            return;
        }

        if (mismatched && s_mismatches >= LogLimit)
        {
            return;
        }

        if (mismatched)
        {
            s_mismatches++;
        }
        else
        {
            s_highLogs++;
        }

        string text = "Lift at " + Where() + (mismatched ? ": THE ARMS DON'T MEET THE DECK. " : " above 4 m: ")
                      + "deck " + deckPose.y.ToString("0.00", CultureInfo.InvariantCulture) + " m (sideways "
                      + deckPose.x.ToString("0.00", CultureInfo.InvariantCulture) + "/" + deckPose.z.ToString("0.00", CultureInfo.InvariantCulture)
                      + "), its body " + body.y.ToString("0.00", CultureInfo.InvariantCulture) + " m ("
                      + body.x.ToString("0.00", CultureInfo.InvariantCulture) + "/" + body.z.ToString("0.00", CultureInfo.InvariantCulture)
                      + "), its motion says " + nowHeight.ToString("0.00", CultureInfo.InvariantCulture)
                      + " m; arms built for " + m_builtHeight.ToString("0.00", CultureInfo.InvariantCulture) + " m with "
                      + m_builtStages + " stages reach " + topPin.ToString("0.00", CultureInfo.InvariantCulture)
                      + " (want " + want.ToString("0.00", CultureInfo.InvariantCulture) + "); in the world arms top "
                      + armsTop.ToString("0.00", CultureInfo.InvariantCulture) + ", deck underside " + deckUnder.ToString("0.00", CultureInfo.InvariantCulture)
                      + "; top " + LiftDesign.Format(Top) + " (" + Stages + " stages), highest allowed "
                      + LiftDesign.Format(ScissorLiftPlugin.Highest) + ", " + (m_nview.IsOwner() ? "run by this game" : "run by another game")
                      + ", turned " + transform.eulerAngles.ToString("0") + ", scale "
                      + transform.lossyScale.ToString("0.###") + ".";
        if (mismatched)
        {
            ScissorLiftPlugin.Log.LogWarning(text);
        }
        else
        {
            ScissorLiftPlugin.Log.LogInfo(text);
        }
    }

    private static int s_highLogs;

    /// <summary>
    /// At most two drawing reports across all lifts. The second waits, checking every second, until
    /// a deck is more than 0.5 m off its bottom.
    /// </summary>
    private void Report(float height)
    {
        bool raised = Math.Abs(height - Bottom) > 0.5f;
        if (s_reports == 1 && !raised)
        {
            m_reportAt = Time.time + 1f;
            return;
        }

        s_reports++;
        m_reportAt = s_reports < 2 ? Time.time + 1f : float.MaxValue;
        bool bad;
        string result = LiftLook.Report(transform, Top, out bad);
        string text = "Lift at " + Where() + " drawn at " + height.ToString("0.00", CultureInfo.InvariantCulture)
                      + " m (" + m_builtStages + " stages): " + result;
        if (bad)
        {
            ScissorLiftPlugin.Log.LogWarning(text);
        }
        else
        {
            ScissorLiftPlugin.Log.LogInfo(text);
        }
    }

    private static int s_mismatches;

    /// <summary>
    /// Creaking loop that follows deck or rolling speed. The source is made on the deck the first
    /// time sound is on and something moves, copying the mixer and rolloff of the game's loop
    /// source. Its volume eases at 1.5 per second toward a target that is full at two thirds of the
    /// lift speed.
    /// </summary>
    private void UpdateSound(float speed)
    {
        float volume = ScissorLiftPlugin.SoundVolume;
        if (m_loop == null)
        {
            if (volume <= 0.001f || speed < 0.01f)
            {
                return;
            }

            AudioSource source = LiftLook.LoopSource;
            AudioClip clip = LiftLook.LoopClip(source);
            if (clip == null)
            {
                return;
            }

            GameObject go = new GameObject("sylero_sl_creak");
            go.transform.SetParent(m_deck, false);
            go.transform.localPosition = new Vector3(0f, -0.3f, 0f);
            m_loop = go.AddComponent<AudioSource>();
            m_loop.clip = clip;
            m_loop.outputAudioMixerGroup = source.outputAudioMixerGroup;
            m_loop.spatialBlend = 1f;
            m_loop.rolloffMode = source.rolloffMode;
            if (source.rolloffMode == AudioRolloffMode.Custom)
            {
                m_loop.SetCustomCurve(AudioSourceCurveType.CustomRolloff, source.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }

            m_loop.minDistance = source.minDistance;
            m_loop.maxDistance = source.maxDistance;
            m_loop.dopplerLevel = 0f;
            m_loop.loop = true;
            m_loop.playOnAwake = false;
            m_loop.volume = 0f;
            ZSFX z = source.GetComponent<ZSFX>();
            // Base volume is the game source's ZSFX maximum when set, otherwise its own volume,
            // clamped to 0.3 to 1.
            m_baseVolume = Mathf.Clamp(z != null && z.m_maxVol > 0f ? z.m_maxVol : source.volume, 0.3f, 1f);
        }

        float topSpeed = Math.Max(0.1f, ScissorLiftPlugin.LiftSpeed);
        // Example: speed 0.5 with a top speed of 1 gives clamp01(0.75), so 75% of the full volume.
        // Pitch goes from 0.8 when still to 1.0 at top speed.
        float wanted = volume * m_baseVolume * Mathf.Clamp01(speed / topSpeed * 1.5f);
        m_loopVolume = Mathf.MoveTowards(m_loopVolume, wanted, Time.deltaTime * 1.5f);
        if (m_loopVolume > 0.002f)
        {
            if (!m_loop.isPlaying)
            {
                m_loop.Play();
            }

            m_loop.volume = m_loopVolume;
            m_loop.pitch = 0.8f + 0.2f * Mathf.Clamp01(speed / topSpeed);
        }
        else if (m_loop.isPlaying)
        {
            m_loop.Stop();
        }
    }

    private static readonly RaycastHit[] s_beepHits = new RaycastHit[16];
    private AudioSource m_beep;
    private float m_nextBeep;
    private float m_nextWheelCheck;
    private bool m_wheelOff;
    private int m_beepMode;
    private static int s_beepLogs;

    /// <summary>
    /// Warning beeps: mode 0 is silent, mode 1 beeps every second and mode 2 beeps every 0.35 s
    /// with the fast clip. LiftDesign.BeepMode picks the mode from the settings, the ground speed,
    /// whether the lift counts as rolling and whether a wheel is off the ground. The wheel check
    /// runs five times a second.
    /// </summary>
    private void UpdateBeep(float v)
    {
        float volume = ScissorLiftPlugin.BeepVolumeValue;
        bool beepWhileDriving = ScissorLiftPlugin.BeepWhileDriving;
        bool wheelCheck = ScissorLiftPlugin.BeepWheelOff;
        if (Fallen || volume <= 0.001f || (!beepWhileDriving && !wheelCheck))
        {
            SetBeepMode(0, 0f);
            return;
        }

        float groundSpeed = new Vector2(m_rootVel.x, m_rootVel.z).magnitude;
        // Any deck motion or a held drive stick also counts as rolling, so the wheel check runs
        // while the deck moves.
        bool rolling = groundSpeed > 0.03f || Math.Abs(v) > 0.02f || Driver != 0L;
        if (!rolling || !wheelCheck)
        {
            m_wheelOff = false;
        }
        else if (Time.time >= m_nextWheelCheck)
        {
            m_nextWheelCheck = Time.time + 0.2f;
            m_wheelOff = WheelOff(out m_wheelOffText);
        }

        int mode = LiftDesign.BeepMode(beepWhileDriving, wheelCheck, groundSpeed, rolling, m_wheelOff);
        SetBeepMode(mode, groundSpeed);
        if (mode == 0 || Time.time < m_nextBeep)
        {
            return;
        }

        bool fast = mode == 2;
        m_nextBeep = Time.time + (fast ? 0.35f : 1f);
        // The source is made on first use, like the creak source, but its range is at least 30 m,
        // or a linear 3 to 35 m without a game source.
        if (m_beep == null)
        {
            GameObject go = new GameObject("sylero_sl_beep");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 0.4f, 0f);
            m_beep = go.AddComponent<AudioSource>();
            AudioSource source = LiftLook.LoopSource;
            if (source != null)
            {
                m_beep.outputAudioMixerGroup = source.outputAudioMixerGroup;
                m_beep.rolloffMode = source.rolloffMode;
                if (source.rolloffMode == AudioRolloffMode.Custom)
                {
                    m_beep.SetCustomCurve(AudioSourceCurveType.CustomRolloff, source.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                }

                m_beep.minDistance = source.minDistance;
                m_beep.maxDistance = Math.Max(source.maxDistance, 30f);
            }
            else
            {
                m_beep.rolloffMode = AudioRolloffMode.Linear;
                m_beep.minDistance = 3f;
                m_beep.maxDistance = 35f;
            }

            m_beep.spatialBlend = 1f;
            m_beep.dopplerLevel = 0f;
            m_beep.playOnAwake = false;
            m_beep.loop = false;
        }

        m_beep.PlayOneShot(LiftLook.BeepClip(fast), volume);
    }

    /// <summary>
    /// Changes the mode and logs it, up to 12 times across all lifts. Moving to a higher mode
    /// clears the beep timer so the new beep sounds at once.
    /// </summary>
    private void SetBeepMode(int mode, float groundSpeed)
    {
        if (mode == m_beepMode)
        {
            return;
        }

        int was = m_beepMode;
        m_beepMode = mode;
        if (mode > was)
        {
            m_nextBeep = 0f;
        }

        if (s_beepLogs >= 12)
        {
            return;
        }

        s_beepLogs++;
        string what = mode == 2 ? "beeps fast: " + m_wheelOffText
            : mode == 1 ? "beeps: driving at " + groundSpeed.ToString("0.00", CultureInfo.InvariantCulture) + " m/s"
            : "stops beeping";
        ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + " " + what + ".");
    }

    private string m_wheelOffText = "";

    /// <summary>
    /// For each wheel, casts down from 0.6 m above each feel point over 1.6 m, so ground is found
    /// down to 1 m below the contact point. Colliders are ignored if they belong to the lift or are
    /// loose bodies or characters. A wheel is off when the nearest ground is 0.1 m or more below it
    /// or nothing was hit.
    /// </summary>
    private bool WheelOff(out string text)
    {
        text = "";
        DriveMasks();
        bool off = false;
        System.Text.StringBuilder detail = new System.Text.StringBuilder();
        for (int w = 0; w < 4; w++)
        {
            Vector3 contact = transform.TransformPoint(LiftDesign.WheelAt(w));
            float gap = float.PositiveInfinity;
            foreach (Vector3 feel in LiftDesign.WheelFeel)
            {
                Vector3 start = transform.TransformPoint(LiftDesign.WheelAt(w) + feel) + Vector3.up * 0.6f;
                int n = Physics.RaycastNonAlloc(start, Vector3.down, s_beepHits, 1.6f, s_groundMask,
                    QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider c = s_beepHits[i].collider;
                    if (c == null || Own(c))
                    {
                        continue;
                    }

                    if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic)
                    {
                        continue;
                    }

                    if (c.GetComponentInParent<Character>() != null)
                    {
                        continue;
                    }

                    gap = Math.Min(gap, Math.Max(0f, contact.y - s_beepHits[i].point.y));
                }
            }

            if (gap >= 0.1f)
            {
                off = true;
                detail.Append(detail.Length > 0 ? ", " : "").Append("the " + WheelNames[w] + " wheel "
                    + (float.IsInfinity(gap) ? "over nothing" : gap.ToString("0.00", CultureInfo.InvariantCulture) + " m off the ground"));
            }
        }

        text = detail.ToString();
        return off;
    }

    public string GetHoverName()
    {
        return "Scissor lift";
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    /// <summary>
    /// Builds the hover text for the part under the crosshair, after reading the state again. A
    /// fallen lift offers standing up only once it lies still. The drive stick counts as the lever
    /// when driving is off, and the pump shows the station text when station filling is on.
    /// </summary>
    public string GetHoverText()
    {
        if (!Valid)
        {
            return "";
        }

        ReadState();
        bool access = PrivateArea.CheckAccess(transform.position, 0f, false, false);
        if (Fallen)
        {
            string fallen = "Scissor lift\nFallen over";
            if (!access)
            {
                return Localize(fallen + "\n$piece_noaccess");
            }

            if (m_fall.State == 1 && !FallMoving(LiftClock.Now))
            {
                fallen += "\n[<color=yellow><b>$KEY_Use</b></color>] Stand it up";
            }

            return Localize(fallen);
        }
        double now = LiftClock.Now;
        double nowHeight;
        double nowVelocity;
        HeightAt(now, out nowHeight, out nowVelocity);
        float height = (float)nowHeight;
        float top = Top;
        float down = Bottom;
        bool moving = MovingAt(now);
        int dir = Going(height, (float)nowVelocity);
        Part part = LookedAt();
        if (part == Part.Drive && !ScissorLiftPlugin.DriveAllowed)
        {
            part = Part.Lever;
        }

        if (part == Part.Pump && ScissorLiftPlugin.NeedsFuel && ScissorLiftPlugin.StationFillOn)
        {
            return Localize(StationHoverText(top, access));
        }

        if (part == Part.Pump)
        {
            string pump = "Lift pump";
            if (ScissorLiftPlugin.NeedsFuel)
            {
                pump = pump + "\n" + FuelLine();
            }

            pump = pump + "\nTop height " + LiftDesign.Format(top);
            if (!access)
            {
                return Localize(pump + "\n$piece_noaccess");
            }

            if (ScissorLiftPlugin.NeedsFuel)
            {
                Player p = Player.m_localPlayer;
                int carried = p != null ? p.GetInventory().CountItems(ScissorLiftPlugin.FuelSharedName) : 0;
                pump = pump + "\n[<color=yellow><b>$KEY_Use</b></color>] Put in " + ScissorLiftPlugin.FuelName + " ("
                       + LiftDesign.HaveText(carried, ChestFuelNear()) + ")";
                pump += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Set the top height";
            }
            else
            {
                pump += "\n[<color=yellow><b>$KEY_Use</b></color>] Set the top height";
            }

            return Localize(pump);
        }

        if (part == Part.Drive)
        {
            string drive = "Drive stick";
            long d = Driver;
            Player me = Player.m_localPlayer;
            // Names the current driver only when it is someone other than the local player.
            if (d != 0L && (me == null || d != me.GetPlayerID()))
            {
                Player who = Player.GetPlayer(d);
                if (who != null)
                {
                    drive = drive + "\n" + who.GetPlayerName() + " is driving";
                }
            }

            if (ScissorLiftPlugin.NeedsFuel)
            {
                drive = drive + "\n" + FuelLine();
            }

            if (!access)
            {
                return Localize(drive + "\n$piece_noaccess");
            }

            drive = drive + "\n[<color=yellow><b>$KEY_Use</b></color>] Drive (" + ScissorLiftPlugin.DriveKeysText() + ")";
            if (moving)
            {
                drive += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Stop the deck";
            }
            else if (height > down + 0.02f)
            {
                drive += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Go down";
            }

            return Localize(drive);
        }

        string text = part == Part.Lever ? "Lift lever" : "Scissor lift";
        if (moving)
        {
            text = text + "\n" + (dir > 0
                       ? "Going up: " + LiftDesign.Format(height) + " of " + LiftDesign.Format(m_state.To)
                       : "Going down: " + LiftDesign.Format(height));
        }
        else if (m_state.Blocked != 0)
        {
            text = text + "\nStopped at " + LiftDesign.Format(height) + ": something is in the way";
        }
        else
        {
            text = text + "\nDeck at " + LiftDesign.Format(height) + ", top " + LiftDesign.Format(top);
        }

        if (ScissorLiftPlugin.NeedsFuel)
        {
            text = text + "\n" + FuelLine();
        }

        if (!access)
        {
            return Localize(text + "\n$piece_noaccess");
        }

        if (moving)
        {
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] Stop";
        }
        else
        {
            if (height < top - 0.02f)
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] Go up";
            }

            if (height > down + 0.02f)
            {
                text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Go down";
            }
        }

        return Localize(text);
    }

    /// <summary>
    /// Fuel shown with one decimal only for fractional amounts under 9.95 that are more than 0.05
    /// from a whole number: 2.3 shows as 2.3, 2.02 as 2, and 12.4 as 12.
    /// </summary>
    private string FuelLine()
    {
        float fuel = FuelNow;
        float metres = LiftDesign.MetresOn(fuel, ScissorLiftPlugin.MetresPerFuel);
        string format = fuel > 0f && fuel < 9.95f && Math.Abs(fuel - Math.Round(fuel)) > 0.05f ? "0.0" : "0";
        return ScissorLiftPlugin.FuelName + ": " + fuel.ToString(format, CultureInfo.InvariantCulture) + " of " + ScissorLiftPlugin.FuelTank
               + (fuel > 0f ? ", for about " + LiftDesign.Format(metres) : ", empty");
    }

    /// <summary>
    /// Casts the camera's forward ray at each enabled, active part collider within 50 m; the
    /// closest hit's part wins. Without a camera, with no hit or on any error, the answer is the
    /// lift body.
    /// </summary>
    internal Part LookedAt()
    {
        try
        {
            if (GameCamera.instance == null)
            {
                return Part.Lift;
            }

            Transform cam = GameCamera.instance.transform;
            Ray ray = new Ray(cam.position, cam.forward);
            const float Reach = 50f;
            float best = Reach;
            Part what = Part.Lift;
            foreach (KeyValuePair<Collider, Part> kv in m_parts)
            {
                Collider c = kv.Key;
                RaycastHit hit;
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (c.Raycast(ray, out hit, best))
                {
                    best = hit.distance;
                    what = kv.Value;
                }
            }

            return what;
        }
        catch (Exception)
        {
            return Part.Lift;
        }
    }

    /// <summary>
    /// Fills $ tokens such as $KEY_Use when the game's localization is loaded, and returns the text
    /// unchanged otherwise.
    /// </summary>
    internal static string Localize(string text)
    {
        try
        {
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }
        catch
        {
            return text;
        }
    }

    /// <summary>
    /// Use press on any game. A held key only feeds the pump. A fallen lift is stood up. The pump
    /// adds fuel or asks for the top, the drive stick starts driving, and anything else asks the
    /// owner to raise the deck, or to lower it with alt. With no owner, this game claims ownership
    /// first so the request has a handler.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!Valid)
        {
            return false;
        }

        if (hold)
        {
            return HeldOnPump(user, alt);
        }

        // Without access the press is still consumed (returns true), so nothing else reacts to it.
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
        {
            return true;
        }

        ReadState();
        if (Fallen)
        {
            if (m_fall.State != 1 || FallMoving(LiftClock.Now))
            {
                return true;
            }

            if (!Zdo.HasOwner())
            {
                m_nview.ClaimOwnership();
            }

            m_nview.InvokeRPC(RpcStand);
            return true;
        }
        Part part = LookedAt();
        AimLog(part, alt);
        if (part == Part.Pump)
        {
            if (!alt && ScissorLiftPlugin.NeedsFuel)
            {
                return ScissorLiftPlugin.StationFillOn ? StationPress(user, null, false) : AddFuel(user, null);
            }

            return AskTop();
        }

        if (part == Part.Drive && !alt && ScissorLiftPlugin.DriveAllowed)
        {
            return StartDriving(user as Player);
        }

        if (!Zdo.HasOwner())
        {
            m_nview.ClaimOwnership();
        }

        m_nview.InvokeRPC(RpcMove, alt ? -1 : 1);
        return true;
    }

    /// <summary>
    /// Opens the game's text box for at most 6 characters; the answer comes back through SetText.
    /// </summary>
    private bool AskTop()
    {
        if (TextInput.instance == null)
        {
            return false;
        }

        TextInput.instance.RequestText(this,
            "Top height in metres (" + 1f.ToString("0", CultureInfo.InvariantCulture) + " to "
            + ScissorLiftPlugin.Highest.ToString("0.#", CultureInfo.InvariantCulture) + ")",
            6);
        return true;
    }

    /// <summary>
    /// Only the configured fuel item is taken, and only while fuel is required.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!Valid || item == null || !ScissorLiftPlugin.NeedsFuel || item.m_shared == null
            || item.m_shared.m_name != ScissorLiftPlugin.FuelSharedName)
        {
            return false;
        }

        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
        {
            return true;
        }

        if (!ScissorLiftPlugin.StationFillOn)
        {
            return AddFuel(user, item);
        }

        StationPress(user, item, false);
        return true;
    }

    /// <summary>
    /// The current top, pre-filled in the text box.
    /// </summary>
    public string GetText()
    {
        return Top.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses the typed height, clamps it and sends it to the owner. It tells the player whether
    /// the value hit the highest or lowest allowed top.
    /// </summary>
    public void SetText(string text)
    {
        try
        {
            if (!Valid || !PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                return;
            }

            Player local = Player.m_localPlayer;
            float asked;
            if (!LiftDesign.ParseHeight(text, out asked))
            {
                if (local != null)
                {
                    Tell(local, "Type a height in metres, like 4");
                }

                return;
            }

            float clamped = LiftDesign.ClampTop(asked, ScissorLiftPlugin.Highest);
            if (!Zdo.HasOwner())
            {
                m_nview.ClaimOwnership();
            }

            m_nview.InvokeRPC(RpcTop, clamped);
            if (local != null)
            {
                Tell(local, "This lift now goes up to " + LiftDesign.Format(clamped)
                            + (asked > clamped + 0.01f ? " (the highest allowed)"
                                : asked < clamped - 0.01f ? " (the lowest allowed)" : ""));
            }
        }
        catch (Exception e)
        {
            ScissorLiftPlugin.Log.LogDebug("Setting a lift's top failed: " + e.Message);
        }
    }

    /// <summary>
    /// Fuel in the ZDO minus the burn this owner hasn't written yet, never below 0.
    /// </summary>
    internal float FuelNow
    {
        get { return Valid ? Math.Max(0f, Zdo.GetFloat(KeyFuel, 0f) - m_fuelUsed) : 0f; }
    }

    /// <summary>
    /// Owner only. It burns fuel for metres climbed since the last step plus metres driven;
    /// descending costs nothing. The burn is written once 0.05 fuel has built up, or otherwise
    /// every 0.5 s. With fuel off, the pending burn is dropped.
    /// </summary>
    private void BurnFuel(float h, float driven)
    {
        float climbed = float.IsNaN(m_fuelPrevH) ? 0f : Math.Max(0f, h - m_fuelPrevH);
        m_fuelPrevH = h;
        if (!ScissorLiftPlugin.NeedsFuel)
        {
            m_fuelUsed = 0f;
            return;
        }

        float metres = climbed + driven;
        if (metres > 0f)
        {
            m_fuelUsed += LiftDesign.FuelFor(metres, ScissorLiftPlugin.MetresPerFuel);
        }

        if (m_fuelUsed > 0f)
        {
            if (m_fuelUsed >= 0.05f || Time.time >= m_nextFuelWrite)
            {
                WriteFuel();
            }
        }
    }

    /// <summary>
    /// Takes the pending burn out of the stored fuel, never below 0, and logs once when the tank
    /// runs dry.
    /// </summary>
    private void WriteFuel()
    {
        float had = Zdo.GetFloat(KeyFuel, 0f);
        float now = Math.Max(0f, had - m_fuelUsed);
        Zdo.Set(KeyFuel, now);
        m_fuelUsed = 0f;
        m_nextFuelWrite = Time.time + 0.5f;
        if (had > 0.0001f && now <= 0.0001f && LogMore())
        {
            ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": its pump has burnt the last of its fuel.");
        }
    }

    private const int FuelLogs = 10;
    private static int s_fuelLogs;

    /// <summary>
    /// Puts in as much fuel as there is room for, from the player's inventory and then from nearby
    /// chests. fillAll is the fill-all key path: it uses the predicted fuel level and returns false
    /// when nothing could be added. The count is sent to the owner, and the expected level is
    /// raised at once so repeated presses don't overfill.
    /// </summary>
    private bool AddFuel(Humanoid user, ItemDrop.ItemData item, bool fillAll = false)
    {
        Player p = user as Player;
        if (p == null || p != Player.m_localPlayer)
        {
            return false;
        }

        string sharedName = ScissorLiftPlugin.FuelSharedName;
        string shown = ScissorLiftPlugin.FuelName;
        if (string.IsNullOrEmpty(sharedName))
        {
            return false;
        }

        // Whole units of room, worked out by LiftDesign.FuelRoom from the current level and the
        // tank size.
        int room = LiftDesign.FuelRoom(fillAll ? FuelCounted : FuelNow, ScissorLiftPlugin.FuelTank);
        if (room <= 0)
        {
            if (fillAll)
            {
                FuelStats.Full();
                Tell(p, "$msg_itsfull");
                return false;
            }

            Tell(p, "The pump is full of " + shown + ".");
            return true;
        }

        int carried = p.GetInventory().CountItems(sharedName);
        List<NearbyChests.Stock> stocks = null;
        int haveInChests = 0;
        int inRange = 0;
        string why = "";
        string fuelPrefab = ScissorLiftPlugin.FuelPrefabName;
        // Chests are searched only when the carried fuel doesn't cover the room.
        bool lookInChests = carried < room && ScissorLiftPlugin.ChestsForFuel;
        if (lookInChests)
        {
            try
            {
                stocks = NearbyChests.Find(this, fuelPrefab, sharedName, out inRange, out why);
            }
            catch (Exception e)
            {
                NearbyChests.Problem("looking in chests nearby", e);
                stocks = null;
                why = "looking failed";
            }

            if (stocks != null)
            {
                foreach (NearbyChests.Stock s in stocks)
                {
                    haveInChests += s.Count;
                }
            }
        }

        int countFromHand;
        int countFromChests;
        LiftDesign.SplitFuel(room, carried, haveInChests, out countFromHand, out countFromChests);

        int taken = 0;
        int chestsUsed = 0;
        string chestNames = "";
        if (countFromHand + countFromChests > 0)
        {
            if (!Zdo.HasOwner())
            {
                m_nview.ClaimOwnership();
            }

            if (countFromHand > 0)
            {
                p.GetInventory().RemoveItem(sharedName, countFromHand);
            }

            if (countFromChests > 0)
            {
                try
                {
                    taken = NearbyChests.Take(stocks, sharedName, countFromChests, out chestsUsed, out chestNames);
                }
                catch (Exception e)
                {
                    NearbyChests.Problem("taking from chests nearby", e);
                }
            }
        }

        int count = countFromHand + taken;
        if (lookInChests && NearbyChests.LogPull())
        {
            ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": " + taken + " " + fuelPrefab + " from " + chestsUsed
                + " chest" + (chestsUsed == 1 ? "" : "s") + " nearby" + (chestNames.Length > 0 ? " (" + chestNames + ")" : "")
                + " and " + countFromHand + " carried, for a pump with room for " + room + "; AzuCraftyBoxes range "
                + NearbyChests.Range.ToString("0.#", CultureInfo.InvariantCulture) + " m, " + inRange + " containers in range"
                + (stocks != null ? ", " + stocks.Count + " may give " + fuelPrefab + " (" + haveInChests + ")"
                    : "")
                + (taken < countFromChests ? ", " + (countFromChests - taken) + " couldn't be taken" : "")
                + (why.Length > 0 ? "; " + why : "") + ".");
        }

        if (count <= 0)
        {
            if (fillAll)
            {
                FuelStats.None();
                Tell(p, LiftDesign.NoneText(sharedName));
                return false;
            }

            Tell(p, LiftDesign.NoFuelText(shown, stocks != null));
            return true;
        }

        Expect(count);
        m_nview.InvokeRPC(RpcFuel, count);

        if (fillAll)
        {
            FuelStats.FillAll(count);
            Tell(p, LiftDesign.AddedManyText(count, sharedName));
            if (s_fuelLogs++ < FuelLogs)
            {
                ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": " + count + " " + ScissorLiftPlugin.FuelPrefabName
                                              + " put in its pump at once with AzuCraftyBoxes' fill-all key ("
                                              + countFromHand + " carried, " + taken + " from chests nearby).");
            }
        }
        else
        {
            Tell(p, LiftDesign.FuelPutText(countFromHand, taken, shown));
        }

        LiftLook.Play(LiftLook.FuelEffect,
            transform.TransformPoint(LiftDesign.PumpToLift(LiftDesign.ChimneyAt)),
            ScissorLiftPlugin.SoundVolume);
        // Clears the chest count cache so the next hover counts again.
        m_chestFuelAt = -10f;
        return true;
    }

    /// <summary>
    /// Raises the locally predicted fuel level by n, up to the tank size, before the owner's write
    /// arrives. FuelCounted blends this with FuelNow by the time since the last prediction.
    /// </summary>
    private void Expect(int n)
    {
        float counted = LiftDesign.Expected(FuelNow, m_expectFuel, Time.time - m_expectAt);
        m_expectFuel = Math.Min(ScissorLiftPlugin.FuelTank, counted + n);
        m_expectAt = Time.time;
    }

    private float FuelCounted
    {
        get { return LiftDesign.Expected(FuelNow, m_expectFuel, Time.time - m_expectAt); }
    }

    private float m_lastFuelUse = -10f;
    private float m_expectFuel = -1f;
    private float m_expectAt = -10f;

    /// <summary>
    /// Key held on the pump: one unit each time the configured repeat interval passes, only while
    /// station filling is on, the lift stands, the pump is looked at and access is allowed.
    /// </summary>
    private bool HeldOnPump(Humanoid user, bool alt)
    {
        if (alt || !ScissorLiftPlugin.StationFillOn || !ScissorLiftPlugin.NeedsFuel || Fallen)
        {
            return false;
        }

        if (!LiftDesign.RepeatDue(Time.time, m_lastFuelUse, ScissorLiftPlugin.FuelRepeat))
        {
            return false;
        }

        if (LookedAt() != Part.Pump)
        {
            return false;
        }

        if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
        {
            return false;
        }

        return StationPress(user, null, true);
    }

    /// <summary>
    /// One press at the pump station adds a single unit. A press without an item and with the
    /// fill-all key held fills the tank instead. Chests are searched only when nothing is carried
    /// and there is room. OnePress picks where the unit comes from, or reports full or none.
    /// </summary>
    private bool StationPress(Humanoid user, ItemDrop.ItemData item, bool held)
    {
        Player p = user as Player;
        if (p == null || p != Player.m_localPlayer)
        {
            return false;
        }

        string sharedName = ScissorLiftPlugin.FuelSharedName;
        string fuelPrefab = ScissorLiftPlugin.FuelPrefabName;
        if (string.IsNullOrEmpty(sharedName))
        {
            return false;
        }

        // A fresh press resets the count of repeated messages that RunMessage limits.
        if (!held)
        {
            m_runShown = 0;
        }

        m_lastFuelUse = Time.time;
        if (!held && item == null && ScissorLiftPlugin.ChestsForFuel)
        {
            bool fillAll = false;
            try
            {
                fillAll = NearbyChests.FillAllHeld();
            }
            catch (Exception e)
            {
                NearbyChests.Problem("checking its fill-all key", e);
            }

            if (fillAll)
            {
                return AddFuel(user, null, true);
            }
        }

        float before = FuelCounted;
        int carried = item != null ? 0 : p.GetInventory().CountItems(sharedName);
        List<NearbyChests.Stock> stocks = null;
        int haveInChests = 0;
        int inRange = 0;
        string why = "";
        if (item == null && carried <= 0 && LiftDesign.FuelRoom(before, ScissorLiftPlugin.FuelTank) > 0
            && ScissorLiftPlugin.ChestsForFuel)
        {
            try
            {
                stocks = NearbyChests.Find(this, fuelPrefab, sharedName, out inRange, out why);
            }
            catch (Exception e)
            {
                NearbyChests.Problem("looking in chests nearby", e);
                stocks = null;
                why = "looking failed";
            }

            if (stocks != null)
            {
                foreach (NearbyChests.Stock s in stocks)
                {
                    haveInChests += s.Count;
                }
            }
        }

        LiftDesign.FuelSource source = LiftDesign.OnePress(before, ScissorLiftPlugin.FuelTank, item != null, carried, haveInChests);
        string chestName = "";
        if (source == LiftDesign.FuelSource.Chest)
        {
            int chestsUsed = 0;
            int taken = 0;
            try
            {
                taken = NearbyChests.Take(stocks, sharedName, 1, out chestsUsed, out chestName);
            }
            catch (Exception e)
            {
                NearbyChests.Problem("taking from chests nearby", e);
            }

            // If the chest gave nothing, the press counts as having no fuel.
            if (taken <= 0)
            {
                source = LiftDesign.FuelSource.None;
            }
        }

        string how = held ? "the use key held on its pump"
            : item != null ? fuelPrefab + " used on it from the hotbar" : "the use key on its pump";
        if (source == LiftDesign.FuelSource.Full)
        {
            RunMessage(p, "$msg_itsfull");
            if (!held)
            {
                FuelStats.Full();
                if (s_fuelLogs < FuelLogs)
                {
                    s_fuelLogs++;
                    ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": " + how + ", but it is full ("
                                                  + FuelText(before) + ").");
                }
            }

            return false;
        }

        if (source == LiftDesign.FuelSource.None)
        {
            RunMessage(p, LiftDesign.NoneText(sharedName));
            if (!held)
            {
                FuelStats.None();
            }

            if (s_fuelLogs < FuelLogs && !held)
            {
                s_fuelLogs++;
                ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": " + how + ", but there is no " + fuelPrefab
                    + " to put in (carried 0"
                    + (ScissorLiftPlugin.ChestsForFuel
                        ? ", chests nearby: " + (stocks != null ? haveInChests + " may give it, " + inRange + " containers in range" : "not looked in")
                          + (why.Length > 0 ? "; " + why : "")
                        : ", chests nearby aren't used") + ").");
            }

            return false;
        }

        if (source == LiftDesign.FuelSource.Hotbar)
        {
            p.GetInventory().RemoveItem(item, 1);
        }
        else if (source == LiftDesign.FuelSource.Carried)
        {
            p.GetInventory().RemoveItem(sharedName, 1);
        }

        if (!Zdo.HasOwner())
        {
            m_nview.ClaimOwnership();
        }

        Expect(1);
        m_nview.InvokeRPC(RpcFuel, 1);
        FuelStats.Added(source, held);
        RunMessage(p, LiftDesign.AddedText(sharedName));
        LiftLook.Play(LiftLook.FuelEffect,
            transform.TransformPoint(LiftDesign.PumpToLift(LiftDesign.ChimneyAt)),
            ScissorLiftPlugin.SoundVolume);
        if (source == LiftDesign.FuelSource.Chest)
        {
            m_chestFuelAt = -10f;
        }

        if (s_fuelLogs < FuelLogs)
        {
            s_fuelLogs++;
            ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": 1 " + fuelPrefab + " into its pump by " + how + ", from "
                + (source == LiftDesign.FuelSource.Chest ? "a chest nearby (" + chestName + ")"
                    : source == LiftDesign.FuelSource.Hotbar ? "the hotbar" : "what " + p.GetPlayerName() + " carries")
                + ": " + FuelText(before) + " -> about " + FuelText(FuelCounted) + ", "
                + (m_nview.IsOwner() ? "run by this game" : "run by another game") + ".");
        }

        return true;
    }

    private static string FuelText(float fuel)
    {
        return fuel.ToString("0.##", CultureInfo.InvariantCulture) + " of " + ScissorLiftPlugin.FuelTank;
    }

    private int m_runShown;

    /// <summary>
    /// Limits repeated messages while a key is held, as LiftDesign.ShowRunMessage decides from the
    /// message position and how many were shown.
    /// </summary>
    private void RunMessage(Player p, string text)
    {
        if (!LiftDesign.ShowRunMessage(ScissorLiftPlugin.MiddleMessages, m_runShown))
        {
            return;
        }

        m_runShown++;
        Tell(p, text);
    }

    /// <summary>
    /// Works out how many units the fill-all key would add: the room in the tank or the carried
    /// plus chest fuel, whichever is smaller. This only applies when access is allowed and that key
    /// is usable.
    /// </summary>
    private string StationHoverText(float top, bool access)
    {
        string sharedName = ScissorLiftPlugin.FuelSharedName;
        float fuelHere = FuelCounted;
        string key = "";
        int counted = 0;
        if (access && ScissorLiftPlugin.ChestsForFuel)
        {
            try
            {
                if (NearbyChests.FillAllUsable())
                {
                    Player p = Player.m_localPlayer;
                    int carried = p != null ? p.GetInventory().CountItems(sharedName) : 0;
                    int inChests = ChestFuelNear();
                    counted = Math.Min(LiftDesign.FuelRoom(fuelHere, ScissorLiftPlugin.FuelTank), carried + Math.Max(0, inChests));
                    key = NearbyChests.FillAllKey.ToString();
                }
            }
            catch (Exception e)
            {
                NearbyChests.Problem("reading its fill-all key", e);
            }
        }

        return LiftDesign.StationHover("Lift pump", sharedName, fuelHere, ScissorLiftPlugin.FuelTank,
            LiftDesign.PumpInfo(top, fuelHere, ScissorLiftPlugin.MetresPerFuel), access, key,
            counted);
    }

    private static int s_aimLogs;

    /// <summary>
    /// Logs the first LogLimit use presses across all lifts with distances from the camera and the
    /// player's feet; any error while logging is ignored.
    /// </summary>
    private void AimLog(Part part, bool alt)
    {
        if (s_aimLogs >= LogLimit)
        {
            return;
        }

        s_aimLogs++;
        try
        {
            float fromCamera = GameCamera.instance != null
                ? Vector3.Distance(GameCamera.instance.transform.position, PartPoint(part)) : -1f;
            Player p = Player.m_localPlayer;
            float fromFeet = p != null ? Vector3.Distance(p.transform.position, PartPoint(part)) : -1f;
            ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": " + (alt ? "Shift+E (or the alternative use key)" : "E")
                + " on its " + PartName(part) + ", " + fromCamera.ToString("0.0", CultureInfo.InvariantCulture)
                + " m from the camera, " + fromFeet.ToString("0.0", CultureInfo.InvariantCulture) + " m from the player's feet.");
        }
        catch (Exception)
        {
        }
    }

    private static string PartName(Part part)
    {
        switch (part)
        {
            case Part.Drive:
                return "drive stick";
            case Part.Pump:
                return "pump";
            case Part.Lever:
                return "lever";
            default:
                return "deck or base";
        }
    }

    private Vector3 PartPoint(Part part)
    {
        if (part == Part.Drive)
        {
            return GetPosition();
        }

        if (part == Part.Pump)
        {
            return transform.TransformPoint(LiftDesign.PumpToLift((LiftDesign.PumpMin + LiftDesign.PumpMax) * 0.5f));
        }

        return m_deck != null ? m_deck.position : transform.position;
    }

    private float m_chestFuelAt = -10f;
    private int m_chestFuel = -1;

    /// <summary>
    /// Counts fuel in nearby chests, cached for 1 s. The value is -1 when chests aren't used or
    /// counting failed.
    /// </summary>
    private int ChestFuelNear()
    {
        if (!ScissorLiftPlugin.ChestsForFuel)
        {
            return -1;
        }

        if (Time.time < m_chestFuelAt + 1f)
        {
            return m_chestFuel;
        }

        m_chestFuelAt = Time.time;
        try
        {
            m_chestFuel = NearbyChests.CountFor(this, ScissorLiftPlugin.FuelPrefabName, ScissorLiftPlugin.FuelSharedName);
        }
        catch (Exception e)
        {
            NearbyChests.Problem("counting fuel in chests nearby", e);
            m_chestFuel = -1;
        }

        return m_chestFuel;
    }

    /// <summary>
    /// The owner adds fuel. It starts from FuelNow, which already subtracts the unwritten burn, so
    /// that burn is cleared once the new total is written. Example: stored 3, unwritten burn 0.2, 2
    /// added, tank 10 gives 4.8.
    /// </summary>
    private void RPC_Fuel(long sender, int count)
    {
        if (!Valid || !m_nview.IsOwner() || count <= 0)
        {
            return;
        }

        float tank = ScissorLiftPlugin.FuelTank;
        float now = FuelNow;
        float after = Math.Min(tank, now + count);
        Zdo.Set(KeyFuel, after);
        m_fuelUsed = 0f;
        if (LogMore())
        {
            ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": " + count + " " + ScissorLiftPlugin.FuelName
                                          + " put in its pump (" + now.ToString("0.##", CultureInfo.InvariantCulture)
                                          + " -> " + after.ToString("0.##", CultureInfo.InvariantCulture) + " of "
                                          + tank + ").");
        }
    }

    /// <summary>
    /// Player id of whoever holds the drive stick, or 0.
    /// </summary>
    internal long Driver
    {
        get { return Valid ? Zdo.GetLong(KeyDriver, 0L) : 0L; }
    }

    private static int s_groundMask;
    private static int s_blockMask;

    /// <summary>
    /// Ground probes hit terrain but not characters; the blocking mask hits characters but not
    /// terrain.
    /// </summary>
    private static void DriveMasks()
    {
        if (s_groundMask != 0)
        {
            return;
        }

        s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        s_blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "character",
            "character_net", "character_noenv");
    }

    /// <summary>
    /// Takes the drive stick. The player must stand on the deck. Another driver within 8 m keeps
    /// the stick, and an empty pump refuses. Then this game takes ownership, stores the driver and
    /// clears rolling and timers before handing control to the player.
    /// </summary>
    private bool StartDriving(Player p)
    {
        if (p == null || p != Player.m_localPlayer)
        {
            return false;
        }

        float height = m_deck != null ? m_deck.localPosition.y : Bottom;
        if (!LiftDesign.StandsOn(transform.InverseTransformPoint(p.transform.position), height, 0f))
        {
            Tell(p, "Stand on the deck to drive the lift.");
            return true;
        }

        long holder = Driver;
        if (holder != 0L && holder != p.GetPlayerID())
        {
            Player other = Player.GetPlayer(holder);
            if (other != null && Vector3.Distance(other.transform.position, GetPosition()) < 8f)
            {
                Tell(p, other.GetPlayerName() + " is driving the lift.");
                return true;
            }
        }

        if (ScissorLiftPlugin.NeedsFuel && FuelNow <= 0.0001f)
        {
            Tell(p, "The pump has no fuel: put " + ScissorLiftPlugin.FuelName + " in it.");
            return true;
        }

        m_nview.ClaimOwnership();
        Zdo.Set(KeyDriver, p.GetPlayerID());
        m_speed = 0f;
        m_haveYaw = false;
        m_offDeckSince = -1f;
        m_otherDriverSince = -1f;
        p.StartDoodadControl(this);
        if (!ScissorLiftPlugin.DriveHintsShown)
        {
            if (ScissorLiftPlugin.MiddleMessages || !s_toldHowToDrive)
            {
                s_toldHowToDrive = true;
                Tell(p, ScissorLiftPlugin.DriveHelp());
            }
        }

        m_holdSent = 0;
        // Deck keys still held from before taking the stick are ignored until they are let go.
        m_keysWait = true;
        m_keysWaitTold = false;
        KeyCheck.InWorld();
        if (LogMore())
        {
            ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": " + p.GetPlayerName()
                                          + " takes the drive stick (" + ScissorLiftPlugin.DriveHelp() + ").");
        }

        return true;
    }

    private static bool s_toldHowToDrive;
    private static int s_letGoLogs;

    /// <summary>
    /// Ends driving for a player. A held deck key is cancelled on the owner. The driver key is
    /// cleared only if it still names this player, directly when owning, otherwise by RPC.
    /// </summary>
    private void LetGo(long playerId, string why)
    {
        if (!Valid)
        {
            return;
        }

        m_speed = 0f;
        if (m_holdSent != 0)
        {
            m_holdSent = 0;
            m_nview.InvokeRPC(RpcHold, 0);
        }

        if (m_nview.IsOwner())
        {
            if (Zdo.GetLong(KeyDriver, 0L) == playerId)
            {
                Zdo.Set(KeyDriver, 0L);
            }
        }
        else
        {
            m_nview.InvokeRPC(RpcLetGo, playerId);
        }

        ResetWear();
        string cause = DriveKeyPatches.LastCause;
        if (s_letGoLogs++ < 12)
        {
            ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": the driver lets go (" + why
                                          + (cause.Length > 0 ? ": " + cause : "") + ").");
        }
    }

    /// <summary>
    /// Marks the release as intended for the key patches while StopDoodadControl runs, and clears
    /// the mark even if that call throws.
    /// </summary>
    private static void LetGoOnPurpose(Player p)
    {
        DriveKeyPatches.OnPurpose = true;
        try
        {
            p.StopDoodadControl();
        }
        finally
        {
            DriveKeyPatches.OnPurpose = false;
        }
    }

    /// <summary>
    /// The owner clears the driver only if it is still that player, and stops rolling.
    /// </summary>
    private void RPC_LetGo(long sender, long playerId)
    {
        if (!Valid || !m_nview.IsOwner())
        {
            return;
        }

        if (Zdo.GetLong(KeyDriver, 0L) == playerId)
        {
            Zdo.Set(KeyDriver, 0L);
        }

        m_speed = 0f;
    }

    private int m_holdSent;
    private bool m_heldMove;
    private static int s_holdLogs;
    private static int s_takeLogs;

    /// <summary>
    /// On the driver's game, turns the deck keys into -1, 0 or 1 and sends RpcHold only when that
    /// value changes.
    /// </summary>
    private void LocalDeckKeys()
    {
        Player local = Player.m_localPlayer;
        int going = 0;
        if (local != null && local.GetDoodadController() == (IDoodadController)this && ScissorLiftPlugin.DeckKeysOn
            && !Fallen && ScissorLiftPlugin.TakesInput(local))
        {
            bool up = ScissorLiftPlugin.DeckUpHeld();
            bool down = ScissorLiftPlugin.DeckDownHeld();
            going = LiftDesign.DeckKeyAfterTake(up, down, ref m_keysWait);
            if (m_keysWait && !m_keysWaitTold)
            {
                m_keysWaitTold = true;
                DriveStats.Ignored();
                if (s_takeLogs++ < 3)
                {
                    ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": the "
                        + (up ? "deck up key (" + ScissorLiftPlugin.DeckUpKey.Value + ")" : "deck down key (" + ScissorLiftPlugin.DeckDownKey.Value + ")")
                        + " held while taking the stick moves the deck only once it is let go (1.3.2 sent the deck up a little here).");
                }
            }
        }
        else
        {
            m_keysWait = false;
        }

        if (going == m_holdSent)
        {
            return;
        }

        m_holdSent = going;
        m_nview.InvokeRPC(RpcHold, going);
        DriveStats.Held(going);
        if (s_holdLogs++ < 16)
        {
            ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": the driver "
                                          + (going > 0 ? "holds the deck up key (" + ScissorLiftPlugin.DeckUpKey.Value + ")"
                                             : going < 0 ? "holds the deck down key (" + ScissorLiftPlugin.DeckDownKey.Value + ")"
                                             : "lets go of the deck key") + ".");
        }
    }

    private bool m_keysWait;
    private bool m_keysWaitTold;
    private int m_holdDir;
    private long m_holdSender;
    private bool m_holdNew;
    private bool m_holdWaitLogged;

    /// <summary>
    /// Stores the latest deck-key state from the driver's game. OwnerHold acts on it during the
    /// next owner step.
    /// </summary>
    private void RPC_Hold(long sender, int dir)
    {
        if (!Valid || !m_nview.IsOwner())
        {
            return;
        }

        m_holdDir = Math.Sign(dir);
        m_holdSender = sender;
        m_holdNew = true;
        m_holdWaitLogged = false;
    }

    /// <summary>
    /// Acts on a deck-key change. While the lift still rolls, the request stays pending and is
    /// retried each step. Letting go stops only a move that a held key started. Holding toward a
    /// target the deck is already heading for just marks it as held.
    /// </summary>
    private void OwnerHold(double now, float h, float v)
    {
        if (!m_holdNew)
        {
            return;
        }

        try
        {
            if (Fallen)
            {
                m_holdNew = false;
                m_heldMove = false;
                return;
            }

            bool moving = MovingAt(now);
            int dir = m_holdDir;
            if (dir == 0)
            {
                m_holdNew = false;
                if (moving && m_heldMove)
                {
                    StopSoon(now, h, v, 0L);
                }

                m_heldMove = false;
                return;
            }

            if (Math.Abs(m_speed) > 0.01f)
            {
                if (!m_holdWaitLogged && s_holdLogs++ < LogLimit * 2)
                {
                    m_holdWaitLogged = true;
                    ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": the deck " + (dir > 0 ? "goes up" : "goes down")
                                                  + " once the lift stops rolling ("
                                                  + m_speed.ToString("0.00", CultureInfo.InvariantCulture) + " m/s now).");
                }

                return;
            }

            m_holdNew = false;
            float target = dir > 0 ? Top : Bottom;
            if (moving && Going(h, v) == dir && Math.Abs(m_state.To - target) < 0.02f)
            {
                m_heldMove = true;
                return;
            }

            if (dir > 0 ? h >= target - 0.02f : h <= target + 0.02f)
            {
                Say(m_holdSender, dir > 0 ? "The deck is at its top." : "The deck is all the way down.");
                m_heldMove = false;
                return;
            }

            m_heldMove = StartMove(now, h, v, target, m_holdSender);
        }
        catch (Exception e)
        {
            m_holdNew = false;
            ScissorLiftPlugin.Log.LogWarning("A deck key on a lift failed: " + e.Message);
        }
    }

    /// <summary>
    /// Watches the local driver every physics step. It releases the stick if driving is turned off,
    /// the player dies, or the feet stay off the deck for more than 1 s. While the deck moves, the
    /// driver is kept on the boards.
    /// </summary>
    private void LocalDriver(float h)
    {
        Player local = Player.m_localPlayer;
        if (local == null || local.GetDoodadController() != (IDoodadController)this)
        {
            m_offDeckSince = -1f;
            return;
        }

        string why = null;
        if (!ScissorLiftPlugin.DriveAllowed)
        {
            why = "driving lifts was turned off";
        }
        else if (local.IsDead())
        {
            why = "died";
        }
        else if (!LiftDesign.StandsOn(transform.InverseTransformPoint(local.transform.position), h, 0.1f))
        {
            if (m_offDeckSince < 0f)
            {
                m_offDeckSince = Time.time;
                DriverReport(local, h, "off the deck for a moment");
            }
            else if (Time.time - m_offDeckSince > 1f)
            {
                why = "off the deck";
            }
        }
        else
        {
            m_offDeckSince = -1f;
        }

        if (why == null)
        {
            if (Math.Abs(m_moveVelocity) > 0.01f)
            {
                KeepDriverOn(local, h);
                if (Time.time >= m_nextDriverReport)
                {
                    m_nextDriverReport = Time.time + 0.5f;
                    DriverReport(local, h, "deck moving");
                }
            }

            return;
        }

        DriverReport(local, h, "lets go: " + why);
        if (LogMore())
        {
            ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": " + local.GetPlayerName()
                                          + " stops driving (" + why + ").");
        }

        LetGoOnPurpose(local);
        if (why == "off the deck")
        {
            local.Message(MessageHud.MessageType.TopLeft, "You let go of the drive stick.");
        }
    }

    private static int s_keptOn;
    private static int s_driverReports;

    /// <summary>
    /// Puts the driver's feet back on a moving deck. Feet from 5 cm under to 8 cm over the boards
    /// are left alone, and beyond 0.6 m they count as off the deck. Feet 0.2 m over are put at 1 cm
    /// above the boards and given the deck's vertical speed.
    /// </summary>
    private void KeepDriverOn(Player p, float h)
    {
        Rigidbody body = p.GetComponent<Rigidbody>();
        if (body == null || body.isKinematic)
        {
            return;
        }

        Vector3 local = transform.InverseTransformPoint(body.position);
        float above = local.y - h;
        if (above >= -0.05f && above <= 0.08f)
        {
            return;
        }

        if (above < -0.6f || above > 0.6f)
        {
            return;
        }

        body.position = transform.TransformPoint(new Vector3(local.x, h + 0.01f, local.z));
        Vector3 v = body.linearVelocity;
        v.y = m_moveVelocity;
        body.linearVelocity = v;
        if (s_keptOn++ < 8)
        {
            ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": the driver's feet were "
                                          + Math.Abs(above).ToString("0.00", CultureInfo.InvariantCulture) + " m "
                                          + (above > 0f ? "over" : "under") + " the moving deck's boards (deck at "
                                          + h.ToString("0.00", CultureInfo.InvariantCulture) + " m, "
                                          + m_moveVelocity.ToString("0.00", CultureInfo.InvariantCulture)
                                          + " m/s); put back on them.");
        }
    }

    /// <summary>
    /// Detailed driver log, at most LogLimit × 5 lines across all lifts.
    /// </summary>
    private void DriverReport(Player p, float h, string what)
    {
        if (s_driverReports++ >= LogLimit * 5)
        {
            return;
        }

        try
        {
            Vector3 local = transform.InverseTransformPoint(p.transform.position);
            Vector3 v = p.GetVelocity();
            Vector3 drawn = m_deck != null ? m_deck.localPosition : Vector3.zero;
            Vector3 body = m_body != null ? transform.InverseTransformPoint(m_body.position) : drawn;
            System.Globalization.CultureInfo c = System.Globalization.CultureInfo.InvariantCulture;
            ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ", driver " + what + ": deck at "
                + h.ToString("0.00", c) + " m moving " + m_moveVelocity.ToString("0.00", c) + " m/s (drawn " + drawn.y.ToString("0.00", c)
                + ", body " + body.y.ToString("0.00", c) + "), rolling " + m_speed.ToString("0.00", c) + " m/s; driver's feet "
                + (local.y - h).ToString("0.00", c) + " m over the boards at " + local.x.ToString("0.00", c) + "/" + local.z.ToString("0.00", c)
                + ", moving " + v.y.ToString("0.00", c) + " m/s up and " + new Vector2(v.x, v.z).magnitude.ToString("0.00", c)
                + " m/s across, on ground " + p.IsOnGround() + ", stands on it "
                + LiftDesign.StandsOn(local, h, 0.1f) + ".");
        }
        catch (Exception e)
        {
            ScissorLiftPlugin.Log.LogDebug("Lift driver report failed: " + e.Message);
        }
    }

    private static int s_driveLogs;
    private static int s_fastLogs;
    private static int s_deckWaitLogs;

    /// <summary>
    /// The owner's driving step. It returns the horizontal metres moved, which burn fuel. It clears
    /// a driver this game isn't serving after 3 s, eases steering and speed from input less than
    /// 0.3 s old, refuses to roll while the deck moves or a deck key waits, then checks the ground,
    /// water and obstacles at the next position before moving the root and syncing its pose.
    /// </summary>
    private float DriveStep(float h, float dt, bool deckMoving)
    {
        long holder = Driver;
        if (holder != 0L && !ScissorLiftPlugin.DriveAllowed)
        {
            Zdo.Set(KeyDriver, 0L);
            holder = 0L;
            if (LogMore())
            {
                ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": driving lifts was turned off, so nobody drives it now.");
            }
        }

        Player local = Player.m_localPlayer;
        bool ours = holder != 0L && local != null && local.GetPlayerID() == holder
                    && local.GetDoodadController() == (IDoodadController)this;
        if (holder != 0L && !ours)
        {
            if (m_foreignDriverSince < 0f)
            {
                m_foreignDriverSince = Time.time;
            }
            else if (Time.time - m_foreignDriverSince > 3f)
            {
                Zdo.Set(KeyDriver, 0L);
                m_foreignDriverSince = -1f;
                if (LogMore())
                {
                    ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": its driver hasn't driven it for 3 seconds, so nobody drives it now.");
                }
            }
        }
        else
        {
            m_foreignDriverSince = -1f;
        }

        bool fresh = ours && Time.time - m_driveInputTime < 0.3f;
        float throttle = fresh ? Mathf.Clamp(m_driveInput.z, -1f, 1f) : 0f;
        float want = fresh ? Mathf.Clamp(m_driveInput.x, -1f, 1f) : 0f;
        m_steer = LiftDesign.SteerTowards(m_steer, want, dt);
        WriteSteer();

        string blocked = null;
        string under = "";
        if (Math.Abs(throttle) > 0.01f && ScissorLiftPlugin.NeedsFuel && FuelNow <= 0.0001f)
        {
            blocked = "the pump is out of fuel";
            throttle = 0f;
        }

        // Rolling waits for the deck: the throttle is zeroed while the deck moves or a deck-key
        // move is pending, with a reminder at most every 3 s.
        if ((deckMoving || (m_holdNew && m_holdDir != 0)) && Math.Abs(throttle) > 0.01f)
        {
            throttle = 0f;
            if (Time.time >= m_nextDeckWaitSay)
            {
                m_nextDeckWaitSay = Time.time + 3f;
                if (ours)
                {
                    Tell(local, "The lift rolls on once its deck stops.");
                }

                if (s_deckWaitLogs++ < LogLimit)
                {
                    ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": not rolling while its deck "
                                                  + (deckMoving ? "moves (" + m_moveVelocity.ToString("0.00", CultureInfo.InvariantCulture) + " m/s)" : "waits to move")
                                                  + ", speed " + m_speed.ToString("0.00", CultureInfo.InvariantCulture) + " m/s.");
                }
            }
        }

        bool fast = ours && m_driveRun && Math.Abs(throttle) > 0.01f
                    && ScissorLiftPlugin.FastDriveSpeed > ScissorLiftPlugin.DriveSpeed;
        if (fast != m_wasFast)
        {
            m_wasFast = fast;
            if (s_fastLogs++ < LogLimit)
            {
                ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + (fast ? " drives fast (Shift held): up to "
                    + ScissorLiftPlugin.FastDriveSpeed.ToString("0.##", CultureInfo.InvariantCulture) + " m/s"
                    : " drives at its normal speed again: up to "
                    + ScissorLiftPlugin.DriveSpeed.ToString("0.##", CultureInfo.InvariantCulture) + " m/s") + ".");
            }
        }

        m_speed = LiftDesign.SpeedTowards(m_speed,
            throttle * (fast ? ScissorLiftPlugin.FastDriveSpeed : ScissorLiftPlugin.DriveSpeed), dt);
        // Speed under 0.0001 m/s counts as stopped. Once driving has stopped, support is worked
        // out again no more than once a second.
        if (Math.Abs(m_speed) < 0.0001f)
        {
            m_speed = 0f;
            if (blocked != null)
            {
                SayBlocked(blocked, under, ours ? local : null);
            }

            if (m_drove && Time.time >= m_nextWearReset)
            {
                m_drove = false;
                ResetWear();
            }

            return 0f;
        }

        // The heading is read again from the transform when something else turned the lift since
        // this step last set it.
        if (!m_haveYaw || Quaternion.Angle(transform.rotation, m_lastSetRot) > 0.01f)
        {
            m_yaw = YawOf(transform.rotation);
            m_haveYaw = true;
        }

        Vector3 pos = transform.position;
        Vector3 next;
        float yaw;
        LiftDesign.DriveOn(pos, m_yaw, m_speed, m_steer, dt, out next, out yaw);
        float level;
        float turnX;
        float turnZ;
        // Ground returns a reason when a wheel can't roll there, plus the slope and height of the
        // plane under the four wheels at the next position.
        string why = Ground(next, yaw, out turnX, out turnZ, out level);
        if (why != null)
        {
            under = WheelDetail();
        }

        Quaternion rot = transform.rotation;
        if (why == null)
        {
            Quaternion heading = Quaternion.Euler(0f, yaw, 0f);
            // The lift tilts toward the ground plane at up to 60° per second, and its height eases
            // toward the ground level at up to 1.5 m/s.
            Quaternion turned = Quaternion.FromToRotation(Vector3.up, heading * LiftDesign.GroundUp(turnX, turnZ)) * heading;
            rot = Quaternion.RotateTowards(transform.rotation, turned, 60f * dt);
            next.y = LiftDesign.Toward(pos.y, level, 1.5f * dt);
            why = Water(next);
        }

        string here;
        if (why == null && Obstacle(next, rot, h, out here))
        {
            why = "something is in the way";
            under = here;
        }

        if (why != null)
        {
            m_speed = 0f;
            SayBlocked(why, under, ours ? local : null);
            return 0f;
        }

        MoveRoot(next, rot, h, dt);
        m_yaw = yaw;
        m_lastSetRot = transform.rotation;
        Zdo.SetPosition(transform.position);
        Zdo.SetRotation(transform.rotation);
        m_drove = true;
        if (Time.time >= m_nextWearReset)
        {
            m_nextWearReset = Time.time + 1f;
            ResetWear();
        }

        if (s_driveLogs < 3 && Time.time >= m_nextDriveLog)
        {
            s_driveLogs++;
            m_nextDriveLog = Time.time + 20f;
            ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + " driving at " + m_speed.ToString("0.00", CultureInfo.InvariantCulture)
                                          + " m/s, front wheels " + m_steer.ToString("0", CultureInfo.InvariantCulture)
                                          + " degrees, heading " + m_yaw.ToString("0", CultureInfo.InvariantCulture) + ", leaning "
                                          + Vector3.Angle(transform.up, Vector3.up).ToString("0.0", CultureInfo.InvariantCulture) + " degrees; wheels " + WheelDetail() + ".");
        }

        // Horizontal distance only; the height change while rolling burns no fuel.
        return new Vector2(next.x - pos.x, next.z - pos.z).magnitude;
    }

    /// <summary>
    /// Tells the driver why the lift stopped at most every 2 s. Obstacle names go in brackets, and
    /// for other reasons the wheel readings go only into the log.
    /// </summary>
    private void SayBlocked(string why, string detail, Player driver)
    {
        if (Time.time < m_nextBlockSay)
        {
            return;
        }

        m_nextBlockSay = Time.time + 2f;
        string shown = why == "something is in the way" && detail != "" ? why + " (" + detail + ")" : why;
        if (driver != null)
        {
            driver.Message(MessageHud.MessageType.TopLeft, "The lift can't drive there: " + shown + ".");
        }

        if (LogMore())
        {
            ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + " stops driving: " + shown
                                          + (why != "something is in the way" && detail != "" ? " [wheels " + detail + "]" : "") + ".");
        }
    }

    /// <summary>
    /// Syncs the steer angle when it changed by 0.5° or more, at most ten times a second. A return
    /// to exactly 0 is always written, at once. Example: steer 0 after 0.3 written fails the first
    /// test and skips the rate limit, so 0 is written.
    /// </summary>
    private void WriteSteer()
    {
        if (Math.Abs(m_steer - m_writtenSteer) < 0.5f && (m_steer != 0f || m_writtenSteer == 0f))
        {
            return;
        }

        if (Time.time < m_nextSteerWrite && m_steer != 0f)
        {
            return;
        }

        m_nextSteerWrite = Time.time + 0.1f;
        m_writtenSteer = m_steer;
        Zdo.Set(KeySteer, m_steer);
    }

    /// <summary>
    /// Heading in degrees from 0 to 360, measured from +z toward +x: facing +x gives 90. When
    /// forward points straight up or down, the up vector stands in for it.
    /// </summary>
    internal static float YawOf(Quaternion rot)
    {
        Vector3 ahead = rot * Vector3.forward;
        if (ahead.x * ahead.x + ahead.z * ahead.z < 0.000001f)
        {
            ahead = rot * Vector3.up;
        }

        float yaw = (float)(Math.Atan2(ahead.x, ahead.z) * 180.0 / Math.PI);
        return yaw < 0f ? yaw + 360f : yaw;
    }

    /// <summary>
    /// Games that don't own the lift glide the root toward the synced pose, snapping past 3 m or
    /// 45°. The speed is at least 1.5 times the fastest drive speed, or six times the remaining
    /// distance per second. Example: 0.5 m away with drive speeds 2 and 3 gives max(4.5, 3) = 4.5
    /// m/s.
    /// </summary>
    private void FollowPosition(float h, float dt)
    {
        Vector3 want = Zdo.GetPosition();
        Vector3 cur = transform.position;
        Quaternion wantRot = Zdo.GetRotation();
        Quaternion curRot = transform.rotation;
        float far = Vector3.Distance(want, cur);
        float turn = Quaternion.Angle(wantRot, curRot);
        if (far < 0.0005f && turn < 0.02f)
        {
            if (m_drove && Time.time >= m_nextWearReset)
            {
                m_drove = false;
                ResetWear();
            }

            return;
        }

        Vector3 next = far > 3f ? want : Vector3.MoveTowards(cur, want,
            Math.Max(Math.Max(ScissorLiftPlugin.DriveSpeed, ScissorLiftPlugin.FastDriveSpeed) * 1.5f, far * 6f) * dt);
        Quaternion nextRot = turn > 45f ? wantRot : Quaternion.RotateTowards(curRot, wantRot, Math.Max(30f, turn * 6f) * dt);
        MoveRoot(next, nextRot, h, dt);
        m_drove = true;
        if (Time.time >= m_nextWearReset)
        {
            m_nextWearReset = Time.time + 1f;
            ResetWear();
        }
    }

    private static readonly Collider[] s_boxNow = new Collider[128];
    private static readonly Collider[] s_boxNext = new Collider[128];
    private static readonly HashSet<Collider> s_already = new HashSet<Collider>();
    private static int s_boxLogs;

    /// <summary>
    /// Moves the root and carries what stands on it. Riders and items are found before the move and
    /// then moved by the same rigid motion. Each rider's shift is reduced by the deck body's
    /// horizontal point velocity times dt, which the physics step adds itself. Items owned by
    /// another game are skipped.
    /// </summary>
    private void MoveRoot(Vector3 next, Quaternion nextRot, float h, float dt)
    {
        Vector3 cur = transform.position;
        Quaternion curRot = transform.rotation;
        if ((next - cur).sqrMagnitude < 1e-10f && Quaternion.Angle(curRot, nextRot) < 0.001f)
        {
            return;
        }

        Quaternion turn = nextRot * Quaternion.Inverse(curRot);
        s_carry.Clear();
        // A copy, because Riders returns the shared list that later queries clear.
        s_carry.AddRange(Riders(h));
        int held = Physics.OverlapBoxNonAlloc(transform.TransformPoint(new Vector3(0f, h, 0f)) + transform.up * 0.3f,
            new Vector3(0.98f, 0.4f, 0.98f), s_itemsFound, transform.rotation,
            s_itemMask, QueryTriggerInteraction.Ignore);
        transform.SetPositionAndRotation(next, nextRot);
        SyncRamps();
        foreach (Character who in s_carry)
        {
            if (who == null || !who.IsOwner())
            {
                continue;
            }

            Rigidbody body = who.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic)
            {
                continue;
            }

            Vector3 at = body.position;
            Vector3 moveFeet = next + turn * (at - cur) - at;
            Vector3 deckV = m_body != null ? m_body.GetPointVelocity(at) : Vector3.zero;
            deckV.y = 0f;
            Vector3 step = moveFeet - deckV * dt;
            body.position += step;
            if (s_carryLogged < 2 && moveFeet.magnitude > 0.0001f)
            {
                s_carryLogged++;
                ScissorLiftPlugin.Log.LogInfo("Driving lift carries " + who.GetHoverName() + ": lift moved "
                    + ((next - cur).magnitude * 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " mm and turned "
                    + Quaternion.Angle(curRot, nextRot).ToString("0.00", CultureInfo.InvariantCulture) + " degrees this step, so "
                    + (moveFeet.magnitude * 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " mm where they stand; the deck"
                    + " under them reports " + deckV.magnitude.ToString("0.00", CultureInfo.InvariantCulture) + " m/s, so the lift moves them "
                    + (step.magnitude * 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " mm.");
            }
        }

        for (int i = 0; i < held; i++)
        {
            Rigidbody body = s_itemsFound[i] != null ? s_itemsFound[i].attachedRigidbody : null;
            if (body == null || body.isKinematic)
            {
                continue;
            }

            ZNetView view = body.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                continue;
            }

            body.position = next + turn * (body.position - cur);
            body.rotation = turn * body.rotation;
            body.WakeUp();
        }
    }

    private static readonly RaycastHit[] s_probeHits = new RaycastHit[16];
    private static readonly float[] s_wheelY = new float[4];
    private static readonly float[] s_wheelCur = new float[4];
    private static readonly float[] s_wheelNow = new float[4];
    private static readonly float[] s_wheelNext = new float[4];
    private static readonly string[] s_wheelWhy = new string[4];

    /// <summary>
    /// For each wheel, finds the ground now and at the next position, and the reason it can't roll,
    /// if any. Then FillWheels chooses the heights to fit, and GroundPlane fits the slope and level
    /// under all four. The first wheel's reason found is returned, or a general one when there is
    /// no ground to fit.
    /// </summary>
    private string Ground(Vector3 at, float yaw, out float slopeX, out float slopeZ, out float height)
    {
        DriveMasks();
        Quaternion heading = Quaternion.Euler(0f, yaw, 0f);
        string miss = null;
        for (int w = 0; w < 4; w++)
        {
            Vector3 wheel = LiftDesign.WheelAt(w);
            Vector3 atNow = transform.TransformPoint(wheel);
            float cur = atNow.y;
            s_wheelCur[w] = cur;
            s_wheelNow[w] = FeelGround(atNow, transform.rotation, cur);
            s_wheelNext[w] = FeelGround(at + heading * wheel, heading, cur);
            s_wheelWhy[w] = LiftDesign.WheelRolls(cur, s_wheelNow[w], s_wheelNext[w]);
            if (s_wheelWhy[w] != null && miss == null)
            {
                miss = s_wheelWhy[w] + " under the " + WheelNames[w] + " wheel";
            }
        }

        if (!LiftDesign.FillWheels(s_wheelNext, s_wheelCur, s_wheelY) && miss == null)
        {
            miss = "no ground under its wheels";
        }

        LiftDesign.GroundPlane(s_wheelY, out slopeX, out slopeZ, out height);
        return miss;
    }

    private static string WheelDetail()
    {
        System.Text.StringBuilder s = new System.Text.StringBuilder();
        for (int w = 0; w < 4; w++)
        {
            if (w > 0)
            {
                s.Append("; ");
            }

            s.Append(WheelNames[w] + " at " + F2(s_wheelCur[w]) + ", ground " + F2(s_wheelNow[w]) + " now, " + F2(s_wheelNext[w]) + " next"
                     + (s_wheelWhy[w] != null ? " (" + s_wheelWhy[w] + ")" : ""));
        }

        return s.ToString();
    }

    private static string F2(float v)
    {
        return float.IsNaN(v) ? "none" : v.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Highest ground among the wheel's feel points. Each ray starts 1.5 m above the wheel's
    /// current height and runs 2.2 m, down to 0.7 m below it. Hits up to 0.4 m above the wheel
    /// count as ground, and the highest is used; a higher hit counts only when nothing lies below
    /// that limit, and then the lowest is used. Returns NaN if nothing was found.
    /// </summary>
    private float FeelGround(Vector3 at, Quaternion rot, float cur)
    {
        float best = float.NaN;
        float ceiling = cur + 0.35f + 0.05f;
        float from = cur + 1.5f;
        float run = 1.5f + 0.35f + 0.35f;
        foreach (Vector3 feel in LiftDesign.WheelFeel)
        {
            Vector3 start = at + rot * feel;
            start.y = from;
            int n = Physics.RaycastNonAlloc(start, Vector3.down, s_probeHits, run, s_groundMask, QueryTriggerInteraction.Ignore);
            float below = float.NegativeInfinity;
            float above = float.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                Collider c = s_probeHits[i].collider;
                if (c == null || Own(c))
                {
                    continue;
                }

                if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic)
                {
                    continue;
                }

                if (c.GetComponentInParent<Character>() != null)
                {
                    continue;
                }

                float height = s_probeHits[i].point.y;
                if (height <= ceiling)
                {
                    below = Math.Max(below, height);
                }
                else
                {
                    above = Math.Min(above, height);
                }
            }

            float ground = below > float.NegativeInfinity ? below : above < float.PositiveInfinity ? above : float.NaN;
            if (!float.IsNaN(ground) && (float.IsNaN(best) || ground > best))
            {
                best = ground;
            }
        }

        return best;
    }

    /// <summary>
    /// A level below -1000 means no water. Driving is refused only into water deeper than 0.4 m
    /// that is also deeper than where the lift is now, so it can still drive out of deep water.
    /// </summary>
    private string Water(Vector3 next)
    {
        float surface = Floating.GetLiquidLevel(next, 1f, LiquidType.Water);
        if (surface < -1000f)
        {
            return null;
        }

        float deep = surface - next.y;
        if (deep <= 0.4f)
        {
            return null;
        }

        float hereDeep = Floating.GetLiquidLevel(transform.position, 1f, LiquidType.Water) - transform.position.y;
        return deep > hereDeep + 0.001f ? "the water is too deep" : null;
    }

    /// <summary>
    /// Checks two boxes at the next pose, the body at this deck height (with or without riders) and
    /// the pump low down, and names the first thing found in either.
    /// </summary>
    private bool Obstacle(Vector3 next, Quaternion rot, float h, out string what)
    {
        DriveMasks();
        what = "";
        List<Character> riders = Riders(h, 0.3f);
        Vector3 min;
        Vector3 max;
        LiftDesign.DriveBox(h, riders.Count > 0, out min, out max);
        if (InTheWay(min, max, next, rot, riders, out what))
        {
            return true;
        }

        LiftDesign.PumpDriveBox(out min, out max);
        if (InTheWay(min, max, next, rot, riders, out what))
        {
            what = what + ", low down at the pump";
            return true;
        }

        return false;
    }

    /// <summary>
    /// True when something new would overlap the box at the next pose. Colliders that already
    /// overlap are ignored unless they lie ahead in the direction of travel, so the lift can drive
    /// away from what it touches. Riders and loose bodies never block.
    /// </summary>
    private bool InTheWay(Vector3 min, Vector3 max, Vector3 next, Quaternion rot, List<Character> riders, out string what)
    {
        what = "";
        Vector3 localC = (min + max) * 0.5f;
        Vector3 half = (max - min) * 0.5f;
        int now = Physics.OverlapBoxNonAlloc(transform.TransformPoint(localC), half, s_boxNow, transform.rotation,
            s_blockMask, QueryTriggerInteraction.Ignore);
        // A full buffer means more colliders may be there than were returned.
        if (now >= s_boxNow.Length)
        {
            if (s_boxLogs++ < 2)
            {
                ScissorLiftPlugin.Log.LogWarning("Lift at " + Where() + ": more than " + s_boxNow.Length
                                                 + " things round it while driving; some may be missed.");
            }
        }

        s_already.Clear();
        for (int i = 0; i < now; i++)
        {
            if (s_boxNow[i] != null)
            {
                s_already.Add(s_boxNow[i]);
            }
        }

        Vector3 nowCenter = transform.TransformPoint(localC);
        Vector3 nextCenter = next + rot * localC;
        Vector3 moving = nextCenter - nowCenter;
        int n = Physics.OverlapBoxNonAlloc(nextCenter, half, s_boxNext, rot, s_blockMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Collider c = s_boxNext[i];
            if (c == null || Own(c))
            {
                continue;
            }

            if (s_already.Contains(c) && Vector3.Dot(c.bounds.center - nowCenter, moving) <= 0f)
            {
                continue;
            }

            Character who = c.GetComponentInParent<Character>();
            if (who == null && c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic)
            {
                continue;
            }

            if (who != null && riders.Contains(who))
            {
                continue;
            }

            what = who != null ? who.GetHoverName() : Utils.GetPrefabName(c.transform.root.gameObject);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Clears the building support cache on the lift's WearNTear through reflection, so support is
    /// worked out again at its new place. The field and method are looked up once for all lifts; if
    /// either is missing, only that part is skipped.
    /// </summary>
    private void ResetWear()
    {
        try
        {
            WearNTear w = GetComponent<WearNTear>();
            if (w == null)
            {
                return;
            }

            if (!s_wearLooked)
            {
                s_wearLooked = true;
                s_wearColliders = AccessTools.Field(typeof(WearNTear), "m_colliders");
                s_clearSupport = AccessTools.Method(typeof(WearNTear), "ClearCachedSupport");
                if (s_wearColliders == null || s_clearSupport == null)
                {
                    ScissorLiftPlugin.Log.LogWarning("A driven lift's support can't be worked out again (the game's WearNTear changed): "
                                                     + (s_wearColliders == null ? "no m_colliders " : "")
                                                     + (s_clearSupport == null ? "no ClearCachedSupport" : ""));
                }
            }

            if (s_wearColliders != null)
            {
                s_wearColliders.SetValue(w, null);
            }

            if (s_clearSupport != null)
            {
                s_clearSupport.Invoke(w, null);
            }
        }
        catch (Exception e)
        {
            if (s_failLogged++ < 3)
            {
                ScissorLiftPlugin.Log.LogWarning("Resetting a driven lift's support failed: " + e.Message);
            }
        }
    }

    private static FieldInfo s_wearColliders;
    private static MethodInfo s_clearSupport;
    private static bool s_wearLooked;

    /// <summary>
    /// Called by the game when the player stops controlling the lift.
    /// </summary>
    public void OnUseStop(Player player)
    {
        if (player == null)
        {
            return;
        }

        LetGo(player.GetPlayerID(), "let go");
    }

    /// <summary>
    /// Called with the player's movement input while driving. If another player holds the stick for
    /// more than 0.5 s, this player lets go. Otherwise this game takes ownership, so that DriveStep
    /// runs here, claims a free stick, and stores the input with its time.
    /// </summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (!IsValid())
        {
            return;
        }

        Player local = Player.m_localPlayer;
        if (local == null)
        {
            return;
        }

        long id = local.GetPlayerID();
        long holder = Driver;
        if (holder != 0L && holder != id)
        {
            if (m_otherDriverSince < 0f)
            {
                m_otherDriverSince = Time.time;
            }
            else if (Time.time - m_otherDriverSince > 0.5f)
            {
                m_otherDriverSince = -1f;
                Player other = Player.GetPlayer(holder);
                Tell(local, other != null ? other.GetPlayerName() + " is driving the lift." : "Someone else is driving the lift.");
                if (LogMore())
                {
                    ScissorLiftPlugin.Log.LogInfo("Scissor lift at " + Where() + ": " + local.GetPlayerName()
                                                  + " lets go, " + (other != null ? other.GetPlayerName() : "another player") + " drives it.");
                }

                LetGoOnPurpose(local);
            }

            return;
        }

        m_otherDriverSince = -1f;
        if (!m_nview.IsOwner())
        {
            m_nview.ClaimOwnership();
        }

        if (holder == 0L)
        {
            Zdo.Set(KeyDriver, id);
        }

        m_driveInput = moveDir;
        m_driveRun = run;
        m_driveInputTime = Time.time;
    }

    /// <summary>
    /// The game turns this object instead of the lift, so the lift's own transform stays under
    /// DriveStep's control.
    /// </summary>
    public Component GetControlledComponent()
    {
        return m_face != null ? m_face : this;
    }

    public Vector3 GetPosition()
    {
        return m_stick != null ? m_stick.position : transform.position;
    }

    /// <summary>
    /// this != null uses Unity's check for destroyed objects. A fallen lift reports itself as not
    /// valid for control.
    /// </summary>
    public bool IsValid()
    {
        return this != null && Valid && !Fallen;
    }

    /// <summary>
    /// Times are shared-clock seconds. State 0 is standing, 1 is fallen (moving or lying still) and
    /// 2 is standing back up.
    /// </summary>
    private struct Fall
    {
        internal int State;
        internal double Start;
        internal double StandStart;
        internal float Dur;
        internal float Angle;
        internal Vector3 Pivot;
        internal Vector3 Axis;
        internal Vector3 Shift;
        internal Vector3 Pos;
        internal Quaternion Rot;
    }

    /// <summary>
    /// A snapshot of the move in the ZDO, rebuilt by ReadState. Set is false until a move has been
    /// written.
    /// </summary>
    private struct State
    {
        internal bool Set;
        internal float From;
        internal float Vel;
        internal float To;
        internal float Speed;
        internal float Accel;
        internal double Start;
        internal int Dir;
        internal int Seq;
        internal int Blocked;
    }
}
