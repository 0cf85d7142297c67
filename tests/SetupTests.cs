/*
 * Runs the setup program's admin and user steps against the real file system and registry. Each
 * test gets a fresh temporary working folder, and the setup's non-public Main is invoked through
 * reflection. The tests install and then uninstall through the elevated entry points and check
 * error exit codes. One test drives the installed setup's uninstall window with xdotool, and
 * another checks that removal clears only this screensaver's registry value.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using ZenSetup;

namespace ZenTests {
    // the setup's own steps, in a fresh working folder (under Mono its install paths are relative to it)
    public class SetupTests : IDisposable {
        /// <summary>
        /// dir is this test's temporary folder and old is the working directory to restore
        /// afterwards.
        /// </summary>
        readonly string dir, old;

        public SetupTests() {
            old = Directory.GetCurrentDirectory();
            dir = Path.Combine(Path.GetTempPath(), "zentest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
        }

        public void Dispose() {
            Directory.SetCurrentDirectory(old);
            // Deletion is best effort: a leftover file or a locked folder must not fail the test.
            try { Directory.Delete(dir, true); } catch { }
        }

        static int Main(params string[] args) {
            MethodInfo m = typeof(ZenSetup.Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            // The args array is wrapped in an object array so reflection passes it as Main's
            // single string[] parameter rather than spreading it out.
            return (int)m.Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Writes a zero-filled file of the given size in the test folder and returns its path.
        /// </summary>
        string Fake(string name, int bytes) {
            string p = Path.Combine(dir, name);
            File.WriteAllBytes(p, new byte[bytes]);
            return p;
        }

        [Fact]
        public void AdminInstallThenUninstallThroughTheEntryPoints() {
            // Clearing SCRNSAVE.EXE first ensures IsCurrent starts out false, whatever earlier
            // runs left behind.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey)) k.DeleteValue("SCRNSAVE.EXE", false);
            string log = Path.Combine(dir, "setup.log");
            string scr = Fake("SakuraZen-tmp.scr", 3145728), setup = Fake("SakuraZenSetup-tmp.exe", 10);
            Assert.Equal(0, Main("/elevated-install", log, setup, scr));
            Assert.True(File.Exists(Paths.SystemScr) && File.Exists(Paths.AppSetup));
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Paths.UninstallKey)) {
                Assert.Equal(3672, (int)k.GetValue("EstimatedSize"));
                Assert.Equal("\"" + Paths.AppSetup + "\" /uninstall", k.GetValue("UninstallString"));
            }
            // the admin step only installs; making it current is the user's own step
            Assert.False(User.IsCurrent());
            User.MakeCurrent(Paths.SystemScr, 5);
            Assert.True(User.IsCurrent());

            Assert.Equal(0, Main("/elevated-uninstall", log));
            Assert.False(File.Exists(Paths.SystemScr));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Paths.UninstallKey));
            // cmd.exe removes the folder after the setup had time to exit
            for (int i = 0; i < 50 && Directory.Exists(Paths.AppDir); i++) Thread.Sleep(200);
            Assert.False(Directory.Exists(Paths.AppDir));
            User.Remove();
            Assert.False(User.IsCurrent());
        }

        [Fact]
        public void InstalledSetupClosesAfterUninstallSoItsFolderCanGo() {
            string log = Path.Combine(dir, "setup.log");
            // The real setup assembly is installed as the app's setup, so the uninstall run below
            // executes actual code.
            Assert.Equal(0, Main("/elevated-install", log, typeof(ZenSetup.Program).Assembly.Location, Fake("SakuraZen-tmp.scr", 10)));
            var psi = new System.Diagnostics.ProcessStartInfo("mono", "\"" + Path.GetFullPath(Paths.AppSetup) + "\" /uninstall") { UseShellExecute = false };
            // its admin step runs in the temp folder, where Mono's install paths then point
            psi.EnvironmentVariables["TMPDIR"] = dir;
            using (var p = System.Diagnostics.Process.Start(psi)) {
                // Tab from Close to Uninstall, then press it
                System.Diagnostics.Process.Start("xdotool", "search --sync --onlyvisible --name \"Uninstall Sakura Zen\" sleep 1 key Tab space").WaitForExit();
                bool closed = p.WaitForExit(15000);
                // Killing the process on timeout keeps a hung window from outliving the test.
                if (!closed) p.Kill();
                Assert.True(closed);
            }
            for (int i = 0; i < 50 && Directory.Exists(Paths.AppDir); i++) Thread.Sleep(200);
            Assert.False(Directory.Exists(Paths.AppDir));
            // With TMPDIR pointed at dir, the admin step's log lands in this test folder.
            Assert.Contains("admin step exit code 0", File.ReadAllText(Path.Combine(dir, "zen_setup.log")));
        }

        [Fact]
        public void AdminStepsFailWithTheirExitCodes() {
            string log = Path.Combine(dir, "setup.log");
            // An unknown elevated verb exits with 3, while an install whose .scr is missing exits
            // with 2 and writes FAILED to the log.
            Assert.Equal(3, Main("/elevated-bogus", log));
            Assert.Equal(2, Main("/elevated-install", log, "x", Path.Combine(dir, "missing.scr")));
            Assert.Contains("FAILED", File.ReadAllText(log));
        }

        [Fact]
        public void RemoveClearsOnlyOurOwnScreensaver() {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey)) k.SetValue("SCRNSAVE.EXE", @"C:\Windows\system32\Mystify.scr");
            Registry.CurrentUser.CreateSubKey(Paths.SettingsKey).Close();
            // Another screensaver's SCRNSAVE.EXE value stays untouched, but the settings key is
            // removed regardless.
            User.Remove();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Paths.DesktopKey))
                Assert.Equal(@"C:\Windows\system32\Mystify.scr", k.GetValue("SCRNSAVE.EXE"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Paths.SettingsKey));

            // The upper-case path is still recognised as this screensaver, so the comparison
            // ignores case.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey)) k.SetValue("SCRNSAVE.EXE", @"C:\WINDOWS\SYSTEM32\sakurazen.scr");
            User.Remove();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Paths.DesktopKey))
                Assert.Null(k.GetValue("SCRNSAVE.EXE"));
        }
    }
}
