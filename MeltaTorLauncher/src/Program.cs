/*
 * Starts a local Node.js server from the application's folder and opens it in a browser window,
 * or, given --stop, ends whatever process listens on port 3000. Main finds the folder holding the
 * server script, locates node.exe through FindExecutable, runs npm install if node_modules is
 * missing, and then starts the server only when neither IsPortOpen nor IsServerHealthy finds one
 * already up. After starting it, Main polls the same two checks before calling OpenAppWindow.
 * Passing --background suppresses message boxes and the app window, and hides npm's console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace MeltaTorLauncher {
    internal static class Program {
        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Parse custom headless arguments
            bool isBackground = false;
            bool isStop = false;
            if (args != null) {
                foreach (string arg in args) {
                    // Flags match case-insensitively in any order, and unknown arguments are
                    // ignored.
                    if (string.Equals(arg, "--background", StringComparison.OrdinalIgnoreCase)) isBackground = true;
                    if (string.Equals(arg, "--stop", StringComparison.OrdinalIgnoreCase)) isStop = true;
                }
            }

            // 1. Handle explicit silent stop request
            if (isStop) {
                // --stop wins over --background and skips every other step.
                StopPort3000();
                return;
            }

            // The trailing separator is trimmed so that combining with ".." yields the parent
            // folder. This lets the launcher sit in a subfolder next to dist or src.
            string runDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            // The search moves up only one level, and only when the parent actually holds a server
            // script. Otherwise runDir stays the launcher's own folder.
            if (!File.Exists(Path.Combine(runDir, "dist", "server.mjs")) && !File.Exists(Path.Combine(runDir, "src", "server.js"))) {
                string parentDir = Path.GetFullPath(Path.Combine(runDir, ".."));
                if (File.Exists(Path.Combine(parentDir, "dist", "server.mjs")) || File.Exists(Path.Combine(parentDir, "src", "server.js"))) {
                    runDir = parentDir;
                }
            }

            // These are checked in order before PATH, and the first file that exists wins.
            string[] commonPaths = new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "nodejs", "node.exe"),
                "C:\\Program Files\\nodejs\\node.exe"
            };

            string nodePath = FindExecutable("node.exe", commonPaths);
            if (string.IsNullOrEmpty(nodePath)) {
                if (!isBackground) {
                    MessageBox.Show(
                        "Node.js runtime was not found on this PC.\nPlease install Node.js LTS from https://nodejs.org and launch MeltaTorAI again.",
                        "MeltaTorAI", MessageBoxButtons.OK, MessageBoxIcon.Warning
                    );
                }
                return;
            }

            // Auto-install missing dependencies locally
            if (!Directory.Exists(Path.Combine(runDir, "node_modules")) && File.Exists(Path.Combine(runDir, "package.json"))) {
                // Prefers the npm.cmd beside the chosen node.exe, otherwise leaves the bare name
                // for cmd to resolve through PATH.
                string npmPath = Path.Combine(Path.GetDirectoryName(nodePath), "npm.cmd");
                if (!File.Exists(npmPath)) {
                    npmPath = "npm.cmd";
                }
                try {
                    ProcessStartInfo npmInstallInfo = new ProcessStartInfo();
                    npmInstallInfo.FileName = "cmd.exe";
                    // cmd /c strips the outer quote pair and keeps the inner quoted path, so a
                    // path with spaces survives. For example, C:\Program Files\nodejs\npm.cmd
                    // becomes /c ""C:\Program Files\nodejs\npm.cmd" install ...".
                    npmInstallInfo.Arguments = "/c \"\"" + npmPath + "\" install --omit=dev --no-audit --no-fund\"";
                    npmInstallInfo.WorkingDirectory = runDir;
                    npmInstallInfo.UseShellExecute = false;
                    npmInstallInfo.CreateNoWindow = isBackground;
                    
                    Process npmProc = Process.Start(npmInstallInfo);
                    // WaitForExit has no timeout, so the server never starts before its
                    // dependencies finish installing.
                    if (npmProc != null) {
                        // Wait for local package builds/installs to finish
                        npmProc.WaitForExit();
                    }
                } catch { }
            }
            
            // 2. If server is NOT running, launch it directly under a hidden console window
            if (!IsPortOpen(3000) && !IsServerHealthy()) {
                try {
                    // The built dist/server.mjs is preferred over src/server.js whenever both
                    // exist.
                    string mainScript = File.Exists(Path.Combine(runDir, "dist", "server.mjs")) 
                        ? "dist/server.mjs" 
                        : "src/server.js";
                        
                    ProcessStartInfo backInfo = new ProcessStartInfo();
                    backInfo.FileName = nodePath;
                    // The full path names this install in the server's command line, which the
                    // uninstaller checks before it ends the server.
                    backInfo.Arguments = "\"" + Path.Combine(runDir, mainScript) + "\"";
                    backInfo.WorkingDirectory = runDir;
                    
                    // Run the Node.js server without a visible console window
                    backInfo.CreateNoWindow = true;
                    backInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    backInfo.UseShellExecute = false;
                    
                    // The server process is neither awaited nor kept, so it keeps running after
                    // this launcher exits.
                    Process.Start(backInfo);
                } catch (Exception ex) {
                    if (!isBackground) {
                        MessageBox.Show("Failed to start MeltaTorAI background engine:\n" + ex.Message, "MeltaTorAI", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return;
                }

                // Warmup wait loop: check readiness up to 30 times
                for (int i = 0; i < 30; i++) {
                    // The loop sleeps at most 30 × 350 ms = 10.5 s, plus the time the checks take.
                    // Whether or not the server became ready, execution continues to the window
                    // step.
                    if (IsServerHealthy() || IsPortOpen(3000)) {
                        break;
                    }
                    System.Threading.Thread.Sleep(350);
                }
            }

            // 3. Open the desktop app window UNLESS this is a pure background boot
            if (!isBackground) {
                OpenAppWindow("http://localhost:3000");
            }
        }

        /// <summary>
        /// Returns the first existing candidate, then the first PATH directory containing exeName,
        /// or null if neither matches. PATH entries are trimmed and blanks skipped, and an entry
        /// that makes Path.Combine throw is skipped.
        /// </summary>
        private static string FindExecutable(string exeName, string[] commonPaths) {
            foreach (string p in commonPaths) {
                if (!string.IsNullOrEmpty(p) && File.Exists(p)) {
                    return p;
                }
            }

            string pathEnv = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string dir in pathEnv.Split(Path.PathSeparator)) {
                try {
                    if (string.IsNullOrWhiteSpace(dir)) continue;
                    string fullPath = Path.Combine(dir.Trim(), exeName);
                    if (File.Exists(fullPath)) {
                        return fullPath;
                    }
                } catch { }
            }
            return null;
        }

        /// <summary>
        /// Tries IPv4 loopback and then IPv6 loopback, waiting up to 400 ms each, so a closed port
        /// costs at most about 800 ms. A refused connection throws at EndConnect and falls through
        /// to the next host. Any listener on the port counts, not only this server.
        /// </summary>
        private static bool IsPortOpen(int port) {
            string[] hosts = new string[] { "127.0.0.1", "::1" };
            foreach (string host in hosts) {
                try {
                    using (TcpClient client = new TcpClient(host == "::1" ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork)) {
                        IAsyncResult result = client.BeginConnect(host, port, null, null);
                        bool success = result.AsyncWaitHandle.WaitOne(400); // wait up to 400ms
                        if (success) {
                            client.EndConnect(result);
                            return true;
                        }
                    }
                } catch { }
            }
            return false;
        }

        /// <summary>
        /// Only a 200 reply counts as healthy. GetResponse throws on error statuses, a timeout or a
        /// refused connection, and all of these return false.
        /// </summary>
        private static bool IsServerHealthy() {
            try {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://localhost:3000/api/health");
                request.Timeout = 2000;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Looks up the process listening on local port 3000 and force-kills it. Nothing happens
        /// when no listener is found. The launcher waits up to 4 s for PowerShell and then returns
        /// either way.
        /// </summary>
        private static void StopPort3000() {
            try {
                ProcessStartInfo info = new ProcessStartInfo(
                    "powershell.exe",
                    "-NoProfile -WindowStyle Hidden -Command \"$c = Get-NetTCPConnection -LocalPort 3000 -State Listen -ErrorAction SilentlyContinue; if ($c) { Stop-Process -Id $c.OwningProcess -Force -ErrorAction SilentlyContinue }\""
                );
                info.CreateNoWindow = true;
                info.UseShellExecute = false;
                Process proc = Process.Start(info);
                if (proc != null) {
                    proc.WaitForExit(4000);
                }
            } catch { }
        }

        private static void OpenAppWindow(string url) {
            try {
                // 1. Try Microsoft Edge in app mode (app window)
                ProcessStartInfo appInfo = new ProcessStartInfo();
                // With shell execution, the bare name msedge is resolved by the Windows shell
                // rather than by PATH alone.
                appInfo.FileName = "msedge";
                appInfo.Arguments = "--app=" + url;
                appInfo.UseShellExecute = true;
                Process.Start(appInfo);
                // Returns right after Start succeeds. Only an exception from Start falls through
                // to the default-browser attempt.
                return;
            } catch { }

            try {
                // 2. Fallback to default browser normally
                Process.Start(url);
            } catch { }
        }
    }
}
