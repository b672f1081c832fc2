/*
 * Runs the launcher from a fresh Install copy in each case and checks its effects from outside:
 * whether /api/health on port 3000 answers, whether package-lock.json appears in the copy, and
 * what the msedge stub wrote to edge.txt. Each copy is disposed at the end of its case.
 */
using System.IO;
using Xunit;
using static Tests.Install;

namespace Tests {
    public class LauncherTests {
        [Fact]
        public void StartRunsNpmStartsTheServerAndOpensTheAppWindow() {
            using (var install = new Install()) {
                // Run blocks until the launcher exits, so the server is expected to answer as soon
                // as Run returns.
                install.Run("BrimeRix.exe");
                Assert.True(ServerAnswers());
                Assert.True(File.Exists(Path.Combine(install.App, "package-lock.json")));
                // WaitFor polls up to 50 times at 200 ms, about ten seconds, for the msedge stub's
                // file.
                Assert.True(WaitFor(() => File.Exists(install.Edge)));
                // Trim drops the newline that the stub's echo adds.
                Assert.Equal("--app=http://localhost:3000", File.ReadAllText(install.Edge).Trim());
            }
        }

        [Fact]
        public void BackgroundStartsTheServerWithoutAWindow() {
            using (var install = new Install()) {
                install.Run("BrimeRix.exe", "--background");
                Assert.True(ServerAnswers());
                Assert.False(File.Exists(install.Edge));
            }
        }

        [Fact]
        public void StopEndsTheServer() {
            using (var install = new Install()) {
                install.Run("BrimeRix.exe", "--background");
                Assert.True(ServerAnswers());
                install.Run("BrimeRix.exe", "--stop");
                Assert.False(ServerAnswers());
            }
        }

        [Fact]
        public void WithoutNodeNothingStarts() {
            using (var install = new Install()) {
                // This PATH leaves out both the copy's bin folder and the stubs folder.
                install.Run("BrimeRix.exe", "--background", "/usr/bin:/bin");
                Assert.False(ServerAnswers());
                Assert.False(File.Exists(Path.Combine(install.App, "package-lock.json")));
            }
        }

        [Fact]
        public void FromASubfolderTheServerInTheParentRuns() {
            using (var install = new Install()) {
                Directory.CreateDirectory(Path.Combine(install.App, "launcher"));
                File.Copy(Path.Combine(install.App, "BrimeRix.exe"), Path.Combine(install.App, "launcher", "BrimeRix.exe"));
                // Run joins this relative path onto App, so the exe starts from app/launcher while
                // the server and lock file are expected in app.
                install.Run(Path.Combine("launcher", "BrimeRix.exe"), "--background");
                Assert.True(ServerAnswers());
                Assert.True(File.Exists(Path.Combine(install.App, "package-lock.json")));
            }
        }
    }
}
