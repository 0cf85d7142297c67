using System;

namespace ZenSaver {
    // The choreography: three scenes that follow each other in sequence (A -> B -> C -> A -> ...),
    // each writing one pose per instance into the same buffers the view draws from. Every
    // instance carries its own kind index, and the palette is blended along with the scenes.
    //
    //   Scene 0  Lanes  - tilted lanes of instances drifting along, waving across the lane
    //   Scene 1  Dance  - a centre figure and six concentric rings rotating in alternate senses,
    //                     with a wave running outward every beat
    //   Scene 2  Quilt  - a pulsing grid of cells; every 19 s cycle the field unwinds into a
    //                     slowly turning crane shape, then folds back into the grid
    //   Everywhere: a beat pulse every 5 s and a gentle per-instance tumble.
    //   Scene changes blend over ~4.5 s.
    internal class Choreo
    {
        /// <summary>
        /// With a 70 degree field of view, height at distance 3 is about 4.2.
        /// </summary>
        public const float CAM_D = 3.0f;       // camera distance -> y world height = 2*tan(35deg)*D
        public const int KINDS = 10;
        const float TRANS = 4.5f;
        public const float BAR = 5f;

        public float Aspect;             // width/height of the wall; the cells and the crane resize to it
        readonly float dens;             // density scale: more figures per cell, smaller
        readonly float sceneLen;         // seconds per scene

        Pose[] a = new Pose[0], b = new Pose[0];
        public int[] Kind = new int[0];

        static Curve craneShape;
        const float CYC = 19.0f;             // the quilt's unwind cycle

        public Choreo(float aspect, Settings st) {
            Aspect = aspect;
            dens = st.DensityScale;
            sceneLen = st.SceneSeconds;
            BuildCurves();
        }

        // deterministic hash in [0,1)
        static float Hash(int i, int salt) {
            // Sine-based hash: the same (i, salt) always gives the same value, so per-instance
            // traits stay fixed between frames.
            double x = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
            return (float)(x - Math.Floor(x));
        }

        static float Smooth(float x) { x = Math.Max(0, Math.Min(1, x)); return x * x * (3 - 2 * x); }

        // double-precision feed: long-running clocks must not lose their fraction to float
        static float Sin(double x) { return (float)Math.Sin(x); }
        static float Cos(double x) { return (float)Math.Cos(x); }
        static float Mod(float x, float m) { float r = x % m; return r < 0 ? r + m : r; }

        // envelopes: a short smooth attack, then exponential decay
        static float Env(float x) { return x < 0 ? 0 : Smooth(x / 0.04f) * (float)Math.Exp(-x / 0.2); }
        static float Env2(float x) { return x < 0 ? 0 : Smooth(x / 0.6f) * (float)Math.Exp(-x / 1.1); }
        // a pulse every 5 s
        public static float Beat(float t) { float c = Mod(t, BAR); return c < 0 ? 0 : Smooth(c / 0.15f) * (float)Math.Exp(-c / 1.8); }

        // pick a kind by the KWEIGHT distribution
        static int PickKind(float h) {
            float acc = 0;
            // The weights sum to 1; if rounding leaves h above the total, the last kind is
            // returned.
            for (int k = 0; k < KINDS; k++) { acc += KWEIGHT[k]; if (h < acc) return k; }
            return KINDS - 1;
        }

        static bool Facing(int k) { return k == 2 || k == 3; }     // these kinds face their direction of travel
        static bool Upright(int k) { return k == 4 || k == 5 || k == 6 || k == 7 || k == 9; } // these kinds stay near upright

        void Ensure(int n) {
            if (a.Length >= n) return;
            // Growth at least doubles to keep reallocations rare; existing kinds keep their
            // values.
            int nc = Math.Max(n, a.Length * 2);
            Array.Resize(ref a, nc); Array.Resize(ref b, nc);
            int old = Kind.Length; Array.Resize(ref Kind, nc);
            for (int i = old; i < nc; i++) Kind[i] = PickKind(Hash(i, 1));
            // Set after every resize because the loop above never rewrites index 0.
            Kind[0] = 5; // instance 0 is always kind 5
        }

        // current scene phase
        public void Timeline(double t, out int scene, out float local, out float blend) {
            // The modulo keeps the cycle position exact in double; scene is 0..2, and blend rises
            // 0 to 1 over the last TRANS seconds, e.g. sceneLen 30 gives blend from local 25.5.
            double tot = sceneLen * 3; double m = t % tot; scene = (int)Math.Floor(m / sceneLen);
            local = (float)(m - scene * sceneLen);
            blend = local > sceneLen - TRANS ? Smooth((local - (sceneLen - TRANS)) / TRANS) : 0;
        }
        // current palette blended toward the next scene's (9 floats: two colours + background)
        public float[] Palette(double t) {
            int scene; float local, blend; Timeline(t, out scene, out local, out blend);
            float[][] P = {
              new float[]{1,.62f,.75f,  1,.80f,.45f,  .030f,.018f,.028f},
              new float[]{.95f,.75f,.85f,  .45f,.75f,.55f,  .020f,.024f,.026f},
              new float[]{1,.70f,.55f,  .65f,.60f,.95f,  .028f,.020f,.034f} };
            // Colours blend toward the scene that follows, in step with the pose blend.
            float[] pa = P[scene], pb = P[(scene + 1) % 3];
            float[] o = new float[9];
            for (int i = 0; i < 9; i++) o[i] = pa[i] + (pb[i] - pa[i]) * blend;
            return o;
        }

        // ---------- motion curves ----------
        static void BuildCurves() {
            if (craneShape != null) return;
            craneShape = new Curve(new float[] {
                 0.00f, -0.70f,   0.35f, -0.25f,
                 0.95f,  0.85f,   1.05f,  0.80f, 1.20f, 0.95f, 1.08f, 0.62f,
                 0.55f, -0.10f,   1.10f,  0.05f, 1.55f, 0.45f, 0.95f, -0.25f,
                 0.20f, -0.45f,  -0.20f, -0.45f,
                -0.95f, -0.25f,  -1.55f,  0.40f, -1.05f, 0.05f, -0.55f, -0.10f,
                -1.00f,  0.75f,  -0.35f, -0.25f
            }, 0.80f, -0.05f);
        }

        // which zone of the sun figure a grid point falls in: 2 core, 1 rays, 0 outside
        static int SunCell(V3 g, float t) {
            // Centred 0.02 up; the angle is measured from straight up, giving five lobes from the
            // 2.5 factor.
            float r = (float)Math.Sqrt(g.X * g.X + (g.Y - 0.02f) * (g.Y - 0.02f));
            float ang = (float)Math.Atan2(g.Y - 0.02f, g.X) - (float)Math.PI / 2;
            if (r < 0.24f) return 2;
            float rim = 0.98f * (0.62f + 0.38f * Math.Abs(Cos(ang * 2.5f)));
            return r < rim ? 1 : 0;
        }

        // scene 0: tilted lanes of instances drifting along, with a wave across each lane
        int SceneLanes(bool toB, float t) {
            float asp = Aspect, ang = -0.22f;
            V3 u = new V3((float)Math.Cos(ang), (float)Math.Sin(ang), 0);
            V3 v = new V3(-(float)Math.Sin(ang), (float)Math.Cos(ang), 0);
            float cell = 0.28f * dens, adv = 0.36f * dens; // lane spacing, and pitch of a lane's cells along travel
            float laneLen = 2 * asp + 1.2f;                // length along the lanes, with margin
            float wv = 2 + 2 * asp * Math.Abs(Sin(ang)) + 0.4f; // across-lane span, plus swing margin
            // One extra lane covers the rounding at the edge.
            int lanes = (int)Math.Ceiling(wv / cell) + 1, perLane = (int)Math.Ceiling(laneLen / adv);
            int n = lanes * perLane; Ensure(n);
            Pose[] o = toB ? b : a;
            V3 drift = new V3(0.5f * asp * Sin(0.05 * t + 1), 0.4f * Sin(0.07 * t), 0);
            for (int l = 0; l < lanes; l++) {
                float w = -wv / 2 + l * cell;
                float spd = 0.05f + 0.02f * Hash(l, 3); // own pace per lane
                float du = laneLen / perLane;
                float lbias = 0.2f * Sin(l * 2.1) - 0.1f; // signed depth offset per lane
                for (int j = 0; j < perLane; j++) {
                int i = l * perLane + j;
                int kd = Kind[i];
                // Position wraps around the lane length so figures leaving one end re-enter at the
                // other, offset per lane by a hash.
                float dd = Mod((j * du) + t * spd + Hash(l, 5) * laneLen, laneLen) - laneLen / 2;
                float wob = 0.06f * Sin(dd * 2.3 + l * 1.7 + t * 0.2);
                float slope = 0.14f * Cos(dd * 2.3 + l * 1.7 + t * 0.2);
                V3 p = u * dd + v * (w + wob);
                float rise = (p - drift).Len * 0.4f; float bt = Beat(t - rise); // beat delayed by distance from the drift centre
                p += new V3(0.02f * Sin(t * 0.7 + i), 0.02f * Sin(t * 0.5 + i * 1.3), lbias + 0.06f * bt);
                Q rot;
                if (Facing(kd))
                    rot = Q.Axis(new V3(0, 0, 1), ang + (float)Math.Atan(slope)) // bank along the wave
                        * Q.Axis(new V3(0, 1, 0), 0.25f * Sin(t * 0.2 + i))
                        * Q.Axis(new V3(1, 0, 0), 0.2f * Sin(t * 0.3 + i));
                else if (Upright(kd)) // no banking
                    rot = Q.Axis(new V3(0, 0, 1), 0.12f * Sin(t * 0.4 + i))
                        * Q.Axis(new V3(0, 1, 0), 0.5f * Sin(t * 0.15 + i));
                else
                    rot = Q.Axis(new V3(0, 0, 1), 0.6f * Sin(t * 0.25 + i))
                        * Q.Axis(new V3(1, 0, 0), 0.5f * Sin(t * 0.3 + i * 1.7))
                        * Q.Axis(new V3(0, 1, 0), 0.4f * Sin(t * 0.2 + i));
                o[i].P = p; o[i].R = rot;
                o[i].S = 0.105f / dens * (0.85f + 0.3f * Hash(i, 9));
                o[i].Glow = 0.8f * bt; o[i].Calm = 0.7f;
                }
            }
            return n;
        }

        // scene 1: a centre figure and six concentric rings rotating in alternate senses,
        // tilted into a bowl; a wave runs outward over the rings on every beat
        int SceneDance(bool toB, float t) {
            float asp = Aspect;
            // the innermost ring holds at least six, each next ring three more
            int first = Math.Max(6, (int)Math.Round(8 / dens));
            int nrings = 6, n = 1; int[] per = new int[nrings];
            for (int k = 0; k < nrings; k++) { per[k] = first + 3 * k; n += per[k]; }
            Ensure(n);
            Pose[] o = toB ? b : a;
            float beat = Beat(t);
            // the centre figure
            o[0].P = new V3(0, -0.15f, 0.25f);
            o[0].R = Q.Axis(new V3(0, 1, 0), 0.25f * Sin(t * 0.1)); o[0].S = 0.4f; o[0].Glow = 0.3f * beat; o[0].Calm = 1;
            float sinceBeat = Mod(t, BAR); // the ring clock, restarting on each beat
            int i = 1;
            for (int k = 0; k < nrings; k++) {
                float rad = (0.55f + 0.3f * k) * Math.Min(1.3f, asp / 1.3f);
                float spin = (0.1f - 0.008f * k) * (k % 2 == 0 ? 1 : -1);
                // A Gaussian band moving outward at 0.55 units per second of the ring clock, width
                // 0.18, easing in over 0.2 s and decaying over 3 s.
                float wave = (float)Math.Exp(-Math.Pow((rad - sinceBeat * 0.55f) / 0.18f, 2)) * Smooth(sinceBeat / 0.2f) * (float)Math.Exp(-sinceBeat / 3.0);
                for (int j = 0; j < per[k]; j++, i++) {
                    int kd = Kind[i];
                    float th = (float)j / per[k] * 2 * (float)Math.PI + spin * t + Hash(k, 5) * 6.28f;
                    float cx = rad * Cos(th), cy = rad * Sin(th);
                    // Rings are tilted by 0.95 rad and flattened to 0.75 in depth; the tangent
                    // below uses the same factors.
                    o[i].P = new V3(cx, -0.15f - cy * Cos(0.95f) * 0.75f + 0.1f * wave, cy * Sin(0.95f) * 0.75f);
                    V3 tan = new V3(-Sin(th), -Cos(th) * Cos(0.95f) * 0.75f, Cos(th) * Sin(0.95f) * 0.75f) * (spin > 0 ? 1f : -1f);
                    if (Facing(kd)) {
                        float tilt = Math.Max(-0.6f, Math.Min(0.6f, (float)Math.Atan2(tan.Y, Math.Abs(tan.X))));
                        o[i].R = Q.Axis(new V3(0, 0, 1), tan.X < 0 ? -tilt : tilt)
                               * Q.Axis(new V3(0, 1, 0), tan.X < 0 ? (float)Math.PI : 0f)
                               * Q.Axis(new V3(0, 1, 0), 0.4f * (tan.X < 0 ? -1 : 1) * tan.Z);
                    } else
                        o[i].R = Q.Axis(new V3(0, 1, 0), th * 0.5f + i)
                               * Q.Axis(new V3(1, 0, 0), 0.15f * Sin(t * 0.3 + i));
                    o[i].S = 0.1f / dens * (0.9f + 0.2f * Hash(i, 9));
                    o[i].Glow = 0.2f + 1.2f * wave;
                    o[i].Calm = 0.8f;
                }
            }
            return n;
        }

        // rotate a vector by a unit quaternion
        public static V3 Rot(Q q, V3 v) {
            V3 u = new V3(q.X, q.Y, q.Z);
            V3 t = V3.Cross(u, v) * 2f;
            return v + t * q.W + V3.Cross(u, t);
        }
        // a point on the crane's loop at angle th: a wavy bowl that morphs into the crane
        // outline, the whole loop swaying slowly
        static V3 Loop(float th, float morph, float t) {
            float sa = Sin(th), ca = Cos(th);
            V3 bowl = new V3(1.55f * ca, 0.62f * sa * (1 + 0.2f * Sin(2 * th + t * 0.6)) + 0.1f * Sin(3 * th - t * 0.8),
                             0.42f * Sin(2 * th) + 0.15f * Cos(3 * th + t * 0.5));
            V3 c = craneShape.At(th / (2 * (float)Math.PI));
            V3 crane = new V3(c.X, c.Y, 0.12f * Sin(3 * th));
            V3 P = V3.Lerp(bowl, crane, morph);
            return Rot(Q.Axis(new V3(0.3f, 1, 0.1f), 0.3f * Sin(t * 0.17) * (1 - 0.7f * morph))
                     * Q.Axis(new V3(1, 0, 0), 0.2f * Sin(t * 0.13 + 1) * (1 - 0.7f * morph))
                     * Q.Axis(new V3(1, 0, 0), 0.25f * Sin(t * 0.6) * morph), P);
        }
        /// <summary>
        /// The crane shape is only reached while every cell has already unwound, and is left before
        /// fold-back at 13.5.
        /// </summary>
        static float Morph(float c) { // bowl until 8, morphing to the crane by 10.5, crane after
            if (c < 8) return 0; if (c < 10.5f) return Smooth((c - 8f) / 2.5f);
            return 1; }

        // the quilt's swoop: rises 2.5-5.5, holds to 13.5, falls by 16.5
        public float SwoopAmount(float lt) {
            // Same boundaries as the per-cell mix in SceneQuilt, so the reported swoop tracks the
            // field.
            float p = Mod(lt, CYC);
            return p < 2.5f ? 0 : p < 5.5f ? Smooth((p - 2.5f) / 3f)
                 : p < 13.5f ? 1 : p < 16.5f ? 1f - Smooth((p - 13.5f) / 3f) : 0;
        }

        // scene 2: the quilt, unwinding into the crane and back every cycle
        int SceneQuilt(bool toB, float t, float lt) {
            Pose settled = default, crane = default;
            float asp = Aspect;
            float halfHeight = 1f;
            float spacing = 0.235f * dens;
            int wide = (int)Math.Ceiling(2 * asp / spacing), high = (int)Math.Ceiling(2 * halfHeight / spacing);
            int n = wide * high;
            Ensure(n);
            Pose[] o = toB ? b : a;
            // Rounds up so the three slots together cover every instance along the loop once.
            int slotBodies = (n + 3 - 1) / 3; // bodies per crane slot
            float cycle = Mod(lt, CYC);
            float morph = Morph(cycle);
            for (int row = 0; row < high; row++) {
                float y = (row - (high - 1) * 0.5f) * spacing;
                for (int col = 0; col < wide; col++) {
                float x = (col - (wide - 1) * 0.5f) * spacing;
                int i = row * wide + col;
                V3 g = new V3(x, y, 0);
                float rad = g.Len / (float)Math.Sqrt(asp * asp + halfHeight * halfHeight);
                // settled field: breath, wind ripple and sparkles
                int sun = SunCell(g, t), kind = Kind[i];
                bool solid = sun > 0;
                bool spark = sun == 0 && Hash(i, 61) > 0.86f;
                float bt = Beat(t - g.Len * 0.6f);
                float wxr = (x + asp) / (2 * asp);
                float wv = Sin(wxr * 6 - t * 1.0f + y * 1.7f);
                float wh = Cos(wxr * 6 - t * 1.0f + y * 1.7f);
                float twinkle = spark ? (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 1.6f + Hash(i, 12) * 40), 4) : 0;
                // -- settled pose
                settled.P = new V3(x, y + 0.02f * wv, (solid ? 0.12f : 0f) + 0.08f * wv + 0.05f * bt);
                settled.R = Q.Axis(new V3(0, 1, 0), -0.30f * wh + (Facing(kind) ? 0.35f : 0f))
                          * Q.Axis(new V3(1, 0, 0), 0.1f * Sin(t * 0.5f + i));
                settled.S = 0.105f / dens * (solid ? 1.04f + 0.08f * bt : 0.92f + 0.12f * twinkle);
                settled.Glow = solid ? 0.45f + 0.5f * bt : 0.15f + 0.9f * twinkle;
                settled.A = 0;
                float tint = sun == 2 ? 2f : sun == 1 ? 1f : (spark ? 4f : 3f);
                // Index 1 core, 2 rays... stored as tint*2 + 0.85, so TintScale recovers the index
                // tint and fades the 0.85 fraction.
                settled.Tint = tint * 2f + 0.85f;
                // -- crane pose: spread along the loop in three slots
                int slot = i % 3;
                // Instances with the same i/3 share a loop angle; slots 0 and 1 orbit it in
                // opposite phase and slot 2 stays on the loop.
                float u = (float)((i / 3) / (float)slotBodies * 2 * Math.PI + t * 0.16f);
                V3 q = Loop(u, morph, t);
                // A finite difference gives the tangent; the normal frame below assumes the
                // tangent is not parallel to z.
                V3 e = Loop(u + 0.01f, morph, t) - q;
                V3 T = e.Norm;
                V3 Nh = V3.Cross(T, new V3(0, 0, 1)).Norm;
                V3 Bh = V3.Cross(T, Nh);
                if (slot < 2) { float s = u * 6 + t * 0.8f + slot * 3.14159f; q += (Nh * Cos(s) + Bh * Sin(s)) * (0.18f - 0.15f * morph); }
                crane.P = new V3(q.X * 1.05f, q.Y, q.Z - 0.15f);
                if (Facing(kind)) {
                    float tilt = Math.Max(-0.6f, Math.Min(0.6f, (float)Math.Atan2(T.Y, Math.Abs(T.X))));
                    crane.R = Q.Axis(new V3(0, 0, 1), T.X < 0 ? -tilt : tilt)
                            * Q.Axis(new V3(0, 1, 0), T.X < 0 ? (float)Math.PI : 0f);
                } else
                    crane.R = Q.Axis(new V3(0, 0, 1), -0.2f * (float)Math.Atan2(T.Y, T.X) * (1 - morph))
                            * Q.Axis(new V3(0, 1, 0), 0.4f * Sin(u * 2 + t * 0.4f))
                            * Q.Axis(new V3(1, 0, 0), 0.15f * Sin(t * 0.5f + i));
                crane.S = (slot < 2 ? 0.12f : 0.105f) * (1 - 0.28f * morph) / dens;
                crane.Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(u * 4 - t * 1.6f + slot), 4);
                crane.A = 0; crane.Tint = 0;
                // unwind outward from the centre, fold back in a scattered order
                float mix;
                // Unwind starts later for cells farther from the centre (rad 0..1 delays up to 1.4
                // s); fold-back is delayed by a hashed 0..1.3 s per cell.
                if (cycle < 2.5f) mix = 0;
                else if (cycle < 13.5f) mix = Smooth((cycle - 2.5f - 1.4f * rad) / 1.6f);
                else mix = 1 - Smooth((cycle - 13.5f - 1.3f * Hash(i, 13)) / 1.7f);
                // The sine lifts each cell toward the viewer mid-flight, peaking at mix 0.5.
                o[i].P = V3.Lerp(settled.P, crane.P, mix) + new V3(0, 0, 0.6f * (float)Math.Sin(Math.PI * mix));
                o[i].R = Q.Slerp(settled.R, crane.R, mix);
                o[i].S = settled.S + (crane.S - settled.S) * mix;
                o[i].Glow = settled.Glow + (crane.Glow - settled.Glow) * mix;
                o[i].Calm = 0.5f;
                o[i].Tint = TintScale(settled.Tint, 1 - mix);
            }
            }
            return n;
        }

        // keeps the tint's even index and scales its fraction by k; no tint below 2
        public static float TintScale(float w, float k) {
            // A tint of 2c + f carries index c and fraction f; e.g. 4.85 with k 0.5 gives 4.425,
            // while anything below 2 becomes 0.
            float c = (float)Math.Floor(w / 2f);
            return c <= 0 ? 0 : c * 2f + (w - c * 2f) * Math.Max(0, Math.Min(1, k));
        }

        int Scene(int id, bool toB, float t, float lt) {
            Pose[] o = toB ? b : a;
            // Tints are cleared first because only the quilt writes them; the other scenes would
            // otherwise inherit stale values.
            for (int i = 0; i < o.Length; i++) o[i].Tint = 0;
            if (id == 0) return SceneLanes(toB, t);
            if (id == 1) return SceneDance(toB, t);
            return SceneQuilt(toB, t, lt);
        }

        // poses for the given time: the current scene, blended into the next near its end
        public int Evaluate(double time, out Pose[] outp, out float swoop) {
            int scene; float local, blend; Timeline(time, out scene, out local, out blend);
            float t = (float)time;
            int next = (scene + 1) % 3;
            // The quilt's own clock starts TRANS early, so it continues where the incoming blend
            // left off: local 0 maps to lt 4.5, matching ltB at the end of the previous scene.
            float ltA = scene == 2 ? local + TRANS : 0;
            // While the quilt is blending in, its clock runs from 0 up to TRANS.
            float ltB = next == 2 ? Math.Max(0, local - (sceneLen - TRANS)) : 0;
            int na = Scene(scene, false, t, ltA);
            swoop = scene == 2 ? SwoopAmount(ltA) * (1 - blend) : 0;
            if (blend <= 0) {
                Finish(na, t);
                outp = a;
                return na;
            }
            int nb = Scene(next, true, t, ltB);
            int n = Math.Max(na, nb);
            // The mixed result is written into a, which must hold the larger of the two counts.
            Ensure(n);
            for (int i = 0; i < n; i++) {
                // Past one scene's count, the other scene's pose is used for both ends, and its
                // size is taken as 0 so the instance grows from or shrinks to nothing.
                Pose pa = i < na ? a[i] : b[i];
                Pose pb = i < nb ? b[i] : a[i];
                float sa = i < na ? pa.S : 0, sb = i < nb ? pb.S : 0;
                // Each instance starts its move at a hashed delay of up to 0.35 of the blend, then
                // completes it over the remaining 0.65, so k still reaches 1 when blend does.
                float k = Smooth((blend - 0.35f * Hash(i, 17)) / 0.65f); // staggered per instance
                // arc is 0 at both ends and 1 midway, lifting and brightening instances while in
                // transit.
                float arc = Sin(Math.PI * k);
                a[i].P = V3.Lerp(pa.P, pb.P, k) + new V3(0, 0.16f * arc * arc, 0.5f * arc);
                a[i].R = Q.Slerp(pa.R, pb.R, k);
                a[i].S = sa + (sb - sa) * k;
                a[i].Glow = pa.Glow + (pb.Glow - pa.Glow) * k + 0.6f * arc * arc;
                a[i].Calm = pa.Calm + (pb.Calm - pa.Calm) * k;
                float ta = i < na ? pa.Tint : 0, tb = i < nb ? pb.Tint : 0;
                // The outgoing tint fades out over the first half and the incoming one fades in
                // over the second, so the even index never blends between two values.
                a[i].Tint = k < 0.5f ? TintScale(ta, 1 - 2 * k) : TintScale(tb, 2 * k - 1);
            }
            Finish(n, t);
            outp = a;
            return n;
        }

        // per-instance tumble, with an occasional full turn around y
        static Q Spin(int i, float t) {
            Q r = Q.Axis(new V3(0, 1, 0), 0.32f * Sin(t * (0.4 + 0.3 * Hash(i, 21)) + i))
                * Q.Axis(new V3(1, 0, 0), 0.1f * Sin(t * (0.36 + 0.26 * Hash(i, 22)) + 2 * i))
                * Q.Axis(new V3(0, 0, 1), 0.07f * Sin(t * (0.31 + 0.26 * Hash(i, 31)) + 3 * i));
            float period = 12f + 10f * Hash(i, 26);
            float ph = t / period + Hash(i, 27) * 7f;
            int win = (int)Math.Floor(ph);
            float f = ph - win;
            int seed = win * 7919 + i * 31;
            // Turns last 3 to 4.5 s, expressed as a fraction of the window; in about 30% of
            // windows one happens at the window start.
            float len = (3f + 1.5f * Hash(seed, 28)) / period;
            if (Hash(seed, 29) < 0.3f && f < len) {
                // Cosine easing takes the turn from 0 to one full revolution without a jump at
                // either end.
                float k = 0.5f - 0.5f * Cos(Math.PI * f / len);
                r *= Q.Axis(new V3(0, 1, 0), k * 2 * (float)Math.PI * (Hash(seed, 34) < 0.5f ? -1 : 1));
            }
            return r;
        }

        // applies the tumble (damped by calm), per-kind roll and animation phase
        void Finish(int n, float t) {
            for (int i = 0; i < n; i++) {
                int kd = Kind[i];
                float calm = Math.Max(a[i].Calm, 0.3f);
                if (Upright(kd) || Facing(kd)) calm = Math.Max(calm, 0.75f);
                if (i == 0 && kd == 0) calm = 1f;
                // calm 1 removes the tumble entirely, and calm 0.3 is the floor, so every instance
                // is at least partly damped.
                a[i].R = a[i].R * Q.Slerp(Spin(i, t), Q.Id, calm);
                float ph = Hash(i, 61) * 6.28f;
                if (kd == 1)
                    a[i].R = a[i].R * Q.Axis(new V3(0, 0, 1), t * 0.3f * (Hash(i, 55) < 0.5f ? 1 : -1) + ph);
                if (kd == 2) a[i].A = Sin(t * 2.0 + ph);
                else if (kd == 3) a[i].A = Sin(t * 1.4 + ph);
                else if (kd == 6) a[i].A = Sin(t * 0.6 + ph);
                else a[i].A = 0;
            }
        }

        public float KindSize(int k) { return KSIZE[k]; }

        static readonly float[] KSIZE = { 1.1f, 0.6f, 0.95f, 0.85f, 0.85f, 0.85f, 0.95f, 0.7f, 0.8f, 0.7f };
        static readonly float[] KWEIGHT = { 0.12f, 0.22f, 0.12f, 0.1f, 0.07f, 0.07f, 0.08f, 0.07f, 0.08f, 0.07f };
    }
}
