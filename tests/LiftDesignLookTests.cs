using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ScissorLift.Tests
{
    // The look: arms against the deck, parts inside LiftLook.Build's colliders, textures, icons.
    public class LiftDesignLookTests
    {
        static bool Within(Vector3 p, Vector3 min, Vector3 max) => p.x >= min.x - 1e-4f && p.y >= min.y - 1e-4f
            && p.z >= min.z - 1e-4f && p.x <= max.x + 1e-4f && p.y <= max.y + 1e-4f && p.z <= max.z + 1e-4f;

        static void Inside(string what, Vector3 min, Vector3 max, params LiftShape[] shapes)
        {
            foreach (LiftShape s in shapes)
            {
                Assert.NotEmpty(s.V);
                Assert.All(s.V, p => Assert.True(Within(p, min, max), what + " pokes out at " + p));
            }
        }

        // A builder's two shapes.
        static LiftShape[] Two(Action<LiftShape, LiftShape> build)
        {
            LiftShape[] s = { new LiftShape(), new LiftShape() };
            build(s[0], s[1]);
            return s;
        }

        // How many points of a are in b: where two parts join.
        static int Shared(IEnumerable<Vector3> a, List<Vector3> b) => a.Count(p => b.Any(q => (p - q).magnitude < 1e-4f));

        [Fact]
        public void ArmsMeetTheDeckAtEveryHeight()
        {
            for (int n = 1; n <= 12; n++)
            {
                for (float h = LiftDesign.Lowest(n); h <= 16f; h += 0.25f)
                {
                    int k = LiftDesign.DrawStages(n, h);
                    Assert.True(Math.Abs(LiftDesign.PoseAt(h, k).TopPinY - (h - 0.125f)) < 1e-4f, "top pin at " + h);
                    LiftShape arms = new LiftShape();
                    LiftDesign.BuildArms(arms, h, k);
                    LiftShape[] rams = Two((b, s) => LiftDesign.BuildRams(b, s, h, k));
                    // Between the base's top and the deck's underside, reaching it, and light.
                    Inside("arms", new Vector3(-0.98f, 0.08f, -0.98f), new Vector3(0.98f, h - 0.09f, 0.98f), arms);
                    Assert.True(arms.V.Max(v => v.y) >= h - 0.19f, "arms short at " + h);
                    Inside("rams", new Vector3(-1f, 0.08f, -1f), new Vector3(1f, h - 0.09f, 1f), rams);
                    Assert.True(arms.V.Count + rams.Sum(r => r.V.Count) < 6000);
                }
            }
            Assert.All(new[] { float.NaN, -5f, 0f, 1e9f, float.PositiveInfinity }, h =>
                Assert.True(float.IsFinite(LiftDesign.PoseAt(h, 0).HalfSpan) && LiftDesign.PoseAt(h, 0).Angle > 0f));
        }

        [Fact]
        public void EveryPartStaysInsideItsColliderAndMeetsItsNeighbours()
        {
            // Base: the 2 x 0.08 x 2 box; the iron rails and ram feet stand on it.
            LiftShape[] two = Two(LiftDesign.BuildBase);
            Inside("base wood", new Vector3(-1f, 0f, -1f), new Vector3(1f, 0.08f, 1f), two[0]);
            Inside("base iron", new Vector3(-1f, 0.08f, -1f), new Vector3(1f, 0.16f, 1f), two[1]);
            // ...leaving the wheels room even steered (radius 0.1, 0.03 either side of the hub).
            for (int b = 0; b < two[0].V.Count; b += 24)
            {
                List<Vector3> box = two[0].V.GetRange(b, 24);
                Vector3 lo = box.Aggregate(Vector3.Min), hi = box.Aggregate(Vector3.Max);
                for (int i = 0; i < 4; i++)
                {
                    Vector3 hub = LiftDesign.HubAt(i);
                    Assert.False(lo.x < hub.x + 0.105f && hi.x > hub.x - 0.105f && lo.z < hub.z + 0.105f && hi.z > hub.z - 0.105f);
                }
            }

            // Deck: the 1.96 x 0.09 box under its origin, the boards' tops exactly at it.
            LiftShape planks = new LiftShape(), frame = new LiftShape(), rails = new LiftShape();
            LiftDesign.BuildDeck(planks, frame, rails);
            Inside("deck", new Vector3(-0.98f, -0.09f, -0.98f), new Vector3(0.98f, 0f, 0.98f), planks, frame);
            Assert.Equal(0f, planks.V.Max(v => v.y));
            Inside("deck rails", new Vector3(-0.98f, -0.16f, -0.98f), new Vector3(0.98f, -0.09f, 0.98f), rails);

            // Posts: 0.14 square from the foot up, bar the hinge pin just over the top.
            Vector3 half = new Vector3(0.07f, 0f, 0.07f), hinge = new Vector3(0f, 0.03f, 0f);
            foreach (bool ground in new[] { false, true })
            {
                Vector3 foot = ground ? LiftDesign.GroundPostAt : LiftDesign.PostAt;
                Vector3 pivot = ground ? LiftDesign.GroundLeverPivot : LiftDesign.LeverPivot;
                two = ground ? Two((w, i) => LiftDesign.BuildPostAt(w, i, foot, 0.62f, pivot)) : Two(LiftDesign.BuildPost);
                Assert.Equal(0f, foot.y);
                Inside("post", foot - half, pivot + half, two[0]);
                Inside("post iron", foot - half, pivot + half + hinge, two[1]);
            }
            // Lever: the 0.12 x 0.5 x 0.12 box over the pivot (its hub dips into the post's).
            Inside("lever", new Vector3(-0.06f, -0.03f, -0.06f), new Vector3(0.06f, 0.5f, 0.06f), Two(LiftDesign.BuildLever));

            // Drive: from its foot on the boards to 0.22 over the pivot straight above it.
            Assert.Equal(LiftDesign.DriveAt + Vector3.up * LiftDesign.DrivePivot.y, LiftDesign.DrivePivot);
            Inside("pedestal", LiftDesign.DriveAt - half, LiftDesign.DrivePivot + half, Two(LiftDesign.BuildDrivePedestal));
            Inside("stick", new Vector3(-0.07f, -0.1f, -0.07f), new Vector3(0.07f, 0.22f, 0.07f), Two(LiftDesign.BuildDriveStick));

            // Pump: its box (top 0.18 over the tank) bar the chimney, behind the base, off the ground post.
            Vector3 pMin = new Vector3(LiftDesign.PumpMin.x, 0f, LiftDesign.PumpMin.z);
            Vector3 pMax = new Vector3(LiftDesign.PumpMax.x, LiftDesign.TankCentre.y + 0.18f, LiftDesign.FireboxMax.z);
            LiftShape[] pump = { new LiftShape(), new LiftShape(), new LiftShape(), new LiftShape() };
            LiftDesign.BuildPump(pump[0], pump[1], pump[2], pump[3]);
            Vector3 c = LiftDesign.ChimneyAt;
            Assert.All(pump.SelectMany(s => s.V), v => Assert.True(v.y <= c.y + 1e-4f
                && (new Vector2(v.x - c.x, v.z - c.z).magnitude <= 0.06f || Within(v, pMin, pMax)), "pump " + v));
            Assert.True(LiftDesign.PumpToLift(pMin).z < -1f && LiftDesign.PumpToLift(pMax).z < -1f);
            Assert.False(Within(LiftDesign.GroundPostAt, pMin - new Vector3(0.07f, 1f, 0.07f), pMax + new Vector3(0.07f, 1f, 0.07f)));

            // Hoses: above the base, clear of the packs, from the pump's outlets to the rams' mounts.
            two = Two(LiftDesign.BuildHoses);
            Inside("hoses", new Vector3(-0.6f, 0.08f, -1.1f), new Vector3(0.6f, 1f, 0f), two);
            int n = LiftDesign.Stages(4f);
            LiftShape[] rams = Two((b, s) => LiftDesign.BuildRams(b, s, LiftDesign.Lowest(n), n));
            Assert.True(Shared(two[1].V, rams[0].V) >= 2, "ram ends");
            Assert.True(Shared(pump[2].V.Select(LiftDesign.PumpToLift), two[1].V) >= 2, "pump ends");

            // Wheels: radius 0.1 round the hub, the same either side; axles run inward from it.
            two = Two(LiftDesign.BuildWheel);
            List<Vector3> wheel = two[0].V.Concat(two[1].V).ToList();
            Assert.All(wheel, v => Assert.True(new Vector2(v.y, v.z).magnitude <= 0.1f + 1e-4f && Math.Abs(v.x) <= 0.05f));
            Assert.True(Math.Abs(wheel.Min(v => v.y) + 0.1f) < 1e-4f && Math.Abs(wheel.Min(v => v.x) + wheel.Max(v => v.x)) < 1e-4f);
            foreach (int side in new[] { -1, 1 })
            {
                two = Two((a, b) => LiftDesign.BuildAxle(a, side));
                Inside("axle", new Vector3(-0.12f, -0.02f, -0.02f), new Vector3(0.12f, 0.02f, 0.02f), two[0]);
                Assert.True(two[0].V.Min(v => v.x * side) < -0.09f && two[0].V.Max(v => v.x * side) < 0.06f);
            }
        }

        // The mean brightness step between columns (or rows) i and j.
        static float Step(Color32[] px, int n, int i, int j, bool rows) => (float)Enumerable.Range(0, n).Average(k =>
            Math.Abs(Lum(px[rows ? i * n + k : k * n + i]) - Lum(px[rows ? j * n + k : k * n + j])));

        static int Lum(Color32 c) => c.r + c.g + c.b;

        [Fact]
        public void TexturesTileAndIconsStandOnTransparency()
        {
            Func<int, Color32[]>[] all = { LiftDesign.PlankPixels, LiftDesign.DarkWoodPixels, LiftDesign.IronPixels,
                LiftDesign.BronzePixels, LiftDesign.SteelPixels, LiftDesign.LeatherPixels, LiftDesign.IconPixels, LiftDesign.OilIconPixels };
            for (int g = 0; g < all.Length; g++)
            {
                foreach (int n in g < 6 ? new[] { 32, 64, 128 } : new[] { 64 })
                {
                    Color32[] px = all[g](n);
                    Assert.Equal(n * n, px.Length);
                    Assert.Equal(px, all[g](n));
                    if (g >= 6)
                    {
                        // Icons: a 2 px clear margin round a drawing over 15 % of it.
                        for (int i = 0; i < px.Length; i++)
                            if (i % n < 2 || i % n >= n - 2 || i / n < 2 || i / n >= n - 2) Assert.Equal(0, px[i].a);
                        Assert.True(px.Count(c => c.a > 0) > n * n * 0.15f);
                        continue;
                    }
                    Assert.All(px, c => Assert.Equal(255, c.a));
                    // Seamless: the step across the wrap is like those inside.
                    foreach (bool rows in new[] { false, true })
                    {
                        float inside = 0f;
                        for (int i = 0; i + 1 < n; i++) inside = Math.Max(inside, Step(px, n, i, i + 1, rows));
                        Assert.True(Step(px, n, n - 1, 0, rows) <= inside * 1.25f + 1f, "seam " + g);
                    }
                }
            }
        }
    }
}
