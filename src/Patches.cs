using System;
using HarmonyLib;
using UnityEngine;

namespace ScissorLift
{
    // A lift that still has a rider may not be removed.
    [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
    internal static class LiftPatches
    {
        [HarmonyPostfix]
        private static void NotWithRiders(Piece __instance, ref bool __result)
        {
            // This only turns a true into false. A removal already refused, or a null piece, is
            // left alone.
            if (!__result || __instance == null)
            {
                return;
            }

            Lift lift = __instance.GetComponent<Lift>();
            if (lift != null && lift.HasRiders())
            {
                __result = false;
            }
        }
    }

    // Supports holding the deck keys while driving: a "Use" press that would end the ridden lift's control is ignored
    // while a deck key is held.
    [HarmonyPatch(typeof(Player), "StopDoodadControl")]
    internal static class DriveKeyPatches
    {
        private static int s_kept;
        private static int s_letGo;

        // Set around a call made by the lift itself, so that stop always goes through.
        internal static bool OnPurpose;
        internal static string LastCause = "";

        [HarmonyPrefix]
        private static bool KeepStick(Player __instance)
        {
            try
            {
                // This is reset on every call, so a stale cause from an earlier stop is never
                // read.
                LastCause = "";

                // Only the local player's control of a valid lift is considered. Every other stop
                // runs unchanged.
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return true;
                }

                Lift lift = __instance.GetDoodadController() as Lift;
                if (lift == null || !lift.IsValid())
                {
                    return true;
                }

                // Stops the lift asks for itself are never blocked, even with deck keys held.
                if (OnPurpose)
                {
                    LastCause = "the lift";
                    return true;
                }

                // Now is true only inside the local player's Update this frame, so the press is
                // tied to that update.
                bool inPlayerUpdate = UseContext.Now;
                bool useDown = ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
                bool deckUp = ScissorLiftPlugin.DeckUpHeld();
                bool deckDown = ScissorLiftPlugin.DeckDownHeld();

                if (LiftDesign.KeepStick(ScissorLiftPlugin.DeckKeysOn, deckUp, deckDown, inPlayerUpdate, useDown))
                {
                    string keyName = KeyCheck.UsePressName(useDown);
                    DriveStats.Kept(useDown);
                    if (s_kept++ < 5) ScissorLiftPlugin.Log.LogInfo("Driving a lift: " + keyName + " counted as the game's use key,"
                        + " which would let go of the stick; " + (deckUp && deckDown ? "both deck keys are" : deckUp ? "the deck up key (" + ScissorLiftPlugin.DeckUpKey.Value + ") is"
                        : "the deck down key (" + ScissorLiftPlugin.DeckDownKey.Value + ") is") + " held, so the stick is kept (jump to let go).");
                    // Returning false skips the game's StopDoodadControl, so the player keeps hold
                    // of the stick.
                    return false;
                }

                LastCause = Cause(inPlayerUpdate, useDown);
                DriveStats.LetGo(LastCause);
                if (s_letGo++ < 10) ScissorLiftPlugin.Log.LogInfo("Driving a lift: the game lets go of the stick (" + LastCause
                    + "; deck keys " + (ScissorLiftPlugin.DeckKeysOn ? "on" : "off") + ", deck up key held " + deckUp + ", deck down key held " + deckDown + ").");
                return true;
            }
            catch (Exception e)
            {
                // A check that failed may not stop the game's own handling.
                ScissorLiftPlugin.Log.LogDebug("Checking the drive stick failed: " + e.Message);
                // On any error, the game's own stop goes ahead.
                return true;
            }
        }

        // Why the stick comes undone: a use press during the player's update, a held jump or attack, the game's physics step,
        // or else the game or another mod.
        private static string Cause(bool inPlayerUpdate, bool useDown)
        {
            if (inPlayerUpdate)
            {
                return "a use press: " + KeyCheck.UsePressName(useDown);
            }

            try
            {
                // Input reads can throw, for example before input is set up. The cause then falls
                // through to the generic text.
                if (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"))
                {
                    return "jump";
                }
                if (ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack") || ZInput.GetButton("SecondaryAttack"))
                {
                    return "attack";
                }
            }
            catch (Exception) { }

            // A stop from a FixedUpdate comes from the game's physics step and not from a key
            // press.
            return Time.inFixedTimeStep ? "the game, in a physics step (dodge, too far from the stick, or the lift went)" : "the game or another mod";
        }
    }

    // Whether the local player's Update is running now. The frame is saved too, so a flag left set in an earlier frame
    // doesn't count.
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class UseContext
    {
        private static int s_frame = -1;
        private static bool s_on;

        internal static bool Now
        {
            // The frame check keeps a flag left set, for example when Update threw before the
            // postfix ran, from counting in later frames.
            get { return s_on && s_frame == Time.frameCount; }
        }

        [HarmonyPrefix]
        private static void Before(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                s_on = true;
                s_frame = Time.frameCount;
            }
        }

        [HarmonyPostfix]
        private static void After()
        {
            // This clears the flag for any player. Only the local player ever sets it.
            s_on = false;
        }
    }
}
