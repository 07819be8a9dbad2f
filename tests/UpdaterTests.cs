/*
 * Checks Updater on its own: which files Compare marks as needed, how Run downloads, verifies and
 * commits them or stops on a wrong file or a cancel, and how EnsureHostIp rewrites Config.json.
 * Also covers Program.ReadBaseUrl and Program.AdapterArgs. Each case prepares an Updater the way
 * the launcher does, parsing a body into Remote and calling Compare before anything else.
 */
using System;
using System.IO;
using Xunit;

namespace PelneTor.Tests
{
    public class UpdaterTests
    {
        static Updater Prepared(string dir, TestServer server, string body)
        {
            Updater u = new Updater(dir, server.BaseUrl) { Remote = Manifest.ParseBody(body) };
            u.Compare();
            return u;
        }

        [Fact]
        public void CompareKeepsUnchangedAndKeepFilesAndFetchesTheRest()
        {
            string dir = Env.NewDir();
            using (TestServer server = new TestServer())
            {
                string[] lines = {
                    server.Add("same.pak", Env.Bytes("same")),
                    server.Add("changed.pak", Env.Bytes("new")),
                    server.Add("resized.pak", Env.Bytes("size")),
                    server.Add("missing.pak", Env.Bytes("missing")),
                    server.Add("Config/Config.json", Env.Bytes("{}"), keep: true),
                    server.Add("Config/Monitor.txt", Env.Bytes("adapter=0"), keep: true),
                };
                File.WriteAllText(Path.Combine(dir, "same.pak"), "same");
                File.WriteAllText(Path.Combine(dir, "changed.pak"), "old");
                File.WriteAllText(Path.Combine(dir, "resized.pak"), "sizes");
                Directory.CreateDirectory(Path.Combine(dir, "Config"));
                File.WriteAllText(Path.Combine(dir, "Config", "Config.json"), "{ \"mine\": 1 }");
                // The installed list has the new hash of resized.pak, but the file on disk has another size.
                File.WriteAllText(Path.Combine(dir, "syrorio-installed.txt"), Env.Body("1", "", lines[0], server.Add("changed.pak", Env.Bytes("old")), lines[2]));

                Updater u = Prepared(dir, server, Env.Body("2", "", lines));
                // same.pak matches its listed hash and size and is skipped; changed.pak has
                // another hash; resized.pak has 5 bytes on disk against 4; missing.pak is absent;
                // Config.json is kept because it exists, while Monitor.txt is keep but missing.
                Assert.Equal(new[] { "changed.pak", "resized.pak", "missing.pak", "Config\\Monitor.txt" }, u.Needed.ConvertAll(f => f.Path).ToArray());

                // Without an installed list every existing file that is not kept is fetched again.
                File.Delete(Path.Combine(dir, "syrorio-installed.txt"));
                u.Compare();
                // Five of six: everything except the existing kept Config.json, including the
                // unchanged same.pak.
                Assert.Equal(5, u.Needed.Count);
                Assert.False(u.UpToDate);
            }
        }

        [Fact]
        public void RunRefusesAWrongFileWithNothingCommittedAndThenResumesTheCheckedOne()
        {
            string dir = Env.NewDir();
            using (TestServer server = new TestServer())
            {
                string good = server.Add("data/good.pak", Env.Bytes("good"));
                string bad = server.Add("data/bad.pak", Env.Bytes("bad"));
                string badGz = "files/" + TestServer.Sha(Env.Bytes("bad")) + ".gz";
                // The gzip under bad.pak's hash holds other content, so the check after download
                // fails.
                server.Files[badGz] = TestServer.Gzip(Env.Bytes("evil"));
                Updater u = Prepared(dir, server, Env.Body("1", "", good, bad));

                Exception e = Assert.Throws<InvalidDataException>(() => u.Run(delegate { }));
                Assert.Contains("data\\bad.pak", e.Message);
                // The wrong file is requested three times before Run gives up.
                Assert.Equal(3, server.RequestsFor(badGz));
                // The checked good.pak is not put in place and the temp file of bad.pak is gone:
                // nothing is committed until every file has passed.
                Assert.False(File.Exists(Path.Combine(dir, "data", "good.pak")));
                Assert.False(File.Exists(Path.Combine(dir, "data", "bad.pak.pelvavan-download")));
                Assert.False(File.Exists(Path.Combine(dir, "syrorio-installed.txt")));

                server.Files[badGz] = TestServer.Gzip(Env.Bytes("bad"));
                long last = 0;
                // The progress callback gets the bytes done, the total and the file; the last done
                // value is kept.
                u.Run((done, total, file) => last = done);
                // Progress counts gzip bytes of both files, including good.pak, which is not
                // fetched again.
                Assert.Equal(u.Remote.Files[0].GzSize + u.Remote.Files[1].GzSize, last);
                // One request in total: the verified good.pak from the failed run is reused, not
                // downloaded again.
                Assert.Equal(1, server.RequestsFor("files/" + TestServer.Sha(Env.Bytes("good")) + ".gz"));
                Assert.Equal("good", File.ReadAllText(Path.Combine(dir, "data", "good.pak")));
                Assert.Equal("bad", File.ReadAllText(Path.Combine(dir, "data", "bad.pak")));
                Assert.Equal(u.Remote.Body, File.ReadAllText(Path.Combine(dir, "syrorio-installed.txt")));
                Assert.True(u.UpToDate);
            }
        }

        [Fact]
        public void RunStopsOnCancelWithNothingCommitted()
        {
            string dir = Env.NewDir();
            using (TestServer server = new TestServer())
            {
                // 4 MiB of random bytes barely compress, so Run reports progress before it
                // finishes and the first report sets Cancel.
                byte[] big = new byte[4 << 20];
                new Random(1).NextBytes(big);
                Updater u = Prepared(dir, server, Env.Body("1", "", server.Add("big.pak", big)));
                Assert.Throws<OperationCanceledException>(() => u.Run(delegate { u.Cancel = true; }));
                Assert.False(File.Exists(Path.Combine(dir, "big.pak")));
                Assert.False(File.Exists(Path.Combine(dir, "syrorio-installed.txt")));
            }
        }

        [Fact]
        public void EnsureHostIpRewritesEveryHostIpValue()
        {
            string dir = Env.NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "Config"));
            string config = Path.Combine(dir, "Config", "Config.json");
            // One top-level key, one nested key with a space before the colon and an empty value,
            // and a value that merely reads host_ip.
            File.WriteAllText(config, "{ \"host_ip\": \"10.0.0.1\", \"lobby\": { \"host_ip\" :\"\" }, \"name\": \"host_ip\" }");
            Updater u = new Updater(dir, "") { Remote = Manifest.ParseBody(Env.Body("1", "")) };
            // An empty host_ip in the release leaves the file untouched.
            u.EnsureHostIp();
            Assert.Contains("\"host_ip\": \"10.0.0.1\"", File.ReadAllText(config));
            u.Remote = Manifest.ParseBody(Env.Body("1", "127.0.0.1"));
            u.EnsureHostIp();
            // Both keys get the new value, while the value that merely reads host_ip stays.
            Assert.Equal("{ \"host_ip\": \"127.0.0.1\", \"lobby\": { \"host_ip\" :\"127.0.0.1\" }, \"name\": \"host_ip\" }", File.ReadAllText(config));
        }

        [Fact]
        public void ReadBaseUrlTakesUpdateUrlTxtAndEndsWithASlash()
        {
            string dir = Env.NewDir();
            // Without update-url.txt the built-in default address is used.
            Assert.Equal("http://203.0.113.10/syrorio/", Program.ReadBaseUrl(dir));
            File.WriteAllText(Path.Combine(dir, "update-url.txt"), "  \n");
            // A file of only whitespace counts as absent.
            Assert.Equal("http://203.0.113.10/syrorio/", Program.ReadBaseUrl(dir));
            File.WriteAllText(Path.Combine(dir, "update-url.txt"), " http://127.0.0.1:8080/release \r\n");
            // Surrounding whitespace and line endings are trimmed and a missing trailing slash is
            // added.
            Assert.Equal("http://127.0.0.1:8080/release/", Program.ReadBaseUrl(dir));
        }

        [Fact]
        public void AdapterArgsTakesOnlyAValidSecondaryScreen()
        {
            // The test display has two screens (README): 0 is the primary, 1 the only secondary.
            string dir = Env.NewDir();
            // No Monitor.txt gives no arguments.
            Assert.Equal("", Program.AdapterArgs(dir));
            Directory.CreateDirectory(Path.Combine(dir, "Config"));
            string monitor = Path.Combine(dir, "Config", "Monitor.txt");
            // Refused: the primary screen, a screen that does not exist, a negative value, a
            // non-number and a comment line.
            foreach (string text in new[] { "adapter=0", "adapter=2", "adapter=-1", "adapter=x", "# adapter=1" })
            {
                File.WriteAllText(monitor, text);
                Assert.Equal("", Program.AdapterArgs(dir));
            }
            // Other keys and invalid values are skipped and leading spaces are allowed, so the
            // indented adapter=1 is taken.
            File.WriteAllText(monitor, "fullscreen=1\nadapter=2\n  adapter=1\nadapter=0");
            Assert.Equal("-adapter 1", Program.AdapterArgs(dir));
        }
    }
}
