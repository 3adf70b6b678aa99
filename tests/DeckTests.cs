/*
 * Each test sets up a world through the World, GameWorld and Engine helpers and places a lift. It
 * then presses the lift's deck, pump or drive part as the player and advances the shared engine
 * clock with Engine.Run or Engine.Step. Finally it asserts on the deck's height, the player's
 * messages, the hover text, the log, item counts or the sounds played. World.Fuel takes the coal
 * the player carries and then the number of pump presses, as the fuel counts show: ten carried and
 * one press leave nine. The sound effects keep their counts in statics, so a test reads them
 * before acting and compares the differences.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ScissorLift.Tests
{
    // Issue 6's jobs 6-9 and 13-15: the deck going up and down, its top height, the pump's fuel (carried, held,
    // from the hotbar, from chests), falling over on a slope, the ramps and the sounds.
    public class DeckTests
    {
        /// <summary>
        /// Inventory counts go by this token, while AddItem below is given the plain name Coal.
        /// </summary>
        private const string Coal = "$item_coal";

        private static int Carried()
        {
            return World.Player.GetInventory().CountItems(Coal);
        }

        /// <summary>
        /// Places a wooden chest at the point and stocks it with the given coal, for the tests that
        /// fuel from chests.
        /// </summary>
        private static Container Chest(Vector3 at, int coal)
        {
            Container chest = GameWorld.Place("piece_chest_wood", at, Quaternion.identity).GetComponent<Container>();
            chest.GetInventory().AddItem("Coal", coal);
            return chest;
        }

        // The height of the ramp under a point 1.6 m out from the lift's centre on that side, or NaN for none.
        private static float RampAt(Lift lift, Vector3 side)
        {
            RaycastHit[] hits = new RaycastHit[16];
            // The ray starts 3 m above the point, in the lift's own frame, and runs 5 m down on
            // all layers (-1). Starting above matters because the stub's ray test misses a box it
            // starts inside.
            int n = Physics.RaycastNonAlloc(lift.transform.TransformPoint(side * 1.6f + Vector3.up * 3f), Vector3.down, hits, 5f, -1);
            // Other colliders under the point, such as the ground, are dropped; of several ramp
            // hits, the highest point wins.
            RaycastHit[] ramps = hits.Take(n).Where(h => h.collider.name == "sylero_sl_ramp").ToArray();
            return ramps.Length == 0 ? float.NaN : ramps.Max(h => h.point.y);
        }

        private static int Beeps(Lift lift, bool fast)
        {
            Transform beep = World.Part(lift, "sylero_sl_beep");
            string clip = fast ? "sylero_sl_beep_fast" : "sylero_sl_beep";
            // Counts the one-shots on the beep part whose clip has the steady or the fast name; a
            // lift without that part gives 0.
            return beep == null ? 0 : beep.GetComponent<AudioSource>().PlayedOneShots.Count(c => c.name == clip);
        }

        [Fact]
        public void EGoesUpOverTimeEStopsItAndShiftEBringsTheRiderDown()
        {
            Lift lift = World.Fuelled(2);
            World.StandOn(lift);
            World.Press(lift, LiftLook.DeckName);
            Engine.Run(1f);
            Assert.InRange(World.Deck(lift), 1f, 2f);
            // A second press stops the deck, and the extra second after reading its height shows
            // it stays put.
            World.Press(lift, LiftLook.DeckName);
            Engine.Run(1f);
            float stopped = World.Deck(lift);
            Engine.Run(1f);
            Assert.Equal(stopped, World.Deck(lift));
            Assert.InRange(stopped, 1f, 2.5f);
            // The alt press (Shift-E) brings the deck back to its folded 0.6 m and carries the
            // rider down with it; Assert.Equal's last argument is the number of decimal places
            // compared.
            World.Press(lift, LiftLook.DeckName, alt: true);
            Engine.Run(4f);
            Assert.Equal(0.6f, World.Deck(lift), 2);
            Assert.Equal(0.6f, World.Player.transform.position.y, 1);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void InAWorldWhoseServerClockDiffersFromTheLastTheDeckRisesAtItsPace()
        {
            Lift first = World.Fuelled(2);
            World.Press(first, LiftLook.DeckName);
            Engine.Run(1f);
            float risen = World.Deck(first);
            // A fresh world with the server time set to 0.9 must give the same rise in one second
            // as the first lift, so the pace follows elapsed time and not the clock's value.
            World.Load();
            ZNet.instance.m_worldTime = 0.9;
            Lift lift = World.Place(new Vector3(0f, 0f, 3f));
            World.Fuel(lift, 2, 2);
            World.Press(lift, LiftLook.DeckName);
            Engine.Run(1f);
            Assert.Equal(risen, World.Deck(lift), 2);
        }

        [Fact]
        public void DeckRefusesToGoUpWithoutFuelAndSaysWhenAtItsTop()
        {
            World.Load();
            Lift lift = World.Place(new Vector3(0f, 0f, 3f));
            // With no coal the press only answers, and two seconds later the deck is still at 0.6
            // m.
            World.Press(lift, LiftLook.DeckName);
            Engine.Run(2f);
            Assert.Equal("The pump has no fuel: put Coal in it.", World.LastMessage());
            Assert.Equal(0.6f, World.Deck(lift), 2);
            // One coal covers the 3.4 m from 0.6 m to the 4 m top, since a coal gives 5 m as
            // GoingUpBurnsFuelByTheMetre checks; five seconds are enough to reach the top.
            World.Fuel(lift, 1, 1);
            World.Press(lift, LiftLook.DeckName);
            Engine.Run(5f);
            Assert.Equal(4f, World.Deck(lift), 2);
            World.Press(lift, LiftLook.DeckName);
            Assert.Equal("The deck is at its top.", World.LastMessage());
        }

        [Fact]
        public void SomethingAboveTheDeckStopsItShort()
        {
            Lift lift = World.Fuelled(2);
            GameObject beam = new GameObject("beam");
            beam.layer = LayerMask.NameToLayer("piece");
            beam.transform.position = new Vector3(0f, 3f, 3f);
            beam.AddComponent<BoxCollider>().size = new Vector3(1f, 0.2f, 1f);
            World.Press(lift, LiftLook.DeckName);
            Engine.Run(5f);
            // The beam's underside is at 2.9 m and a rider needs 1.3 m above the boards.
            Assert.InRange(World.Deck(lift), 1.2f, 1.6f);
            Assert.Equal("The lift stops: something is in the way.", World.LastMessage());
        }

        [Fact]
        public void ShiftEOnThePumpAsksTheTopHeightAndTheDeckGoesThere()
        {
            Lift lift = World.Fuelled(2);
            // Here Shift-E on the pump asks for the height; the next test, with fuel turned off,
            // asks on a plain E.
            World.Press(lift, LiftLook.PumpName, alt: true);
            Assert.Equal("Top height in metres (1 to 8)", TextInput.instance.m_topic);
            TextInput.instance.SetText("6");
            Assert.Equal("This lift now goes up to 6.0 m", World.LastMessage());
            Engine.Run(1f);
            World.Press(lift, LiftLook.DeckName);
            // Eight seconds lift the deck the 5.4 m from 0.6 m to the new 6 m top.
            Engine.Run(8f);
            Assert.Equal(6f, World.Deck(lift), 2);
        }

        [Fact]
        public void WithoutFuelEOnThePumpAsksAndBadOrTooHighHeightsAreAnswered()
        {
            // The string is a config section and key that turns the fuel need off.
            World.Load("[3 - Fuel and oil]\nLifts need fuel = false");
            Lift lift = World.Place(new Vector3(0f, 0f, 3f));
            World.Press(lift, LiftLook.PumpName);
            Assert.True(TextInput.IsVisible());
            TextInput.instance.SetText("abc");
            Assert.Equal("Type a height in metres, like 4", World.LastMessage());
            World.Press(lift, LiftLook.PumpName);
            // 30 is above the 8 m limit and is clamped to it, which the hover text then shows.
            TextInput.instance.SetText("30");
            Assert.Equal("This lift now goes up to 8.0 m (the highest allowed)", World.LastMessage());
            Assert.Contains("Top height 8.0 m", World.Hover(lift, LiftLook.PumpName));
        }

        [Fact]
        public void EOnThePumpPutsInOneCoalAndHoldingEAddsMoreAtTheGamesPace()
        {
            World.Load();
            Lift lift = World.Place(new Vector3(0f, 0f, 3f));
            // Ten carried and one press: one coal goes in and nine stay.
            World.Fuel(lift, 10, 1);
            Assert.Equal("Added Coal", World.LastMessage());
            Assert.Equal(9, Carried());
            // Held for a second: the smelter's switch repeats every 0.2 s.
            for (int i = 0; i < 50; i++)
            {
                lift.Interact(World.Player, true, false);
                Engine.Step();
            }

            // Fifty steps make the second, so five repeats at 0.2 s add five more coal: nine
            // carried become four, and the pump holds 1 + 5 = 6 of 20.
            Assert.Equal(4, Carried());
            Assert.StartsWith("Lift pump (Coal 6/20)", World.Hover(lift, LiftLook.PumpName));
        }

        [Fact]
        public void FullPumpSaysItsFullAndNoCoalSaysSo()
        {
            World.Load("[3 - Fuel and oil]\nPump holds = 2");
            Lift lift = World.Place(new Vector3(0f, 0f, 3f));
            // With the pump holding 2, three presses on two carried coal give two adds and then
            // the full message.
            World.Fuel(lift, 2, 3);
            Assert.Equal(new[] { "Added Coal", "Added Coal", "It's full" }, World.Player.Messages.TakeLast(3));
            Lift other = World.Place(new Vector3(8f, 0f, 3f));
            World.Fuel(other, 0, 1);
            Assert.Equal("You don't have any Coal", World.LastMessage());
        }

        [Fact]
        public void CoalUsedFromTheHotbarGoesIn()
        {
            World.Load();
            Lift lift = World.Place(new Vector3(0f, 0f, 3f));
            ItemDrop.ItemData coal = World.Player.GetInventory().AddItem("Coal", 3);
            // UseItem returns true when the hotbar coal is taken: three become two and the pump
            // holds one.
            Assert.True(lift.UseItem(World.Player, coal));
            Assert.Equal("Added Coal", World.LastMessage());
            Assert.Equal(2, Carried());
            Assert.StartsWith("Lift pump (Coal 1/20)", World.Hover(lift, LiftLook.PumpName));
        }

        [Fact]
        public void WithStationFillOffOnePressPutsInAllThatFits()
        {
            World.Load("[3 - Fuel and oil]\nFill the pump like a station = false");
            Lift lift = World.Place(new Vector3(0f, 0f, 3f));
            // One press moves as much as fits: 20 of the 25 carried go in and five stay.
            World.Fuel(lift, 25, 1);
            Assert.Equal("Put 20 Coal in the pump.", World.LastMessage());
            Assert.Equal(5, Carried());
        }

        [Fact]
        public void GoingUpBurnsFuelByTheMetre()
        {
            Lift lift = World.Fuelled(1);
            Assert.Contains("fuel for about 5.0 m", World.Hover(lift, LiftLook.PumpName));
            World.Press(lift, LiftLook.DeckName);
            Engine.Run(5f);
            // 3.4 m climbed of the 5 m one Coal gives.
            Assert.Contains("fuel for about 1.6 m", World.Hover(lift, LiftLook.PumpName));
        }

        [Fact]
        public void WithNoneCarriedAPressTakesOneCoalFromAChestInRangeOnly()
        {
            World.Load();
            Lift lift = World.Place(new Vector3(0f, 0f, 3f));
            Container near = Chest(new Vector3(5f, 0f, 3f), 1);
            Container far = Chest(new Vector3(22f, 0f, 3f), 5);
            // Nothing carried and two presses: the first takes the single coal from the chest 5 m
            // away, and the second finds none, since the chest 22 m away is out of range.
            World.Fuel(lift, 0, 2);
            Assert.Equal(new[] { "Added Coal", "You don't have any Coal" }, World.Player.Messages.TakeLast(2));
            Assert.Equal(0, near.GetInventory().CountItems(Coal));
            Assert.Equal(5, far.GetInventory().CountItems(Coal));
        }

        [Fact]
        public void FillAllKeyWithEFillsFromWhatIsCarriedThenTheChests()
        {
            World.Load();
            // Both log lines show that the other mod was found at load and its fill-all key was
            // read.
            Assert.Contains("AzuCraftyBoxes 1.0.0 found: E on a lift's pump takes what the player doesn't carry from chests nearby", World.Log);
            Assert.Contains("Its fill-all key LeftControl + E fills a pump from the inventory and chests", World.Log);
            Lift lift = World.Place(new Vector3(0f, 0f, 3f));
            Container chest = Chest(new Vector3(5f, 0f, 3f), 30);
            // LeftControl held with E is the fill-all key: the 5 carried plus 15 of the chest's 30
            // make the 20 the pump holds.
            Keys.Hold(KeyCode.LeftControl);
            World.Fuel(lift, 5, 1);
            Keys.Release(KeyCode.LeftControl);
            Assert.Equal("Added Coal x20", World.LastMessage());
            Assert.Equal(0, Carried());
            Assert.Equal(15, chest.GetInventory().CountItems(Coal));
        }

        [Fact]
        public void OnASteepSlopeTheRisingLiftWarnsFallsOverAndEStandsItUp()
        {
            World.Load("[3 - Fuel and oil]\nLifts need fuel = false");
            Quaternion slope = Quaternion.Euler(0f, 0f, 20f);
            RaycastHit[] hits = new RaycastHit[4];
            // The terrain mask leaves only the ground collider, so hits[0] is the ground; tilting
            // it 20 degrees about z makes the slope the lift stands on.
            Physics.RaycastNonAlloc(new Vector3(0f, 5f, 50f), Vector3.down, hits, 10f, LayerMask.GetMask("terrain"));
            hits[0].collider.transform.rotation = slope;
            Lift lift = GameWorld.Place(ScissorLiftPlugin.PiecePrefabName, new Vector3(0f, 0f, 3f), slope).GetComponent<Lift>();
            Engine.Step();
            World.Press(lift, LiftLook.DeckName);
            Engine.Run(6f);
            // The leaning warning must come before the falling-over message; IndexOf gives -1 for
            // a missing message, which the range rejects.
            int warned = World.Player.Messages.IndexOf("The lift is leaning dangerously!");
            Assert.InRange(warned, 0, World.Player.Messages.IndexOf("A scissor lift falls over!") - 1);
            Assert.Contains("FALLS OVER to its left: its deck went up too high for the slope", World.Log);
            Assert.Contains("Fallen over", World.Hover(lift, LiftLook.DeckName));
            // E on the fallen lift stands it up: the deck is folded again and the lift is back
            // within half a degree of the slope.
            World.Press(lift, LiftLook.DeckName);
            Engine.Run(3f);
            Assert.Contains("Deck at 0.6 m", World.Hover(lift, LiftLook.DeckName));
            Assert.True(Quaternion.Angle(slope, lift.transform.rotation) < 0.5f);
        }

        [Fact]
        public void RampsLeadOntoTheFoldedDeckAndAreOffWhileItIsUp()
        {
            Lift lift = World.Fuelled(1);
            // The front, left and right each have a ramp, while the back has none.
            foreach (Vector3 side in new[] { Vector3.forward, Vector3.left, Vector3.right })
            {
                // A 26 degree slope from the ground to the 0.6 m deck passes 0.3 m up here.
                Assert.InRange(RampAt(lift, side), 0.2f, 0.4f);
            }

            Assert.True(float.IsNaN(RampAt(lift, Vector3.back)));
            World.Press(lift, LiftLook.DeckName);
            Engine.Run(1f);
            Assert.True(float.IsNaN(RampAt(lift, Vector3.forward)));
        }

        [Fact]
        public void CreakPlaysWhileTheDeckMovesClanksMarkStartAndStopAndFuelSounds()
        {
            Lift lift = World.Fuelled(1);
            // The effect counters are shared, so their counts are read first and the asserts
            // compare the differences.
            int start = LiftLook.StartEffect.Played.Count;
            int stop = LiftLook.StopEffect.Played.Count;
            int fuel = LiftLook.FuelEffect.Played.Count;
            World.Press(lift, LiftLook.DeckName);
            Engine.Run(1f);
            AudioSource creak = World.Part(lift, "sylero_sl_creak").GetComponent<AudioSource>();
            Assert.True(creak.isPlaying);
            Assert.Equal(start + 1, LiftLook.StartEffect.Played.Count);
            Assert.Equal(stop, LiftLook.StopEffect.Played.Count);
            // Four more seconds bring the deck to its top, where the creak ends and one stop clank
            // plays; on level ground no fast beep sounds.
            Engine.Run(4f);
            Assert.False(creak.isPlaying);
            Assert.Equal(stop + 1, LiftLook.StopEffect.Played.Count);
            Assert.Equal(0, Beeps(lift, true));
            // Adding one coal plays the fuel sound once.
            World.Fuel(lift, 1, 1);
            Assert.Equal(fuel + 1, LiftLook.FuelEffect.Played.Count);
        }

        [Fact]
        public void DrivingBeepsSteadilyOnlyWithSteadyBeepsOn()
        {
            Lift lift = World.Fuelled(2);
            World.StandOn(lift);
            World.Press(lift, LiftLook.DriveName);
            Keys.Hold(KeyCode.W);
            // A second and a half of driving with steady beeps off gives no steady beeps.
            Engine.Run(1.5f);
            Assert.Equal(0, Beeps(lift, false));
            // With the option on, two more seconds of driving give two or three steady beeps and
            // no fast ones.
            ScissorLiftPlugin.BeepDriving.Value = true;
            Engine.Run(2f);
            Keys.Release(KeyCode.W);
            Assert.InRange(Beeps(lift, false), 2, 3);
            Assert.Equal(0, Beeps(lift, true));
        }

        [Fact]
        public void AWheelOffTheGroundBeepsFastWhileTheDeckMoves()
        {
            World.Load();
            // At the ground's edge: its right wheels stand over nothing.
            Lift lift = World.Place(new Vector3(99.5f, 0f, 0f));
            World.Fuel(lift, 1, 1);
            World.Press(lift, LiftLook.DeckName);
            // Two seconds of the deck moving with a wheel over nothing give four to seven fast
            // beeps and no steady ones.
            Engine.Run(2f);
            Assert.InRange(Beeps(lift, true), 4, 7);
            Assert.Equal(0, Beeps(lift, false));
        }
    }
}
