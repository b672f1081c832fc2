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
                    Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Location: " + install.App);
                    Field<Button>(form, "btnCancel").PerformClick();
                    Assert.True(form.IsDisposed);
                }
                SetupForm.RegisterUninstallerForDirectory(install.App);
                Directory.CreateDirectory(Path.Combine(install.App, "data"));
                using (var form = new UninstallForm(install.App))
                using (var closer = new System.Windows.Forms.Timer { Interval = 200 }) {
                    form.Show();
                    Field<CheckBox>(form, "chkDeleteUserData").Checked = true;
                    // Closes the success message, the one other open form.
                    closer.Tick += (s, e) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form)?.Close();
                    closer.Start();
                    Field<Button>(form, "btnUninstall").PerformClick();
                    Assert.True(form.IsDisposed);
                }
                Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
                Assert.True(WaitFor(() => !Directory.Exists(install.App)));
            }
        }

        [Fact]
        public void QuietEndsTheServerAndRemovesTheInstallButKeepsTheUserData() {
            using (var install = new Install()) {
                install.Run("BrimeRix-Setup.exe", "--register-only");
                install.Run("BrimeRix.exe", "--background");
                Directory.CreateDirectory(Path.Combine(install.App, "data"));
                install.Run("BrimeRix-Uninstall.exe", "--quiet");
                Assert.False(ServerAnswers());
                Assert.Null(install.RegistryValue("InstallLocation"));
                Assert.False(File.Exists(Path.Combine(install.Home, "Desktop", "BrimeRix.lnk")));
                Assert.False(Directory.Exists(Path.Combine(install.Dir, "BrimeRix")));
                Assert.True(WaitFor(() => !File.Exists(Path.Combine(install.App, "BrimeRix.exe"))));
                Assert.False(File.Exists(Path.Combine(install.App, "package.json")));
                Assert.True(Directory.Exists(Path.Combine(install.App, "data")));
            }
        }

        [Fact]
        public void TheEntrysSourceCheckoutKeepsItsProgramFilesAndTheUninstallersToo() {
            using (var install = new Install())
            using (var source = new Install()) {
                Directory.CreateDirectory(Path.Combine(source.App, "cloud-server"));
                // The entry points the uninstaller of the other copy at the source checkout.
                install.Run(Path.Combine(source.App, "BrimeRix-Setup.exe"), "--register-only");
                install.Run("BrimeRix-Uninstall.exe", "--quiet");
                Assert.Null(install.RegistryValue("InstallLocation"));
                Thread.Sleep(3000);
                Assert.True(File.Exists(Path.Combine(source.App, "BrimeRix.exe")));
                Assert.True(File.Exists(Path.Combine(install.App, "BrimeRix.exe")));
            }
        }
    }
}
