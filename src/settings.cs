/*
 * Loads the settings once at start. A missing key gives all defaults, and values are converted
 * with the invariant culture, so a string 1.5 reads the same in any locale. Hdr is on for any
 * nonzero value.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace FantasySaver {

// What the saver reads from HKEY_CURRENT_USER\Software\FantasySaver; a value not there keeps its default.
internal class Settings {
    public const string KEY = @"Software\FantasySaver";
    public float DensityScale = 1f, SceneSeconds = 40f;
    public bool Hdr;

    public static Settings Load() {
        Settings s = new Settings();
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KEY)) {
            if (k == null) return s;
            s.DensityScale = Read(k, "DensityScale", s.DensityScale);
            s.SceneSeconds = Read(k, "SceneSeconds", s.SceneSeconds);
            s.Hdr = Read(k, "Hdr", 0f) != 0f;
        }
        return s;
    }
    private static float Read(RegistryKey k, string name, float def) {
        object v = k.GetValue(name);
        return v == null ? def : Convert.ToSingle(v, CultureInfo.InvariantCulture);
    }
}
}
