using System;
using System.Drawing.Imaging;
using System.Text;
using System.Windows.Forms;
using SD = System.Drawing;
using WF = System.Windows.Forms;

namespace FantasySaver {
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
    private readonly uint obj, bg, post, vao, tex, depth;
    internal readonly uint Fbo;
    private uint cur;
    private int w, h;

    public Renderer(Settings st, int w, int h) {
        this.st = st;
        obj = Program(Shaders.ObjVS, Shaders.ObjFS); bg = Program(Shaders.BgVS, Shaders.BgFS); post = Program(Shaders.BgVS, Shaders.PostFS);
        vao = GL.Gen1(GL.glGenVertexArrays); Fbo = GL.Gen1(GL.glGenFramebuffers);
        tex = GL.Gen1(GL.glGenTextures); depth = GL.Gen1(GL.glGenRenderbuffers);
        Choreo = new Choreo(1f, st);
        Resize(w, h);
    }

    // the HDR target: RGBA16F with mipmaps and a 24-bit depth buffer, window-sized
    public void Resize(int w, int h) {
        this.w = Math.Max(1, w); this.h = Math.Max(1, h);
        Choreo.Aspect = (float)this.w / this.h;
        GL.glBindTexture(GL.TEXTURE_2D, tex);
        GL.glTexImage2D(GL.TEXTURE_2D, 0, (int)GL.RGBA16F, this.w, this.h, 0, GL.RGBA, GL.FLOAT, IntPtr.Zero);
        GL.glTexParameteri(GL.TEXTURE_2D, GL.TEXTURE_MIN_FILTER, (int)GL.LINEAR_MIPMAP_LINEAR);
        GL.glTexParameteri(GL.TEXTURE_2D, GL.TEXTURE_MAG_FILTER, (int)GL.LINEAR);
        GL.glTexParameteri(GL.TEXTURE_2D, GL.TEXTURE_WRAP_S, (int)GL.CLAMP_TO_EDGE);
        GL.glTexParameteri(GL.TEXTURE_2D, GL.TEXTURE_WRAP_T, (int)GL.CLAMP_TO_EDGE);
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
        GL.glDisable(GL.DEPTH_TEST);
        Use(bg); F2("res", w, h); F2("off", 0, 0); F1("T", t); Palette(pal);
        GL.glDrawArrays(GL.TRIANGLES, 0, 3);

        GL.glBindFramebuffer(GL.FRAMEBUFFER, 0);
        GL.glBindTexture(GL.TEXTURE_2D, tex);
        GL.glGenerateMipmap(GL.TEXTURE_2D);
        Use(post); F2("outRes", w, h); I1("flipY", 0); I1("sdr", st.Hdr ? 0 : 1);
        F1("peak", 1000f); F1("sat", 1f); F1("bloomAmt", BLOOM);
        GL.glDrawArrays(GL.TRIANGLES, 0, 3);
    }

    private void Use(uint p) { GL.glUseProgram(cur = p); }
    private int Loc(string n) { return GL.glGetUniformLocation(cur, n); }
    private void F1(string n, float x) { GL.glUniform1f(Loc(n), x); }
    private void F2(string n, float x, float y) { GL.glUniform2f(Loc(n), x, y); }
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
    private static void Check(GL.Get get, GL.Log log, uint id, uint status) {
        int ok, n; get(id, status, out ok);
        if (ok != 0) return;
        StringBuilder sb = new StringBuilder(8192); log(id, sb.Capacity, out n, sb);
        throw new Exception("shader: " + sb);
    }
}
}
