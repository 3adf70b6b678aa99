/*
 * Tests a scissor lift plugin by stepping the game frame by frame and asserting what a player
 * sees: lift and deck positions, messages, key hints and log lines. Drive builds a fuelled lift
 * with the player on its deck holding its stick, and most tests then hold keys through Keys and
 * run the game for some seconds with Engine.Run. Tests that read log summaries call FreshProcess
 * first, because three plugin classes keep counters and log-once flags in static fields that
 * persist across the games run in one test process. A setup must load or build the world before it
 * places, fuels or presses anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using Xunit;

namespace ScissorLift.Tests
{
    // Issue 6, jobs 10 (driving), 11 (deck keys), 12 (key hints), 18 (minute logs) and 19 (key bindings).
    public class DrivingTests
    {
        /// <summary>
        /// Prefix of an info-level line from the ScissorLift log source, so the log assertions can
        /// match whole lines.
        /// </summary>
        private const string Info = "[Info   :ScissorLift] ";

        private static Player P { get { return World.Player; } }

        private static bool Driving(Lift lift)
        {
            // The player drives a lift only while that lift is its doodad controller; once the
            // player lets go, the controller is null.
            return P.GetDoodadController() == (IDoodadController)lift;
        }

        // A fuelled lift at (0, 0, 3) facing +z, the player on its deck holding its stick.
        private static Lift Drive(string cfg = null, int coal = 5)
        {
            Lift lift = World.Fuelled(coal, cfg);
            // The player must be on the deck first: pressing the stick from the ground only shows
            // a message.
            World.StandOn(lift);
            World.Press(lift, LiftLook.DriveName);
            return lift;
        }

        // One frame with the key pressed, then let go of it.
        private static void Tap(KeyCode k)
        {
            // The first step sees the key down and the second sees it up, so a later Tap counts as
            // a new press.
            Keys.Hold(k);
            Engine.Step();
            Keys.Release(k);
            Engine.Step();
        }

        // A new game process: these plugin classes keep, for the whole process, what they counted and
        // what they log only once, and the tests run many games in one process.
        private static void FreshProcess()
        {
            foreach (Type t in new[] { typeof(KeyCheck), typeof(DriveStats), typeof(FuelStats) })
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Readonly fields can't be reassigned, so a dictionary held in one is emptied
                    // instead; other readonly fields are left as they are.
                    if (f.IsInitOnly)
                    {
                        (f.GetValue(null) as IDictionary)?.Clear();
                    }
                    else if (!f.IsLiteral)
                    {
                        // Every other non-const field goes back to its default: a zeroed struct
                        // for value types and null for reference types.
                        f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                    }
                }
            }
        }

        [Fact]
        public void TheStickIsTakenOnlyOnTheDeckOfAFuelledLift()
        {
            World.Load();
            Lift lift = World.Place(new Vector3(0f, 0f, 3f));
            P.transform.position = new Vector3(0f, 0f, 1f);
            World.Press(lift, LiftLook.DriveName);
            // The checks come in order: standing on the deck first, then fuel.
            Assert.Equal("Stand on the deck to drive the lift.", World.LastMessage());
            World.StandOn(lift);
            World.Press(lift, LiftLook.DriveName);
            Assert.Equal("The pump has no fuel: put Coal in it.", World.LastMessage());
            Assert.Null(P.GetDoodadController());
            World.Fuel(lift, 1, 1);
            World.StandOn(lift);
            // Press returns true only once the lift takes the player as its driver.
            Assert.True(World.Press(lift, LiftLook.DriveName));
            Assert.True(Driving(lift));
        }

        [Fact]
        public void ForwardDrivesOverFlatGroundOnFuel()
        {
            // One Coal takes a lift 5 m (Metres per fuel), its rider with it.
            Lift lift = Drive(coal: 1);
            Keys.Hold(KeyCode.W);
            Engine.Run(14f);
            // Starting at z = 3, one Coal's 5 m ends the lift at z = 8. At the 0.5 m/s shown in
            // RunDrivesFaster that takes 10 s, so 14 s is enough for the fuel to run out.
            Assert.Equal(8f, lift.transform.position.z, 0);
            Assert.Equal(0f, lift.transform.position.x, 2);
            // The player ends at the same z, so the rider moved with the deck.
            Assert.Equal(8f, P.transform.position.z, 0);
            Assert.Equal("The lift can't drive there: the pump is out of fuel.", World.LastMessage());
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void SteeringLeftTurnsItLeft()
        {
            Lift lift = Drive();
            Keys.Hold(KeyCode.W);
            Keys.Hold(KeyCode.A);
            Engine.Run(3f);
            // Facing +z, a left turn swings the heading and the path towards -x.
            Assert.True(lift.transform.forward.x < -0.2f, "heading " + lift.transform.forward);
            Assert.True(lift.transform.position.x < -0.2f, "at " + lift.transform.position);
        }

        [Fact]
        public void RunDrivesFaster()
        {
            Lift lift = Drive();
            Keys.Hold(KeyCode.W);
            // The first 2 s let the lift reach a steady speed before the measured 2 s.
            Engine.Run(2f);
            float z = lift.transform.position.z;
            Engine.Run(2f);
            float normal = lift.transform.position.z - z;
            Keys.Hold(KeyCode.LeftShift);
            Engine.Run(2f);
            z = lift.transform.position.z;
            Engine.Run(2f);
            // 1 m in 2 s is 0.5 m/s normally; with Run held it doubles to 2 m in 2 s.
            Assert.Equal(1f, normal, 1);
            Assert.Equal(2f, lift.transform.position.z - z, 1);
        }

        [Fact]
        public void StopsAtTheEdgeOfTheGround()
        {
            Lift lift = Drive();
            RaycastHit[] hit = new RaycastHit[4];
            // Finds the ground's box collider under the test area and takes the first hit as the
            // ground.
            Physics.RaycastNonAlloc(new Vector3(50f, 5f, 50f), Vector3.down, hit, 10f, LayerMask.GetMask("terrain"));
            // The ground now ends at z = 6.
            ((BoxCollider)hit[0].collider).size = new Vector3(200f, 1f, 12f);
            Keys.Hold(KeyCode.W);
            Engine.Run(8f);
            // The lift's middle stops about 1 m short of the ground's end, before its front wheels
            // roll off it.
            Assert.InRange(lift.transform.position.z, 4.5f, 5.5f);
            Assert.Equal("The lift can't drive there: an edge under the front left wheel.", World.LastMessage());
        }

        [Fact]
        public void StopsAtSomethingInTheWay()
        {
            Lift lift = Drive();
            GameObject box = new GameObject("Box");
            // The box goes on a solid layer so the lift's path check can hit it; a new BoxCollider
            // is a 1 m cube, so its near face is at z = 5.5.
            box.layer = LayerMask.NameToLayer("static_solid");
            box.AddComponent<BoxCollider>();
            box.transform.position = new Vector3(0f, 0.5f, 6f);
            Keys.Hold(KeyCode.W);
            Engine.Run(8f);
            // The lift's front (1 m ahead of its middle) stops at the box's face, z = 5.5.
            Assert.Equal(4.5f, lift.transform.position.z, 1);
            // The message names the blocking object by its GameObject name.
            Assert.Equal("The lift can't drive there: something is in the way (Box).", World.LastMessage());
        }

        [Fact]
        public void JumpingLetsGo()
        {
            Lift lift = Drive();
            Keys.Hold(KeyCode.W);
            Engine.Run(1f);
            Tap(KeyCode.Space);
            Assert.Null(P.GetDoodadController());
            float z = lift.transform.position.z;
            Engine.Run(2f);
            // W is still held, yet the lift no longer moves once the player has let go.
            Assert.Equal(z, lift.transform.position.z, 3);
        }

        [Fact]
        public void AGameNotOwningTheLiftFollowsItsStoredPose()
        {
            World.Load();
            Lift lift = World.Place(new Vector3(0f, 0f, 3f));
            ZDO zdo = lift.GetComponent<ZNetView>().GetZDO();
            // Another peer now owns the lift, so this game only follows the pose stored for it.
            zdo.SetOwner(2);
            zdo.SetPosition(new Vector3(0f, 0f, 5f));
            Engine.Step();
            // After one frame the lift is partway from 3 to 5, so it eases towards the stored
            // pose.
            Assert.InRange(lift.transform.position.z, 3.01f, 4.9f);
            Engine.Run(2f);
            Assert.Equal(5f, lift.transform.position.z, 3);
        }

        [Fact]
        public void HoldingTheDeckUpKeyRaisesTheDeckUntilLetGo()
        {
            Lift lift = Drive();
            float bottom = World.Deck(lift);
            // E is also the game's use key: held as a deck key, its press doesn't let go of the stick.
            Keys.Hold(ScissorLiftPlugin.DeckUpKey.Value.MainKey);
            Engine.Run(1.5f);
            Assert.True(Driving(lift));
            Assert.True(World.Deck(lift) > bottom + 0.8f, "deck at " + World.Deck(lift));
            Keys.ReleaseAll();
            // The extra second lets any remaining motion settle before measuring whether the deck
            // holds still.
            Engine.Run(1f);
            float stopped = World.Deck(lift);
            Engine.Run(2f);
            Assert.Equal(stopped, World.Deck(lift), 3);
            // The deck stays where it was left and doesn't sink back to the bottom.
            Assert.InRange(stopped, bottom + 0.8f, 3f);
        }

        [Fact]
        public void AUsePressLetsGoUnlessADeckKeyIsHeld()
        {
            // With deck up moved to R, E is only the use key, and Q is still deck down.
            Lift lift = Drive("[4 - Driving]\nDeck up key = R\n");
            Keys.Hold(KeyCode.Q);
            Tap(KeyCode.E);
            // While Q is held as a deck key, an E press keeps the stick.
            Assert.True(Driving(lift));
            Keys.Release(KeyCode.Q);
            Tap(KeyCode.E);
            Assert.Null(P.GetDoodadController());
        }

        [Fact]
        public void ADeckKeyHeldWhileTakingTheStickMovesNothingUntilReleased()
        {
            Lift lift = World.Fuelled(5);
            World.StandOn(lift);
            float bottom = World.Deck(lift);
            Keys.Hold(KeyCode.E);
            World.Press(lift, LiftLook.DriveName);
            Engine.Run(1.5f);
            Assert.True(Driving(lift));
            // A deck key already held when the stick is taken moves nothing, even after 1.5 s.
            Assert.Equal(bottom, World.Deck(lift), 3);
            Keys.Release(KeyCode.E);
            // A frame with the key up is needed before the next press counts.
            Engine.Step();
            Keys.Hold(KeyCode.E);
            Engine.Run(1.5f);
            Assert.True(World.Deck(lift) > bottom + 0.8f, "deck at " + World.Deck(lift));
        }

        [Fact]
        public void KeyHintsShowTheLiftsKeysWhileDriving()
        {
            Drive();
            Engine.Step();
            // The lift's hints sit in their own group under the game's KeyHints object.
            Transform root = TextInput.instance.transform.Find("KeyHints").Find("sylero_DriveHints");
            Assert.True(root.gameObject.activeInHierarchy);
            List<string> rows = new List<string>();
            foreach (Transform row in root)
            {
                List<string> hints = new List<string>();
                foreach (Transform h in row)
                {
                    hints.Add(h.Find("Text").GetComponent<TMP_Text>().text + "=" + h.Find("Key").GetComponent<TMP_Text>().text);
                }
                rows.Add(string.Join(", ", hints));
            }
            // Movement keys are read back through the game's localization, so the test holds for
            // any binding of them.
            Func<string, string> key = k => Localization.instance.Localize("$KEY_" + k);
            Assert.Equal(new[]
            {
                "Forward=" + key("Forward") + ", Back=" + key("Backward") + ", Steer left=" + key("Left") + ", Steer right=" + key("Right")
                    + ", Faster=" + key("Run") + ", Deck up=E",
                "Deck down=Q, Let go=" + key("Jump")
            }, rows);
            Tap(KeyCode.Space);
            // Letting go hides the group again.
            Assert.False(root.gameObject.activeInHierarchy);
        }

        [Fact]
        public void AMinuteOfDrivingAndFillingLogsOneSummaryOfEach()
        {
            // The counters start at zero, and no earlier test has used up the one-per-minute
            // summary.
            FreshProcess();
            Lift lift = Drive(coal: 2);
            // One second of E gives "deck up held 1" and one "use key" press that kept the stick.
            // The Space tap gives "let go: jump 1".
            Keys.Hold(KeyCode.E);
            Engine.Run(1f);
            Keys.Release(KeyCode.E);
            Engine.Run(2f);
            Tap(KeyCode.Space);
            // Running a full minute past the actions makes each summary be written, and the
            // asserts require exactly one line of each.
            Engine.Run(60f);
            Assert.Equal(new[] { Info + "Lift driving, last minute: deck up held 1, deck down 0; use presses that kept the stick 1 (use key) + 0 (other keys);"
                + " deck keys ignored after taking the stick 0; let go: jump 1." },
                ManualLogSource.Lines.FindAll(l => l.Contains("Lift driving, last minute:")));
            // Filling the lift with 2 Coal in Drive is counted as Coal put in from what was
            // carried.
            Assert.Equal(new[] { Info + "Lift pumps, last minute: Coal put in 2 from what was carried, 0 from the hotbar, 0 from chests nearby (0 by a held key);"
                + " full 0, none to put in 0, added by fill-all 0." },
                ManualLogSource.Lines.FindAll(l => l.Contains("Lift pumps, last minute:")));
        }

        [Fact]
        public void TakingTheStickLogsTheButtonsOnTheDeckKeysAndZenModLibsKey()
        {
            FreshProcess();
            // Deck down on LeftShift overlaps two game bindings, which the log line lists.
            World.Load("[4 - Driving]\nDeck down key = LeftShift\n");
            // Zen.ModLib's settings are on disk, but Zen.ModLib itself isn't loaded.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "ZenDragon.Zen.ModLib.cfg"), "[Input]\nAlternate Interact Key = Q\n");
            Lift lift = World.Place(new Vector3(0f, 0f, 3f));
            World.Fuel(lift, 1, 1);
            World.StandOn(lift);
            World.Press(lift, LiftLook.DriveName);
            Assert.Contains(Info + "Keys while driving a lift: Deck up key E: also Use; Deck down key LeftShift: also AltPlace, Run; jump (lets go) is Space."
                + " Keys: Zen.ModLib isn't installed, so no Alternate Interact key can let go of a lift's drive stick.", ManualLogSource.Lines);
        }
    }
}
