/*
 * Runs an HTTP server on a free loopback port that serves byte arrays by path, counts each
 * request, and can hold file answers halfway through Stall; Add stores a gzipped copy under files/
 * with its hash as the name and returns the matching manifest line. Env makes temp folders and
 * manifest bodies, finds built files and the stubs folder, and answers message boxes from a
 * background thread. Parallel test runs are off because cases share Program.Auto, environment
 * variables, the registry entry and the open forms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelneTor.Tests
{
    /// <summary>A stand-in update server on 127.0.0.1: serves the bytes put under a path, the query ignored, and counts the requests.</summary>
    internal sealed class TestServer : IDisposable
    {
        /// <summary>
        /// The server thread and the test thread both use Files and Requests, always under a lock
        /// on Files.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly Dictionary<string, int> Requests = new Dictionary<string, int>();
        public readonly string BaseUrl;
        /// <summary>When set, a file's answer stops after its first half until this is set.</summary>
        public ManualResetEvent Stall;
        readonly HttpListener listener = new HttpListener();

        public TestServer()
        {
            BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free port, which is read and released; it is free
        /// on return but not reserved.
        /// </summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose has closed the listener, which ends this thread.
                try { c = listener.GetContext(); } catch { return; }
                // AbsolutePath drops the query, so a request with any query string gets the same
                // file.
                string path = c.Request.Url.AbsolutePath.TrimStart('/');
                byte[] data;
                lock (Files)
                {
                    int n;
                    Requests[path] = Requests.TryGetValue(path, out n) ? n + 1 : 1;
                    Files.TryGetValue(path, out data);
                }
                c.Response.StatusCode = data == null ? 404 : 200;
                if (data != null)
                {
                    // Only files/ answers stall; for 64 KiB of data, 32768 bytes are sent, then
                    // the thread waits for Stall.
                    int half = Stall != null && path.StartsWith("files/") ? data.Length / 2 : data.Length;
                    c.Response.OutputStream.Write(data, 0, half);
                    if (half < data.Length) Stall.WaitOne();
                    c.Response.OutputStream.Write(data, half, data.Length - half);
                }
                c.Response.Close();
            }
        }

        /// <summary>Serves the file gzipped under its hash and returns its manifest line.</summary>
        public string Add(string path, byte[] content, bool keep = false)
        {
            string hash = Sha(content);
            byte[] gz = Gzip(content);
            lock (Files) Files["files/" + hash + ".gz"] = gz;
            // Tab-separated: hash, plain size, gzip size, keep flag as 1 or 0, then the path, as
            // ParseBody reads it.
            return "f\t" + hash + "\t" + content.Length + "\t" + gz.Length + "\t" + (keep ? "1" : "0") + "\t" + path;
        }

        public static string Sha(byte[] b)
        {
            using (SHA256 sha = SHA256.Create()) return Updater.Hex(sha.ComputeHash(b));
        }

        public static byte[] Gzip(byte[] b)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The gzip stream is disposed before ToArray so its trailer is written into the
                // buffer.
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(b, 0, b.Length);
                return ms.ToArray();
            }
        }

        public int RequestsFor(string path)
        {
            int n;
            lock (Files) return Requests.TryGetValue(path, out n) ? n : 0;
        }

        public void Dispose() { listener.Close(); }
    }

    internal static class Env
    {
        /// <summary>The test assembly as a program: one case in a process of its own.</summary>
        static void Main() { JobTests.CloseTheUpdateFormDuringTheDownload(); }

        public static string NewDir()
        {
            // A GUID name keeps folders apart between cases; they are never deleted.
            string d = Path.Combine(Path.GetTempPath(), "pelnetor-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>A release body in the list format that Manifest.ParseBody reads.</summary>
        public static string Body(string version, string hostIp, params string[] fileLines)
        {
            // Version and release_version are the same; date, time and notes are fixed, and an
            // empty hostIp still writes the host_ip line.
            return "SYRORIO-MANIFEST 1\nversion " + version + "\nrelease_version " + version + "\nrelease_date 2026-12-01\nrelease_time 12:00\n"
                + "release_notes Test\nhost_ip " + hostIp + "\n" + string.Join("\n", fileLines) + "\n";
        }

        public static byte[] Bytes(string s) { return Encoding.UTF8.GetBytes(s); }

        public static string Stubs
        {
            get
            {
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
                return Path.Combine(d, "stubs");
            }
        }

        public static string Built(string file) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file); }

        /// <summary>Answers the next message box with the given button, as a person at the screen
        /// would; the returned call waits for that and tells whether a box was answered.</summary>
        public static Func<bool> Answer(DialogResult button)
        {
            // Polls 300 times at 100 ms, about 30 s, and stops once a box is answered.
            bool answered = false;
            Thread t = new Thread(delegate ()
            {
                for (int i = 0; i < 300 && !answered; i++)
                {
                    Thread.Sleep(100);
                    List<Form> open = new List<Form>();
                    // The open forms are copied first; if another thread changes the collection
                    // meanwhile, the enumeration throws and this round is skipped.
                    try { foreach (Form f in Application.OpenForms) open.Add(f); } catch (InvalidOperationException) { continue; }
                    // The box is matched by its type name and must have a handle before Invoke can
                    // reach its thread.
                    Form box = open.Find(f => f.GetType().Name == "MessageBoxForm" && f.IsHandleCreated);
                    // Setting DialogResult on the box's own thread closes the modal box with that
                    // button.
                    if (box != null) box.Invoke((Action)delegate { box.DialogResult = button; answered = true; });
                }
            }) { IsBackground = true };
            t.Start();
            // The returned call blocks until the polling thread ends, by an answer or after about
            // 30 s.
            return delegate { t.Join(); return answered; };
        }
    }
}
