/*
 * Renders each frame in two passes: the background and the instanced panels into an offscreen
 * RGBA16F target with depth, then a post pass reading that texture and its mip levels into the
 * window. The constructor links three shader programs, builds one mesh per kind around a shared
 * instance buffer, and calls Resize, which allocates the target and sets Choreo's aspect. Each
 * frame, Objects asks Choreo for the poses, packs them per kind into the instance buffer, and
 * issues one instanced draw per kind.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Text;
using System.Windows.Forms;
using SD = System.Drawing;
using WF = System.Windows.Forms;

namespace FantasySaver {
/// <summary>
/// Verts is passed as the index count to glDrawElementsInstanced, and Norm is uploaded as the
/// "norm" uniform before that kind is drawn.
/// </summary>
internal class Mesh {
    public uint Vao, Vbo, Ibo;
    public int Verts;
    public float Norm;
}

// Draws a frame: the sky (BgFS) and the objects into an HDR target, then PostFS adds bloom from its
// mip levels and grades it into the window.
internal class Renderer {
    private const float BLOOM = .35f;
    public readonly Choreo Choreo;
    private readonly Settings st;
    /// <summary>
    /// obj, bg and post are program handles, vao is the VAO bound for the background and post
    /// draws, tex and depth are the target's attachments, and inst is the per-instance data buffer.
    /// </summary>
    private readonly uint obj, bg, post, vao, tex, depth, inst;
    private readonly Mesh[] meshes = new Mesh[Choreo.KINDS];
    private readonly List<float> data = new List<float>();
    internal readonly uint Fbo;
    private uint cur;
    private int w, h;

    public Renderer(Settings st, int w, int h) {
        this.st = st;
        obj = Program(Shaders.ObjVS, Shaders.ObjFS); bg = Program(Shaders.BgVS, Shaders.BgFS); post = Program(Shaders.BgVS, Shaders.PostFS);
        vao = GL.Gen1(GL.glGenVertexArrays); Fbo = GL.Gen1(GL.glGenFramebuffers);
        tex = GL.Gen1(GL.glGenTextures); depth = GL.Gen1(GL.glGenRenderbuffers);
        inst = GL.Gen1(GL.glGenBuffers);
        for (int k = 0; k < Choreo.KINDS; k++) meshes[k] = Shape.Kind(k).Build(inst);
        // Created with aspect 1; Resize on the next line sets the real value.
        Choreo = new Choreo(1f, st);
        Resize(w, h);
    }

    // the HDR target: RGBA16F with mipmaps and a 24-bit depth buffer, window-sized
    public void Resize(int w, int h) {
        // Sizes are clamped to at least 1, so a minimised window still gets a valid target and a
        // finite aspect.
        this.w = Math.Max(1, w); this.h = Math.Max(1, h);
        Choreo.Aspect = (float)this.w / this.h;
        GL.glBindTexture(GL.TEXTURE_2D, tex);
        GL.glTexImage2D(GL.TEXTURE_2D, 0, (int)GL.RGBA16F, this.w, this.h, 0, GL.RGBA, GL.FLOAT, IntPtr.Zero);
        GL.glTexParameteri(GL.TEXTURE_2D, GL.TEXTURE_MIN_FILTER, (int)GL.LINEAR_MIPMAP_LINEAR);
        GL.glTexParameteri(GL.TEXTURE_2D, GL.TEXTURE_MAG_FILTER, (int)GL.LINEAR);
        GL.glTexParameteri(GL.TEXTURE_2D, GL.TEXTURE_WRAP_S, (int)GL.CLAMP_TO_EDGE);
        GL.glTexParameteri(GL.TEXTURE_2D, GL.TEXTURE_WRAP_T, (int)GL.CLAMP_TO_EDGE);
        // Allocates the mip chain up front, so the texture is complete for its mipmap filter
        // before any frame regenerates it.
        GL.glGenerateMipmap(GL.TEXTURE_2D);
        GL.glBindRenderbuffer(GL.RENDERBUFFER, depth);
        GL.glRenderbufferStorage(GL.RENDERBUFFER, GL.DEPTH_COMPONENT24, this.w, this.h);
        GL.glBindFramebuffer(GL.FRAMEBUFFER, Fbo);
        GL.glFramebufferTexture2D(GL.FRAMEBUFFER, GL.COLOR_ATTACHMENT0, GL.TEXTURE_2D, tex, 0);
        GL.glFramebufferRenderbuffer(GL.FRAMEBUFFER, GL.DEPTH_ATTACHMENT, GL.RENDERBUFFER, depth);
    }

    public void Render(float t) {
        float[] pal = Choreo.Palette(t);
        GL.glBindFramebuffer(GL.FRAMEBUFFER, Fbo);
        GL.glViewport(0, 0, w, h);
        GL.glBindVertexArray(vao);
        // The background goes first into the offscreen target with the palette; Objects then
        // clears only depth, so the panels are drawn over the sky.
        Use(bg); F2("res", w, h); F2("off", 0, 0); F1("T", t); Palette(pal);
        GL.glDrawArrays(GL.TRIANGLES, 0, 3);
        Objects(t, pal);

        GL.glBindFramebuffer(GL.FRAMEBUFFER, 0);
        GL.glBindTexture(GL.TEXTURE_2D, tex);
        // Mips are rebuilt after the objects are drawn, so the post pass works from this frame's
        // image.
        GL.glGenerateMipmap(GL.TEXTURE_2D);
        // sdr is 1 when Settings.Hdr is off.
        Use(post); F2("outRes", w, h); I1("flipY", 0); I1("sdr", st.Hdr ? 0 : 1);
        F1("peak", 1000f); F1("sat", 1f); F1("bloomAmt", BLOOM);
        GL.glDrawArrays(GL.TRIANGLES, 0, 3);
    }

    // pose i drawn with the mesh of its kind, instanced, one draw per kind; the camera swings with swoop
    private void Objects(float t, float[] pal) {
        Pose[] p; float swoop;
        int n = Choreo.Evaluate(t, out p, out swoop);
        // The camera yaw swings by up to 0.4·swoop rad on a slow sine, and the eye rises by
        // 0.5·swoop.
        float a = .4f * swoop * (float)Math.Sin(.05 * t);
        GL.glClear(GL.DEPTH_BUFFER_BIT);
        GL.glEnable(GL.DEPTH_TEST);
        Use(obj);
        Mat("view", LookAt(new V3(Choreo.CAM_D * (float)Math.Sin(a), .5f * swoop, Choreo.CAM_D * (float)Math.Cos(a))));
        float d = Choreo.CAM_D, f = 30f, nr = .1f;   // vertical field 2 atan(1 / CAM_D): 1 / tan(half of it) = CAM_D
        // Perspective matrix in column-major order with near 0.1 and far 30. Horizontal scale is d
        // / Aspect, so the visible half-width equals the aspect at unit depth.
        Mat("proj", new[] { d / Choreo.Aspect, 0, 0, 0, 0, d, 0, 0, 0, 0, (f + nr) / (nr - f), -1, 0, 0, 2 * f * nr / (nr - f), 0 });
        F1("T", t); F1("kick", Choreo.Beat(t)); F1("camD", Choreo.CAM_D); Palette(pal);
        for (int k = 0; k < Choreo.KINDS; k++) {
            data.Clear();
            for (int i = 0; i < n; i++) {
                // Slots with S at or below 0 are left out, which is how panels faded to zero size
                // disappear.
                if (Choreo.Kind[i] != k || p[i].S <= 0) continue;
                float s = p[i].S * Choreo.KindSize(k);
                V3 x = Choreo.Rot(p[i].R, new V3(s, 0, 0)), y = Choreo.Rot(p[i].R, new V3(0, s, 0)), z = Choreo.Rot(p[i].R, new V3(0, 0, s));
                // 20 floats per instance: three basis columns pre-scaled by size, the position
                // with w = 1, then a per-index value in [0, 1), Glow, A and Tint. The draw call
                // divides by 20 to match.
                data.AddRange(new[] { x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, p[i].P.X, p[i].P.Y, p[i].P.Z, 1,
                                      i * .618034f % 1f, p[i].Glow, p[i].A, p[i].Tint });
            }
            if (data.Count == 0) continue;
            GL.glBindBuffer(GL.ARRAY_BUFFER, inst);
            // The buffer is re-uploaded for each kind, before switching to that kind's VAO; the
            // mesh was built with inst, so it reads from this buffer.
            GL.Buffer(GL.ARRAY_BUFFER, data.ToArray(), GL.STREAM_DRAW);
            GL.glBindVertexArray(meshes[k].Vao);
            F1("norm", meshes[k].Norm); I1("kind", k);
            GL.glDrawElementsInstanced(GL.TRIANGLES, meshes[k].Verts, GL.UNSIGNED_INT, IntPtr.Zero, data.Count / 20);
        }
        GL.glDisable(GL.DEPTH_TEST);
        GL.glBindVertexArray(vao);
    }
    // looking at the origin from eye, y up
    private static float[] LookAt(V3 eye) {
        // Column-major view matrix looking at the origin. The eye always has x or z nonzero (|x|
        // or |z| ≥ CAM_D/√2), so the cross product with y is never zero.
        V3 f = (new V3() - eye).Norm, s = V3.Cross(f, new V3(0, 1, 0)).Norm, u = V3.Cross(s, f);
        return new[] { s.X, u.X, -f.X, 0, s.Y, u.Y, -f.Y, 0, s.Z, u.Z, -f.Z, 0, -V3.Dot(s, eye), -V3.Dot(u, eye), V3.Dot(f, eye), 1 };
    }

    /// <summary>
    /// Loc looks up names on the program last set by Use, so Use must come before any uniform
    /// setter.
    /// </summary>
    private void Use(uint p) { GL.glUseProgram(cur = p); }
    private int Loc(string n) { return GL.glGetUniformLocation(cur, n); }
    private void F1(string n, float x) { GL.glUniform1f(Loc(n), x); }
    private void F2(string n, float x, float y) { GL.glUniform2f(Loc(n), x, y); }
    private void Mat(string n, float[] m) { GL.glUniformMatrix4fv(Loc(n), 1, 0, m); }
    private void I1(string n, int x) { GL.glUniform1i(Loc(n), x); }
    private void Palette(float[] p) { for (int k = 0; k < 3; k++) GL.glUniform3f(Loc("c" + k), p[3 * k], p[3 * k + 1], p[3 * k + 2]); }

    // a compile or link error is thrown with the shader's log
    private static uint Program(string vs, string fs) {
        uint p = GL.glCreateProgram();
        GL.glAttachShader(p, Shader(GL.VERTEX_SHADER, vs)); GL.glAttachShader(p, Shader(GL.FRAGMENT_SHADER, fs));
        GL.glLinkProgram(p);
        Check(GL.glGetProgramiv, GL.glGetProgramInfoLog, p, GL.LINK_STATUS);
        return p;
    }
    private static uint Shader(uint type, string src) {
        uint s = GL.glCreateShader(type);
        GL.glShaderSource(s, 1, new[] { src }, null);
        GL.glCompileShader(s);
        Check(GL.glGetShaderiv, GL.glGetShaderInfoLog, s, GL.COMPILE_STATUS);
        return s;
    }
    /// <summary>
    /// On failure it reads up to 8192 characters of the log and throws, which stops construction
    /// before any program handle is returned.
    /// </summary>
    private static void Check(GL.Get get, GL.Log log, uint id, uint status) {
        int ok, n; get(id, status, out ok);
        if (ok != 0) return;
        StringBuilder sb = new StringBuilder(8192); log(id, sb.Capacity, out n, sb);
        throw new Exception("shader: " + sb);
    }
}
}
