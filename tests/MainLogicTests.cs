/*
 * Runs MainLogic end to end against loopback peers. Each test writes the TaxCenter settings to
 * HKLM, starts MainLogic as the service does, and waits for the first poll's effect: a post
 * received by an HttpListener, or an event-log file. The first test plays the signing server over
 * TCP and checks the identity fields. The second builds spooler, Fasy and POS folder trees and
 * checks the tab-separated lines in PCK2 and PCK3. The third checks that a post to a closed port
 * is logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace com.bratanix.Tests
{
    /// <summary>Polls run by MainLogic.Start, as the service starts them.</summary>
    public class MainLogicTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
        /// deletes it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "taxcenter-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(this.dir)) Directory.Delete(this.dir, true);
        }

        /// <summary>Saves the settings for the service's key, starts the polls and waits for the first one.</summary>
        static T Poll<T>(string url, Action<TaxCenterParams> settings, Func<T> first)
        {
            // Clears values left by earlier runs. The false argument means a missing key does not
            // throw.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\TaxCenter", false);
            TaxCenterParams p = new TaxCenterParams(true, "TaxCenter");
            // Load first, so every setting the test leaves untouched has its default.
            p.Load();
            p.URL = url;
            // A free port with no listener, so no signing server answers unless settings replaces
            // it.
            p.Port = Loopback.FreePort();
            // Empty data paths, so no folders are scanned unless settings sets them.
            p.UserData = p.FasyData = p.POSData = string.Empty;
            settings(p);
            p.Save();

            MainLogic.Start();
            try { return first(); }
            finally
            {
                // The finally block stops MainLogic even when first throws, for example when an
                // assertion times out.
                MainLogic.Stop();
                // The scheduler loop reads the static worker: let it end before the next Start.
                Thread.Sleep(1000);
            }
        }

        /// <summary>Runs one poll and gives what it posted.</summary>
        static Dictionary<string, string> Poll(Action<TaxCenterParams> settings)
        {
            string url;
            using (HttpListener listener = Loopback.Listen(out url))
            {
                // Allows the first poll up to 30 seconds.
                return Poll(url, settings, () => Loopback.ReceivePost(listener, 30000));
            }
        }

        [Fact]
        public void PollPostsThisMachineAndTheSigningServerPayload()
        {
            const string status = "ΚΑΤΑΣΤΑΣΗ: OK\r\nΥΠΟΓΡΑΦΕΣ 12";
            // Encoded in code page 1253, and the test expects PCK1 to hold the status text
            // unchanged.
            byte[] payload = Encoding.GetEncoding(1253).GetBytes(status);
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            // Plays the signing server. It reads the 64-byte request, then answers with an 8-byte
            // header: bytes 0 to 3 are left zero, which is code 0, and bytes 4 to 7 hold the
            // payload length in network order. The payload follows the header. The task returns
            // request byte 3.
            Task<byte> request = Task.Run(() =>
            {
                using (TcpClient client = peer.AcceptTcpClient())
                {
                    NetworkStream ns = client.GetStream();
                    byte[] data = new byte[64];
                    // Read may return fewer bytes than asked, so the loop continues until all 64
                    // bytes have arrived.
                    for (int r = 0; r < 64; ) r += ns.Read(data, r, 64 - r);
                    byte[] answer = new byte[8 + payload.Length];
                    BitConverter.GetBytes(IPAddress.HostToNetworkOrder(payload.Length)).CopyTo(answer, 4);
                    payload.CopyTo(answer, 8);
                    ns.Write(answer, 0, answer.Length);
                    return data[3];
                }
            });
            // Exe must name an existing file, so it points to the assembly that holds MainLogic.
            string exe = typeof(MainLogic).Assembly.Location;

            Dictionary<string, string> f = Poll(p =>
            {
                p.Port = ((IPEndPoint)peer.LocalEndpoint).Port;
                p.User = "user7";
                p.GeoLocation = "Πάτρα";
                p.Exe = exe;
            });
            peer.Stop();

            Assert.Equal(11, request.Result);
            Assert.Equal(status, f["PCK1"]);
            Assert.Equal("user7", f["USER"]);
            // "12345678" is the default Password, as ParamsTests shows.
            Assert.Equal("12345678", f["PWD"]);
            Assert.Equal("1.0.0.0", f["X1"]);
            Assert.Equal("Πάτρα", f["X2"]);
            Assert.Equal(Environment.ProcessorCount.ToString(), f["NPROC"]);
            Assert.Equal("1.0.0.0", f["LOGIC"]);
            // With no removals, the dictionary enumerates its keys in the order they were added,
            // which is the order of the fields in the posted body.
            Assert.Equal(new[] { "USER", "PWD", "X1", "X2", "PROCID", "NPROC", "MEM", "CPU", "OS", "ARCH", "LOGIC", "PCK1", "PCK2", "PCK3" }, f.Keys);
        }

        /// <summary>
        /// The path is relative to dir. Parent folders are created first, and ASCII is used unless
        /// an encoding is given.
        /// </summary>
        void Write(string path, string text, Encoding encoding = null)
        {
            path = Path.Combine(this.dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, encoding ?? Encoding.ASCII);
        }

        /// <summary>
        /// For example, Signature("0001", "0000AAAA", "2612120915", S) gives 40 A's, then the four
        /// values separated by spaces, then CRLF.
        /// </summary>
        static string Signature(string counter, string last, string date, string serial)
        {
            return string.Join(" ", new string('A', 40), counter, last, date, serial) + "\r\n";
        }

        [Fact]
        public void PollPostsTheSpoolerFasyAndPosScans()
        {
            // Spooler: Z folders 0001-0005; 0005 is open (no Z report), so the last Z is in 0004.
            const string S = "ABC12345678";
            // For z = 4 the name is S + "2612041830" + "0004" + "_c.txt". The expected last-Z
            // time, 2026-12-04 18:30, comes from these yyMMddHHmm digits.
            for (int z = 1; z <= 4; ++z) this.Write(string.Format(@"spool/{0}/{1:D4}/{0}26120{1}1830{1:D4}_c.txt", S, z), "Z\r\n");
            // The z.pri key differs in case between folders 0003 and 0004, and PRI0004, from the
            // last Z, is the value expected.
            this.Write("spool/" + S + "/0003/z.pri", "Eafdss=PRI0003\r\n");
            this.Write("spool/" + S + "/0004/z.pri", "eafdss=PRI0004\r\n");
            // B file names carry the date, the open Z number and a counter: 261212, 0005 and 0001
            // here, which is why Z 5 and the next counter 3 are expected.
            this.Write("spool/" + S + "/0005/" + S + "26121200050001_b.txt", Signature("0001", "0000AAAA", "2612120915", S));
            this.Write("spool/" + S + "/0005/" + S + "26121200050002_b.txt", Signature("0002", "0000BBBB", "2612121015", S));
            // Fasy, first root: Z 8 is open in the newest date folder, Z 7 is in the one before it.
            const string F = "DEF87654321";
            this.Write("fasy1/" + F + "/261210/" + F + "26121017000006_c.txt", "Z");
            this.Write("fasy1/" + F + "/261211/" + F + "26121117000007_c.txt", "Z");
            this.Write("fasy1/" + F + "/261212/" + F + "26121200080001_b.txt", Signature("0001", "0000CCCC", "2612120830", F));
            this.Write("fasy1/" + F + "/261212/" + F + "26121200080002_b.txt", Signature("0002", "0000DDDD", "2612120930", F));
            // Fasy, second root: Z 3 closes the newest date folder, so the next counter is 1.
            const string G = "GHI11111111";
            this.Write("fasy2/" + G + "/261212/" + G + "26121200030001_b.txt", Signature("0001", "0000EEEE", "2612120800", G));
            this.Write("fasy2/" + G + "/261212/" + G + "26121200030002_b.txt", Signature("0002", "0000FFFF", "2612121200", G));
            this.Write("fasy2/" + G + "/261212/" + G + "26121218000003_c.txt", "Z");
            // Fasy, third root: the newest date folder has no B file yet, so the last B is in the one before it.
            const string H = "HHH22222222";
            this.Write("fasy3/" + H + "/261211/" + H + "26121100050001_b.txt", Signature("0001", "0000GGGA", "2612110800", H));
            this.Write("fasy3/" + H + "/261211/" + H + "26121100050002_b.txt", Signature("0002", "0000GGGB", "2612110900", H));
            Directory.CreateDirectory(Path.Combine(this.dir, "fasy3", H, "261212"));
            // Fasy, fourth root: a serial with no date folder.
            const string J = "JJJ33333333";
            Directory.CreateDirectory(Path.Combine(this.dir, "fasy4", J, "misc"));
            // POS: store 001, the A0 report of its highest Z.
            string a0 = string.Join("\r\n", "ΑΡΙΘΜΟΣ Ζ: {0}", "ΑΡΙΘΜΟΣ ΑΠΟΔΕΙΞΕΩΝ: 120", "ΑΛΛΑΓΕΣ ΦΠΑ: 0", "ΑΛΛΑΓΕΣ ΚΕΙΜΕΝΟΥ: 1",
                "ΣΦΑΛΜΑΤΑ CMOS: 5", "ΣΦΑΛΜΑΤΑ CF: 6", "ΣΦΑΛΜΑΤΑ ΕΚΤΥΠΩΤΗ: 2", "ΕΠΕΜΒΑΣΕΙΣ ΤΕΧΝΙΚΟΥ: 3", "ΑΠΟΣΥΝΔΕΣΕΙΣ ΣΥΣΚΕΥΗΣ: 4",
                "ΗΜ:12/12/2026 ΩΡΑ:21:30:05", "ΑΡ.ΜΗΤΡΩΟΥ POS12345", "ΤΕΛΟΣ", "");
            // The name 00004201 carries Z number 42, which is higher than the 41 in the next file,
            // so only this file's values are expected.
            this.Write("pos/001/00004201.A0", string.Format(a0, 42), Encoding.GetEncoding(1253));
            this.Write("pos/001/00004101.A0", string.Format(a0, 41), Encoding.GetEncoding(1253));

            Dictionary<string, string> f = Poll(p =>
            {
                p.UserData = Path.Combine(this.dir, "spool");
                // The second root follows "| " with a space, and its G line is still expected, so
                // a space beside a separator must not drop that root.
                p.FasyData = Path.Combine(this.dir, "fasy1") + "| " + Path.Combine(this.dir, "fasy2") + "|" + Path.Combine(this.dir, "fasy3") + "|" + Path.Combine(this.dir, "fasy4");
                p.POSData = Path.Combine(this.dir, "pos");
            });

            // PCK1 is expected empty: nothing listens on the free port that Poll set.
            Assert.Equal(string.Empty, f["PCK1"]);
            // Each line holds the serial, the first signature time of the open Z, the last Z time,
            // the open Z number, the last signature's value, the next counter, the pri value and a
            // source number: 1 for the spooler, 2 for Fasy. A missing Z or date folder gives
            // 2099-12-31 23:59 and zeros.
            Assert.Equal(
                "\r\n" + S + "\t2026-12-12 09:15:00.000\t2026-12-04 18:30:00.000\t5\t0000BBBB\t3\tPRI0004\t1" +
                "\r\n" + F + "\t2026-12-12 08:30:00.000\t2026-12-11 17:00:00.000\t8\t0000DDDD\t3\t\t2" +
                "\r\n" + G + "\t2026-12-12 08:00:00.000\t2026-12-12 18:00:00.000\t3\t0000FFFF\t1\t\t2" +
                "\r\n" + H + "\t2099-12-31 23:59:00.000\t2099-12-31 23:59:00.000\t0\t0000GGGB\t3\t\t2" +
                "\r\n" + J + "\t2099-12-31 23:59:00.000\t2099-12-31 23:59:00.000\t0\t0\t0\t\t2", f["PCK2"]);
            // After the store, serial, time and Z number, the values follow in the order the A0
            // lines list them: 120, 0, 1, 5, 6, 2, 3, 4.
            Assert.Equal("\r\n001\tPOS12345\t2026-12-12 21:30:05.000\t42\t120\t0\t1\t5\t6\t2\t3\t4", f["PCK3"]);
        }

        [Fact]
        public void AFailedPostReachesTheEventLog()
        {
            string log = Path.Combine(this.dir, "eventlog");
            // Under Mono, local:<dir> makes event-log writes go to files under that directory.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + log);
            try
            {
                // The port is free and nothing listens on it, so the post is refused.
                string url = string.Format("http://127.0.0.1:{0}/taxinfo/", Loopback.FreePort());
                string entry = Path.Combine(log, "Application", "1.log");
                string text = Poll(url, p => p.Log = true, () =>
                {
                    // Polls for up to 300 × 100 ms, which is 30 seconds.
                    for (int i = 0; i < 300 && !File.Exists(entry); ++i) Thread.Sleep(100);
                    // Leaves time for the entry to be written in full before it is read.
                    Thread.Sleep(200);
                    return File.ReadAllText(entry);
                });
                Assert.Contains("Post failed", text);
            }
            finally
            {
                // Cleared in the finally block so that later tests use the default event log.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }
    }
}
