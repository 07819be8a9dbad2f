/*
 * Drives the launcher's jobs end to end: install through Updater and Setup.Finish, update through
 * a MainForm on its own UI thread with Program.Auto set, cancelling a download by closing that
 * form, starting the game with the server unreachable, and uninstalling through Setup.Uninstall.
 * Most cases work in a fresh temp folder from Env.NewDir and serve release files from a
 * TestServer, with manifest bodies built by Env.Body and TestServer.Add. Message boxes are
 * answered from a background thread by Env.Answer, which must be armed before the call that shows
 * the box. Game starts are checked through the game-started.txt the game program appends in its
 * working folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PelneTor.Tests
{
    /// <summary>The jobs of jobs.md, through the code as Program and MainForm join it. Install and
    /// update begin behind the signature check: the maker's key is not here.</summary>
    public class JobTests
    {
        /// <summary>
        /// Current-user registry path where Setup.Finish writes the uninstall entry; the cases read
        /// it back and delete it so later cases start without it.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SyroRio";

        /// <summary>
        /// Polls up to 100 times at 100 ms, about 10 s, for the game's file, then waits 200 ms more
        /// so a write in progress can finish before reading; an empty result makes the caller's
        /// equality assert fail with a visible difference.
        /// </summary>
        static string GameStarts(string dir)
        {
            string p = Path.Combine(dir, "game-started.txt");
            for (int i = 0; i < 100 && !File.Exists(p); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            return File.Exists(p) ? File.ReadAllText(p) : "";
        }

        [Fact]
        public void InstallFetchesTheListsFilesAndRegistersTheUninstallEntry()
        {
            // A space in the folder name checks that the uninstall command still quotes the
            // launcher path correctly.
            string dir = Path.Combine(Env.NewDir(), "ObvoDex Remastered");
            Directory.CreateDirectory(dir);
            using (TestServer server = new TestServer())
            {
                string body = Env.Body("5", "127.0.0.1",
                    server.Add("ObvoDex Remastered.exe", File.ReadAllBytes(Env.Built("ObvoDex Remastered.exe"))),
                    server.Add("ObvoDex.exe", File.ReadAllBytes(Env.Built("ObvoDex.exe"))),
                    server.Add("Config/Config.json", Env.Bytes("{ \"host_ip\": \"0.0.0.0\" }"), keep: true));
                // MainForm.Work from here on, after Manifest.Download.
                Updater up = new Updater(dir, server.BaseUrl) { Remote = Manifest.ParseBody(body) };
                // Compare against the empty folder marks every file as needed, Run fetches them
                // with progress ignored, and only then does the downloaded Config.json exist for
                // EnsureHostIp to rewrite.
                up.Compare();
                up.Run(delegate { });
                up.EnsureHostIp();
                Setup.Finish(dir, false, false);

                Assert.Equal("{ \"host_ip\": \"127.0.0.1\" }", File.ReadAllText(Path.Combine(dir, "Config", "Config.json")));
                // The installed list is the release body byte for byte, which later Compare calls
                // read back.
                Assert.Equal(body, File.ReadAllText(Path.Combine(dir, "syrorio-installed.txt")));
                string exe = Path.Combine(dir, "ObvoDex Remastered.exe");
                Assert.Equal(File.ReadAllBytes(Env.Built("ObvoDex Remastered.exe")), File.ReadAllBytes(exe));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                {
                    // The path is quoted because the install folder name holds a space.
                    Assert.Equal("\"" + exe + "\" /uninstall", k.GetValue("UninstallString"));
                    Assert.Equal(dir, k.GetValue("InstallLocation"));
                    Assert.Equal("5", k.GetValue("DisplayVersion"));
                }
                // Passing false keeps a missing key from throwing, so this cleanup never fails the
                // case on its own.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            }
        }

        [Fact]
        public void UpdateFormFetchesTheNeededFilesAndStartsTheGame()
        {
            string dir = Env.NewDir();
            File.Copy(Env.Built("ObvoDex.exe"), Path.Combine(dir, "ObvoDex.exe"));
            // The old data.pak matches the hash the installed list below records for it.
            File.WriteAllText(Path.Combine(dir, "data.pak"), "old");
            using (TestServer server = new TestServer())
            {
                string game = server.Add("ObvoDex.exe", File.ReadAllBytes(Env.Built("ObvoDex.exe")));
                // Version 1 and version 2 share the game line and differ only in data.pak, and the
                // disk matches version 1, so Compare needs exactly one file.
                File.WriteAllText(Path.Combine(dir, "syrorio-installed.txt"), Env.Body("1", "", game, server.Add("data.pak", Env.Bytes("old"))));
                string body = Env.Body("2", "", game, server.Add("data.pak", Env.Bytes("new data")));
                // Program.Main from here on, after Manifest.Download; /auto presses UPDATE LADEN.
                Updater u = new Updater(dir, server.BaseUrl) { Remote = Manifest.ParseBody(body) };
                u.Compare();
                Assert.Single(u.Needed);
                // Auto lets the form go ahead without a click; it is reset in finally so later
                // cases see the normal form.
                Program.Auto = true;
                // The form gets the already compared Updater through Prepared and runs its own
                // message loop on a background thread, so a form that never closes cannot keep the
                // test process alive.
                Thread ui = new Thread(() => Application.Run(new MainForm(MainForm.Mode.Update, dir, u.BaseUrl, null) { Prepared = u })) { IsBackground = true };
                ui.Start();
                // Join returns only when the form has closed, after the download and the game
                // start; 60 s is the limit.
                try { Assert.True(ui.Join(60000), "the update window is still open"); }
                finally { Program.Auto = false; }

                Assert.Equal("new data", File.ReadAllText(Path.Combine(dir, "data.pak")));
                Assert.Equal(body, File.ReadAllText(Path.Combine(dir, "syrorio-installed.txt")));
                // No Monitor.txt exists, so the game gets no arguments, and its working folder is
                // the install folder.
                Assert.Equal("|" + dir + Environment.NewLine, GameStarts(dir));
            }
        }

        /// <summary>
        /// Runs the test assembly as a program under mono; exit code 0 means the process was not
        /// ended by an exception on the worker thread.
        /// </summary>
        [Fact]
        public void ClosingTheUpdateFormDuringTheDownloadCancelsItQuietly()
        {
            // In a process of its own, as the launcher runs: the test host lives on after an
            // exception on another thread, the launcher ends with it.
            Assert.Equal(0, RunMono(Env.Built("PelneTor.Tests.exe"), ""));
        }

        /// <summary>The case above, run by the test assembly's Main.</summary>
        internal static void CloseTheUpdateFormDuringTheDownload()
        {
            string dir = Env.NewDir();
            File.WriteAllText(Path.Combine(dir, "data.pak"), "old");
            // With Stall set, every answer under files/ stops halfway until the case releases it,
            // holding the download open.
            using (TestServer server = new TestServer { Stall = new ManualResetEvent(false) })
            {
                string installed = Env.Body("1", "", server.Add("data.pak", Env.Bytes("old")));
                File.WriteAllText(Path.Combine(dir, "syrorio-installed.txt"), installed);
                // 64 KiB of seeded random bytes barely compress, so half the gzip answer is a real
                // partial download and the run repeats exactly.
                byte[] data = new byte[1 << 16];
                new Random(1).NextBytes(data);
                Updater u = new Updater(dir, server.BaseUrl) { Remote = Manifest.ParseBody(Env.Body("2", "", server.Add("data.pak", data))) };
                u.Compare();
                Program.Auto = true;
                MainForm form = new MainForm(MainForm.Mode.Update, dir, u.BaseUrl, null) { Prepared = u };
                Thread ui = new Thread(() => Application.Run(form)) { IsBackground = true };
                ui.Start();
                // Waits up to 10 s until the server has seen the request for data.pak's gzip, so
                // the close lands during the download.
                for (int i = 0; i < 100 && server.RequestsFor("files/" + TestServer.Sha(data) + ".gz") == 0; i++) Thread.Sleep(100);
                // The user closes the window while the file is half loaded and confirms the question.
                Func<bool> answered = Env.Answer(DialogResult.Yes);
                // Close must run on the form's own thread, so it is posted there with BeginInvoke.
                form.BeginInvoke((Action)form.Close);
                Assert.True(answered());
                Assert.True(ui.Join(10000), "the update window is still open");
                // The worker notices the cancel only now, with the window gone, and must end quietly.
                server.Stall.Set();
                Thread.Sleep(2000);

                // Nothing was committed: the old data, the old installed list, and no game start.
                Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "data.pak")));
                Assert.Equal(installed, File.ReadAllText(Path.Combine(dir, "syrorio-installed.txt")));
                Assert.False(File.Exists(Path.Combine(dir, "game-started.txt")));
            }
        }

        static int RunMono(string exe, string args)
        {
            // The exe path is quoted for spaces, and the working folder is the exe's own, as when
            // the launcher runs from its install folder.
            ProcessStartInfo p = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            // MONO_IOMAP=all makes mono map Windows-style backslash paths and letter case onto the
            // file system.
            p.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process proc = Process.Start(p))
            {
                // A process still running after 60 s fails the case instead of hanging it.
                Assert.True(proc.WaitForExit(60000));
                return proc.ExitCode;
            }
        }

        [Fact]
        public void WithTheServerDownTheInstalledGameStartsUnlessNoGame()
        {
            string dir = Env.NewDir();
            File.Copy(Env.Built("ObvoDex Remastered.exe"), Path.Combine(dir, "ObvoDex Remastered.exe"));
            File.Copy(Env.Built("ObvoDex.exe"), Path.Combine(dir, "ObvoDex.exe"));
            File.WriteAllText(Path.Combine(dir, "syrorio-installed.txt"), Env.Body("1", ""));
            // A free port that nothing listens on, so the manifest download fails as if the server
            // were down.
            File.WriteAllText(Path.Combine(dir, "update-url.txt"), "http://127.0.0.1:" + TestServer.FreePort() + "/");
            // A leftover from a self-update, which the launcher is expected to delete on start.
            File.WriteAllText(Path.Combine(dir, "ObvoDex Remastered.exe.old"), "left by the last self-update");

            // With /nogame the launcher exits cleanly and removes the leftover, but starts no
            // game.
            Assert.Equal(0, RunMono(Path.Combine(dir, "ObvoDex Remastered.exe"), "/nogame"));
            Assert.False(File.Exists(Path.Combine(dir, "ObvoDex Remastered.exe.old")));
            Assert.False(File.Exists(Path.Combine(dir, "game-started.txt")));

            // The same run without the switch falls back to the installed game.
            Assert.Equal(0, RunMono(Path.Combine(dir, "ObvoDex Remastered.exe"), ""));
            Assert.Equal("|" + dir + Environment.NewLine, GameStarts(dir));
        }

        [Fact]
        public void StartGamePassesTheAdapterOrReportsAMissingGame()
        {
            // An empty folder has no game, so StartGame reports it in a box that the helper
            // confirms with OK.
            string dir = Env.NewDir();
            Func<bool> answered = Env.Answer(DialogResult.OK);
            Program.StartGame(dir);
            Assert.True(answered());

            File.Copy(Env.Built("ObvoDex.exe"), Path.Combine(dir, "ObvoDex.exe"));
            Directory.CreateDirectory(Path.Combine(dir, "Config"));
            File.WriteAllText(Path.Combine(dir, "Config", "Monitor.txt"), "adapter=1");
            // Monitor.txt names adapter 1, the test display's secondary screen, so StartGame
            // passes it on.
            Program.StartGame(dir);
            Assert.Equal("-adapter 1|" + dir + Environment.NewLine, GameStarts(dir));
        }

        [Fact]
        public void UninstallRemovesTheEntryAndTheFolderAfterAsking()
        {
            string dir = Env.NewDir();
            File.WriteAllText(Path.Combine(dir, "syrorio-installed.txt"), Env.Body("1", ""));
            // Registers the uninstall entry that Uninstall is expected to remove.
            Setup.Finish(dir, false, false);
            string path = Environment.GetEnvironmentVariable("PATH");
            // Puts the stubs folder first on PATH, with the Unix separator, so a program Uninstall
            // starts by name is looked up there first.
            Environment.SetEnvironmentVariable("PATH", Env.Stubs + ":" + path);
            try
            {
                // Answering No leaves everything in place and makes Uninstall return false.
                Func<bool> answered = Env.Answer(DialogResult.No);
                Assert.False(Setup.Uninstall(dir));
                Assert.True(answered());
                Assert.NotNull(Registry.CurrentUser.OpenSubKey(UninstallKey));

                answered = Env.Answer(DialogResult.Yes);
                Assert.True(Setup.Uninstall(dir));
                Assert.True(answered());
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            // The entry is gone; the folder may disappear only after Uninstall returns, so it is
            // polled for up to 10 s.
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            for (int i = 0; i < 100 && Directory.Exists(dir); i++) Thread.Sleep(100);
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void UninstallRefusesAFolderWithoutTheList()
        {
            // A folder without syrorio-installed.txt is refused after a box answered with OK, and
            // the folder stays.
            string dir = Env.NewDir();
            Func<bool> answered = Env.Answer(DialogResult.OK);
            Assert.False(Setup.Uninstall(dir));
            Assert.True(answered());
            Assert.True(Directory.Exists(dir));
        }

        [Fact]
        public void SecondStartIsAllowedOnlyBySwitchWhileNoGameRuns()
        {
            // With no game running and no override variable, a second start is neither allowed nor
            // redirected to a game window.
            Assert.False(SingleInstance.AllowMulti());
            Assert.False(SingleInstance.FocusRunningGame());
            // The variable set to 1 allows a second start; it is cleared in finally so other cases
            // are not affected.
            Environment.SetEnvironmentVariable("PELVAVAN_ALLOW_MULTI", "1");
            try { Assert.True(SingleInstance.AllowMulti()); }
            finally { Environment.SetEnvironmentVariable("PELVAVAN_ALLOW_MULTI", null); }
        }
    }
}
