/*
 * Vector, rotation and path math for the scene. V3 is a three-float value type and Q a rotation
 * quaternion with slerp, and Pose combines them per object. Curve turns 2D points into a looped
 * path sampled by distance; all of its sampling happens in the constructor, so At is only a search
 * and a blend.
 */
using System;

namespace FantasySaver {

internal struct V3 {
    public float X, Y, Z;
    public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
    public static V3 operator *(V3 a, float s) { return new V3(a.X * s, a.Y * s, a.Z * s); }
    public float Len { get { return (float)Math.Sqrt(Dot(this, this)); } }
    /// <summary>
    /// A zero vector has no direction, so it comes back unchanged rather than being divided by
    /// zero.
    /// </summary>
    public V3 Norm { get { float l = Len; return l > 0f ? this * (1f / l) : this; } }
    public static float Dot(V3 a, V3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
    public static V3 Cross(V3 a, V3 b) { return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
    public static V3 Lerp(V3 a, V3 b, float t) { return a + (b - a) * t; }
}

// unit quaternion; a * b turns by b first, then by a
internal struct Q {
    public float X, Y, Z, W;
    public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    public static readonly Q Id = new Q(0, 0, 0, 1);
    public static Q Axis(V3 axis, float angle) {
        // The angle is halved: a half turn (π) gives w = cos(π/2) = 0 and the axis at full length.
        V3 v = axis.Norm * (float)Math.Sin(angle * .5f);
        return new Q(v.X, v.Y, v.Z, (float)Math.Cos(angle * .5f));
    }
    public static Q operator *(Q a, Q b) {
        return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                     a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                     a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                     a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
    }
    // the shorter arc from a to b; nearly equal ends blend linearly
    public static Q Slerp(Q a, Q b, float t) {
        float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
        // q and -q are the same rotation, so flipping b when the dot is negative makes the blend
        // go the shorter way.
        if (d < 0f) { d = -d; b = new Q(-b.X, -b.Y, -b.Z, -b.W); }
        float wa = 1f - t, wb = t;
        // Near d = 1 the sine of the angle approaches zero, so the linear weights are kept.
        // Example: a = Id, b = a quarter turn about z, t = .5. Then d = .7071, th = π/4 and both
        // weights are .5412, giving w = .5412 + .7071 × .5412 = .9239 = cos(π/8), an eighth turn.
        if (d < .9995f) {
            double th = Math.Acos(d), s = Math.Sin(th);
            wa = (float)(Math.Sin(wa * th) / s); wb = (float)(Math.Sin(t * th) / s);
        }
        Q r = new Q(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb, a.Z * wa + b.Z * wb, a.W * wa + b.W * wb);
        float l = (float)Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z + r.W * r.W);
        return new Q(r.X / l, r.Y / l, r.Z / l, r.W / l);
    }
}

// one object's place in a frame; a struct, so that copies don't share it
internal struct Pose {
    public V3 P;
    public Q R;
    public float S, Glow, Calm, A, Tint;
}

// The closed Catmull-Rom curve through the x, y pairs (scaled, then moved by dy), sampled
// densely and walked at even speed: u wraps with period 1.
internal class Curve {
    private const int SUB = 24;
    private readonly V3[] pts;
    private readonly float[] len;

    public Curve(float[] xy, float scale, float dy) {
        int n = xy.Length / 2;
        V3[] c = new V3[n];
        for (int i = 0; i < n; i++) c[i] = new V3(xy[2 * i] * scale, xy[2 * i + 1] * scale + dy, 0f);
        // There are SUB samples per segment plus one more. At j = n*SUB the index wraps to segment
        // 0 with s = 0, so the last sample equals the first and the loop closes.
        pts = new V3[n * SUB + 1]; len = new float[n * SUB + 1];
        for (int j = 0; j <= n * SUB; j++) {
            int i = j / SUB % n;
            float s = (float)(j % SUB) / SUB;
            V3 p0 = c[(i + n - 1) % n], p1 = c[i], p2 = c[(i + 1) % n], p3 = c[(i + 2) % n];
            // Uniform Catmull-Rom between p1 and p2; at s = 0 this reduces to p1, so every control
            // point lies on the curve.
            pts[j] = (p1 * 2f + (p2 - p0) * s + (p0 * 2f - p1 * 5f + p2 * 4f - p3) * (s * s)
                      + (p1 * 3f - p0 - p2 * 3f + p3) * (s * s * s)) * .5f;
            // len[j] is the arc length from sample 0 to sample j.
            if (j > 0) len[j] = len[j - 1] + (pts[j] - pts[j - 1]).Len;
        }
    }

    public V3 At(float u) {
        // Only the fractional part of u counts: u = 1.25 and u = .25 both land a quarter of the
        // way along.
        float d = (u - (float)Math.Floor(u)) * len[len.Length - 1];
        int j = Array.BinarySearch(len, d);
        // A miss returns the complement of the first larger entry, so ~j - 1 is the sample before
        // d. The clamp keeps j + 1 inside the array when d equals the full length.
        j = Math.Min(len.Length - 2, j < 0 ? ~j - 1 : j);
        // The 1e-6 floor avoids a division by zero where two samples coincide.
        return V3.Lerp(pts[j], pts[j + 1], (d - len[j]) / Math.Max(1e-6f, len[j + 1] - len[j]));
    }
}
}
