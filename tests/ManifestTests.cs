/*
 * Checks Manifest.ParseBody on a full body and on a set of broken ones, and checks that
 * Manifest.Download refuses empty, unsigned and wrongly signed lists served by a TestServer,
 * telling the refusals apart by words in the exception message.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace PelneTor.Tests
{
    public class ManifestTests
    {
        /// <summary>
        /// A 64-character hex hash that mixes letter cases; the parsed hash is expected in lower
        /// case.
        /// </summary>
        const string Hash = "00112233445566778899aabbccddeeff00112233445566778899AABBCCDDEEFF";

        [Fact]
        public void ParseBodyReadsTheFieldsAndFileLines()
        {
            // A leading blank line, CRLF endings and an unknown key are all accepted, and the date
            // and time are joined in day.month.year form with a comma.
            Manifest m = Manifest.ParseBody("\r\nSYRORIO-MANIFEST 1\r\nversion 7\r\nrelease_version 1.2\r\nrelease_date 2026-03-04\r\nrelease_time 18:30\r\n"
                + "release_notes Neu & besser\r\nunknown key\r\nhost_ip 127.0.0.1\r\nf\t" + Hash + "\t10\t5\t1\tdata/a b\tc.pak\r\n");
            Assert.Equal("7", m.Version);
            Assert.Equal("1.2", m.DisplayVersion);
            Assert.Equal("04.03.2026, 18:30", m.ReleaseStamp);
            Assert.Equal("Neu & besser", m.ReleaseNotes);
            Assert.Equal("127.0.0.1", m.HostIp);
            FileEntry f = Assert.Single(m.Files);
            Assert.Equal(Hash.ToLowerInvariant(), f.Hash);
            Assert.Equal(10, f.Size);
            Assert.Equal(5, f.GzSize);
            Assert.True(f.Keep);
            // The path is the last field, so a tab inside it survives; forward slashes come back
            // as backslashes.
            Assert.Equal("data\\a b\tc.pak", f.Path);
        }

        /// <summary>
        /// Refused in turn: empty body, no header, header version 2, no version line, a file line
        /// without a path, a short hash, a parent-folder step, a rooted path, a drive-relative
        /// path, an empty segment and a dot segment.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("version 1\n")]
        [InlineData("SYRORIO-MANIFEST 2\nversion 1\n")]
        [InlineData("SYRORIO-MANIFEST 1\nrelease_version 1\n")]
        [InlineData("SYRORIO-MANIFEST 1\nversion 1\nf\t" + Hash + "\t1\t1\t0\n")]
        [InlineData("SYRORIO-MANIFEST 1\nversion 1\nf\t" + "0123" + "\t1\t1\t0\ta.pak\n")]
        [InlineData("SYRORIO-MANIFEST 1\nversion 1\nf\t" + Hash + "\t1\t1\t0\t../a.pak\n")]
        [InlineData("SYRORIO-MANIFEST 1\nversion 1\nf\t" + Hash + "\t1\t1\t0\t/etc/a.pak\n")]
        [InlineData("SYRORIO-MANIFEST 1\nversion 1\nf\t" + Hash + "\t1\t1\t0\tC:a.pak\n")]
        [InlineData("SYRORIO-MANIFEST 1\nversion 1\nf\t" + Hash + "\t1\t1\t0\tdata//a.pak\n")]
        [InlineData("SYRORIO-MANIFEST 1\nversion 1\nf\t" + Hash + "\t1\t1\t0\tdata/./a.pak\n")]
        public void ParseBodyRefusesABrokenList(string body)
        {
            Assert.Throws<InvalidDataException>(() => Manifest.ParseBody(body));
        }

        /// <summary>
        /// Serves the given bytes as manifest.txt and returns the refusal message for the substring
        /// checks below.
        /// </summary>
        static string Refusal(byte[] served)
        {
            using (TestServer server = new TestServer())
            {
                server.Files["manifest.txt"] = served;
                return Assert.Throws<InvalidDataException>(() => Manifest.Download(server.BaseUrl)).Message;
            }
        }

        [Fact]
        public void DownloadRefusesAnEmptyAnUnsignedOrAForeignSignedList()
        {
            byte[] body = Env.Bytes(Env.Body("1", ""));
            // Empty is reported with "leer", a body without a sig line with "nicht signiert", and
            // every bad signature with "Signatur".
            Assert.Contains("leer", Refusal(new byte[0]));
            Assert.Contains("nicht signiert", Refusal(body));
            // A sig line that is valid base64 but far too short, then one that is not base64 at
            // all.
            Assert.Contains("Signatur", Refusal(Env.Bytes("sig AAAA\n" + Env.Body("1", ""))));
            Assert.Contains("Signatur", Refusal(Env.Bytes("sig ???\n" + Env.Body("1", ""))));
            // A signature of the maker's length but numerically above its modulus.
            byte[] high = new byte[384];
            for (int i = 0; i < high.Length; i++) high[i] = 0xff;
            Assert.Contains("Signatur", Refusal(Env.Bytes("sig " + Convert.ToBase64String(high) + "\n" + Env.Body("1", ""))));
            // A fresh 2048-bit key makes a well-formed PKCS#1 SHA-256 signature over the exact
            // body, refused because it is not the maker's key.
            using (RSACryptoServiceProvider foreign = new RSACryptoServiceProvider(2048))
            {
                // Keeps the throwaway key out of the machine's key store.
                foreign.PersistKeyInCsp = false;
                byte[] sig = foreign.SignData(body, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                Assert.Contains("Signatur", Refusal(Env.Bytes("sig " + Convert.ToBase64String(sig) + "\n" + Encoding.UTF8.GetString(body))));
            }
        }
    }
}
