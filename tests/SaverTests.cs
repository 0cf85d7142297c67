/*
 * Tests the screensaver's math, settings, choreography, argument parsing, meshes and a single
 * rendered frame, each against expected values. Rotations and the looped curve are checked with
 * worked points. Settings are written to and read back from the current user's registry. The
 * choreography is sampled across several scenes, and the last test renders into a real form and
 * reads the framebuffer back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZenSaver;

// the saver and the setup share one X display and one registry: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenTests {
    /// <summary>
    /// Every test builds its own objects, except the settings tests, which share the per-user
    /// registry key and clear it first.
    /// </summary>
    public class SaverTests {
        /// <summary>
        /// Adds the three components so that a NaN or an infinity in any one of them carries into
        /// the sum.
        /// </summary>
        static bool Finite(V3 v) { return !float.IsNaN(v.X + v.Y + v.Z) && !float.IsInfinity(v.X + v.Y + v.Z); }

        /// <summary>
        /// The y axis is given with length 2, so the test expects Axis to normalise it before a
        /// quarter turn can send (1,0,0) to (0,0,-1).
        /// </summary>
        [Fact]
        public void AxisTurnsAndSlerpEndsAtItsQuaternions() {
            // a quarter turn about y takes x to -z; turning by b then a is a * b
            V3 v = Choreo.Rot(Q.Axis(new V3(0, 2, 0), (float)Math.PI / 2), new V3(1, 0, 0));
            Assert.True((v - new V3(0, 0, -1)).Len < 1e-5f);
            Q a = Q.Axis(new V3(1, 0, 0), 0.7f), b = Q.Axis(new V3(0, 1, 1), 2.1f);
            V3 p = new V3(0.3f, -1, 2);
            Assert.True((Choreo.Rot(a * b, p) - Choreo.Rot(a, Choreo.Rot(b, p))).Len < 1e-5f);
            Assert.True((Choreo.Rot(Q.Slerp(a, b, 0), p) - Choreo.Rot(a, p)).Len < 1e-4f);
            Assert.True((Choreo.Rot(Q.Slerp(a, b, 1), p) - Choreo.Rot(b, p)).Len < 1e-4f);
            // the shortest arc: -b is the same turn as b
            Q nb = new Q(-b.X, -b.Y, -b.Z, -b.W);
            // Negating all four parts describes the same rotation, so Slerp must pick the short
            // arc and land on the same midpoint either way.
            Assert.True((Choreo.Rot(Q.Slerp(a, nb, 0.5f), p) - Choreo.Rot(Q.Slerp(a, b, 0.5f), p)).Len < 1e-4f);
        }

        [Fact]
        public void CurveClosesItsLoopThroughScaledLiftedPoints() {
            // Four unit points around a circle, scaled by 2 and lifted by 0.5; the first point
            // (1,0) is expected at (2, 0.5, 0).
            Curve c = new Curve(new float[] { 1, 0, 0, 1, -1, 0, 0, -1 }, 2f, 0.5f);
            // Parameters 0 and 1, and likewise 0.25 and 1.25, must meet because the loop is closed
            // and wraps around.
            Assert.True((c.At(0) - c.At(1)).Len < 1e-4f);
            Assert.True((c.At(0.25f) - c.At(1.25f)).Len < 1e-4f);
            Assert.True((c.At(0) - new V3(2, 0.5f, 0)).Len < 1e-4f);
            // even pace: a quarter of the length between symmetric points
            Assert.True((c.At(0.25f) - new V3(0, 2.5f, 0)).Len < 1e-2f);
        }

        [Fact]
        public void SettingsRoundTripAndFallBackToDefaults() {
            // Removing the key first makes Load see no stored values, so it must return defaults:
            // density 1 and SDR on.
            Registry.CurrentUser.DeleteSubKeyTree(Settings.Key, false);
            Settings s = Settings.Load();
            Assert.Equal(1f, s.DensityScale); Assert.True(s.Sdr);
            s.DensityScale = 0.5f; s.SceneSeconds = 120; s.Sdr = false; s.Peak = 2000;
            s.Save();
            Settings r = Settings.Load();
            Assert.Equal(0.5f, r.DensityScale); Assert.Equal(120f, r.SceneSeconds);
            Assert.False(r.Sdr); Assert.Equal(2000f, r.Peak);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Settings.Key)) {
                // A density of "9" parses as a number but is still expected to fall back to 1,
                // while "soon" cannot parse and falls back to 30; Peak, left valid, keeps 2000.
                k.SetValue("DensityScale", "9");
                k.SetValue("SceneSeconds", "soon");
            }
            r = Settings.Load();
            Assert.Equal(1f, r.DensityScale); Assert.Equal(30f, r.SceneSeconds); Assert.Equal(2000f, r.Peak);
            Registry.CurrentUser.DeleteSubKeyTree(Settings.Key, false);
        }

        [Fact]
        public void ChoreoGivesFinitePosesForEveryKindInEveryScene() {
            // Ten-second scenes sampled to 60 s at steps of 0.37 s cover about six scenes. Each
            // kind must show up with a positive size in at least one of them.
            Choreo c = new Choreo(16 / 9f, new Settings { SceneSeconds = 10 });
            HashSet<int> seen = new HashSet<int>();
            for (double t = 0; t < 60; t += 0.37) {
                Pose[] p; float swoop;
                int n = c.Evaluate(t, out p, out swoop);
                Assert.True(n > 0 && !float.IsNaN(swoop));
                for (int i = 0; i < n; i++) {
                    // Only the quaternion's W and X enter this NaN check, alongside size, alpha,
                    // glow and tint.
                    Assert.True(Finite(p[i].P) && !float.IsNaN(p[i].R.W + p[i].R.X + p[i].S + p[i].A + p[i].Glow + p[i].Tint), "kind " + c.Kind[i] + " at " + t);
                    if (p[i].S > 0) seen.Add(c.Kind[i]);
                }
                Assert.Equal(9, c.Palette(t).Length);
            }
            Assert.Equal(Choreo.KINDS, seen.Count);
        }

        [Fact]
        public void ParseReadsEachScreensaverMode() {
            IntPtr h;
            Assert.Equal(Mode.Screen, ZenSaver.Program.Parse(new[] { "/s" }, out h));
            Assert.Equal(Mode.Screen, ZenSaver.Program.Parse(new[] { "-S" }, out h));
            // The preview handle may come as the next argument or after a colon, and the switch
            // letter is case-insensitive.
            Assert.Equal(Mode.Preview, ZenSaver.Program.Parse(new[] { "/P", "1234" }, out h));
            Assert.Equal(new IntPtr(1234), h);
            Assert.Equal(Mode.Preview, ZenSaver.Program.Parse(new[] { "/p:77" }, out h));
            Assert.Equal(new IntPtr(77), h);
            // Without a handle, /p is treated as configuration, as are /c and an empty argument
            // list.
            Assert.Equal(Mode.Config, ZenSaver.Program.Parse(new[] { "/p" }, out h));
            Assert.Equal(Mode.Config, ZenSaver.Program.Parse(new[] { "/c:1234" }, out h));
            Assert.Equal(Mode.Config, ZenSaver.Program.Parse(new string[0], out h));
        }

        // the material ids each kind may use, from ObjFS
        static readonly int[][] Mats = {
            new[] { 1, 2, 3 }, new[] { 0, 1, 2, 3 }, new[] { 4, 5, 6 }, new[] { 6, 7, 8 }, new[] { 9, 10, 12 },
            new[] { 0, 9, 11, 12, 13 }, new[] { 14, 15 }, new[] { 16, 17, 18 }, new[] { 2, 3, 19, 20 }, new[] { 12, 21 } };

        [Fact]
        public void EachKindsMeshIsWellFormedAndSizedByNorm() {
            Choreo c = new Choreo(1, new Settings());
            HashSet<int> all = new HashSet<int>();
            for (int k = 0; k < Choreo.KINDS; k++) {
                int[] idx; float extent;
                float[] v = Shapes.Build(k, out idx, out extent);
                // Each vertex takes STRIDE floats: position at 0–2, a unit normal at 3–5, another
                // finite triple at 6–8, and the material id at 9.
                int n = v.Length / Shapes.STRIDE;
                float r = 0;
                for (int i = 0; i < n; i++) {
                    int o = i * Shapes.STRIDE;
                    V3 p = new V3(v[o], v[o + 1], v[o + 2]), nm = new V3(v[o + 3], v[o + 4], v[o + 5]);
                    Assert.True(Finite(p) && Finite(new V3(v[o + 6], v[o + 7], v[o + 8])), "kind " + k);
                    Assert.True(Math.Abs(nm.Len - 1) < 1e-3f, "kind " + k + " normal " + nm.Len);
                    Assert.Contains((int)v[o + 9], Mats[k]);
                    all.Add((int)v[o + 9]);
                    r = Math.Max(r, p.Len);
                }
                Assert.True(idx.Length > 0 && idx.Length % 3 == 0 && idx.All(i => i >= 0 && i < n), "kind " + k);
                // The check only passes when extent equals the farthest vertex distance. For
                // example, an extent of 1.5 with KindSize 0.3 gives a scale of 0.2, which maps
                // that vertex to exactly 0.3.
                Assert.Equal(c.KindSize(k), r * (c.KindSize(k) / extent), 3);
            }
            // The Mats table lists ids 0 through 21, so across all kinds each of them must be used
            // at least once.
            Assert.Equal(22, all.Count);
        }

        [Fact]
        public void OneFrameDrawsObjectsOverTheSky() {
            using (Form f = new Form { ClientSize = new System.Drawing.Size(320, 180) }) {
                // The form is shown and its messages pumped before the Renderer is created on its
                // handle.
                f.Show(); Application.DoEvents();
                Renderer r = new Renderer(f.Handle, new Settings());
                r.Frame(12.0, 320, 180);
                // the sky is drawn without depth: what the objects covered is nearer than the clear depth
                float[] depth = new float[320 * 180], rgba = new float[320 * 180 * 4];
                // Both reads come from the renderer's framebuffer and happen before Dispose.
                Gl.BindFramebuffer(Gl.FRAMEBUFFER, r.Fbo);
                Gl.glReadPixels(0, 0, 320, 180, Gl.DEPTH_COMPONENT, Gl.FLOAT, depth);
                Gl.glReadPixels(0, 0, 320, 180, Gl.RGBA, Gl.FLOAT, rgba);
                r.Dispose();
                int covered = depth.Count(d => d < 1f);
                // Some pixels must be covered, but not all of them, so part of the sky stays
                // visible behind the objects.
                Assert.True(covered > 100 && covered < depth.Length, covered + " pixels covered");
                Assert.True(rgba.All(x => x >= 0 && !float.IsNaN(x)) && rgba.Max() > 0.05f);
            }
        }
    }
}
