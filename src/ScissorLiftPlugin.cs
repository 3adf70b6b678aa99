/*
 * Adds a drivable scissor lift and an Oil item to the game, and holds every setting the rest of
 * the mod reads. Awake binds the config and saves it. It copies top heaviness and steering into
 * LiftDesign and keeps them in step on change. It applies the Harmony patches and hooks the
 * building steps to Jotunn's events: AddPiece and AddOil make the prefabs once vanilla prefabs
 * exist, and ApplyRecipe rewrites the lift's and Oil's costs with real items whenever pieces
 * register, the server syncs config, or a cost setting changes. The static properties clamp config
 * values and give a default while the config is still unbound; the fuel item and the game's repeat
 * time are looked up lazily and cached.
 */
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using System.IO;

namespace ScissorLift
{
    /// <summary>
    /// Jotunn must be loaded first, and the chest mod is loaded first only when present. Everyone
    /// on a server must run this mod, and Jotunn compares versions down to the minor number.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("Azumatt.AzuCraftyBoxes", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class ScissorLiftPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches made
        /// under this id.
        /// </summary>
        public const string Guid = "sylero.ScissorLift";
        public const string ModName = "ScissorLift";
        public const string Version = "1.3.3";

        /// <summary>
        /// Name of the prefab cloned from a vanilla floor or chest; Lift pieces in the world are
        /// built from it.
        /// </summary>
        internal const string PiecePrefabName = "sylero_ScissorLift";
        /// <summary>
        /// Used whenever the configured recipe yields no usable pair, both as names for Jotunn and
        /// as resolved items in ApplyRecipe.
        /// </summary>
        internal const string DefaultRecipe = "FineWood:10,Wood:10,Iron:6";
        /// <summary>
        /// Section names group the entries in the config file and in configuration managers; every
        /// binding below uses one of them.
        /// </summary>
        internal const string RulesSection = "1 - Lifts";
        internal const string SoundSection = "2 - Sound";
        internal const string FuelSection = "3 - Fuel and oil";
        internal const string DriveSection = "4 - Driving";
        internal const string RampSection = "5 - Getting on";
        internal const string ScreenSection = "6 - Screen";

        /// <summary>
        /// Assigned first thing in Awake; the static helpers that log depend on Awake having run.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Every entry stays null until BindConfig runs, which is why each wrapper property below
        /// checks for null and falls back to the same default its binding uses.
        /// </summary>
        internal static ConfigEntry<string> Recipe;
        internal static ConfigEntry<float> HighestLift;
        internal static ConfigEntry<float> Speed;
        internal static ConfigEntry<bool> Tipping;
        internal static ConfigEntry<float> TopHeaviness;
        internal static ConfigEntry<bool> NeedFuel;
        internal static ConfigEntry<string> FuelItemName;
        internal static ConfigEntry<float> FuelMetres;
        internal static ConfigEntry<int> TankSize;
        internal static ConfigEntry<bool> ChestFuel;
        internal static ConfigEntry<int> OilToBuild;
        internal static ConfigEntry<string> OilRecipe;
        internal const string OilPrefabName = "sylero_Oil";
        internal const string DefaultOilRecipe = "Resin:3";
        internal static ConfigEntry<bool> Driving;
        internal static ConfigEntry<float> DrivingSpeed;
        internal static ConfigEntry<float> FastSpeed;
        internal static ConfigEntry<float> Steering;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<bool> Ramps;
        internal static ConfigEntry<bool> BeepDriving;
        internal static ConfigEntry<bool> BeepWheelUp;
        internal static ConfigEntry<float> BeepVolume;
        internal static ConfigEntry<bool> DeckKeys;
        internal static ConfigEntry<KeyboardShortcut> DeckUpKey;
        internal static ConfigEntry<KeyboardShortcut> DeckDownKey;
        internal static ConfigEntry<bool> MiddleScreen;
        internal static ConfigEntry<bool> StationFill;
        internal static ConfigEntry<bool> DriveHintsOn;

        /// <summary>
        /// Clamped again even though the binding has a range, so a value that gets past the range
        /// still lands within 2 to 16 m; for example 20 gives 16 and 1 gives 2.
        /// </summary>
        internal static float Highest
        {
            get { return HighestLift == null ? 8f : Mathf.Clamp(HighestLift.Value, 2f, 16f); }
        }

        /// <summary>
        /// Metres per second, kept within 0.25 to 2.5; for example 0.1 comes out as 0.25.
        /// </summary>
        internal static float LiftSpeed
        {
            get { return Speed == null ? 1f : Mathf.Clamp(Speed.Value, 0.25f, 2.5f); }
        }

        /// <summary>
        /// Kept within 0 to 1 by Clamp01; 0 means lifts are silent.
        /// </summary>
        internal static float SoundVolume
        {
            get { return Volume == null ? 0.7f : Mathf.Clamp01(Volume.Value); }
        }

        /// <summary>
        /// The share of the deck's height the weight sits at, within 0.2 to 1.5; Awake copies it
        /// into LiftDesign.TopHeavy, which the slope limits depend on.
        /// </summary>
        internal static float TopHeavy
        {
            get { return TopHeaviness == null ? 1f : Mathf.Clamp(TopHeaviness.Value, 0.2f, 1.5f); }
        }

        /// <summary>
        /// Asks LiftDesign for the steepest slope at deck heights of 2, 4 and 8 m under the current
        /// top heaviness, for the log lines. The invariant culture keeps the decimal point a '.'
        /// whatever the system locale is.
        /// </summary>
        internal static string SlopeText()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            return "with its deck at 2 m a lift stands on up to " + LiftDesign.SteepestFor(2f, 1).ToString("0", inv)
                + " degrees, at 4 m " + LiftDesign.SteepestFor(4f, 1).ToString("0", inv)
                + ", at 8 m " + LiftDesign.SteepestFor(8f, 1).ToString("0.#", inv);
        }

        /// <summary>
        /// Unbound counts as off, matching the binding's default; BeepWheelOff below counts unbound
        /// as on for the same reason.
        /// </summary>
        internal static bool BeepWhileDriving
        {
            get { return BeepDriving != null && BeepDriving.Value; }
        }

        internal static bool BeepWheelOff
        {
            get { return BeepWheelUp == null || BeepWheelUp.Value; }
        }

        /// <summary>
        /// Kept within 0 to 1; the startup log treats anything at or below 0.001 as beeping off.
        /// </summary>
        internal static float BeepVolumeValue
        {
            get { return BeepVolume == null ? 0.5f : Mathf.Clamp01(BeepVolume.Value); }
        }

        /// <summary>
        /// How far one fuel item carries a lift, within 0.5 to 100 m; for example 5 m a fuel and a
        /// full pump of 20 give 100 m of travel.
        /// </summary>
        internal static float MetresPerFuel
        {
            get { return FuelMetres == null ? 5f : Mathf.Clamp(FuelMetres.Value, 0.5f, 100f); }
        }

        /// <summary>
        /// Item count a pump holds, within 1 to 200.
        /// </summary>
        internal static int FuelTank
        {
            get { return TankSize == null ? 20 : Mathf.Clamp(TankSize.Value, 1, 200); }
        }

        /// <summary>
        /// Unbound counts as allowed, like the binding's default.
        /// </summary>
        internal static bool DriveAllowed
        {
            get { return Driving == null || Driving.Value; }
        }

        /// <summary>Whether a lift's pump takes fuel from nearby AzuCraftyBoxes chests when its rider
        /// carries none.</summary>
        internal static bool FuelFromChests
        {
            // Unbound counts as on.
            get { return ChestFuel == null || ChestFuel.Value; }
        }

        /// <summary>FuelFromChests on and AzuCraftyBoxes usable.</summary>
        internal static bool ChestsForFuel
        {
            // NearbyChests.Ready is asked on each read, so this follows the chest mod's state
            // rather than caching it.
            get { return FuelFromChests && NearbyChests.Ready; }
        }

        /// <summary>
        /// Unbound counts as on, so lifts can fall over unless the setting is turned off.
        /// </summary>
        internal static bool TippingOn
        {
            get { return Tipping == null || Tipping.Value; }
        }

        internal static bool RampsOn
        {
            get { return Ramps == null || Ramps.Value; }
        }

        /// <summary>
        /// Normal driving speed, within 0.1 to 1.5 m/s; DriveKeysText compares it with
        /// FastDriveSpeed.
        /// </summary>
        internal static float DriveSpeed
        {
            get { return DrivingSpeed == null ? 0.5f : Mathf.Clamp(DrivingSpeed.Value, 0.1f, 1.5f); }
        }

        /// <summary>
        /// Run-key speed, within 0.1 to 3 m/s; when it is not above DriveSpeed the run key makes no
        /// difference and is not mentioned in the key text.
        /// </summary>
        internal static float FastDriveSpeed
        {
            get { return FastSpeed == null ? 1f : Mathf.Clamp(FastSpeed.Value, 0.1f, 3f); }
        }

        /// <summary>
        /// Degrees either way, within 20 to 60; Awake pushes it into LiftDesign.MaxSteer and again
        /// on every change.
        /// </summary>
        internal static float SteerAngle
        {
            get { return Steering == null ? 50f : Mathf.Clamp(Steering.Value, 20f, 60f); }
        }

        /// <summary>
        /// Turning size from LiftDesign for the current steering angle, with one decimal and a
        /// trailing " m", for log lines.
        /// </summary>
        internal static string TurnText()
        {
            return LiftDesign.TurnRadius(SteerAngle).ToString("0.0", CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>
        /// Unbound counts as off: messages go to the corner unless turned on.
        /// </summary>
        internal static bool MiddleMessages
        {
            get { return MiddleScreen != null && MiddleScreen.Value; }
        }

        /// <summary>
        /// Unbound counts as on.
        /// </summary>
        internal static bool DeckKeysOn
        {
            get { return DeckKeys == null || DeckKeys.Value; }
        }

        /// <summary>Pumps put fuel in one item a press, as the game's own stations (true) or as much as
        /// fits a press, as before 1.3.3 (false).</summary>
        internal static bool StationFillOn
        {
            // Unbound counts as on, so a press adds one item unless the setting is off.
            get { return StationFill == null || StationFill.Value; }
        }

        /// <summary>Whether the driving keys are shown as the game's key hints while driving a lift.</summary>
        internal static bool DriveHintsShown
        {
            // Unbound counts as on.
            get { return DriveHintsOn == null || DriveHintsOn.Value; }
        }
        /// <summary>Seconds between fuel added while a lift's pump is filled, as the smelter's fuel switch
        /// (falling back to the fire pit's). Read once and kept.</summary>
        internal static float FuelRepeat
        {
            get
            {
                // A positive cached value means the prefabs were already read; from then on the
                // game is never asked again.
                if (s_repeat > 0f)
                {
                    return s_repeat;
                }
                // Before the scene exists nothing can be read, so a fixed 0.2 s is returned
                // without caching, and a later read can still get the game's own value.
                if (ZNetScene.instance == null)
                {
                    return 0.2f;
                }
                // -1 marks "not found" both for LiftDesign.RepeatInterval and for the wording
                // chosen in the log line below.
                float smelterRepeat = -1f;
                float firePitRepeat = -1f;
                // Any failure reading the prefabs is logged at debug level only and leaves the
                // markers at -1, so RepeatInterval still gets a value to work from.
                try
                {
                    GameObject smelterPrefab = ZNetScene.instance.GetPrefab("smelter");
                    Smelter smelter = smelterPrefab != null ? smelterPrefab.GetComponent<Smelter>() : null;
                    if (smelter != null && smelter.m_addWoodSwitch != null)
                    {
                        smelterRepeat = smelter.m_addWoodSwitch.m_holdRepeatInterval;
                    }
                    GameObject firePitPrefab = ZNetScene.instance.GetPrefab("fire_pit");
                    Fireplace firePit = firePitPrefab != null ? firePitPrefab.GetComponent<Fireplace>() : null;
                    if (firePit != null)
                    {
                        firePitRepeat = firePit.m_holdRepeatInterval;
                    }
                }
                catch (Exception e)
                {
                    Log.LogDebug("Reading the game's repeat time failed: " + e.Message);
                }
                // LiftDesign.RepeatInterval picks the value from the two readings; the source text
                // assumes the smelter comes first, then the fire pit, then a held-key pace.
                s_repeat = LiftDesign.RepeatInterval(smelterRepeat, firePitRepeat);
                s_repeatFrom = smelterRepeat > 0f ? "the smelter's fuel switch" : (firePitRepeat > 0f ? "the fire pit" : "the game's held-key pace");
                Log.LogInfo("Lift pumps: holding the use key adds fuel every " + s_repeat.ToString("0.###", CultureInfo.InvariantCulture)
                    + " s (" + s_repeatFrom + "; smelter " + smelterRepeat.ToString("0.###", CultureInfo.InvariantCulture)
                    + ", fire pit " + firePitRepeat.ToString("0.###", CultureInfo.InvariantCulture) + ").");
                return s_repeat;
            }
        }

        /// <summary>
        /// -1 means not read yet; s_repeatFrom only feeds the log line.
        /// </summary>
        private static float s_repeat = -1f;
        private static string s_repeatFrom = "";

        /// <summary>
        /// Reads the cache only and never triggers the lookup, so before FuelRepeat has been read
        /// (as during Awake's startup log) it gives the generic wording.
        /// </summary>
        private static string FuelRepeatText()
        {
            return s_repeat > 0f
                ? "every " + s_repeat.ToString("0.###", CultureInfo.InvariantCulture) + " s"
                : "at the smelter's pace";
        }

        /// <summary>The deck key held while driving: 1 up, -1 down, 0 neither (both or none held).</summary>
        internal static int DeckKeyHeld()
        {
            // Both keys held cancel out to 0, the same as none; for example up held and down not
            // gives 1.
            bool up = Held(DeckUpKey);
            bool down = Held(DeckDownKey);
            if (up == down)
            {
                return 0;
            }
            return up ? 1 : -1;
        }

        internal static bool DeckUpHeld()
        {
            return Held(DeckUpKey);
        }

        internal static bool DeckDownHeld()
        {
            return Held(DeckDownKey);
        }

        /// <summary>
        /// An unbound entry counts as not held.
        /// </summary>
        private static bool Held(ConfigEntry<KeyboardShortcut> entry)
        {
            return entry != null && Held(entry.Value);
        }

        /// <summary>Whether the key is held, reading the game's input system. A broken read gives
        /// false.</summary>
        internal static bool KeyDown(KeyCode key)
        {
            // KeyCode.None is a key that is never held, so it is answered without touching input.
            if (key == KeyCode.None)
            {
                return false;
            }
            try
            {
                // Any failure of the input read is answered with "not held" instead of an
                // exception.
                return BepInEx.UnityInput.Current.GetKey(key);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>A KeyboardShortcut held right now (main key plus all its modifiers), checked against the
        /// game's input system; where that read fails, KeyboardShortcut.IsPressed answers.</summary>
        internal static bool Held(KeyboardShortcut key)
        {
            // A shortcut with no main key never counts as held.
            if (key.MainKey == KeyCode.None)
            {
                return false;
            }
            try
            {
                // Only the listed keys are checked, so other keys held at the same time don't stop
                // a match; E still counts with Shift down as long as E's shortcut lists no Shift.
                if (!BepInEx.UnityInput.Current.GetKey(key.MainKey))
                {
                    return false;
                }
                foreach (KeyCode mod in key.Modifiers)
                {
                    if (!BepInEx.UnityInput.Current.GetKey(mod))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // When reading input throws, BepInEx's own check of the shortcut decides.
                return key.IsPressed();
            }
        }

        /// <summary>Whether the player reads input right now, by the game's Player.TakeInput. Found once by
        /// name; where it is missing or fails, always true.</summary>
        internal static bool TakesInput(Player p)
        {
            // Looked up once by name through reflection. The flag is set before the lookup, so a
            // missing method is warned about once and not searched for again. While it is missing,
            // input always counts as taken.
            try
            {
                if (!s_takeInputLooked)
                {
                    s_takeInputLooked = true;
                    s_takeInput = AccessTools.Method(typeof(Player), "TakeInput");
                    if (s_takeInput == null)
                    {
                        Log.LogWarning("The game's Player.TakeInput wasn't found: deck keys work even with chat or menus open.");
                    }
                }
                // Invoke returns the method's bool boxed; any failure, including a wrong return
                // type, falls to the catch and answers true.
                return s_takeInput == null || (bool)s_takeInput.Invoke(p, null);
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// The cached method and whether the lookup has already been tried; both live for the whole
        /// session.
        /// </summary>
        private static MethodInfo s_takeInput;
        private static bool s_takeInputLooked;

        /// <summary>The driving keys in one line, for the notes and hints: the game's run key (as the game
        /// shows it) is named only where driving can go faster.</summary>
        internal static string DriveKeysText()
        {
            // Built up piece by piece; the $KEY_Run token is left for localization to fill with
            // the game's run key once the text goes through Lift.Localize.
            string text = "forward, back and steer with the move keys";
            if (FastDriveSpeed > DriveSpeed)
            {
                // Added only when running is really faster; with defaults 1 > 0.5, so it is added.
                text += ", $KEY_Run faster";
            }
            if (DeckKeysOn)
            {
                // The shortcuts' own text names the configured deck keys, for example "E deck up,
                // Q deck down" with defaults.
                text += ", " + DeckUpKey.Value + " deck up, " + DeckDownKey.Value + " deck down";
            }
            return text + "; jump to let go";
        }

        /// <summary>
        /// Localizes the whole note, which also fills the $KEY_Run token when present.
        /// </summary>
        internal static string DriveHelp()
        {
            return Lift.Localize("Driving the lift: " + DriveKeysText() + ".");
        }

        /// <summary>
        /// The name last looked up and the item found for it; together they keep the lookup and its
        /// log line from repeating.
        /// </summary>
        private static string s_fuelFor;
        private static ItemDrop s_fuelItem;

        /// <summary>The configured fuel item, looked up by name (null when there is no such item, in which
        /// case lifts need no fuel at all).</summary>
        internal static ItemDrop FuelItem
        {
            get
            {
                // Unbound gives "Coal", and a null value gives an empty name; spaces around the
                // name are dropped.
                string name = FuelItemName != null ? (FuelItemName.Value ?? "").Trim() : "Coal";
                // The cache is used only when the name is the same and an item was found, so a
                // missing item is looked up again on each read.
                if (s_fuelFor == name && s_fuelItem != null)
                {
                    return s_fuelItem;
                }
                // Without the item database nothing is cached or logged, so no "no such item"
                // warning appears before items exist.
                if (ObjectDB.instance == null)
                {
                    return null;
                }
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Logging depends on the name changing, not on the lookup, so each name is warned
                // or announced once even though missing items are looked up again.
                if (s_fuelFor != name)
                {
                    s_fuelFor = name;
                    if (drop == null)
                    {
                        Log.LogWarning("Fuel item: there is no item called \"" + name + "\", so lifts need no fuel.");
                    }
                    else
                    {
                        Log.LogInfo("Lift pumps burn " + name + ".");
                    }
                }
                // Stored even when null, so a name that stops existing no longer returns the old
                // item.
                s_fuelItem = drop;
                return drop;
            }
        }

        /// <summary>Whether lifts burn fuel at all (they do when the item the pumps burn really exists and
        /// the config is not off).</summary>
        internal static bool NeedsFuel
        {
            // All three must hold: the setting is on, it is bound, and the named item exists; a
            // misspelt fuel name therefore makes lifts free to run.
            get { return NeedFuel != null && NeedFuel.Value && FuelItem != null; }
        }

        /// <summary>The prefab name of the configured fuel item, or the configured name ("Coal" without a
        /// config) when there is no such item.</summary>
        internal static string FuelPrefabName
        {
            get
            {
                // The real prefab's name when the item exists, so casing comes from the game;
                // otherwise the configured text as typed, trimmed.
                ItemDrop f = FuelItem;
                if (f != null)
                {
                    return f.gameObject.name;
                }
                return FuelItemName == null ? "Coal" : (FuelItemName.Value ?? "").Trim();
            }
        }

        /// <summary>The fuel item's display name key (m_itemData.m_shared.m_name), or "" when there is no
        /// such item.</summary>
        internal static string FuelSharedName
        {
            // Empty when there is no item or its data is incomplete; FuelName treats empty as "no
            // key".
            get
            {
                ItemDrop f = FuelItem;
                if (f == null || f.m_itemData == null || f.m_itemData.m_shared == null)
                {
                    return "";
                }
                return f.m_itemData.m_shared.m_name;
            }
        }

        /// <summary>The fuel's name, localized, or the configured item name when there is no such item or
        /// no key.</summary>
        internal static string FuelName
        {
            get
            {
                // Falls back to the raw configured name, or to "fuel" while unbound;
                // FuelPrefabName falls back to "Coal" instead.
                string key = FuelSharedName;
                if (string.IsNullOrEmpty(key))
                {
                    return FuelItemName == null ? "fuel" : FuelItemName.Value;
                }
                return Lift.Localize(key);
            }
        }

        /// <summary>
        /// Appends a note to a description once, choosing the separator. "Abc" gives "Abc. note",
        /// "Abc." or "(0 to 1)" gives a single space before the note, an empty or null description
        /// gives the note alone, and a description already ending with the note is returned as it
        /// is, so applying it twice changes nothing.
        /// </summary>
        internal static string WithNote(string description, string note)
        {
            description = (description ?? "").TrimEnd();
            if (description.EndsWith(note))
            {
                return description;
            }
            if (description.Length == 0)
            {
                return note;
            }
            return description + (description.EndsWith(".") || description.EndsWith(")") ? " " : ". ") + note;
        }

        /// <summary>
        /// The two notes tell host-synced settings from personal ones in every description.
        /// </summary>
        internal const string HostNote = "Set by the host.";
        internal const string OwnNote = "Each player's own setting.";

        /// <summary>
        /// Marks the entry admin-only for Jotunn, which takes its value from the server and lets
        /// only admins change it; the description gets the host note.
        /// </summary>
        private static ConfigEntry<T> Synced<T>(ConfigFile cfg, string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            ConfigurationManagerAttributes attributes = new ConfigurationManagerAttributes();
            attributes.IsAdminOnly = true;
            return cfg.Bind(section, key, value,
                new ConfigDescription(WithNote(description, HostNote), range, attributes));
        }

        /// <summary>
        /// Bound without Jotunn's attributes, so the value stays each player's own; the description
        /// gets the own note.
        /// </summary>
        private static ConfigEntry<T> Own<T>(ConfigFile cfg, string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            return cfg.Bind(section, key, value,
                new ConfigDescription(WithNote(description, OwnNote), range));
        }

        /// <summary>
        /// Binds every entry; Awake calls it before anything reads a setting and saves the file
        /// straight after, so every entry and its description gets written.
        /// </summary>
        internal static void BindConfig(ConfigFile cfg)
        {
            Recipe = Synced(cfg, RulesSection, "Lift recipe", DefaultRecipe,
                "Cost of one Scissor lift, built with the hammer near a workbench, as Item:Amount pairs separated by commas (item names are prefab names, like FineWood, Wood, Iron, Bronze). A change counts at once, also for players already in the game.");
            // The range shown here is the same one Highest clamps to, so both agree even when a
            // value gets past the range.
            HighestLift = Synced(cfg, RulesSection, "Highest lift", 8f,
                "How high a lift's deck can go, in metres above where the lift stands (2 to 16). Each lift's own top height (Shift+E on its pump) is kept within this; a lift set higher goes up only this far, and one standing higher comes down to it.",
                new AcceptableValueRange<float>(2f, 16f));
            Speed = Synced(cfg, RulesSection, "Lift speed", 1f,
                "How fast lifts go up and down, in metres per second (0.25 to 2.5). They speed up and slow down gently at each end, so riders keep their feet on the deck.",
                new AcceptableValueRange<float>(0.25f, 2.5f));
            Tipping = Synced(cfg, RulesSection, "Lifts fall over", true,
                "A lift leaning on sloping ground falls over when its deck goes up too high for the slope, or when it is driven onto ground too steep for how high its deck is: the higher the deck, the gentler the slope it stands. Players near it are warned as it leans more and more. A fallen lift lies on its side until E on it stands it up again. Off: lifts never fall over.");
            TopHeaviness = Synced(cfg, RulesSection, "Top heaviness", 1f,
                "How high a lift's weight sits, as a share of its deck's height (0.2 to 1.5): the higher, the sooner a lift with its deck up falls over on a slope. At 1 (the deck and whoever is on it make up most of the weight) a lift stands on slopes of up to about 24 degrees with its deck at 2 m, 13 at 4 m and 7 at 8 m. 0.5: as before 1.2.1 (41, 24 and 13 degrees). Needs Lifts fall over.",
                new AcceptableValueRange<float>(0.2f, 1.5f));
            // This switch alone doesn't decide: NeedsFuel also needs the named fuel item to exist.
            NeedFuel = Synced(cfg, FuelSection, "Lifts need fuel", true,
                "Lifts burn fuel in the pump behind them going up and driving (going down is free). Put it in with E on the pump, or use it on the lift from the hotbar. Off: lifts need no fuel.");
            // A change clears the fuel cache through Awake's handler, so the new name is looked up
            // and logged on the next read.
            FuelItemName = Synced(cfg, FuelSection, "Fuel item", "Coal",
                "The item the pumps burn (prefab names, like Coal, Wood or Resin). One that doesn't exist means lifts need no fuel.");
            FuelMetres = Synced(cfg, FuelSection, "Metres per fuel", 5f,
                "How far one fuel item takes a lift, up and driving added together, in metres (0.5 to 100).",
                new AcceptableValueRange<float>(0.5f, 100f));
            TankSize = Synced(cfg, FuelSection, "Pump holds", 20,
                "How many fuel items a lift's pump holds (1 to 200).",
                new AcceptableValueRange<int>(1, 200));
            ChestFuel = Synced(cfg, FuelSection, "Fuel from nearby chests", true,
                "With AzuCraftyBoxes installed, E on a lift's pump takes fuel from chests nearby once you carry none, by AzuCraftyBoxes' own rules, as its smelters, kilns and fireplaces take theirs: its range, which chests and which items, Leave One Item, and its key that stops taking from chests. With Fill the pump like a station on (each player's own) that is one a press, and AzuCraftyBoxes' fill-all key + E fills the pump (unless that key is Shift, which with E on the pump sets its top height); with it off, one press fills the pump from what you carry and then the chests. Without AzuCraftyBoxes this does nothing. Off: only the fuel you carry, as before 1.3.0.");
            // Bound with Own, so each player chooses how their own presses fill a pump, while the
            // chest setting above comes from the host.
            StationFill = Own(cfg, FuelSection, "Fill the pump like a station", true,
                "E on a lift's pump puts in one fuel item a press, as the game's smelters, kilns and fireplaces take theirs, and holding E keeps adding them at the game's own pace (the smelter's). Its hover text reads like theirs (Lift pump (Coal 7/20), [E] Add Coal, [1-8] Use item) and so do its messages (Added Coal, It's full, You don't have any Coal); while E is held, the corner messages say only the first, so they don't pile up. Fuel used on the lift from the hotbar goes in one at a time too. With AzuCraftyBoxes and Fuel from nearby chests on, a press with no fuel on you takes one from a chest nearby, as its smelters do. Off: one press puts in as much as fits, from what you carry and then chests nearby, and the hover and messages read as before 1.3.3.");
            // ApplyRecipe clamps it again to 0 to 50 and adds that much Oil to the lift's cost; 0
            // adds none.
            OilToBuild = Synced(cfg, FuelSection, "Oil to build a lift", 2,
                "How much Oil a new lift costs on top of its recipe, for its hydraulics (0 to 50). 0: none.",
                new AcceptableValueRange<int>(0, 50));
            OilRecipe = Synced(cfg, FuelSection, "Oil recipe", DefaultOilRecipe,
                "Cost of one Oil, made at the workbench, as Item:Amount pairs separated by commas (prefab names, like Resin, Coal, Tar). A change counts at once, also for players already in the game.");
            Driving = Synced(cfg, DriveSection, "Lifts can be driven", true,
                "E on the stick on a lift's deck, standing on it, takes the stick: forward and back then drive the lift slowly over the ground (faster with Shift), left and right steer its front wheels, E and Q held move the deck up and down, and jumping lets go. Its wheels roll over uneven ground and small steps, and it leans with the ground; it stops at edges, deep drops, deep water and anything in the way. Off: lifts stay where they are built.");
            DrivingSpeed = Synced(cfg, DriveSection, "Driving speed", 0.5f,
                "How fast a lift drives, in metres per second (0.1 to 1.5).",
                new AcceptableValueRange<float>(0.1f, 1.5f));
            FastSpeed = Synced(cfg, DriveSection, "Fast driving speed", 1f,
                "How fast a lift drives while the driver holds the run key (Shift), in metres per second (0.1 to 3). At or below Driving speed: Shift makes no difference, as before 1.3.0.",
                new AcceptableValueRange<float>(0.1f, 3f));
            Steering = Synced(cfg, DriveSection, "Steering angle", 50f,
                "How far a lift's front wheels turn either way, in degrees (20 to 60): the more, the tighter it turns. At 50 it turns round a circle about 3 m across (its back axle's middle), at 35 (as before 1.3.0) about 5 m.",
                new AcceptableValueRange<float>(20f, 60f));
            // The deck keys and hints below are personal, unlike the driving rules above them,
            // which the host sets.
            DeckKeys = Own(cfg, DriveSection, "Deck keys while driving", true,
                "While you hold a lift's drive stick, holding Deck up key sends its deck up and Deck down key sends it down; let go, and it stops. While a deck key is held, a use press doesn't let go of the stick: not the game's use key (E), nor a key another mod turns into one, such as Zen.ModLib's Alternate Interact key (Q by default, the same as Deck down key). Jump to let go. The key that took the stick (E) moves the deck only once you have let it go. Off: no deck keys, and E lets go of the stick, as before 1.3.0.");
            // Defaults are E and Q; the shortcuts are read through Held on each check, so a
            // rebinding counts at once.
            DeckUpKey = Own(cfg, DriveSection, "Deck up key", new KeyboardShortcut(KeyCode.E),
                "The key that sends the deck up while you drive (held). Needs Deck keys while driving.");
            DeckDownKey = Own(cfg, DriveSection, "Deck down key", new KeyboardShortcut(KeyCode.Q),
                "The key that sends the deck down while you drive (held). Needs Deck keys while driving.");
            DriveHintsOn = Own(cfg, DriveSection, "Key hints while driving", true,
                "While you hold a lift's drive stick, small key hints at the bottom right of the screen, where the game shows its own and in their look, list the driving keys: drive, steer, faster, deck up and down, and let go (jump). The how-to-drive note in the corner is then left out. Off: no key hints; the keys are told in that note the first time you take a stick each session, as before 1.3.3.");
            Ramps = Own(cfg, RampSection, "Ramps onto the deck", true,
                "Invisible ramps let you walk onto a lift's folded deck from the front, the left and the right (not over the pump at the back) instead of jumping. They are there only while the deck is all the way down, and not while you build. Off: no ramps.");
            Volume = Own(cfg, SoundSection, "Lift sound volume", 0.7f,
                "Volume of the creak of a moving lift and the clank when it starts and stops (0 to 1). 0: lifts make no sound.",
                new AcceptableValueRange<float>(0f, 1f));
            BeepDriving = Own(cfg, SoundSection, "Steady beeps while driving", false,
                "On: a lift beeps steadily while it drives, as real ones do, so everyone near it hears it coming (as in 1.2.1). Off: no beeping while driving, only the fast beeps with a wheel off the ground.");
            BeepWheelUp = Own(cfg, SoundSection, "Fast beeps with a wheel off the ground", true,
                "A lift beeps fast while one of its wheels is off the ground (on uneven ground, a step or over an edge) and it is being driven, its deck is going up or down, or someone holds its stick: a warning that it stands on less than four wheels. Off: no fast beeps.");
            BeepVolume = Own(cfg, SoundSection, "Beep volume", 0.5f,
                "Volume of a lift's beeps (0 to 1). 0: lifts never beep.",
                new AcceptableValueRange<float>(0f, 1f));
            // Unbound or off, messages go to the corner.
            MiddleScreen = Own(cfg, ScreenSection, "Messages in the middle of the screen", false,
                "On: what a lift tells you (no fuel, the deck at its top, how to drive and the like) shows big in the middle of the screen, as before 1.3.0. Off: small in the top left corner, as the game's own notes, and how to drive only the first time you take a stick. With Key hints while driving on, the how-to-drive note is never shown: the hints at the bottom right show the keys instead.");
        }

        /// <summary>The prefab the game builds the lift from: the first of these found in the game's
        /// prefabs.</summary>
        internal static readonly string[] BasePieces = new string[]
        {
            "wood_floor",
            "wood_floor_1x1",
            "piece_chest_wood",
        };

        /// <summary>
        /// Set by AddPiece once the lift is registered; until then ApplyRecipe does nothing.
        /// </summary>
        private static GameObject s_piece;
        /// <summary>
        /// The last cost texts logged, so a rerun that changes nothing logs nothing.
        /// </summary>
        private static string s_appliedRecipe;
        private static string s_appliedOil;
        /// <summary>
        /// Keys already warned about, shared by recipe item names and the "oil" marker, so each
        /// warning appears once a session.
        /// </summary>
        private static readonly HashSet<string> s_warned = new HashSet<string>();

        /// <summary>
        /// Kept so OnDestroy can remove the patches.
        /// </summary>
        private Harmony m_harmony;

        private void Awake()
        {
            // First, so every later step, including failures caught below, can log.
            Log = Logger;

            BindConfig(Config);
            // Saving right after binding writes the file with every entry and its description,
            // even those never changed.
            Config.Save();

            // LiftDesign keeps its own copy of the value; it is set now and renewed by the handler
            // below, and each change also logs the new slope limits.
            LiftDesign.TopHeavy = TopHeavy;
            TopHeaviness.SettingChanged += delegate (object s, System.EventArgs e)
            {
                LiftDesign.TopHeavy = TopHeavy;
                Log.LogInfo("Lift top heaviness " + TopHeavy.ToString("0.##", CultureInfo.InvariantCulture) + ": " + SlopeText() + ".");
            };

            // Patch classes are applied one by one; a failure in any of the first three stops
            // Awake, while the hints patch below is guarded.
            m_harmony = new Harmony(Guid);
            m_harmony.PatchAll(typeof(LiftPatches));
            m_harmony.PatchAll(typeof(DriveKeyPatches));
            m_harmony.PatchAll(typeof(UseContext));
            // Key hints patch the game's KeyHints, which may fail on its own; then only the hints
            // are missing and the rest of the mod still loads.
            try
            {
                m_harmony.PatchAll(typeof(DriveHints));
            }
            catch (Exception e)
            {
                Log.LogWarning("Key hints while driving can't be shown (patching the game's KeyHints failed): " + e.Message);
            }

            // Set the same way as top heaviness: now, and on every change, with the new turning
            // size logged.
            LiftDesign.MaxSteer = SteerAngle;
            Steering.SettingChanged += delegate (object s, System.EventArgs e)
            {
                LiftDesign.MaxSteer = SteerAngle;
                Log.LogInfo("Lift steering angle " + SteerAngle.ToString("0", CultureInfo.InvariantCulture) +
                    " degrees (turns round " + TurnText() + ").");
            };

            // AddPiece and AddOil unsubscribe themselves, so each runs only on the first firing.
            PrefabManager.OnVanillaPrefabsAvailable += AddPiece;
            // When the server's values arrive the costs are rebuilt, so a client uses the host's
            // recipe rather than its own file's.
            SynchronizationManager.OnConfigurationSynchronized += delegate (object s, ConfigurationSynchronizationEventArgs e)
            {
                ApplyRecipe();
            };
            // Each of the three cost settings rebuilds both the lift's and Oil's costs at once,
            // also for players already in the game.
            Recipe.SettingChanged += delegate (object s, System.EventArgs e)
            {
                ApplyRecipe();
            };
            OilToBuild.SettingChanged += delegate (object s, System.EventArgs e)
            {
                ApplyRecipe();
            };
            OilRecipe.SettingChanged += delegate (object s, System.EventArgs e)
            {
                ApplyRecipe();
            };
            // Clearing the cached name forces the next FuelItem read to look up and log again,
            // even when the new value equals the old name.
            FuelItemName.SettingChanged += delegate (object s, System.EventArgs e)
            {
                s_fuelFor = null;
            };
            PrefabManager.OnVanillaPrefabsAvailable += AddOil;
            // Runs once Jotunn has registered pieces, when items can be resolved; this swaps the
            // name-based requirements for real items and adds Oil.
            PieceManager.OnPiecesRegistered += ApplyRecipe;

            // One summary line of the settings in force; Speed is printed as set, while the other
            // values go through their clamping properties.
            Log.LogInfo("ScissorLift " + Version + " loaded. Lifts go up to " + LiftDesign.Format(Highest) + " at " + Speed.Value.ToString("0.##", CultureInfo.InvariantCulture) + " m/s"
                + (NeedFuel.Value ? ", burning " + FuelItemName.Value + " (" + MetresPerFuel.ToString("0.#", CultureInfo.InvariantCulture) + " m each, " + FuelTank + " in a pump)" : ", no fuel needed")
                + (DriveAllowed ? ", and drive at " + DriveSpeed.ToString("0.##", CultureInfo.InvariantCulture) + " m/s (Shift: " + FastDriveSpeed.ToString("0.##", CultureInfo.InvariantCulture) + " m/s), front wheels turning " + SteerAngle.ToString("0", CultureInfo.InvariantCulture) + " degrees (turns round " + TurnText() + ")" : ", no driving")
                + (TippingOn ? "; they fall over on slopes too steep for their deck's height (top heaviness " + TopHeavy.ToString("0.##", CultureInfo.InvariantCulture) + ": " + SlopeText() + ")" : "; they never fall over")
                + "; beeping " + (BeepVolumeValue <= 0.001f ? "off" : ((BeepWhileDriving ? "steadily while driving" : "not while driving") + (BeepWheelOff ? ", fast with a wheel off the ground" : "")))
                + "; deck keys while driving " + (DeckKeysOn ? DeckUpKey.Value + " up, " + DeckDownKey.Value + " down" : "off") + (DriveHintsShown ? ", shown as key hints" : ", no key hints")
                + "; pumps take fuel " + (StationFillOn ? "one a press as the game's stations (hold E for more, repeating " + FuelRepeatText() + ")" : "as much as fits a press, as before 1.3.3")
                + "; messages " + (MiddleMessages ? "in the middle of the screen" : "in the top left corner") + ".");
            StationFill.SettingChanged += delegate (object s, System.EventArgs e)
            {
                Log.LogInfo("Lift pumps take fuel " + (StationFillOn ? "one a press, as the game's stations." : "as much as fits a press, as before 1.3.3."));
            };
            DriveHintsOn.SettingChanged += delegate (object s, System.EventArgs e)
            {
                Log.LogInfo("Key hints while driving a lift " + (DriveHintsShown ? "on." : "off."));
            };
            // The chest mod's startup report is guarded, so a failure there is only a warning.
            try
            {
                Log.LogInfo(NearbyChests.StartupText(FuelFromChests));
            }
            catch (Exception e)
            {
                Log.LogWarning("Looking for AzuCraftyBoxes failed: " + e.Message);
            }
            // On change, logs the new state together with whether the chest mod can be used and
            // its range.
            ChestFuel.SettingChanged += delegate (object s, System.EventArgs e)
            {
                Log.LogInfo("Fuel from nearby chests " + (FuelFromChests ? "on" : "off")
                    + (NearbyChests.Ready ? " (AzuCraftyBoxes range " + NearbyChests.Range.ToString("0.#", CultureInfo.InvariantCulture) + " m)." : " (AzuCraftyBoxes isn't usable: " + NearbyChests.Why + ")."));
            };
        }

        /// <summary>
        /// Runs after every plugin's Awake, so KeyCheck sees the other mods' setup.
        /// </summary>
        private void Start()
        {
            KeyCheck.AtStart();
        }

        /// <summary>
        /// Removes the patches made under this plugin's Harmony id.
        /// </summary>
        private void OnDestroy()
        {
            if (m_harmony != null)
            {
                m_harmony.UnpatchSelf();
            }
        }

        /// <summary>
        /// Rebuilds the lift's cost from the config with real items. It does nothing until the
        /// piece exists, the config is bound and the item database holds Wood, which serves as a
        /// sign that items are loaded. The Oil recipe is refreshed first. With defaults and Oil 2,
        /// "FineWood:10,Wood:10,Iron:6" gives four requirements, the last one 2 Oil. Any failure is
        /// logged as a warning and leaves the old cost.
        /// </summary>
        internal static void ApplyRecipe()
        {
            try
            {
                if (s_piece == null || Recipe == null || ObjectDB.instance == null)
                {
                    return;
                }
                if (ObjectDB.instance.GetItemPrefab("Wood") == null)
                {
                    return;
                }
                Piece piece = s_piece.GetComponent<Piece>();
                if (piece == null)
                {
                    return;
                }
                ApplyOilRecipe();
                List<Piece.Requirement> requirements = Build(Recipe.Value);
                // A recipe whose every item is unknown falls back to the default; if even that
                // resolves to nothing, the piece keeps its current cost.
                if (requirements.Count == 0)
                {
                    requirements = Build(DefaultRecipe);
                }
                if (requirements.Count == 0)
                {
                    return;
                }
                // Built on top of the recipe: Oil.
                int amount = OilToBuild != null ? Mathf.Clamp(OilToBuild.Value, 0, 50) : 0;
                GameObject oilPrefab = ObjectDB.instance.GetItemPrefab(OilPrefabName);
                ItemDrop oilDrop = oilPrefab != null ? oilPrefab.GetComponent<ItemDrop>() : null;
                // Oil is added only when the recipe doesn't already list it, so a recipe naming
                // Oil keeps its own amount.
                if (amount > 0 && oilDrop != null && !requirements.Exists(delegate (Piece.Requirement r) { return r.m_resItem == oilDrop; }))
                {
                    requirements.Add(new Piece.Requirement
                    {
                        m_resItem = oilDrop,
                        m_amount = amount,
                        m_recover = true
                    });
                }
                else if (amount > 0 && oilDrop == null && s_warned.Add("oil"))
                {
                    Log.LogWarning("The Oil item isn't in the game, so lifts are built without it.");
                }
                // Replaces the whole array, so requirements from the earlier build are dropped.
                piece.m_resources = requirements.ToArray();
                List<string> list = new List<string>();
                foreach (Piece.Requirement r in requirements)
                {
                    list.Add(r.m_resItem.name + " " + r.m_amount);
                }
                string text = string.Join(", ", list.ToArray());
                // Logged only when the cost text differs from the last one, since this runs on
                // every sync and setting change.
                if (text != s_appliedRecipe)
                {
                    s_appliedRecipe = text;
                    Log.LogInfo("Scissor lift cost: " + text);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Setting the Scissor lift's cost failed: " + e.Message);
            }
        }

        private void AddPiece()
        {
            // Unsubscribes first, so the piece is added at most once even when adding fails.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPiece;
            try
            {
                string baseName = null;
                // Takes the first base prefab that exists, in list order.
                foreach (string candidate in BasePieces)
                {
                    if (PrefabManager.Instance.GetPrefab(candidate) != null)
                    {
                        baseName = candidate;
                        break;
                    }
                }
                if (baseName == null)
                {
                    Log.LogError("No vanilla wooden piece found to make the Scissor lift from. The lift is not added.");
                    return;
                }
                PieceConfig config = new PieceConfig();
                config.Name = "Scissor lift";
                config.Description = "A wooden deck on crossed iron arms, pushed up by a fuel-burning pump, that carries you, your animals and your goods up and down, and drives slowly from the stick on its deck. E: up, Shift+E: down, either one: stop. Shift+E on the pump: how high it goes.";
                config.PieceTable = PieceTables.Hammer;
                config.Category = PieceCategories.Misc;
                config.CraftingStation = CraftingStations.Workbench;
                // Names only, which Jotunn resolves on registering; ApplyRecipe later puts in the
                // real items and Oil.
                config.Requirements = ParseRecipe(Recipe.Value);
                Sprite icon = LoadIcon();
                if (icon != null)
                {
                    config.Icon = icon;
                }
                GameObject piece = PrefabManager.Instance.CreateClonedPrefab(PiecePrefabName, baseName);
                if (piece == null)
                {
                    Log.LogError("Could not make the Scissor lift (copying " + baseName + " failed).");
                    return;
                }
                // Gives the cloned prefab the lift's look before it is registered.
                LiftLook.Build(piece);
                PieceManager.Instance.AddPiece(new CustomPiece(piece, false, config));
                // Stored only after a successful registration; ApplyRecipe depends on it.
                s_piece = piece;
                // Says whether the lift's part list is left out of Jotunn's prefab check.
                FieldInfo parts = typeof(Lift).GetField("m_parts", BindingFlags.Instance | BindingFlags.NonPublic);
                Log.LogInfo("Scissor lift added (" + Recipe.Value + "; built from " + baseName + "; its part list " + (parts != null && parts.IsNotSerialized ? "is left out of" : "is NOT left out of") + " Jotunn's prefab check).");
            }
            catch (Exception e)
            {
                Log.LogError("Adding the Scissor lift failed: " + e);
            }
        }

        /// <summary>Turns "FineWood:10,Wood:10,Iron:6" into requirements.</summary>
        internal static RequirementConfig[] ParseRecipe(string recipe)
        {
            // The lift's own fallback is the default lift recipe.
            return ParseRecipe(recipe, DefaultRecipe);
        }

        /// <summary>
        /// Names are not checked against the game here. If every pair is invalid the fallback is
        /// parsed instead, and an invalid fallback gives an empty array.
        /// </summary>
        internal static RequirementConfig[] ParseRecipe(string recipe, string fallback)
        {
            List<RequirementConfig> list = new List<RequirementConfig>();
            foreach (KeyValuePair<string, int> item in Parse(recipe))
            {
                list.Add(new RequirementConfig
                {
                    Item = item.Key,
                    Amount = item.Value,
                    Recover = true
                });
            }
            if (list.Count == 0)
            {
                foreach (KeyValuePair<string, int> item in Parse(fallback))
                {
                    list.Add(new RequirementConfig
                    {
                        Item = item.Key,
                        Amount = item.Value,
                        Recover = true
                    });
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Splits on commas, then on colons. "FineWood:10, Wood: 10,Iron:x,:3,Tar:0,A:1:2" gives
        /// FineWood 10 and Wood 10. "Iron:x" is dropped for its amount, ":3" for its empty name,
        /// "Tar:0" because amounts must be above 0, and "A:1:2" because it has three parts. Null
        /// gives an empty list, and duplicate names stay separate entries.
        /// </summary>
        internal static List<KeyValuePair<string, int>> Parse(string recipe)
        {
            List<KeyValuePair<string, int>> result = new List<KeyValuePair<string, int>>();
            string[] parts = (recipe ?? "").Split(',');
            foreach (string part in parts)
            {
                string[] nameAndAmount = part.Split(':');
                int amount;
                if (nameAndAmount.Length == 2 && int.TryParse(nameAndAmount[1].Trim(), out amount) && amount > 0 && nameAndAmount[0].Trim().Length != 0)
                {
                    result.Add(new KeyValuePair<string, int>(nameAndAmount[0].Trim(), amount));
                }
            }
            return result;
        }

        /// <summary>
        /// Resolves each parsed name through the item database, which callers have already checked
        /// exists. Unknown names are skipped with one warning per name for the session, so the
        /// result can be shorter than the parsed list.
        /// </summary>
        private static List<Piece.Requirement> Build(string recipe)
        {
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            foreach (KeyValuePair<string, int> item in Parse(recipe))
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(item.Key);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    if (s_warned.Add(item.Key))
                    {
                        Log.LogWarning("Recipe: there is no item called \"" + item.Key + "\", so it is left out.");
                    }
                    continue;
                }
                list.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = item.Value,
                    m_recover = true
                });
            }
            return list;
        }

        private static Sprite LoadIcon()
        {
            // The embedded picture if it loads, otherwise LiftDesign draws one.
            return LoadSprite("ScissorLift.lift.png", "sylero_scissorlift_icon", delegate (int w)
            {
                return LiftDesign.IconPixels(w);
            });
        }

        /// <summary>Makes the Oil item: rendered from resin at the workbench, needed by lift recipes (Oil to
        /// build a lift).</summary>
        private void AddOil()
        {
            // Unsubscribes first, so Oil is added at most once.
            PrefabManager.OnVanillaPrefabsAvailable -= AddOil;
            try
            {
                // Oil is cloned from Resin, so without Resin there is nothing to clone; lifts then
                // get no Oil in their cost, as ApplyRecipe warns.
                if (PrefabManager.Instance.GetPrefab("Resin") == null)
                {
                    Log.LogError("No vanilla Resin found to make Oil from. Oil is not added, and lifts are built without it.");
                    return;
                }
                ItemConfig config = new ItemConfig();
                config.Name = "Oil";
                config.Description = "Rendered from resin over a slow fire. Keeps hydraulics, hinges and pumps running.";
                config.CraftingStation = CraftingStations.Workbench;
                config.Amount = 1;
                // Oil's own recipe falls back to Oil's default rather than the lift's.
                config.Requirements = ParseRecipe(OilRecipe.Value, DefaultOilRecipe);
                Sprite icon = LoadSprite("ScissorLift.oil.png", "sylero_scissorlift_oil", delegate (int w)
                {
                    return LiftDesign.OilIconPixels(w);
                });
                if (icon != null)
                {
                    config.Icons = new Sprite[] { icon };
                }
                // Cloned from Resin under the Oil prefab name, which ApplyRecipe and
                // ApplyOilRecipe look up.
                CustomItem oil = new CustomItem(OilPrefabName, "Resin", config);
                ItemManager.Instance.AddItem(oil);
                Log.LogInfo("Oil added (" + OilRecipe.Value + " at the workbench).");
            }
            catch (Exception e)
            {
                Log.LogError("Adding Oil failed: " + e);
            }
        }

        /// <summary>
        /// Finds the first recipe whose item is the Oil prefab and rebuilds its cost the same way
        /// as the lift's: configured, else the default, else left as it is. When Oil was never
        /// added there is no such recipe and nothing happens.
        /// </summary>
        private static void ApplyOilRecipe()
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null || OilRecipe == null)
            {
                return;
            }
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || recipe.m_item == null || recipe.m_item.gameObject.name != OilPrefabName)
                {
                    continue;
                }
                List<Piece.Requirement> requirements = Build(OilRecipe.Value);
                if (requirements.Count == 0)
                {
                    requirements = Build(DefaultOilRecipe);
                }
                if (requirements.Count == 0)
                {
                    return;
                }
                recipe.m_resources = requirements.ToArray();
                List<string> list = new List<string>();
                foreach (Piece.Requirement r in requirements)
                {
                    list.Add(r.m_resItem.name + " " + r.m_amount);
                }
                string text = string.Join(", ", list.ToArray());
                if (text != s_appliedOil)
                {
                    s_appliedOil = text;
                    Log.LogInfo("Oil cost: " + text);
                }
                // Stops at the first match.
                return;
            }
        }

        /// <summary>Loads an icon from the plugin's embedded resources, or draws a 64x64 one in code when it
        /// is missing or can't be read.</summary>
        private static Sprite LoadSprite(string resource, string name, System.Func<int, Color32[]> draw)
        {
            // Reads the embedded resource whole and lets Unity decode it; if it is missing,
            // unreadable or fails to decode, a 64x64 picture is drawn by the given delegate.
            // Either way the sprite spans the whole texture with its pivot at the centre. Null
            // means no sprite could be made, and callers then leave the icon unset.
            Texture2D texture = null;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (stream != null)
                    {
                        byte[] data = new byte[stream.Length];
                        int read = 0;
                        // Read may return fewer bytes than asked, so it loops until the buffer is
                        // full or the stream ends.
                        while (read < data.Length)
                        {
                            int n = stream.Read(data, read, data.Length - read);
                            if (n <= 0)
                            {
                                break;
                            }
                            read += n;
                        }
                        // The 2x2 size is only a placeholder; decoding replaces it with the
                        // image's own size.
                        texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        // The image's own size replaces the texture's.
                        if (!ImageConversion.LoadImage(texture, data))
                        {
                            texture = null;
                        }
                    }
                    else
                    {
                        Log.LogWarning("The picture " + resource + " is missing from the mod; drawing one instead.");
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not load the picture " + resource + ": " + e.Message);
                texture = null;
            }
            try
            {
                if (texture == null)
                {
                    texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                    // The delegate must return 64 x 64 = 4096 colours for SetPixels32 to fill the
                    // texture.
                    texture.SetPixels32(draw(64));
                    texture.Apply(false);
                }
                // The name helps tell the texture apart when inspecting.
                texture.name = name;
                return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not make the picture " + name + ": " + e.Message);
                return null;
            }
        }
    }
}
