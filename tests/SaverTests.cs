using System;
using System.Linq;
using Xunit;

namespace FantasySaver.Tests {

// Opens the saver window as Main does (under Xvfb), renders frames and reads them back.
public class SaverTests {
    internal static float[] Shoot(Saver s, float t) {
        s.MakeCurrent();
        s.Renderer.Render(t);
        float[] px = new float[s.ClientSize.Width * s.ClientSize.Height * 4];
        GL.glReadPixels(0, 0, s.ClientSize.Width, s.ClientSize.Height, GL.RGBA, GL.FLOAT, px);
        return px;
    }
    internal static Saver Open(Settings st) { Saver s = new Saver(st); s.Show(); return s; }
    private static float Diff(float[] a, float[] b) { return a.Zip(b, (x, y) => Math.Abs(x - y)).Average(); }

    [Fact]
    public void SkyIsDrawnMovesAndIsGradedForHdr() {
        float[] a, b, hdr;
        using (Saver s = Open(new Settings())) { a = Shoot(s, 5f); b = Shoot(s, 9f); }
        using (Saver s = Open(new Settings { Hdr = true })) hdr = Shoot(s, 5f);
        float[] lum = Enumerable.Range(0, a.Length / 4).Select(i => a[4 * i] + a[4 * i + 1] + a[4 * i + 2]).ToArray();
        Assert.InRange(lum.Average(), .3f, 2.5f);
        Assert.True(lum.Max() > 2.5f && lum.Min() < .6f, "the sky has one colour");
        Assert.InRange(Diff(a, b), .002f, .2f);
        Assert.True(Diff(a, hdr) > .03f, "Hdr does not change the grade");
    }
}
}
