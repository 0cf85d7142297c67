/*
 * Starts the saver: sets DPI awareness, turns the command line into a mode and a host window
 * handle, and loads the settings. It then either shows the settings dialog modally or runs a
 * SaverForm as the message loop, passing the host handle only in preview mode.
 */
using System;
using System.Windows.Forms;

namespace ZenSaver {
    internal enum Mode { Screen, Preview, Config }

    internal static class Program {
        [STAThread]
        static void Main(string[] args) {
            // per-monitor aware where the system has it, plain DPI aware elsewhere
            try { if (!Win.SetProcessDpiAwarenessContext(new IntPtr(-4))) Win.SetProcessDPIAware(); }
            catch (EntryPointNotFoundException) { Win.SetProcessDPIAware(); }
            IntPtr host;
            Mode mode = Parse(args, out host);
            Application.EnableVisualStyles();
            Settings st = Settings.Load();
            if (mode == Mode.Config) new SettingsForm(st).ShowDialog();
            else Application.Run(new SaverForm(st, mode == Mode.Preview ? host : IntPtr.Zero));
        }

        // Windows passes /s, /p <hwnd>, /c or /c:<hwnd>, or nothing (settings); - works as /, any case
        public static Mode Parse(string[] args, out IntPtr host) {
            host = IntPtr.Zero;
            if (args.Length == 0) return Mode.Config;
            string a = args[0].Trim().ToLowerInvariant().Replace('-', '/');
            // The value follows a colon in the same argument, as in /p:1234, or else comes from
            // the next argument, as in /p 1234; otherwise it is empty.
            string val = a.Length > 3 && a[2] == ':' ? a.Substring(3) : args.Length > 1 ? args[1] : "";
            if (a.StartsWith("/s")) return Mode.Screen;
            if (a.StartsWith("/p")) {
                long h;
                // A missing or non-numeric handle after /p falls through to Config.
                if (long.TryParse(val, out h)) { host = new IntPtr(h); return Mode.Preview; }
            }
            return Mode.Config;
        }
    }
}
