/*
 * Exercises the uninstaller both as a dialog in this process and as the quiet exe, checking what
 * it removes and what it leaves: the registry entry, shortcuts, the Start Menu folder, the
 * install's files, the data folder and the server on port 3000. Entries are made either by
 * SetupForm.RegisterUninstallerForDirectory in this process or by running the setup exe with
 * --register-only. The last case points an entry at a second copy whose files must survive.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using JalleLix;
using MeltaTorUninstall;
using Microsoft.Win32;
using Xunit;
using static Tests.Install;

namespace Tests {
    public class UninstallTests {
        [Fact]
        public void DialogShowsTheLocationCancelsAndUninstallsWithTheUserData() {
            using (var install = new Install()) {
                install.Enter();
                using (var form = new UninstallForm(install.App)) {
                    form.Show();
                    // The dialog shows the folder it was given in a Location label.
                    Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Location: " + install.App);
                    Field<Button>(form, "btnCancel").PerformClick();
                    Assert.True(form.IsDisposed);
                }
                void UninstallWithTheUserData(string dir) {
                    using (var form = new UninstallForm(dir))
                    using (var closer = new System.Windows.Forms.Timer { Interval = 200 }) {
                        form.Show();
                        Field<CheckBox>(form, "chkDeleteUserData").Checked = true;
                        // Closes the success message, the one other open form.
                        closer.Tick += (s, e) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form)?.Close();
                        closer.Start();
                        Field<Button>(form, "btnUninstall").PerformClick();
                        Assert.True(form.IsDisposed);
                    }
                }
                // A folder that holds no install keeps its own files.
                string other = Directory.CreateDirectory(Path.Combine(install.Dir, "downloads")).FullName;
                File.WriteAllText(Path.Combine(other, "notes.txt"), "");
                // A folder with no entry is uninstalled first; its notes.txt must still exist at
                // the end.
                UninstallWithTheUserData(other);
                SetupForm.RegisterUninstallerForDirectory(install.App);
                // A data folder gives the ticked user-data box something to delete.
                Directory.CreateDirectory(Path.Combine(install.App, "data"));
                UninstallWithTheUserData(install.App);
                Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
                // The install folder disappears only after the dialog returns, so its removal is
                // polled for.
                Assert.True(WaitFor(() => !Directory.Exists(install.App)));
                Assert.True(File.Exists(Path.Combine(other, "notes.txt")));
            }
        }

        [Fact]
        public void QuietEndsTheServerAndRemovesTheInstallButKeepsTheUserData() {
            using (var install = new Install()) {
                install.Run("BrimeRix-Setup.exe", "--register-only");
                // The server is started so the quiet uninstall can be seen ending it.
                install.Run("BrimeRix.exe", "--background");
                Directory.CreateDirectory(Path.Combine(install.App, "data"));
                install.Run("BrimeRix-Uninstall.exe", "--quiet");
                Assert.False(ServerAnswers());
                Assert.Null(install.RegistryValue("InstallLocation"));
                Assert.False(File.Exists(Path.Combine(install.Home, "Desktop", "BrimeRix.lnk")));
                Assert.False(Directory.Exists(Path.Combine(install.Dir, "BrimeRix")));
                // Files go away after the uninstaller exits, so BrimeRix.exe is polled for; data
                // stays without the user-data option.
                Assert.True(WaitFor(() => !File.Exists(Path.Combine(install.App, "BrimeRix.exe"))));
                Assert.False(File.Exists(Path.Combine(install.App, "package.json")));
                Assert.True(Directory.Exists(Path.Combine(install.App, "data")));
            }
        }

        [Fact]
        public void TheEntrysSourceCheckoutKeepsItsFilesAndAnotherProgramsServerKeepsRunning() {
            using (var install = new Install())
            using (var source = new Install())
            using (Process unrelated = Process.Start(new ProcessStartInfo("node", "-e \"require('http').createServer((q, s) => s.end()).listen(3000)\"") { UseShellExecute = false })) {
                Directory.CreateDirectory(Path.Combine(source.App, "cloud-server"));
                // The entry points the uninstaller of the other copy at the source checkout.
                install.Run(Path.Combine(source.App, "BrimeRix-Setup.exe"), "--register-only");
                Assert.True(WaitFor(ServerAnswers));
                install.Run("BrimeRix-Uninstall.exe", "--quiet");
                Assert.Null(install.RegistryValue("InstallLocation"));
                // Another program's server on port 3000 keeps running.
                Assert.True(ServerAnswers());
                // Waits three seconds so any delayed removal would have happened before the files
                // are checked.
                Thread.Sleep(3000);
                Assert.True(File.Exists(Path.Combine(source.App, "BrimeRix.exe")));
                Assert.True(File.Exists(Path.Combine(install.App, "BrimeRix.exe")));
            }
        }
    }
}
