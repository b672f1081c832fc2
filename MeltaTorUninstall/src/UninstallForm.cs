/*
 * Removes an installed app for the current user, either silently from the command line or through
 * a small confirmation dialog. Main picks the folder to act on, preferring the InstallLocation
 * recorded under the per-user uninstall registry key over the folder this executable runs from. It
 * then either calls ExecuteUninstall directly for a quiet flag or shows the form. The form's
 * Uninstall button passes that folder and the checkbox state to the same static ExecuteUninstall.
 * That method stops the local server, deletes shortcuts and the registry entry, optionally deletes
 * user data, and then hands file deletion to a delayed cmd.exe process, with each step catching
 * and discarding its own exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace MeltaTorUninstall
{
    public class UninstallForm : Form
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that Main reads the install location from and
        /// ExecuteUninstall deletes, so both uses must keep the same path.
        /// </summary>
        private const string UNINSTALL_REG_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrimeRix";
        private CheckBox chkDeleteUserData;
        private Button btnUninstall;
        private Button btnCancel;
        /// <summary>
        /// Folder the dialog acts on, fixed at construction from the path Main resolved and shown
        /// to the user in lblPath.
        /// </summary>
        private string appDir;

        /// <summary>
        /// Builds a fixed-size dialog with absolute Location and Size values and no layout panel,
        /// so moving or resizing one control means adjusting its neighbours by hand.
        /// </summary>
        public UninstallForm(string targetDir)
        {
            appDir = targetDir;
            this.Text = "Uninstall MeltaTorAI";
            this.Size = new Size(520, 300);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(15, 23, 42);
            this.ForeColor = Color.White;
            this.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // The icon comes from this executable; any failure leaves the default form icon
            // instead of stopping the dialog.
            try
            {
                this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            Label lblTitle = new Label
            {
                Text = "Uninstall MeltaTorAI from this PC?",
                Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(24, 22)
            };

            Label lblSub = new Label
            {
                Text = "This will stop the MeltaTorAI background service, remove Desktop and Start Menu shortcuts, and remove MeltaTorAI from Windows Control Panel.",
                Size = new Size(460, 48),
                ForeColor = Color.FromArgb(203, 213, 225),
                Location = new Point(24, 58)
            };

            // Unchecked by default, so data is kept unless the user opts in; its value is read
            // only when Uninstall is clicked.
            chkDeleteUserData = new CheckBox
            {
                Text = "Also delete local property database, Excel files & Chat login",
                ForeColor = Color.FromArgb(252, 165, 165),
                Font = new Font("Segoe UI", 9.2F, FontStyle.Bold),
                AutoSize = true,
                Checked = false,
                Location = new Point(26, 122)
            };

            Label lblPath = new Label
            {
                Text = "Location: " + appDir,
                Font = new Font("Consolas", 8.2F, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                Size = new Size(460, 32),
                Location = new Point(24, 158)
            };

            btnCancel = new Button
            {
                Text = "Cancel",
                Size = new Size(110, 36),
                Location = new Point(240, 206),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.White
            };
            // Cancel closes the dialog without running any uninstall step.
            btnCancel.Click += (s, e) => this.Close();

            btnUninstall = new Button
            {
                Text = "Uninstall",
                Size = new Size(125, 36),
                Location = new Point(360, 206),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                BackColor = Color.FromArgb(225, 29, 72),
                ForeColor = Color.White
            };
            btnUninstall.Click += OnConfirmUninstall;

            this.Controls.Add(lblTitle);
            this.Controls.Add(lblSub);
            this.Controls.Add(chkDeleteUserData);
            this.Controls.Add(lblPath);
            this.Controls.Add(btnCancel);
            this.Controls.Add(btnUninstall);
        }

        /// <summary>
        /// Disabling the button first stops a second click from starting another run, and DoEvents
        /// repaints the new caption before the blocking work below ties up the UI thread.
        /// </summary>
        private void OnConfirmUninstall(object sender, EventArgs e)
        {
            btnUninstall.Enabled = false;
            btnUninstall.Text = "Removing...";
            Application.DoEvents();

            // This returns as soon as the delayed cmd.exe deletion has been started, without
            // waiting for it, so the message box and Close happen while cmd is still in its
            // timeout.
            ExecuteUninstall(appDir, chkDeleteUserData.Checked);

            MessageBox.Show("MeltaTorAI has been successfully uninstalled from your computer.", 
                "MeltaTorAI Uninstaller", MessageBoxButtons.OK, MessageBoxIcon.Information);
            this.Close();
        }

        /// <summary>
        /// Runs its steps in a fixed order: stop the server, delete shortcuts, delete the registry
        /// entry, delete user data when asked, then schedule file removal. User data folders are
        /// deleted synchronously here, before cmd starts, and this happens whether or not the
        /// source guard below applies.
        /// </summary>
        public static void ExecuteUninstall(string targetDir, bool deleteUserData)
        {
            // 1. Stop background service on port 3000
            try
            {
                // This kills the process listening on local port 3000 when its command line runs
                // a script from this install folder, as the launcher starts the server. If nothing
                // such is listening, the command does nothing.
                ProcessStartInfo killInfo = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -WindowStyle Hidden -Command \"$c = Get-NetTCPConnection -LocalPort 3000 -State Listen -ErrorAction SilentlyContinue; if ($c) { $p = Get-CimInstance Win32_Process | Where-Object { $c.OwningProcess -contains $_.ProcessId -and $_.CommandLine -like '*" + Path.Combine(targetDir, "*").Replace("'", "''") + "' }; if ($p) { Stop-Process -Id $p.ProcessId -Force -ErrorAction SilentlyContinue } }\"");
                killInfo.CreateNoWindow = true;
                killInfo.UseShellExecute = false;
                var p = Process.Start(killInfo);
                // Waits at most five seconds; if PowerShell takes longer, the uninstall carries on
                // while it may still be running.
                if (p != null) p.WaitForExit(5000);
            }
            catch { }

            // 2. Delete shortcuts
            try
            {
                // All shortcut deletions share one try block, so a failure on one file skips the
                // Start Menu and Startup removals that follow it.
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string[] shortcuts = { "BrimeRix.lnk", "PropPulse AI.lnk" };
                foreach (string lnk in shortcuts)
                {
                    string f = Path.Combine(desktopPath, lnk);
                    if (File.Exists(f)) File.Delete(f);
                }

                string smDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BrimeRix");
                // Deletes the whole Start Menu program folder recursively, including anything else
                // placed inside it.
                if (Directory.Exists(smDir)) Directory.Delete(smDir, true);

                string startupPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                string[] startupShortcuts = { "BrimeRix.lnk" };
                foreach (string lnk in startupShortcuts)
                {
                    string f = Path.Combine(startupPath, lnk);
                    if (File.Exists(f)) File.Delete(f);
                }
            }
            catch { }

            // 3. Remove from Registry
            try
            {
                // throwOnMissingSubKey is false, so running the uninstaller again after the entry
                // is gone does not raise.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UNINSTALL_REG_KEY, false);
            }
            catch { }

            // 4. First, preserve or delete user data folders based on user choice
            if (deleteUserData)
            {
                string[] userFolders = { "data", "exports", "local_wa_auth" };
                foreach (string uf in userFolders)
                {
                    // Each folder has its own try, so one folder that cannot be deleted does not
                    // keep the others from being removed.
                    try
                    {
                        string p = Path.Combine(targetDir, uf);
                        if (Directory.Exists(p)) Directory.Delete(p, true);
                    }
                    catch { }
                }
            }

            // SOURCE GUARD: If we are running from a source folder (has 'src' and 'cloud-server'),
            // do NOT spawn cmd.exe to delete files, and do NOT delete shared node_modules!
            bool isSourceDir = Directory.Exists(Path.Combine(targetDir, "src")) &&
                               Directory.Exists(Path.Combine(targetDir, "cloud-server"));

            // For a source folder nothing further is removed, but the user data deletion above may
            // already have run.
            if (!isSourceDir)
            {
                // Standard installed-app cleanup
                try
                {
                    // The two-second timeout lets this uninstaller exit and release its own files
                    // before cmd deletes them. Keeping user data removes only the program files
                    // listed here. Otherwise the whole install folder is removed, when it holds the
                    // server script as an install does; any other folder keeps all but these files.
                    bool isAppDir = File.Exists(Path.Combine(targetDir, "dist", "server.mjs")) || File.Exists(Path.Combine(targetDir, "src", "server.js"));
                    // Example: with targetDir C:\App and deleteUserData false, the first branch
                    // runs and cmd deletes C:\App\dist, C:\App\node_modules, the exe and
                    // package*.json patterns and license_public.pem, leaving data, exports and
                    // local_wa_auth in place. With deleteUserData true and C:\App\dist\server.mjs
                    // present, the second branch removes C:\App entirely. Commands joined by &
                    // each run whether or not the previous one succeeded.
                    string cmdArg = !deleteUserData || !isAppDir
                        ? "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + Path.Combine(targetDir, "dist") + "\" & rmdir /s /q \"" + Path.Combine(targetDir, "node_modules") + "\" & del /f /q \"" + Path.Combine(targetDir, "BrimeRix*.exe") + "\" \"" + Path.Combine(targetDir, "package*.json") + "\" \"" + Path.Combine(targetDir, "license_public.pem") + "\""
                        : "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + targetDir + "\"";

                    ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", cmdArg);
                    // The temp folder is used as cmd's working directory because a process's
                    // current directory cannot be removed, which would block rmdir on the target.
                    psi.WorkingDirectory = Path.GetTempPath();
                    psi.CreateNoWindow = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.UseShellExecute = false;
                    // The process is started and not awaited, so this method returns at once.
                    Process.Start(psi);
                }
                catch { }
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            // The folder this executable runs from, with trailing slashes removed, is the fallback
            // target when the registry gives no usable location.
            string targetDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

            // Try reading from HKEY_CURRENT_USER
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UNINSTALL_REG_KEY))
                {
                    if (key != null)
                    {
                        string installLoc = key.GetValue("InstallLocation") as string;
                        // A recorded location is used only if the folder still exists; an empty,
                        // missing or non-string value keeps the fallback.
                        if (!string.IsNullOrEmpty(installLoc) && Directory.Exists(installLoc))
                        {
                            targetDir = installLoc;
                        }
                    }
                }
            }
            catch { }

            if (args != null)
            {
                foreach (string arg in args)
                {
                    // The first --quiet or /S flag found, in any case, uninstalls with no dialog
                    // and always keeps user data; other arguments are ignored.
                    if (arg.Equals("--quiet", StringComparison.OrdinalIgnoreCase) || 
                        arg.Equals("/S", StringComparison.OrdinalIgnoreCase))
                    {
                        ExecuteUninstall(targetDir, false);
                        return;
                    }
                }
            }

            // With no quiet flag, the uninstall runs only when the user clicks the dialog's
            // Uninstall button.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UninstallForm(targetDir));
        }
    }
}
