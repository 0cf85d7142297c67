// Sakura Zen Screensaver - native setup for Windows.

using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZenSetup
{
    internal static class Paths
    {
        /// <summary>
        /// ScrName is both the file name in the system folder and the name of the manifest resource
        /// that DoInstall extracts, so the two must stay the same.
        /// </summary>
        public const string ScrName = "SakuraZen.scr";
        public const string Version = "1.0.0";
        /// <summary>
        /// This is a machine-wide key under HKEY_LOCAL_MACHINE. Only the elevated process writes it
        /// (Admin.Install) or deletes it (Admin.Uninstall).
        /// </summary>
        public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SakuraZenSaver";
        /// <summary>
        /// The path is relative to HKEY_CURRENT_USER. Its SCRNSAVE.EXE value names the user's
        /// chosen screensaver.
        /// </summary>
        public const string DesktopKey = @"Control Panel\Desktop";
        /// <summary>
        /// User.Remove deletes this per-user key whether or not it exists.
        /// </summary>
        public const string SettingsKey = @"Software\SakuraZenSaver";

        public static string SystemScr
        {
            // Writing to the system folder needs admin rights, so only the elevated process copies
            // the screensaver here.
            get { return Path.Combine(Environment.SystemDirectory, ScrName); }
        }
        public static string AppDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SakuraZenSaver"); }
        }
        public static string AppSetup
        {
            // DisplayIcon and UninstallString point at this copy, so Windows runs it with
            // /uninstall from the apps list.
            get { return Path.Combine(AppDir, "SakuraZenSetup.exe"); }
        }
        // Whether exe is the setup in the install folder, whatever its case or form of path.
        public static bool IsAppSetup(string exe)
        {
            return string.Equals(Path.GetFullPath(exe), Path.GetFullPath(AppSetup), StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class Log
    {
        /// <summary>
        /// This field is writable because the elevated process replaces it with the path sent by
        /// the unelevated parent. That way both processes append to the same file, even when their
        /// temp folders differ.
        /// </summary>
        public static string FilePath = Path.Combine(Path.GetTempPath(), "zen_setup.log");
        public static void Write(string msg)
        {
            // Each line carries only the time of day, and lines from the elevated process are
            // tagged. Write errors are swallowed, so logging can never abort an install or
            // uninstall.
            try { File.AppendAllText(FilePath, DateTime.Now.ToString("HH:mm:ss") + (Program.Elevated ? " [admin] " : " ") + msg + Environment.NewLine); } catch { }
        }
    }

    // ---- Elevated work (runs with /elevated-install or /elevated-uninstall) ----

    internal static class Admin
    {
        // A screensaver file can be locked by a running preview or by security software.
        // If overwriting it fails, the old file is moved aside, removed at the next reboot,
        // and the copy is tried again.
        static void Replace(string src, string dst)
        {
            // This clears attributes such as read-only, which would otherwise make File.Copy with
            // overwrite fail.
            if (File.Exists(dst))
                File.SetAttributes(dst, FileAttributes.Normal);
            try
            {
                File.Copy(src, dst, true);
            }
            catch (Exception ex)
            {
                Log.Write("copy over " + dst + " failed (" + ex.GetType().Name + ": " + ex.Message + "), moving old copy aside");
                // The Ticks suffix gives each aside name its own value, so a second replacement
                // does not collide with a leftover from an earlier one.
                string aside = dst + ".old-" + DateTime.Now.Ticks;
                // If the move or the second copy also fails, the exception is not caught here and
                // reaches Install and then Main, which returns exit code 2.
                File.Move(dst, aside);
                // Removed at the next reboot / when the screensaver finally closes.
                Native.MoveFileEx(aside, null, 4); // MOVEFILE_DELAY_UNTIL_REBOOT
                File.Copy(src, dst, true);
            }
        }

        /// <summary>
        /// Main calls this in the elevated process with args[3] as the extracted temporary
        /// screensaver and args[2] as the setup to copy. The steps run in order (screensaver,
        /// setup, uninstall entry), and the first exception stops the rest.
        /// </summary>
        public static void Install(string tmpScr, string setupExe)
        {
            string target = Paths.SystemScr;
            Log.Write("copying " + tmpScr + " -> " + target);
            Replace(tmpScr, target);

            Log.Write("copying setup -> " + Paths.AppSetup);
            // CreateDirectory does nothing when the folder already exists, so a reinstall passes
            // through harmlessly.
            Directory.CreateDirectory(Paths.AppDir);
            // Already running from the install folder? Then there is nothing to copy.
            if (!Paths.IsAppSetup(setupExe))
                Replace(setupExe, Paths.AppSetup);

            Log.Write("writing uninstall entry");
            // CreateSubKey opens the key if it exists, so a reinstall overwrites every value in
            // place.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Paths.UninstallKey))
            {
                key.SetValue("DisplayName", "Sakura Zen Screensaver");
                key.SetValue("DisplayVersion", Paths.Version);
                key.SetValue("Publisher", "Alex Maker (authorsite.example)");
                key.SetValue("URLInfoAbout", "https://www.authorsite.example/sakurazen/");
                key.SetValue("DisplayIcon", Paths.AppSetup);
                key.SetValue("InstallLocation", Paths.AppDir);
                // The path is quoted because the Program Files folder contains spaces. The
                // /uninstall switch makes Main open the form in uninstall mode.
                key.SetValue("UninstallString", "\"" + Paths.AppSetup + "\" /uninstall");
                // These two DWORD flags set to 1 tell Windows to hide the Modify and Repair
                // actions for this entry.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is in kilobytes: the installed screensaver's size divided by 1024
                // plus a fixed 600. For example, a 3,145,728-byte file gives 3072 + 600 = 3672.
                key.SetValue("EstimatedSize", (int)(new FileInfo(target).Length / 1024 + 600), RegistryValueKind.DWord);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
            Log.Write("admin step done");
        }

        /// <summary>
        /// Main calls this in the elevated process. Per-user settings are cleared afterwards by
        /// User.Remove in the unelevated form process.
        /// </summary>
        public static void Uninstall()
        {
            if (File.Exists(Paths.SystemScr))
            {
                try { File.Delete(Paths.SystemScr); }
                catch (Exception)
                {
                    // Running right now: remove it at the next reboot instead of failing.
                    string aside = Paths.SystemScr + ".old-" + DateTime.Now.Ticks;
                    File.Move(Paths.SystemScr, aside);
                    Native.MoveFileEx(aside, null, 4);
                }
            }
            // Passing false means a missing key raises no error, so running uninstall a second
            // time does not fail here.
            Registry.LocalMachine.DeleteSubKeyTree(Paths.UninstallKey, false);
            // The setup is running from this folder, so remove it after it exits.
            if (Directory.Exists(Paths.AppDir))
            {
                // ping -n 3 to the loopback address waits about two seconds before rmdir runs. The
                // cmd process keeps running after this elevated step exits.
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe",
                    "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + Paths.AppDir + "\"");
                psi.CreateNoWindow = true; psi.UseShellExecute = false;
                // This is not waited on, so the elevated process returns exit code 0 at once and
                // the form can continue.
                Process.Start(psi);
            }
        }
    }

    // ---- Per-user settings (runs as the signed-in user, NOT elevated) ----

    internal static class User
    {
        // The elevated launch may run under another administrator's account and hive, so
        // these run in the signed-in user's own, unelevated process.
        public static void MakeCurrent(string scrPath, int minutes)
        {
            // Sets the idle timeout in seconds, so minutes are multiplied by 60: the box's range
            // of 1 to 120 gives 60 to 7200 seconds, and the default of 5 gives 300. SPIF_UPDATE
            // writes the change to the user profile and broadcasts it.
            Native.SystemParametersInfo(Native.SPI_SETSCREENSAVETIMEOUT, (uint)(minutes * 60), IntPtr.Zero, Native.SPIF_UPDATE);
            // SPI_SETSCREENSAVEACTIVE with 1 turns the screensaver on. Without it, the timeout and
            // path can be set while the screensaver stays off.
            Native.SystemParametersInfo(Native.SPI_SETSCREENSAVEACTIVE, 1, IntPtr.Zero, Native.SPIF_UPDATE);
            // The key is opened or created. The value is then read back and logged so the log
            // shows what Windows will actually use.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey))
            {
                key.SetValue("SCRNSAVE.EXE", scrPath);
                Log.Write("screensaver path now: " + key.GetValue("SCRNSAVE.EXE") + ", wait " + minutes + " min");
            }
        }

        /// <summary>
        /// The check is a case-insensitive substring test, so "C:\Windows\system32\sakurazen.scr"
        /// counts as current. It returns false when the key is missing or the value is missing or
        /// not a string.
        /// </summary>
        public static bool IsCurrent()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Paths.DesktopKey))
            {
                if (key == null) return false;
                string current = key.GetValue("SCRNSAVE.EXE") as string;
                // This compares against the text "SAKURAZEN", which matches the ScrName file in
                // any letter case.
                return current != null && current.IndexOf("SAKURAZEN", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        public static void Remove()
        {
            if (IsCurrent())
            {
                // Clear the screensaver choice only if it really is ours.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey))
                    key.DeleteValue("SCRNSAVE.EXE", false);
                // SPI_SETSCREENSAVEACTIVE with 0 turns the screensaver off, so Windows does not keep
                // trying to start a removed file.
                Native.SystemParametersInfo(Native.SPI_SETSCREENSAVEACTIVE, 0, IntPtr.Zero, Native.SPIF_UPDATE);
            }
            // This runs even when another screensaver is current. The false argument avoids an
            // error when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(Paths.SettingsKey, false);
        }
    }

    // ---- UI ----

    internal class SetupForm : Form
    {
        /// <summary>
        /// This is fixed at construction and decides whether the primary button runs DoUninstall or
        /// DoInstall.
        /// </summary>
        readonly bool uninstallMode;
        Label status;
        /// <summary>
        /// makeCurrent, wait, preview and settings are created only in install mode and stay null
        /// in uninstall mode, where no code path touches them.
        /// </summary>
        CheckBox makeCurrent;
        NumericUpDown wait;
        Button primary;
        Button preview;
        Button settings;
        Button close;

        public SetupForm(bool uninstall)
        {
            uninstallMode = uninstall;
            Text = uninstall ? "Uninstall Sakura Zen" : "Sakura Zen Screensaver Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            // The system message box font, so the labels match the rest of Windows.
            Font = SystemFonts.MessageBoxFont;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);
            // The window takes the running executable's icon. If extraction fails, the form keeps
            // its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            TableLayoutPanel grid = new TableLayoutPanel();
            grid.ColumnCount = 1;
            grid.AutoSize = true;
            grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            grid.Dock = DockStyle.Fill;

            Label title = new Label();
            title.Text = "Sakura Zen";
            // The title is 1.8 times the base font size; for example, a 9-point message box font
            // gives a 16.2-point bold title.
            title.Font = new Font(Font.FontFamily, Font.Size * 1.8f, FontStyle.Bold);
            title.AutoSize = true;

            Label desc = new Label();
            desc.AutoSize = true;
            // A height of 0 leaves the height unlimited, while the 440-pixel width makes long text
            // wrap and the label grow downward.
            desc.MaximumSize = new Size(440, 0);
            desc.Margin = new Padding(3, 6, 3, 12);
            desc.Text = uninstall
                ? "This removes the Sakura Zen screensaver from this PC."
                : "Cherry blossoms, flowering branches, koi, origami cranes, stone lanterns, bonsai, bamboo, teapots, lotuses and balanced stones drift on a river of petals, glide round a koi pond as a temple bell sends ripples outward and gather into a giant blossom at a misty dawn, with 2000-nit HDR10 sunrise glow on HDR screens.\n\nSetup copies the screensaver into Windows and makes it your screensaver. Windows will ask once for permission.";

            grid.Controls.Add(title);
            grid.Controls.Add(desc);

            if (!uninstall)
            {
                makeCurrent = new CheckBox();
                makeCurrent.Text = "Make it my screensaver";
                makeCurrent.Checked = true;
                makeCurrent.AutoSize = true;

                FlowLayoutPanel waitRow = new FlowLayoutPanel();
                waitRow.AutoSize = true;
                waitRow.Margin = new Padding(20, 2, 3, 6);
                Label waitLabel = new Label(); waitLabel.Text = "Start after"; waitLabel.AutoSize = true;
                waitLabel.Margin = new Padding(0, 6, 4, 0);
                // The range of 1 to 120 minutes is what User.MakeCurrent later converts to
                // seconds.
                wait = new NumericUpDown(); wait.Minimum = 1; wait.Maximum = 120; wait.Value = 5; wait.Width = 60;
                Label waitUnit = new Label(); waitUnit.Text = "minutes of idle time"; waitUnit.AutoSize = true;
                waitUnit.Margin = new Padding(4, 6, 0, 0);
                waitRow.Controls.Add(waitLabel); waitRow.Controls.Add(wait); waitRow.Controls.Add(waitUnit);
                // Unchecking the box only disables the row. DoInstall reads wait.Value only when
                // the box is checked.
                makeCurrent.CheckedChanged += delegate { waitRow.Enabled = makeCurrent.Checked; };

                grid.Controls.Add(makeCurrent);
                grid.Controls.Add(waitRow);
            }

            status = new Label();
            status.AutoSize = true;
            status.MaximumSize = new Size(440, 0);
            status.Margin = new Padding(3, 8, 3, 8);
            status.ForeColor = Color.FromArgb(0, 110, 50);
            grid.Controls.Add(status);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            // With right-to-left flow, the first control added (Close) sits at the far right,
            // followed leftward by the primary button, then settings and preview.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.AutoSize = true;
            buttons.Dock = DockStyle.Fill;
            buttons.Margin = new Padding(0, 8, 0, 0);
            close = new Button(); close.Text = "Close"; close.AutoSize = true; close.MinimumSize = new Size(84, 0);
            close.DialogResult = DialogResult.Cancel;
            primary = new Button();
            primary.AutoSize = true;
            primary.MinimumSize = new Size(100, 0);
            // The label is chosen once, when the form opens, by whether the screensaver already
            // exists in the system folder.
            primary.Text = uninstall ? "Uninstall" : (File.Exists(Paths.SystemScr) ? "Reinstall" : "Install");
            buttons.Controls.Add(close);
            buttons.Controls.Add(primary);

            if (!uninstall)
            {
                settings = new Button(); settings.Text = "Screen saver settings"; settings.AutoSize = true; settings.Visible = false;
                preview = new Button(); preview.Text = "Preview"; preview.AutoSize = true; preview.Visible = false;
                buttons.Controls.Add(settings);
                buttons.Controls.Add(preview);
                // The /s switch runs a screensaver full screen. This button appears only after a
                // successful install, when the system copy exists.
                preview.Click += delegate { Launch(Paths.SystemScr, "/s"); };
                // This opens the screen saver page of the display control panel.
                settings.Click += delegate { Launch("control.exe", "desk.cpl,,@screensaver"); };
            }

            grid.Controls.Add(buttons);
            Controls.Add(grid);
            // Enter triggers the primary button. Escape triggers Close, whose Cancel result ends
            // ShowDialog.
            AcceptButton = primary;
            CancelButton = close;

            primary.Click += delegate { if (uninstallMode) DoUninstall(); else DoInstall(); };
        }

        static void Launch(string file, string args)
        {
            // The file is started directly without the shell, and any start error is silently
            // ignored.
            try { Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }); } catch { }
        }

        static bool InOneDrive(string path)
        {
            // Covers Known-Folder-Move setups where Desktop/Documents live under OneDrive.
            string full = Path.GetFullPath(path);
            // Each name is an environment variable that may hold a synced-folder root. Unset or
            // empty variables are skipped.
            string[] roots = { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" };
            foreach (string name in roots)
            {
                string root = Environment.GetEnvironmentVariable(name);
                // The root gets exactly one trailing backslash before the prefix test, so a root
                // of C:\Sync matches C:\Sync\a.exe but not C:\Sync2\a.exe.
                if (!string.IsNullOrEmpty(root) &&
                    full.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // Relaunches the setup elevated for the admin step. When the setup lives under
        // OneDrive, a temporary copy is launched instead and deleted afterwards.
        bool RunElevated(string mode, string extraArgs)
        {
            string self = Application.ExecutablePath;
            string launch = null;
            if (InOneDrive(self))
            {
                // A GUID in the name keeps each run's temporary copy separate.
                launch = Path.Combine(Path.GetTempPath(), "SakuraZenSetup-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(self, launch, true);
                Log.Write("in OneDrive, running a copy from " + launch);
            }
            string exe = launch ?? self;
            // The argument order matches Main: mode, log file path, setup path, then the temporary
            // screensaver, which extraArgs supplies with its own leading space only for install.
            string args = mode + " \"" + Log.FilePath + "\" \"" + exe + "\"" + extraArgs;
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            // The runas verb only works through the shell, so UseShellExecute must be true. This
            // is what brings up the elevation prompt.
            psi.Verb = "runas";
            psi.UseShellExecute = true;
            // Must allow the elevated (other) user to use it as a working folder.
            psi.WorkingDirectory = Path.GetTempPath();
            try
            {
                Log.Write("asking for admin: " + mode);
                using (Process p = Process.Start(psi))
                {
                    // This blocks the UI thread until the elevated process ends. Busy(true) has
                    // already disabled the primary button and repainted.
                    p.WaitForExit();
                    Log.Write("admin step exit code " + p.ExitCode);
                    // Main returns 2 when the admin work throws and 3 for an unknown mode. Either
                    // one becomes an exception that DoInstall or DoUninstall shows.
                    if (p.ExitCode != 0)
                        throw new Exception("the admin step failed (code " + p.ExitCode + "). Details are in " + Log.FilePath);
                }
                return true;
            }
            catch (System.ComponentModel.Win32Exception w)
            {
                Log.Write("elevation error " + w.NativeErrorCode + ": " + w.Message);
                if (w.NativeErrorCode == 1223) return false; // user declined UAC
                // Other start errors go to the caller's catch. Only a declined prompt returns
                // false.
                throw;
            }
            finally
            {
                // The temporary copy is deleted after the elevated process has exited or failed to
                // start, and deletion errors are ignored.
                if (launch != null) { try { File.Delete(launch); } catch { } }
            }
        }

        /// <summary>
        /// DoEvents lets the wait cursor and the disabled button paint before the blocking work
        /// starts.
        /// </summary>
        void Busy(bool on)
        {
            UseWaitCursor = on;
            primary.Enabled = !on;
            Application.DoEvents();
        }

        void DoInstall()
        {
            Busy(true);
            // The temporary file is removed in the finally block below. That also happens after an
            // early return on a declined prompt, once the elevated process has finished copying
            // it.
            string tmp = Path.Combine(Path.GetTempPath(), "SakuraZen-" + Guid.NewGuid().ToString("N") + ".scr");
            try
            {
                Log.Write("install from " + Application.ExecutablePath);
                // The embedded resource is looked up by exactly the ScrName string.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(Paths.ScrName))
                using (FileStream f = File.Create(tmp))
                    s.CopyTo(f);

                // A false return means only that the prompt was declined. Every other failure
                // throws and is reported in the catch block.
                if (!RunElevated("/elevated-install", " \"" + tmp + "\""))
                {
                    status.ForeColor = Color.DarkRed;
                    status.Text = "Setup needs your permission to copy the screensaver into Windows. Click Install again and choose Yes.";
                    return;
                }

                // This runs after the elevated copy, so the system path already exists when it
                // becomes the user's screensaver.
                if (makeCurrent.Checked) User.MakeCurrent(Paths.SystemScr, (int)wait.Value);

                Log.Write("install complete");
                status.ForeColor = Color.FromArgb(0, 110, 50);
                // The wording follows the count: a wait of 1 gives "1 idle minute", and 5 gives "5
                // idle minutes".
                status.Text = makeCurrent.Checked
                    ? "Installed. Sakura Zen is your screensaver and starts after " + wait.Value + " idle minute" + (wait.Value == 1 ? "" : "s") + ". Click Preview to see it now."
                    : "Installed. Pick \"SakuraZen\" in Screen saver settings whenever you like.";
                primary.Text = "Reinstall";
                preview.Visible = true;
                settings.Visible = true;
            }
            catch (Exception ex)
            {
                Log.Write("install failed: " + ex);
                status.ForeColor = Color.DarkRed;
                status.Text = "Install failed: " + ex.Message + "\nDetails: " + Log.FilePath;
            }
            finally
            {
                try { File.Delete(tmp); } catch { }
                Busy(false);
            }
        }

        void DoUninstall()
        {
            Busy(true);
            try
            {
                Log.Write("uninstall from " + Application.ExecutablePath);
                if (!RunElevated("/elevated-uninstall", ""))
                {
                    status.ForeColor = Color.DarkRed;
                    status.Text = "Uninstall needs your permission to remove the screensaver from Windows. Click Uninstall again and choose Yes.";
                    return;
                }
                // User.Remove runs only after the admin step succeeded, so a declined prompt
                // leaves the user's settings in place.
                User.Remove();
                status.ForeColor = Color.FromArgb(0, 110, 50);
                status.Text = "Sakura Zen has been removed.";
                // The button is hidden so the uninstall cannot be started again from this window.
                primary.Visible = false;
                // The folder removal starts about two seconds after the admin step. A setup running
                // from that folder closes, so its process exits and releases its file in time.
                if (Paths.IsAppSetup(Application.ExecutablePath))
                    Close();
            }
            catch (Exception ex)
            {
                Log.Write("uninstall failed: " + ex);
                status.ForeColor = Color.DarkRed;
                status.Text = "Uninstall failed: " + ex.Message + "\nDetails: " + Log.FilePath;
            }
            finally
            {
                Busy(false);
            }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// This is set only in Main's elevated branch and is read by Log.Write to tag its lines.
        /// </summary>
        public static bool Elevated;

        [STAThread]
        static int Main(string[] args)
        {
            // The switch is lowercased so a switch is matched in any letter case.
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (mode.StartsWith("/elevated-"))
            {
                // Args: mode, logfile, setup path, tmp scr path
                Elevated = true;
                // This switches to the log file named by the unelevated parent.
                if (args.Length > 1) Log.FilePath = args[1];
                try
                {
                    Log.Write("started " + mode);
                    // Install indexes args[2] and args[3] directly. Too few arguments throw, and
                    // the catch below turns that into exit code 2.
                    if (mode == "/elevated-install") Admin.Install(args[3], args[2]);
                    else if (mode == "/elevated-uninstall") Admin.Uninstall();
                    else return 3;
                    return 0;
                }
                catch (Exception ex)
                {
                    Log.Write("FAILED: " + ex);
                    return 2;
                }
            }

            // This marks the process DPI-aware before any window exists. An error there is ignored
            // and the form still opens.
            try { Native.SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            // Any first argument other than /uninstall, including none, opens install mode. The
            // exit code is 0 whatever happens in the form.
            new SetupForm(mode == "/uninstall").ShowDialog();
            return 0;
        }
    }

    internal static class Native
    {
        /// <summary>
        /// These are the standard SystemParametersInfo codes. SPIF_UPDATE combines
        /// SPIF_UPDATEINIFILE (1) and SPIF_SENDCHANGE (2).
        /// </summary>
        public const uint SPI_SETSCREENSAVEACTIVE = 17;
        public const uint SPI_SETSCREENSAVETIMEOUT = 15;
        public const uint SPIF_UPDATE = 3;

        [DllImport("user32.dll")]
        public static extern bool SystemParametersInfo(uint action, uint param, IntPtr pv, uint winIni);

        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();

        /// <summary>
        /// The Unicode charset passes paths as UTF-16. Passing a null destination with the delay
        /// flag schedules the file for deletion instead of a rename.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool MoveFileEx(string from, string to, int flags);
    }
}
