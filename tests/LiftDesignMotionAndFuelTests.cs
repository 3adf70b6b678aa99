/*
 * Checks the pure arithmetic in LiftDesign: the motion plan that MakePlan builds and Evaluate
 * samples, early stops, stage counts for a top height, parsing and clamping of heights, fuel sums,
 * and the small key and press rules. MakePlan fixes a Plan once, and Evaluate then reads height
 * and velocity from it at any time, so most motion tests build one plan and sample it densely.
 * Every test calls static methods with literal inputs and shares no state with the others.
 */
using System;
using Xunit;

namespace ScissorLift.Tests
{
    public class LiftDesignMotionAndFuelTests
    {
        /// <summary>
        /// Samples only the height of a plan at time t and discards the velocity.
        /// </summary>
        private static double H(LiftDesign.Plan p, double t) { LiftDesign.Evaluate(p, t, out double h, out _); return h; }

        // Starts at `from` with its velocity, moves one way only, never passes `to`, keeps within
        // its speed (or slows to it) and acceleration, and rests at `to` at End.
        [Theory]
        [InlineData(0.6f, 0f, 4f, 1f, 1.6f, 4.025)]
        [InlineData(0.6f, 0f, 0.8f, 1f, 1.6f, 0.7071)]
        [InlineData(7f, 0f, 1.2f, 2.5f, 4f, 2.945)]
        [InlineData(6f, -6f, 1f, 2f, 12f, 2.25)]
        public void ProfileStaysInItsLimits(float a, float vel, float b, float s, float acc, double end)
        {
            // First row worked through: rising 3.4 m at 1 m/s with 1.6 m/s², speeding up and
            // braking each take 0.625 s and 0.3125 m, which leaves 2.775 m at full speed, so End =
            // 0.625 + 2.775 + 0.625 = 4.025. The second row is too short to reach speed: the peak
            // is √(1.6·0.2) ≈ 0.566 m/s, so End ≈ 2·0.566/1.6 ≈ 0.7071. The last row starts at 6
            // m/s, above its speed of 2, so it brakes down to 2 first.
            LiftDesign.Plan p = LiftDesign.MakePlan(a, vel, b, s, acc);
            Assert.Equal(end, p.End, 4);
            Assert.Equal(Math.Sign(b - a), p.Dir);
            LiftDesign.Evaluate(p, 0, out double h0, out double v0);
            Assert.Equal((double)a, h0, 5);
            Assert.Equal((double)vel, v0, 9);
            LiftDesign.Evaluate(p, p.End, out double h1, out double v1);
            Assert.Equal(((double)b, 0.0), (h1, v1));
            // The speed bound is the larger of s and the starting speed, because a start faster
            // than s is allowed as long as it only falls toward s.
            double dt = 1e-3, prevH = a, prevV = vel, top = Math.Max(s, Math.Abs(vel));
            // Sampling runs one step past End, so the rest at `to` is checked as well.
            for (double t = dt; t <= p.End + dt; t += dt)
            {
                LiftDesign.Evaluate(p, t, out double h, out double v);
                Assert.True(p.Dir * (h - prevH) >= -1e-12, "monotone");
                Assert.True(p.Dir * (b - h) >= -1e-9, "passes to");
                Assert.True(Math.Abs(v) <= top + 1e-6 && (Math.Abs(v) <= s + 1e-6 || Math.Abs(v) <= Math.Abs(prevV)));
                // Acceleration is checked as a finite difference over 1 ms, with small slack for
                // sampling.
                Assert.True(Math.Abs(v - prevV) / dt <= acc + 1e-3);
                Assert.True(Math.Abs(h - prevH) <= dt * top + 1e-9, "continuous");
                prevH = h;
                prevV = v;
            }
        }

        [Fact]
        public void TooLittleRoomBrakesHarderWithoutOvershoot()
        {
            // Braking from 1 m/s at 1.6 m/s² needs 1/(2·1.6) = 0.3125 m, but only 0.1 m is left.
            // The plan therefore brakes at 1²/(2·0.1) = 5 m/s² and stops after 1/5 = 0.2 s,
            // exactly at 2.1.
            LiftDesign.Plan p = LiftDesign.MakePlan(2f, 1f, 2.1f, 1f, 1.6f);
            Assert.Equal(0.2, p.End, 5);
            for (double t = 0; t < 0.3; t += 0.001)
                Assert.True(H(p, t) <= 2.1f + 1e-9);
            Assert.Equal((double)2.1f, H(p, 0.2));
        }

        [Fact]
        public void StartMovingAwayTurnsRoundSmoothly()
        {
            // The lift first keeps rising while it brakes: 0.625 s and 0.3125 m, up to 3.3125. It
            // then covers 1.3125 m down in 0.625 s speeding up, 0.6875 s at 1 m/s and 0.625 s
            // braking, so End is 2.5625.
            LiftDesign.Plan p = LiftDesign.MakePlan(3f, 1f, 2f, 1f, 1.6f);
            Assert.Equal(2.5625, p.End, 4);
            Assert.Equal(3.3125, H(p, 0.625), 4);
            Assert.True(H(p, 0.6) < H(p, 0.625) && H(p, 0.65) < H(p, 0.625));
            LiftDesign.Evaluate(p, 0.3, out double h, out double v);
            // The velocity from Evaluate must match the slope of the height, here a central
            // difference over 0.2 ms during the turn-round.
            Assert.Equal((H(p, 0.3001) - H(p, 0.2999)) / 0.0002, v, 3);
            Assert.Equal(2.0, H(p, p.End));
        }

        [Fact]
        public void HoldPlanAndDefaultStandStill()
        {
            // A plan whose target equals its start has no direction, and it stands at 2 with zero
            // velocity even though it was given 0.7 m/s.
            LiftDesign.Plan hold = LiftDesign.MakePlan(2f, 0.7f, 2f, 1f, 1.6f);
            Assert.Equal(0, hold.Dir);
            LiftDesign.Plan none = new LiftDesign.Plan();
            Assert.Equal(0, none.End);
            // Times before 0, times far past the end and NaN all give the resting value.
            foreach (double t in new[] { -2, 0, 5, double.MaxValue, double.NaN })
            {
                LiftDesign.Evaluate(hold, t, out double h, out double v);
                Assert.Equal((2.0, 0.0), (h, v));
                LiftDesign.Evaluate(none, t, out h, out v);
                Assert.Equal((0.0, 0.0), (h, v));
            }
            // With zero acceleration the plan still starts at 1 and ends at 4.
            LiftDesign.Plan up = LiftDesign.MakePlan(1f, 0f, 4f, 1f, 0f);
            Assert.Equal(1.0, H(up, -2), 5);
            Assert.Equal(4.0, H(up, double.MaxValue));
        }

        [Fact]
        public void StopShortStopsBeforeTheObstacleOnce()
        {
            // Going up from 2 with the obstacle 0.4 ahead, the stop lands at 2.37, just short of
            // 2.4.
            Assert.True(LiftDesign.StopShort(2f, 1, 0.4f, 0.5f, 4f, out float stop));
            Assert.Equal(2.37f, stop, 4);
            // Passing in the stop already chosen as the target returns false, so one obstacle
            // shortens a move only once.
            Assert.False(LiftDesign.StopShort(2f, 1, 0.4f, 0.5f, stop, out _));
            Assert.True(LiftDesign.StopShort(3f, -1, 0.2f, 0.5f, 0.6f, out stop));
            Assert.InRange(3f - stop, 0f, 0.2f);
            // With a gap of 0.6 it returns false and hands back the given target, 4.
            Assert.False(LiftDesign.StopShort(2f, 1, 0.6f, 0.5f, 4f, out stop));
            Assert.Equal(4f, stop);
            // A target of 2.2, already short of the obstacle at 2.4, is left unchanged.
            Assert.False(LiftDesign.StopShort(2f, 1, 0.4f, 0.5f, 2.2f, out _));
        }

        [Fact]
        public void StopSoonBrakesAtItsOwnRate()
        {
            // The target is the position plus the braking distance 1²/(2·1.6) = 0.3125: 2.3125
            // going up from 2 and 0.6875 going down from 1. From 3.9 the sum would be 4.2125, so
            // it is held at the limit 4.
            Assert.Equal(2.3125f, LiftDesign.StopTarget(2f, 1f, 1.6f, 0.6f, 4f), 4);
            Assert.Equal(4f, LiftDesign.StopTarget(3.9f, 1f, 1.6f, 0.6f, 4f));
            Assert.Equal(0.6875f, LiftDesign.StopTarget(1f, -1f, 1.6f, 0.6f, 4f), 4);
            Assert.Equal(0.3125f, LiftDesign.StoppingDistance(1f, 1.6f), 5);
            float to = LiftDesign.StopTarget(2f, 1f, 1.6f, 0.6f, 4f);
            LiftDesign.Plan p = LiftDesign.MakePlan(2f, 1f, to, 1f, 1.6f);
            // A plan to that target is pure braking and lasts 1/1.6 = 0.625 s.
            Assert.Equal(1 / 1.6, p.End, 3);
        }

        [Fact]
        public void StagesReachTheTopAndFoldUnderIt()
        {
            int prev = 1;
            // For every top from 1 to 16 in 1 cm steps, the count is the fewest stages that reach
            // it, never falls as the top rises, and folds at least 5 cm under the top.
            for (float t = 1f; t <= 16f; t += 0.01f)
            {
                int n = LiftDesign.Stages(t);
                Assert.True(n >= prev);
                Assert.True(LiftDesign.Highest(n) >= t - 1e-4f);
                Assert.True(n == 1 || LiftDesign.Highest(n - 1) < t);
                Assert.True(LiftDesign.Lowest(n) <= t - 0.05f, "folded deck above top " + t);
                Assert.True(LiftDesign.Lowest(n) < LiftDesign.Highest(n));
                prev = n;
            }
            Assert.Equal(3, LiftDesign.Stages(LiftDesign.Highest(3)));
            Assert.Equal(1, LiftDesign.Stages(float.NaN));
            // DrawStages keeps three stages for a deck at or below the folded height, and adds
            // stages only when the deck sits higher than three can reach, as at 7 m.
            Assert.Equal(3, LiftDesign.DrawStages(3, LiftDesign.Lowest(3)));
            Assert.Equal(3, LiftDesign.DrawStages(3, 0.1f));
            int drawn = LiftDesign.DrawStages(3, 7f);
            Assert.True(drawn > 3 && LiftDesign.Highest(drawn) >= 7f - 0.01f);
        }

        [Theory]
        [InlineData("4", true, 4f)]
        [InlineData(" 4.5 ", true, 4.5f)]
        [InlineData("4,5", true, 4.5f)]
        [InlineData("6 m", true, 6f)]
        [InlineData("0", true, 0f)]
        [InlineData("abc", false, 0f)]
        [InlineData("", false, 0f)]
        [InlineData(null, false, 0f)]
        [InlineData("NaN", false, 0f)]
        [InlineData("Infinity", false, 0f)]
        public void ParsesHeights(string text, bool ok, float metres)
        {
            // ParseHeight trims spaces, accepts a comma as the decimal mark, ignores a trailing
            // unit, refuses non-finite values and leaves 0 in the out value whenever it fails.
            Assert.Equal(ok, LiftDesign.ParseHeight(text, out float m));
            Assert.Equal(metres, m);
        }

        [Fact]
        public void TopIsClampedToTheAllowedRange()
        {
            // The rows show a floor of 1, the second argument as the ceiling, NaN falling back to
            // 4, and the floor winning over a ceiling below it.
            Assert.Equal(1f, LiftDesign.ClampTop(0.3f, 8f));
            Assert.Equal(8f, LiftDesign.ClampTop(20f, 8f));
            Assert.Equal(5f, LiftDesign.ClampTop(5f, 8f));
            Assert.Equal(4f, LiftDesign.ClampTop(float.NaN, 8f));
            Assert.Equal(1f, LiftDesign.ClampTop(3f, 0.5f));
        }

        [Fact]
        public void FuelArithmetic()
        {
            // The results fit 5 m per unit of fuel starting from 1: half a unit reaches 3.5, two
            // units are capped at the target 4, and a target of 0.5, below the start, needs no
            // fuel.
            Assert.Equal(3.5f, LiftDesign.FuelTarget(1f, 4f, 0.5f, 5f));
            Assert.Equal(4f, LiftDesign.FuelTarget(1f, 4f, 2f, 5f));
            Assert.Equal(0.5f, LiftDesign.FuelTarget(1f, 0.5f, 0f, 5f));
            // FuelFor divides metres by metres per unit and gives 0 for negative metres; MetresOn
            // multiplies back.
            Assert.Equal(2f, LiftDesign.FuelFor(10f, 5f));
            Assert.Equal(0f, LiftDesign.FuelFor(-1f, 5f));
            Assert.Equal(35f, LiftDesign.MetresOn(7f, 5f));
            // Room in a pump of 20 counts whole free units: 20 − 7.3 = 12.7 gives 12, 0.99 free
            // gives 0, and an overfilled pump gives 0, not a negative number.
            int[] room = { LiftDesign.FuelRoom(0f, 20), LiftDesign.FuelRoom(7.3f, 20), LiftDesign.FuelRoom(19f, 20),
                LiftDesign.FuelRoom(19.01f, 20), LiftDesign.FuelRoom(25f, 20) };
            Assert.Equal(new[] { 20, 12, 1, 0, 0 }, room);
            // Of 12 needed, the 5 in hand go first and the chests give the other 7. With 20 in
            // hand the chests give nothing, and a negative hand count gives 0 for both.
            LiftDesign.SplitFuel(12, 5, 30, out int hand, out int chests);
            Assert.Equal((5, 7), (hand, chests));
            LiftDesign.SplitFuel(12, 20, 30, out hand, out chests);
            Assert.Equal((12, 0), (hand, chests));
            LiftDesign.SplitFuel(0, -5, 5, out hand, out chests);
            Assert.Equal((0, 0), (hand, chests));
            // In these rows Expected returns the larger of its first two values, except that a
            // negative second value, or a third value of 10, leaves the first.
            Assert.Equal(3f, LiftDesign.Expected(3f, -1f, 0f));
            Assert.Equal(4f, LiftDesign.Expected(3f, 4f, 0.5f));
            Assert.Equal(5f, LiftDesign.Expected(5f, 4f, 0.5f));
            Assert.Equal(3f, LiftDesign.Expected(3f, 4f, 10f));
        }

        [Theory]
        [InlineData(20f, true, 3, 9, "Full")]
        [InlineData(5f, true, 3, 9, "Hotbar")]
        [InlineData(5f, false, 3, 9, "Carried")]
        [InlineData(5f, false, 0, 9, "Chest")]
        [InlineData(5f, false, 0, 0, "None")]
        public void OnePressOrder(float before, bool hotbar, int carried, int chests, string expected)
        {
            // The rows give the order: a full pump reports Full, then fuel on the hotbar, then
            // carried fuel, then chests, then None.
            Assert.Equal(expected, LiftDesign.OnePress(before, 20, hotbar, carried, chests).ToString());
        }

        [Fact]
        public void KeyRules()
        {
            // KeepStick holds only in the first row; clearing the first, second or fourth argument
            // each makes it let go.
            Assert.True(LiftDesign.KeepStick(true, true, false, true, false));
            Assert.False(LiftDesign.KeepStick(false, true, true, true, true));
            Assert.False(LiftDesign.KeepStick(true, false, false, true, true));
            Assert.False(LiftDesign.KeepStick(true, true, false, false, true));
            // With wait set, a held first key does nothing until both keys are seen up, which
            // clears wait. After that the first key alone gives 1, both keys give 0 and the second
            // alone gives −1.
            bool wait = true;
            Assert.Equal(0, LiftDesign.DeckKeyAfterTake(true, false, ref wait));
            Assert.True(wait);
            Assert.Equal(0, LiftDesign.DeckKeyAfterTake(false, false, ref wait));
            Assert.False(wait);
            Assert.Equal(1, LiftDesign.DeckKeyAfterTake(true, false, ref wait));
            Assert.Equal(0, LiftDesign.DeckKeyAfterTake(true, true, ref wait));
            Assert.Equal(-1, LiftDesign.DeckKeyAfterTake(false, true, ref wait));
            Assert.False(LiftDesign.FillAllUsable(false, true));
            // With an interval of 0.2, a last repeat at 0.8 is due at 1.0, but one at 0.9 is not.
            Assert.True(LiftDesign.RepeatDue(1.0f, 0.8f, 0.2f));
            Assert.False(LiftDesign.RepeatDue(1.0f, 0.9f, 0.2f));
        }
    }
}
