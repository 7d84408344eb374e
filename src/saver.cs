/*
 * Main reads the command line and either shows a note on the settings or opens the Saver form. The
 * form's constructor creates a GL context, loads the entry points, builds the Renderer and starts
 * a timer. Each tick makes the context current, renders at the seconds since start and swaps
 * buffers. A key, a click or a mouse move of more than a few pixels closes the form, and Dispose
 * then releases the context.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SD = System.Drawing;

namespace FantasySaver {

internal static class Program {
    // Windows runs a screen saver as /s (show it), /c (its settings) and /p <hwnd> (the preview);
    // they may come as -S, /c:1234 or /p 1234.
    [STAThread]
    private static void Main(string[] args) {
        // With no argument the saver shows itself. Otherwise leading slashes and dashes are
        // stripped and the case is lowered, so -S becomes s and /c:1234 becomes c:1234, which the
        // StartsWith tests below still match.
        string a = args.Length > 0 ? args[0].TrimStart('/', '-').ToLowerInvariant() : "s";
        // A preview request ends the program at once, drawing nothing.
        if (a.StartsWith("p")) return;
        if (a.StartsWith("c")) {
            MessageBox.Show("FantasySaver reads these values from the registry key\nHKEY_CURRENT_USER\\" + Settings.KEY + ":\n\n"
                + "DensityScale (default 1): above 1 fewer, larger objects\nSceneSeconds (default 40): the length of each scene\n"
                + "Hdr (default 0): 1 grades the picture as HDR10", "FantasySaver");
            return;
        }
        Cursor.Hide();
        Application.Run(new Saver(Settings.Load()));
    }
}

// The saver: a borderless window over the whole virtual screen, with an OpenGL context on its own
// handle (GLX under Mono on X11, where Handle is the X window id; WGL on Windows), redrawn continuously.
internal class Saver : Form {
    public readonly Renderer Renderer;
    /// <summary>
    /// Any Unix platform takes the X11 path.
    /// </summary>
    private static readonly bool X11 = Environment.OSVersion.Platform == PlatformID.Unix;
    private readonly Timer timer = new Timer { Interval = 10 };
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private IntPtr dpy, dc, ctx;
    /// <summary>
    /// The cursor position at window creation, used as the reference for the move test below.
    /// </summary>
    private readonly SD.Point start = Cursor.Position;

    public Saver(Settings st) {
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual;
        Bounds = SystemInformation.VirtualScreen; TopMost = true; BackColor = SD.Color.Black;
        // These styles keep WinForms from erasing the background over the GL image.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque, true);
        if (X11) {
            dpy = XOpenDisplay(IntPtr.Zero);
            IntPtr vi = glXChooseVisual(dpy, XDefaultScreen(dpy), new[] { 4, 5, 12, 24, 0 }); // RGBA, double buffer, depth 24
            ctx = glXCreateContext(dpy, vi, IntPtr.Zero, 1);
        } else {
            dc = GetDC(Handle);
            byte[] pfd = new byte[40];        // PIXELFORMATDESCRIPTOR: size, version, flags, RGBA 32 bits, depth 24
            pfd[0] = 40; pfd[2] = 1; pfd[4] = 0x25; pfd[9] = 32; pfd[23] = 24;
            SetPixelFormat(dc, ChoosePixelFormat(dc, pfd), pfd);
            ctx = wglCreateContext(dc);
        }
        // Load needs a current context, so MakeCurrent must come first.
        MakeCurrent();
        GL.Load(Proc);
        Renderer = new Renderer(st, ClientSize.Width, ClientSize.Height);
        // Frame gets the seconds since the stopwatch started, as a float. WinForms timer ticks run
        // on the UI thread, so drawing and closing never overlap.
        timer.Tick += (s, e) => Frame((float)clock.Elapsed.TotalSeconds);
        timer.Start();
    }

    public void MakeCurrent() { if (X11) glXMakeCurrent(dpy, Handle, ctx); else wglMakeCurrent(dc, ctx); }
    public void Frame(float t) {
        MakeCurrent();
        Renderer.Render(t);
        if (X11) glXSwapBuffers(dpy, Handle); else SwapBuffers(dc);
    }
    private static IntPtr Proc(string name) {
        if (X11) return glXGetProcAddress(name);
        IntPtr p = wglGetProcAddress(name);
        // A result from -1 to 3 is treated as no address, and the name is then looked up in
        // opengl32.dll; any other value is used as it is.
        return (long)p >= -1 && (long)p <= 3 ? GetProcAddress(LoadLibrary("opengl32.dll"), name) : p;
    }

    /// <summary>
    /// Setting Bounds in the constructor resizes the form before Renderer is assigned, and ?. skips
    /// those early calls.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); Renderer?.Resize(ClientSize.Width, ClientSize.Height); }
    protected override void OnKeyDown(KeyEventArgs e) { Close(); }
    protected override void OnMouseDown(MouseEventArgs e) { Close(); }
    protected override void OnMouseMove(MouseEventArgs e) {
        SD.Point p = Cursor.Position;
        // Distance is summed per axis: moving 5 pixels right and 4 down gives 9 > 8 and closes the
        // form, while smaller jitter does not.
        if (Math.Abs(p.X - start.X) + Math.Abs(p.Y - start.Y) > 8) Close();
    }
    protected override void Dispose(bool disposing) {
        timer.Dispose();
        // The context is released before it is destroyed, and the display is closed last because
        // both earlier calls use it.
        if (X11) { glXMakeCurrent(dpy, IntPtr.Zero, IntPtr.Zero); glXDestroyContext(dpy, ctx); XCloseDisplay(dpy); }
        else { wglMakeCurrent(IntPtr.Zero, IntPtr.Zero); wglDeleteContext(ctx); }
        base.Dispose(disposing);
    }

    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern int XDefaultScreen(IntPtr dpy);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr dpy);
    [DllImport("libGL.so.1")] private static extern IntPtr glXChooseVisual(IntPtr dpy, int screen, int[] attribs);
    [DllImport("libGL.so.1")] private static extern IntPtr glXCreateContext(IntPtr dpy, IntPtr vis, IntPtr share, int direct);
    [DllImport("libGL.so.1")] private static extern int glXMakeCurrent(IntPtr dpy, IntPtr win, IntPtr ctx);
    [DllImport("libGL.so.1")] private static extern void glXSwapBuffers(IntPtr dpy, IntPtr win);
    [DllImport("libGL.so.1")] private static extern void glXDestroyContext(IntPtr dpy, IntPtr ctx);
    [DllImport("libGL.so.1")] private static extern IntPtr glXGetProcAddress(string name);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("gdi32.dll")] private static extern int ChoosePixelFormat(IntPtr dc, byte[] pfd);
    [DllImport("gdi32.dll")] private static extern bool SetPixelFormat(IntPtr dc, int format, byte[] pfd);
    [DllImport("gdi32.dll")] private static extern bool SwapBuffers(IntPtr dc);
    [DllImport("opengl32.dll")] private static extern IntPtr wglCreateContext(IntPtr dc);
    [DllImport("opengl32.dll")] private static extern bool wglMakeCurrent(IntPtr dc, IntPtr ctx);
    [DllImport("opengl32.dll")] private static extern bool wglDeleteContext(IntPtr ctx);
    [DllImport("opengl32.dll")] private static extern IntPtr wglGetProcAddress(string name);
    [DllImport("kernel32.dll")] private static extern IntPtr GetProcAddress(IntPtr module, string name);
    [DllImport("kernel32.dll")] private static extern IntPtr LoadLibrary(string name);
}
}
