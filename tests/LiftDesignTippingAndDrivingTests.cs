/*
 * Checks LiftDesign's geometry for tipping, falling, driving and ramps, using Unity vector maths.
 * The tipping tests tilt gravity with Down and compare TipRatio against SteepestFor. The fall
 * tests run Topple on a lift outline and rebuild the pose it implies. The driving tests step
 * DriveOn many times and follow the path of the back axle. TopHeavy is static state on LiftDesign,
 * so the one test that changes it puts it back.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;
using static ScissorLift.LiftDesign;

namespace ScissorLift.Tests
{
    public class LiftDesignTippingAndDrivingTests
    {
        /// <summary>
        /// A fixed culture makes formatted angles and radii use a dot whatever the machine's
        /// settings.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Returns the direction gravity takes when the ground leans deg degrees, so that straight
        /// down swings toward dir; at 0 degrees it is plain down.
        /// </summary>
        static Vector3 Down(Vector3 dir, float deg)
        {
            float a = deg * Mathf.Deg2Rad;
            return dir * Mathf.Sin(a) - Vector3.up * Mathf.Cos(a);
        }

        [Theory]
        [InlineData(1f, 2f, "24")]
        [InlineData(1f, 4f, "13")]
        [InlineData(1f, 8f, "7")]
        [InlineData(0.5f, 2f, "41")]
        [InlineData(0.5f, 4f, "24")]
        [InlineData(0.5f, 8f, "13")]
        public void SteepestForQuotesTheConfigFigures(float topHeavy, float h, string text)
        {
            // TopHeavy is seen by every test, so finally restores it even when the assertion
            // fails.
            TopHeavy = topHeavy;
            try
            {
                // The rows show TopHeavy scaling height: at 0.5, 4 m tips at 24 degrees like 2 m
                // does at 1, and 8 m tips at 13 degrees like 4 m.
                Assert.Equal(text, SteepestFor(h, 1).ToString("0", Inv));
            }
            finally
            {
                TopHeavy = 1f;
            }
        }

        [Theory]
        [InlineData(0, 2f)]
        [InlineData(1, 2f)]
        [InlineData(2, 6f)]
        [InlineData(3, 6f)]
        public void TipRatioReachesOneAtTheSteepestSlopeOnThatSide(int s, float h)
        {
            int side;
            float steep = SteepestFor(h, s);
            // Just short of the steepest slope the ratio equals the angle over the steepest angle,
            // so it grows linearly and crosses 1 exactly there.
            Assert.Equal((steep - 0.1f) / steep, TipRatio(Down(TipSides[s], steep - 0.1f), h, out side), 4);
            Assert.Equal(s, side);
            Assert.True(TipRatio(Down(TipSides[s], steep + 0.1f), h, out side) > 1f);
            Assert.Equal(s, side);
            // Level ground gives 0, and upside down gives at least 1.
            Assert.Equal(0f, TipRatio(Vector3.down, h, out side));
            Assert.True(TipRatio(Vector3.up, h, out side) >= 1f);
        }

        // A worked example: folded deck at 0.6, falling to the right on level ground.
        [Theory]
        [InlineData(0.38f, 86.19f, 1, 0f, 0f)]
        [InlineData(0.68f, 104.93f, 2, 0.032f, 0.193f)]
        public void ToppleRollsOverEdgesUntilTheWeightRests(float weight, float falls, int edges, float sx, float sy)
        {
            // The bottom corners sit at height 0, so the tip edge is the farthest right, at x =
            // 0.94; higher points bulge out to 0.98, and the lift rolls onto them.
            Vector3[] outline =
            {
                new Vector3(-0.94f, 0f, 0.9f), new Vector3(0.94f, 0f, -0.9f), new Vector3(0.98f, 0.6f, 0.98f),
                new Vector3(-0.98f, 0.6f, -0.98f), new Vector3(0.62f, 1.95f, 0.7f), new Vector3(-0.6f, 1.72f, 0.7f),
            };
            // With the weight point 0.38 up, the lift settles after one edge at 86.19 degrees. At
            // 0.68 it rolls over a second edge and ends at 104.93 degrees, shifted by (0.032,
            // 0.193).
            Topple(outline, Vector3.right, weight, new Vector2(0f, -1f), out float f, out Vector2 pivot, out Vector2 shift, out int n);
            Assert.Equal(falls, f, 1);
            Assert.Equal(edges, n);
            Assert.Equal(0.94f, pivot.x, 4);
            Assert.Equal(0f, pivot.y, 4);
            Assert.Equal(sx, shift.x, 2);
            Assert.Equal(sy, shift.y, 2);
        }

        [Fact]
        public void ToppleLeavesTheLiftRestingOnTheGroundPastItsTipEdge()
        {
            float bottom = Lowest(Stages(4f));
            Vector3[] outline = Outline(bottom);
            foreach (Vector3 dir in TipSides)
            {
                foreach (float w in new[] { 0.2f, 0.68f, 1.5f })
                {
                    // Composed as Lift.StartFall and FallPose do, for a lift standing at the origin.
                    Topple(outline, dir, w, new Vector2(0f, -1f), out float falls, out Vector2 pivot, out Vector2 shift, out int edges);
                    // The pivot is the wheel reaching farthest in the fall direction.
                    Assert.Equal(Enumerable.Range(0, 4).Max(i => Vector3.Dot(WheelAt(i), dir)), pivot.x, 4);
                    Assert.InRange(falls, 1f, 180f);
                    // The pose turns about the pivot by falls degrees, around the horizontal axis
                    // across the fall, then adds shift along dir and up.
                    Vector3 at = dir * pivot.x + Vector3.up * pivot.y;
                    Quaternion turn = Quaternion.AngleAxis(falls, Vector3.Cross(Vector3.up, dir));
                    Func<Vector3, Vector3> pose = p => at + turn * (p - at) + dir * shift.x + Vector3.up * shift.y;
                    Vector3[] lying = outline.Select(pose).ToArray();
                    // Resting means nothing sinks below the ground, the ground contacts spread
                    // more than 5 cm, and the weight point lies over the span between them.
                    Assert.True(lying.Min(p => p.y) > -1e-3f);
                    float[] touch = lying.Where(p => p.y < 1e-3f).Select(p => Vector3.Dot(p, dir)).ToArray();
                    Assert.True(touch.Max() - touch.Min() > 0.05f);
                    Assert.InRange(Vector3.Dot(pose(new Vector3(0f, w, 0f)), dir), touch.Min() - 1e-3f, touch.Max() + 1e-3f);
                    // Ground sloping down in the fall direction takes at least as many edges as
                    // level ground.
                    Topple(outline, dir, w, new Vector2(0.5f, -0.8f), out _, out _, out _, out int downhill);
                    Assert.True(downhill >= edges);
                }
            }
        }

        [Fact]
        public void FallAndStandCurves()
        {
            // A fall from 6 m takes 1.3 to 1.5 s. FallEase starts slowly, both eases rise steadily
            // from 0 to 1, and FallTime never gets shorter for a higher deck.
            Assert.InRange(FallTime(6f), 1.3f, 1.5f);
            Assert.True(FallEase(0.5f) < 0.5f);
            for (float t = 0f; t < 1f; t += 0.05f)
            {
                Assert.True(FallEase(t + 0.05f) >= FallEase(t) && StandEase(t + 0.05f) >= StandEase(t));
                Assert.True(FallTime(16f * t + 0.8f) >= FallTime(16f * t));
            }

            Assert.Equal(new[] { 0f, 1f, 0f, 1f }, new[] { FallEase(0f), FallEase(1f), StandEase(0f), StandEase(1f) });
        }

        [Fact]
        public void DriveOnStraightKeepsItsHeading()
        {
            Vector3 pos = new Vector3(100f, 5f, -40f);
            // A speed of −1.5 for 0.02 s moves the lift 0.03 m straight back along its 30 degree
            // heading, and zero steer keeps that heading.
            DriveOn(pos, 30f, -1.5f, 0f, 0.02f, out Vector3 next, out float yaw);
            Assert.Equal(30f, yaw, 4);
            Assert.Equal(0.03f, Vector3.Distance(pos, next), 4);
            Assert.Equal(-0.03f, Vector3.Dot(next - pos, Quaternion.Euler(0f, 30f, 0f) * Vector3.forward), 4);
            // A zero time step moves nothing, even with steer applied.
            DriveOn(pos, 30f, 1.5f, 50f, 0f, out next, out _);
            Assert.Equal(pos, next);
        }

        [Theory]
        [InlineData(50f, "3.0")]
        [InlineData(35f, "5.1")]
        [InlineData(-50f, "3.0")]
        public void DriveOnRunsTheBackAxleRoundACircleOfTurnRadius(float steer, string text)
        {
            // TurnRadius returns the width of the back axle's circle, 2·1.8/tan(steer): tan 50° ≈
            // 1.19 gives 3.0, tan 35° ≈ 0.70 gives 5.1, and either side gives the same value.
            float across = TurnRadius(steer);
            Assert.Equal(text, across.ToString("0.0", Inv));
            // At 0.5 m/s for 0.02 s each step covers 0.01 m, so π·across steps drive one full
            // circle.
            int steps = Mathf.RoundToInt(Mathf.PI * across / (0.5f * 0.02f));
            Vector3 pos = Vector3.zero;
            float yaw = 0f;
            Vector3[] axle = new Vector3[steps];
            for (int i = 0; i < steps; i++)
            {
                // The back axle sits 0.9 m behind pos along the heading.
                axle[i] = pos - Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 0.9f;
                DriveOn(pos, yaw, 0.5f, steer, 0.02f, out pos, out float next);
                // The first step's yaw is wrapped into −180..180, so a left turn that lands just
                // under 360 compares as a small negative angle.
                if (i == 0)
                {
                    // The yaw rate is speed·tanδ/L, to the right for a positive steer.
                    Assert.Equal(0.01f * Mathf.Tan(steer * Mathf.Deg2Rad) / 1.8f * Mathf.Rad2Deg, (next + 180f) % 360f - 180f, 4);
                }

                yaw = next;
            }

            // The centre is the mean of the axle points over the full circle. It lies to the right
            // for positive steer and to the left for negative, each point is half the width from
            // it, and the lift ends back near its start.
            Vector3 centre = axle.Aggregate(Vector3.zero, (a, b) => a + b) / steps;
            Assert.Equal(Mathf.Sign(steer), Mathf.Sign(centre.x));
            Assert.All(axle, b => Assert.Equal(across / 2f, Vector3.Distance(b, centre), 2));
            Assert.True(pos.magnitude < 0.02f);
        }

        [Fact]
        public void WheelsRollOverSmallStepsButNotStepsDropsOrEdges()
        {
            // WheelRolls gives null when the wheel can roll on and a reason otherwise. Changes of
            // 0.2 and 0.3 pass, while a 0.5 step up, a 0.5 drop and NaN for missing ground each
            // give a different reason.
            Assert.Null(WheelRolls(1f, 1f, 1.2f));
            Assert.Null(WheelRolls(1f, 0.7f, 1.3f));
            string step = WheelRolls(1f, 1f, 1.5f), drop = WheelRolls(1f, 1f, 0.5f);
            string edge = WheelRolls(1f, 1f, float.NaN);
            Assert.Equal(3, new[] { step, drop, edge }.Where(s => s != null).Distinct().Count());
            // NaN or 1.5 as the middle argument also stops the wheel.
            Assert.NotNull(WheelRolls(1f, float.NaN, 1f));
            Assert.NotNull(WheelRolls(1f, 1.5f, 1f));

            float[] cur = { 1f, 2f, 3f, 4f }, y = new float[4];
            // A single wheel with no ground keeps its current height, 2, and the fill succeeds.
            // Two missing wheels fail, but every height still stays finite.
            Assert.True(FillWheels(new[] { 5f, float.NaN, 7f, 8f }, cur, y));
            Assert.Equal(new[] { 5f, 2f, 7f, 8f }, y);
            Assert.False(FillWheels(new[] { 5f, float.NaN, float.NaN, 8f }, cur, y));
            Assert.True(y.All(float.IsFinite));
        }

        [Fact]
        public void GroundPlaneFitsTheWheelHeights()
        {
            // The wheel heights come from the plane y = 0.1x + 0.2z + 3. GroundPlane recovers it,
            // and GroundUp is then normal to both slope directions.
            float[] y = Enumerable.Range(0, 4).Select(w => 0.1f * WheelAt(w).x + 0.2f * WheelAt(w).z + 3f).ToArray();
            GroundPlane(y, out float sx, out float sz, out float h);
            Assert.Equal(0.1f, sx, 5);
            Assert.Equal(0.2f, sz, 5);
            Assert.Equal(3f, h, 5);
            Vector3 up = GroundUp(sx, sz);
            Assert.Equal(0f, Vector3.Dot(up, new Vector3(1f, 0.1f, 0f)), 5);
            Assert.Equal(0f, Vector3.Dot(up, new Vector3(0f, 0.2f, 1f)), 5);
        }

        [Fact]
        public void RampsRiseAt26DegreesToTheFoldedDeckEdge()
        {
            float deck = Lowest(Stages(4f));
            Assert.Equal(3, RampSides.Length);
            foreach (Vector3 side in RampSides)
            {
                // No ramp faces toward −z.
                Assert.True(side.z > -0.5f);
                // Each ramp runs from the ground up to the deck, 0.98 out on its side, at 26
                // degrees, so its length is deck/sin 26°, and along stays normal to up.
                Ramp(side, deck, out Vector3 bottom, out Vector3 top, out Vector3 along, out Vector3 up, out Vector3 centre);
                Assert.Equal(deck, top.y, 5);
                Assert.Equal(0.98f, Vector3.Dot(top, side), 4);
                Assert.Equal(0f, bottom.y, 5);
                Assert.Equal(26f, 90f - Vector3.Angle(along, Vector3.up), 2);
                Assert.Equal(0f, Vector3.Dot(along, up), 5);
                float length = (top - bottom).magnitude;
                Assert.Equal(deck / Mathf.Sin(26f * Mathf.Deg2Rad), length, 4);
                // The box's top face holds both edges; its width stays clear of the pump.
                Assert.True((centre + up * 0.05f + along * length / 2f - top).magnitude < 1e-4f);
                Assert.True((centre + up * 0.05f - along * length / 2f - bottom).magnitude < 1e-4f);
                // The ramp's half width is 0.9 to each side of its centre.
                Vector3 width = Vector3.Cross(up, along) * 0.9f;
                Assert.True(Mathf.Min((centre + width).z, (centre - width).z) > -1f);
            }

            // With the deck at 0 the left ramp lies flat, with along pointing right, back toward
            // the lift.
            Ramp(Vector3.left, 0f, out _, out _, out Vector3 flat, out _, out _);
            Assert.Equal(Vector3.right, flat);
        }
    }
}
