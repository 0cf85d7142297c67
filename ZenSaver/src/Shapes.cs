/*
 * Builds each kind's triangle mesh on the CPU from parametric surfaces. The lathe, ball, tube,
 * blade and petal helpers all come down to Grid. Grid samples a function over a u,v lattice, takes
 * normals from finite differences, and appends vertices plus two triangles per cell to a shared
 * builder; Tri adds single flat triangles. Build runs the recipe for the chosen kind and returns
 * the interleaved vertices, the indices and the largest vertex distance from the origin. Aux
 * functions attach a per-vertex offset that the instance's animation amount scales, which moves
 * the koi's tail, the crane's wings and the bamboo.
 */
using System;
using System.Collections.Generic;

namespace ZenSaver {
    // The ten kinds' meshes, built in code from a few primitives. A vertex is ObjVS's layout:
    // position, normal, aux offset (scaled by the instance's A), material id (as in ObjFS).
    internal static class Shapes {
        /// <summary>
        /// Floats per vertex: 3 position, 3 normal, 3 aux and 1 material.
        /// </summary>
        public const int STRIDE = 10;
        const float PI2 = 6.2831855f;
        static readonly V3 Zero = new V3(0, 0, 0), Up = new V3(0, 1, 0);

        /// <summary>
        /// An append-only builder whose indices are absolute into V, so each primitive reads Count
        /// before adding its vertices.
        /// </summary>
        class B {
            public readonly List<float> V = new List<float>();
            public readonly List<int> I = new List<int>();
            public int Count { get { return V.Count / STRIDE; } }
            public void Vert(V3 p, V3 n, V3 aux, float mat) {
                V.AddRange(new[] { p.X, p.Y, p.Z, n.X, n.Y, n.Z, aux.X, aux.Y, aux.Z, mat });
            }
        }

        // a (nu x nv) patch of the surface f over u, v in 0..1, normals from its derivatives
        static void Grid(B b, int nu, int nv, Func<float, float, V3> f, float mat, Func<V3, V3> aux) {
            // e is the step for the central differences and the margin that keeps samples inside
            // 0..1.
            const float e = 1e-3f;
            int first = b.Count;
            // Makes (nu+1) by (nv+1) vertices, repeating the seam and edge vertices rather than
            // sharing them.
            for (int j = 0; j <= nv; j++)
                for (int i = 0; i <= nu; i++) {
                    float u = (float)i / nu, v = (float)j / nv;
                    V3 n = new V3(0, 0, 0);
                    // at a pole (zero derivative) the normal is taken a little inside
                    for (float vi = v, step = 0; n.Len < 1e-6f && step < 4; step++, vi = v + (v < 0.5f ? 1 : -1) * e * 4 * step) {
                        // Clamping to e..1-e keeps u±e and v±e inside the parameter range.
                        float uc = Math.Max(e, Math.Min(1 - e, u)), vc = Math.Max(e, Math.Min(1 - e, vi));
                        // The normal is du × dv, so which side it faces follows the order of the
                        // parameters.
                        n = V3.Cross(f(uc + e, vc) - f(uc - e, vc), f(uc, vc + e) - f(uc, vc - e));
                        n = n.Len > 1e-9f ? n.Norm : new V3(0, 0, 0);
                    }
                    // A point that still has no usable normal after the retries gets +y.
                    if (n.Len < 0.5f) n = Up;
                    V3 p = f(u, v);
                    // aux is evaluated at the final, unclamped position.
                    b.Vert(p, n, aux == null ? Zero : aux(p), mat);
                }
            for (int j = 0; j < nv; j++)
                for (int i = 0; i < nu; i++) {
                    // a is the cell's lower-left vertex; each row is nu+1 long, so a+nu+1 is
                    // directly above it and a+nu+2 is above and to the right.
                    int a = first + j * (nu + 1) + i;
                    b.I.AddRange(new[] { a, a + 1, a + nu + 2, a, a + nu + 2, a + nu + 1 });
                }
        }

        // a surface of revolution about y: radius r(v) at height y(v), seg sides, then placed by q and t
        static void Lathe(B b, int seg, Func<float, float> r, Func<float, float> y, float mat, Q q, V3 t, Func<V3, V3> aux = null) {
            // u runs around the axis and v up the profile; the point is rotated by q and then
            // moved by t.
            Grid(b, seg, 16, (u, v) => Choreo.Rot(q, new V3(r(v) * (float)Math.Cos(u * PI2), y(v), r(v) * (float)Math.Sin(u * PI2))) + t, mat, aux);
        }

        static void Ball(B b, V3 c, V3 rad, float mat, float bump = 0) {
            Grid(b, 20, 12, (u, v) => {
                float th = u * PI2, ph = v * 3.1415927f;
                // ph from 0 to π runs from the bottom pole at y -1 to the top at +1.
                V3 d = new V3((float)(Math.Sin(ph) * Math.Cos(th)), -(float)Math.Cos(ph), (float)(Math.Sin(ph) * Math.Sin(th)));
                // bump wrinkles the radius by a product of three sines; for example, bump 0.12
                // scales it between 0.88 and 1.12.
                float k = 1 + bump * (float)(Math.Sin(d.X * 9 + 1) * Math.Sin(d.Y * 7) * Math.Sin(d.Z * 8 + 2));
                return c + new V3(d.X * rad.X, d.Y * rad.Y, d.Z * rad.Z) * k;
            }, mat, null);
        }

        // a tube along path(v) with radius rad(v)
        static void Tube(B b, Func<float, V3> path, Func<float, float> rad, float mat, Func<V3, V3> aux = null) {
            Grid(b, 10, 16, (u, v) => {
                // The tangent is a central difference clamped to the ends of the path.
                V3 c = path(v), T = (path(Math.Min(1, v + 0.01f)) - path(Math.Max(0, v - 0.01f))).Norm;
                // The reference axis switches from z to x when the tangent lies nearly along z,
                // which keeps the cross product from vanishing.
                V3 N = V3.Cross(T, Math.Abs(T.Z) < 0.9f ? new V3(0, 0, 1) : new V3(1, 0, 0)).Norm, Bn = V3.Cross(T, N);
                return c + (N * (float)Math.Cos(u * PI2) + Bn * (float)Math.Sin(u * PI2)) * rad(v);
            }, mat, aux);
        }

        // a flat blade from base along dir, bent by lift towards side-normal up; width w(u)
        static void Blade(B b, V3 basePt, V3 dir, V3 side, float len, Func<float, float> w, float lift, float mat, Func<V3, V3> aux = null) {
            V3 up = V3.Cross(side, dir).Norm;
            // up is side × dir; the centre rises by lift times u², and the edges rise a further
            // 0.3 lift times u, so at the tip the centre has risen by lift and the edges by 1.3
            // lift.
            Grid(b, 6, 8, (s, u) => basePt + dir * (len * u) + side * ((s * 2 - 1) * w(u)) + up * (lift * u * u + 0.3f * lift * (s * 2 - 1) * (s * 2 - 1) * u), mat, aux);
        }

        static void Tri(B b, V3 p0, V3 p1, V3 p2, float mat, Func<V3, V3> aux) {
            // One flat normal for all three corners, set by the winding p0, p1, p2.
            V3 n = V3.Cross(p1 - p0, p2 - p0).Norm;
            int a = b.Count;
            foreach (V3 p in new[] { p0, p1, p2 }) b.Vert(p, n, aux(p), mat);
            b.I.AddRange(new[] { a, a + 1, a + 2 });
        }

        /// <summary>
        /// A point on a horizontal circle of radius r, at angle a and height y.
        /// </summary>
        static V3 Ring(float a, float r, float y) { return new V3(r * (float)Math.Cos(a), y, r * (float)Math.Sin(a)); }

        // a blossom facing +y, heart at c: five notched, cupped petals (1), stamens (2), pollen (3)
        static void Blossom(B b, V3 c, float k, Q q) {
            for (int p = 0; p < 5; p++) {
                float a = p * PI2 / 5;
                // rd points outward from the heart and td runs across the petal.
                V3 rd = new V3((float)Math.Cos(a), 0, (float)Math.Sin(a)), td = new V3(-rd.Z, 0, rd.X);
                Grid(b, 8, 10, (s, u) => {
                    // At the tip, r reaches 0.62 at the petal's edges but only 0.53 on its centre
                    // line, which makes the notch.
                    float x = s * 2 - 1, r = 0.06f + u * (0.56f - 0.09f * (float)Math.Exp(-x * x * 10) * u * u);
                    // w narrows toward the base and closes to zero at the tip.
                    float w = 0.27f * (float)Math.Pow(Math.Sin(Math.PI * Math.Min(1, u * 0.92 + 0.08)), 0.6) * (0.4f + 0.6f * u);
                    // Up lifts each point by r² to cup the petal, and then the whole offset is
                    // rotated by q and scaled by k.
                    return c + Choreo.Rot(q, rd * r + td * (x * w) + Up * (0.22f * r * r + 0.04f * x * x)) * k;
                }, 1, null);
            }
            Ball(b, c, new V3(0.07f, 0.04f, 0.07f) * k, 2);
            // Twelve stamens, each a thin tube from the heart to a tip on a ring whose height
            // cycles through three values with s mod 3, capped by a pollen ball.
            for (int s = 0; s < 12; s++) {
                float a = s * PI2 / 12 + 0.2f;
                V3 tip = Ring(a, 0.17f, 0.2f + 0.04f * (s % 3));
                Tube(b, v => c + Choreo.Rot(q, tip * v) * k, v => 0.008f * k, 2);
                Ball(b, c + Choreo.Rot(q, tip) * k, new V3(0.025f, 0.025f, 0.025f) * k, 3);
            }
        }

        // aux offsets: the koi's tail swings sideways, the crane's wings flap, the bamboo sways
        static V3 KoiTail(V3 p) { float d = Math.Max(0, 0.25f - p.X); return new V3(0, 0, 0.22f * d * d); }
        /// <summary>
        /// The lift grows with distance from the z = 0 plane; for example, a wing tip at z 1 has an
        /// aux offset of 0.55 up.
        /// </summary>
        static V3 Flap(V3 p) { return new V3(0, 0.55f * Math.Abs(p.Z), 0); }
        /// <summary>
        /// h maps y from -1..1 to 0..1, so the base stays still and the top sways the most.
        /// </summary>
        static V3 Sway(V3 p) { float h = (p.Y + 1) * 0.5f; return new V3(0.22f * h * h, 0, 0.05f * h * h); }

        // kind k's vertices (STRIDE floats each), its triangle indices, and its radius around the origin
        public static float[] Build(int kind, out int[] idx, out float extent) {
            B b = new B();
            Q id = Q.Id;
            // Any kind outside 0 to 8 builds the stones.
            switch (kind) {
            case 0:                                         // cherry blossom
                Blossom(b, new V3(0, -0.1f, 0), 1, id);
                break;
            case 1:                                         // flowering branch: bark along y, blossoms
                // The bark runs y from -1 to 1, thinning from radius 0.06 to 0.025.
                Tube(b, v => new V3(0.12f * (float)Math.Sin(v * 3), v * 2 - 1, 0.05f * (float)Math.Sin(v * 5)), v => 0.06f - 0.035f * v, 0);
                Tube(b, v => new V3(0.1f + 0.35f * v, 0.05f + 0.3f * v, 0.05f * v), v => 0.035f - 0.02f * v, 0);
                Blossom(b, new V3(-0.1f, 0.55f, 0.1f), 0.5f, Q.Axis(new V3(1, 0, 1), 0.8f));
                Blossom(b, new V3(0.45f, 0.35f, 0.05f), 0.45f, Q.Axis(new V3(0, 0, 1), -0.9f));
                Blossom(b, new V3(0.15f, -0.35f, 0.12f), 0.42f, Q.Axis(new V3(1, 0, 0), 1.2f));
                Ball(b, new V3(0.12f, 0.97f, 0.05f), new V3(0.05f, 0.08f, 0.05f), 1);
                break;
            case 2:                                         // koi along +x: body, fins, eyes; tail by aux
                // The profile is built along y and turned a quarter turn about z so the body lies
                // along x, with the thicker head end at +x; KoiTail moves points behind x 0.25, so
                // x -0.85 swings by 0.22 × 1.1² ≈ 0.27.
                Lathe(b, 20, v => 0.2f * (float)Math.Pow(Math.Sin(Math.PI * v), 0.75) * (0.55f + 0.45f * v), v => v * 1.8f - 0.9f, 4,
                      Q.Axis(new V3(0, 0, 1), -1.5707963f), Zero, KoiTail);
                Grid(b, 6, 8, (s, u) => new V3(-0.85f - 0.4f * u, (s * 2 - 1) * (0.05f + 0.3f * u) * (1 - 0.3f * (float)Math.Abs(Math.Sin(s * 6.28f))), 0), 5, KoiTail);
                Grid(b, 6, 4, (s, u) => new V3(0.25f - 0.6f * s, 0.17f + 0.14f * u * (float)Math.Sin(Math.PI * s), 0), 5, KoiTail);
                for (int side = -1; side <= 1; side += 2) {
                    int sd = side;
                    // sd copies side, so the closure reads this iteration's value.
                    Grid(b, 4, 4, (s, u) => new V3(0.45f - 0.25f * s * (1 + u), -0.08f - 0.08f * u, sd * (0.14f + 0.22f * u)), 5, null);
                    Ball(b, new V3(0.68f, 0.06f, sd * 0.11f), new V3(0.035f, 0.035f, 0.03f), 6);
                }
                break;
            case 3:                                         // origami crane along +x, wings flap by aux
                V3 top = new V3(0, 0.18f, 0), keel = new V3(0, -0.22f, 0), fr = new V3(0.35f, 0, 0), bk = new V3(-0.35f, 0, 0);
                // still gives zero aux, so only the triangles built with Flap move.
                Func<V3, V3> still = p => Zero;
                for (int side = -1; side <= 1; side += 2) {
                    V3 sd = new V3(0, 0, 0.13f * side);
                    // Four body facets per side meet at sd and alternate between materials 7 and
                    // 8.
                    Tri(b, fr, top, sd, 7, still); Tri(b, top, bk, sd, 8, still);
                    Tri(b, fr, sd, keel, 8, still); Tri(b, sd, bk, keel, 7, still);
                    // w moves the neck, head and tail corners 0.03 to each side, so the two copies
                    // sit slightly apart.
                    V3 w = new V3(0, 0, 0.03f * side);
                    Tri(b, fr, new V3(0.85f, 0.75f, 0) + w * 0.3f, new V3(0.2f, -0.1f, 0) + w, 7, still);      // neck
                    Tri(b, new V3(0.85f, 0.75f, 0), new V3(1.05f, 0.6f, 0) + w * 0.3f, new V3(0.8f, 0.66f, 0) + w, 8, still); // head
                    Tri(b, bk, new V3(-0.95f, 0.6f, 0) + w * 0.3f, new V3(-0.2f, -0.1f, 0) + w, 8, still);    // tail
                    V3 mid = new V3(0.05f, 0.14f, 0.55f * side), tip = new V3(-0.25f, 0.2f, 1.0f * side);
                    Tri(b, new V3(0.22f, 0.1f, 0), mid, new V3(-0.22f, 0.1f, 0), 7, Flap);                    // wing
                    Tri(b, mid, tip, new V3(-0.22f, 0.1f, 0), 8, Flap);
                }
                break;
            case 4:                                         // stone lantern: granite (9), lit windows (10)
                // The base slab has radius 0.42 up to v 0.9 and then shrinks to 0.084 across its
                // flat top at height -0.84.
                Lathe(b, 20, v => v < 0.9f ? 0.42f : 0.42f * (1 - (v - 0.9f) * 8), v => -1 + 0.16f * Math.Min(1, v / 0.9f), 9, id, Zero);
                Lathe(b, 14, v => 0.13f + 0.03f * (float)Math.Sin(v * 3.14f), v => -0.86f + 0.68f * v, 9, id, Zero);
                Lathe(b, 6, v => 0.36f * (float)Math.Sin(Math.PI * Math.Min(1, 0.05 + v)), v => -0.2f + 0.12f * v, 9, id, Zero);
                // The light chamber is a hexagonal cylinder of material 10 from height -0.08 to
                // 0.28, surrounded by six posts.
                Lathe(b, 6, v => 0.22f, v => -0.08f + 0.36f * v, 10, id, Zero);
                for (int p = 0; p < 6; p++) { V3 c = Ring(p * PI2 / 6, 0.25f, 0); Tube(b, v => c + new V3(0, -0.08f + 0.36f * v, 0), v => 0.045f, 9); }
                Lathe(b, 6, v => 0.62f * (1 - v) + 0.05f * (float)Math.Exp(-v * 30), v => 0.28f + 0.3f * v - 0.08f * (float)Math.Exp(-v * 12), 9, id, Zero);
                Ball(b, new V3(0, 0.66f, 0), new V3(0.09f, 0.11f, 0.09f), 9);
                break;
            case 5:                                         // bonsai: glazed pot (11), moss (12), trunk (0), needles (13)
                Lathe(b, 28, v => v < 0.8f ? 0.42f + 0.12f * v : 0.56f * (1 - (v - 0.8f) * 5), v => -0.9f + 0.36f * Math.Min(1, v / 0.8f), 11, id, Zero);
                Lathe(b, 28, v => 0.5f * (1 - v), v => -0.54f + 0.06f * (float)Math.Sqrt(v), 12, id, Zero);
                Tube(b, v => new V3(0.25f * (float)Math.Sin(v * 4), -0.54f + 0.95f * v, 0.08f * v), v => 0.1f - 0.06f * v, 0);
                Tube(b, v => new V3(-0.1f - 0.4f * v, -0.05f + 0.15f * v, 0.05f), v => 0.045f - 0.02f * v, 0);
                // The foliage pads are flattened balls with bump 0.12 for an uneven outline.
                Ball(b, new V3(-0.15f, 0.45f, 0.05f), new V3(0.42f, 0.15f, 0.3f), 13, 0.12f);
                Ball(b, new V3(-0.55f, 0.12f, 0.05f), new V3(0.3f, 0.11f, 0.22f), 13, 0.12f);
                Ball(b, new V3(0.35f, 0.2f, -0.05f), new V3(0.28f, 0.1f, 0.22f), 13, 0.12f);
                break;
            case 6:                                         // bamboo: culms (14) and leaves (15), sway by aux
                for (int c = 0; c < 3; c++) {
                    // Three culms side by side, topping out at 0.7, 0.85 and 1.0, each rising from
                    // y -1.
                    float x0 = -0.18f + 0.18f * c, z0 = 0.06f * (c - 1), top2 = 0.7f + 0.15f * c;
                    Tube(b, v => new V3(x0 + 0.05f * v * v, -1 + (1 + top2) * v, z0), v => 0.055f - 0.01f * v, 14, Sway);
                    for (int l = 0; l < 3; l++) {
                        float y = 0.1f + 0.25f * l + 0.1f * c, a = c * 2.1f + l * 1.9f;
                        V3 dir = new V3((float)Math.Cos(a), -0.3f, (float)Math.Sin(a)).Norm;
                        Blade(b, new V3(x0, y, z0), dir, V3.Cross(dir, Up).Norm, 0.45f, u => 0.06f * (float)Math.Sin(Math.PI * Math.Min(1, u + 0.05)), -0.05f, 15, Sway);
                    }
                }
                break;
            case 7:                                         // cast-iron teapot (16), celadon cup (17), tea (18)
                Lathe(b, 28, v => 0.44f * (float)Math.Pow(Math.Sin(Math.PI * (0.08 + 0.84 * v)), 0.6), v => -0.55f + 0.62f * v, 16, id, Zero);
                Lathe(b, 20, v => 0.2f * (1 - v * v), v => 0.05f + 0.07f * v, 16, id, Zero);
                Ball(b, new V3(0, 0.14f, 0), new V3(0.05f, 0.05f, 0.05f), 16);
                Tube(b, v => new V3(0.32f + 0.35f * v, -0.25f + 0.3f * v * v + 0.05f * v, 0), v => 0.08f - 0.045f * v, 16);
                Tube(b, v => new V3(0, 0.05f + 0.4f * (float)Math.Sin(Math.PI * v), -0.3f + 0.6f * v), v => 0.025f, 16);
                V3 cup = new V3(0.55f, -0.55f, 0.45f);
                // For v below 0.5 the outer wall flares from radius 0.1 to 0.2 and climbs to 0.22;
                // above 0.5, the inner wall at 0.19 drops back to 0.03.
                Lathe(b, 24, v => v < 0.5f ? 0.1f + 0.1f * v * 2 : 0.19f, v => v < 0.5f ? 0.22f * v * 2 : 0.22f - 0.19f * (v - 0.5f) * 2, 17, id, cup);
                // The tea surface is a flat disc at height 0.15 out to radius 0.185.
                Lathe(b, 24, v => 0.185f * v, v => 0.15f, 18, id, cup);
                break;
            case 8:                                         // lotus (20) upright before its lily pad (19) in xy
                Grid(b, 32, 6, (u, v) => {
                    // a runs from 0.2 to 2π-0.2, which leaves the notch in the pad, and a faint
                    // five-fold ripple shapes the pad in z.
                    double a = 0.2 + u * (PI2 - 0.4); float r = 0.75f * v;
                    return new V3(r * (float)Math.Cos(a), r * (float)Math.Sin(a) - 0.1f, -0.15f + 0.04f * r * r * (float)Math.Sin(a * 5));
                }, 19, null);
                for (int ring = 0; ring < 2; ring++)
                    for (int p = 0; p < 8; p++) {
                        // The outer ring tilts 0.9 rad from vertical and the inner ring 0.45 rad,
                        // with the inner ring turned 0.39 rad so its petals fall between the outer
                        // ones.
                        float a = p * PI2 / 8 + ring * 0.39f, tilt = ring == 0 ? 0.9f : 0.45f;
                        V3 rd = new V3((float)Math.Cos(a), 0, (float)Math.Sin(a));
                        V3 dir = (rd * (float)Math.Sin(tilt) + Up * (float)Math.Cos(tilt)).Norm;
                        Blade(b, new V3(0, -0.2f, 0.15f), dir, new V3(-rd.Z, 0, rd.X), 0.42f - 0.05f * ring,
                              u => 0.14f * (float)Math.Pow(Math.Sin(Math.PI * Math.Min(1, u * 0.9 + 0.1)), 0.8), -0.08f, 20);
                    }
                break;
            default:                                        // balanced river stones (21)
                float yb = -0.7f;
                float[] rs = { 0.5f, 0.4f, 0.3f, 0.2f };
                for (int s = 0; s < 4; s++) {
                    // Each stone's half-height is half its radius.
                    float h = rs[s] * 0.5f;
                    Ball(b, new V3(0.05f * (s % 2 == 0 ? 1 : -1), yb + h, 0), new V3(rs[s], h, rs[s] * 0.85f), 21, 0.05f);
                    // Each stone rests on the one below: yb advances by 92% of its height, so the
                    // first stone, centred at -0.45, moves yb to -0.24.
                    yb += 2 * h * 0.92f;
                }
                break;
            }
            idx = b.I.ToArray();
            float[] v3 = b.V.ToArray();
            extent = 0;
            // extent is measured from the origin rather than from the centre of the mesh; the
            // renderer divides the kind's size by it.
            for (int i = 0; i < v3.Length; i += STRIDE)
                extent = Math.Max(extent, new V3(v3[i], v3[i + 1], v3[i + 2]).Len);
            return v3;
        }
    }
}
