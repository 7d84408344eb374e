/*
 * Renders chosen times in real Saver windows and reads back colour and depth. The checks cover a
 * sky that varies, moves and changes under Hdr, and objects that cover part of the screen, move
 * between frames and fall on the quilt's grid.
 */
using System;
using System.Linq;
using Xunit;

namespace FantasySaver.Tests {

// Opens the saver window as Main does (under Xvfb), renders frames and reads them back.
public class SaverTests {
    /// <summary>
    /// The window's GL context is made current before rendering so that glReadPixels reads this
    /// window; four floats come back per pixel.
    /// </summary>
    internal static float[] Shoot(Saver s, float t) {
        s.MakeCurrent();
        s.Renderer.Render(t);
        float[] px = new float[s.ClientSize.Width * s.ClientSize.Height * 4];
        GL.glReadPixels(0, 0, s.ClientSize.Width, s.ClientSize.Height, GL.RGBA, GL.FLOAT, px);
        return px;
    }
    internal static Saver Open(Settings st) { Saver s = new Saver(st); s.Show(); return s; }
    /// <summary>
    /// Mean absolute difference over all channels of two frames.
    /// </summary>
    private static float Diff(float[] a, float[] b) { return a.Zip(b, (x, y) => Math.Abs(x - y)).Average(); }

    [Fact]
    public void SkyIsDrawnMovesAndIsGradedForHdr() {
        float[] a, b, hdr;
        using (Saver s = Open(new Settings())) { a = Shoot(s, 5f); b = Shoot(s, 9f); }
        using (Saver s = Open(new Settings { Hdr = true })) hdr = Shoot(s, 5f);
        // Per-pixel brightness is the sum of R, G and B, so its range runs from 0 to 3.
        float[] lum = Enumerable.Range(0, a.Length / 4).Select(i => a[4 * i] + a[4 * i + 1] + a[4 * i + 2]).ToArray();
        Assert.InRange(lum.Average(), .3f, 2.5f);
        Assert.True(lum.Max() > 2.5f && lum.Min() < .6f, "the sky has one colour");
        Assert.InRange(Diff(a, b), .002f, .2f);
        Assert.True(Diff(a, hdr) > .03f, "Hdr does not change the grade");
    }

    /// <summary>
    /// Reads depth from the renderer's framebuffer; a pixel counts as covered when its depth is
    /// below 1.
    /// </summary>
    private static float[] Depth(Saver s, float t) {
        Shoot(s, t);
        float[] d = new float[s.ClientSize.Width * s.ClientSize.Height];
        GL.glBindFramebuffer(GL.FRAMEBUFFER, s.Renderer.Fbo);
        GL.glReadPixels(0, 0, s.ClientSize.Width, s.ClientSize.Height, GL.DEPTH_COMPONENT, GL.FLOAT, d);
        return d;
    }

    [Fact]
    public void ObjectsFillEachSceneSitOnTheQuiltGridAndMove() {
        using (Saver s = Open(new Settings())) {
            int w = s.ClientSize.Width, h = s.ClientSize.Height;
            foreach (float t in new[] { 10f, 50f, 95f })   // lanes, dance, quilt
                Assert.InRange(Depth(s, t).Count(z => z < 1) / (float)(w * h), .03f, .8f);
            // Frames 0.1 s apart must differ in coverage on more than 0.5% of pixels.
            float[] a = Depth(s, 10f), b = Depth(s, 10.1f);
            Assert.True(a.Zip(b, (x, y) => (x < 1) != (y < 1)).Count(m => m) > .005f * w * h, "the objects stand still");
            // the quilt, seen straight on: the poses' centres are covered, the points halfway between them mostly not
            float[] q = Depth(s, 95f);
            Pose[] p; float sw;
            int n = s.Renderer.Choreo.Evaluate(95f, out p, out sw);
            Func<V3, bool?> covered = v => {
                // A pose at z = 0 gets k = h / 2, so one unit spans half the window height; points
                // off screen yield null and are skipped.
                float k = Choreo.CAM_D / (Choreo.CAM_D - v.Z) * h / 2;
                int x = (int)(w / 2 + v.X * k), y = (int)(h / 2 + v.Y * k);
                return x < 0 || y < 0 || x >= w || y >= h ? (bool?)null : q[y * w + x] < 1;
            };
            var centres = p.Take(n).Select(o => covered(o.P)).Where(c => c != null).ToArray();
            // Midpoints are taken only between neighbours whose y differs by at most .1, so a row
            // end and the next row's start are not paired.
            var between = p.Take(n - 1).Select((o, i) => Math.Abs(p[i + 1].P.Y - o.P.Y) > .1f ? null : covered(V3.Lerp(o.P, p[i + 1].P, .5f)))
                           .Where(c => c != null).ToArray();
            // Over 85% of centres must be covered but under 25% of midpoints.
            Assert.True(centres.Count(c => c == true) > .85f * centres.Length, "the quilt's poses are not drawn where they are");
            Assert.True(between.Count(c => c == true) < .25f * between.Length, "the quilt is not a grid");
        }
    }
}
}
