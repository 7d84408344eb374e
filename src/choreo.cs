/*
 * Computes, for any moment in time, a pose for every panel slot, cycling through three scenes:
 * heroes flying looping lanes, a dance around a central hero, and a quilt whose panels leave the
 * grid, trace a loop that curls into the dragon outline, and return. Evaluate drives everything.
 * Timeline picks the current scene, the chosen scene method writes buffer a (and the incoming
 * scene writes b during the crossfade), the two are blended per panel into a, and Finish adds
 * wobble, spin and flapping by kind. Ensure grows a, b and Kind together, so a slot index means
 * the same panel and kind in every scene.
 */
using System;

namespace FantasySaver {

internal class Choreo {
    /// <summary>
    /// Camera distance from the origin; Renderer also uses it as the projection's focal scale, so
    /// at depth z the visible half-height is (CAM_D - z) / CAM_D.
    /// </summary>
    public const float CAM_D = 3f;
    public const int KINDS = 10;

    private const float TRANS = 4.5f;  // scene crossfade
    public  const float BAR = 2.4f;    // beat length
    private const int HEROES = 5;    // lanes
    private const int ORBITERS = 4;  // dance
    /// <summary>
    /// Length of one quilt loop cycle in quilt seconds; SwoopAmount, Morph and SceneQuilt's blend
    /// weight all read phases inside it.
    /// </summary>
    private const float CYC = 19f;

    public float Aspect;
    /// <summary>
    /// Divides panel counts and sizes. A larger value gives fewer lane and dance panels, smaller S
    /// values, and a wider quilt spacing.
    /// </summary>
    private readonly float dens;
    private readonly float sceneLen;

    /// <summary>
    /// a holds the current scene and, after Evaluate, the blended output; b holds the incoming
    /// scene only while a crossfade is running.
    /// </summary>
    private Pose[] a = new Pose[0], b = new Pose[0];
    /// <summary>
    /// Kind of each slot, chosen once by a hash of the index, so a slot keeps its kind across
    /// scenes and regrowth.
    /// </summary>
    public int[] Kind = new int[0];

    /// <summary>
    /// Static, so every Choreo shares the one outline built by BuildCurves.
    /// </summary>
    private static Curve dragonShape;

    public Choreo(float aspect, Settings st) {
        Aspect = aspect; dens = st.DensityScale; sceneLen = st.SceneSeconds;
        BuildCurves();
    }

    // ---------- helpers ----------
    private static float Hash(int i, int salt) {
        // Deterministic pseudo-random value in [0, 1) for an index and salt; different salts give
        // independent-looking values for the same panel.
        double x = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
        return (float)(x - Math.Floor(x));
    }
    /// <summary>
    /// Clamped smoothstep: 0 at or below 0, 1 at or above 1, with zero slope at both ends.
    /// </summary>
    private static float Smooth(float x) {
        x = Math.Max(0f, Math.Min(1f, x));
        return x * x * (3f - 2f * x);
    }
    private static float Sin(double x) { return (float)Math.Sin(x); }
    private static float Cos(double x) { return (float)Math.Cos(x); }
    /// <summary>
    /// Always returns a value in [0, m) for positive m, even for negative x: Mod(-0.5, 2.4) = 1.9.
    /// </summary>
    private static float Mod(float x, float m) { float r = x % m; return r < 0 ? r + m : r; }
    /// <summary>
    /// Short pulse: it rises over 0.04 s and decays with a 0.2 s time constant, so Env(0.04) is
    /// about 0.82. Env2 is a slower version of the same shape.
    /// </summary>
    private static float Env(float x) { return x < 0f ? 0f : Smooth(x / 0.04f) * (float)Math.Exp(-x / 0.2f); }
    private static float Env2(float x) { return x < 0f ? 0f : Smooth(x / 0.6f) * (float)Math.Exp(-x / 1.1f); }

    /// <summary>
    /// Two pulses per bar, one at the bar start and one 0.6 s later at 0.55 strength. Callers shift
    /// t to make the beat ripple outward or lag behind.
    /// </summary>
    public static float Beat(float t) {
        float lt = Mod(t, BAR);
        return Env(lt) + 0.55f * Env(lt - 0.6f);
    }

    /// <summary>
    /// Walks the cumulative weights; for h = 0.25 the sums 0.14, 0.21, 0.31 give kind 2. KWEIGHT
    /// sums to 1, so the fall-through to 9 only covers rounding near h = 1.
    /// </summary>
    private static int PickKind(float h) {
        float a = 0f;
        for (int k = 0; k < KINDS; k++) { a += KWEIGHT[k]; if (h < a) return k; }
        return 9;
    }
    private static bool Facing(int k) { return k == 0 || k == 5; }
    private static bool Upright(int k) { return k == 1 || k == 2 || k == 3 || k == 4 || k == 9; }

    /// <summary>
    /// Grows the arrays at least to n and at least doubles them, so 90 slots grown for 120 become
    /// 180. The new Kind entries are hashed by index, and slot 0 is reset to kind 1 on each growth.
    /// </summary>
    private void Ensure(int n) {
        if (a.Length >= n) return;
        int s = Math.Max(n, a.Length * 2);
        Array.Resize(ref a, s); Array.Resize(ref b, s);
        int old = Kind.Length;
        Array.Resize(ref Kind, s);
        for (int i = old; i < s; i++) Kind[i] = PickKind(Hash(i, 1));
        Kind[0] = 1;
    }

    /// <summary>
    /// The scenes cycle 0, 1, 2. local is the number of seconds into the current scene, and blend
    /// ramps from 0 to 1 over its last TRANS seconds. With a 20 s scene length and t = 57: scene 2,
    /// local 17, and blend = Smooth(1.5 / 4.5), about 0.26.
    /// </summary>
    public void Timeline(double t, out int scene, out float local, out float blend) {
        double q = t / sceneLen;
        scene = (int)Math.Floor(q) % 3;
        local = (float)(t - Math.Floor(q) * sceneLen);
        blend = local > sceneLen - TRANS ? Smooth((local - (sceneLen - TRANS)) / TRANS) : 0f;
    }

    // Scene light + background tint.
    public float[] Palette(double t) {
        int sc; float local, blend;
        Timeline(t, out sc, out local, out blend);
        // Each row holds nine values, three RGB colours that Renderer uploads as c0, c1 and c2.
        float[][] P = new float[][] {
            new float[] { .55f, .30f, 1.00f, 1.00f, .65f, .15f, .012f, .008f, .040f }, // violet night
            new float[] { .10f, .85f, .70f, .85f, .20f, .90f, .004f, .020f, .030f }, // emerald
            new float[] { 1.00f, .35f, .10f, .30f, .55f, 1.0f, .030f, .008f, .030f }, // ember
        };
        float[] from = P[sc], to = P[(sc + 1) % 3];
        float[] mix = new float[9];
        // Uses the same blend as the scene crossfade, so the colours change in step with the
        // panels.
        for (int i = 0; i < 9; i++) mix[i] = from[i] + (to[i] - from[i]) * blend;
        return mix;
    }

    // ---------- the dragon: a closed outline in the plane, the shape the loop curls into.

    private static void BuildCurves() {
        // The guard means only the first constructor call builds the curve.
        if (dragonShape != null) return;
        dragonShape = new Curve(new float[] {
            1.25f, 0.55f, 1.45f, 0.65f, 1.30f, 0.75f, 1.10f, 0.70f,
            0.85f, 0.45f, 0.60f, 0.40f, 0.70f, 1.00f, 0.35f, 0.70f,
            0.10f, 0.95f, -0.05f, 0.55f, -0.35f, 0.75f, -0.30f, 0.35f,
            -0.55f, 0.20f, -0.95f, 0.30f, -1.35f, 0.10f, -1.55f, -0.25f,
            -1.30f, -0.15f, -0.95f, 0.05f, -0.55f, -0.10f, -0.30f, -0.35f,
            -0.05f, -0.15f, 0.30f, -0.40f, 0.45f, -0.10f, 0.80f, 0.15f,
            1.10f, 0.40f
        }, 0.82f, -0.05f);
    }

    // --- sun shapes on the quilt: three columns, a lower block and striped rays.
    private static int SunCell(V3 g, float t) {
        // Returns 0 for a plain cell, 1 for a sun body and 2 for a band inside it. The tests run
        // in order, so the columns win over the block and the block wins over the stripes.
        float x = g.X, y = g.Y, ax = Math.Abs(x);
        float[] columns = new float[] { -1.06f, 0f, 1.06f };
        for (int m = 0; m < 3; m++) {
            float ccx = columns[m];
            if (Math.Abs(x - ccx) < .15f) {
                float ly = ccx == 0 ? 0.95f : 0.72f;
                if (y < ly) {
                    // The side columns carry their band at y 0.25 and the centre column at 0.48,
                    // each 0.24 tall.
                    if (ccx != 0 && Math.Abs(y - 0.25f) < .12f) return 2;
                    if (ccx == 0 && Math.Abs(y - 0.48f) < .12f) return 2;
                    return 1;
                }
            }
        }
        if (y < -0.25f && ax < 1.30f) {
            if (ax < .15f && y < -0.4f) return 2;
            return 1;
        }
        // Alternate 0.235-wide strips in |x|. For x = 0.3, floor(1.28) = 1 is odd, so the cell is
        // striped, but only for y between -0.25 and 0, because lower cells were already taken by
        // the block.
        if (y < 0f && ax < 1.4f && ((int)Math.Floor(ax / .235f) % 2) == 1) return 1;
        return 0;
    }

    /// <summary>
    /// Converts the 3×3 matrix with columns x, y and z into the four components of a Q. x, y and z
    /// are expected to be orthonormal; Fly passes T, up and T × up, which it builds to be
    /// orthonormal.
    /// </summary>
    private static Q FromBasis(V3 x, V3 y, V3 z) {
        // matrix: columns x, y, z
        float m00 = x.X, m10 = x.Y, m20 = x.Z;
        float m01 = y.X, m11 = y.Y, m21 = y.Z;
        float m02 = z.X, m12 = z.Y, m22 = z.Z;
        float tr = m00 + m11 + m22;
        float qw, qx, qy, qz;
        // Each branch divides by s built from the largest of the trace and the diagonal terms,
        // which keeps s away from zero.
        if (tr > 0) {
            float s = (float)Math.Sqrt(tr + 1f) * 2f; qw = 0.25f * s; qx = (m21 - m12) / s; qy = (m02 - m20) / s; qz = (m10 - m01) / s;
        } else if (m00 > m11 && m00 > m22) {
            float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f; qw = (m21 - m12) / s; qx = 0.25f * s; qy = (m01 + m10) / s; qz = (m02 + m20) / s;
        } else if (m11 > m22) {
            float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f; qw = (m02 - m20) / s; qx = (m01 + m10) / s; qy = 0.25f * s; qz = (m12 + m21) / s;
        } else {
            float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f; qw = (m10 - m01) / s; qx = (m02 + m20) / s; qy = (m12 + m21) / s; qz = 0.25f * s;
        }
        return new Q(qx, qy, qz, qw);
    }
    /// <summary>
    /// Orients a flyer from three samples spaced e apart along its path. The tangent comes from pm
    /// to pp, the second difference over e² gives curvature, and the flyer banks toward that
    /// curvature. flap is also returned.
    /// </summary>
    private static Q Fly(V3 pm, V3 p0, V3 pp, float e, out V3 T, out float flap) {
        T = (pp - pm).Norm;
        V3 curv = (pp - p0 * 2f + pm) * (1f / (e * e));
        // Removes the tangent's component from world up. If the tangent is nearly vertical (length
        // under 0.2), world z is used instead.
        V3 side = new V3(0f, 1f, 0f) - T * T.Y;
        side = side.Len < .2f ? new V3(0, 0, 1) : side.Norm;
        V3 nh = V3.Cross(T, side);
        // The roll follows the sideways curvature, softened by atan and capped at ±1.1 rad.
        float roll = Math.Max(-1.1f, Math.Min(1.1f, (float)Math.Atan(V3.Dot(curv, nh) / 1.1f)));
        V3 up = side * Cos(roll) + nh * Sin(roll);
        // Climbing flyers flap fully and diving ones at 0.3: T.Y = 0.25 gives 1.0, and T.Y = -0.1
        // gives 0.3.
        flap = 0.3f + 0.7f * Smooth((T.Y + 0.10f) / 0.35f);
        return FromBasis(T, up, V3.Cross(T, up));
    }

    // surge: a burst of forward motion on every beat
    private static float Surge(float t) {
        // Strictly increasing. Each bar adds 1.15 in two eased pushes (0.8, then 0.35 from 0.6 s),
        // so at the bar's end the value equals the next bar's start and there is no jump.
        float bi = (float)Math.Floor(t / BAR);
        float lt = t - bi * BAR;
        return bi * 1.15f + 0.8f * Smooth(lt / .8f) + .35f * Smooth((lt - .6f) / .6f);
    }
    // Pick up to hero.Length panels of kind 0 from 'from' on; fill the rest with
    // consecutive indices.
    private static void PickHeroes(int[] Kind, int from, int count, int[] hero) {
        int n = 0;
        // With kind 0 at slots 3 and 8, from = 0 and five entries, the result is [3, 8, 0, 1, 2].
        for (int i = from; i < count && n < hero.Length; i++) if (Kind[i] == 0) hero[n++] = i;
        int k = from;
        while (n < hero.Length) { hero[n++] = k; k++; }
    }

    // --- flying scene: five heroes on looping paths across the canvas; the rest
    // trail behind them or drift in the background.
    private static V3 HeroPath(int d, float s, float W) {
        // Closed path with period 2π in s. x swings by up to (1.05–1.4)·W, z runs from -1.6 to
        // 0.8, and y wobbles, with hashed phases per hero d.
        float ph1 = Hash(d, 71) * 6.28f, ph2 = Hash(d, 72) * 6.28f;
        float ax = (1.05f + .35f * Hash(d, 74)) * W;
        return new V3(ax * Sin(s + ph1),
                      .10f + .50f * Sin(2 * s + ph2) + .18f * Sin(3 * s + ph1) + .25f * (Hash(d, 75) - .5f),
                      -.4f + 1.2f * Cos(s + ph1));
    }
    /// <summary>
    /// Path parameter speed is 0.17–0.24 times (t + Surge), so heroes lurch forward on each beat.
    /// The direction sign comes from Hash(d, 76), which the trails reuse.
    /// </summary>
    private static float HeroS(int d, float t) {
        return (.17f + .07f * Hash(d, 73)) * (Hash(d, 76) < .5f ? -1f : 1f)
            * (t + Surge(t + Hash(d, 77) * 0.3f)) + Hash(d, 78) * 6.28f;
    }

    private int SceneLanes(bool toB, float t) {
        float W = Aspect;
        // With a density of 1 this is 170 slots. Density 2 would give 85, which is raised to the
        // 90 floor.
        int count = Math.Max(90, (int)Math.Round(170f / dens));
        Ensure(count);
        Pose[] p = toB ? b : a;
        int[] hero = new int[HEROES]; PickHeroes(Kind, 0, count, hero);

        for (int i = 0; i < HEROES; i++) {
            int d = hero[i];
            // The path is keyed by hero number i, but the pose is written to the hero's slot d.
            float s = HeroS(i, t);
            p[d].P = HeroPath(i, s, W);
            V3 T; float flap;
            // Samples 0.004 apart in s on either side, so Fly gets a central difference.
            p[d].R = Fly(HeroPath(i, s - .004f, W), p[d].P, HeroPath(i, s + .004f, W), .004f, out T, out flap);
            p[d].S = .36f + .06f * Hash(i, 79);
            p[d].Glow = .4f + 1.0f * Beat(t);
            p[d].Calm = 1f; p[d].A = flap;
        }

        // 70% of the non-hero slots trail; with 170 slots that is 115, and the rest join the
        // ambient layer.
        int nTrail = (int)((count - HEROES) * 0.7f);
        int tk = 0;
        for (int i = 0; i < count; i++) {
            bool isHero = false;
            for (int j = 0; j < HEROES; j++) if (hero[j] == i) isHero = true;
            if (isHero) continue;
            int k = Kind[i];
            float v = Hash(i, 81), u = Hash(i, 82), w = Hash(i, 83);
            if (tk < nTrail) {
                // trails follow behind their hero, circling its path.
                int L = tk % HEROES, slot = tk / HEROES + 1;
                float sL = HeroS(L, t);
                float w0 = Hash(L, 76) < 0.5f ? -1f : 1f;
                // Steps back along the path against the hero's direction w0, further back for
                // larger slot.
                float sT = sL - w0 * (0.13f + 0.05f * slot + 0.02f * v);
                V3 q = HeroPath(L, sT, W);
                V3 e2 = HeroPath(L, sT + w0 * 0.004f, W) - q; V3 tt = e2.Norm;
                // Two unit vectors perpendicular to the path tangent, used to circle the trail
                // around the path at radius rad.
                V3 u2 = V3.Cross(tt, new V3(0, 1, 0)).Norm, v2 = V3.Cross(u2, tt);
                float ak = u * 6.28f + t * (1.2f + 1.3f * w) * (w < .5f ? -1f : 1f);
                float rad = .040f + .020f * slot * (0.7f + 0.6f * v);
                p[i].P = q + (u2 * Cos(ak) + v2 * Sin(ak)) * rad;
                if (k == 0) {
                    V3 T; float flap;
                    p[i].R = Fly(q - e2, q, q + e2, 0.004f, out T, out flap);
                    p[i].A = flap;
                } else {
                    p[i].R = Q.Axis(new V3(v - .5f, u - .5f, w - .5f).Norm, t * (1 + 1.6f * u) + w * 6f);
                }
                p[i].S = 0.1f / dens * Math.Max(0.35f, 1.05f - .035f * slot) * (0.85f + 0.3f * w);
                p[i].Glow = 0.3f + 1.1f * Beat(t - 0.07f * slot);
                p[i].Calm = 0.15f;
                tk++;
            } else {
                // ambient stream: panels drift sideways across a far layer that widens
                // with depth, wrapping around at its edges.
                float z = -2.2f - 1.2f * v;
                // Half-width of the view at depth z with the camera at CAM_D, plus a 0.3 margin,
                // so the wrap in x happens off screen.
                float hw = W * (CAM_D - z) / CAM_D + 0.3f;
                float per = 2f * hw;
                // Moves right at 0.03–0.08 per second and wraps from +hw back to -hw.
                float x = Mod(u * per + t * (.03f + .05f * w), per) - hw;
                float y = (2f * w - 1f) * (CAM_D - z) / CAM_D * 0.95f + 0.1f * Sin(t * 0.3 + i);
                p[i].P = new V3(x, y, z);
                p[i].R = Q.Axis(new V3(0, 1, 0), t * .3f + i) * Q.Axis(new V3(0, 0, 1), .3f * Sin(t * .4 + i));
                p[i].S = 0.08f / dens * (0.8f + 0.4f * u);
                p[i].Glow = 0.2f + 0.6f * Beat(t - .3f * v);
                p[i].Calm = 0.6f;
            }
        }
        return count;
    }

    // slow drifting loops around the centre
    private static V3 Orbit(int d, float t, float W) {
        // Orbiter d runs at angular speed 0.42 + 0.08·d and starts d quarter turns apart. Its
        // radius breathes and is capped by the aspect, so narrow windows keep it on screen.
        float s = t + Surge(t + 0.2f * d);
        float ang = -s * (0.42f + 0.08f * d) + d * 1.5708f;
        float ax = (1.3f + .35f * Sin(s * .31 + d * 2)) * Math.Min(1.2f, W / 1.3f);
        return new V3(ax * Cos(ang),
                      .15f + .55f * Sin(2 * ang + d * 1.3) + .15f * Sin(s * .5 + d),
                      .95f * ax * Sin(ang) - .15f);
    }

    // --- scene 2: one hero in the middle, four orbiters around it, and the rest
    // rising on a widening spiral.
    private int SceneDance(bool toB, float t) {
        float W = Aspect;
        // Slot 0 is the central hero, and slots 1..trails hold the orbiters and the spiral.
        int trails = Math.Max(60, (int)Math.Round(120f / dens));
        int count = 1 + trails;
        Ensure(count);
        Pose[] p = toB ? b : a;
        float beat = Beat(t);

        // hero
        p[0].P = new V3(0, -.55f, 0);
        p[0].R = Q.Axis(new V3(0, 1, 0), .3f * Sin(t * .1));
        p[0].S = 0.62f;
        p[0].Glow = 0.3f + beat;
        p[0].Calm = 1f;

        // 4 orbiters
        int[] orb = new int[ORBITERS]; PickHeroes(Kind, 1, count, orb);
        // The orbiters are picked from slot 1 on, so they never take the hero's slot 0; their
        // slots are skipped in the spiral loop.
        for (int o = 0; o < ORBITERS; o++) {
            int i = orb[o];
            p[i].P = Orbit(o, t, W);
            V3 T; float flap;
            p[i].R = Fly(Orbit(o, t - .01f, W), p[i].P, Orbit(o, t + .01f, W), .01f, out T, out flap);
            p[i].S = 0.27f; p[i].Glow = 0.4f + 1.0f * beat; p[i].Calm = 1f; p[i].A = flap;
        }

        for (int n = 0; n < trails; n++) {
            int i = 1 + n;
            bool isOrbiter = false;
            for (int o = 0; o < ORBITERS; o++) if (orb[o] == i) isOrbiter = true;
            if (isOrbiter) continue;
            int k = Kind[i];
            {
                // Each panel climbs a spiral whose radius grows with u, fading in at
                // the bottom and out at the top.
                float u = Mod((float)n / trails + t * .022f, 1f);
                // u spreads the panels evenly up the spiral and advances 0.022 per second, about
                // 45 s per climb. The angle makes 2.5 turns from bottom to top while the whole
                // spiral turns at 0.65 rad/s.
                float sg = u * 2.5f * 6.2831855f + t * .65f + Hash(i, 3) * .4f;
                float rad = (.42f + 1.05f * (float)Math.Pow(u, 1.2))
                            * Math.Min(1.25f, W / 1.3f) * (1f + 0.2f * Beat(t - 0.6f * u));
                // Height runs from -1 at u = 0 to 1.4 at u = 1. tng follows the direction the
                // panel travels around the spiral; Fly normalises it.
                V3 q = new V3(rad * Cos(sg), -1f + 2.4f * u, .8f * rad * Sin(sg) - .2f);
                V3 tng = new V3(-Sin(sg), .15f, .8f * Cos(sg));
                p[i].P = q;
                if (Facing(k)) {
                    V3 T; float flap;
                    p[i].R = Fly(q - tng * 0.01f, q, q + tng * 0.01f, 0.01f, out T, out flap);
                    p[i].A = flap;
                } else {
                    p[i].R = Q.Axis(new V3(0, 1, 0), sg + t * .6f) *
                             Q.Axis(new V3(0, 0, 1), .25f * Sin(t * .9 + i));
                }
                // S is 0 at u = 0 and u = 1, so Renderer skips the panel at the moment u wraps and
                // it never visibly jumps.
                float fade = Smooth(u / 0.08f) * (1f - Smooth((u - 0.9f) / 0.1f));
                p[i].S = 0.1f / dens * fade;
                p[i].Glow = 0.3f + 1.2f * Beat(t - 0.5f * u);
                p[i].Calm = 0.5f;
            }
        }
        return count;
    }

    // rotate a vector by a quaternion
    public static V3 Rot(Q q, V3 v) {
        // Uses the form v + 2w(qv × v) + qv × (2 qv × v), with no normalisation step.
        V3 qv = new V3(q.X, q.Y, q.Z);
        V3 t2 = V3.Cross(qv, v) * 2f;
        return v + t2 * q.W + V3.Cross(qv, t2);
    }
    // the loop, and how far it has curled into the dragon outline
    private static V3 Loop(float th, float morph, float t) {
        // th is an angle in radians. With morph at 0 the point lies on a 1.55-wide wobbling loop,
        // and with morph at 1 on the dragon outline sampled at th / 2π, with a small z ripple.
        float s = Sin(th), c = Cos(th);
        V3 a = new V3(1.55f * c, 0.62f * s * (1 + 0.2f * Sin(2 * th + t * .6)) + 0.10f * Sin(3 * th - t * .8),
                      0.42f * Sin(2 * th) + 0.15f * Cos(3 * th + t * .5));
        V3 d = dragonShape.At(th / 6.2831855f);
        V3 dr = new V3(d.X, d.Y, 0.12f * Sin(3 * th));
        V3 p = V3.Lerp(a, dr, morph);
        // Slow sway that shrinks to 30% as the loop curls, plus a faster x-axis nod that grows
        // with morph.
        Q rot = Q.Axis(new V3(.3f, 1, .1f), .3f * Sin(t * .17) * (1 - .7f * morph))
              * Q.Axis(new V3(1, 0, 0), .2f * Sin(t * .13 + 1) * (1 - .7f * morph))
              * Q.Axis(new V3(1, 0, 0), .35f * Sin(t * 1.6) * morph);
        return Rot(rot, p);
    }
    /// <summary>
    /// Begins at quilt phase 8 and completes by 10.5, after the panels have finished joining the
    /// loop at 5.5. It stays at 1 while they return.
    /// </summary>
    private static float Morph(float c) {
        if (c < 8f) return 0f;
        if (c < 10.5f) return Smooth((c - 8f) / 2.5f);
        return 1f;
    }

    // --- scene 3: the quilt. Once every CYC seconds the panels leave the grid, form a
    // loop that curls into the dragon outline, and fall back into place.

    // how far the loop is formed at quilt time lt
    public float SwoopAmount(float lt) {
        // Shaped like a plateau: 0 until 2.5, rising to 1 by 5.5, held until 13.5, falling to 0 by
        // 16.5, then 0 until CYC.
        float ph = Mod(lt, CYC);
        if (ph < 2.5f) return 0f;
        if (ph < 5.5f) return Smooth((ph - 2.5f) / 3.0f);
        if (ph < 13.5f) return 1f;
        if (ph < 16.5f) return 1f - Smooth((ph - 13.5f) / 3.0f);
        return 0f;
    }
    // a shock ring on every beat: panels flip over as the wave passes, and lift
    private static Q Shock(V3 g, float t, float W, out float lift) {
        // Combines the ring of the current bar with the ring of the previous bar, so a ring still
        // crossing the screen continues after the next beat starts.
        float bi = (float)Math.Floor(t / BAR);
        float lt = t - bi * BAR;
        Q rot = Q.Id; lift = 0f;
        // The origin of each ring is hashed from its bar index, within ±0.8W by ±0.6.
        for (int e = 0; e < 2; e++) {
            int i = (int)bi - e;
            float tt = lt + e * BAR;
            V3 o = new V3((2 * Hash(i, 91) - 1) * 0.8f * W, (2 * Hash(i, 92) - 1) * 0.6f, 0f);
            V3 r = g - o;
            // The front grows at 1.7 units per second with a 0.55 width. A cell 0.85 from the
            // origin starts turning at tt = 0.5 and completes its full turn by about 0.82, with
            // lift peaking midway.
            float a = Smooth((tt * 1.7f - r.Len) / 0.55f);
            V3 ax = r.Len < .001f ? new V3(1, 0, 0) : new V3(-r.Y, r.X, 0f).Norm;
            rot = rot * Q.Axis(ax, a * 6.2831855f);
            lift += .28f * Sin(Math.PI * a);
        }
        return rot;
    }

    private int SceneQuilt(bool toB, float t, float lt) {
        float W = Aspect, H = 1.0f;
        const float PITCH = 0.235f;
        // The grid covers [-W, W] by [-1, 1]. For W = 16/9 and a density of 1, that is 16 columns
        // by 9 rows, 144 slots.
        int cols = (int)Math.Ceiling(2f * W / (PITCH * dens));
        int rows = (int)Math.Ceiling(2f * H / (PITCH * dens));
        int count = cols * rows;
        Ensure(count);
        Pose[] p = toB ? b : a;

        // Ceiling of count / 3, so every group of three slots gets its own place on the loop: 144
        // slots give 48.
        int rim = (count + 3 - 1) / 3;

        // one loop every CYC seconds; phase is in quilt time.
        float ph = Mod(lt, CYC);
        float m = Morph(ph);
        float radial = (float)Math.Sqrt(W * W + H * H);

        Pose[] grid = new Pose[count];
        Pose[] loop = new Pose[count];

        for (int i = 0; i < count; i++) {
            int cx = i % cols, cy = i / cols;
            V3 g = new V3((cx - (cols - 1) * 0.5f) * PITCH * dens,
                          (cy - (rows - 1) * 0.5f) * PITCH * dens, 0f);
            // 0 at the centre and about 1 at the corners; it staggers the join.
            float rr = g.Len / radial;
            int sh = SunCell(g, t);
            bool isSun = sh > 0;
            bool isStar = !isSun && Hash(i, 61) > 0.86f;
            float bt = Beat(t - g.Len * 0.6f);
            float nx = (g.X + W) / (2 * W);
            float wave = Sin(nx * 6.0 - t * 1.0 + g.Y * 1.7);
            float waveCos = Cos(nx * 6.0 - t * 1.0 + g.Y * 1.7);
            float twinkle = isStar ? (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 1.6 + Hash(i, 12) * 40), 4) : 0f;
            int k = Kind[i];
            // shock ring from the beat
            float lift;
            Q ring = Shock(g, t, W, out lift);

            // --- grid pose: the quilt with its sun shapes and twinkling stars.
            grid[i].P = g + new V3(0f, 0.02f * wave, (isSun ? .12f : 0) + .08f * wave + .05f * bt + lift);
            grid[i].R = ring * Q.Axis(new V3(0, 1, 0), -.30f * waveCos + (Facing(k) ? .35f : 0))
                           * Q.Axis(new V3(1, 0, 0), .1f * Sin(t * .5 + i));
            grid[i].S = 0.105f / dens * (isSun ? 1.04f + .08f * bt : 0.92f + .12f * twinkle);
            grid[i].Glow = isSun ? 0.45f + 0.50f * bt : 0.15f + 0.90f * twinkle;
            // Tint packs the shape code as code·2 + 0.85: a sun body is 2.85, a band 4.85, a plain
            // cell 6.85 and a star 8.85.
            grid[i].A = 1f;
            // shape code, kept in Tint and faded out by TintScale as the loop forms
            grid[i].Tint = (isSun ? (sh == 2 ? 2f : 1f) : (isStar ? 4f : 3f)) * 2f + .85f;

            // --- loop pose: panels strung on the loop, two of every three circling it.
            int ring3 = i % 3;
            // Slots i, i+1 and i+2 of a triple share the angle ph3. The whole string travels at
            // 0.3 rad/s.
            float ph3 = (float)((i / 3) / (float)rim * 2 * Math.PI + t * 0.3f);
            V3 q = Loop(ph3, m, t);
            V3 de = Loop(ph3 + 0.01f, m, t) - q;
            V3 dt = de.Norm;
            V3 n1 = V3.Cross(dt, new V3(0, 0, 1)).Norm, n2 = V3.Cross(dt, n1);
            // The first two slots of each triple circle the loop half a turn apart. Their radius
            // shrinks from 0.18 to 0.03 as morph reaches 1, while the third slot stays on the
            // centreline.
            if (ring3 < 2) {
                float am = ph3 * 6 + t * 0.8f + ring3 * 3.14159f;
                q += (n1 * Cos(am) + n2 * Sin(am)) * (0.18f - 0.15f * m);
            }
            loop[i].P = new V3(q.X * 1.05f, q.Y, q.Z - 0.15f);
            if (Facing(k)) {
                // Facing kinds are turned half around when the path heads left, so they always
                // face along it, with their tilt capped at ±0.6 rad.
                float roll = Math.Max(-.6f, Math.Min(.6f, (float)Math.Atan2(dt.Y, Math.Abs(dt.X))));
                loop[i].R = Q.Axis(new V3(0, 0, 1), dt.X < 0 ? -roll : roll) * Q.Axis(new V3(0, 1, 0), dt.X < 0 ? 3.1415927f : 0);
            } else {
                loop[i].R = Q.Axis(new V3(0, 0, 1), -.2f * (float)Math.Atan2(dt.Y, dt.X) * (1 - m)) *
                          Q.Axis(new V3(0, 1, 0), .4f * Sin(ph3 * 2 + t * .4)) *
                          Q.Axis(new V3(1, 0, 0), .15f * Sin(t * .5 + i));
            }
            loop[i].S = (ring3 < 2 ? 0.12f : 0.105f) * (1f - 0.28f * m) / dens;
            loop[i].Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(ph3 * 4 - t * 1.6 + ring3), 4);
            loop[i].A = 1f;
            loop[i].Tint = 0f;

            // --- timeline: grid until 2.5, panels join the loop from the centre out,
            // and return to the grid from 13.5.
            float w;
            // Join and return are staggered. The centre cell moves between 2.5 and 4.1 and a
            // corner (rr ≈ 1) between 3.9 and 5.5, matching SwoopAmount. Returns start from 13.5
            // plus up to 1.3 s of hashed delay.
            if (ph < 2.5f) w = 0f;
            else if (ph < 13.5f) w = Smooth((ph - 2.5f - 1.4f * rr) / 1.6f);
            else w = 1f - Smooth((ph - 13.5f - 1.3f * Hash(i, 13)) / 1.7f);

            // Lifts the panel up to 0.6 toward the camera at mid-flight, so moving panels pass in
            // front of those still in place.
            p[i].P = V3.Lerp(grid[i].P, loop[i].P, w) + new V3(0, 0, 0.6f * (float)Math.Sin(Math.PI * w));
            p[i].R = Q.Slerp(grid[i].R, loop[i].R, w);
            p[i].S = grid[i].S + (loop[i].S - grid[i].S) * w;
            p[i].Glow = grid[i].Glow + (loop[i].Glow - grid[i].Glow) * w;
            p[i].Calm = 0.5f;
            // The code is kept while its 0.85 remainder fades out as the panel joins the loop.
            p[i].Tint = TintScale(grid[i].Tint, 1f - w);
        }
        return count;
    }
    public static float TintScale(float w, float k) {
        // the shape code (whole part of w/2) stays; the remainder fades with k.
        // Codes below 2 give 0.
        float s = (float)Math.Floor(w / 2);
        // For w = 6.85 and k = 0.5, s = 3, giving 6 + 0.85·0.5 = 6.425. Values of w under 2 return
        // 0.
        return s <= 0 ? 0f : s * 2f + (w - s * 2f) * Math.Max(0f, Math.Min(1f, k));
    }

    private int Scene(int id, bool toB, float t, float lt) {
        // reset per-panel path state so scene slots never inherit a previous occupant
        {
            Pose[] buf = toB ? b : a;
            // Only SceneQuilt writes Tint, and the ambient and spiral panels never write A, so
            // without this reset those slots would keep values from an earlier frame or scene.
            for (int i = 0; i < buf.Length; i++) { buf[i].Tint = 0f; buf[i].A = 1f; }
        }
        if (id == 0) return SceneLanes(toB, t);
        if (id == 1) return SceneDance(toB, t);
        return SceneQuilt(toB, t, lt);
    }

    /// <summary>
    /// Returns the number of valid slots. outp is buffer a, which may be longer than that count.
    /// swoop is 0.55 outside the quilt and follows SwoopAmount inside it.
    /// </summary>
    public int Evaluate(double time, out Pose[] outp, out float swoop) {
        int currS;
        float local, blend;
        Timeline(time, out currS, out local, out blend);
        float t = (float)time;
        int nextS = (currS + 1) % 3;
        // quilt time for the current and the incoming scene
        float t0 = currS == 2 ? local + TRANS : 0f;
        // Quilt time continues across the handoff. While the quilt fades in, t1 runs from 0 to
        // TRANS, and once it is the current scene t0 = local + TRANS continues from TRANS.
        float t1 = nextS == 2 ? Math.Max(0f, local - (sceneLen - TRANS)) : 0f;
        int cCurr = Scene(currS, false, t, t0);
        float o0 = currS == 2 ? SwoopAmount(t0) : .55f;
        float o1 = nextS == 2 ? SwoopAmount(t1) : .55f;
        swoop = o0 + (o1 - o0) * blend;
        // Outside a crossfade, b is not evaluated at all.
        if (blend <= 0f) {
            Finish(cCurr, t);
            outp = a;
            return cCurr;
        }
        int cNext = Scene(nextS, true, t, t1);
        int n = Math.Max(cCurr, cNext);
        Ensure(n);
        for (int i = 0; i < n; i++) {
            // A slot that only one scene uses takes its position from the other buffer, and its S
            // is taken as 0 there, so it grows in or shrinks out in place.
            Pose c = i < cCurr ? a[i] : b[i];
            Pose q = i < cNext ? b[i] : a[i];
            float sc = i < cCurr ? c.S : 0f;
            float sp = i < cNext ? q.S : 0f;
            // Each panel has its own start, hashed in 0–0.35 of the blend and lasting 0.65, so a
            // panel with hash 1 moves between blend 0.35 and 1. lift arcs it up, forward and
            // brighter mid-flight.
            float w = Smooth((blend - .35f * Hash(i, 17)) / .65f);
            float lift = Sin(Math.PI * w);
            a[i].P = V3.Lerp(c.P, q.P, w) + new V3(0, .16f * lift * lift, .5f * lift);
            a[i].R = Q.Slerp(c.R, q.R, w);
            a[i].S = sc + (sp - sc) * w;
            a[i].Glow = c.Glow + (q.Glow - c.Glow) * w + 0.6f * lift * lift;
            a[i].Calm = c.Calm + (q.Calm - c.Calm) * w;
            a[i].A = c.A + (q.A - c.A) * w;
            float tc = i < cCurr ? c.Tint : 0f;  // shape codes fade out, then in
            float tp = i < cNext ? q.Tint : 0f;
            // The old shape code fades out over the first half of w and the new one fades in over
            // the second half, so the two never mix.
            a[i].Tint = w < 0.5f ? TintScale(tc, 1f - 2f * w) : TintScale(tp, 2f * w - 1f);
        }
        Finish(n, t);
        outp = a;
        return n;
    }

    // Gentle wobble per panel, with an occasional full turn about the vertical axis.
    private static Q Spin(int i, float t) {
        // Each panel wobbles about three axes with its own frequencies and phases.
        Q r = Q.Axis(new V3(0, 1, 0), .32f * Sin(t * (.4 + .3 * Hash(i, 21)) + i)) *
              Q.Axis(new V3(1, 0, 0), .10f * Sin(t * (.36 + .26 * Hash(i, 22)) + 2 * i)) *
              Q.Axis(new V3(0, 0, 1), .07f * Sin(t * (.31 + .26 * Hash(i, 31)) + 3 * i));
        // Time is cut into cycles of 12–22 s per panel. A hashed 30% of cycles begin with one full
        // turn about y, eased by a half cosine over their first 3–4.5 s.
        float per = 12f + 10f * Hash(i, 26);
        float lt = t / per + Hash(i, 27) * 7;
        int c = (int)Math.Floor(lt);
        float f = lt - c;
        int seed = c * 7919 + i * 31;
        float span = (3f + 1.5f * Hash(seed, 28)) / per;
        if (Hash(seed, 29) < 0.3f && f < span) {
            float bump = 0.5f - 0.5f * Cos(Math.PI * f / span);
            r = r * Q.Axis(new V3(0, 1, 0), bump * 6.2831855f * (Hash(seed, 34) < .5f ? -1 : 1));
        }
        return r;
    }

    // Blend in the wobble (less of it for calm, upright and facing kinds), spin kind 4
    // and flap kind 0.
    private void Finish(int n, float t) {
        // Runs on buffer a after the scenes and the blend. The Slerp toward Id by calm means a
        // calm of 1 removes the wobble and 0.3 leaves 70% of it.
        for (int i = 0; i < n; i++) {
            int k = Kind[i];
            // Every panel keeps at least 0.3 calm, and upright and facing kinds at least 0.75.
            float calm = Math.Max(a[i].Calm, 0.30f);
            if (Upright(k) || Facing(k)) calm = Math.Max(calm, 0.75f);
            if (i == 0 && k == 0) calm = 1f; // hero finishes upright
            a[i].R = a[i].R * Q.Slerp(Spin(i, t), Q.Id, calm);
            float phase = Hash(i, 61) * 6.28f;
            // Kind 4 also turns steadily about y at 0.5 rad/s from a hashed phase.
            if (k == 4) a[i].R = a[i].R * Q.Axis(new V3(0, 1, 0), t * .5f + phase);
            // Only kind 0 keeps an A, oscillating at 3.4 rad/s with an amplitude taken from the
            // scene's flap value; every other kind ends at 0.
            a[i].A = (k == 0 ? a[i].A * Sin(t * 3.4 + phase) : 0f);
        }
    }

    /// <summary>
    /// Size factor per kind, multiplied by S in Renderer.
    /// </summary>
    private static readonly float[] KSIZE = { 1.4f, 0.95f, 0.8f, 0.65f, 0.6f, 0.95f, 0.7f, 0.75f, 0.75f, 0.65f };
    public float KindSize(int k) { return KSIZE[k]; }
    /// <summary>
    /// Kind probabilities used by PickKind; they sum to 1.
    /// </summary>
    private static readonly float[] KWEIGHT = { 0.14f, 0.07f, 0.10f, 0.11f, 0.10f, 0.10f, 0.10f, 0.09f, 0.09f, 0.10f };
}
}
