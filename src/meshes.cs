using System;
using System.Collections.Generic;

namespace FantasySaver {

// Builds the ten kinds' meshes in code from a few primitives: a tube along a path (a lathe about y is
// a tube up the y axis, a sphere a short one), a box and a flat polygon. A vertex is position, normal,
// aux (how it moves at flap 1) and the ObjFS material.
internal class Shape {
    private readonly List<float> v = new List<float>();
    private readonly List<uint> ix = new List<uint>();
    private V3 O, Sc = new V3(1, 1, 1);    // where the next parts go: p -> O + R (Sc p)
    private Q R = Q.Id;
    private Func<V3, V3> Aux;
    private float far;

    public Shape At(V3 o, Q r, V3 sc) { O = o; R = r; Sc = sc; return this; }
    public Shape At() { return At(new V3(), Q.Id, new V3(1, 1, 1)); }

    private uint Vert(V3 p, V3 n, float m) {
        p = O + Choreo.Rot(R, new V3(p.X * Sc.X, p.Y * Sc.Y, p.Z * Sc.Z));
        n = Choreo.Rot(R, new V3(n.X / Sc.X, n.Y / Sc.Y, n.Z / Sc.Z).Norm);
        if (m == 0 && n.Y < -.6f) m = 1;   // dragon scales facing down are its belly
        V3 a = Aux == null ? new V3() : Aux(p);
        far = Math.Max(far, p.Len);
        v.AddRange(new[] { p.X, p.Y, p.Z, n.X, n.Y, n.Z, a.X, a.Y, a.Z, m });
        return (uint)(v.Count / 10 - 1);
    }

    // rings of seg vertices round the path, radius rad[i]; a point repeated with its radius makes a hard edge
    public Shape Tube(float m, int seg, V3[] path, float[] rad) {
        uint first = (uint)(v.Count / 10);
        int n = path.Length;
        V3 nn = new V3();
        for (int i = 0; i < n; i++) {
            int a = i > 0 && !Same(path, rad, i, i - 1) ? i - 1 : i, b = i + 1 < n && !Same(path, rad, i, i + 1) ? i + 1 : i;
            V3 t = (path[Math.Min(i + 1, n - 1)] - path[Math.Max(i - 1, 0)]).Norm;
            if (t.Len == 0) t = (path[n - 1] - path[0]).Norm;
            nn = i == 0 ? V3.Cross(t, Math.Abs(t.Y) > .9f ? new V3(1, 0, 0) : new V3(0, 1, 0)).Norm : (nn - t * V3.Dot(t, nn)).Norm;
            V3 bb = V3.Cross(nn, t);
            float ds = (path[b] - path[a]).Len, dr = rad[b] - rad[a];
            for (int j = 0; j < seg; j++) {
                double an = j * 2 * Math.PI / seg;
                V3 d = nn * (float)Math.Cos(an) + bb * (float)Math.Sin(an);
                Vert(path[i] + d * rad[i], d * ds - t * dr, m);
            }
        }
        for (int i = 0; i + 1 < n; i++) for (int j = 0; j < seg; j++) {
            uint a = first + (uint)(i * seg + j), b = first + (uint)(i * seg + (j + 1) % seg), s = (uint)seg;
            ix.AddRange(new[] { a, b + s, b, a, a + s, b + s });
        }
        return this;
    }
    private static bool Same(V3[] p, float[] r, int i, int j) { return (p[i] - p[j]).Len < 1e-6f && r[i] == r[j]; }

    // a lathe about y through (x, z): r, y pairs from the bottom up
    public Shape Lathe(float m, int seg, float x, float z, params float[] ry) {
        V3[] p = new V3[ry.Length / 2]; float[] r = new float[p.Length];
        for (int i = 0; i < p.Length; i++) { r[i] = ry[2 * i]; p[i] = new V3(x, ry[2 * i + 1], z); }
        return Tube(m, seg, p, r);
    }
    public Shape Cyl(float m, float r, float x, float y0, float y1, float z) { return Lathe(m, 16, x, z, 0, y0, r, y0, r, y0, r, y1, r, y1, 0, y1); }
    public Shape Cone(float m, float r, float x, float y0, float y1, float z) { return Lathe(m, 16, x, z, 0, y0, r, y0, r, y0, 0, y1); }
    public Shape Sphere(float m, float r, float x, float y, float z) {
        float[] ry = new float[18];
        for (int i = 0; i < 9; i++) { ry[2 * i] = r * (float)Math.Sin(i * Math.PI / 8); ry[2 * i + 1] = y - r * (float)Math.Cos(i * Math.PI / 8); }
        return Lathe(m, 12, x, z, ry);
    }

    public Shape Box(float m, float x, float y, float z, float hx, float hy, float hz) {
        V3 c = new V3(x, y, z), h = new V3(hx, hy, hz);
        for (int f = 0; f < 6; f++) {
            V3 n = Unit(f % 3, f < 3 ? 1 : -1), u = Unit((f + (f < 3 ? 1 : 2)) % 3, 1), w = V3.Cross(n, u);
            V3 o = c + Mul(n, h);
            uint a = Vert(o - Mul(u, h) - Mul(w, h), n, m);
            Vert(o + Mul(u, h) - Mul(w, h), n, m); Vert(o + Mul(u, h) + Mul(w, h), n, m); Vert(o - Mul(u, h) + Mul(w, h), n, m);
            ix.AddRange(new[] { a, a + 1, a + 2, a, a + 2, a + 3 });
        }
        return this;
    }
    private static V3 Unit(int k, float s) { return new V3(k == 0 ? s : 0, k == 1 ? s : 0, k == 2 ? s : 0); }
    private static V3 Mul(V3 a, V3 b) { return new V3(a.X * b.X, a.Y * b.Y, a.Z * b.Z); }

    // a flat polygon, as a fan about its centre
    public Shape Poly(float m, params V3[] p) {
        V3 c = new V3();
        foreach (V3 q in p) c += q * (1f / p.Length);
        V3 n = V3.Cross(p[1] - p[0], p[2] - p[0]).Norm;
        uint first = Vert(c, n, m);
        foreach (V3 q in p) Vert(q, n, m);
        for (uint i = 0; i < p.Length; i++) ix.AddRange(new[] { first, first + 1 + i, first + 1 + (i + 1) % (uint)p.Length });
        return this;
    }

    // the mesh in GL: vertex attributes 0..3 from it, 4..8 per instance from the buffer inst
    public Mesh Build(uint inst) {
        Mesh m = new Mesh { Vao = GL.Gen1(GL.glGenVertexArrays), Vbo = GL.Gen1(GL.glGenBuffers), Ibo = GL.Gen1(GL.glGenBuffers), Verts = ix.Count, Norm = 1f / far };
        GL.glBindVertexArray(m.Vao);
        GL.glBindBuffer(GL.ARRAY_BUFFER, m.Vbo); GL.Buffer(GL.ARRAY_BUFFER, v.ToArray(), GL.STATIC_DRAW);
        GL.glBindBuffer(GL.ELEMENT_ARRAY_BUFFER, m.Ibo); GL.Buffer(GL.ELEMENT_ARRAY_BUFFER, ix.ToArray(), GL.STATIC_DRAW);
        for (uint a = 0; a < 9; a++) {
            if (a == 4) GL.glBindBuffer(GL.ARRAY_BUFFER, inst);
            GL.glEnableVertexAttribArray(a);
            if (a < 4) GL.glVertexAttribPointer(a, a == 3 ? 1 : 3, GL.FLOAT, 0, 40, (IntPtr)(12 * a));
            else { GL.glVertexAttribPointer(a, 4, GL.FLOAT, 0, 80, (IntPtr)(16 * (a - 4))); GL.glVertexAttribDivisor(a, 1); }
        }
        GL.glBindVertexArray(0);
        return m;
    }

    private static V3 P(float x, float y, float z) { return new V3(x, y, z); }
    private static V3[] Xy(params float[] xy) {
        V3[] p = new V3[xy.Length / 2];
        for (int i = 0; i < p.Length; i++) p[i] = new V3(xy[2 * i], xy[2 * i + 1], 0f);
        return p;
    }

    public static Shape Kind(int k) {
        Shape s = new Shape();
        switch (k) {
        case 0: { // dragon: long along x, head at +x, eyes at x = 1.08; wings spread in z and flap
            s.Tube(0, 14, Xy(-1.62f, .1f, -1.35f, .02f, -1f, -.02f, -.6f, 0, -.3f, .02f, 0, .04f, .3f, .04f, .55f, .08f, .75f, .18f,
                             .9f, .22f, 1f, .22f, 1.12f, .2f, 1.24f, .16f, 1.32f, .14f),
                   new[] { 0, .03f, .06f, .12f, .19f, .22f, .2f, .12f, .08f, .09f, .12f, .1f, .06f, 0 });
            for (int z = -1; z <= 1; z += 2) {
                s.Tube(2, 6, new[] { P(1.02f, .28f, .05f * z), P(.92f, .38f, .09f * z), P(.8f, .42f, .11f * z) }, new[] { .035f, .02f, 0 });
                s.Sphere(3, .035f, 1.08f, .24f, .075f * z);
                for (int x = 0; x < 2; x++) {
                    float lx = x == 0 ? -.3f : .3f;
                    s.Tube(0, 8, new[] { P(lx, 0, .1f * z), P(lx + .05f, -.22f, .17f * z), P(lx + .1f, -.3f, .19f * z) }, new[] { .07f, .045f, .035f });
                    s.Tube(2, 5, new[] { P(lx + .1f, -.3f, .19f * z), P(lx + .2f, -.32f, .19f * z) }, new[] { .03f, 0 });
                }
                s.Aux = p => new V3(0, .9f * Math.Max(0, Math.Abs(p.Z) - .15f), 0);
                s.Tube(0, 6, new[] { P(.35f, .22f, .15f * z), P(.3f, .27f, .7f * z), P(0, .27f, 1.35f * z) }, new[] { .045f, .03f, 0 });
                s.Poly(4, P(.35f, .2f, .15f * z), P(.3f, .25f, .7f * z), P(0, .25f, 1.35f * z), P(-.2f, .22f, 1.05f * z), P(-.3f, .21f, .8f * z),
                          P(-.45f, .2f, .8f * z), P(-.55f, .2f, .5f * z), P(-.68f, .2f, .42f * z), P(-.55f, .2f, .15f * z));
                s.Aux = null;
            }
            float[] spine = { -.9f, .04f, -.6f, .11f, -.3f, .2f, 0, .25f, .3f, .23f };
            for (int i = 0; i < spine.Length; i += 2)
                s.Tube(2, 5, new[] { P(spine[i], spine[i + 1] - .02f, 0), P(spine[i] - .06f, spine[i + 1] + .1f, 0) }, new[] { .035f, 0 });
            break; }
        case 1: // castle: keep, four towers, a tall centre tower with its pennant; door and windows on +z
            s.Box(5, 0, -.2f, 0, .38f, .4f, .28f).Box(10, 0, -.45f, .29f, .09f, .15f, .02f)
             .Box(9, -.2f, -.05f, .29f, .04f, .07f, .015f).Box(9, .2f, -.05f, .29f, .04f, .07f, .015f);
            for (int i = 0; i < 4; i++) {
                float x = i % 2 == 0 ? -.42f : .42f, z = i < 2 ? -.3f : .3f;
                s.Cyl(5, .14f, x, -.6f, .35f, z).Cone(6, .19f, x, .35f, .72f, z).Sphere(7, .03f, x, .74f, z);
                if (z > 0) s.Box(9, x, .1f, z + .14f, .03f, .06f, .015f);
            }
            s.Cyl(5, .16f, 0, .2f, .62f, 0).Cone(6, .21f, 0, .62f, 1f, 0).Box(9, 0, .42f, .16f, .035f, .07f, .015f)
             .Cyl(7, .012f, 0, 1f, 1.2f, 0).Poly(8, P(0, 1.19f, 0), P(0, 1.09f, 0), P(.24f, 1.14f, 0));
            break;
        case 2: // wizard's hat: a brim, a velvet cone with a bent tip, a gold band
            s.Lathe(11, 24, 0, 0, 0, -.03f, .85f, -.03f, .9f, 0, .85f, .03f, 0, .03f)
             .Tube(11, 16, new[] { P(0, 0, 0), P(0, .35f, 0), P(0, .65f, 0), P(.05f, .85f, 0), P(.2f, .98f, 0), P(.38f, .95f, 0) },
                   new[] { .45f, .33f, .22f, .13f, .07f, 0 })
             .Lathe(7, 24, 0, 0, .455f, .02f, .415f, .13f);
            break;
        case 3: // potion: a glass bottle, the liquid in it, a cork and bubbles
            s.Lathe(12, 16, 0, 0, 0, -.5f, .3f, -.5f, .38f, -.4f, .4f, -.2f, .35f, 0, .15f, .12f, .11f, .2f, .11f, .45f, .13f, .48f, .1f, .48f)
             .Lathe(13, 16, 0, 0, 0, -.47f, .34f, -.45f, .36f, -.2f, .33f, -.06f, .33f, -.06f, 0, -.06f)
             .Cyl(14, .1f, 0, .4f, .58f, 0)
             .Sphere(15, .035f, .1f, -.15f, .1f).Sphere(15, .03f, -.15f, -.28f, .1f).Sphere(15, .025f, 0, -.12f, -.18f).Sphere(15, .03f, .08f, -.35f, .22f);
            break;
        case 4: // crystal orb on a gold stand
            s.Sphere(16, .4f, 0, .42f, 0).Lathe(7, 16, 0, 0, 0, -.4f, .32f, -.4f, .32f, -.34f, .1f, -.25f, .07f, -.05f, .22f, .06f, .25f, .12f, .2f, .12f, 0, .06f);
            break;
        case 5: // sword along x, point at +x: blade with runes, gold guard and pommel, a gem, leather grip
            s.At(new V3(), Q.Id, new V3(1, 1, .22f)).Tube(17, 4, Xy(.1f, 0, .95f, 0, 1.2f, 0), new[] { .1f, .09f, 0 }).At()
             .Box(18, .5f, 0, .02f, .36f, .012f, .006f).Box(18, .5f, 0, -.02f, .36f, .012f, .006f)
             .Box(7, .08f, 0, 0, .03f, .24f, .045f).Tube(19, 10, Xy(.05f, 0, -.3f, 0), new[] { .035f, .035f })
             .Sphere(7, .06f, -.34f, 0, 0).Sphere(20, .035f, -.39f, 0, 0);
            break;
        case 6: { // shield facing +z: painted face, gold rim and boss, a gem on the boss
            V3[] o = { P(-.5f, .55f, 0), P(-.5f, .1f, 0), P(-.35f, -.3f, 0), P(0, -.62f, 0), P(.35f, -.3f, 0), P(.5f, .1f, 0), P(.5f, .55f, 0) };
            s.Poly(21, o).Tube(7, 6, new[] { o[0], o[1], o[2], o[3], o[4], o[5], o[6], o[0] }, new[] { .035f, .035f, .035f, .035f, .035f, .035f, .035f, .035f })
             .At(new V3(), Q.Id, new V3(1, 1, .5f)).Sphere(7, .14f, 0, .05f, 0).At().Sphere(20, .05f, 0, .05f, .07f);
            break; }
        case 7: // treasure chest: wooden box and rounded lid, gold bands and lock, gems
            s.Box(22, 0, -.15f, 0, .45f, .25f, .3f).Box(7, -.28f, -.15f, 0, .04f, .26f, .31f).Box(7, .28f, -.15f, 0, .04f, .26f, .31f)
             .Box(7, 0, .03f, .31f, .06f, .08f, .02f).Sphere(20, .03f, 0, .03f, .33f).Sphere(20, .04f, -.14f, .27f, .07f).Sphere(20, .04f, .14f, .27f, .07f)
             .At(new V3(0, .1f, 0), Q.Axis(new V3(0, 0, 1), -1.5707964f), new V3(.6f, 1, 1))
             .Cyl(22, .3f, 0, -.45f, .45f, 0).Cyl(7, .31f, 0, -.32f, -.24f, 0).Cyl(7, .31f, 0, .24f, .32f, 0).At();
            break;
        case 8: // spell book, open in the xy plane facing +z: leather cover and parchment pages on each side of the spine
            for (int x = -1; x <= 1; x += 2)
                s.At(new V3(), Q.Axis(new V3(0, 1, 0), -.12f * x), new V3(1, 1, 1)).Box(23, .185f * x, 0, 0, .185f, .27f, .012f).Box(24, .19f * x, 0, .03f, .16f, .25f, .02f);
            s.At().Cyl(23, .03f, 0, -.27f, .27f, 0);
            break;
        default: // dragon egg: metallic scale plates over molten light
            float[] egg = new float[26];
            for (int i = 0; i < 13; i++) { double th = i * Math.PI / 12; egg[2 * i] = .4f * (float)(Math.Sin(th) * (1.05 - .15 * th / Math.PI)); egg[2 * i + 1] = -.55f * (float)Math.Cos(th); }
            s.Lathe(25, 16, 0, 0, egg);
            for (int i = 1; i < 12; i++) {
                int n = (int)(16 * egg[2 * i] / .4f) + 2;
                for (int j = 0; j < n; j++) {
                    double ph = (j + .5 * (i % 2)) * 2 * Math.PI / n;
                    V3 p = P(egg[2 * i] * (float)Math.Cos(ph), egg[2 * i + 1], egg[2 * i] * (float)Math.Sin(ph)), d = P(p.X, p.Y * .6f, p.Z).Norm;
                    V3 ax = V3.Cross(new V3(0, 1, 0), d);
                    s.At(p, ax.Len < 1e-4f ? Q.Id : Q.Axis(ax, (float)Math.Acos(d.Y)), new V3(1, .3f, 1)).Sphere(26, .11f, 0, 0, 0);
                }
            }
            s.At().Sphere(26, .09f, 0, .55f, 0).Sphere(26, .09f, 0, -.55f, 0);
            break;
        }
        return s;
    }
}
}
