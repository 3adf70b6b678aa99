/*
 * Runs the plugin in a test world and checks what players see. This covers the config file written
 * on load, the Harmony patches, the registered piece and its parts, and the Oil item and recipe.
 * It also covers build costs that follow config changes and the host's sync, hover text, blocking
 * removal while someone stands on the lift, and arms redrawn as the deck rises. World.Load takes
 * config text to start from, and Engine.Step and Engine.Run advance game time so the lift can
 * move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace ScissorLift.Tests
{
    // Issue 6's jobs 1-5, 16 and 17: loading, the piece, Oil, costs, hover text, removing and drawing.
    public class PieceTests
    {
        [Fact]
        public void LoadingWritesTheSettingsPatchesTheGameAndSaysWhatLiftsDo()
        {
            // Loads with settings changed in sections 1, 3 and 4.
            World.Load("[1 - Lifts]\nHighest lift = 6\nLift speed = 0.5\n[3 - Fuel and oil]\nFuel item = Wood\nMetres per fuel = 2\n[4 - Driving]\nLifts can be driven = false\n");
            Dictionary<string, int> keys = new Dictionary<string, int>();
            string section = null;
            // Counts, for each section header, the lines that hold " = " and aren't # comments,
            // which is the number of keys that section writes.
            foreach (string line in File.ReadAllLines(World.CfgFile))
            {
                if (line.StartsWith("["))
                {
                    section = line;
                    keys[section] = 0;
                }
                else if (!line.StartsWith("#") && line.Contains(" = "))
                {
                    keys[section]++;
                }
            }
            Assert.Equal(new Dictionary<string, int>
            {
                ["[1 - Lifts]"] = 5, ["[2 - Sound]"] = 4, ["[3 - Fuel and oil]"] = 8,
                ["[4 - Driving]"] = 8, ["[5 - Getting on]"] = 1, ["[6 - Screen]"] = 1
            }, keys);
            // The loaded value 6 is written back to the file.
            Assert.Contains("Highest lift = 6", File.ReadAllText(World.CfgFile));

            // Each of these four game methods must carry a Harmony patch owned by the plugin's
            // Guid.
            foreach (var m in new[] { (typeof(Piece), "CanBeRemoved"), (typeof(Player), "StopDoodadControl"), (typeof(Player), "Update"), (typeof(KeyHints), "UpdateHints") })
            {
                Patches info = Harmony.GetPatchInfo(AccessTools.Method(m.Item1, m.Item2));
                Assert.True(info != null && info.Owners.Contains(ScissorLiftPlugin.Guid), m.Item2 + " isn't patched");
            }
            Assert.DoesNotContain("can't be shown", World.Log);
            Assert.DoesNotContain(ManualLogSource.Lines, l => l.StartsWith("[Warning") || l.StartsWith("[Error"));
            // The loaded line reflects the settings given: 6.0 m, 0.5 m/s, Wood at 2 m each, and
            // driving off.
            Assert.Contains("ScissorLift 1.3.3 loaded. Lifts go up to 6.0 m at 0.5 m/s, burning Wood (2 m each, 20 in a pump), no driving;", World.Log);
        }

        [Fact]
        public void TheRegisteredPieceIsTheLiftOnTheHammerAtTheWorkbench()
        {
            World.Load();
            CustomPiece piece = PieceManager.Instance.GetPiece(ScissorLiftPlugin.PiecePrefabName);
            Assert.Equal("Hammer", piece.PieceTable);
            Assert.Equal("piece_workbench", piece.CraftingStation);
            Assert.Equal("Scissor lift", piece.Piece.m_name);
            Assert.Contains("built from wood_floor;", World.Log);
            Lift lift = piece.PiecePrefab.GetComponent<Lift>();
            Assert.NotNull(lift);
            // The deck, pump, post and drive stick each need a collider so they can be looked at
            // and pressed.
            foreach (string part in new[] { LiftLook.DeckName, LiftLook.PumpName, LiftLook.PostName, LiftLook.DriveName })
            {
                Assert.NotNull(World.Part(lift, part).GetComponent<Collider>());
            }
            Assert.NotNull(World.Part(lift, LiftLook.ArmsName).GetComponent<MeshFilter>().sharedMesh);
            // There are four wheels, each with its spinning child.
            for (int i = 0; i < 4; i++)
            {
                Assert.NotNull(World.Part(lift, LiftLook.WheelName + i).Find(LiftLook.SpinName));
            }
        }

        [Fact]
        public void OilIsAnItemMadeAtTheWorkbenchFromItsRecipe()
        {
            // The recipe is set from config as item:count pairs.
            World.Load("[3 - Fuel and oil]\nOil recipe = Coal:2,Resin:1\n");
            GameObject oil = ObjectDB.instance.GetItemPrefab(ScissorLiftPlugin.OilPrefabName);
            Assert.Equal("Oil", oil.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Recipe recipe = ObjectDB.instance.m_recipes.Find(r => r.m_item == oil.GetComponent<ItemDrop>());
            Assert.Equal("piece_workbench", recipe.m_craftingStationName);
            Assert.Equal("Coal 2, Resin 1", Cost(recipe.m_resources));
        }

        [Fact]
        public void TheLiftCostsItsRecipeAndOilAndFollowsChangesAndTheHostsSync()
        {
            World.Load();
            Piece piece = PieceManager.Instance.GetPiece(ScissorLiftPlugin.PiecePrefabName).Piece;
            // The default cost holds the recipe's items plus 2 Oil.
            Assert.Equal("FineWood 10, Wood 10, Iron 6, sylero_Oil 2", Cost(piece.m_resources));
            // Changing either setting at runtime rewrites the piece's resources at once.
            ScissorLiftPlugin.Recipe.Value = "Wood:5,Iron:1";
            ScissorLiftPlugin.OilToBuild.Value = 4;
            Assert.Equal("Wood 5, Iron 1, sylero_Oil 4", Cost(piece.m_resources));

            // The host's value arrives while the game's item list isn't filled: the cost is kept,
            // and set from it at the sync.
            GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
            // Wood is removed from the item list before the new value arrives, so the new cost
            // can't be built and the old one stays. Once Wood is back and the sync is announced,
            // the stored value is applied.
            ObjectDB.instance.m_items.Remove(wood);
            ScissorLiftPlugin.Recipe.Value = "Iron:2";
            Assert.Equal("Wood 5, Iron 1, sylero_Oil 4", Cost(piece.m_resources));
            ObjectDB.instance.m_items.Add(wood);
            SynchronizationManager.AnnounceConfigurationSynchronized();
            Assert.Equal("Iron 2, sylero_Oil 4", Cost(piece.m_resources));
        }

        [Fact]
        public void RecipeRulesLeaveOutMissingItemsFallBackAndKeepTheRecipesOwnOil()
        {
            World.Load();
            Piece piece = PieceManager.Instance.GetPiece(ScissorLiftPlugin.PiecePrefabName).Piece;
            ScissorLiftPlugin.Recipe.Value = "Wood:4,Unobtainium:3";
            // An unknown item is dropped with a log line, and the rest of the recipe stays.
            Assert.Equal("Wood 4, sylero_Oil 2", Cost(piece.m_resources));
            Assert.Contains("Recipe: there is no item called \"Unobtainium\", so it is left out.", World.Log);
            // A recipe with nothing usable falls back to the default; here that means an unknown
            // item, one with no count and one with a count of 0.
            ScissorLiftPlugin.Recipe.Value = "Unobtainium:3,Iron,Wood:0";
            Assert.Equal("FineWood 10, Wood 10, Iron 6, sylero_Oil 2", Cost(piece.m_resources));
            // Oil named in the recipe replaces OilToBuild's amount instead of adding a second Oil
            // entry.
            ScissorLiftPlugin.Recipe.Value = "Wood:2,sylero_Oil:5";
            Assert.Equal("Wood 2, sylero_Oil 5", Cost(piece.m_resources));
            ScissorLiftPlugin.Recipe.Value = "Wood:2";
            // With OilToBuild at 0 and no oil in the recipe, no oil is needed.
            ScissorLiftPlugin.OilToBuild.Value = 0;
            Assert.Equal("Wood 2", Cost(piece.m_resources));
        }

        [Fact]
        public void LookingAtEachPartShowsItsLinesAndKeys()
        {
            World.Load();
            // By default the fuel is Coal, the pump of 20 is empty, and the top is 4 m over a deck
            // folded at 0.6 m.
            Lift lift = World.Place(new Vector3(0f, 0f, 3f));
            Assert.Equal("Scissor lift\nDeck at 0.6 m, top 4.0 m\nCoal: 0 of 20, empty\n[<color=yellow><b>E</b></color>] Go up",
                World.Hover(lift, LiftLook.DeckName));
            string pump = World.Hover(lift, LiftLook.PumpName);
            Assert.StartsWith("Lift pump (Coal 0/20)\nTop height 4.0 m, no fuel\n[<color=yellow><b>E</b></color>] Add Coal\n", pump);
            Assert.EndsWith("\n[<color=yellow><b>1-8</b></color>] Use item\n[<color=yellow><b>LeftShift + E</b></color>] Set the top height", pump);
            Assert.Equal("Drive stick\nCoal: 0 of 20, empty\n[<color=yellow><b>E</b></color>] Drive (forward, back and steer with the move keys, LeftShift faster, E deck up, Q deck down; jump to let go)",
                World.Hover(lift, LiftLook.DriveName));
            // With station filling off, the pump text becomes a plain Put in Coal that says the
            // player has none carried or nearby.
            ScissorLiftPlugin.StationFill.Value = false;
            Assert.Equal("Lift pump\nCoal: 0 of 20, empty\nTop height 4.0 m\n[<color=yellow><b>E</b></color>] Put in Coal (you carry none, none in chests nearby)\n[<color=yellow><b>LeftShift + E</b></color>] Set the top height",
                World.Hover(lift, LiftLook.PumpName));

            // A lift standing on ground 15 degrees steep falls over as its deck goes up.
            Lift fallen = GameWorld.Place(ScissorLiftPlugin.PiecePrefabName, new Vector3(0f, 0f, -8f), Quaternion.Euler(15f, 0f, 0f)).GetComponent<Lift>();
            // One step lets the placed lift settle before it is fuelled and pressed.
            Engine.Step();
            World.Fuel(fallen, 2, 1);
            World.Press(fallen, LiftLook.DeckName);
            // Eight seconds of rising on the slope is enough for the lift to fall, and the deck
            // then offers only standing it up.
            Engine.Run(8f);
            Assert.Equal("Scissor lift\nFallen over\n[<color=yellow><b>E</b></color>] Stand it up", World.Hover(fallen, LiftLook.DeckName));
        }

        [Fact]
        public void TheLiftCantBeRemovedWhileSomeoneStandsOnIt()
        {
            World.Load();
            Lift lift = World.Place(new Vector3(0f, 0f, 3f));
            Piece piece = lift.GetComponent<Piece>();
            // Standing on the lift blocks removal; moving the player away and stepping once allows
            // it again.
            World.StandOn(lift);
            Assert.False(piece.CanBeRemoved());
            World.Player.transform.position = Vector3.zero;
            Engine.Step();
            Assert.True(piece.CanBeRemoved());
        }

        [Fact]
        public void ArmsAreRedrawnToMeetTheRisingDeckAndLeversLean()
        {
            World.Load();
            Lift lift = World.Place(new Vector3(0f, 0f, 3f));
            Transform arms = World.Part(lift, LiftLook.ArmsName);
            Transform deck = World.Part(lift, LiftLook.DeckName);
            // The folded arm height is measured before any move.
            float folded = arms.GetComponent<MeshFilter>().sharedMesh.bounds.size.y;
            World.Fuel(lift, 2, 1);
            World.Press(lift, LiftLook.DeckName);
            Engine.Run(1.5f);
            // Rising: the arms' mesh is taller by the deck's rise and the levers lean 26 degrees.
            Assert.Equal(folded + deck.localPosition.y - 0.6f, arms.GetComponent<MeshFilter>().sharedMesh.bounds.size.y, 0.02f);
            Assert.Equal(26f, Quaternion.Angle(World.Part(lift, LiftLook.LeverName).localRotation, Quaternion.identity), 0.5f);
            Assert.Equal(26f, Quaternion.Angle(World.Part(lift, LiftLook.GroundLeverName).localRotation, Quaternion.identity), 0.5f);
            // The top pin rides 0.125 m under the deck; the arms' 0.035 m radius tops it.
            Assert.Equal(deck.position.y - 0.09f, arms.GetComponent<Renderer>().bounds.max.y, 0.01f);
            Engine.Run(5f);
            // After 6.5 s in all, the deck has reached the 4 m default top and the lever stands
            // upright again.
            Assert.Equal(4f, deck.localPosition.y, 0.01f);
            // The same gap under the deck holds at rest.
            Assert.Equal(deck.position.y - 0.09f, arms.GetComponent<Renderer>().bounds.max.y, 0.01f);
            Assert.Equal(0f, Quaternion.Angle(World.Part(lift, LiftLook.LeverName).localRotation, Quaternion.identity), 0.5f);
            // No log line reports the arms missing the deck.
            Assert.DoesNotContain("ARMS DON'T MEET THE DECK", World.Log);
        }

        /// <summary>
        /// Formats requirements as "name amount" pairs joined by commas, in array order, so costs
        /// compare as one string.
        /// </summary>
        private static string Cost(Piece.Requirement[] resources)
        {
            return string.Join(", ", Array.ConvertAll(resources, r => r.m_resItem.name + " " + r.m_amount));
        }
    }
}
