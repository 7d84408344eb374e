/*
 * Binds the renderer's OpenGL calls at run time: Load fills each delegate field from a lookup
 * function, and afterwards the fields are called like ordinary functions. Buffer uploads a whole
 * managed array to the buffer bound to a target. Gen1 wraps the glGen* calls for the common case
 * of a single name. Every delegate field stays null until Load has run.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace FantasySaver {

// OpenGL by P/Invoke: every entry point the renderer calls is a delegate, loaded by name once a
// context is current (glXGetProcAddress under X11; wglGetProcAddress, or opengl32.dll's own exports
// for GL 1.1, on Windows).
internal static class GL {
    /// <summary>
    /// Standard OpenGL enum values with the GL_ prefix dropped; they are uints because every
    /// delegate below takes a GLenum as a uint.
    /// </summary>
    public const uint TRIANGLES = 0x0004, DEPTH_BUFFER_BIT = 0x0100, DEPTH_TEST = 0x0B71, TEXTURE_2D = 0x0DE1,
        UNSIGNED_INT = 0x1405, FLOAT = 0x1406, DEPTH_COMPONENT = 0x1902, RGBA = 0x1908, RGBA16F = 0x881A,
        TEXTURE_MAG_FILTER = 0x2800, TEXTURE_MIN_FILTER = 0x2801, TEXTURE_WRAP_S = 0x2802, TEXTURE_WRAP_T = 0x2803,
        LINEAR = 0x2601, LINEAR_MIPMAP_LINEAR = 0x2703, CLAMP_TO_EDGE = 0x812F, DEPTH_COMPONENT24 = 0x81A6,
        ARRAY_BUFFER = 0x8892, ELEMENT_ARRAY_BUFFER = 0x8893, STREAM_DRAW = 0x88E0, STATIC_DRAW = 0x88E4,
        FRAGMENT_SHADER = 0x8B30, VERTEX_SHADER = 0x8B31, COMPILE_STATUS = 0x8B81, LINK_STATUS = 0x8B82,
        COLOR_ATTACHMENT0 = 0x8CE0, DEPTH_ATTACHMENT = 0x8D00, FRAMEBUFFER = 0x8D40, RENDERBUFFER = 0x8D41;

    /// <summary>
    /// There is one delegate type per distinct native signature, shared by every entry point with
    /// that signature. Each field's type must match its function's real C signature, because the
    /// marshaller builds the native call from the delegate alone.
    /// </summary>
    public delegate void U1(uint a);
    public delegate void U2(uint a, uint b);
    public delegate void U4(uint a, uint b, uint c, uint d);
    public delegate void Gen(int n, out uint id);
    public delegate void Get(uint id, uint what, out int v);
    public delegate void Log(uint id, int size, out int len, StringBuilder log);
    public delegate void Rect(int x, int y, int w, int h);
    public delegate void Source(uint id, int n, string[] src, int[] len);
    public delegate uint Create(uint type);
    public delegate uint CreateProgram();
    public delegate int Location(uint prog, string name);
    public delegate void Float1(int loc, float x);
    public delegate void Float2(int loc, float x, float y);
    public delegate void Float3(int loc, float x, float y, float z);
    public delegate void Int1(int loc, int x);
    /// <summary>
    /// transpose is a byte because GLboolean is one byte wide.
    /// </summary>
    public delegate void Matrix(int loc, int n, byte transpose, float[] m);
    public delegate void TexImage(uint target, int level, int ifmt, int w, int h, int border, uint fmt, uint type, IntPtr data);
    public delegate void TexParam(uint target, uint name, int v);
    public delegate void FbTex(uint target, uint attach, uint textarget, uint tex, int level);
    public delegate void Storage(uint target, uint fmt, int w, int h);
    /// <summary>
    /// Sizes and offsets are IntPtr because GLsizeiptr and GLintptr are pointer-sized.
    /// </summary>
    public delegate void Data(uint target, IntPtr size, IntPtr data, uint usage);
    public delegate void Attrib(uint index, int size, uint type, byte norm, int stride, IntPtr offset);
    public delegate void Draw(uint mode, int first, int count);
    public delegate void DrawInst(uint mode, int count, uint type, IntPtr indices, int instances);
    public delegate void Read(int x, int y, int w, int h, uint fmt, uint type, float[] px);

    /// <summary>
    /// Each field name must equal its GL function's exact name, because Load looks the function up
    /// by the field's name; renaming a field breaks its lookup.
    /// </summary>
    public static U1 glClear, glEnable, glDisable, glCompileShader, glLinkProgram, glUseProgram, glBindVertexArray,
        glEnableVertexAttribArray, glGenerateMipmap;
    public static U2 glAttachShader, glBindTexture, glBindFramebuffer, glBindRenderbuffer, glBindBuffer, glVertexAttribDivisor;
    public static U4 glFramebufferRenderbuffer;
    public static Gen glGenTextures, glGenFramebuffers, glGenRenderbuffers, glGenVertexArrays, glGenBuffers;
    public static Get glGetShaderiv, glGetProgramiv;
    public static Log glGetShaderInfoLog, glGetProgramInfoLog;
    public static Rect glViewport;
    public static Source glShaderSource;
    public static Create glCreateShader;
    public static CreateProgram glCreateProgram;
    public static Location glGetUniformLocation;
    public static Float1 glUniform1f;
    public static Float2 glUniform2f;
    public static Float3 glUniform3f;
    public static Int1 glUniform1i;
    public static Matrix glUniformMatrix4fv;
    public static TexImage glTexImage2D;
    public static TexParam glTexParameteri;
    public static FbTex glFramebufferTexture2D;
    public static Storage glRenderbufferStorage;
    public static Data glBufferData;
    public static Attrib glVertexAttribPointer;
    public static Draw glDrawArrays;
    public static DrawInst glDrawElementsInstanced;
    public static Read glReadPixels;

    public static void Load(Func<string, IntPtr> proc) {
        // GetFields also returns the public constants, and the type test drops them. Adding an
        // entry point therefore needs nothing more than a new delegate field.
        foreach (FieldInfo f in typeof(GL).GetFields())
            if (typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(null, Marshal.GetDelegateForFunctionPointer(proc(f.Name), f.FieldType));
    }
    // a whole array into the bound buffer
    public static void Buffer(uint target, Array d, uint usage) {
        // Pinning stops the garbage collector from moving the array while GL reads from its
        // address, and finally releases the pin even if the call throws.
        GCHandle h = GCHandle.Alloc(d, GCHandleType.Pinned);
        // ByteLength counts bytes, not elements: a float[10] gives 40.
        try { glBufferData(target, (IntPtr)System.Buffer.ByteLength(d), h.AddrOfPinnedObject(), usage); } finally { h.Free(); }
    }
    public static uint Gen1(Gen g) { uint id; g(1, out id); return id; }
}
}
