using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// The tests share port 3000, the X display and the process's PATH, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    /// <summary>
    /// A copy of install/ in a temp folder, with a home of its own, started as a user starts it:
    /// stubs/ first on PATH, behind a folder whose msedge writes down the address it is asked to open.
    /// </summary>
    class Install : IDisposable {
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrimeRix";
        static readonly string UserPath = Environment.GetEnvironmentVariable("PATH");
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "brimerix-" + Guid.NewGuid().ToString("N"));
        public string App => Path.Combine(Dir, "app");
        public string Home => Path.Combine(Dir, "home");
        public string Edge => Path.Combine(Dir, "edge.txt");
        public string SearchPath => Path.Combine(Dir, "bin") + ":" + Path.Combine(Root, "stubs") + ":" + UserPath;

        public Install() {
            Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
            Directory.CreateDirectory(Path.Combine(Dir, "bin"));
            File.WriteAllText(Path.Combine(Dir, "bin", "msedge"), "#!/bin/sh\necho \"$@\" > " + Edge + "\n");
            Exec("chmod", "+x " + Path.Combine(Dir, "bin", "msedge"));
            Exec("cp", "-r " + Path.Combine(Root, "install") + " " + App);
        }

        /// <summary>Starts one of the built programs from the copy and waits for it to end.</summary>
        public void Run(string exe, string args = "", string searchPath = null) {
            var psi = new ProcessStartInfo(Path.Combine(App, exe), args) { UseShellExecute = false, WorkingDirectory = Dir };
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["PATH"] = searchPath ?? SearchPath;
            using (Process p = Process.Start(psi)) Assert.True(p.WaitForExit(60000));
        }

        /// <summary>For dialogs driven in this process: its PATH, and the current folder that holds the Start Menu.</summary>
        public void Enter() {
            Environment.SetEnvironmentVariable("PATH", SearchPath);
            Environment.CurrentDirectory = Dir;
        }

        /// <summary>A value of the uninstall entry in the registry files of the copy's home.</summary>
        public string RegistryValue(string name) {
            string file = Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/brimerix/values.xml");
            return File.Exists(file) ? XDocument.Load(file).Root.Elements("value").Single(v => (string)v.Attribute("name") == name).Value : null;
        }

        /// <summary>A control of a dialog, by the name of its field.</summary>
        public static T Field<T>(object form, string name) =>
            (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        public static void Exec(string file, string args) {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })) p.WaitForExit(60000);
        }

        public static bool ServerAnswers() {
            try {
                using (var client = new WebClient()) client.DownloadString("http://localhost:3000/api/health");
                return true;
            } catch (WebException) {
                return false;
            }
        }

        public static bool WaitFor(Func<bool> done) {
            for (int i = 0; i < 50 && !done(); i++) Thread.Sleep(200);
            return done();
        }

        public void Dispose() {
            Exec(Path.Combine(Root, "stubs", "powershell.exe"), "-LocalPort 3000");
            Exec("rm", "-rf " + Dir);
        }
    }
}
