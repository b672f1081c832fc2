/*
 * Drives the setup wizard's form in this process, pressing its buttons and reading its private
 * fields through Install.Field, and also runs the built setup exe as a separate process.
 * In-process installs take PATH and the current folder from Install.Enter, so the Start Menu
 * shortcuts land under the copy's folder. The Desktop shortcut and registry entry go to this
 * process's own user. The --register-only case runs a child process whose HOME is the copy's home,
 * so its entry is read back from that home's registry files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using JalleLix;
using Microsoft.Win32;
using Xunit;
using static Tests.Install;

namespace Tests {
    public class SetupTests {
        /// <summary>
        /// The current user's Desktop, created if absent, because in-process installs write their
        /// shortcut here rather than in the copy's home.
        /// </summary>
        static readonly string Desktop = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)).FullName;

        [Fact]
        public void WizardWalksTheThreeStepsAndTheAcceptBoxGatesNext() {
            using (var form = new SetupForm()) {
                form.Show();
                var next = Field<Button>(form, "btnNext");
                var back = Field<Button>(form, "btnBack");
                var accept = Field<CheckBox>(form, "chkAcceptDpdp");
                // On step 1 Back is hidden and Next starts enabled, so the first click reaches
                // step 2.
                Assert.False(back.Visible);
                next.PerformClick();
                // Unticked on step 2, the box leaves Next alone there and disables it back on step 1.
                accept.Checked = false;
                Assert.True(next.Enabled);
                next.PerformClick();
                Assert.Equal(3, Field<int>(form, "currentStep"));
                Assert.Equal("Install & Launch BrimeRix", next.Text);
                back.PerformClick();
                back.PerformClick();
                Assert.Equal(1, Field<int>(form, "currentStep"));
                // On step 1 the unticked box disables Next, and a click then leaves currentStep at
                // 1.
                Assert.False(next.Enabled);
                next.PerformClick();
                Assert.Equal(1, Field<int>(form, "currentStep"));
                accept.Checked = true;
                Assert.True(next.Enabled);
                Field<Button>(form, "btnCancel").PerformClick();
                Assert.True(form.IsDisposed);
            }
        }

        /// <summary>Walks the wizard to step 3, sets its two boxes and clicks Install &amp; Launch.</summary>
        static void InstallFromStep3(bool desktopShortcut, bool launchNow) {
            using (var form = new SetupForm()) {
                form.Show();
                var next = Field<Button>(form, "btnNext");
                next.PerformClick();
                next.PerformClick();
                Field<CheckBox>(form, "chkDesktopShortcut").Checked = desktopShortcut;
                Field<CheckBox>(form, "chkLaunchNow").Checked = launchNow;
                next.PerformClick();
                // Install & Launch closes and disposes the form.
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void InstallAndLaunchSetsUpTheCopyBesideTheExeAndStartsIt() {
            // The wizard installs the folder it runs from, here the tests' own build output.
            string app = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            using (var install = new Install()) {
                install.Enter();
                // Old shortcuts and files are removed first, so each later check proves the wizard
                // made them. A SyriVik AI.lnk is planted here and is expected to be gone
                // afterwards.
                File.Delete(Path.Combine(Desktop, "BrimeRix.lnk"));
                File.WriteAllText(Path.Combine(Desktop, "SyriVik AI.lnk"), "");
                File.Delete(Path.Combine(app, "package-lock.json"));
                Exec("rm", "-rf " + Path.Combine(app, "data"));
                // Starts the server from the build output and waits until /api/health answers, for
                // about ten seconds at most.
                Process.Start(new ProcessStartInfo("node", "src/server.js") { UseShellExecute = false, WorkingDirectory = app });
                Assert.True(WaitFor(ServerAnswers));

                InstallFromStep3(desktopShortcut: true, launchNow: true);

                Assert.True(File.Exists(Path.Combine(app, "package-lock.json")));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    Assert.Equal(app, key.GetValue("InstallLocation"));
                // Shortcuts are read as text and must hold a TargetPath= line naming the exe in
                // the install folder.
                Assert.Contains("TargetPath=" + app + "/BrimeRix.exe", File.ReadAllText(Path.Combine(install.Dir, "BrimeRix", "BrimeRix.lnk")));
                Assert.Contains("TargetPath=" + app + "/BrimeRix-Uninstall.exe", File.ReadAllText(Path.Combine(install.Dir, "BrimeRix", "Uninstall BrimeRix.lnk")));
                Assert.Contains("TargetPath=" + app + "/BrimeRix.exe", File.ReadAllText(Path.Combine(Desktop, "BrimeRix.lnk")));
                Assert.False(File.Exists(Path.Combine(Desktop, "SyriVik AI.lnk")));
                // The install is expected to write terms_accepted.json under data.
                Assert.True(File.Exists(Path.Combine(app, "data", "terms_accepted.json")));
                Assert.True(WaitFor(() => File.Exists(install.Edge)));
                Assert.Equal("--app=http://localhost:3000", File.ReadAllText(install.Edge).Trim());
            }
        }

        [Fact]
        public void InstallWithTheDesktopBoxUntickedMakesOnlyTheStartMenuShortcuts() {
            using (var install = new Install()) {
                install.Enter();
                File.Delete(Path.Combine(Desktop, "BrimeRix.lnk"));
                InstallFromStep3(desktopShortcut: false, launchNow: false);
                // With both boxes unticked, the Start Menu shortcut is still made but no Desktop
                // one.
                Assert.True(File.Exists(Path.Combine(install.Dir, "BrimeRix", "BrimeRix.lnk")));
                Assert.False(File.Exists(Path.Combine(Desktop, "BrimeRix.lnk")));
            }
        }

        [Fact]
        public void RegisterOnlyWritesTheEntryAndShortcutsForTheExesFolder() {
            using (var install = new Install()) {
                // The child's HOME is the copy's home, so the entry lands in that home's registry
                // files and the Desktop shortcut in home/Desktop. Its working directory, the
                // copy's folder, receives the Start Menu folder.
                install.Run("BrimeRix-Setup.exe", "--register-only");
                Assert.Equal(install.App, install.RegistryValue("InstallLocation"));
                // The quiet uninstall string quotes the exe path and adds --quiet.
                Assert.Equal("\"" + install.App + "/BrimeRix-Uninstall.exe\" --quiet", install.RegistryValue("QuietUninstallString"));
                Assert.Contains("TargetPath=" + install.App + "/BrimeRix.exe", File.ReadAllText(Path.Combine(install.Home, "Desktop", "BrimeRix.lnk")));
                Assert.Contains("TargetPath=" + install.App + "/BrimeRix.exe", File.ReadAllText(Path.Combine(install.Dir, "BrimeRix", "BrimeRix.lnk")));
                Assert.True(File.Exists(Path.Combine(install.Dir, "BrimeRix", "Uninstall BrimeRix.lnk")));
            }
        }
    }
}
