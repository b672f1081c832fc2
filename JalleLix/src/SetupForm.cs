/*
 * Runs a three-step setup wizard and then, on the final step, installs Node packages, writes a
 * per-user uninstall registry entry, creates shortcuts, notifies a local server and can launch the
 * app. The constructor resolves appDir before it builds any control, because the logo lookup and
 * every later install path depend on it. Header, footer and content panels are built in that
 * order, and ShowStep(1) then sets the visible panel and the button state. currentStep is the one
 * shared position that Back, Next and the consent checkbox handler all read. Main also has a
 * headless "--register-only" mode that writes the same registry entry and shortcuts for the exe's
 * own folder without showing the form.
 */
using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JalleLix {
    public class SetupForm : Form {
        /// <summary>
        /// Used in both the window title and the DisplayVersion registry value, so the two always
        /// match.
        /// </summary>
        const string APP_VERSION = "3.1.21";
        /// <summary>
        /// Opened under Registry.CurrentUser in RegisterUninstallerForDirectory, so the uninstall
        /// entry is per-user.
        /// </summary>
        const string UNINSTALL_REG_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrimeRix";

        Panel headerPanel, contentPanel, footerPanel;
        Label titleLabel, subtitleLabel;
        Button btnNext, btnBack, btnCancel;
        
        /// <summary>
        /// Only one step panel is visible at a time, and ShowStep is what switches between them.
        /// </summary>
        Panel step1Panel, step2Panel, step3Panel;
        CheckBox chkAcceptDpdp, chkDesktopShortcut, chkLaunchNow;
        /// <summary>
        /// Stays within 1 to 3. Back is hidden on step 1, so it never asks for step 0. Next on step
        /// 3 runs the install instead of advancing, so step 4 is never requested.
        /// </summary>
        int currentStep = 1;
        /// <summary>
        /// Set to either the exe's folder or its parent in the constructor. All install, shortcut
        /// and registry paths are built from it.
        /// </summary>
        string appDir;

        public SetupForm() {
            // Trimming the trailing separator keeps the stored path clean when it is written into
            // InstallLocation and the shortcut scripts.
            string exeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            appDir = exeDir;
            // A folder counts as the app folder if it has dist\server.mjs or src\server.js. For
            // example, with the exe in C:\App\bin and the server at C:\App\dist\server.mjs, bin
            // has neither file but C:\App does, so appDir becomes C:\App. If neither folder has a
            // marker, appDir stays the exe folder.
            if (!File.Exists(Path.Combine(appDir, "dist", "server.mjs")) && !File.Exists(Path.Combine(appDir, "src", "server.js"))) {
                string parentDir = Path.GetFullPath(Path.Combine(exeDir, ".."));
                if (File.Exists(Path.Combine(parentDir, "dist", "server.mjs")) || File.Exists(Path.Combine(parentDir, "src", "server.js"))) appDir = parentDir;
            }

            this.Text = "BrimeRix v" + APP_VERSION + " — Setup & DPDP Act Compliance Wizard";
            this.Size = new Size(780, 600);
            this.MinimumSize = new Size(780, 600);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(15, 23, 42);
            this.ForeColor = Color.White;
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            // If the icon cannot be extracted, the window keeps the default icon and setup
            // continues.
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // ShowStep reads the labels, buttons and panels, so it must run after all three
            // builders have created them.
            BuildHeader();
            BuildFooter();
            BuildContentPanels();
            ShowStep(1);
        }

        private void BuildHeader() {
            headerPanel = new Panel {
                Dock = DockStyle.Top,
                Height = 76,
                BackColor = Color.FromArgb(9, 13, 26),
                Padding = new Padding(22, 14, 22, 10)
            };

            PictureBox logo = new PictureBox {
                Size = new Size(46, 46),
                Location = new Point(20, 15),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            try {
                string logoPath = Path.Combine(appDir, "dist", "public", "logo.png");
                // Tries dist\public\logo.png first, then public\logo.png, then the window icon.
                // Any load error leaves the picture box empty.
                string altLogo = File.Exists(logoPath) ? logoPath : Path.Combine(appDir, "public", "logo.png");
                if (File.Exists(altLogo)) logo.Image = Image.FromFile(altLogo);
                else if (this.Icon != null) logo.Image = this.Icon.ToBitmap();
            } catch { }

            // UseMnemonic is false so each '&' in the text is shown literally and is not turned
            // into an access-key underline.
            titleLabel = new Label {
                UseMnemonic = false,
                Text = "BrimeRix — Step 1 of 3: Terms & Conditions (DPDP Act, 2023)",
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.FromArgb(129, 140, 248),
                AutoSize = true,
                Location = new Point(78, 14)
            };

            subtitleLabel = new Label {
                UseMnemonic = false,
                Text = "Please review and accept the End-User License Agreement & India DPDP Act, 2023 compliance terms.",
                Font = new Font("Segoe UI", 9.2f, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                AutoSize = true,
                Location = new Point(78, 44)
            };

            headerPanel.Controls.Add(logo);
            headerPanel.Controls.Add(titleLabel);
            headerPanel.Controls.Add(subtitleLabel);
            this.Controls.Add(headerPanel);
        }

        private void BuildFooter() {
            footerPanel = new Panel {
                Dock = DockStyle.Bottom,
                Height = 64,
                BackColor = Color.FromArgb(9, 13, 26)
            };

            btnCancel = new Button {
                Text = "Cancel",
                Size = new Size(100, 36),
                Location = new Point(22, 14),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.White
            };
            // Closes the form without running any install step. Nothing has been written at this
            // point.
            btnCancel.Click += (s, e) => { this.Close(); };

            btnBack = new Button {
                Text = "← Back",
                Size = new Size(110, 36),
                Location = new Point(410, 14),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.White
            };
            // Back is only visible from step 2 onward, so currentStep - 1 is always at least 1.
            btnBack.Click += (s, e) => { ShowStep(currentStep - 1); };

            btnNext = new Button {
                UseMnemonic = false,
                Text = "Next: Step-by-Step Guide →",
                Size = new Size(210, 36),
                Location = new Point(530, 14),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                BackColor = Color.FromArgb(79, 70, 229),
                ForeColor = Color.White
            };
            // One handler serves both advancing and the final install. OnNextClicked decides which
            // to do from currentStep.
            btnNext.Click += OnNextClicked;

            footerPanel.Controls.Add(btnCancel);
            footerPanel.Controls.Add(btnBack);
            footerPanel.Controls.Add(btnNext);
            this.Controls.Add(footerPanel);
        }

        /// <summary>
        /// All three step panels fill the same content panel and sit on top of each other. Their
        /// Visible flags, set in ShowStep, decide which one shows.
        /// </summary>
        private void BuildContentPanels() {
            contentPanel = new Panel {
                Dock = DockStyle.Fill,
                Padding = new Padding(22, 16, 22, 16)
            };

            // STEP 1: EULA & DPDP
            step1Panel = new Panel { Dock = DockStyle.Fill };
            TextBox eulaBox = new TextBox {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(9, 13, 26),
                ForeColor = Color.FromArgb(226, 232, 240),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 9.2f, FontStyle.Regular),
                Location = new Point(0, 0),
                Size = new Size(718, 355),
                Text = 
@"BRIMERIX — END-USER LICENSE AGREEMENT (EULA) & DPDP ACT, 2023 COMPLIANCE
============================================================================

1. DIGITAL PERSONAL DATA PROTECTION (DPDP) ACT, 2023 (INDIA) COMPLIANCE
-----------------------------------------------------------------------
a) Role of the User (Data Fiduciary): By installing and operating BrimeRix
   on your computer, you act as the Data Fiduciary in respect of broker contact
   numbers and property listings from property WhatsApp groups (15+ members).

b) Strict 15+ Member Property Group Guarantee (Zero Private Chats): BrimeRix
   ONLY reads property WhatsApp groups having 15+ members after verifying the
   group name contains property indicators. It NEVER reads private 1-on-1 chats
   or any group with fewer than 15 members.

c) 100% Local Data Storage & Security Safeguards: All extracted listings, phone
   numbers, and matches are stored strictly on your local PC in './data/meltator_local.db'
   and './exports/Properties_Output.xlsx'.

d) Right to Erasure & Control Panel Uninstall: You can wipe extracted rows inside
   the app or uninstall BrimeRix anytime from Windows Control Panel -> Programs.

2. PASSIVE ZERO-BAN ARCHITECTURE
--------------------------------
BrimeRix runs a 100% passive read-only listener (never sends messages, read
receipts, or online status updates).

3. FREE TRIAL & GOOGLE PAY QR SUBSCRIPTION
------------------------------------------
- First 15 users receive a 14-Day Free Trial; 5-Day Free Trial thereafter.
- Trial timer starts ONLY when your WhatsApp Chat account is connected.
- Plans start at Rs. 499/month or Rs. 4,990/year via Google Pay / UPI QR."
            };

            // Starts checked, so Next is already enabled the first time step 1 is shown.
            chkAcceptDpdp = new CheckBox {
                UseMnemonic = false,
                Text = "I have read and agree to the Terms & Conditions and India's Digital Personal Data Protection (DPDP) Act, 2023.",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(52, 211, 153),
                AutoSize = true,
                Checked = true,
                Location = new Point(2, 370)
            };
            // Only changes Next while step 1 is showing. ShowStep(1) reads Checked again when the
            // user comes back via Back, so the two stay consistent.
            chkAcceptDpdp.CheckedChanged += (s, e) => { if (currentStep == 1) btnNext.Enabled = chkAcceptDpdp.Checked; };

            step1Panel.Controls.Add(eulaBox);
            step1Panel.Controls.Add(chkAcceptDpdp);

            // STEP 2: STEP-BY-STEP GUIDE
            step2Panel = new Panel { Dock = DockStyle.Fill };
            TextBox guideBox = new TextBox {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(9, 13, 26),
                ForeColor = Color.FromArgb(226, 232, 240),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9.8f, FontStyle.Regular),
                Location = new Point(0, 0),
                Size = new Size(718, 400),
                Text =
@"COMPLETE STEP-BY-STEP GUIDE — HOW BRIMERIX WORKS
====================================================

STEP 1: SIGN IN & LINK WHATSAPP VIA QR CODE
  • Sign in with your Mobile Number or Email + Password (or Free Email OTP).
  • Scan the QR code — your free trial countdown starts ONLY after WhatsApp connects.

STEP 2: 15+ MEMBER PROPERTY GROUPS ONLY (ZERO PRIVATE CHATS)
  • BrimeRix checks if the group name has property indicators and 15+ members.
  • It NEVER opens or reads your private 1-on-1 chats or groups below 15 members.

STEP 3: AUTOMATIC 16-COLUMN EXTRACTION & +/- 5% DEAL MATCHMAKER
  • Every property group message is structured into 16 clean fields.
  • Add '+ Add My Inventory' or '+ Add My Requirement' to get instant +/-5% Deal Matches!

STEP 4: UNINSTALL ANYTIME FROM WINDOWS CONTROL PANEL
  • BrimeRix registers cleanly in Windows Control Panel -> Programs and Features
    (and Settings -> Installed Apps) so you can manage or uninstall it in 1 click."
            };

            step2Panel.Controls.Add(guideBox);

            // STEP 3: SUBSCRIPTION & FINISH SETUP
            step3Panel = new Panel { Dock = DockStyle.Fill };
            // Unlike the other two text boxes, this one has no scroll bars, so its text must fit
            // within the fixed 250-pixel height.
            TextBox priceBox = new TextBox {
                Multiline = true,
                ReadOnly = true,
                BackColor = Color.FromArgb(9, 13, 26),
                ForeColor = Color.FromArgb(253, 224, 71),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 10.0f, FontStyle.Regular),
                Location = new Point(0, 0),
                Size = new Size(718, 250),
                Text =
@"FREE TRIAL & GOOGLE PAY QR PLANS
================================

• FREE TRIAL: 14 Days Free for first 15 users • 5 Days Free thereafter.
• FAIR-START TIMER: Starts ONLY when WhatsApp Chat is connected!
• STRICT PRIVACY: Only reads 15+ member property groups (never private chats).

• PLANS (Pay via Google Pay QR after trial • Instant Auto-Receipt):
   1) BRIMERIX PRO — MONTHLY : Rs. 499 / month (1 City + 1 Mobile Screen)
   2) BRIMERIX PRO — ANNUAL  : Rs. 4,990 / year (2 Months Free — Save Rs. 998)
   3) EXTRA MOBILE ADD-ON      : +Rs. 199 / month per additional mobile
   4) EXTRA CITY ADD-ON        : +Rs. 99 / month per city (or Rs. 990 / year)"
            };

            // Only the desktop shortcut depends on this box. OnNextClicked creates the Start Menu
            // shortcuts and the registry entry whether or not it is checked.
            chkDesktopShortcut = new CheckBox {
                UseMnemonic = false,
                Text = "Create 'BrimeRix' Shortcut on Desktop & Start Menu (+ Register in Control Panel)",
                Font = new Font("Segoe UI", 9.8f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Checked = true,
                Location = new Point(4, 275)
            };

            // Controls only whether something is started after install. If it is checked, either
            // the exe or the local address is opened.
            chkLaunchNow = new CheckBox {
                UseMnemonic = false,
                Text = "Launch BrimeRix Now after finishing setup",
                Font = new Font("Segoe UI", 9.8f, FontStyle.Bold),
                ForeColor = Color.FromArgb(129, 140, 248),
                AutoSize = true,
                Checked = true,
                Location = new Point(4, 315)
            };

            step3Panel.Controls.Add(priceBox);
            step3Panel.Controls.Add(chkDesktopShortcut);
            step3Panel.Controls.Add(chkLaunchNow);

            contentPanel.Controls.Add(step1Panel);
            contentPanel.Controls.Add(step2Panel);
            contentPanel.Controls.Add(step3Panel);
            this.Controls.Add(contentPanel);
            // Docking lays out controls in reverse z-order. Bringing the Fill panel to the front
            // makes the header and footer claim their space first, and the content takes what
            // remains.
            contentPanel.BringToFront();
        }

        /// <summary>
        /// Sets currentStep, shows the matching panel and rewrites the header and Next text. A
        /// value outside 1 to 3 hides all panels and leaves the texts unchanged.
        /// </summary>
        private void ShowStep(int step) {
            currentStep = step;
            step1Panel.Visible = (step == 1);
            step2Panel.Visible = (step == 2);
            step3Panel.Visible = (step == 3);
            btnBack.Visible = (step > 1);

            if (step == 1) {
                titleLabel.Text = "BrimeRix — Step 1 of 3: Terms & Conditions (DPDP Act, 2023)";
                subtitleLabel.Text = "Please review and accept the End-User License Agreement & India DPDP Act, 2023 compliance terms.";
                btnNext.Text = "Next: Step-by-Step Guide →";
                btnNext.BackColor = Color.FromArgb(79, 70, 229);
                // On step 1, Next follows the checkbox. If the user unchecked it, went forward is
                // impossible, and any return via Back re-reads it, so Next stays disabled until it
                // is checked again.
                btnNext.Enabled = chkAcceptDpdp.Checked;
            } else if (step == 2) {
                titleLabel.Text = "BrimeRix — Step 2 of 3: Complete Step-by-Step Guide";
                subtitleLabel.Text = "Learn how BrimeRix extracts Chat property messages & matches deals within ±5% budget.";
                btnNext.Text = "Next: Free Trial & Finish →";
                btnNext.BackColor = Color.FromArgb(79, 70, 229);
                btnNext.Enabled = true;
            } else if (step == 3) {
                titleLabel.Text = "BrimeRix — Step 3 of 3: Free Trial (Starts on WA Connect) & Finish";
                subtitleLabel.Text = "Installs runtime packages if needed, registers Control Panel Uninstall & launches BrimeRix.";
                btnNext.Text = "Install & Launch BrimeRix";
                btnNext.BackColor = Color.FromArgb(16, 185, 129);
                btnNext.Enabled = true;
            }
        }

        private void OnNextClicked(object sender, EventArgs e) {
            if (currentStep < 3) {
                ShowStep(currentStep + 1);
            } else {
                // Disabling Next first stops a second click from starting a second install while
                // the synchronous work below runs.
                btnNext.Enabled = false;
                btnNext.Text = "Installing...";
                // Lets the button repaint with "Installing..." before the blocking steps below
                // take over the UI thread.
                Application.DoEvents();

                // Runs first and waits for npm to finish, so the registration and the launch that
                // follow see the installed node_modules.
                EnsureNodeDependenciesInstalled();

                // Register in Windows Control Panel + Start Menu
                RegisterControlPanelUninstaller();
                // Created on every install, whatever chkDesktopShortcut says.
                CreateStartMenuShortcuts();

                if (chkDesktopShortcut.Checked) {
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    CreateShortcut(Path.Combine(desktop, "BrimeRix.lnk"), Path.Combine(appDir, "BrimeRix.exe"), appDir, "BrimeRix — Real Estate Deal Matchmaker");
                }
                try {
                    // Deletes a desktop shortcut with another fixed name if one is present. Any
                    // failure is ignored.
                    string oldShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SyriVik AI.lnk");
                    if (File.Exists(oldShortcut)) File.Delete(oldShortcut);
                } catch { }

                // Posts an empty JSON object to the local server. The timeout is short and errors
                // are swallowed, so if no server is listening, setup just continues.
                TryPostApi("http://localhost:3000/api/terms/accept", "{}");

                if (chkLaunchNow.Checked) {
                    // If the app exe is missing, the local address is opened with the default
                    // handler instead.
                    string launchExe = Path.Combine(appDir, "BrimeRix.exe");
                    if (File.Exists(launchExe)) Process.Start(launchExe);
                    else Process.Start("http://localhost:3000");
                }

                // Closing the only form ends Application.Run in Main, which ends the process after
                // any launch.
                this.Close();
            }
        }

        /// <summary>Runs npm install --omit=dev if node_modules is missing and package.json exists.</summary>
        private void EnsureNodeDependenciesInstalled() {
            // Any existing node_modules folder counts as installed, whatever it contains. Without
            // package.json there is nothing to install, so it returns as well.
            if (Directory.Exists(Path.Combine(appDir, "node_modules"))) return;
            if (!File.Exists(Path.Combine(appDir, "package.json"))) return;
            try {
                string npmPath = @"C:\Program Files\nodejs\npm.cmd";
                // Uses the default Node install path when it exists. Otherwise it leaves finding
                // npm.cmd to the PATH search.
                if (!File.Exists(npmPath)) npmPath = "npm.cmd";
                // cmd /c drops the outermost pair of quotes, which leaves the quoted npm path
                // intact. So /c ""C:\Program Files\nodejs\npm.cmd" install ..." runs the path with
                // its space as a single command.
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", $"/c \"\"{npmPath}\" install --omit=dev --no-audit --no-fund\"");
                // npm reads package.json from and installs into the working directory, so this
                // must be appDir.
                psi.WorkingDirectory = appDir;
                psi.UseShellExecute = false;
                // No timeout is given, so the UI thread blocks for as long as npm runs. A start
                // failure is swallowed and setup continues without packages.
                Process p = Process.Start(psi);
                // Waits until npm has finished, so the app is not launched on a partial
                // node_modules.
                if (p != null) p.WaitForExit();
            } catch { }
        }

        /// <summary>
        /// Static so Main's register-only path can call it without creating a form. CreateSubKey
        /// also opens an existing key, so each run overwrites the same values.
        /// </summary>
        public static void RegisterUninstallerForDirectory(string targetDir) {
            try {
                string exePath = Path.Combine(targetDir, "BrimeRix.exe");
                string unExe = Path.Combine(targetDir, "BrimeRix-Uninstall.exe");
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UNINSTALL_REG_KEY)) {
                    // Returns quietly if the key could not be created or opened.
                    if (key == null) return;
                    key.SetValue("DisplayName", "BrimeRix", RegistryValueKind.String);
                    key.SetValue("DisplayVersion", APP_VERSION, RegistryValueKind.String);
                    key.SetValue("Publisher", "BrimeRix", RegistryValueKind.String);
                    // ",0" picks the first icon resource inside the exe for the Programs list.
                    key.SetValue("DisplayIcon", exePath + ",0", RegistryValueKind.String);
                    key.SetValue("InstallLocation", targetDir, RegistryValueKind.String);
                    // Stored as an eight-digit year-month-day string taken from the local clock at
                    // registration time.
                    key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
                    // The quotes keep a path with spaces together as one token. The quiet variant
                    // below adds --quiet after the closing quote.
                    key.SetValue("UninstallString", "\"" + unExe + "\"", RegistryValueKind.String);
                    key.SetValue("QuietUninstallString", "\"" + unExe + "\" --quiet", RegistryValueKind.String);
                    key.SetValue("URLInfoAbout", "https://brimerix.example", RegistryValueKind.String);
                    // NoModify and NoRepair set to 1 hide the Change and Repair options, leaving
                    // only Uninstall.
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    key.SetValue("EstimatedSize", 85000, RegistryValueKind.DWord);
                }
            } catch { }
        }

        /// <summary>
        /// Registers appDir, which may be the exe's parent folder, unlike the register-only path in
        /// Main.
        /// </summary>
        private void RegisterControlPanelUninstaller() {
            RegisterUninstallerForDirectory(appDir);
        }

        private void CreateStartMenuShortcuts() {
            try {
                // Programs is the current user's Start Menu Programs folder. CreateDirectory does
                // nothing if the folder already exists.
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string folder = Path.Combine(programs, "BrimeRix");
                Directory.CreateDirectory(folder);
                CreateShortcut(Path.Combine(folder, "BrimeRix.lnk"), Path.Combine(appDir, "BrimeRix.exe"), appDir, "Launch BrimeRix");
                string unExe = Path.Combine(appDir, "BrimeRix-Uninstall.exe");
                // The uninstall shortcut is added only when the uninstaller exe is present. The
                // launch shortcut is created even if BrimeRix.exe is missing.
                if (File.Exists(unExe))
                    CreateShortcut(Path.Combine(folder, "Uninstall BrimeRix.lnk"), unExe, appDir, "Uninstall BrimeRix");
            } catch { }
        }

        /// <summary>
        /// A fire-and-forget POST. The response is disposed unread, and any failure is ignored,
        /// including a refused connection, a timeout or an error status, which GetResponse raises
        /// as a WebException.
        /// </summary>
        private void TryPostApi(string url, string jsonBody) {
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                // The 1500 ms timeout covers both opening the request stream and waiting for the
                // response.
                req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 1500;
                byte[] data = Encoding.UTF8.GetBytes(jsonBody);
                // HttpWebRequest needs ContentLength set before the request stream is opened and
                // written.
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) { }
            } catch { }
        }

        /// <summary>
        /// Writes a temporary VBScript that asks WScript.Shell to create and save a .lnk file, runs
        /// it with wscript.exe, then deletes the script. Each argument is placed inside double
        /// quotes, so it becomes a VBScript string literal.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string targetExe, string workingDir, string description) {
            try {
                // The first 8 hex characters of a new GUID give each call its own script name in
                // the temp folder.
                string vbsPath = Path.Combine(Path.GetTempPath(), "create_brimerix_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".vbs");
                string vbsContent =
                    "Set oWS = WScript.CreateObject(\"WScript.Shell\")\r\n" +
                    "Set oLink = oWS.CreateShortcut(\"" + shortcutPath + "\")\r\n" +
                    "oLink.TargetPath = \"" + targetExe + "\"\r\n" +
                    "oLink.WorkingDirectory = \"" + workingDir + "\"\r\n" +
                    "oLink.IconLocation = \"" + targetExe + ",0\"\r\n" +
                    "oLink.Description = \"" + description + "\"\r\n" +
                    "oLink.Save\r\n";
                File.WriteAllText(vbsPath, vbsContent);
                ProcessStartInfo si = new ProcessStartInfo("wscript.exe", "\"" + vbsPath + "\"");
                si.CreateNoWindow = true; si.UseShellExecute = false;
                Process p = Process.Start(si);
                // Waits at most 3000 ms before deleting the script. Errors in any step are
                // swallowed, so a missing .lnk is the only sign of failure.
                if (p != null) p.WaitForExit(3000);
                File.Delete(vbsPath);
            } catch { }
        }

        /// <summary>
        /// WinForms requires a single-threaded apartment for its UI thread and common dialogs.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            // Matched case-insensitively, so "--Register-Only" also triggers the headless mode.
            // Any other first argument shows the wizard.
            if (args != null && args.Length > 0 && string.Equals(args[0], "--register-only", StringComparison.OrdinalIgnoreCase)) {
                // Uses the exe's own folder directly, without the parent-folder check the
                // constructor applies to appDir.
                string tgt = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                RegisterUninstallerForDirectory(tgt);
                // In this mode the desktop shortcut is always created. The wizard creates it only
                // when its checkbox is checked.
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BrimeRix.lnk"),
                    Path.Combine(tgt, "BrimeRix.exe"), tgt, "BrimeRix — Real Estate Deal Matchmaker");
                // Does the same as CreateStartMenuShortcuts but with tgt, because that method
                // needs a form instance for appDir.
                try {
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BrimeRix");
                    Directory.CreateDirectory(folder);
                    CreateShortcut(Path.Combine(folder, "BrimeRix.lnk"), Path.Combine(tgt, "BrimeRix.exe"), tgt, "Launch BrimeRix");
                    string unExe = Path.Combine(tgt, "BrimeRix-Uninstall.exe");
                    if (File.Exists(unExe))
                        CreateShortcut(Path.Combine(folder, "Uninstall BrimeRix.lnk"), unExe, tgt, "Uninstall BrimeRix");
                } catch { }
                // Returns before any window is created, so the process exits after registering.
                return;
            }
            // Must be called before any control is created for the visual styles to apply to the
            // whole wizard.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }
    }
}
