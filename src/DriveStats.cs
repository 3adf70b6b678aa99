/*
 * Counts drive-stick events reported through Held, Kept, Ignored and LetGo, and Tick logs them as
 * one line per minute through LiftDesign.DriveMinuteText. Tick acts at most once per frame. Its
 * first call only starts a 60-second timer, and each later expiry logs the counts if any is
 * non-zero, up to 30 lines a session, then zeroes them all.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ScissorLift
{
  // What driving did, once a minute: lifts, how they were driven.
  static class DriveStats
  {
    private static int s_up;
    private static int s_down;
    private static int s_keptUse;
    private static int s_keptOther;
    private static int s_ignored;
    private static readonly Dictionary<string, int> s_letGo = new Dictionary<string, int>();
    private static float s_next = -1f;
    private static int s_lines;
    private static int s_frame = -1;

    /// <summary>
    /// A direction of zero is counted nowhere.
    /// </summary>
    internal static void Held(int dir) { if (dir > 0) s_up++; else if (dir < 0) s_down++; }
    internal static void Kept(bool byUseKey) { if (byUseKey) s_keptUse++; else s_keptOther++; }
    internal static void Ignored() { s_ignored++; }
    internal static void LetGo(string cause)
    {
      // Causes that begin "a use press" or "the game" are counted under one short group each; any
      // other cause text is its own group.
      string group = cause.StartsWith("a use press", StringComparison.Ordinal) ? "use press"
        : cause.StartsWith("the game", StringComparison.Ordinal) ? "the game" : cause;
      s_letGo.TryGetValue(group, out int n);
      s_letGo[group] = n + 1;
    }

    internal static void Tick()
    {
      // The frame-count guard keeps several callers in one frame from running the check twice.
      if (s_frame == Time.frameCount)
        return;
      s_frame = Time.frameCount;
      // The first call only arms the timer, so the first report covers a full minute.
      if (s_next < 0f)
      {
        s_next = Time.time + 60f;
        return;
      }
      if (Time.time < s_next)
        return;
      s_next = Time.time + 60f;
      int letGo = 0;
      foreach (int n in s_letGo.Values)
        letGo += n;
      // A quiet minute logs nothing, but the timer has already moved on.
      if (s_up + s_down + s_keptUse + s_keptOther + s_ignored + letGo == 0)
        return;
      // The post-increment lets only the first 30 non-quiet minutes log.
      if (s_lines++ < 30)
      {
        List<string> causes = new List<string>();
        foreach (KeyValuePair<string, int> c in s_letGo)
          causes.Add(c.Key + " " + c.Value);
        ScissorLiftPlugin.Log.LogInfo(LiftDesign.DriveMinuteText(s_up, s_down, s_keptUse, s_keptOther, s_ignored, string.Join(", ", causes.ToArray())));
      }
      // Counters reset even after the 30-line limit, so they never grow without bound.
      s_up = s_down = s_keptUse = s_keptOther = s_ignored = 0;
      s_letGo.Clear();
    }
  }
}
