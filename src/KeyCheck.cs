/*
 * Finds the plugin whose GUID is ZenGuid through BepInEx's Chainloader, reads its Alternate
 * Interact key and Shift+E setting, and describes in the log how these meet the lift's deck keys.
 * AtStart runs LookZen and logs ZenText once; InWorld, once ZInput exists, reruns LookZen and
 * reads the game's private button table by reflection to list which game buttons share each deck
 * key. UsePressName names the key behind a use press from the shared static fields LookZen fills.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ScissorLift
{
  // The lift's keys beside Zen.ModLib's Alternate Interact key and the game's bindings.
  static class KeyCheck
  {
    /// <summary>
    /// Used both to look the plugin up in Chainloader.PluginInfos and to name its .cfg file in the
    /// config folder.
    /// </summary>
    internal const string ZenGuid = "ZenDragon.Zen.ModLib";
    internal static bool ZenThere;
    /// <summary>
    /// s_worldChecked ends InWorld's checks once any outcome is logged; s_worldTries caps the calls
    /// made while ZInput is still missing.
    /// </summary>
    private static bool s_worldChecked;
    private static int s_worldTries;

    // Figures the Alternate Interact key from Zen.ModLib's own config when it
    // is there, at start, and logs it.
    internal static void AtStart()
    {
      try
      {
        LookZen();
        ScissorLiftPlugin.Log.LogInfo(ZenText());
      }
      catch (Exception e)
      {
        ScissorLiftPlugin.Log.LogWarning("Looking for Zen.ModLib's keys failed: " + e.Message);
      }
    }

    private static void LookZen()
    {
      // Resetting first keeps a repeated call from reporting values of an earlier one.
      ZenThere = false;
      ZenAltKey = KeyCode.None;
      s_zenShiftE = s_zenFrom = "";
      if (Chainloader.PluginInfos == null || !Chainloader.PluginInfos.TryGetValue(ZenGuid, out PluginInfo info) || info == null)
        return;
      ZenThere = true;
      s_zenVersion = info.Metadata != null && info.Metadata.Version != null ? info.Metadata.Version.ToString() : "";
      // its settings when its plugin is there, failing that its own .cfg file.
      string key = null;
      // The live ConfigFile is read first, and only keys in the "Input" section count.
      BepInEx.Configuration.ConfigFile zenConfig = info.Instance != null ? info.Instance.Config : null;
      if (zenConfig != null)
        foreach (BepInEx.Configuration.ConfigDefinition d in zenConfig.Keys)
        {
          if (d.Section != "Input")
            continue;
          if (d.Key == "Alternate Interact Key")
            key = zenConfig[d].BoxedValue != null ? zenConfig[d].BoxedValue.ToString() : null;
          else if (d.Key == "Alternate Interact Use Shift+E")
            s_zenShiftE = zenConfig[d].BoxedValue != null ? zenConfig[d].BoxedValue.ToString() : "";
        }
      if (key != null)
        s_zenFrom = "its settings";
      else
      {
        // The .cfg file is read only when the live config gave no key.
        string path = Path.Combine(Paths.ConfigPath, ZenGuid + ".cfg");
        if (File.Exists(path))
        {
          string section = "";
          foreach (string raw in File.ReadAllLines(path))
          {
            string line = raw.Trim();
            // Simple INI reading: "[Input]" sets the section, "#" lines are skipped, and other
            // lines split on the first '=', so "Alternate Interact Key = F" gives key "F". Lines
            // with no text before '=' are skipped, and later matches overwrite earlier ones.
            if (line.StartsWith("[") && line.EndsWith("]"))
              section = line.Substring(1, line.Length - 2);
            else if (section == "Input" && !line.StartsWith("#"))
            {
              int eq = line.IndexOf('=');
              if (eq > 0)
              {
                string k = line.Substring(0, eq).Trim();
                string v = line.Substring(eq + 1).Trim();
                if (k == "Alternate Interact Key")
                  key = v;
                else if (k == "Alternate Interact Use Shift+E")
                  s_zenShiftE = v;
              }
            }
          }
          if (key != null)
            s_zenFrom = "its .cfg file";
        }
      }
      // Key text that doesn't parse leaves ZenAltKey at None while s_zenFrom stays set, so ZenText
      // reports no Alternate Interact key.
      if (key != null && TryKey(key, out KeyCode code))
        ZenAltKey = code;
    }

    private static bool TryKey(string text, out KeyCode code)
    {
      try
      {
        // Case-insensitive and trimmed, so "f" and " F " both give KeyCode.F; text that fails
        // gives None and false.
        code = (KeyCode)Enum.Parse(typeof(KeyCode), text.Trim(), true);
        return true;
      }
      catch (Exception)
      {
        code = KeyCode.None;
        return false;
      }
    }

    /// <summary>
    /// Picks one of four messages: plugin absent, key unread (s_zenFrom empty), key None, or a key,
    /// which is then compared with the main key of each deck key.
    /// </summary>
    internal static string ZenText()
    {
      if (!ZenThere)
        return "Keys: Zen.ModLib isn't installed, so no Alternate Interact key can let go of a lift's drive stick.";
      string head = "Zen.ModLib" + (s_zenVersion.Length > 0 ? " " + s_zenVersion : "");
      if (s_zenFrom.Length == 0)
        return "Keys: " + head + " found, but its Alternate Interact key couldn't be read; a use press while a deck key is held keeps the drive stick whatever key it is.";
      if (ZenAltKey == KeyCode.None)
        return "Keys: " + head + " found with no Alternate Interact key (from " + s_zenFrom + "): nothing of it touches the lift's keys.";
      string key = ZenAltKey.ToString();
      string s = "Keys: " + head + " found: its Alternate Interact key " + key + " (from " + s_zenFrom
        + (s_zenShiftE.Length > 0 ? "; Use Shift+E " + s_zenShiftE : "")
        + ") is turned into the game's use press, and a use press while you hold a drive stick lets go of it (1.3.2 let " + key + " drop the stick). ";
      if (ScissorLiftPlugin.DeckKeysOn && (Main(ScissorLiftPlugin.DeckDownKey) == ZenAltKey || Main(ScissorLiftPlugin.DeckUpKey) == ZenAltKey))
        return s + key + " is a deck key here, so while it is held the lift keeps the stick and " + key + " moves the deck.";
      return s + key + " isn't a deck key here" + (ScissorLiftPlugin.DeckKeysOn ? "" : " (deck keys are off)") + ", so pressing it while driving lets go of the stick, as the game's use key does.";
    }

    /// <summary>
    /// A null entry reads as KeyCode.None.
    /// </summary>
    private static KeyCode Main(BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> e)
    {
      return e == null ? KeyCode.None : e.Value.MainKey;
    }

    // What a use press while driving was, for the player's log.
    internal static string UsePressName(bool useDown)
    {
      // The game's own use press is named first; the plugin's key is reported only if it is down
      // right now.
      if (useDown)
        return UseKeyName() + " (the game's use key)";
      if (ZenThere && ZenAltKey != KeyCode.None && ScissorLiftPlugin.KeyDown(ZenAltKey))
        return ZenAltKey.ToString() + " (Zen.ModLib's Alternate Interact key)";
      return "a key another mod turns into the use key";
    }

    private static string UseKeyName()
    {
      try
      {
        // Falls back to "E" when the binding is empty or reading it throws.
        string k = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("Use", true) : "";
        return string.IsNullOrEmpty(k) ? "E" : k;
      }
      catch (Exception) { return "E"; }
    }

    internal static UnityEngine.KeyCode ZenAltKey = UnityEngine.KeyCode.None;
    private static string s_zenVersion = "";
    private static string s_zenShiftE = "";
    private static string s_zenFrom = "";

    // Names the keys of the game's bindings, once.
    internal static void InWorld()
    {
      // The post-increment allows calls with tries 0 through 20, so InWorld waits at most 21 calls
      // for ZInput before giving up silently.
      if (s_worldChecked || s_worldTries++ > 20)
        return;
      try
      {
        ZInput zi = ZInput.instance;
        if (zi == null)
          return;
        // The game's button table and its private static KeyCodeToPath.
        IDictionary buttons = AccessTools.Field(typeof(ZInput), "m_buttons")?.GetValue(zi) as IDictionary;
        System.Reflection.MethodInfo toPath = AccessTools.Method(typeof(ZInput), "KeyCodeToPath", new Type[] { typeof(KeyCode), typeof(bool) });
        if (buttons == null || toPath == null)
        {
          s_worldChecked = true;
          ScissorLiftPlugin.Log.LogInfo("Keys: the game's key bindings can't be read here (its ZInput changed), so other buttons on the deck keys aren't listed.");
          return;
        }
        s_worldChecked = true;
        // Refreshes the plugin's key values before ZenText goes into the log.
        LookZen();
        List<string> said = new List<string>();
        if (ScissorLiftPlugin.DeckKeysOn)
        {
          said.Add(KeyLine(buttons, toPath, "Deck up key", Main(ScissorLiftPlugin.DeckUpKey)));
          said.Add(KeyLine(buttons, toPath, "Deck down key", Main(ScissorLiftPlugin.DeckDownKey)));
        }
        else
          said.Add("deck keys are off");
        string jump = "";
        try
        {
          jump = zi.GetBoundKeyString("Jump", true);
        }
        catch (Exception)
        {
        }
        said.Add("jump (lets go) is " + (string.IsNullOrEmpty(jump) ? "unbound" : jump));
        ScissorLiftPlugin.Log.LogInfo("Keys while driving a lift: " + string.Join("; ", said.ToArray()) + ". " + ZenText());
      }
      catch (Exception e)
      {
        s_worldChecked = true;
        ScissorLiftPlugin.Log.LogInfo("Keys: checking the game's key bindings failed (" + e.Message + "); driving works as it is.");
      }
    }

    private static string KeyLine(IDictionary buttons, System.Reflection.MethodInfo toPath, string label, KeyCode key)
    {
      if (key == KeyCode.None)
        return label + " unset";
      // Converts the key to the game's input path, then keeps every button whose
      // GetActionPath(true) matches it case-insensitively; buttons lacking that method or throwing
      // from it are skipped.
      string path = toPath.Invoke(null, new object[] { key, false }) as string ?? "";
      List<string> names = new List<string>();
      foreach (DictionaryEntry e in buttons)
      {
        object b = e.Value;
        if (b == null)
          continue;
        string actionPath = null;
        try
        {
          System.Reflection.MethodInfo getActionPath = b.GetType().GetMethod("GetActionPath", new Type[] { typeof(bool) });
          actionPath = getActionPath != null ? getActionPath.Invoke(b, new object[] { true }) as string : null;
        }
        catch (Exception) { continue; }
        if (!string.IsNullOrEmpty(actionPath) && string.Equals(actionPath, path, StringComparison.OrdinalIgnoreCase))
          names.Add(e.Key as string);
      }
      // Sorting by ordinal order keeps the listed names in a fixed order from run to run.
      names.Sort(StringComparer.Ordinal);
      string line = label + " " + key.ToString() + (names.Count == 0 ? ": no game button on it" : ": also " + string.Join(", ", names.ToArray()));
      // Any matching button whose name contains "InteractAlt" adds a note that pressing this key
      // counts as the game's use press.
      if (names.Exists(n => n != null && n.IndexOf("InteractAlt", StringComparison.OrdinalIgnoreCase) >= 0))
        line += " (a press of it is the game's use press: kept from letting go while a deck key is held)";
      return line;
    }
  }
}
