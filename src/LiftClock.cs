using UnityEngine;

namespace ScissorLift
{
  // The game's server clock, from the local clock and a smoothed offset.
  static class LiftClock
  {
    private static double s_offset;
    private static bool s_has;
    // The server the offset was taken from: another world or server starts it afresh.
    private static ZNet s_net;

    // Once per fixed step: smooths the offset to the game's server clock.
    internal static void Tick()
    {
      double local = Time.fixedTimeAsDouble;
      // Runs once per fixed step, even when called more often.
      if (local == s_last)
        return;
      s_last = local;
      if (ZNet.instance == null)
        return;
      // The first sample is taken whole; after that each step moves 0.02 of the way toward the new
      // difference.
      s_offset = LiftDesign.SmoothOffset(s_offset, ZNet.instance.GetTimeSeconds() - local, !s_has || s_net != ZNet.instance, 0.02);
      s_has = true;
      s_net = ZNet.instance;
    }

    // The fixed step's clock.
    internal static double FixedNow { get { return Time.fixedTimeAsDouble + Offset(Time.fixedTimeAsDouble); } }

    // A frame's clock, with the same offset.
    internal static double Now { get { return Time.timeAsDouble + Offset(Time.timeAsDouble); } }

    private static double Offset(double local)
    {
      // Gives a usable offset before the first fixed step by taking the raw difference once.
      if ((!s_has || s_net != ZNet.instance) && ZNet.instance != null)
      {
        s_offset = ZNet.instance.GetTimeSeconds() - local;
        s_has = true;
        s_net = ZNet.instance;
      }
      return s_offset;
    }
    private static double s_last = double.NaN;
  }
}
