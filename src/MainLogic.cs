/*
 * Runs a periodic reporting agent. Start loads settings and starts a background loop. Each polling
 * period, that loop launches a worker thread. The worker gathers machine details, asks a TCP
 * server for a payload and scans folder trees named by serial numbers, plus store folders when
 * due. It then posts everything as fourteen named fields to a URL. The loop and worker share two
 * static flags: CheckPOS, set by the loop and consumed by the worker, and MainWork_Running, which
 * keeps runs from overlapping. The scanning helpers append CRLF-started, tab-separated rows to
 * builders that become the PCK2 and PCK3 fields.
 */
using System;
using System.Globalization;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Management;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using com.bratanix.Properties;


namespace com.bratanix
{
	/// <summary>
	/// All state is static and set up by Start; Stop dereferences bg1, so it must only be called
	/// after Start.
	/// </summary>
	public static class MainLogic
	{
        /// <summary>
        /// 15000 ms is 15 seconds per receive call; a slower reply throws inside the exchange's own
        /// catch, so the post goes out with an empty PCK1.
        /// </summary>
        private const int RECEIVE_TIMEOUT = 15000;  // In millisec
        /// <summary>
        /// Serves both as the name passed to TaxCenterParams and as the event log source for every
        /// entry written here.
        /// </summary>
        private const string STR_TaxCenter = "TaxCenter";

        /// <summary>
        /// Created in Start; its CancellationPending flag is what ends the scheduling loop in
        /// bg1_DoWork.
        /// </summary>
        private static BackgroundWorker bg1;
        /// <summary>
        /// Stays null if the WMI query could not be built; GetOS then throws on the null inside its
        /// own try and leaves the OS and ARCH values unset.
        /// </summary>
        private static ManagementObjectSearcher objMOS;
        /// <summary>
        /// Null when creation failed; GetCPU's catch then turns every call into an empty string.
        /// </summary>
        private static ManagementObject processor;
        /// <summary>
        /// Raised by the scheduling loop once per POS period and cleared by MainWork_inner after it
        /// builds PCK3, so store data is posted at most once per period.
        /// </summary>
        private static bool CheckPOS = false;
        /// <summary>
        /// Written by the worker thread and read by the scheduling loop to decide whether a new run
        /// may start.
        /// </summary>
        private static bool MainWork_Running = false;

		static MainLogic()
		{
		}

        /// <summary>
        /// Installed process-wide, so an HTTPS server certificate is accepted only when the
        /// platform reports no policy error at all.
        /// </summary>
        private static bool RemoteCertificateValidationCallback(
            Object sender,
            X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Loads settings, installs the certificate check, prepares the WMI objects and starts the
        /// background loop with the settings as its argument. A WMI failure is tolerated here; it
        /// only blanks the related fields later.
        /// </summary>
        public static void Start()
        {
            TaxCenterParams _tcprm = new TaxCenterParams(true, STR_TaxCenter);
            _tcprm.Load();
            // Set before any post is made, so every ServicePointManager-based connection in the
            // process uses this check.
            ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidationCallback;

            // Built once and re-queried on every run by GetOS.
            try { objMOS = new ManagementObjectSearcher("SELECT * FROM  Win32_OperatingSystem"); }
            catch { objMOS = null; }

            // Refers to the _Total processor instance; GetCPU calls Get() on it each time to read
            // a fresh value.
            try { processor = new ManagementObject("Win32_PerfFormattedData_PerfOS_Processor.Name='_Total'"); }
            catch { processor = null; }

            bg1 = new BackgroundWorker();
            bg1.WorkerSupportsCancellation = true;
            bg1.DoWork += new DoWorkEventHandler(bg1_DoWork);
            // The settings object reaches bg1_DoWork as e.Argument; no other path hands it to the
            // worker.
            bg1.RunWorkerAsync(_tcprm);
		}

        /// <summary>
        /// The first pass requests cancellation. A non-interactive process returns right away
        /// without waiting. An interactive one keeps pumping window messages until the background
        /// loop has finished, so its form stays responsive.
        /// </summary>
        public static void Stop()
        {
            while (bg1.IsBusy)
            {
                if (!bg1.CancellationPending)
                {
                    bg1.CancelAsync();
                    if (!Environment.UserInteractive) return;
                }
                else
                {
                    System.Windows.Forms.Application.DoEvents();
                }

            }
        }

        /// <summary>
        /// Scheduling loop: raises the POS flag every POS period and starts one MainWork thread
        /// every polling period. It never starts a second thread while one is still running.
        /// </summary>
        private static void bg1_DoWork(object sender, DoWorkEventArgs e)
        {
            TaxCenterParams _tcprm = e.Argument as TaxCenterParams;
            if (_tcprm == null)
            {
                // -1 marks a start without settings; 0 at the end marks a normal cancelled finish.
                e.Result = -1;
                return;
            }

            // Starting from MinValue makes both differences huge on the first pass, so the first
            // run starts at once and already includes POS data.
            DateTime dtThreadStarted = DateTime.MinValue;
            DateTime dtCheckPOSStarted = DateTime.MinValue;
            DateTime dtNow;

            // PollingPeriod counts minutes and POSPollingPeriod counts hours: values 5 and 24 give
            // a run every 5 minutes and POS data once a day.
            TimeSpan tsPollingPeriod = new TimeSpan(0, _tcprm.PollingPeriod, 0);
            TimeSpan tsPOSPollingPeriod = new TimeSpan(_tcprm.POSPollingPeriod, 0, 0);
            Thread t = null;

            // The source is created only when logging is on; the scanning helpers and
            // irp_PostError still write to it regardless of the Log setting.
            if (_tcprm.Log && !EventLog.SourceExists(STR_TaxCenter))
            {
                EventLog.CreateEventSource(STR_TaxCenter, "Application");
            }

            while (!bg1.CancellationPending)
            {
                dtNow = DateTime.Now;

                // This check runs before the polling check, so the flag is raised on time even
                // while no run is due.
                if ((dtNow - dtCheckPOSStarted) >= tsPOSPollingPeriod) { CheckPOS = true; dtCheckPOSStarted = dtNow; }

                // The 200 ms nap lets the loop notice cancellation about five times per second
                // between runs.
                if ((dtNow - dtThreadStarted) < tsPollingPeriod) { System.Threading.Thread.Sleep(200); continue; }

                // Only start a new main work thread if the previous one has already finished
                if (!MainWork_Running)
                {
                    // The period is measured from one start to the next. If a run outlasts it, the
                    // loop keeps checking without the 200 ms pause and launches as soon as the
                    // flag clears.
                    dtThreadStarted = dtNow;
                    t = new Thread(new ParameterizedThreadStart(MainWork));
                    t.Start(_tcprm);
                }
            }
            // After cancellation the last run gets 5000 ms to finish before it is aborted;
            // MainWork_inner logs the abort when logging is on.
            if (t != null && !t.Join(5000)) t.Abort();
            e.Result = 0;
            // Marks the completion as cancelled for anyone handling the worker's completion.
            e.Cancel = true;
        }

        /// <summary>
        /// MainWork_inner catches ordinary exceptions itself, so a failing run still reaches the
        /// line that clears the flag.
        /// </summary>
        private static void MainWork(object stateInfo)
        {
            MainWork_Running = true;  // Protect for re-entrance

            MainWork_inner(stateInfo);

            MainWork_Running = false;
        }

        /// <summary>
        /// Builds the fields USER, PWD, X1, X2, PROCID, NPROC, MEM, CPU, OS, ARCH and LOGIC. It
        /// then tries the TCP exchange for PCK1; only when that yields nothing does it scan the
        /// user-data tree. Configured root folders and, when due, store folders follow, and the
        /// result is posted. Any exception outside the inner catches skips the post entirely.
        /// </summary>
        private static void MainWork_inner(object stateInfo)
        {
            TaxCenterParams _tcprm = stateInfo as TaxCenterParams;
            if (_tcprm == null) return;

            Socket s = null;

            StringBuilder sbEafdss = new StringBuilder();
            StringBuilder sbPOS = new StringBuilder();

            iRemotePost irp;
            // One buffer serves three uses: the 64-byte request with only byte 3 set, the 8-byte
            // reply header and, after a full read, the payload itself.
            byte[] data = new byte[64];
            data[3] = 11;
            
            try
            {

                irp = new iRemotePost(null, _tcprm.URL);
                irp.Timeout = 18000000;  // 5 hours

                irp.PostError += new PostErrorHandler(irp_PostError);

                // Fourteen slots, indices 0 to 13; slot 13 holds PCK3 only on runs where the POS
                // flag is up.
                irp.VarNames = new string[14];
                irp.VarValues = new string[14];

                irp.VarNames[0] = "USER";
                irp.VarValues[0] = _tcprm.User;

                irp.VarNames[1] = "PWD";
                irp.VarValues[1] = _tcprm.Password;

                irp.VarNames[2] = "X1";
                // Version of the configured executable, or empty when the file is missing or its
                // version cannot be read.
                try { irp.VarValues[2] = File.Exists(_tcprm.Exe) ? FileVersionInfo.GetVersionInfo(_tcprm.Exe).FileVersion : string.Empty; }
                catch { irp.VarValues[2] = string.Empty; }

                irp.VarNames[3] = "X2";
                irp.VarValues[3] = _tcprm.GeoLocation;

                irp.VarNames[4] = "PROCID";
                // Environment.GetEnvironmentVariable returns null when the variable is not
                // defined, so this field can be null.
                irp.VarValues[4] = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

                irp.VarNames[5] = "NPROC";
                irp.VarValues[5] = Environment.ProcessorCount.ToString();

                irp.VarNames[6] = "MEM";
                irp.VarValues[6] = GetAvailableMemory();

                irp.VarNames[7] = "CPU";
                irp.VarValues[7] = GetCPU();

                irp.VarNames[8] = "OS";
                irp.VarNames[9] = "ARCH";
                // Both slots are filled by reference; if GetOS fails, they keep their default
                // null.
                GetOS(ref irp.VarValues[8], ref irp.VarValues[9]);

                irp.VarNames[10] = "LOGIC";
                // Version of the assembly that contains this class.
                irp.VarValues[10] = FileVersionInfo.GetVersionInfo(Assembly.GetAssembly(typeof(MainLogic)).Location).FileVersion;

                s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                s.ReceiveTimeout = RECEIVE_TIMEOUT;

                // Tries the host's IPv4 addresses in DNS order and keeps the first that connects.
                // A DNS failure throws to the outer catch and no post is made.
                foreach (IPAddress ip in Dns.GetHostEntry(_tcprm.Host).AddressList)
                {
                    if (ip.AddressFamily != AddressFamily.InterNetwork) { continue; }
                    try
                    {
                        s.Connect(ip, _tcprm.Port);
                        break;
                    }
                    catch
                    {
                    }
                }
                bool HasPCK1 = false;
                if (s.Connected)
                {

                    try
                    {
                        // Sends all 64 bytes of the request.
                        s.Send(data);

                        // The header holds two big-endian 32-bit values, a response code and a
                        // payload length: bytes 00 00 00 00 00 00 01 2C give code 0 and length
                        // 300.
                        if (s.Receive(data, 8, SocketFlags.None) == 8)
                        {
                            int datalength;
                            int ResponseCode = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, 0));

                            datalength = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, 4));
                            // Only code 0 with a non-negative length is read; length 0 counts as a
                            // valid empty payload.
                            if (ResponseCode == 0 && datalength >= 0)
                            {
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    byte[] chunk = new byte[4096];

                                    int r = 0;
                                    // Each read asks for at most 4096 bytes and never more than
                                    // remains; a 10000-byte payload read in full chunks takes
                                    // 4096, 4096 and 1808.
                                    while (r < datalength)
                                    {
                                        int n = s.Receive(chunk, 0, Math.Min(chunk.Length, datalength - r), SocketFlags.None);
                                        // A zero return means the peer closed; r then falls short
                                        // of datalength and the partial payload is dropped.
                                        if (n <= 0) break;
                                        ms.Write(chunk, 0, n);
                                        r += n;
                                    }
                                    // Only a complete payload replaces the buffer and counts as
                                    // PCK1.
                                    if (r == datalength)
                                    {
                                        data = ms.ToArray();
                                        HasPCK1 = true;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }

                }

                irp.VarNames[11] = "PCK1";
                if (HasPCK1)
                {
                    Encoding enc;
                    // Decodes with code page 1253, the same encoding ProcessFile uses by name, and
                    // falls back to ASCII when that page is unavailable.
                    try { enc = Encoding.GetEncoding(1253); }
                    catch { enc = Encoding.ASCII; }

                    irp.VarValues[11] = enc.GetString(data);
                }
                else
                {
                    irp.VarValues[11] = string.Empty;
                    // The user-data tree is scanned only when no PCK1 came back, so its rows and
                    // the root-folder rows share PCK2.
                    if(!string.IsNullOrEmpty(_tcprm.UserData)) TaxSpoolerFileScanning(_tcprm, ref sbEafdss);
                }

                if (!string.IsNullOrEmpty(_tcprm.FasyData))
                {
                    // FasyData is a '|'-separated list of root paths; "C:\a | |D:\b" yields two
                    // scans because blank entries are skipped.
                    string[] arr = _tcprm.FasyData.Split(new char[] { '|' });
                    foreach (string a in arr)
                    {
                        string fasy_path = a.Trim();
                        if (string.IsNullOrEmpty(fasy_path)) continue;
                        FasyFileScanning(fasy_path, ref sbEafdss);
                    }
                }

                // Store folders are scanned only on runs where the POS flag is up.
                if (CheckPOS && !string.IsNullOrEmpty(_tcprm.POSData))
                {
                    POSFileScanning(_tcprm.POSData, ref sbPOS);
                }

                irp.VarNames[12] = "PCK2";
                irp.VarValues[12] = sbEafdss.ToString();
                
                if (CheckPOS)
                {
                    irp.VarNames[13] = "PCK3";
                    irp.VarValues[13] = sbPOS.ToString();
                    // Cleared here, before the post is sent, so the next POS scan waits for the
                    // next POS period even if the post below fails.
                    CheckPOS = false; 
                }
                else 
                {
                    irp.VarNames[13] = null;
                    irp.VarValues[13] = null;
                }

                irp.Send();
            }
            catch (ThreadAbortException)
            {
                // Logged only when logging is on.
                if (_tcprm.Log) 
                { 
                    EventLog.WriteEntry(STR_TaxCenter, "Aborting thread", EventLogEntryType.Information); 
                }
            }
            catch (Exception exc)
            {
                if (_tcprm.Log)
                {
                    EventLog.WriteEntry(STR_TaxCenter, exc.Message, EventLogEntryType.Error);
                }
            }

            finally
            {
                // Runs on every exit path. Disconnect errors, such as on a socket that never
                // connected, are ignored so that Close is still reached.
                if (s != null) 
                {
                    try
                    {
                        s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);
                        s.Disconnect(false);
                    }
                    catch
                    {
                    }
                    s.Close();
                }
            }
        }


        /// <summary>
        /// For each store folder, takes the highest six-digit number that starts an A0 file name
        /// and processes every A0 file with that prefix. A missing root logs a warning and returns;
        /// other directory errors propagate and cancel the whole run.
        /// </summary>
        private static void POSFileScanning(string p, ref StringBuilder sb)
        {
            DirectoryInfo di = new DirectoryInfo(p);
            DirectoryInfo[] bDirs = null;

            try
            {
                bDirs = di.GetDirectories();
            }
            catch (DirectoryNotFoundException exc)
            {
                EventLog.WriteEntry(STR_TaxCenter, exc.Message, EventLogEntryType.Warning);
                return;
            }

            foreach (DirectoryInfo bDir in bDirs)
            {
                if (!ValidStore(bDir.Name)) continue;  // Find folders only for stores

                FileInfo[] A0s = bDir.GetFiles(string.Format("*{0}", Resources.A0_SUFFIX));
                int max_Z = 0, x;
                string max_Z_filename = null;

                if (A0s != null && A0s.Length != 0)
                {
                    foreach (FileInfo A0 in A0s)
                    {
                        // A name must be 11 characters and end with the suffix, and its first six
                        // characters are read as the number: "000123" plus the suffix gives 123.
                        if (A0.Name.Length != 11 || !A0.Name.EndsWith(Resources.A0_SUFFIX)) continue;

                        string sZ = A0.Name.Substring(0, 6);
                        // Zero or unparsable prefixes never beat the starting value 0, so they are
                        // never selected.
                        if (int.TryParse(sZ, out x) && x > max_Z)
                        {
                            max_Z = x;
                            max_Z_filename = sZ;
                        }
                    }
                }

                // Requiring max_Z above 0 guarantees max_Z_filename was set before StartsWith uses
                // it.
                if (max_Z > 0 && A0s != null && A0s.Length != 0)
                {
                    foreach (FileInfo A0 in A0s)
                    {
                        // This pass does not recheck the name length, so any A0 file starting with
                        // the winning prefix is processed.
                        if (!A0.Name.StartsWith(max_Z_filename)) continue;
                        ProcessFile(bDir.Name, A0, sb);
                    }
                }
            }
        }

        /// <summary>
        /// Turns one A0 report into a 12-column row: store folder, last token of the second-to-last
        /// line, date and time from the third-to-last line, then counters found by line prefix.
        /// Missing values become empty columns.
        /// </summary>
        private static void ProcessFile(string Folder, FileInfo fi, StringBuilder sb)
        {
            StreamReader sr = null;

            try
            {
                sr = new StreamReader(fi.FullName, Encoding.GetEncoding("windows-1253"));
                string line;
                object[] A0Values = new object[12];

                A0Values[0] = Folder;

                // Maps each line prefix to its output column. Both disconnection prefixes feed
                // column 11, so a later matching line overwrites an earlier one.
                Dictionary<string, int> dItems = new Dictionary<string, int>()
                {
                    { Resources.ZCOUNT, 3 },
                    { Resources.RECEIPTSCOUNT, 4 },
                    { Resources.VATCHANGES, 5 },
                    { Resources.TEXTCHANGES, 6},
                    { Resources.CMOSERRORS, 7 },
                    { Resources.CFERRORS, 8 },
                    { Resources.PRINTERERRORS, 9 },
                    { Resources.TECHNICIAN, 10 },
                    { Resources.DISCONNECTIONS1, 11 },
                    { Resources.DISCONNECTIONS2, 11 },
                };
                char[] separator = { ' ', '\t' };
                string[] x = new string[3];

                while ((line = sr.ReadLine()) != null)
                {
                    string s = line.Trim();

                    // Rolling window over trimmed lines: after the loop, x[2] is the last line,
                    // x[1] the one before it and x[0] the third from the end. Files shorter than
                    // three lines leave the leading entries null.
                    x[0] = x[1]; x[1] = x[2]; x[2] = s;
                    
                    foreach (KeyValuePair<string, int> kvp in dItems)
                    {
                        if (s.StartsWith(kvp.Key))
                        {
                            try
                            {
                                int x0;
                                // The number is whatever follows the prefix: the prefix followed
                                // by "  42" stores 42, while non-numeric text leaves the column
                                // empty.
                                if (int.TryParse(s.Substring(kvp.Key.Length).Trim(), out x0))
                                {
                                    A0Values[kvp.Value] = x0;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                if (x[1] != null)
                {
                    string[] y = x[1].Split(separator, StringSplitOptions.RemoveEmptyEntries);
                    if (y != null && y.Length != 0)
                    {
                        // Column 1 takes the last whitespace-separated token of the second-to-last
                        // line.
                        A0Values[1] = y[y.Length - 1];
                    }
                }

                if(x[0] != null)
                {
                    string[] dt = x[0].Split(separator, StringSplitOptions.RemoveEmptyEntries);
                    if (dt != null && dt.Length > 1)
                    {
                        // The second-to-last token is read as the date and the last as the time,
                        // each stripped of its header. They are parsed as dd/MM/yyyy HH:mm:ss and
                        // written as yyyy-MM-dd HH:mm:ss.000.
                        int iD = dt.Length - 1;
                        int iT = dt.Length - 2;
                        
                        if(dt[iT].StartsWith(Resources.DATEHEADER)) dt[iT] = dt[iT].Substring(Resources.DATEHEADER.Length);
                        if(dt[iD].StartsWith(Resources.TIMEHEADER)) dt[iD] = dt[iD].Substring(Resources.TIMEHEADER.Length);
                        DateTime dtTime;
                        if(DateTime.TryParseExact(
                            string.Format("{0} {1}", dt[iT], dt[iD]),
                            "dd/MM/yyyy HH:mm:ss",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AllowWhiteSpaces,
                            out dtTime))
                        {
                            A0Values[2] = dtTime.ToString("yyyy-MM-dd HH:mm:ss.000");
                        }
                    }
                }

                for (int i = 0; i < 12; ++i)
                {
                    // Column 0 is prefixed with CRLF and the others with a tab, so every row
                    // starts on a new line.
                    sb.AppendFormat("{0}{1}", i == 0 ? "\r\n" : "\t", (A0Values[i] ?? string.Empty).ToString());
                }
            }
            catch
            { }
            finally
            {
                if (sr != null) sr.Close();
            }
        }

        /// <summary>
        /// True only for exactly three ASCII digits: "007" passes, while "07" and "0A7" do not.
        /// </summary>
        private static bool ValidStore(string p)
        {
            bool Valid = false;
            if (p.Length != 3) return Valid;

            Valid = true;
            foreach (char c in p)
            {
                if (c < '0' || c > '9')
                {
                    Valid = false;
                    break;
                }
            }
            return Valid;
        }

        /// <summary>
        /// Appends one row per serial-named folder under UserData: serial, first-signature date,
        /// last-Z date and highest Z number. The last B signature field and next counter follow,
        /// then the PRI value and a trailing 1. Four-digit subfolders are Z numbers.
        /// </summary>
        private static void TaxSpoolerFileScanning(TaxCenterParams tcprm, ref StringBuilder sb)
        {
            DirectoryInfo di = new DirectoryInfo(tcprm.UserData);
            DirectoryInfo[] Psgs = null;
            int j;

            try
            {
                Psgs = di.GetDirectories();
            }
            catch (DirectoryNotFoundException exc)
            {
                EventLog.WriteEntry(STR_TaxCenter, exc.Message, EventLogEntryType.Warning);
                return;
            }

            foreach (DirectoryInfo Psg in Psgs)
            {
                if (!ValidSerial(Psg.Name)) continue;

                if (sb == null) { sb = new StringBuilder(Psg.Name); }
                else
                {
                    // Each row begins with CRLF, matching the rows from FasyFileScanning and
                    // ProcessFile.
                    sb.AppendFormat("\r\n{0}", Psg.Name);
                }

                DirectoryInfo[] vsDiAllInCurPsg = Psg.GetDirectories();
                Array.Sort(vsDiAllInCurPsg, (a, b) => string.CompareOrdinal(a.Name, b.Name));

                // Filter only folders that look like a date serial and then search for the max and the second max serials
                int _max = 0;
                DirectoryInfo _maxdi = null;
                DirectoryInfo _2ndmaxdi = null;

                // Takes 4-digit folder names as Z numbers. The folders are sorted by name above, so
                // the previous maximum is the second-highest Z number.
                foreach (DirectoryInfo q in vsDiAllInCurPsg)
                {
                    // "0012" qualifies, but "12" and "00a2" do not; "0000" parses to 0 and is
                    // never chosen because _max starts at 0.
                    if (q.Name.Length != 4) continue;
                    for (j = 0; j < 4; ++j)
                    {
                        if (q.Name[j] < '0' || q.Name[j] > '9') break;
                    }
                    if (j != 4) continue;

                    int n;
                    if (!int.TryParse(q.Name, out n) || n <= _max) continue;

                    _max = n;
                    _2ndmaxdi = _maxdi;
                    _maxdi = q;
                }

                // Reads the first-signature file in the highest Z folder; with no Z folder, the
                // result is DATE_FATALERROR.
                sb.AppendFormat("\t{0}", GetDateTimeOf1stSignature(_maxdi == null ? null : _maxdi.GetFiles(string.Format("*{0}", Resources.FIRST_B_SUFFIX))));

                int last_z;
                // The date comes from the C file in the highest Z folder, or from the previous Z
                // folder when that one has none.
                string s_last_z = GetDateTimeOfLastZ(_max, _maxdi, _2ndmaxdi, out last_z);
                sb.AppendFormat("\t{0}\t{1}", s_last_z, _max);

                bool LastFileIsZ;
                // Searches downward from the highest Z folder for the newest B file.
                FileInfo fi_last_b = FindLastB(Psg, _max, out LastFileIsZ);
                ProcessLastB(sb, LastFileIsZ, fi_last_b);

                // A null PRI value formats as an empty column.
                sb.AppendFormat("\t{0}\t1", LocateAndProcessPri(_maxdi, _2ndmaxdi));
            }
        }

        /// <summary>
        /// Searches PRI files in the highest Z folder first, then the previous one. It returns the
        /// text after the first line starting with "Eafdss=", compared case-insensitively, or null
        /// when no file has such a line.
        /// </summary>
        private static string LocateAndProcessPri(DirectoryInfo max_z_di, DirectoryInfo prev_z_di)
        {
            // Search in both max and 2nd max z/date folders for pri files
            string sFiltered_PRI = string.Format("*{0}", Resources.PRI_SUFFIX);
            FileInfo[] vFilteredFIs = null;
            string s_last_pri = null;

            for (int j = 0; j < 2 && s_last_pri == null; ++j)
            {
                if (j == 0) { if (max_z_di != null) vFilteredFIs = max_z_di.GetFiles(sFiltered_PRI); }
                else if (prev_z_di != null) vFilteredFIs = prev_z_di.GetFiles(sFiltered_PRI);
                
                if (vFilteredFIs != null)
                {
                    foreach (FileInfo fi in vFilteredFIs)
                    {
                        if (!fi.Name.EndsWith(Resources.PRI_SUFFIX)) continue;

                        StreamReader sr = null;
                        try 
                        { 
                            sr = new StreamReader(fi.FullName);
                            string s;
                            while ((s = sr.ReadLine()) != null && s_last_pri == null)
                            {
                                if (s.StartsWith("Eafdss=", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // 7 is the length of "Eafdss=", so only the value after the
                                    // equals sign is kept.
                                    s_last_pri = s.Substring(7);
                                }
                            }
                        }
                        catch { }
                        finally
                        {
                            if (sr != null) sr.Close();
                        }
                        // Stops at the first file that yields a value; the outer loop condition
                        // then skips the second folder.
                        if(s_last_pri != null) break;
                    }
                }
            }
            return s_last_pri;
        }

        /// <summary>
        /// Appends one row per serial-named folder under a configured root. It finds the highest
        /// six-digit date folder and the highest Z number among its _c and _b text files. It then
        /// appends the first-signature dates, last-Z date and Z number, the last B signature field
        /// and counter, an empty PRI column and a trailing 2.
        /// </summary>
        private static void FasyFileScanning(string path, ref StringBuilder sb)
        {
            DirectoryInfo di = new DirectoryInfo(path);
            DirectoryInfo[] EafDssDirs = null;

            try
            {
                EafDssDirs = di.GetDirectories();
            }
            catch (DirectoryNotFoundException exc)
            {
                EventLog.WriteEntry(STR_TaxCenter, exc.Message, EventLogEntryType.Warning);
                return;
            }

            foreach (DirectoryInfo EafDssDir in EafDssDirs)
            {
                if (!ValidSerial(EafDssDir.Name)) continue;

                if (sb == null) { sb = new StringBuilder(EafDssDir.Name); }
                else
                {
                    sb.AppendFormat("\r\n{0}", EafDssDir.Name);
                }

                DirectoryInfo[] vsDiAllInCurPsg = EafDssDir.GetDirectories();
                // Sorted by name, so the previous maximum is the second-highest date.
                Array.Sort(vsDiAllInCurPsg, (a, b) => string.CompareOrdinal(a.Name, b.Name));

                int _max_date = 0;
                DirectoryInfo _max_date_di = null;
                DirectoryInfo _2nd_max_date_di = null;

                foreach (DirectoryInfo q in vsDiAllInCurPsg)
                {
                    // Date folders must be 6-digit names. If none qualify, _max_date_di stays null
                    // and the serial is posted with DATE_FATALERROR dates and no B file.
                    if (q.Name.Length != 6) continue;
                    int d;
                    if (!int.TryParse(q.Name, out d) || d <= _max_date) continue;

                    _max_date = d;
                    _2nd_max_date_di = _max_date_di;
                    _max_date_di = q;
                }

                int _max_fasy = 0;
                string _max_fasy_filename = string.Empty;
                
                FileInfo[] fis = _max_date_di == null ? new FileInfo[0] : _max_date_di.GetFiles("*_?.txt");
                foreach (FileInfo fi in fis)
                {
                    int _fasy;
                    string s_fasy;
                    if (fi.Name.EndsWith("_c.txt"))
                    {
                        // The Z number is read from four characters at index 21 in C file names
                        // and at index 17 in B file names. An unparsable value leaves _fasy at 0,
                        // so that file never wins.
                        s_fasy = fi.Name.Substring(21, 4);
                        int.TryParse(s_fasy, out _fasy);
                    }
                    else if (fi.Name.EndsWith("_b.txt"))
                    {
                        s_fasy = fi.Name.Substring(17, 4);
                        int.TryParse(s_fasy, out _fasy);
                    }
                    else continue;

                    if (_fasy > _max_fasy) 
                    {
                        _max_fasy = _fasy;
                        _max_fasy_filename = s_fasy;
                    }
                }

                // Check if there is at least one trusted signature present
                // If not, then do not post any trusted signature

                fis = _max_date_di == null ? null : _max_date_di.GetFiles(string.Format("*{0}0001_b.txt", _max_fasy_filename));
                if (fis == null || fis.Length == 0)
                {
                    sb.AppendFormat("\t{0}", Resources.DATE_FATALERROR);
                }
                else
                {
                    // Appends one date column for each such file whose last line is a valid
                    // signature, and stops at the first file that is not.
                    foreach (FileInfo fi in fis)
                    {
                        if (!fi.Name.EndsWith("_b.txt")) continue;
                        string[] vs = CheckLineForValidSignature(GetLastLine(fi));
                        if (vs == null) break;
                        sb.AppendFormat("\t{0}", PrepareDateTimeForPost(vs[3], 0));
                    }
                }

                int last_z;
                string s_last_z = GetFasyDateTimeOfLastZ(_max_fasy, _max_date_di, _2nd_max_date_di, out last_z);
                sb.AppendFormat("\t{0}\t{1}", s_last_z, _max_fasy);

                bool LastFileIsZ;
                FileInfo fi_last_b = FasyFindLastB(EafDssDir, _max_date, _max_fasy, out LastFileIsZ);
                ProcessLastB(sb, LastFileIsZ, fi_last_b);

                // Leaves the PRI column empty and ends the row with 2.
                sb.Append("\t\t2");
            }

        }

        /// <summary>
        /// Appends two columns: the signature's third field and the next counter. No file gives "0
        /// 0" and an invalid last line gives "99999999 9999". When a Z report sits beside the B
        /// file the counter is 1; otherwise the second field plus one, so "0041" becomes 42.
        /// </summary>
        private static void ProcessLastB(StringBuilder sb, bool LastFileIsZ, FileInfo fi_last_b)
        {
            if (fi_last_b == null) { sb.Append("\t0\t0"); return; }

            string[] vs = CheckLineForValidSignature(GetLastLine(fi_last_b));
            if (vs == null) { sb.Append("\t99999999\t9999"); return; }

            int count;
            if (LastFileIsZ) { count = 1; }
            else if (int.TryParse(vs[1], out count))
            {
                // Invoice_Counter must be incremented by 1!!!!
                ++count;
            }
            else
            {
                count = 9999;
            }
            sb.AppendFormat("\t{0}\t{1}", vs[2], count);
        }

        /// <summary>
        /// True for exactly three uppercase ASCII letters followed by eight digits: "ABC12345678"
        /// passes, while "abc12345678" and "ABC1234567" do not.
        /// </summary>
        private static bool ValidSerial(string filename)
        {
            int i;
            bool Valid = false;
            if (filename.Length != 11) return Valid;
            for (i = 0; i < 3; ++i)
            {
                if (filename[i] < 'A' || filename[i] > 'Z') break;
            }
            if (i != 3) return Valid;
            for (i = 3; i < 11; ++i)
            {
                if (filename[i] < '0' || filename[i] > '9') break;
            }
            if (i != 11) return Valid;
            Valid = true;
            return Valid;
        }

        /// <summary>
        /// Refreshes the WMI object and returns total processor time as text. Any failure,
        /// including a null processor object, gives an empty string.
        /// </summary>
        private static string GetCPU()
        {
            try
            {
                processor.Get();
                return processor.Properties["PercentProcessorTime"].Value.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A new counter is opened on each call and disposed at once; the free memory in megabytes
        /// is returned as text, or empty on failure.
        /// </summary>
        private static string GetAvailableMemory()
        {
            try
            {
                using (PerformanceCounter p = new PerformanceCounter("Memory", "Available MBytes"))
                {
                    return p.NextValue().ToString();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Logs the message and stack trace of a failed post, whether or not logging is on.
        /// </summary>
        private static void irp_PostError(object sender, Exception exception)
        {
            EventLog.WriteEntry(STR_TaxCenter, string.Format("Post failed with exception:\r\n{0}\r\n{1}", exception.Message, exception.StackTrace), EventLogEntryType.Error);
        }

        /// <summary>
        /// Walks Z folders named with four zero-padded digits, starting at max_z: 42 gives "0042",
        /// then "0041" and so on. It stops at the first folder holding a B file and returns the one
        /// with the highest counter at index 21. The out flag is set when that folder also has a
        /// 31-character C file. A max_z of 0 returns null.
        /// </summary>
        private static FileInfo FindLastB(DirectoryInfo eafdss_di, int max_z, out bool BFoundInFolderWithZ)
        {
            DirectoryInfo z_di;
            int i, j;
            FileInfo fi_last_b = null;

            BFoundInFolderWithZ = false;

            for (i = max_z; i > 0; --i)
            {
                z_di = new DirectoryInfo(Path.Combine(eafdss_di.FullName, string.Format("{0:D4}", i)));

                j = 0;
                fi_last_b = null;

                foreach (FileInfo fi in z_di.GetFiles(string.Format("*{0}", Resources.B_SUFFIX)))
                {
                    int x;
                    if (!fi.Name.EndsWith(Resources.B_SUFFIX) || !int.TryParse(fi.Name.Substring(21, 4), out x) || x <= j) continue;

                    j = x;
                    fi_last_b = fi;
                }

                // Holding the counter in j means a folder whose B files all fail to parse counts
                // as empty.
                if (j == 0) continue;  // No B file in this Z folder, continue to next Z folder

                foreach (FileInfo fi in z_di.GetFiles(string.Format("*{0}", Resources.C_SUFFIX)))
                {
                    if (fi.Name.EndsWith(Resources.C_SUFFIX) && fi.Name.Length == 31)
                    {
                        // Z-Report exists, so finally found the proper Z folder, so stop search
                        BFoundInFolderWithZ = true;
                        break;
                    }
                }
                // The search ends at the first folder with a B file, whether or not a Z report was
                // found there.
                break;
            }
            return fi_last_b;
        }

        /// <summary>
        /// Like FindLastB, but it walks six-digit date folders by subtracting one from the number
        /// each step. The counter is read from eight characters at index 17, and a Z report counts
        /// only when its name ends with max_z as four digits plus the C suffix.
        /// </summary>
        private static FileInfo FasyFindLastB(DirectoryInfo eafdss_di, int max_date, int max_z, out bool BFoundInFolderWithZ)
        {
            DirectoryInfo z_di;
            int i, j;
            FileInfo fi_last_b = null;

            BFoundInFolderWithZ = false;

            for (i = max_date; i > 0; --i)
            {
                // Walks down the dates from the newest; a date with no folder is skipped.
                z_di = new DirectoryInfo(Path.Combine(eafdss_di.FullName, string.Format("{0:D6}", i)));
                if (!z_di.Exists) continue;

                j = 0;
                fi_last_b = null;

                foreach (FileInfo fi in z_di.GetFiles(string.Format("*{0}", Resources.B_SUFFIX)))
                {
                    int x;
                    if (!fi.Name.EndsWith(Resources.B_SUFFIX) || !int.TryParse(fi.Name.Substring(17, 8), out x) || x <= j) continue;
                    
                    j = x;
                    fi_last_b = fi;
                }

                if (j == 0) continue;  // No B file in this Z folder, continue to next Z folder

                // With max_z 42, only C files whose names end in "0042" plus the suffix count as
                // the Z report.
                string sz = string.Format("{0:D4}{1}", max_z, Resources.C_SUFFIX);
                foreach (FileInfo fi in z_di.GetFiles("*" + sz))
                {
                    if (fi.Name.EndsWith(sz) && fi.Name.Length == 31)
                    {
                        // Z-Report exists, so finally found the proper Z folder, so stop search
                        BFoundInFolderWithZ = true;
                        break;
                    }
                }
                break;
            }
            return fi_last_b;
        }

        /// <summary>
        /// Takes the first 31-character C file in the highest Z folder and last_z becomes max_z. If
        /// there is none, Z 1 yields DATE_UNKNOWN and last_z 0; otherwise the previous folder is
        /// tried and last_z becomes max_z - 1. The date is read from index 11 of the chosen file
        /// name.
        /// </summary>
        private static string GetDateTimeOfLastZ(int max_z, DirectoryInfo max_z_di, DirectoryInfo prev_z_di, out int last_z)
        {
            string Date = Resources.DATE_FATALERROR;
            string SelectedZ = null;

            SelectZ(max_z_di, ref SelectedZ);
            if (SelectedZ == null)
            {
                if (max_z == 1)
                {
                    last_z = 0;
                    Date = Resources.DATE_UNKNOWN;
                }
                else
                {
                    last_z = max_z - 1;
                    SelectZ(prev_z_di, ref SelectedZ);
                }
            }
            else
            {
                last_z = max_z;
            }

            if (SelectedZ != null)
            {
                Date = PrepareDateTimeForPost(Path.GetFileName(SelectedZ), 11);
            }
            return Date;
        }

        /// <summary>
        /// Tries three places in order: the highest Z in the newest date folder, then Z - 1 there,
        /// then Z - 1 in the previous date folder. The first 31-character C file found supplies the
        /// date. Without a date folder, or a match, the result is DATE_FATALERROR.
        /// </summary>
        private static string GetFasyDateTimeOfLastZ(int max_z, DirectoryInfo max_date_di, DirectoryInfo prev_date_di, out int last_z)
        {
            string Date = Resources.DATE_FATALERROR;
            string filename = null;
            last_z = 0;
            if (max_date_di == null) return Date;

            for (int i = 0; i < 3 && filename == null; ++i)
            {
                FileInfo[] fis = null;
                
                // With max_z 42, the patterns are "*0042_c.txt", then "*0041_c.txt" twice, once
                // per folder.
                if (i == 0) fis = max_date_di.GetFiles(string.Format("*{0:D4}_c.txt", max_z));
                else if (i == 1) fis = max_date_di.GetFiles(string.Format("*{0:D4}_c.txt", max_z - 1));
                else if (prev_date_di != null) fis = prev_date_di.GetFiles(string.Format("*{0:D4}_c.txt", max_z - 1));

                if (fis == null) continue;

                foreach (FileInfo fi in fis)
                {
                    if (fi.Name.EndsWith("_c.txt") && fi.Name.Length == 31) 
                    {
                        filename = fi.FullName;
                        last_z = i == 0 ? max_z : max_z - 1;
                        break;
                    }
                }
                if (filename != null) break;
            }

            if (filename != null)
            {
                Date = PrepareDateTimeForPost(Path.GetFileName(filename), 11);
            }

            return Date;
        }

        /// <summary>
        /// Reads ten characters from offset as two digits each of year, month, day, hour and
        /// minute, adding the "20" century. Offset 11 is used for C file names and 0 for a
        /// signature's fourth field.
        /// </summary>
        private static string PrepareDateTimeForPost(string str, int offset)
        {
            // Prepare a string with YYYY-MM-DD HH:mm:SS.fff format from YYMMDDHHmm, padding seconds and milliseconds with zero
            return string.Format("20{0}-{1}-{2} {3}:{4}:00.000", str.Substring(offset, 2), str.Substring(offset + 2, 2), str.Substring(offset + 4, 2), str.Substring(offset + 6, 2), str.Substring(offset + 8, 2));
        }

        /// <summary>
        /// Sets selected_z to the full path of the first 31-character C file in enumeration order;
        /// when none exists it leaves the caller's value untouched, which GetDateTimeOfLastZ relies
        /// on.
        /// </summary>
        private static void SelectZ(DirectoryInfo z_di, ref string selected_z)
        {
            FileInfo[] fis = null;
            if (z_di != null) fis = z_di.GetFiles("*_c.txt");
            if (fis != null)
            {
                foreach (FileInfo fi in fis)
                {
                    if (!fi.Name.EndsWith("_c.txt") || fi.Name.Length != 31) continue;
                    selected_z = fi.FullName;
                    break;
                }
            }
        }

        /// <summary>
        /// Uses the first file with the first-B suffix. A valid last line supplies the date from
        /// its fourth field; otherwise, or with no files, the result is DATE_FATALERROR.
        /// </summary>
        private static string GetDateTimeOf1stSignature(IEnumerable<FileInfo> fileInfo)
        {
            string Date = Resources.DATE_FATALERROR;
            if (fileInfo == null) return Date;

            foreach (FileInfo fi in fileInfo)
            {
                if (!fi.Name.EndsWith(Resources.FIRST_B_SUFFIX)) continue;
                string[] vs = CheckLineForValidSignature(GetLastLine(fi));
                if (vs == null) break;

                Date = PrepareDateTimeForPost(vs[3], 0);
                break;
            }
            return Date;
        }

        /// <summary>
        /// Reads the whole file and keeps its last line, trimmed. The result is null for an empty
        /// or unreadable file, and "" when the file ends with a blank line, which then fails the
        /// signature check.
        /// </summary>
        private static string GetLastLine(FileInfo fi)
        {
            StreamReader sr = null;
            string s;
            string LastLine = null;
            try
            {
                sr = new StreamReader(File.OpenRead(fi.FullName));
                while ((s = sr.ReadLine()) != null)
                {
                    LastLine = s.Trim(); 
                }
            }
            catch 
            {
            }
            finally
            {
                if (sr != null) sr.Close();
            }
            return LastLine;
        }

        /// <summary>
        /// A signature line is 77 characters: five words of lengths 40, 4, 8, 10 and 11, joined by
        /// single spaces (73 + 4 = 77). Any other shape returns null.
        /// </summary>
        private static string[] CheckLineForValidSignature(string line)
        {
            string[] vs = null;
            if (line == null || line.Length != 77) return vs;
            string[] words = line.Split(new char[] { ' ' });

            if (words != null 
                && words.Length == 5 
                && words[0].Length == 40 
                && words[1].Length == 4 
                && words[2].Length == 8 
                && words[3].Length == 10 
                && words[4].Length == 11) vs = words;
                
            return vs;
        }

        /// <summary>
        /// For each OS instance returned, builds the caption plus a service pack suffix, and reads
        /// the architecture with a fallback from the environment. Any failure leaves both ref
        /// values as they were.
        /// </summary>
        private static void GetOS(ref string OS, ref String OSArchitecture)
        {
            try
            {
                foreach (ManagementObject mo in objMOS.Get())
                {
                    object o = mo.GetPropertyValue("Caption");
                    if (o != null)
                    {
                        StringBuilder sb = new StringBuilder(o.ToString().Trim());
                        if (sb.Length > 0)
                        {
                            try
                            {
                                object o2 = mo.GetPropertyValue("ServicePackMajorVersion");
                                // A nonzero major version gives " Service Pack N"; otherwise the
                                // platform's own service pack string is used, and an empty one
                                // leaves a trailing space.
                                if (o2 != null && o2.ToString() != "0")
                                {
                                    sb.AppendFormat(" Service Pack {0}", o2);
                                }
                                else
                                {
                                    sb.AppendFormat(" {0}", getOSServicePackLegacy());
                                }
                            }
                            catch
                            {
                                sb.AppendFormat(" {0}", getOSServicePackLegacy());
                            }
                        }

                        OS = sb.ToString();
                        try
                        {
                            // If reading this property fails, the architecture is worked out from
                            // the environment instead.
                            OSArchitecture = mo.GetPropertyValue("OSArchitecture").ToString();
                        }
                        catch
                        {
                            OSArchitecture = getOSArchitectureLegacy();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private static string getOSServicePackLegacy()
        {
            string sp = Environment.OSVersion.ServicePack;
            // Only a non-blank service pack string is returned; anything else becomes empty.
            if (!string.IsNullOrEmpty(sp) && sp.Trim() != string.Empty) return sp;

            return string.Empty;
        }

        private static string getOSLegacy()
        {
            OperatingSystem os = Environment.OSVersion;
            return string.Format("{0} {1} {2} {3}", os.Platform, os.ServicePack, os.Version, os.VersionString);
        }

        private static string getOSArchitectureLegacy()
        {
            string s = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            // Values starting with "x86" in any case, or a missing variable, give "32-bit";
            // anything else, such as "AMD64", gives "64-bit".
            return string.Format("{0}-bit", string.IsNullOrEmpty(s) || string.Compare(s, 0, "x86", 0, 3, true) == 0 ? 32 : 64);
        }
    }
}
