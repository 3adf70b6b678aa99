// Stands in for the chest mod AzuCraftyBoxes: its plugin, its settings and its two checks, only what the plugin binds to.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.0.0")]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> mRange;
        public static ConfigEntry<string> leaveOne;
        public static ConfigEntry<KeyboardShortcut> fillAllModKey;

        // Every chest that has woken in the scene; destroyed ones are dropped when read.
        internal static readonly List<Container> s_containers = new List<Container>();
        private static bool s_patched;

        private void Awake()
        {
            mRange = Config.Bind("General", "Container Range", 20f, new ConfigDescription("How far a chest may be from a station, in metres."));
            leaveOne = Config.Bind("General", "Leave One Item", "Off", new ConfigDescription("On: a chest keeps one of each kind it gives."));
            fillAllModKey = Config.Bind("General", "Fill All Modifier", new KeyboardShortcut(KeyCode.LeftControl),
                new ConfigDescription("Held with use, fills a station at once."));
            if (!s_patched)
            {
                s_patched = true;
                new Harmony("Azumatt.AzuCraftyBoxes").Patch(AccessTools.Method(typeof(Container), "Awake"),
                    postfix: new HarmonyMethod(typeof(AzuCraftyBoxesPlugin), nameof(Woke)));
            }
        }

        private static void Woke(Container __instance)
        {
            if (!s_containers.Contains(__instance))
            {
                s_containers.Add(__instance);
            }
        }
    }
}

namespace AzuCraftyBoxes.Util.Functions
{
    public static class MiscFunctions
    {
        // Whether pulling from chests is off: nothing here turns it off.
        public static bool ShouldPrevent()
        {
            return false;
        }
    }

    public static class Boxes
    {
        // How many of a chest's items may go: with Leave One Item on, one stays behind.
        public static int CheckAndDecrement(int amount)
        {
            ConfigEntry<string> leave = AzuCraftyBoxesPlugin.leaveOne;
            return leave != null && leave.Value == "On" ? System.Math.Max(0, amount - 1) : amount;
        }
    }
}
