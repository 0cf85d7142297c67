using System;

namespace ZenSaver {
    // a 3-component vector for the choreography
    internal struct V3 {
        public float X, Y, Z;
        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V3 operator *(V3 a, float k) { return new V3(a.X * k, a.Y * k, a.Z * k); }
        public float Len { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
        // unit length; a zero vector stays zero
        public V3 Norm { get { float l = Len; return l > 1e-12f ? this * (1f / l) : this; } }
        public static V3 Cross(V3 a, V3 b) { return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        public static V3 Lerp(V3 a, V3 b, float t) { return a + (b - a) * t; }
    }

    // a unit quaternion; a * b turns by b first, then by a (see Choreo.Rot)
    internal struct Q {
        public float X, Y, Z, W;
        public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static readonly Q Id = new Q(0, 0, 0, 1);
        // a turn of angle radians about axis (any length)
        public static Q Axis(V3 axis, float angle) {
            V3 n = axis.Norm * (float)Math.Sin(angle * 0.5);
            return new Q(n.X, n.Y, n.Z, (float)Math.Cos(angle * 0.5));
        }
        public static Q operator *(Q a, Q b) {
            return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                         a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                         a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                         a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }
        // shortest-arc spherical interpolation, a at t 0 and b at t 1
        public static Q Slerp(Q a, Q b, float t) {
            float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            if (d < 0) { d = -d; b = new Q(-b.X, -b.Y, -b.Z, -b.W); }
            float ka = 1 - t, kb = t;
            if (d < 0.9995f) {
                double th = Math.Acos(d), s = Math.Sin(th);
                ka = (float)(Math.Sin(ka * th) / s); kb = (float)(Math.Sin(kb * th) / s);
            }
            Q r = new Q(a.X * ka + b.X * kb, a.Y * ka + b.Y * kb, a.Z * ka + b.Z * kb, a.W * ka + b.W * kb);
            float l = (float)Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z + r.W * r.W);
            return l > 1e-12f ? new Q(r.X / l, r.Y / l, r.Z / l, r.W / l) : Id;
        }
    }

    // one instance's state for a frame: position, rotation, size, glow, tumble damping,
    // animation amount (ObjVS's aux) and quilt tint code
    internal struct Pose {
        public V3 P; public Q R; public float S, Glow, Calm, A, Tint;
    }

    // a closed, smooth loop through x,y points (Catmull-Rom), scaled by scale and shifted
    // up by lift, sampled by At(u) at an even pace along its length for u in 0..1
    internal class Curve {
        const int SUB = 32;
        readonly V3[] pts; readonly float[] cum;

        public Curve(float[] xy, float scale, float lift) {
            int n = xy.Length / 2;
            V3[] c = new V3[n];
            for (int i = 0; i < n; i++) c[i] = new V3(xy[2 * i] * scale, xy[2 * i + 1] * scale + lift, 0);
            pts = new V3[n * SUB + 1]; cum = new float[n * SUB + 1];
            for (int i = 0; i < n; i++)
                for (int s = 0; s < SUB; s++) {
                    V3 p0 = c[(i + n - 1) % n], p1 = c[i], p2 = c[(i + 1) % n], p3 = c[(i + 2) % n];
                    float t = (float)s / SUB, t2 = t * t, t3 = t2 * t;
                    pts[i * SUB + s] = (p1 * 2f + (p2 - p0) * t + (p0 * 2f - p1 * 5f + p2 * 4f - p3) * t2 + (p1 * 3f - p0 - p2 * 3f + p3) * t3) * 0.5f;
                }
            pts[n * SUB] = pts[0];
            for (int k = 1; k < pts.Length; k++) cum[k] = cum[k - 1] + (pts[k] - pts[k - 1]).Len;
        }

        public V3 At(float u) {
            u -= (float)Math.Floor(u);
            float d = u * cum[cum.Length - 1];
            int lo = 0, hi = cum.Length - 1;
            while (hi - lo > 1) { int m = (lo + hi) / 2; if (cum[m] <= d) lo = m; else hi = m; }
            float seg = cum[hi] - cum[lo];
            return V3.Lerp(pts[lo], pts[hi], seg > 0 ? (d - cum[lo]) / seg : 0);
        }
    }
}
