using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ScissorLift
{
    // ---------------------------------------------------------------------------
    // The lift's design: heights and motion, fuel and texts, tipping and driving, shapes and
    // textures. Every member is static and pure, so it runs the same on every game and on a server.
    // ---------------------------------------------------------------------------
    internal static class LiftDesign
    {
        // ---- Deck motion and heights ----

        // Bottom pin height, arm length (pin to pin), and one stage's rise folded and fully open.
        // The deck top sits 0.125 above the top pins, so a lift of n stages spans
        // PinY + 0.125 + n * rise.
        internal const float PinY = 0.115f, ArmLength = 1.70f, FoldedRise = 0.12f, FullRise = 1.40f;

        // The fewest stages whose full rise reaches top (a hair of slack so Highest(n) itself gives n).
        internal static int Stages(float top)
        {
            if (!(top > 0f))
                return 1;
            int n = Mathf.Max(1, Mathf.CeilToInt((Mathf.Min(top, 1000f) - 1e-4f - PinY - 0.125f) / FullRise));
            while (n > 1 && Highest(n - 1) >= top - 1e-4f)
                n--;
            return n;
        }

        internal static float Lowest(int stages)
        {
            return PinY + 0.125f + Mathf.Max(1, stages) * FoldedRise;
        }

        internal static float Highest(int stages)
        {
            return PinY + 0.125f + Mathf.Max(1, stages) * FullRise;
        }

        // 1 m is the lowest top the pump's prompt allows; a NaN read is the stored default 4.
        internal static float ClampTop(float top, float highest)
        {
            if (float.IsNaN(top))
                top = 4f;
            return Mathf.Clamp(top, 1f, highest > 1f ? highest : 1f);
        }

        // Accepts "4", " 4.5 ", "4,5", "6m", "6 m"; range is ClampTop's business.
        internal static bool ParseHeight(string text, out float metres)
        {
            metres = 0f;
            if (text == null)
                return false;
            string s = text.Trim();
            if (s.EndsWith("m", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(0, s.Length - 1).TrimEnd();
            float value;
            if (s.Length == 0 || !float.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || !float.IsFinite(value))
                return false;
            metres = value;
            return true;
        }

        // A deck above its own stages' reach (coming down after the top was lowered) is drawn
        // with more stages; never fewer, a low deck just flattens the arms.
        internal static int DrawStages(int stages, float height)
        {
            return height > Highest(stages) + 0.01f ? Stages(height) : stages;
        }

        // A closed-form move: up to three phases of constant acceleration along the way (speed up
        // or slow down to the peak, cruise, brake to rest at To). Default = not moving, at 0.
        internal struct Plan
        {
            internal int Dir;
            internal double End;
            internal double From, To, U, T1, A1, T2, T3, A3;
        }

        internal static Plan MakePlan(float from, float vel, float to, float speed, float accel)
        {
            Plan p = new Plan();
            if (!float.IsFinite(from) || !float.IsFinite(to) || !float.IsFinite(vel))
            {
                // Hold at whichever end is a number.
                p.From = p.To = float.IsFinite(to) ? to : float.IsFinite(from) ? from : 0f;
                return p;
            }
            double s = Math.Abs(speed);
            if (!(s >= 0.01))
                s = 0.01;
            double a = accel > 0.01f ? accel : AccelFor((float)s);
            p.From = from;
            p.To = to;
            double d = Math.Abs((double)to - from);
            // Blocked or already there: an instant stop, whatever the velocity.
            if (d < 1e-5)
            {
                p.From = to;
                return p;
            }
            p.Dir = to > from ? 1 : -1;
            double u = (double)vel * p.Dir;
            p.U = u;
            if (u > 0 && u * u / (2 * a) >= d)
            {
                // Too close to brake at accel: brake harder, so it still stops exactly at To.
                p.T1 = 2 * d / u;
                p.A1 = -u * u / (2 * d);
            }
            else
            {
                // A start moving away (u < 0) first turns round at accel, all in the same phase.
                double peak = Math.Min(s, Math.Sqrt((2 * a * d + u * u) / 2));
                p.A1 = peak >= u ? a : -a;
                p.T1 = Math.Abs(peak - u) / a;
                p.T2 = Math.Max(0, d - (peak * peak - u * u) / (2 * p.A1) - peak * peak / (2 * a)) / peak;
                p.T3 = peak / a;
                p.A3 = -a;
            }
            p.End = p.T1 + p.T2 + p.T3;
            return p;
        }

        internal static void Evaluate(Plan plan, double t, out double h, out double v)
        {
            if (!(t < plan.End))
            {
                h = plan.To;
                v = 0;
                return;
            }
            if (t <= 0)
            {
                h = plan.From;
                v = plan.Dir * plan.U;
                return;
            }
            // s and w: distance and speed along the way.
            double s, w;
            double t1 = Math.Min(t, plan.T1);
            s = plan.U * t1 + plan.A1 * t1 * t1 / 2;
            w = plan.U + plan.A1 * t1;
            t -= t1;
            if (t > 0)
            {
                double t2 = Math.Min(t, plan.T2);
                s += w * t2;
                t -= t2;
                if (t > 0)
                {
                    s += w * t + plan.A3 * t * t / 2;
                    w += plan.A3 * t;
                }
            }
            h = plan.From + plan.Dir * s;
            v = plan.Dir * w;
        }

        // Proportional to the lift speed (1.6 at 1 m/s, the stored default), well under g.
        internal static float AccelFor(float speed)
        {
            float a = 1.6f * Math.Abs(speed);
            return a >= 0.4f ? Mathf.Min(a, 4f) : 0.4f;
        }

        internal static float StoppingDistance(float speed, float accel)
        {
            speed = Math.Abs(speed);
            if (!(accel > 0f))
                accel = AccelFor(speed);
            return speed * speed / (2f * accel);
        }

        // 0.03 matches StartMove's "clear for less than 0.03 m is blocked"; a target already short
        // of the limit is kept, so the result never triggers again on itself.
        internal static bool StopShort(float h, int dir, float clear, float stopping, float to, out float stop)
        {
            stop = to;
            if (clear > stopping)
                return false;
            float limit = h + dir * Mathf.Max(0f, clear - 0.03f);
            if (dir * (to - limit) <= 0.005f)
                return false;
            stop = limit;
            return true;
        }

        // Where braking at accel from v ends, kept within the lift's range.
        internal static float StopTarget(float h, float v, float accel, float bottom, float top)
        {
            if (!(accel > 0f))
                accel = AccelFor(Math.Abs(v));
            return Mathf.Clamp(h + v * Math.Abs(v) / (2f * accel), bottom, top);
        }

        // A jump over 1 s (a sleep skips the server clock) is taken whole, not crept toward.
        internal static double SmoothOffset(double current, double sample, bool first, double rate)
        {
            if (first || double.IsNaN(current) || Math.Abs(sample - current) > 1.0)
                return sample;
            return current + (sample - current) * rate;
        }

        // Riders on or just above the boards, not jumping off, follow the deck with a small pull
        // back onto the boards.
        internal static bool RideSpeed(float riderVy, float deckV, float above, out float wanted)
        {
            wanted = riderVy;
            if (!(above >= -0.15f && above <= 0.25f && riderVy <= deckV + 1f))
                return false;
            wanted = deckV - Mathf.Clamp(above * 4f, -0.4f, 0.4f);
            return true;
        }

        // Feet within the riders' box; slack makes the band taller.
        internal static bool StandsOn(Vector3 local, float height, float slack)
        {
            return Math.Abs(local.x) <= 1.08f && Math.Abs(local.z) <= 1.08f
                && local.y >= height - 0.15f - slack && local.y <= height + 0.5f + slack;
        }

        // ---- Fuel, keys, sound and texts ----

        internal static string Format(float metres)
        {
            // Small values print "0.0 m", never "-0.0 m".
            return (Math.Abs(metres) < 0.05f ? 0f : metres).ToString("0.0", CultureInfo.InvariantCulture) + " m";
        }

        // The height the tank's fuel reaches on the way to target.
        internal static float FuelTarget(float h, float target, float fuel, float metresPerFuel)
        {
            if (target <= h)
                return target;
            return Mathf.Min(target, h + MetresOn(fuel, metresPerFuel));
        }

        internal static float FuelFor(float metres, float metresPerFuel)
        {
            return metres > 0f && metresPerFuel > 0f ? metres / metresPerFuel : 0f;
        }

        internal static float MetresOn(float fuel, float metresPerFuel)
        {
            return (fuel > 0f ? fuel : 0f) * metresPerFuel;
        }

        // Whole items that fit, as the game's smelter counts: more than tank - 1 is full.
        internal static int FuelRoom(float fuel, int tank)
        {
            return Mathf.Clamp(Mathf.FloorToInt(tank - (fuel > 0f ? fuel : 0f) + 1e-4f), 0, Mathf.Max(0, tank));
        }

        // What is carried goes in first, the chests make up the rest.
        internal static void SplitFuel(int room, int carried, int inChests, out int fromHand, out int fromChests)
        {
            room = Mathf.Max(0, room);
            fromHand = Mathf.Clamp(carried, 0, room);
            fromChests = Mathf.Clamp(inChests, 0, room - fromHand);
        }

        // Fuel sent but not yet written back by the owner counts for about a network round trip.
        internal static float Expected(float fuelNow, float expected, float sinceSeconds)
        {
            if (expected < 0f || !(sinceSeconds <= 2f))
                return fuelNow;
            return Mathf.Max(fuelNow, expected);
        }

        internal enum FuelSource { None, Full, Hotbar, Carried, Chest }

        // The game's smelter order: full is told before "don't have any".
        internal static FuelSource OnePress(float before, int tank, bool hotbarItem, int carried, int inChests)
        {
            if (FuelRoom(before, tank) <= 0)
                return FuelSource.Full;
            if (hotbarItem)
                return FuelSource.Hotbar;
            if (carried > 0)
                return FuelSource.Carried;
            return inChests > 0 ? FuelSource.Chest : FuelSource.None;
        }

        // 5 ms of slack so frame jitter doesn't skip a beat of the held-key pace.
        internal static bool RepeatDue(float now, float last, float interval)
        {
            return now - last >= interval - 0.005f;
        }

        internal static float RepeatInterval(float smelterSwitch, float firePit)
        {
            return smelterSwitch > 0f ? smelterSwitch : firePit > 0f ? firePit : 0.2f;
        }

        // Only a use press inside the player's own update, with a deck key held, keeps the stick.
        internal static bool KeepStick(bool deckKeysOn, bool deckUpHeld, bool deckDownHeld, bool inUseUpdate, bool useButtonDown)
        {
            return deckKeysOn && (deckUpHeld || deckDownHeld) && inUseUpdate;
        }

        // Keys held while taking the stick count only once both are let go; both held cancel.
        internal static int DeckKeyAfterTake(bool up, bool down, ref bool waiting)
        {
            if (waiting)
            {
                if (!up && !down)
                    waiting = false;
                return 0;
            }
            return up == down ? 0 : up ? 1 : -1;
        }

        internal static bool FillAllUsable(bool keyUnset, bool keyIsShift)
        {
            return !keyUnset && !keyIsShift;
        }

        // 2: fast beeps (a wheel off the ground while in use), 1: steady while driving, 0: quiet.
        internal static int BeepMode(bool steadyWhileDriving, bool wheelCheck, float groundSpeed, bool rolling, bool wheelOff)
        {
            if (wheelCheck && rolling && wheelOff)
                return 2;
            return steadyWhileDriving && groundSpeed > 0.03f ? 1 : 0;
        }

        // A sine at half volume with 5 ms fades, so it starts and ends without a click.
        internal static float[] BeepSamples(float frequency, float seconds, int sampleRate)
        {
            int n = Mathf.Max(1, Mathf.RoundToInt(seconds * sampleRate));
            float[] samples = new float[n];
            float fade = Mathf.Max(1f, 0.005f * sampleRate);
            for (int i = 0; i < n; i++)
            {
                float env = Mathf.Min(1f, Mathf.Min(i, n - 1 - i) / fade);
                samples[i] = 0.5f * env * (float)Math.Sin(2.0 * Math.PI * frequency * i / sampleRate);
            }
            return samples;
        }

        internal static string HaveText(int carried, int inChests)
        {
            return "you carry " + (carried > 0 ? carried.ToString(CultureInfo.InvariantCulture) : "none")
                + (inChests >= 0 ? ", " + (inChests > 0 ? inChests.ToString(CultureInfo.InvariantCulture) : "none") + " in chests nearby" : "");
        }

        internal static string NoneText(string sharedName)
        {
            return "$msg_donthaveany " + sharedName;
        }

        internal static string NoFuelText(string shownName, bool chestsLooked)
        {
            return "You have no " + shownName + " to put in the pump" + (chestsLooked ? "; the chests nearby have none either." : ".");
        }

        internal static string AddedText(string sharedName)
        {
            return "$msg_added " + sharedName;
        }

        internal static string AddedManyText(int count, string sharedName)
        {
            return "$msg_added " + sharedName + " x" + count;
        }

        internal static string FuelPutText(int fromHand, int fromChests, string shownName)
        {
            return "Put " + (fromHand + fromChests) + " " + shownName + " in the pump"
                + (fromChests > 0 ? " (" + fromHand + " carried, " + fromChests + " from chests nearby)." : ".");
        }

        internal static string PumpInfo(float top, float fuel, float metresPerFuel)
        {
            return "Top height " + Format(top)
                + (fuel > 0f ? ", fuel for about " + Format(MetresOn(fuel, metresPerFuel)) : ", no fuel");
        }

        // The game's smelter hover: name (fuel n/tank), then its key lines.
        internal static string StationHover(string name, string fuelShared, float fuel, int tank, string info, bool access, string fillKey, int fillCount)
        {
            string text = name + " (" + fuelShared + " " + Mathf.CeilToInt(fuel) + "/" + tank + ")";
            if (!string.IsNullOrEmpty(info))
                text += "\n" + info;
            if (!access)
                return text + "\n$piece_noaccess";
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add " + fuelShared;
            if (!string.IsNullOrEmpty(fillKey))
                text += "\n[<color=yellow><b>" + fillKey + " + $KEY_Use</b></color>] $piece_smelter_add " + fillCount + " " + fuelShared;
            return text + "\n[<color=yellow><b>1-8</b></color>] $piece_useitem"
                + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Set the top height";
        }

        // Centre messages replace each other; corner ones say only the first of a held run.
        internal static bool ShowRunMessage(bool middleMessages, int shownThisRun)
        {
            return middleMessages || shownThisRun <= 0;
        }

        internal static string DriveMinuteText(int up, int down, int keptUse, int keptOther, int ignored, string letGoCauses)
        {
            return "Lift driving, last minute: deck up held " + up + ", deck down " + down
                + "; use presses that kept the stick " + keptUse + " (use key) + " + keptOther + " (other keys)"
                + "; deck keys ignored after taking the stick " + ignored
                + "; let go: " + (string.IsNullOrEmpty(letGoCauses) ? "none" : letGoCauses) + ".";
        }

        internal static string FuelMinuteText(string fuelPrefab, int carried, int hotbar, int chests, int held, int full, int none, int fillAll)
        {
            return "Lift pumps, last minute: " + fuelPrefab + " put in " + carried + " from what was carried, " + hotbar
                + " from the hotbar, " + chests + " from chests nearby (" + held + " by a held key); full " + full
                + ", none to put in " + none + ", added by fill-all " + fillAll + ".";
        }

        // One plain-text label (Key) and key plate (Value) per key; unbound deck keys are left out.
        internal static List<KeyValuePair<string, string>> DriveHintPairs(string forward, string back, string left, string right, string run,
            bool fast, bool deckKeys, string deckUp, string deckDown, string jump)
        {
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
            pairs.Add(new KeyValuePair<string, string>("Forward", forward));
            pairs.Add(new KeyValuePair<string, string>("Back", back));
            pairs.Add(new KeyValuePair<string, string>("Steer left", left));
            pairs.Add(new KeyValuePair<string, string>("Steer right", right));
            if (fast)
                pairs.Add(new KeyValuePair<string, string>("Faster", run));
            if (deckKeys && !string.IsNullOrEmpty(deckUp))
                pairs.Add(new KeyValuePair<string, string>("Deck up", deckUp));
            if (deckKeys && !string.IsNullOrEmpty(deckDown))
                pairs.Add(new KeyValuePair<string, string>("Deck down", deckDown));
            pairs.Add(new KeyValuePair<string, string>("Let go", jump));
            return pairs;
        }

        // The wheels sit at z ±Wheelbase/2 and x ±TrackHalf; the weight sits WeightBase above the
        // ground plus TopHeavy times the deck height. These fit the config texts: 24/13/7 degrees
        // at 2/4/8 m, and 3 m across at 50 degrees of steering.
        internal const float Wheelbase = 1.8f, TrackHalf = 0.94f, WeightBase = 0.08f;
        internal const float RampDeg = 26f;
        private const float DriveBottom = 0.40f;

        // Tipping and falling

        internal static float TopHeavy = 1f;

        internal static readonly Vector3[] TipSides = { Vector3.forward, Vector3.right, Vector3.back, Vector3.left };
        internal static readonly string[] TipSideNames = { "front", "right", "back", "left" };

        internal static float WeightHeight(float deckHeight)
        {
            return WeightBase + (TopHeavy > 0f ? TopHeavy : 0.2f) * (deckHeight > 0f ? deckHeight : 0f);
        }

        // The weight tips over the wheel contacts: front and back at half the wheelbase, the
        // sides at the track.
        internal static float SteepestFor(float deckHeight, int side)
        {
            float edge = (side & 1) == 0 ? Wheelbase / 2f : TrackHalf;
            return Mathf.Atan(edge / WeightHeight(deckHeight)) * Mathf.Rad2Deg;
        }

        // The lean toward each side as a share of the steepest slope that way, so 1 is the point
        // of falling and 0.8 reads as 80 % of the way there.
        internal static float TipRatio(Vector3 localDown, float deckHeight, out int side)
        {
            float best = 0f;
            side = 0;
            for (int s = 0; s < TipSides.Length; s++)
            {
                float lean = Mathf.Atan2(Vector3.Dot(localDown, TipSides[s]), -localDown.y) * Mathf.Rad2Deg;
                float ratio = lean / SteepestFor(deckHeight, s);
                if (ratio > best)
                {
                    best = ratio;
                    side = s;
                }
            }

            return best;
        }

        // The folded lift's corners: the wheel contacts (the tip edges), the deck's top corners,
        // and the tops of the upright lever and the drive stick, which a lift rolled past its
        // deck edge comes to rest on.
        internal static Vector3[] Outline(float foldedDeckHeight)
        {
            float h = foldedDeckHeight;
            return new[]
            {
                WheelAt(0), WheelAt(1), WheelAt(2), WheelAt(3),
                new Vector3(-0.98f, h, 0.98f), new Vector3(0.98f, h, 0.98f),
                new Vector3(-0.98f, h, -0.98f), new Vector3(0.98f, h, -0.98f),
                LeverPivot + new Vector3(0f, h + 0.5f, 0f),
                DrivePivot + new Vector3(0f, h + 0.22f, 0f),
            };
        }

        // Rolls the outline's profile (x along dir, y up) over its edges on the ground line y = 0,
        // starting at the lowest point furthest toward dir, until the weight no longer lies past
        // the pivot downhill. Each edge turns the body clockwise in that plane, which is a positive
        // angle about Cross(up, dir).
        internal static void Topple(Vector3[] outline, Vector3 dir, float weightHeight, Vector2 gravity, out float fallsDeg, out Vector2 pivot, out Vector2 shift, out int edges)
        {
            List<Vector2> p = Hull(outline, dir);
            fallsDeg = 90f;
            pivot = new Vector2(TrackHalf, 0f);
            shift = Vector2.zero;
            edges = 1;
            if (p.Count < 3)
            {
                return;
            }

            float low = float.MaxValue;
            foreach (Vector2 q in p)
            {
                low = Mathf.Min(low, q.y);
            }

            int at = -1;
            for (int i = 0; i < p.Count; i++)
            {
                if (p[i].y <= low + 1e-4f && (at < 0 || p[i].x > p[at].x))
                {
                    at = i;
                }
            }

            pivot = p[at];
            Vector2 t = gravity.sqrMagnitude > 1e-12f ? new Vector2(-gravity.y, gravity.x).normalized : new Vector2(1f, 0f);
            Vector2 weight = new Vector2(0f, weightHeight), origin = Vector2.zero;
            float total = 0f;
            edges = 0;
            while (true)
            {
                int n = (at + 1) % p.Count;
                float phi = Mathf.Atan2(p[n].y - p[at].y, p[n].x - p[at].x);
                // The first edge always rolls: the fall was already decided.
                if (edges > 0 && (edges >= 4 || (total + phi) * Mathf.Rad2Deg > 180.001f))
                {
                    break;
                }

                Vector2 about = p[at];
                for (int i = 0; i < p.Count; i++)
                {
                    p[i] = Clockwise(p[i], about, phi);
                }

                weight = Clockwise(weight, about, phi);
                origin = Clockwise(origin, about, phi);
                total += phi;
                edges++;
                at = n;
                if (Vector2.Dot(weight - p[at], t) <= 0f)
                {
                    break;
                }
            }

            fallsDeg = total * Mathf.Rad2Deg;
            // What the rolls did beyond one turn about the first pivot.
            shift = origin - Clockwise(Vector2.zero, pivot, total);
        }

        private static Vector2 Clockwise(Vector2 p, Vector2 about, float rad)
        {
            float c = Mathf.Cos(rad), s = Mathf.Sin(rad), x = p.x - about.x, y = p.y - about.y;
            return new Vector2(about.x + x * c + y * s, about.y - x * s + y * c);
        }

        // The convex hull of the points seen along dir, counter-clockwise, without repeats or
        // straight-through corners (monotone chain).
        private static List<Vector2> Hull(Vector3[] points, Vector3 dir)
        {
            List<Vector2> p = new List<Vector2>();
            foreach (Vector3 q in points ?? new Vector3[0])
            {
                p.Add(new Vector2(Vector3.Dot(q, dir), q.y));
            }

            p.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            List<Vector2> h = new List<Vector2>();
            if (p.Count < 3)
            {
                return h;
            }

            // The lower chain left to right, then the upper one back; a corner that doesn't turn
            // left is dropped.
            int limit = 2;
            for (int k = 0; k < 2 * p.Count - 1; k++)
            {
                if (k == p.Count)
                {
                    limit = h.Count + 1;
                }

                Vector2 q = p[k < p.Count ? k : 2 * p.Count - 2 - k];
                while (h.Count >= limit && Cross(h[h.Count - 2], h[h.Count - 1], q) <= 1e-7f)
                {
                    h.RemoveAt(h.Count - 1);
                }

                h.Add(q);
            }

            h.RemoveAt(h.Count - 1);
            return h;
        }

        private static float Cross(Vector2 o, Vector2 a, Vector2 b)
        {
            return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
        }

        // About 1.4 s from 6 m; taller lifts topple slower.
        internal static float FallTime(float deckHeight)
        {
            return Mathf.Clamp(0.9f + 0.09f * deckHeight, 1f, 2.4f);
        }

        // Speeds up like a fall.
        internal static float FallEase(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t;
        }

        internal static float StandEase(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        // Driving and shapes

        internal static float MaxSteer = 50f;

        // The circle the back axle's middle runs round, measured across, as the config text quotes.
        internal static float TurnRadius(float steerDegrees)
        {
            float d = Mathf.Abs(steerDegrees);
            return d <= 0.1f ? 999f : 2f * Wheelbase / Mathf.Tan(Mathf.Min(d, 89f) * Mathf.Deg2Rad);
        }

        // 100 degrees a second toward the stick, back to exactly 0 when let go.
        internal static float SteerTowards(float steer, float want, float dt)
        {
            float max = Mathf.Clamp(MaxSteer, 1f, 89f);
            return Mathf.Clamp(Mathf.MoveTowards(steer, Mathf.Clamp(want, -1f, 1f) * max, 100f * dt), -max, max);
        }

        // Speeds up at 1 m/s² and brakes at 2; a reversal brakes to a stop first.
        internal static float SpeedTowards(float speed, float want, float dt)
        {
            bool away = want * speed >= 0f && Mathf.Abs(want) > Mathf.Abs(speed);
            if (want * speed < 0f)
            {
                want = 0f;
            }

            return Mathf.MoveTowards(speed, want, (away ? 1f : 2f) * dt);
        }

        // Bicycle model about the back axle's middle, on exact arcs so circles close. A positive
        // steer turns right, as the front wheels' Euler(0, steer, 0) does.
        internal static void DriveOn(Vector3 pos, float yawDeg, float speed, float steerDeg, float dt, out Vector3 next, out float nextYawDeg)
        {
            const double half = Wheelbase / 2.0;
            double psi = yawDeg * (Math.PI / 180.0), tan = Math.Tan(steerDeg * (Math.PI / 180.0)), go = (double)speed * dt;
            double psi2 = psi, dx, dz;
            if (Math.Abs(tan) < 1e-4)
            {
                dx = Math.Sin(psi) * go;
                dz = Math.Cos(psi) * go;
            }
            else
            {
                double r = Wheelbase / tan;
                psi2 = psi + go / r;
                // The axle's middle turns about C = B + right(psi)·r; right(psi) = (cos, 0, -sin).
                dx = (Math.Cos(psi) - Math.Cos(psi2)) * r + (Math.Sin(psi2) - Math.Sin(psi)) * half;
                dz = (Math.Sin(psi2) - Math.Sin(psi)) * r + (Math.Cos(psi2) - Math.Cos(psi)) * half;
            }

            next = new Vector3(pos.x + (float)dx, pos.y, pos.z + (float)dz);
            double yaw = psi2 * (180.0 / Math.PI) % 360.0;
            nextYawDeg = (float)(yaw < 0.0 ? yaw + 360.0 : yaw);
            if (nextYawDeg >= 360f)
            {
                nextYawDeg = 0f;
            }
        }

        // Ground contacts in Lift.WheelNames order: front left, front right, back left, back right.
        internal static Vector3 WheelAt(int wheel)
        {
            wheel &= 3;
            return new Vector3((wheel & 1) != 0 ? TrackHalf : -TrackHalf, 0f, wheel < 2 ? Wheelbase / 2f : -Wheelbase / 2f);
        }

        // A 0.1 m wheel's hub.
        internal static Vector3 HubAt(int wheel)
        {
            return WheelAt(wheel) + new Vector3(0f, 0.1f, 0f);
        }

        internal static bool FrontWheel(int wheel)
        {
            return wheel == 0 || wheel == 1;
        }

        // Along the rolling direction, so a wheel feels a step just ahead or behind.
        internal static readonly Vector3[] WheelFeel = { Vector3.zero, new Vector3(0f, 0f, 0.08f), new Vector3(0f, 0f, -0.08f) };

        // A wheel climbs or drops at most 0.35 m; ground must be found both now and next.
        internal static string WheelRolls(float cur, float groundNow, float groundNext)
        {
            return Reach(cur, groundNext) ?? Reach(cur, groundNow);
        }

        private static string Reach(float cur, float ground)
        {
            return float.IsNaN(ground) ? "an edge" : ground > cur + 0.35f ? "a step too high" : ground < cur - 0.35f ? "a deep drop" : null;
        }

        // A wheel with no ground next keeps its current height, as long as three still have some.
        internal static bool FillWheels(float[] next, float[] cur, float[] y)
        {
            int found = 0;
            for (int w = 0; w < 4; w++)
            {
                bool ok = float.IsFinite(next[w]);
                y[w] = ok ? next[w] : cur[w];
                found += ok ? 1 : 0;
            }

            return found >= 3;
        }

        // The least-squares plane through the four wheel heights at WheelAt.
        internal static void GroundPlane(float[] wheelY, out float slopeX, out float slopeZ, out float height)
        {
            slopeX = (wheelY[1] + wheelY[3] - wheelY[0] - wheelY[2]) / (4f * TrackHalf);
            slopeZ = (wheelY[0] + wheelY[1] - wheelY[2] - wheelY[3]) / (2f * Wheelbase);
            height = (wheelY[0] + wheelY[1] + wheelY[2] + wheelY[3]) / 4f;
        }

        internal static Vector3 GroundUp(float slopeX, float slopeZ)
        {
            return new Vector3(-slopeX, 1f, -slopeZ).normalized;
        }

        internal static float Toward(float from, float to, float maxStep)
        {
            return float.IsNaN(to) ? from : Mathf.MoveTowards(from, to, maxStep);
        }

        // From above the steps the wheels climb to over the deck's fixtures, or riders' heads,
        // and back over the pump and the ground post.
        internal static void DriveBox(float deckHeight, bool riders, out Vector3 min, out Vector3 max)
        {
            Vector3 pumpMin, pumpMax;
            PumpDriveBox(out pumpMin, out pumpMax);
            min = new Vector3(-1f, DriveBottom, Mathf.Min(-1f, pumpMin.z));
            max = new Vector3(1f, Mathf.Max(deckHeight, 0f) + (riders ? 2f : 1.4f), 1f);
        }

        // The pump and the ground post below the drive box, from 0.1 m up so the floor is never
        // in the way.
        internal static void PumpDriveBox(out Vector3 min, out Vector3 max)
        {
            Vector3 a = PumpToLift(new Vector3(PumpMin.x, 0f, PumpMin.z));
            Vector3 b = PumpToLift(new Vector3(PumpMax.x, 0f, FireboxMax.z));
            Vector3 post = PumpToLift(GroundPostAt), half = new Vector3(0.07f, 0f, 0.07f);
            min = Vector3.Min(Vector3.Min(a, b), post - half) - new Vector3(0.02f, 0f, 0.02f);
            max = Vector3.Max(Vector3.Max(a, b), post + half) + new Vector3(0.02f, 0f, 0.02f);
            min.y = 0.1f;
            max.y = DriveBottom;
        }

        // Front, left and right; none at the back, where the pump stands.
        internal static readonly Vector3[] RampSides = { Vector3.forward, Vector3.left, Vector3.right };

        // A 26 degree ramp from the ground up to the deck's edge at board height on that side.
        internal static void Ramp(Vector3 side, float deckTop, out Vector3 bottomEdge, out Vector3 topEdge, out Vector3 along, out Vector3 up, out Vector3 centre)
        {
            // Too low a deck gets a tiny flat ramp, so LookRotation never gets a zero vector.
            float rise = deckTop > 0.01f ? deckTop : 0f;
            float run = Mathf.Max(rise / Mathf.Tan(RampDeg * Mathf.Deg2Rad), 0.01f);
            topEdge = side * 0.98f + new Vector3(0f, rise, 0f);
            bottomEdge = side * (0.98f + run);
            along = (topEdge - bottomEdge).normalized;
            up = side * along.y - Vector3.Dot(along, side) * Vector3.up;
            centre = (bottomEdge + topEdge) * 0.5f - up * 0.05f;
        }

        // The scissor packs sit under the deck's rails at x = +-PackX; the arms' end radius keeps
        // the top pin's bar just under the boards (TopPinY + ArmR = h - 0.09).
        private const float PackX = 0.72f, ArmR = 0.035f;

        // The scissor at one deck height: every stage rises Rise, its arms Angle (radians) off the
        // level, their pins HalfSpan either side of z = 0.
        internal struct Pose
        {
            internal float TopPinY, BottomPinY, Rise, Angle, HalfSpan;
            internal int Stages;
        }

        // The top pins ride in the deck's rails 0.125 m under the boards. A deck below the folded
        // height (or NaN) gets the flattest arms, never a NaN.
        internal static Pose PoseAt(float deckHeight, int stages)
        {
            Pose p = new Pose { Stages = Math.Max(1, stages), BottomPinY = PinY };
            float rise = (deckHeight - 0.125f - PinY) / p.Stages;
            p.Rise = rise >= 0.01f ? Mathf.Min(rise, ArmLength * 0.999f) : 0.01f;
            p.Angle = Mathf.Asin(p.Rise / ArmLength);
            p.TopPinY = PinY + p.Stages * p.Rise;
            p.HalfSpan = ArmLength * 0.5f * Mathf.Cos(p.Angle);
            return p;
        }

        // Rebuilt while the deck moves, so kept light: 4-segment bars and 6-sided pins.
        internal static void BuildArms(LiftShape iron, float deckHeight, int stages)
        {
            Pose p = PoseAt(deckHeight, stages);
            float s = p.HalfSpan;
            for (int k = 0; k <= p.Stages; k++)
            {
                float y = PinY + k * p.Rise;
                for (int side = -1; side <= 1; side += 2)
                {
                    float x = side * PackX;
                    // The row's pins, through both bars of the pack into the rails' walls.
                    iron.Cylinder(new Vector3(x - 0.06f, y, -s), new Vector3(x + 0.06f, y, -s), 0.014f, 6);
                    iron.Cylinder(new Vector3(x - 0.06f, y, s), new Vector3(x + 0.06f, y, s), 0.014f, 6);
                    if (k == p.Stages) continue;
                    // Two crossing arms, one each side of the pack's middle.
                    iron.Stadium(new Vector3(x - 0.025f, y, -s), new Vector3(x - 0.025f, y + p.Rise, s), Vector3.right, ArmR, 0.015f, 4, 1f, 0f);
                    iron.Stadium(new Vector3(x + 0.025f, y, s), new Vector3(x + 0.025f, y + p.Rise, -s), Vector3.right, ArmR, 0.015f, 4, 1f, 0f);
                }
                // The cross tube at the stage's crossing; the first one carries the rams.
                if (k < p.Stages)
                    iron.Cylinder(new Vector3(-PackX - 0.05f, y + p.Rise / 2f, 0f), new Vector3(PackX + 0.05f, y + p.Rise / 2f, 0f), 0.02f, 6);
            }
        }

        // Where ram i's barrel is fixed on the base; the hoses end here too, as they never move.
        private static Vector3 RamMount(int i)
        {
            return new Vector3(i == 0 ? -0.3f : 0.3f, 0.13f, -0.70f);
        }

        // Ram i's outlet on the pump's face toward the lift (pump-local).
        private static Vector3 HoseOutlet(int i)
        {
            return new Vector3(PumpMin.x, 0.2f, i == 0 ? -0.40f : -0.13f);
        }

        // Each ram pushes the first stage's cross tube: a fixed 0.5 m barrel aimed at it, and the
        // rod making up the rest.
        internal static void BuildRams(LiftShape bronze, LiftShape steel, float deckHeight, int stages)
        {
            Pose p = PoseAt(deckHeight, stages);
            for (int i = 0; i < 2; i++)
            {
                Vector3 mount = RamMount(i), to = new Vector3(mount.x, PinY + p.Rise / 2f, 0f) - mount;
                Vector3 dir = to.normalized, end = mount + dir * 0.5f;
                bronze.Cylinder(mount, end, 0.045f, 8);
                steel.Cylinder(end, end + dir * Mathf.Max(0.02f, to.magnitude - 0.5f), 0.02f, 8);
            }
        }

        // A slack leather hose from each pump outlet to its ram's mount, dipping 4 cm at most,
        // with an iron collar at either end.
        internal static void BuildHoses(LiftShape leather, LiftShape iron)
        {
            for (int i = 0; i < 2; i++)
            {
                Vector3 a = PumpToLift(HoseOutlet(i)), b = RamMount(i), prev = a;
                for (int k = 1; k <= 7; k++)
                {
                    float t = k / 7f;
                    Vector3 q = Vector3.Lerp(a, b, t) - new Vector3(0f, 0.04f * Mathf.Sin(Mathf.PI * t), 0f);
                    leather.Cylinder(prev, q, 0.02f, 6);
                    prev = q;
                }
                iron.Cylinder(a, a + new Vector3(0f, 0f, 0.04f), 0.028f, 8);
                iron.Cylinder(b - new Vector3(0f, 0f, 0.04f), b, 0.028f, 8);
            }
        }

        // An axis-aligned block from its centre and half size, textured per metre.
        private static void Slab(LiftShape s, Vector3 c, Vector3 half)
        {
            s.Block(c - half, c + half, 1f, 1f);
        }

        // A channel along z for a pack's pins: two iron walls either side of x.
        private static void Rail(LiftShape iron, float x, float y0, float y1)
        {
            for (int w = -1; w <= 1; w += 2)
                Slab(iron, new Vector3(x + w * 0.06f, (y0 + y1) / 2f, 0f), new Vector3(0.006f, (y1 - y0) / 2f, 0.9f));
        }

        // Boards across the middle at full width; the end beams stop at x +-0.83, leaving the
        // corners to the wheels (radius 0.1 round hubs at x +-0.94, z +-0.9, even steered).
        internal static void BuildBase(LiftShape wood, LiftShape iron)
        {
            for (int i = 0; i < 8; i++)
                wood.Block(new Vector3(-1f, 0f, -0.758f + i * 0.19f), new Vector3(1f, 0.08f, -0.572f + i * 0.19f), 1f, 1f, i * 0.31f);
            for (int e = -1; e <= 1; e += 2)
            {
                Slab(wood, new Vector3(0f, 0.04f, e * 0.88f), new Vector3(0.83f, 0.04f, 0.12f));
                Rail(iron, e * PackX, 0.08f, 0.15f);
                // The foot the ram's barrel is pinned to.
                Slab(iron, RamMount(e > 0 ? 1 : 0) + new Vector3(0f, -0.015f, -0.01f), new Vector3(0.06f, 0.035f, 0.04f));
            }
        }

        // Boards whose tops are the deck's origin, on a frame, with the top pins' rails under it.
        internal static void BuildDeck(LiftShape planks, LiftShape wood, LiftShape iron)
        {
            // 14 boards along x; vScale 1.87 fits one texture board (a quarter of V) to each.
            for (int i = 0; i < 14; i++)
                planks.Block(new Vector3(-0.98f, -0.03f, -0.977f + i * 0.14f), new Vector3(0.98f, 0f, -0.843f + i * 0.14f), 1f, 1.87f, i * 0.37f);
            for (int e = -1; e <= 1; e += 2)
            {
                Slab(wood, new Vector3(0f, -0.06f, e * 0.94f), new Vector3(0.98f, 0.03f, 0.04f));
                Slab(wood, new Vector3(e * 0.94f, -0.06f, 0f), new Vector3(0.04f, 0.03f, 0.9f));
                Slab(wood, new Vector3(e * PackX, -0.06f, 0f), new Vector3(0.05f, 0.03f, 0.9f));
                Rail(iron, e * PackX, -0.16f, -0.09f);
            }
            Slab(wood, new Vector3(0f, -0.06f, 0f), new Vector3(0.05f, 0.03f, 0.9f));
        }

        // Deck-local: the lift's lever at the front right, the drive at the front left.
        internal static readonly Vector3 PostAt = new Vector3(0.62f, 0f, 0.70f), LeverPivot = new Vector3(0.62f, 0.85f, 0.70f);
        internal static readonly Vector3 DriveAt = new Vector3(-0.60f, 0f, 0.70f), DrivePivot = new Vector3(-0.60f, 0.90f, 0.70f);

        // Pump-local (see PumpToLift): the pump stands behind the base (x > 1 is lift z < -1).
        internal static readonly Vector3 PumpMin = new Vector3(1.04f, 0f, -0.50f), PumpMax = new Vector3(1.36f, 0.43f, 0.20f);
        internal static readonly Vector3 TankCentre = new Vector3(1.20f, 0.30f, -0.15f), FireboxMax = new Vector3(1.34f, 0.34f, 0.45f);
        internal static readonly Vector3 ChimneyAt = new Vector3(1.20f, 0.70f, 0.33f);
        internal static readonly Vector3 GroundPostAt = new Vector3(1.20f, 0f, -0.80f), GroundLeverPivot = new Vector3(1.20f, 0.62f, -0.80f);

        // The same place and turn as LiftLook.PlacePump: (0.43, 0, 0), a quarter turn about y.
        internal static Vector3 PumpToLift(Vector3 p)
        {
            return new Vector3(0.43f + p.z, p.y, -p.x);
        }

        internal static void BuildPost(LiftShape wood, LiftShape iron)
        {
            BuildPostAt(wood, iron, PostAt, 0.85f, LeverPivot);
        }

        // A 0.12 m post within its 0.14 m collider, iron bands at foot and top, and the cheeks and
        // pin (along x, as the lever swings about x) at the pivot.
        internal static void BuildPostAt(LiftShape wood, LiftShape iron, Vector3 foot, float height, Vector3 leverPivot)
        {
            float top = height - 0.03f;
            Slab(wood, foot + new Vector3(0f, top / 2f, 0f), new Vector3(0.06f, top / 2f, 0.06f));
            Slab(iron, foot + new Vector3(0f, 0.02f, 0f), new Vector3(0.07f, 0.02f, 0.07f));
            Slab(iron, foot + new Vector3(0f, top - 0.02f, 0f), new Vector3(0.07f, 0.02f, 0.07f));
            for (int s = -1; s <= 1; s += 2)
                Slab(iron, leverPivot + new Vector3(s * 0.055f, -0.02f, 0f), new Vector3(0.01f, 0.04f, 0.03f));
            iron.Cylinder(leverPivot - new Vector3(0.07f, 0f, 0f), leverPivot + new Vector3(0.07f, 0f, 0f), 0.012f, 8);
        }

        // Lever-local (origin at the pivot): the hub between the post's cheeks, a handle and a grip,
        // within x, z +-0.06 and 0.5 high.
        internal static void BuildLever(LiftShape wood, LiftShape iron)
        {
            wood.Stadium(new Vector3(0f, 0.02f, 0f), new Vector3(0f, 0.42f, 0f), Vector3.right, 0.02f, 0.018f, 4, 1f, 0f);
            iron.Cylinder(new Vector3(-0.04f, 0f, 0f), new Vector3(0.04f, 0f, 0f), 0.025f, 8);
            iron.Cylinder(new Vector3(-0.05f, 0.46f, 0f), new Vector3(0.05f, 0.46f, 0f), 0.022f, 8);
        }

        // A wooden column from the foot up to an iron housing just under the stick's pivot.
        internal static void BuildDrivePedestal(LiftShape wood, LiftShape iron)
        {
            float top = DrivePivot.y - DriveAt.y - 0.07f;
            Slab(wood, DriveAt + new Vector3(0f, top / 2f, 0f), new Vector3(0.05f, top / 2f, 0.05f));
            Slab(iron, DriveAt + new Vector3(0f, 0.015f, 0f), new Vector3(0.07f, 0.015f, 0.07f));
            iron.Cylinder(DrivePivot - new Vector3(0f, 0.07f, 0f), DrivePivot - new Vector3(0f, 0.01f, 0f), 0.065f, 8);
        }

        // Stick-local (origin at the pivot): the ball it turns on, the rod, and a knob 0.21 up.
        internal static void BuildDriveStick(LiftShape steel, LiftShape iron)
        {
            steel.Cylinder(Vector3.zero, new Vector3(0f, 0.18f, 0f), 0.012f, 8);
            iron.Cylinder(new Vector3(0f, -0.03f, 0f), new Vector3(0f, 0.03f, 0f), 0.03f, 8);
            iron.Cylinder(new Vector3(0f, 0.17f, 0f), new Vector3(0f, 0.21f, 0f), 0.025f, 8);
        }

        // Pump-local, inside its collider (only the chimney rises above): a skid, the tank along z,
        // the firebox out to FireboxMax, a gauge, the hose outlets and the handle.
        internal static void BuildPump(LiftShape wood, LiftShape iron, LiftShape bronze, LiftShape steel)
        {
            float cx = TankCentre.x, mz = (PumpMin.z + FireboxMax.z) / 2f, hz = (FireboxMax.z - PumpMin.z) / 2f - 0.01f;
            Slab(wood, new Vector3(cx - 0.11f, 0.03f, mz), new Vector3(0.04f, 0.03f, hz));
            Slab(wood, new Vector3(cx + 0.11f, 0.03f, mz), new Vector3(0.04f, 0.03f, hz));
            Slab(wood, new Vector3(cx, 0.075f, mz), new Vector3(0.15f, 0.015f, hz));
            Slab(wood, new Vector3(cx, 0.14f, -0.38f), new Vector3(0.1f, 0.05f, 0.03f));
            Slab(wood, new Vector3(cx, 0.14f, 0.04f), new Vector3(0.1f, 0.05f, 0.03f));
            iron.Cylinder(TankCentre - new Vector3(0f, 0f, 0.30f), TankCentre + new Vector3(0f, 0f, 0.25f), 0.13f, 16);
            iron.Block(new Vector3(1.06f, 0.09f, 0.14f), FireboxMax, 1f, 1f);
            iron.Cylinder(new Vector3(ChimneyAt.x, FireboxMax.y, ChimneyAt.z), ChimneyAt, 0.035f, 8);
            iron.Cylinder(ChimneyAt - new Vector3(0f, 0.04f, 0f), ChimneyAt, 0.05f, 8);
            bronze.Cylinder(new Vector3(cx, 0.42f, -0.05f), new Vector3(cx, 0.47f, -0.05f), 0.035f, 8);
            for (int i = 0; i < 2; i++)
                bronze.Cylinder(HoseOutlet(i), HoseOutlet(i) + new Vector3(0.09f, 0f, 0f), 0.025f, 8);
            steel.Cylinder(new Vector3(cx, 0.40f, -0.40f), new Vector3(cx, 0.46f, -0.40f), 0.01f, 6);
            steel.Cylinder(new Vector3(1.10f, 0.46f, -0.40f), new Vector3(1.32f, 0.46f, -0.40f), 0.012f, 6);
        }

        // Joint-local (origin at the hub): through the hub and 0.11 m inward, clear of the base
        // (whose top is under the hub) however the joint is steered.
        internal static void BuildAxle(LiftShape steel, int side)
        {
            steel.Cylinder(new Vector3(side * 0.05f, 0f, 0f), new Vector3(-side * 0.11f, 0f, 0f), 0.012f, 8);
        }

        // Spinner-local, symmetric in x: an iron tyre of radius 0.1 (the spin math's), a wooden
        // disc standing out of it, and the hub.
        internal static void BuildWheel(LiftShape wood, LiftShape iron)
        {
            iron.Cylinder(new Vector3(-0.03f, 0f, 0f), new Vector3(0.03f, 0f, 0f), 0.1f, 16);
            wood.Cylinder(new Vector3(-0.036f, 0f, 0f), new Vector3(0.036f, 0f, 0f), 0.085f, 8, false);
            iron.Cylinder(new Vector3(-0.045f, 0f, 0f), new Vector3(0.045f, 0f, 0f), 0.025f, 8);
        }

        // ---- Textures and icons --------------------------------------------

        // A hash of a lattice point: the same on every run and machine.
        private static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                uint h = (uint)x * 374761393u + (uint)y * 668265263u + (uint)seed * 2246822519u;
                h = (h ^ (h >> 13)) * 1274126177u;
                return (h ^ (h >> 16)) / 4294967295f;
            }
        }

        // Two octaves of value noise on an nu x nv lattice over the unit square, in [0, 1]. The
        // lattice wraps, so the pattern tiles; nu < nv streaks it along U.
        private static float Noise(float u, float v, int nu, int nv, int seed)
        {
            float sum = 0f;
            for (int o = 1; o <= 2; o++, nu *= 2, nv *= 2)
            {
                float x = u * nu, y = v * nv;
                int x0 = (int)x, y0 = (int)y, x1 = (x0 + 1) % nu, y1 = (y0 + 1) % nv;
                float fx = x - x0, fy = y - y0;
                fx *= fx * (3f - 2f * fx);
                fy *= fy * (3f - 2f * fy);
                float a = Mathf.Lerp(Hash(x0, y0, seed), Hash(x1, y0, seed), fx);
                float b = Mathf.Lerp(Hash(x0, y1, seed), Hash(x1, y1, seed), fx);
                sum += Mathf.Lerp(a, b, fy) / o;
            }
            return sum / 1.5f;
        }

        // Row-major from the bottom row, f given the pixel's centre in [0, 1].
        private static Color32[] Paint(int size, Func<float, float, Color32> f)
        {
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    px[y * size + x] = f((x + 0.5f) / size, (y + 0.5f) / size);
            return px;
        }

        private static Color32 Tint(int r, int g, int b, float k)
        {
            return new Color32((byte)Mathf.Clamp(r * k, 0f, 255f), (byte)Mathf.Clamp(g * k, 0f, 255f), (byte)Mathf.Clamp(b * k, 0f, 255f), 255);
        }

        // Four boards along U, each its own shade, with grain and a dark seam between them.
        internal static Color32[] PlankPixels(int size)
        {
            return Paint(size, (u, v) =>
            {
                int board = (int)(v * 4f);
                float across = v * 4f - board;
                float k = 0.8f + 0.35f * Noise(u, v, 2, 24, 1) + 0.15f * Hash(board, 7, 2);
                return Tint(176, 130, 82, across < 0.05f || across > 0.95f ? k * 0.5f : k);
            });
        }

        internal static Color32[] DarkWoodPixels(int size)
        {
            return Paint(size, (u, v) => Tint(92, 60, 36, 0.7f + 0.55f * Noise(u, v, 2, 20, 3)));
        }

        internal static Color32[] IronPixels(int size)
        {
            return Paint(size, (u, v) => Tint(74, 74, 78, 0.7f + 0.6f * Noise(u, v, 6, 6, 4)));
        }

        internal static Color32[] BronzePixels(int size)
        {
            return Paint(size, (u, v) => Tint(180, 126, 56, 0.8f + 0.4f * Noise(u, v, 5, 5, 5)));
        }

        // Brushed: fine streaks along U.
        internal static Color32[] SteelPixels(int size)
        {
            return Paint(size, (u, v) => Tint(156, 166, 180, 0.85f + 0.3f * Noise(u, v, 1, 48, 6)));
        }

        // Mottled brown with a dashed stitch line one pixel high (eight dashes, so it tiles).
        internal static Color32[] LeatherPixels(int size)
        {
            return Paint(size, (u, v) => (int)(v * size) == size / 5 && (int)(u * 8f) % 2 == 0
                ? Tint(214, 190, 150, 1f) : Tint(110, 70, 40, 0.75f + 0.45f * Noise(u, v, 6, 6, 7)));
        }

        // Shapes by signed distance (negative inside, in icon widths), later ones drawn over
        // earlier ones, each with a dark rim 1.5 px wide; transparent elsewhere.
        private static Color32[] Icon(int size, Func<float, float, float>[] shapes, Color32[] fills)
        {
            return Paint(size, (u, v) =>
            {
                Color32 c = new Color32(0, 0, 0, 0);
                for (int i = 0; i < shapes.Length; i++)
                {
                    float d = shapes[i](u, v);
                    if (d < 0f)
                        c = d > -1.5f / size ? new Color32((byte)(fills[i].r / 3), (byte)(fills[i].g / 3), (byte)(fills[i].b / 3), 255) : fills[i];
                }
                return c;
            });
        }

        // Distance to the segment a-b, less r: a bar, or a disc when a == b.
        private static float Seg(float u, float v, float ax, float ay, float bx, float by, float r)
        {
            Vector2 p = new Vector2(u - ax, v - ay), d = new Vector2(bx - ax, by - ay);
            float t = Mathf.Clamp01(Vector2.Dot(p, d) / Mathf.Max(Vector2.Dot(d, d), 1e-9f));
            return (p - d * t).magnitude - r;
        }

        private static float Rect(float u, float v, float x0, float y0, float x1, float y1)
        {
            return Mathf.Max(Mathf.Max(x0 - u, u - x1), Mathf.Max(y0 - v, v - y1));
        }

        // The piece icon: a deck on two stages of crossed arms over a base on wheels.
        internal static Color32[] IconPixels(int size)
        {
            Color32 iron = new Color32(110, 114, 122, 255), wood = new Color32(122, 82, 48, 255), plank = new Color32(200, 154, 98, 255);
            return Icon(size, new Func<float, float, float>[]
            {
                (u, v) => Seg(u, v, 0.2f, 0.25f, 0.8f, 0.5f, 0.035f),
                (u, v) => Seg(u, v, 0.8f, 0.25f, 0.2f, 0.5f, 0.035f),
                (u, v) => Seg(u, v, 0.2f, 0.5f, 0.8f, 0.75f, 0.035f),
                (u, v) => Seg(u, v, 0.8f, 0.5f, 0.2f, 0.75f, 0.035f),
                (u, v) => Rect(u, v, 0.06f, 0.16f, 0.94f, 0.25f),
                (u, v) => Seg(u, v, 0.24f, 0.125f, 0.24f, 0.125f, 0.09f),
                (u, v) => Seg(u, v, 0.76f, 0.125f, 0.76f, 0.125f, 0.09f),
                (u, v) => Seg(u, v, 0.24f, 0.125f, 0.24f, 0.125f, 0.04f),
                (u, v) => Seg(u, v, 0.76f, 0.125f, 0.76f, 0.125f, 0.04f),
                (u, v) => Rect(u, v, 0.04f, 0.75f, 0.96f, 0.86f),
                (u, v) => Rect(u, v, 0.8f, 0.86f, 0.86f, 0.96f),
            }, new[] { iron, iron, iron, iron, wood, iron, iron, wood, wood, plank, wood });
        }

        // The Oil icon: a round glass flask, amber oil up to its shoulder, and a cork.
        internal static Color32[] OilIconPixels(int size)
        {
            Color32 glass = new Color32(190, 214, 222, 255), oil = new Color32(206, 128, 24, 255), cork = new Color32(140, 96, 56, 255);
            return Icon(size, new Func<float, float, float>[]
            {
                (u, v) => Mathf.Min(Seg(u, v, 0.5f, 0.36f, 0.5f, 0.36f, 0.3f), Rect(u, v, 0.41f, 0.6f, 0.59f, 0.82f)),
                (u, v) => Mathf.Max(Seg(u, v, 0.5f, 0.36f, 0.5f, 0.36f, 0.24f), v - 0.44f),
                (u, v) => Rect(u, v, 0.38f, 0.8f, 0.62f, 0.94f),
            }, new[] { glass, oil, cork });
        }
    }
}
