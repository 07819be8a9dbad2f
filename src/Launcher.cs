/*
 * Keeps a game folder in step with a signed file list on an update server and then starts the
 * game. Main reads the command-line switches, hands /uninstall to Setup, opens the install form
 * when no installed list exists, and otherwise downloads the remote Manifest, whose RSA signature
 * over the raw body must verify before ParseBody runs. Updater.Compare fills Needed with files
 * that are missing, changed or of a different size. Run downloads each gzip by its hash into a
 * side file and checks it, and only after every file passes does Commit swap the files in and
 * write the installed list. SingleInstance, shortcuts and the per-user uninstall key are handled
 * around that path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PelneTor
{
    /// <summary>
    /// One entry of the file list: the SHA-256 of the unpacked file as 64 lowercase hex digits, its
    /// unpacked size, the size of its .gz download, the keep flag and a relative path using
    /// backslashes.
    /// </summary>
    internal sealed class FileEntry
    {
        public string Hash;
        public long Size;
        public long GzSize;
        /// <summary>
        /// When set, Compare never replaces an existing copy and only downloads the file when it is
        /// missing.
        /// </summary>
        public bool Keep;
        public string Path;
    }

    /// <summary>
    /// Parsed file list together with its exact body text; Body is what Commit and Main write as
    /// syrorio-installed.txt, so the installed list is the signed body without its sig line.
    /// </summary>
    internal sealed class Manifest
    {
        public string Version = "", ReleaseVersion = "", ReleaseDate = "", ReleaseTime = "", ReleaseNotes = "", HostIp = "";
        public string Body = "";
        public List<FileEntry> Files = new List<FileEntry>();

        /// <summary>
        /// Skips blank lines anywhere and requires the first non-blank line to be the format
        /// header. Keyed lines set header fields, and a repeated key keeps its last value. Lines
        /// starting with f and a tab become entries, and any other line is ignored. Throws
        /// InvalidDataException on a wrong header, a malformed entry or a missing version.
        /// </summary>
        public static Manifest ParseBody(string body)
        {
            Manifest m = new Manifest { Body = body };
            bool headerSeen = false;
            foreach (string raw in body.Split('\n'))
            {
                // Accepts both LF and CRLF line endings.
                string line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                if (!headerSeen)
                {
                    if (line != "SYRORIO-MANIFEST 1") throw new InvalidDataException("Unbekanntes Format der Dateiliste.");
                    headerSeen = true; continue;
                }
                // Each Substring length equals its prefix including the space; e.g. "version " is
                // 8 characters, so "version 1.4" gives "1.4".
                if (line.StartsWith("version ")) { m.Version = line.Substring(8).Trim(); continue; }
                if (line.StartsWith("host_ip ")) { m.HostIp = line.Substring(8).Trim(); continue; }
                if (line.StartsWith("release_version ")) { m.ReleaseVersion = line.Substring(16).Trim(); continue; }
                if (line.StartsWith("release_date "))    { m.ReleaseDate = line.Substring(13).Trim(); continue; }
                if (line.StartsWith("release_time "))    { m.ReleaseTime = line.Substring(13).Trim(); continue; }
                if (line.StartsWith("release_notes "))   { m.ReleaseNotes = line.Substring(14).Trim(); continue; }
                if (line.StartsWith("f\t"))
                {
                    // Splits into at most 6 parts, so the last field, the path, may itself contain
                    // tabs; e.g. f, hash, 1024, 300, 0, Data/a.bin gives Size 1024, GzSize 300,
                    // Keep false and path Data\a.bin. Non-numeric sizes make long.Parse throw
                    // FormatException or OverflowException rather than InvalidDataException.
                    string[] p = line.Split(new[] { '\t' }, 6);
                    if (p.Length != 6) throw new InvalidDataException("Kaputte Zeile in der Dateiliste.");
                    FileEntry f = new FileEntry {
                        Hash = p[1].ToLowerInvariant(),
                        Size = long.Parse(p[2]),
                        GzSize = long.Parse(p[3]),
                        Keep = p[4] == "1",
                        Path = p[5].Replace('/', '\\')
                    };
                    // The hash was lowered above and must now be exactly 64 hex digits, because it
                    // names the download URL and is compared with Hex output. The path must stay
                    // below the install folder.
                    if (!Regex.IsMatch(f.Hash, "^[0-9a-f]{64}$") || !SafeRelativePath(f.Path))
                        throw new InvalidDataException("Ungültiger Eintrag in der Dateiliste: " + f.Path);
                    m.Files.Add(f);
                }
            }
            // A body containing only blank lines never sets headerSeen and also ends here.
            if (!headerSeen || m.Version.Length == 0) throw new InvalidDataException("Dateiliste ohne Version.");
            return m;
        }

        /// <summary>
        /// Prefers release_version for display and falls back to the plain version.
        /// </summary>
        public string DisplayVersion { get { return ReleaseVersion.Length > 0 ? ReleaseVersion : Version; } }
        public string ReleaseStamp
        {
            get
            {
                DateTime d;
                // Only a yyyy-MM-dd date is accepted; it is reordered to day.month.year with
                // literal dots, and the time is appended after a comma. A missing or differently
                // formatted date gives an empty string even when a time is set.
                if (!DateTime.TryParseExact(ReleaseDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return "";
                return d.ToString("dd.MM.yyyy") + (ReleaseTime.Length > 0 ? ", " + ReleaseTime : "");
            }
        }

        /// <summary>
        /// Rejects empty, rooted or drive-qualified paths and any empty, "." or ".." segment. So
        /// "a\..\b", "a\\b" and a leading or trailing backslash fail, while "Data\x.bin" passes.
        /// Called after "/" has already become "\".
        /// </summary>
        static bool SafeRelativePath(string p)
        {
            if (p.Length == 0 || Path.IsPathRooted(p) || p.IndexOf(':') >= 0) return false;
            foreach (string seg in p.Split('\\'))
                if (seg.Length == 0 || seg == "." || seg == "..") return false;
            return true;
        }

        // das Manifest ist signiert: ohne gültige Signatur keine Dateiliste
        public static Manifest Download(string baseUrl)
        {
            // The ticks value makes each request URL differ, which works together with the
            // no-cache header against getting a stale list.
            byte[] raw = Net.GetBytes(baseUrl + "manifest.txt?t=" + DateTime.UtcNow.Ticks, 15000);
            // The first line holds the signature and everything after its LF is the signed body. A
            // CR before that LF is trimmed from the sig line, but the body starts right after the
            // LF.
            int nl = Array.IndexOf(raw, (byte)'\n');
            if (nl < 0) throw new InvalidDataException("Dateiliste ist leer.");
            string sigLine = Encoding.ASCII.GetString(raw, 0, nl).TrimEnd('\r');
            if (!sigLine.StartsWith("sig ")) throw new InvalidDataException("Dateiliste ist nicht signiert.");
            byte[] sig;
            // A signature that is not even Base64 is refused like a wrong one, not taken for an
            // unreachable server.
            try { sig = Convert.FromBase64String(sigLine.Substring(4).Trim()); }
            catch (FormatException) { throw new InvalidDataException("Die Signatur der Dateiliste stimmt nicht. Update abgebrochen."); }
            // Keeps the body bytes exactly as sent, because the signature covers these bytes
            // rather than the decoded text, and they are verified before any parsing.
            byte[] body = new byte[raw.Length - nl - 1];
            Buffer.BlockCopy(raw, nl + 1, body, 0, body.Length);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of the machine's key containers.
                rsa.PersistKeyInCsp = false;
                // Only this built-in public key is accepted, so the list must be signed with the
                // matching private key.
                rsa.FromXmlString("<RSAKeyValue><Modulus>tWlE/uMKrPPWNcj8uaZN6ybf9HLOkEILuU8fs8jopupcsQ/vTlWHqSwZRYEO2MaPX9N31AdRhtVY74YQDFVezqrOsvKuYJ+U2AbZZyV5FgOc/XHzEkCZSEX0tXJgfyebVC+YVjTAaDN63bDP7AWxtclsib4PH4ISaBsSBsZG6txg02HOqKnJX5tGLSOG/4jaZhPoFgCB+soqceyq9j0cdE2dbPRDHohHPU+oFFatSrbQRPIra/xzj8PfrNcExblT+Q3jpdVXwjUroUjFK1xbOTLXnxsu99QCygCwOFim+RJk328etAo1dTsUmAwP4gWzUcmpA6cjUrDc636qpCKs1PlFkUyByLqCshXQiydLVskCQGZcjYHc5OS++byL0G6JMmdR7Iq/ksJozrdh8sYIXy/Vn3kNtXsBvA/GiOlzUW6nanMPUctYG4tb+kWYzajv4/wUbuwFs4wbUakdmd5FJJdZK/DWkxuTJsrIJnnZBoqZ0CMhSYxsLMQ8glrtL4rt</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                // Checks a PKCS#1 v1.5 signature over the SHA-256 of the body. Any mismatch ends
                // in InvalidDataException, which Main handles apart from network failures.
                if (!rsa.VerifyData(body, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new InvalidDataException("Die Signatur der Dateiliste stimmt nicht. Update abgebrochen.");
            }
            return ParseBody(Encoding.UTF8.GetString(body));
        }

        /// <summary>
        /// Returns null when the installed list is absent, unreadable or fails to parse, because
        /// the empty catch also swallows ParseBody's exceptions. Callers treat null as having no
        /// local list.
        /// </summary>
        public static Manifest LoadLocal(string dir)
        {
            try
            {
                string p = Path.Combine(dir, "syrorio-installed.txt");
                if (File.Exists(p)) return ParseBody(File.ReadAllText(p, Encoding.UTF8));
            }
            catch { }
            return null;
        }
    }

    internal static class Net
    {
        /// <summary>
        /// Builds a GET request with the given connect timeout in milliseconds and a fixed
        /// one-minute timeout for each read or write.
        /// </summary>
        public static HttpWebRequest Request(string url, int timeout)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = timeout;
            r.ReadWriteTimeout = 60000;
            r.UserAgent = "PelneTor";
            // .gz-Dateien werden gepackt geladen und erst beim Lesen entpackt, nicht automatisch dekodieren
            r.AutomaticDecompression = DecompressionMethods.None;
            r.Headers["Cache-Control"] = "no-cache";
            return r;
        }
        /// <summary>
        /// Reads the whole response into memory; HTTP error statuses surface as WebException from
        /// GetResponse.
        /// </summary>
        public static byte[] GetBytes(string url, int timeout)
        {
            using (WebResponse resp = Request(url, timeout).GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Read-only, forward-only wrapper that reports each positive read count to a callback.
    /// DownloadOne places it between the network stream and GZipStream, so progress counts
    /// compressed bytes and matches GzSize totals.
    /// </summary>
    internal sealed class CountingStream : Stream
    {
        readonly Stream inner;
        readonly Action<int> onRead;
        public CountingStream(Stream inner, Action<int> onRead) { this.inner = inner; this.onRead = onRead; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = inner.Read(buffer, offset, count);
            // End of stream (0) is not reported. An exception thrown by the callback escapes from
            // Read, and DownloadOne uses this to cancel mid-transfer.
            if (n > 0) onRead(n);
            return n;
        }
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override void Flush() { }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
        public override void SetLength(long v) { throw new NotSupportedException(); }
        public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Holds one update pass: set Remote first, then Compare fills Needed, then Run downloads and
    /// commits. Cancel is checked before each file, before each retry and on every counted read.
    /// </summary>
    internal sealed class Updater
    {
        public readonly string Dir, BaseUrl;
        public Manifest Remote;
        public List<FileEntry> Needed = new List<FileEntry>();
        /// <summary>
        /// Volatile so that a value set from another thread is seen by the download loop and by the
        /// read callback.
        /// </summary>
        public volatile bool Cancel;

        public Updater(string dir, string baseUrl) { Dir = dir; BaseUrl = baseUrl; }

        /// <summary>
        /// Sum of compressed sizes, used as the progress total; e.g. two needed files of 300 and
        /// 700 bytes give 1000.
        /// </summary>
        public long NeededBytes
        {
            get { long n = 0; foreach (FileEntry f in Needed) n += f.GzSize; return n; }
        }

        /// <summary>
        /// Requires Remote. A file is needed when it is missing on disk. Unless it has Keep, it is
        /// also needed when the local list has no entry for its path, records another hash, or the
        /// size on disk differs from Size. File contents on disk are not hashed here.
        /// </summary>
        public void Compare()
        {
            Manifest local = Manifest.LoadLocal(Dir);
            Dictionary<string, string> localHash = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Paths compare case-insensitively, and a later duplicate path in the local list
            // overwrites the earlier hash.
            if (local != null) foreach (FileEntry f in local.Files) localHash[f.Path] = f.Hash;
            Needed.Clear();
            foreach (FileEntry f in Remote.Files)
            {
                FileInfo fi = new FileInfo(Path.Combine(Dir, f.Path));
                // fehlt die Datei -> laden
                if (!fi.Exists) { Needed.Add(f); continue; }
                // Nutzersave: nur fehlende anlegen
                if (f.Keep) continue;
                // sonst: ist sie geaendert, ist die neue Version noetig
                string h;
                // E.g. a matching recorded hash with 1024 bytes on disk, but a Size of 2048 in the
                // list, still marks the file as needed.
                if (!localHash.TryGetValue(f.Path, out h) || h != f.Hash || fi.Length != f.Size) Needed.Add(f);
            }
        }

        /// <summary>
        /// True only when nothing is needed and the local list carries the same version string.
        /// Main uses false to rewrite the installed list to the remote body without downloading
        /// anything.
        /// </summary>
        public bool UpToDate
        {
            get
            {
                Manifest local = Manifest.LoadLocal(Dir);
                return Needed.Count == 0 && local != null && local.Version == Remote.Version;
            }
        }

        // progress(geladen, gesamt, aktuelle Datei)
        public void Run(Action<long, long, string> progress)
        {
            // done counts compressed bytes across all files, and total is NeededBytes.
            long total = NeededBytes, done = 0;
            foreach (FileEntry f in Needed)
            {
                if (Cancel) throw new OperationCanceledException();
                // Each file downloads to a side file next to its target, so no game file changes
                // until Commit.
                string tmp = Path.Combine(Dir, f.Path) + ".pelvavan-download";
                Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                // ein passender Rest vom letzten Mal muss die Pruefsumme treffen, sonst von null
                if (File.Exists(tmp) && new FileInfo(tmp).Length == f.Size && HashFile(tmp) == f.Hash)
                {
                    // The side file holds unpacked data, which is why it is checked against Size
                    // and the hash. The leftover then counts its full GzSize as done without any
                    // download.
                    done += f.GzSize;
                    progress(done, total, f.Path);
                    continue;
                }
                // Each attempt resets done to this value, so bytes from a failed attempt are not
                // counted twice.
                long before = done;
                // Netzfehler: mit kurzer Pause noch zweimal versuchen
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        done = before;
                        // gz wird gepackt geladen und hier beim Entpacken geprueft
                        DownloadOne(f, tmp, n => { done += n; progress(done, total, f.Path); });
                        break;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception)
                    {
                        // Three attempts in total, waiting 1.5 s and then 3 s. A checksum mismatch
                        // is retried like a network error, while a cancel is never retried: a read
                        // that the cancel broke off (Mono's GZipStream ends it as short data
                        // instead of passing the exception on) still ends as a cancel.
                        if (Cancel) throw new OperationCanceledException();
                        // The third failure rethrows the original exception. Side files of files
                        // already finished stay in place for the resume check on the next run.
                        if (attempt >= 3) throw;
                        Thread.Sleep(1500 * attempt);
                    }
                }
            }
            // Reached only after every Needed file has a verified side file.
            Commit();
        }

        /// <summary>
        /// Fetches the gzip named by the hash from files/ and streams it through CountingStream and
        /// GZipStream. The unpacked bytes are written to tmp and hashed in the same pass. On a size
        /// or hash mismatch it deletes tmp and throws, and Run retries that.
        /// </summary>
        void DownloadOne(FileEntry f, string tmp, Action<int> onBytes)
        {
            // Uses a 30 s connect timeout, twice the 15 s used for the list.
            using (WebResponse resp = Net.Request(BaseUrl + "files/" + f.Hash + ".gz", 30000).GetResponse())
            using (Stream net = resp.GetResponseStream())
            using (CountingStream counted = new CountingStream(net, n => { if (Cancel) throw new OperationCanceledException(); onBytes(n); }))
            using (GZipStream gz = new GZipStream(counted, CompressionMode.Decompress))
            using (SHA256 sha = SHA256.Create())
            {
                long written = 0;
                // FileMode.Create truncates any partial leftover from an earlier attempt.
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[81920];
                    int n;
                    while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                    {
                        sha.TransformBlock(buf, 0, n, null, 0);
                        fs.Write(buf, 0, n);
                        written += n;
                    }
                }
                // Finishes the incremental hash once the file is closed. Hex yields lowercase, so
                // the result compares directly with the lowercased hash from the list.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                string got = Hex(sha.Hash);
                if (written != f.Size || got != f.Hash)
                {
                    File.Delete(tmp);
                    throw new InvalidDataException("Prüfsumme falsch: " + f.Path);
                }
            }
        }

        /// <summary>
        /// For each needed file, removes or renames the current target and moves the side file into
        /// its place. Then writes the remote body as the installed list and clears Needed. An
        /// exception partway stops the loop, and the installed list stays the old one.
        /// </summary>
        void Commit()
        {
            // Liste ist fertig geprueft, jetzt nur noch umschalten
            string self = Path.GetFullPath(Application.ExecutablePath);
            foreach (FileEntry f in Needed)
            {
                string dst = Path.Combine(Dir, f.Path);
                string tmp = dst + ".pelvavan-download";
                if (File.Exists(dst))
                {
                    // Compares full paths case-insensitively to find the running launcher's own
                    // file among the updates.
                    if (string.Equals(Path.GetFullPath(dst), self, StringComparison.OrdinalIgnoreCase))
                    {
                        // der laufende Launcher kann sich selbst nicht ueberschreiben, nur umbenennen
                        string old = dst + ".old";
                        // A leftover .old from an earlier update is removed first, because
                        // File.Move throws when the destination exists.
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(dst, old);
                    }
                    else
                    {
                        // Clears read-only and other attributes so that File.Delete does not fail
                        // on a read-only file.
                        File.SetAttributes(dst, FileAttributes.Normal);
                        File.Delete(dst);
                    }
                }
                File.Move(tmp, dst);
            }
            // Written without a BOM, and only after every file is in place, so the installed list
            // describes the swapped-in files.
            File.WriteAllText(Path.Combine(Dir, "syrorio-installed.txt"), Remote.Body, new UTF8Encoding(false));
            Needed.Clear();
        }

        // Server-IP aus der Dateiliste in Config.json uebernehmen
        public void EnsureHostIp()
        {
            // Does nothing when the list has no host_ip or Config\Config.json is absent; read and
            // write errors are ignored.
            if (Remote == null || Remote.HostIp.Length == 0) return;
            string p = Path.Combine(Dir, "Config\\Config.json");
            if (!File.Exists(p)) return;
            try
            {
                string json = File.ReadAllText(p);
                // Replaces the string value of every "host_ip" key while keeping its quotes and
                // the spacing around the colon. The file is left untouched when the value already
                // matches.
                string updated = Regex.Replace(json, "(\"host_ip\"\\s*:\\s*\")[^\"]*(\")", "${1}" + Remote.HostIp + "${2}");
                if (updated != json) File.WriteAllText(p, updated, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of a file's content, in the same form as
        /// FileEntry.Hash.
        /// </summary>
        public static string HashFile(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                return Hex(sha.ComputeHash(fs));
        }
        /// <summary>
        /// Writes two lowercase hex digits per byte; e.g. bytes 0x0A and 0xFF give "0aff".
        /// </summary>
        public static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        // nur diese ObvoDex.exe aus diesem Ordner zaehlt; ein Spiel aus einem anderen Ordner ist egal
        public bool GameRunning()
        {
            foreach (Process p in Process.GetProcessesByName("ObvoDex"))
            {
                try { if (p.MainModule.FileName.StartsWith(Dir, StringComparison.OrdinalIgnoreCase)) return true; }
                catch { return true; } // MainModule nicht lesbar: sicherheitshalber als laufend werten
            }
            return false;
        }

        // Reste des Selbst-Updates vom letzten Start
        public void CleanupOld()
        {
            // Removes the launcher copy that Commit renamed while it was running. Errors, such as
            // the file still being locked, are ignored.
            try { string old = Path.Combine(Dir, "ObvoDex Remastered.exe.old"); if (File.Exists(old)) File.Delete(old); } catch { }
        }
    }

    /// <summary>
    /// Entry point and shared helpers. NoGame stops StartGame from launching anything, and Auto is
    /// set from /auto.
    /// </summary>
    internal static class Program
    {
        public static bool NoGame;
        public static bool Auto;

        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Adds TLS 1.2 to the allowed protocols without removing any others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // The install folder is the folder holding the launcher executable.
            string dir = Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath));
            string askDir = null;
            bool uninstall = false;
            // Switches are case-insensitive and unknown ones are ignored. /dir takes the next
            // argument as its value only when one follows.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i].ToLowerInvariant();
                if (a == "/uninstall") uninstall = true;
                else if (a == "/nogame") NoGame = true;
                else if (a == "/auto") Auto = true;
                else if (a == "/dir" && i + 1 < args.Length) askDir = args[++i];
            }

            // Exit code 0 when the folder removal was started, 1 otherwise.
            if (uninstall) return Setup.Uninstall(dir) ? 0 : 1;

            // The installed list marks an existing install. Without it, the form runs in install
            // mode with the optional /dir value.
            bool installed = File.Exists(Path.Combine(dir, "syrorio-installed.txt"));
            if (!installed)
            {
                Application.Run(new MainForm(MainForm.Mode.Install, dir, ReadBaseUrl(dir), askDir));
                return 0;
            }

            // zweite Instanz: wer doppelt klickt, bekommt das laufende Spiel nach vorn,
            // sofern nicht mehrere Instanzen erlaubt sind
            if (!SingleInstance.AllowMulti() && SingleInstance.FocusRunningGame())
                return 0;

            // Runs before the update check so that existing shortcuts and the uninstall entry use
            // this folder's launcher icon.
            Setup.RefreshIcons(dir);
            Updater u = new Updater(dir, ReadBaseUrl(dir));
            u.CleanupOld();

            // Any failure other than InvalidDataException, such as a WebException or a timeout,
            // falls back to starting the installed version without asking.
            try
            {
                u.Remote = Manifest.Download(u.BaseUrl);
                u.Compare();
            }
            catch (InvalidDataException ex)
            {
                // eine gefaelschte oder kaputte Dateiliste startet nie das Spiel
                if (MessageBox.Show(ex.Message + "\n\nTrotzdem die installierte Version starten?", "ObvoDex Remastered",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) StartGame(dir);
                // Returns 1 whether or not the user chose to start anyway.
                return 1;
            }
            catch (Exception)
            {
                // kein Update-Server erreichbar: installierte Version starten
                StartGame(dir);
                return 0;
            }

            // When nothing needs downloading but the recorded version differs, the remote body is
            // still written as the installed list, so the recorded version follows the server.
            if (u.Needed.Count == 0)
            {
                if (!u.UpToDate)
                    File.WriteAllText(Path.Combine(dir, "syrorio-installed.txt"), u.Remote.Body, new UTF8Encoding(false));
                u.EnsureHostIp();
                StartGame(dir);
                return 0;
            }

            // Downloads run inside the form with the prepared Updater, whose Remote and Needed are
            // already set.
            Application.Run(new MainForm(MainForm.Mode.Update, dir, u.BaseUrl, null) { Prepared = u });
            return 0;
        }

        /// <summary>
        /// Reads update-url.txt beside the launcher; a missing, empty or unreadable file gives the
        /// built-in fallback. A trailing slash is added because callers append manifest.txt and
        /// files/ directly.
        /// </summary>
        public static string ReadBaseUrl(string dir)
        {
            const string fallback = "http://203.0.113.10/syrorio/";
            string url = fallback;
            try
            {
                string p = Path.Combine(dir, "update-url.txt");
                if (File.Exists(p)) { string t = File.ReadAllText(p).Trim(); if (t.Length > 0) url = t; }
            }
            catch { }
            return url.EndsWith("/") ? url : url + "/";
        }

        /// <summary>
        /// With /nogame nothing starts. A missing game executable shows an error instead of
        /// throwing.
        /// </summary>
        public static void StartGame(string dir)
        {
            if (NoGame) return;
            string exe = Path.Combine(dir, "ObvoDex.exe");
            if (!File.Exists(exe))
            {
                MessageBox.Show("Spiel nicht gefunden: " + exe, "ObvoDex Remastered", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // -adapter N nur, wenn Config\Monitor.txt es vorgibt
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = true, Arguments = AdapterArgs(dir) });
        }

        // Config\Monitor.txt, Zeile adapter= (Index des Bildschirms).
        // "adapter=0" bedeutet: kein Zwang - AdapterArgs gibt leer zurueck.
        public static string AdapterArgs(string dir)
        {
            // Read errors and a missing file give an empty string, so the game then starts without
            // the switch.
            try
            {
                string p = Path.Combine(Path.Combine(dir, "Config"), "Monitor.txt");
                if (!File.Exists(p)) return "";
                foreach (string raw in File.ReadAllLines(p))
                {
                    string l = raw.Trim();
                    if (!l.StartsWith("adapter=")) continue;
                    int idx;
                    // Lines are tried in order, and the first value that parses and lies from 1 to
                    // the screen count minus one wins. E.g. with three screens, adapter=2 gives
                    // "-adapter 2", while adapter=3 or adapter=abc is skipped and later lines are
                    // still tried.
                    if (int.TryParse(l.Substring(8), out idx) && idx > 0 && idx < Screen.AllScreens.Length) return "-adapter " + idx;
                }
            }
            catch { }
            return "";
        }

        public static string Mb(long bytes)
        {
            // Shows one decimal below 10 MiB and whole megabytes above, using the current
            // culture's decimal mark; e.g. 5242880 bytes give "5.0 MB" and 15728640 give "15 MB".
            double m = bytes / 1048576.0;
            return m.ToString(bytes < 10L * 1048576 ? "0.0" : "0") + " MB";
        }
    }

    /// <summary>
    /// Decides whether a second launch should only bring the running game forward.
    /// </summary>
    internal static class SingleInstance
    {
        public static bool AllowMulti()
        {
            // Debug-Schalter fuer mehrere Clients gleichzeitig
            if (Environment.GetEnvironmentVariable("PELVAVAN_ALLOW_MULTI") == "1") return true;
            // Otherwise, several instances are allowed exactly when the named mutex below exists
            // in the session's Local namespace.
            return GmOnline();
        }

        // oeffnen statt anlegen: schlaegt fehl, gibt es den Mutex nicht
        const uint SYNCHRONIZE = 0x00100000;
        /// <summary>
        /// Only opening is attempted, so this check never creates the mutex. A zero handle means it
        /// does not exist or cannot be opened.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr OpenMutexW(uint access, bool inherit, string name);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);

        static bool GmOnline()
        {
            try
            {
                // SYNCHRONIZE is enough access to open it, and the handle is closed at once
                // because only its existence matters.
                IntPtr h = OpenMutexW(SYNCHRONIZE, false, @"Local\SyroRio.GmOnline");
                if (h == IntPtr.Zero) return false;
                CloseHandle(h);
                return true;
            }
            catch { return false; }
        }

        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);

        // false, wenn kein Spiel in dieser Sitzung laeuft
        public static bool FocusRunningGame()
        {
            // Looks only at game processes in the caller's session. The first one found ends the
            // search with true, even when no window could be found or brought forward.
            try
            {
                int mine = Process.GetCurrentProcess().SessionId;
                foreach (Process p in Process.GetProcessesByName("ObvoDex"))
                {
                    if (p.SessionId != mine) continue;
                    IntPtr w = p.MainWindowHandle;
                    // MainWindowHandle is zero when no main window is known yet, so visible
                    // top-level windows owned by that process id are searched. Returning false
                    // from the callback stops the enumeration.
                    if (w == IntPtr.Zero)
                    {
                        uint pid = (uint)p.Id;
                        EnumWindows((h, l) => { uint pp; GetWindowThreadProcessId(h, out pp); if (pp == pid && IsWindowVisible(h)) { w = h; return false; } return true; }, IntPtr.Zero);
                    }
                    if (w != IntPtr.Zero)
                    {
                        // SW_RESTORE un-minimizes the window before SetForegroundWindow, which
                        // Windows may refuse without any error.
                        if (IsIconic(w)) ShowWindow(w, 9) /*SW_RESTORE*/;
                        SetForegroundWindow(w);
                    }
                    return true;
                }
            }
            catch { }
            return false;
        }
    }

    internal static class Setup
    {
        public static string DefaultDir()
        {
            // Per-user programs folder under local application data.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\ObvoDex Remastered");
        }

        static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ObvoDex Remastered.lnk"); } }
        static string StartMenuLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ObvoDex Remastered.lnk"); } }

        // spaete Bindung ueber WScript.Shell
        public static void CreateShortcut(string lnk, string target, string dir, string icon)
        {
            // Uses the WScript.Shell COM object by late binding, so no interop assembly is
            // referenced. Properties are set by name, and Save writes the .lnk file.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type st = sc.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { dir });
            // Uses icon index 0 of the given file.
            st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { icon + ",0" });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "ObvoDex Remastered starten" });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }

        // Verknuepfungen und der Deinstallationseintrag sollen das Icon der ObvoDex Remastered.exe im gleichen Ordner zeigen
        public static void RefreshIcons(string dir)
        {
            // Rewrites only links that already exist and already target this folder's launcher,
            // and only when their icon does not start with that exe path. Errors are ignored for
            // each link and for the registry.
            string exe = Path.Combine(dir, "ObvoDex Remastered.exe");
            if (!File.Exists(exe)) return;
            foreach (string lnk in new string[] { DesktopLink, StartMenuLink })
            {
                try
                {
                    if (!File.Exists(lnk)) continue;
                    Type t = Type.GetTypeFromProgID("WScript.Shell");
                    object shell = Activator.CreateInstance(t);
                    object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                    Type st = sc.GetType();
                    string target = (string)st.InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null);
                    string icon = (string)st.InvokeMember("IconLocation", BindingFlags.GetProperty, null, sc, null);
                    if (!string.Equals(target, exe, StringComparison.OrdinalIgnoreCase)) continue;
                    if (icon != null && icon.StartsWith(exe, StringComparison.OrdinalIgnoreCase)) continue;
                    CreateShortcut(lnk, exe, dir, exe);
                }
                catch { }
            }
            try
            {
                // Sets DisplayIcon only if the uninstall key already exists, because the key is
                // opened, not created.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SyroRio", true))
                    if (k != null) k.SetValue("DisplayIcon", exe);
            }
            catch { }
        }

        /// <summary>
        /// Creates the chosen shortcuts and the per-user uninstall entry, whose UninstallString
        /// runs the launcher with /uninstall for Main to handle. Version and size are added only
        /// when the installed list can be read.
        /// </summary>
        public static void Finish(string dir, bool desktop, bool startMenu)
        {
            string exe = Path.Combine(dir, "ObvoDex Remastered.exe");
            if (desktop) CreateShortcut(DesktopLink, exe, dir, exe);
            if (startMenu) CreateShortcut(StartMenuLink, exe, dir, exe);

            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SyroRio"))
            {
                k.SetValue("DisplayName", "ObvoDex Remastered");
                k.SetValue("DisplayIcon", exe);
                k.SetValue("Publisher", "ObvoDex Remastered");
                k.SetValue("InstallLocation", dir);
                k.SetValue("UninstallString", "\"" + exe + "\" /uninstall");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                Manifest m = Manifest.LoadLocal(dir);
                if (m != null)
                {
                    k.SetValue("DisplayVersion", m.DisplayVersion);
                    // Each file's size is divided before summing, so remainders below 1 KiB are
                    // dropped; e.g. files of 1500 and 800 bytes give 1. The total is clamped to
                    // the int range for the DWORD.
                    long kb = 0; foreach (FileEntry f in m.Files) kb += f.Size / 1024;
                    k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, kb), RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Refuses when there is no installed list or dir is a drive root, asks for confirmation,
        /// and refuses while a game from this folder runs. Then it removes the links and the
        /// uninstall key and starts a hidden shell that deletes the folder. Returns true only when
        /// that deletion was started.
        /// </summary>
        public static bool Uninstall(string dir)
        {
            if (!File.Exists(Path.Combine(dir, "syrorio-installed.txt")))
            {
                MessageBox.Show("Hier ist keine ObvoDex Remastered-Installation: " + dir, "ObvoDex Remastered", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // eine Laufwerkswurzel (C:\) nie anruehren
            string root = Path.GetPathRoot(dir);
            // E.g. dir "C:\" and root "C:\" both trim to "C:" and match.
            if (string.Equals(dir.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return false;
            if (MessageBox.Show("ObvoDex Remastered deinstallieren?\n\nDer Ordner wird gelöscht:\n" + dir +
                "\n\n(Dein Account liegt auf dem Server und bleibt erhalten.)",
                "ObvoDex Remastered", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;

            // An Updater with an empty base URL is enough here, because GameRunning only reads
            // Dir.
            if (new Updater(dir, "").GameRunning())
            {
                MessageBox.Show("Bitte zuerst das Spiel schließen.", "ObvoDex Remastered", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            foreach (string lnk in new string[] { DesktopLink, StartMenuLink })
                try { if (File.Exists(lnk)) File.Delete(lnk); } catch { }
            // false: a missing key is not an error.
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SyroRio", false); } catch { }

            // der Launcher loescht sich selbst weg: erst nachdem er beendet ist
            Process.Start(new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 3 >nul & rd /s /q \"" + dir + "\"")
            { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
            // The hidden shell started above waits about two seconds, via three loopback pings,
            // before rd removes the folder, which gives this process time to exit. Its working
            // directory is the temp folder, so the shell itself does not hold the folder open.
            return true;
        }
    }
}
