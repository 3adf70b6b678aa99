/*
 * Finds the chests near a lift's pump through AzuCraftyBoxes and takes fuel out of them by that
 * mod's rules, bound at run time by reflection. Look runs once: it finds the mod's assembly
 * through the BepInEx chainloader or the loaded assemblies and hands it to Bind. Bind caches
 * method and field handles in static fields and sets Ready, Why and Uses. Find checks the mod's
 * off switches and its yml rule, asks the mod for the containers within its current range, and
 * builds a list of Stock entries with what each box may give. CountFor sums that list for display,
 * and Take draws from it in order. The fill-all members read the mod's shortcut setting, so that
 * holding it with E can fill a pump at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ScissorLift
{
    // Fills pumps from the chests near them, as AzuCraftyBoxes does for its workbench. Looked up by its GUID so the plugin needs no
    // reference to it, and its rules are reused: its Nearby Chests Range setting (its own key), its Prevent Pulling and Leave One
    // Item keys, what a chest will give for the lift (its yml), and its check on each chest. Its fill-all key may be held with E to
    // fill a pump at once, as AzuCraftyBoxes does at its own smelters.
    internal static class NearbyChests
    {
        /// <summary>
        /// Looked up in Chainloader.PluginInfos first; a search of loaded assemblies by simple name
        /// is the fallback when it isn't registered there.
        /// </summary>
        internal const string Guid = "Azumatt.AzuCraftyBoxes";
        /// <summary>
        /// How many calls LogPull answers true for; after that many it answers false.
        /// </summary>
        internal const int PullLogs = 10;

        /// <summary>
        /// Used for the plugin's fields and helper methods, which may be non-public; the API
        /// methods are looked up as public only.
        /// </summary>
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// StartupText compares s_why with this constant to tell a missing mod from one that failed
        /// to bind, so Look must set s_why to exactly this value.
        /// </summary>
        private const string NotInstalled = "AzuCraftyBoxes isn't installed";
        /// <summary>
        /// Passed to CanPull in place of a station name, so the mod's yml rules for this piece name
        /// decide what the lift may draw.
        /// </summary>
        private const string LiftPrefab = ScissorLiftPlugin.PiecePrefabName;
        private const string NoChests = "no chests in range";
        private const string FillAllNone = "Its fill-all key isn't there, so the pump never fills all at once.";

        /// <summary>
        /// Set before any lookup, so a Look that fails or throws is not retried; s_ok says whether
        /// it succeeded.
        /// </summary>
        private static bool s_looked;
        private static bool s_ok;
        /// <summary>
        /// A closed generic of GetNearbyContainers over Component, called with the pump's component
        /// and the range.
        /// </summary>
        private static MethodInfo s_nearby;
        private static MethodInfo s_canPull;
        private static MethodInfo s_count;
        private static MethodInfo s_remove;
        private static MethodInfo s_save;
        private static MethodInfo s_prefab;
        private static MethodInfo s_prevent;
        private static MethodInfo s_pullingAllowed;
        private static MethodInfo s_leaveOne;
        private static FieldInfo s_range;
        private static FieldInfo s_leaveOneSetting;
        private static FieldInfo s_fillAll;
        /// <summary>
        /// Counters behind the caps in LogPull and Problem; they only grow, so each cap holds for
        /// the whole run.
        /// </summary>
        private static int s_pullsLogged;
        private static int s_problems;

        /// <summary>
        /// The reason the binding is off; Bind clears it to empty on success.
        /// </summary>
        private static string s_why = "not looked for yet";
        private static string s_version = "";
        private static string s_uses = "";

        /// <summary>
        /// Reading Ready runs Look, so whichever caller comes first does the reflection work.
        /// </summary>
        internal static bool Ready { get { Look(); return s_ok; } }
        internal static string Why { get { return s_why; } }
        internal static string Uses { get { return s_uses; } }

        // Its Nearby Chests Range setting, read at the moment. Without it there is no range.
        internal static float Range
        {
            // Reads the config entry on every call, so a change to the mod's setting counts at
            // once. A missing field, a null value, or a value Convert can't turn into a float
            // gives 0; a boxed 20 gives 20f.
            get
            {
                try
                {
                    ConfigEntryBase range = s_range != null ? s_range.GetValue(null) as ConfigEntryBase : null;
                    return range != null && range.BoxedValue != null
                        ? Convert.ToSingle(range.BoxedValue, CultureInfo.InvariantCulture)
                        : 0f;
                }
                catch { return 0f; }
            }
        }

        /// <summary>
        /// Only the first call does anything, so a mod assembly loaded after that call is not
        /// picked up.
        /// </summary>
        internal static void Look()
        {
            if (s_looked)
            {
                return;
            }

            s_looked = true;

            try
            {
                Assembly asm = null;
                PluginInfo info;

                // The registered plugin is preferred: its instance's type gives the assembly, and
                // its metadata gives the version shown in StartupText.
                if (Chainloader.PluginInfos != null && Chainloader.PluginInfos.TryGetValue(Guid, out info) && info != null)
                {
                    if (info.Metadata != null && info.Metadata.Version != null)
                    {
                        s_version = info.Metadata.Version.ToString();
                    }

                    if (info.Instance != null)
                    {
                        asm = info.Instance.GetType().Assembly;
                    }
                }

                // When the plugin isn't in PluginInfos or has no instance, loaded assemblies are
                // searched by simple name; the version then stays empty.
                if (asm == null)
                {
                    foreach (Assembly other in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (other.GetName().Name == "AzuCraftyBoxes")
                        {
                            asm = other;
                            break;
                        }
                    }
                }

                if (asm == null)
                {
                    // Returning without Bind leaves s_ok false.
                    s_why = NotInstalled;
                    return;
                }

                Bind(asm);
            }
            catch (Exception e)
            {
                s_ok = false;
                // Inner unwraps a TargetInvocationException, so the message is the one from the
                // mod's own code.
                s_why = "looking into AzuCraftyBoxes failed (" + Inner(e).Message + ")";
            }
        }

        // Binds to its API by reflection: a missing or renamed piece leaves the binding off with the reason in Why.
        internal static bool Bind(Assembly asm)
        {
            // Cleared first, so a Bind that fails leaves Ready false and Uses empty, whatever an
            // earlier call set.
            s_ok = false;
            s_uses = "";

            Type api = asm.GetType("AzuCraftyBoxes.API");
            if (api == null)
            {
                s_why = "it has no API class";
                return false;
            }

            MethodInfo nearbyDef = null;
            // Picks a public static generic overload with one type parameter and two parameters,
            // the second a float range, that returns an IList; if several match, the last one
            // found wins.
            foreach (MethodInfo m in api.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != "GetNearbyContainers" || !m.IsGenericMethodDefinition || m.GetGenericArguments().Length != 1)
                {
                    continue;
                }

                ParameterInfo[] p = m.GetParameters();
                if (p.Length == 2 && p[1].ParameterType == typeof(float) && typeof(IList).IsAssignableFrom(m.ReturnType))
                {
                    nearbyDef = m;
                }
            }

            if (nearbyDef == null)
            {
                s_why = "its API.GetNearbyContainers(station, range) is missing";
                return false;
            }

            // Closing over Component lets the pump's own component be passed in and the result be
            // read as a plain IList of boxes.
            s_nearby = nearbyDef.MakeGenericMethod(typeof(Component));
            // Needs the exact (string container, string item) signature and a bool result; Find
            // calls it once for the lift and once for each box.
            s_canPull = api.GetMethod("CanItemBePulled", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string), typeof(string) }, null);
            if (s_canPull == null || s_canPull.ReturnType != typeof(bool))
            {
                s_why = "its API.CanItemBePulled(container, item) is missing";
                return false;
            }

            Type container = null;
            // The API's own answer for the container type is preferred; the named interface is
            // only the fallback.
            MethodInfo getType = api.GetMethod("GetIContainerType", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (getType != null && getType.ReturnType == typeof(Type))
            {
                container = getType.Invoke(null, null) as Type;
            }
            if (container == null)
            {
                container = asm.GetType("AzuCraftyBoxes.IContainers.IContainer");
            }

            if (container == null)
            {
                s_why = "its IContainer is missing";
                return false;
            }

            // Taking from a box: count what it holds, take, then save.
            s_count = container.GetMethod("ItemCount", new Type[] { typeof(string) });
            s_remove = container.GetMethod("RemoveItem", new Type[] { typeof(string), typeof(int) });
            s_save = container.GetMethod("Save", Type.EmptyTypes);
            s_prefab = container.GetMethod("GetPrefabName", Type.EmptyTypes);

            // All four are required because Find and Take invoke them without further checks; the
            // return types of RemoveItem and Save aren't checked, since their results are ignored.
            if (s_count == null || s_count.ReturnType != typeof(int) || s_remove == null || s_save == null
                || s_prefab == null || s_prefab.ReturnType != typeof(string))
            {
                s_why = "its IContainer lacks ItemCount, RemoveItem, Save or GetPrefabName";
                return false;
            }

            // Its setting for how far a box may be, read at the moment.
            Type plugin = asm.GetType("AzuCraftyBoxes.AzuCraftyBoxesPlugin");
            // Only the FieldInfo is kept, because Range reads the entry again on every call.
            s_range = plugin != null ? plugin.GetField("mRange", AnyStatic) : null;
            if (s_range == null || !typeof(ConfigEntryBase).IsAssignableFrom(s_range.FieldType))
            {
                s_range = null;
                s_why = "its Container Range setting (mRange) is missing";
                return false;
            }

            // Its own checks, the ones it makes before taking. Without its Prevent Pulling check there is no check at all.
            Type misc = asm.GetType("AzuCraftyBoxes.Util.Functions.MiscFunctions");
            // ShouldPrevent is preferred. Only when it is missing or doesn't return bool is
            // IsPullingAllowed(Player) looked for, and with neither of them Prevented always
            // answers false.
            s_prevent = misc != null ? misc.GetMethod("ShouldPrevent", AnyStatic, null, Type.EmptyTypes, null) : null;
            if (s_prevent != null && s_prevent.ReturnType != typeof(bool))
            {
                s_prevent = null;
            }

            // Reset so that an earlier Bind that found ShouldPrevent cannot leave a stale fallback
            // behind.
            s_pullingAllowed = null;
            if (s_prevent == null)
            {
                Type ext = asm.GetType("AzuCraftyBoxes.Util.PlayerPullingExtensions");
                s_pullingAllowed = ext != null
                    ? ext.GetMethod("IsPullingAllowed", AnyStatic, null, new Type[] { typeof(Player) }, null)
                    : null;
                if (s_pullingAllowed != null && s_pullingAllowed.ReturnType != typeof(bool))
                {
                    s_pullingAllowed = null;
                }
            }

            Type boxes = asm.GetType("AzuCraftyBoxes.Util.Functions.Boxes");
            // CheckAndDecrement(int) is preferred for Leave One Item. Only when it is absent is
            // the leaveOne setting field read instead, and with neither of them LeaveOne returns
            // the count unchanged.
            s_leaveOne = boxes != null ? boxes.GetMethod("CheckAndDecrement", AnyStatic, null, new Type[] { typeof(int) }, null) : null;
            if (s_leaveOne != null && s_leaveOne.ReturnType != typeof(int))
            {
                s_leaveOne = null;
            }

            s_leaveOneSetting = null;
            if (s_leaveOne == null && plugin != null)
            {
                s_leaveOneSetting = plugin.GetField("leaveOne", AnyStatic);
                if (s_leaveOneSetting != null && !typeof(ConfigEntryBase).IsAssignableFrom(s_leaveOneSetting.FieldType))
                {
                    s_leaveOneSetting = null;
                }
            }

            // Its fill-all key, its setting of the same kind on its smelters.
            s_fillAll = plugin != null ? plugin.GetField("fillAllModKey", AnyStatic) : null;
            // Only a ConfigEntry<KeyboardShortcut> is accepted, because FillAllKey casts the
            // field's value to that type.
            if (s_fillAll != null && !typeof(ConfigEntry<KeyboardShortcut>).IsAssignableFrom(s_fillAll.FieldType))
            {
                s_fillAll = null;
            }

            // The optional pieces don't block the binding; Uses records which of them were found,
            // for the startup text.
            s_ok = true;
            s_why = "";
            s_uses = "API.GetNearbyContainers, API.CanItemBePulled, IContainer.ItemCount/RemoveItem/Save/GetPrefabName, its Container Range (mRange), "
                + (s_prevent != null ? "MiscFunctions.ShouldPrevent"
                    : (s_pullingAllowed != null ? "PlayerPullingExtensions.IsPullingAllowed (ShouldPrevent is missing)" : "no Prevent Pulling check (ShouldPrevent is missing)")) + ", "
                + (s_leaveOne != null ? "Boxes.CheckAndDecrement"
                    : (s_leaveOneSetting != null ? "its Leave One Item setting (CheckAndDecrement is missing)" : "no Leave One Item (CheckAndDecrement is missing)"))
                + (s_fillAll != null ? ", its fill-all key (fillAllModKey)" : ", no fill-all key (fillAllModKey is missing)");
            return true;
        }

        /// <summary>
        /// Builds the startup log line. With a binding it shows the range with at most one decimal
        /// (20 gives "20", 7.5 gives "7.5"), then the fill-all text and Uses. Otherwise it tells a
        /// missing mod apart from one whose binding failed. settingOn only changes the wording.
        /// </summary>
        internal static string StartupText(bool settingOn)
        {
            Look();
            string who = "AzuCraftyBoxes" + (s_version.Length > 0 ? " " + s_version : "");
            if (s_ok)
            {
                return who + " found: E on a lift's pump takes what the player doesn't carry from chests nearby, by its rules (its range now "
                    + Range.ToString("0.#", CultureInfo.InvariantCulture) + " m" + (settingOn ? "" : "; but Fuel from nearby chests is off") + "). "
                    + FillAllText() + " Uses " + s_uses + ".";
            }
            return s_why == NotInstalled
                ? NotInstalled + ": lift pumps take only the fuel players carry (Fuel from nearby chests does nothing)."
                : who + " found, but " + s_why + ": lift pumps take only the fuel players carry.";
        }

        // Whether taking from chests is off by its own settings or keys, like AzuCraftyBoxes' off key.
        internal static bool Prevented()
        {
            // ShouldPrevent's answer is used as it stands. Otherwise the local player is asked
            // through IsPullingAllowed, and with no local player or no method at all the answer is
            // false, so pulling goes ahead.
            if (s_prevent != null)
            {
                return (bool)s_prevent.Invoke(null, null);
            }
            return s_pullingAllowed != null && Player.m_localPlayer != null
                && !(bool)s_pullingAllowed.Invoke(null, new object[] { Player.m_localPlayer });
        }

        private static bool CanPull(string container, string item)
        {
            // Nulls become empty strings, so the invoke always passes two strings.
            return (bool)s_canPull.Invoke(null, new object[] { container ?? "", item ?? "" });
        }

        // What a box gives away of a kind: with Leave One Item on, one stays behind.
        private static int LeaveOne(int count)
        {
            // Counts of zero or below pass through untouched.
            if (count <= 0)
            {
                return count;
            }

            if (s_leaveOne != null)
            {
                return (int)s_leaveOne.Invoke(null, new object[] { count });
            }

            if (s_leaveOneSetting != null)
            {
                ConfigEntryBase leave = s_leaveOneSetting.GetValue(null) as ConfigEntryBase;
                // The setting is compared by its text: only a value whose ToString is "On" keeps
                // one back. A box with 5 gives 4, and a box with 1 gives 0, which Find then skips.
                if (leave != null && leave.BoxedValue != null && leave.BoxedValue.ToString() == "On")
                {
                    return count - 1;
                }
            }

            return count;
        }

        // The fill-all key, its own saved setting.
        internal static BepInEx.Configuration.KeyboardShortcut FillAllKey
        {
            get
            {
                try
                {
                    BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> key
                        = s_fillAll != null ? s_fillAll.GetValue(null) as BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> : null;
                    // A missing or wrongly typed entry, or any failure in reading it, gives
                    // KeyboardShortcut.Empty, whose MainKey is None.
                    return key != null ? key.Value : BepInEx.Configuration.KeyboardShortcut.Empty;
                }
                catch { return BepInEx.Configuration.KeyboardShortcut.Empty; }
            }
        }

        internal static bool FillAllUsable(BepInEx.Configuration.KeyboardShortcut key)
        {
            // Passes LiftDesign two facts to decide on: whether the key is unset, and whether it
            // is a Shift key.
            return LiftDesign.FillAllUsable(key.MainKey == KeyCode.None, key.MainKey == KeyCode.LeftShift || key.MainKey == KeyCode.RightShift);
        }

        // Shift with E, the pump's key, would be for its upper height.
        internal static bool FillAllUsable()
        {
            // Ready runs Look if needed, so this stays false until the mod is bound.
            return Ready && FillAllUsable(FillAllKey);
        }

        internal static bool FillAllHeld()
        {
            // Checked in this order, so FillAllKey is only tested for being held when it is
            // usable.
            return FillAllUsable() && ScissorLiftPlugin.Held(FillAllKey);
        }

        /// <summary>
        /// Returns one of four texts for startup: no setting, an unset key, a usable key, or a
        /// Shift key that is left to the pump's height control.
        /// </summary>
        internal static string FillAllText()
        {
            if (s_fillAll == null)
            {
                return FillAllNone;
            }

            BepInEx.Configuration.KeyboardShortcut key = FillAllKey;
            if (key.MainKey == KeyCode.None)
            {
                return "Its fill-all key is unset.";
            }

            return FillAllUsable(key)
                ? "Its fill-all key " + key + " + E fills a pump from the inventory and chests, as on its smelters."
                : "Its fill-all key " + key + " is Shift, which with E on a pump sets the lift's top height, so pumps take one at a time (hold E).";
        }

        // The chests near the lift, with what each has for the pump's fuel and may give for it, by AzuCraftyBoxes' rules. Null
        // when there is nothing to say: why is then set, and the pump keeps its own fuel.
        internal static List<Stock> Find(Component at, string fuelPrefab, string shared, out int inRange, out string why)
        {
            // Null means the binding is off or pulling is prevented. An empty list with why set
            // means the yml forbids this fuel, no chests are in range, or none may give. inRange
            // is set only once chests are found.
            inRange = 0;
            why = "";

            if (!Ready)
            {
                why = s_why;
                return null;
            }

            if (Prevented())
            {
                why = "taking from chests is off in AzuCraftyBoxes (its Mod Enabled setting or its Prevent Pulling key)";
                return null;
            }

            List<Stock> stocks = new List<Stock>();

            // Its own check for taking, with the lift's prefab name in place of a station's.
            if (!CanPull(LiftPrefab, fuelPrefab))
            {
                why = "AzuCraftyBoxes' yml keeps " + fuelPrefab + " from " + LiftPrefab;
                return stocks;
            }

            // Range is read at this moment. The result is copied into an array, so the loop works
            // on a fixed snapshot.
            IList found = s_nearby.Invoke(null, new object[] { at, Range }) as IList;
            if (found == null || found.Count == 0)
            {
                why = NoChests;
                return stocks;
            }

            object[] boxes = new object[found.Count];
            found.CopyTo(boxes, 0);
            inRange = boxes.Length;

            // has counts the boxes that hold any fuel before Leave One Item and the yml cut them
            // down, so the message can tell "none has it" from "none may give it".
            int has = 0;
            foreach (object box in boxes)
            {
                if (box == null)
                {
                    continue;
                }

                // Boxes are counted by shared, while the yml check below uses fuelPrefab.
                int mine = (int)s_count.Invoke(box, new object[] { shared });
                if (mine <= 0)
                {
                    continue;
                }

                has++;
                // A box with 3 and Leave One Item on offers 2. A box with 1 offers 0 and is
                // skipped, though it still counted toward has.
                mine = LeaveOne(mine);
                if (mine <= 0)
                {
                    continue;
                }

                string name = s_prefab.Invoke(box, null) as string ?? "";
                if (!CanPull(name, fuelPrefab))
                {
                    continue;
                }

                stocks.Add(new Stock { Box = box, Name = name, Count = mine });
            }

            if (stocks.Count == 0)
            {
                // Three boxes that each hold a single fuel with Leave One Item on give "3 have …
                // but may not give it".
                why = has == 0
                    ? "none of them has " + fuelPrefab
                    : has + " have " + fuelPrefab + " but may not give it (Leave One Item or AzuCraftyBoxes' yml)";
            }
            return stocks;
        }

        // How much the nearby chests hold, for the text. -1 when there are none we could look into.
        internal static int CountFor(Component at, string fuelPrefab, string shared)
        {
            int inRange;
            string why;
            // Returns -1 when Find returns null (binding off or pulling prevented) and 0 for an
            // empty list, so the text can tell the two cases apart.
            List<Stock> found = Find(at, fuelPrefab, shared, out inRange, out why);
            if (found == null)
            {
                return -1;
            }

            int total = 0;
            foreach (Stock s in found)
            {
                total += s.Count;
            }
            return total;
        }

        // Takes what the chests have on offer, until want is there or they are out. Saves each one it took from.
        internal static int Take(List<Stock> stocks, string shared, int want, out int used, out string from)
        {
            used = 0;
            from = "";

            if (stocks == null || want <= 0)
            {
                return 0;
            }

            // Stocks are drawn in list order, each giving at most what is still wanted. With want
            // 10 and boxes of 4, 4 and 5, it takes 4, 4 and 2, then stops.
            int taken = 0;
            List<string> where = new List<string>();

            foreach (Stock s in stocks)
            {
                int mine = Math.Min(s.Count, want - taken);
                if (mine <= 0)
                {
                    continue;
                }

                try
                {
                    // A failed removal is logged and skipped without being counted, so the next
                    // box can make up the shortfall; taken and used count only removals that
                    // didn't throw.
                    s_remove.Invoke(s.Box, new object[] { shared, mine });
                }
                catch (Exception e)
                {
                    Problem("taking " + mine + " from " + s.Name, e);
                    continue;
                }

                taken += mine;
                used++;
                where.Add(s.Name + " " + mine);

                try
                {
                    // A failed save is only logged; the removal before it still counts toward
                    // taken.
                    s_save.Invoke(s.Box, null);
                }
                catch (Exception e)
                {
                    Problem("saving " + s.Name, e);
                }

                if (taken >= want)
                {
                    break;
                }
            }

            // from lists each box with its amount, joined by commas, for the caller's message.
            from = string.Join(", ", where.ToArray());
            return taken;
        }

        internal static bool LogPull()
        {
            // The post-increment makes this true for the first PullLogs calls and false after
            // that.
            return s_pullsLogged++ < PullLogs;
        }

        internal static void Problem(string what, Exception e)
        {
            // At most five warnings over the whole run. Later problems are counted but not logged,
            // and nothing is logged while the plugin's Log is null.
            if (s_problems++ < 5 && ScissorLiftPlugin.Log != null)
            {
                ScissorLiftPlugin.Log.LogWarning("Fuel from chests nearby: " + what + " failed (" + Inner(e).GetType().Name + ": " + Inner(e).Message
                    + "); the pump takes only the fuel carried.");
            }
        }

        private static Exception Inner(Exception e)
        {
            // Reflection wraps errors thrown inside the mod in TargetInvocationException; the
            // inner exception names the real cause.
            return e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
        }

        /// <summary>
        /// One box on offer: the mod's container object, its prefab name for messages and the yml
        /// check, and how many it may give after Leave One Item.
        /// </summary>
        internal struct Stock
        {
            internal object Box;
            internal string Name;
            internal int Count;
        }
    }
}
