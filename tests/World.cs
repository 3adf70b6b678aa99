using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace ScissorLift.Tests
{
    // The shared fixture: a fresh world with the plugin loaded as the example loads it (the chest mod
    // AzuCraftyBoxes installed beside it), lifts placed as the hammer does and the player's own acts.
    internal static class World
    {
        internal static Player Player { get { return Player.m_localPlayer; } }
        internal static string Log { get { return string.Join("\n", ManualLogSource.Lines); } }
        internal static string CfgFile { get { return Path.Combine(Paths.ConfigPath, ScissorLiftPlugin.Guid + ".cfg"); } }

        // Loads the plugin in a new world, with a .cfg file holding `cfg` lines under their sections
        // (e.g. "[3 - Fuel and oil]\nPump holds = 5") or none.
        internal static void Load(string cfg = null)
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "ScissorLiftTests", "config");
            if (Directory.Exists(Paths.ConfigPath))
            {
                Directory.Delete(Paths.ConfigPath, true);
            }
            Directory.CreateDirectory(Paths.ConfigPath);
            if (cfg != null)
            {
                File.WriteAllText(CfgFile, cfg);
            }
            GameWorld.Create();
            ManualLogSource.Lines.Clear();
            Chainloader.PluginInfos.Clear();
            Chainloader.LoadPlugin(typeof(AzuCraftyBoxes.AzuCraftyBoxesPlugin));
            Chainloader.LoadPlugin(typeof(ScissorLiftPlugin));
            Engine.Step();
            PrefabManager.AnnounceVanillaPrefabs();
            PieceManager.AnnouncePiecesRegistered();
        }

        // A lift placed from the registered prefab, as the hammer places it.
        internal static Lift Place(Vector3 at, float yaw = 0f)
        {
            Lift lift = GameWorld.Place(ScissorLiftPlugin.PiecePrefabName, at, Quaternion.Euler(0f, yaw, 0f)).GetComponent<Lift>();
            Engine.Step();
            return lift;
        }

        internal static Transform Part(Lift lift, string name)
        {
            foreach (Transform t in lift.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name)
                {
                    return t;
                }
            }
            return null;
        }

        internal static float Deck(Lift lift)
        {
            return Part(lift, LiftLook.DeckName).localPosition.y;
        }

        // A new world with the plugin loaded and a lift at (0, 0, 3) facing +z, `coal` Coal in its pump.
        internal static Lift Fuelled(int coal, string cfg = null)
        {
            Load(cfg);
            Lift lift = Place(new Vector3(0f, 0f, 3f));
            Fuel(lift, coal, coal);
            return lift;
        }

        // What the player reads looking at a part (the centre of its collider).
        internal static string Hover(Lift lift, string part)
        {
            GameWorld.LookAt(Part(lift, part).GetComponent<Collider>().bounds.center);
            return lift.GetHoverText();
        }

        // The player looks at a part and presses E on the lift.
        internal static bool Press(Lift lift, string part, bool alt = false, bool hold = false)
        {
            GameWorld.LookAt(Part(lift, part).GetComponent<Collider>().bounds.center);
            bool done = lift.Interact(Player, hold, alt);
            Engine.Step();
            return done;
        }

        // The player stands behind the lift, carrying `coal` Coal, and presses E on its pump `presses` times.
        internal static void Fuel(Lift lift, int coal, int presses)
        {
            Player.GetInventory().AddItem("Coal", coal);
            Player.transform.position = lift.transform.TransformPoint(new Vector3(0f, 0f, -2.6f));
            for (int i = 0; i < presses; i++)
            {
                Press(lift, LiftLook.PumpName);
                Engine.Run(0.5f);
            }
        }

        // The player stands on the deck's centre.
        internal static void StandOn(Lift lift)
        {
            Player.transform.position = Part(lift, LiftLook.DeckName).position;
            Engine.Step();
        }

        internal static string LastMessage()
        {
            List<string> m = Player.Messages;
            return m.Count == 0 ? "" : m[m.Count - 1];
        }
    }
}
