/*
 * Checks Choreo's timeline, pose evaluation, loop amount, tint packing and quaternion helpers, and
 * the loading of Settings from the registry. Each test builds a fresh Choreo for a 16:9 aspect
 * with default Settings and samples it at fixed times. The scene checks compare poses, swoop and
 * palette a millisecond either side of each scene edge. Test parallelization is off for the whole
 * assembly, and the settings test deletes and rewrites a key under the current user.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FantasySaver.Tests {

public class ChoreoTests {
    private static Choreo Make() { return new Choreo(16f / 9f, new Settings()); }
    /// <summary>
    /// Evaluate returns the live pose count and fills an array that may be longer, so only the
    /// first n poses are copied out.
    /// </summary>
    private static Pose[] At(Choreo c, double t, out int n, out float swoop) {
        Pose[] p; n = c.Evaluate(t, out p, out swoop);
        return p.Take(n).ToArray();
    }

    [Fact]
    public void ScenesRunLanesDanceQuiltAndCrossfadeIntoTheNext() {
        Choreo c = Make();
        int sc; float local, blend; int n; float sw;
        // Each tuple holds a time, the expected scene and the pose count; 130 s maps to scene 0
        // again, so the three 40 s scenes repeat.
        foreach (var (t, scene, count) in new[] { (10.0, 0, 170), (50.0, 1, 121), (95.0, 2, 144), (130.0, 0, 170) }) {
            c.Timeline(t, out sc, out local, out blend);
            Assert.Equal(scene, sc);
            Assert.Equal(0f, blend);
            At(c, t, out n, out sw);
            Assert.Equal(count, n);
        }
        c.Timeline(35, out sc, out local, out blend); Assert.Equal(0f, blend);
        // Blend is still 0 at 35 s but between .2 and .8 at 38 s, so the crossfade runs over the
        // last few seconds before the 40 s edge.
        c.Timeline(38, out sc, out local, out blend); Assert.InRange(blend, .2f, .8f);
        // each scene hands over to the next without a jump: poses, palette and camera swing
        foreach (double edge in new[] { 40.0, 80.0, 120.0 }) {
            int nb, na; float sb, sa;
            Pose[] before = At(c, edge - 1e-3, out nb, out sb), after = At(c, edge + 1e-3, out na, out sa);
            // The side before the edge must hold at least as many poses as the side after it.
            Assert.Equal(Math.Max(nb, na), nb);
            for (int i = 0; i < nb; i++) {
                // Poses on both sides may move less than .02; any extra pose before the edge must
                // have shrunk below 1e-3 so it leaves without a pop.
                if (i < na) Assert.True((before[i].P - after[i].P).Len < .02f, $"pose {i} jumps at {edge}");
                else Assert.True(before[i].S < 1e-3f, $"pose {i} still shown at {edge}");
            }
            Assert.Equal(sa, sb, 2);
            float[] pb = c.Palette(edge - 1e-3), pa = c.Palette(edge + 1e-3);
            for (int k = 0; k < 9; k++) Assert.Equal(pa[k], pb[k], 2);
        }
    }

    [Fact]
    public void QuiltHoldsAGridWithSunShapesAndFadesItsCodesInTheLoop() {
        Choreo c = Make();
        int n; float sw;
        Pose[] grid = At(c, 95, out n, out sw);
        Assert.Equal(16 * 9, n);
        Assert.Equal(0f, sw);
        // Tint packs a code as floor(Tint / 2) plus a remainder; every quilt pose must carry a
        // code from 1 to 4 with remainder .85, so a code-3 pose has Tint 6.85.
        var codes = grid.Select(p => (int)Math.Floor(p.Tint / 2)).ToArray();
        Assert.Equal(new[] { 1, 2, 3, 4 }, codes.Distinct().OrderBy(k => k).ToArray());
        Assert.All(grid, p => Assert.Equal(.85f, p.Tint - 2 * (float)Math.Floor(p.Tint / 2), 3));
        // the centre column below the top is sun; the top row's corners are sky
        Assert.InRange(codes[4 * 16 + 7], 1, 2);
        Assert.InRange(codes[8 * 16], 3, 4);
        // At 88 s the loop is fully formed (swoop 1) and every remainder has faded to 0.
        Pose[] loop = At(c, 88, out n, out sw);
        Assert.Equal(1f, sw);
        Assert.All(loop, p => Assert.Equal(0f, p.Tint - 2 * (float)Math.Floor(p.Tint / 2), 3));

        // TintScale keeps 2 * floor(tint / 2) and scales the remainder by a factor clamped to
        // 0..1: 7.85 at .5 gives 6 + .925, at 3 stays 7.85, and at -1 gives 6; with code 0 the
        // result is 0 even at factor 1.
        Assert.Equal(0f, Choreo.TintScale(1.85f, 1f));
        Assert.Equal(6f + 1.85f * .5f, Choreo.TintScale(7.85f, .5f), 4);
        Assert.Equal(7.85f, Choreo.TintScale(7.85f, 3f), 4);
        Assert.Equal(6f, Choreo.TintScale(7.85f, -1f), 4);
    }

    [Fact]
    public void LoopFormsHoldsAndFallsBackEveryCycle() {
        Choreo c = Make();
        // Swoop is 0 up to 2.5 s of scene time, reaches .5 at 4 and 1 at 5.5, holds to 13.5, falls
        // back to 0 by 16.5, and is rising again at 23.
        foreach (var (lt, want) in new[] { (1f, 0f), (2.5f, 0f), (4f, .5f), (5.5f, 1f), (13.5f, 1f), (15f, .5f), (16.5f, 0f), (18.9f, 0f), (23f, .5f) })
            Assert.Equal(want, c.SwoopAmount(lt), 3);
        int n; float sw;
        At(c, 10, out n, out sw); Assert.Equal(.55f, sw);
    }

    [Fact]
    public void LoopClosesOnItselfAndCurlsIntoTheDragon() {
        // quilt time 10.9 (t = 86.39, where the loop's own sway is nearly still): fully a dragon
        Choreo c = Make();
        int n; float sw;
        Pose[] p = At(c, 44 * Math.PI / 1.6, out n, out sw);
        // Every third pose from index 2 forms the outline; x is divided by 1.05 and z is dropped.
        V3[] ring = p.Where((q, i) => i % 3 == 2).Select(q => new V3(q.P.X / 1.05f, q.P.Y, 0f)).ToArray();
        // The gap from the last point back to the first is included, so the ring must close as
        // well as be even.
        float[] gap = ring.Select((q, i) => (ring[(i + 1) % ring.Length] - q).Len).ToArray();
        Assert.True(gap.Max() < 1.5f * gap.Average(), "the loop has a gap or runs unevenly");
        // head, wing tip, tail tip and hind foot of the outline
        foreach (V3 mark in new[] { new V3(1.45f, .65f, 0), new V3(.7f, 1f, 0), new V3(-1.55f, -.25f, 0), new V3(.3f, -.4f, 0) }) {
            // Each mark is scaled by .82 and moved down by .05 before the nearest ring point is
            // sought.
            V3 at = new V3(mark.X * .82f, mark.Y * .82f - .05f, 0f);
            Assert.True(ring.Min(q => (q - at).Len) < .12f, $"no pose near {at.X}, {at.Y}");
        }
    }

    [Fact]
    public void QuaternionsTurnTheRightWayRound() {
        V3 x = new V3(1, 0, 0);
        // The z axis is given with length 3, so the expected result only holds if Axis normalizes
        // it.
        Q z90 = Q.Axis(new V3(0, 0, 3), (float)Math.PI / 2), x90 = Q.Axis(new V3(1, 0, 0), (float)Math.PI / 2);
        // With Q multiplication, the right-hand turn applies first.
        V3 r = Choreo.Rot(x90 * z90, x);   // z90 first: x -> y, then x90: y -> z
        Assert.True((r - new V3(0, 0, 1)).Len < 1e-5f);
        // Negating every component leaves the rotation unchanged; halfway from identity must still
        // be 45° about z, taking x to (.7071, .7071, 0).
        Q neg = new Q(-z90.X, -z90.Y, -z90.Z, -z90.W);  // the same turn: slerp takes the short way
        r = Choreo.Rot(Q.Slerp(Q.Id, neg, .5f), x);
        Assert.True((r - new V3(.7071f, .7071f, 0)).Len < 1e-3f);
    }

    [Fact]
    public void SettingsComeFromTheRegistryWhereSet() {
        // The false argument lets the delete pass when the key is absent; the defaults are density
        // 1, 40 s scenes and no Hdr.
        Registry.CurrentUser.DeleteSubKeyTree(Settings.KEY, false);
        Settings d = Settings.Load();
        Assert.Equal((1f, 40f, false), (d.DensityScale, d.SceneSeconds, d.Hdr));
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Settings.KEY)) {
            // SceneSeconds and Hdr are stored as DWORDs and DensityScale as the string "1.5",
            // which Load must parse to 1.5f.
            k.SetValue("SceneSeconds", 12, RegistryValueKind.DWord);
            k.SetValue("Hdr", 1, RegistryValueKind.DWord);
            k.SetValue("DensityScale", "1.5");
        }
        try {
            Settings s = Settings.Load();
            Assert.Equal((1.5f, 12f, true), (s.DensityScale, s.SceneSeconds, s.Hdr));
        } finally { Registry.CurrentUser.DeleteSubKeyTree(Settings.KEY, false); }
    }
}
}
