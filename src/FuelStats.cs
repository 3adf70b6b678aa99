/*
 * Counts fuel events reported through Added, Full, None and FillAll, and Tick writes them once a
 * minute through LiftDesign.FuelMinuteText. Tick acts at most once per frame, its first call only
 * arms the 60-second timer, and at most 30 lines are logged per session, after which the counts
 * are still zeroed each minute.
 */
using UnityEngine;

namespace ScissorLift
{
  // What filling did, once a minute.
  static class FuelStats
  {
    private static int s_carried;
    private static int s_hotbar;
    private static int s_chests;
    private static int s_held;
    private static int s_full;
    private static int s_none;
    private static int s_fillAll;
    private static float s_next = -1f;
    private static int s_lines;
    private static int s_frame = -1;

    /// <summary>
    /// Only the Carried, Hotbar and Chest sources are counted; held is counted separately, whatever
    /// the source.
    /// </summary>
    internal static void Added(LiftDesign.FuelSource from, bool held)
    {
      if (from == LiftDesign.FuelSource.Carried)
        s_carried++;
      else if (from == LiftDesign.FuelSource.Hotbar)
        s_hotbar++;
      else if (from == LiftDesign.FuelSource.Chest)
        s_chests++;
      if (held)
        s_held++;
    }

    internal static void Full() { s_full++; }
    internal static void None() { s_none++; }
    /// <summary>
    /// Adds n, not one, per call.
    /// </summary>
    internal static void FillAll(int n) { s_fillAll += n; }

    internal static void Tick()
    {
      if (s_frame == Time.frameCount)
        return;
      s_frame = Time.frameCount;
      if (s_next < 0f)
      {
        s_next = Time.time + 60f;
        return;
      }
      if (Time.time < s_next)
        return;
      s_next = Time.time + 60f;
      // s_held isn't part of this sum, so held additions alone don't produce a line.
      if (s_carried + s_hotbar + s_chests + s_full + s_none + s_fillAll == 0)
        return;
      if (s_lines++ < 30)
        ScissorLiftPlugin.Log.LogInfo(LiftDesign.FuelMinuteText(ScissorLiftPlugin.FuelPrefabName,
          s_carried, s_hotbar, s_chests, s_held, s_full, s_none, s_fillAll));
      s_carried = s_hotbar = s_chests = s_held = s_full = s_none = s_fillAll = 0;
    }
  }
}
