/*
 * Adds a Harmony postfix to the game's KeyHints.UpdateHints that, while the local player drives a
 * valid Lift on keyboard, shows extra rows of key hints cloned from the game's Keyboard combat
 * hints. Show checks DrivingNow, asks Rows for the hint list at most every half second, and calls
 * Build only when the root is gone, the KeyHints instance changed or the rows' signature differs;
 * otherwise it only re-activates the root. All state is static and carries across frames. Any
 * exception sets s_broken, which leaves the feature off for the rest of the session.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace ScissorLift
{
  // The game's own key hints, while you stand on a lift's drive stick: what
  // the lift listens for, beside the game's (which still work).
  static class DriveHints
  {
    // Hints to a row, and the height of a row.
    private const int PerRow = 6;
    /// <summary>
    /// Vertical offset added per row index: row 0 keeps the Keyboard group's own place, and row 2
    /// sits 88 units above it.
    /// </summary>
    private const float RowStep = 44f;
    /// <summary>
    /// Sole parent of every built row; null before the first Build and after Destroy.
    /// </summary>
    private static GameObject s_root;
    /// <summary>
    /// s_builtFor, s_shownKey and s_rowsKey together decide in Show whether the built objects still
    /// match the current rows.
    /// </summary>
    private static KeyHints s_builtFor;
    private static string s_shownKey;
    private static string s_rowsKey;
    private static List<List<KeyValuePair<string, string>>> s_rows;
    /// <summary>
    /// Time.time after which Rows is called again, so hint text is rebuilt at most twice a second.
    /// </summary>
    private static float s_nextLook;
    /// <summary>
    /// Once set, Show returns at once until the game restarts.
    /// </summary>
    private static bool s_broken;
    private static bool s_logged;

    // The game's own switch for its key hints.
    private static readonly AccessTools.FieldRef<KeyHints, bool> HintsEnabled = AccessTools.FieldRefAccess<KeyHints, bool>("m_keyHintsEnabled");

    [HarmonyPostfix]
    [HarmonyPatch(typeof(KeyHints), "UpdateHints")]
    private static void Show(KeyHints __instance)
    {
      if (s_broken)
        return;
      try
      {
        if (!DrivingNow(__instance))
        {
          // Clearing s_rows forces a fresh Rows call the moment driving starts again, instead of
          // waiting out s_nextLook.
          Hide();
          s_rows = null;
          return;
        }
        if (s_rows == null || Time.time >= s_nextLook)
        {
          s_nextLook = Time.time + 0.5f;
          s_rows = Rows();
          // Signature of the rows: pairs A=W and B=S in one row and C=Space in a second give
          // "A=W;B=S|C=Space". Equal signatures mean Build can be skipped.
          s_rowsKey = string.Join("|", s_rows.Select(r => string.Join(";", r.Select(p => p.Key + "=" + p.Value))));
        }
        // An empty list hides the root but keeps it, so a later non-empty list rebuilds only if
        // its signature differs.
        if (s_rows.Count == 0)
        {
          Hide();
          return;
        }
        // Unity's null check also catches a root destroyed along with its parent, and a new
        // KeyHints instance needs rows parented under it.
        if (s_root == null || s_builtFor != __instance || s_rowsKey != s_shownKey)
          Build(__instance, s_rows, s_rowsKey);
        if (s_root != null && !s_root.activeSelf)
          s_root.SetActive(true);
      }
      catch (Exception e)
      {
        // Covers the throw in Build when the game's hint objects aren't found, as well as any
        // other failure.
        s_broken = true;
        Hide();
        ScissorLiftPlugin.Log.LogWarning("Key hints while driving a lift turned off for this session: " + e.Message);
      }
    }

    /// <summary>
    /// True only when the setting is on, the local player is alive, their attached controller is a
    /// valid Lift, the game's hints are enabled, no gamepad is active and no inventory, pause, menu
    /// or chat window is open.
    /// </summary>
    private static bool DrivingNow(KeyHints kh)
    {
      if (!ScissorLiftPlugin.DriveHintsShown)
        return false;
      Player player = Player.m_localPlayer;
      if (player == null || player.IsDead())
        return false;
      // The player's attached controller.
      Lift lift = player.GetDoodadController() as Lift;
      if (lift == null || !lift.IsValid())
        return false;
      // HintsEnabled reads the game's private m_keyHintsEnabled field through a Harmony field
      // reference.
      if (!HintsEnabled(kh) || ZInput.IsGamepadActive())
        return false;
      // The game hides its own key hints while these are up.
      if (InventoryGui.IsVisible() || Game.IsPaused() || Menu.IsVisible())
        return false;
      if (Chat.instance != null && Chat.instance.IsChatDialogWindowVisible())
        return false;
      return true;
    }

    // The keys, PerRow to a row; logged once.
    private static List<List<KeyValuePair<string, string>>> Rows()
    {
      // The fast-drive flag is passed only when FastDriveSpeed exceeds DriveSpeed, and a deck key
      // with no main key is passed as an empty string.
      List<KeyValuePair<string, string>> flat = LiftDesign.DriveHintPairs(
          Key("$KEY_Forward"), Key("$KEY_Backward"), Key("$KEY_Left"), Key("$KEY_Right"), Key("$KEY_Run"),
          ScissorLiftPlugin.FastDriveSpeed > ScissorLiftPlugin.DriveSpeed,
          ScissorLiftPlugin.DeckKeysOn,
          ScissorLiftPlugin.DeckUpKey.Value.MainKey == KeyCode.None ? "" : ScissorLiftPlugin.DeckUpKey.Value.ToString(),
          ScissorLiftPlugin.DeckDownKey.Value.MainKey == KeyCode.None ? "" : ScissorLiftPlugin.DeckDownKey.Value.ToString(),
          Key("$KEY_Jump"));
      List<List<KeyValuePair<string, string>>> rows = new List<List<KeyValuePair<string, string>>>();
      // Splits the flat list into rows of PerRow: 8 pairs give rows of 6 and 2, and 0 pairs give
      // no rows.
      for (int i = 0; i < flat.Count; i += PerRow)
        rows.Add(flat.Skip(i).Take(PerRow).ToList());
      if (!s_logged)
      {
        s_logged = true;
        ScissorLiftPlugin.Log.LogInfo("Key hints while driving a lift: " + string.Join(", ",
          flat.Select(p => p.Key + " " + p.Value).ToArray()) + ".");
      }
      return rows;
    }

    // The game's own localized label of a key token, e.g. "$KEY_Forward".
    private static string Key(string token)
    {
      try
      {
        // The localized text is used only if it is non-empty, doesn't start with "$" and doesn't
        // contain "MISSING"; otherwise, or on an exception, the token with "$KEY_" removed is
        // used, so "$KEY_Forward" becomes "Forward".
        string s = Localization.instance != null ? Localization.instance.Localize(token) : null;
        if (!string.IsNullOrEmpty(s) && !s.StartsWith("$", StringComparison.Ordinal) && !s.Contains("MISSING"))
          return s;
      }
      catch
      {
      }
      return token.Replace("$KEY_", "");
    }

    private static void Build(KeyHints kh, List<List<KeyValuePair<string, string>>> rows, string key)
    {
      // Destroying first keeps exactly one root under the hints.
      Destroy();
      // The game's Keyboard combat hints: one hint there is the prefab of
      // each pair, "PrimaryAttack" or else the first with a text and a key.
      Transform keyboard = kh.m_combatHints != null ? kh.m_combatHints.transform.Find("Keyboard") : null;
      Transform prefab = keyboard != null ? keyboard.Find("PrimaryAttack") : null;
      // Without "PrimaryAttack", the first child that has both a "Text" child and an active "Key"
      // plate serves as the prefab.
      if (prefab == null && keyboard != null)
        foreach (Transform child in keyboard)
          if (child.Find("Text") != null && FindKey(child) != null)
          {
            prefab = child;
            break;
          }
      // A game that renamed them turns the key hints off for the session.
      if (keyboard == null || prefab == null)
        throw new Exception("the game's combat hints weren't found");

      // The root stretches over the whole KeyHints rectangle with zero offsets, so each cloned row
      // keeps the position it had in the Keyboard group.
      s_root = new GameObject("sylero_DriveHints", new Type[] { typeof(RectTransform) });
      RectTransform root = (RectTransform)s_root.transform;
      root.SetParent(kh.transform, false);
      root.anchorMin = Vector2.zero;
      root.anchorMax = Vector2.one;
      root.pivot = new Vector2(1f, 0f);
      root.offsetMin = Vector2.zero;
      root.offsetMax = Vector2.zero;

      for (int r = 0; r < rows.Count; r++)
      {
        // Each row is a copy of the whole Keyboard group, so it keeps that group's layout and
        // placement; its cloned hints are then removed.
        GameObject row = UnityEngine.Object.Instantiate(keyboard.gameObject, s_root.transform, false);
        row.name = "Row" + r;
        // ToList copies the children first so the loop isn't walking the list it changes;
        // deactivating hides them at once, since Destroy only takes effect at the end of the
        // frame.
        foreach (Transform t in row.transform.Cast<Transform>().ToList())
        {
          t.gameObject.SetActive(false);
          UnityEngine.Object.Destroy(t.gameObject);
        }
        RectTransform rt = (RectTransform)row.transform;
        // Raises row r by r times RowStep over the Keyboard group's own position.
        rt.offsetMin += new Vector2(0f, r * RowStep);
        rt.offsetMax += new Vector2(0f, r * RowStep);
        row.SetActive(true);
        foreach (KeyValuePair<string, string> pair in rows[r])
        {
          // Each pair becomes one prefab clone: the Key goes to the object name and the "Text"
          // label, the Value to the key plate; a clone missing either part keeps that part's
          // prefab text.
          GameObject h = UnityEngine.Object.Instantiate(prefab.gameObject, row.transform, false);
          h.name = pair.Key;
          h.SetActive(true);
          Transform name = h.transform.Find("Text");
          Transform plate = FindKey(h.transform);
          TMP_Text nameText = name != null ? name.GetComponent<TMP_Text>() : null;
          TMP_Text plateText = plate != null ? plate.GetComponent<TMP_Text>() : null;
          if (nameText != null)
            nameText.text = pair.Key;
          if (plateText != null)
            plateText.text = pair.Value;
        }
      }
      s_builtFor = kh;
      s_shownKey = key;
    }

    // The plate of a prefab: its one "Key" with a TMP_Text; the shown one.
    private static Transform FindKey(Transform t)
    {
      // Depth-first search that skips inactive subtrees and returns the first active child named
      // "Key" with a TMP_Text.
      foreach (Transform child in t)
      {
        if (child.name == "Key" && child.GetComponent<TMP_Text>() != null && child.gameObject.activeSelf)
          return child;
        Transform deeper = child.gameObject.activeSelf ? FindKey(child) : null;
        if (deeper != null)
          return deeper;
      }
      return null;
    }

    /// <summary>
    /// Only deactivates, so the built rows can be shown again without a rebuild.
    /// </summary>
    private static void Hide()
    {
      if (s_root != null && s_root.activeSelf)
        s_root.SetActive(false);
    }

    private static void Destroy()
    {
      if (s_root != null)
        UnityEngine.Object.Destroy(s_root);
      s_root = null;
      // Clearing the shown signature guarantees the next Show rebuilds.
      s_shownKey = null;
    }
  }
}
