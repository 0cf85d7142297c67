using System;
using System.Globalization;
using Microsoft.Win32;

namespace ZenSaver {
    // the user's choices, kept under HKCU\Software\SakuraZenSaver (the key the setup removes)
    internal class Settings {
        public const string Key = @"Software\SakuraZenSaver";
        public float DensityScale = 1f;     // 0.5 .. 2, the scene density Choreo scales by
        public float SceneSeconds = 30f;    // 10 .. 300 seconds per scene
        public bool Sdr = true;             // false: HDR10 output for the post pass
        public float Peak = 1000f;          // 400 .. 10000 nits, the HDR display's peak

        public static Settings Load() {
            Settings s = new Settings();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) {
                if (k == null) return s;
                s.DensityScale = Read(k, "DensityScale", 0.5f, 2f, s.DensityScale);
                s.SceneSeconds = Read(k, "SceneSeconds", 10f, 300f, s.SceneSeconds);
                s.Sdr = Read(k, "Sdr", 0f, 1f, 1f) >= 0.5f;
                s.Peak = Read(k, "Peak", 400f, 10000f, s.Peak);
            }
            return s;
        }

        // a value in range, else the default
        static float Read(RegistryKey k, string name, float lo, float hi, float def) {
            float v;
            object o = k.GetValue(name);
            if (o == null || !float.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return def;
            return v >= lo && v <= hi ? v : def;
        }

        public void Save() {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) {
                k.SetValue("DensityScale", DensityScale.ToString(CultureInfo.InvariantCulture));
                k.SetValue("SceneSeconds", SceneSeconds.ToString(CultureInfo.InvariantCulture));
                k.SetValue("Sdr", Sdr ? 1 : 0, RegistryValueKind.DWord);
                k.SetValue("Peak", Peak.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
