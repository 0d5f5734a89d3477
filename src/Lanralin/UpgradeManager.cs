/*
 * Measures how much CPU time the calling thread used over a wall-clock window, and separately
 * drives a file-based self-upgrade. ThreadPerfCPU takes the thread's cumulative kernel and user
 * times at each measurement and divides their growth by the milliseconds elapsed on a shared
 * stopwatch. UpgradeManager looks for a zip package in a download folder and compares its write
 * time with the time saved in upgconf.dat to decide whether it is new. A new package is copied
 * into the Upgrade folder and extracted there, then checked against the version and platform
 * limits in the extracted info.dat before being handed to the overridable PerformUpgrade.
 * Initialize must run before any upgrade attempt, because it creates the delay timer, and
 * ReadUpgradeOutputFile sets IsAfterUpgrade, which HandleUpgrade and NeedUpgrade read to skip the
 * check right after an upgrade.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;

namespace Lanralin
{
    #region class ThreadPerfCPU
    /// <summary>
    /// Reports the CPU share of one thread as thread milliseconds divided by wall milliseconds;
    /// call Update repeatedly on the thread being measured, since the first call only sets the
    /// baseline.
    /// </summary>
    public class ThreadPerfCPU
    {
        /// <summary>
        /// Stopwatch reading in milliseconds at the start of the current window; Update measures
        /// elapsed wall time from here.
        /// </summary>
        private long m_startTimeStamp;
        private double m_CpuFraction;
        bool isStarted;
        /// <summary>
        /// Cumulative kernel and user times, in 100-nanosecond ticks, from the previous
        /// GetThreadTimes call; each call subtracts these and replaces them, so they always hold
        /// the baseline for the next delta.
        /// </summary>
        long startKernelTime;
        long startUserTime;

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool GetThreadTimes(IntPtr threadHandle,
         out long creationTime, out long exitTime,
         out long kernelTime, out long userTime);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentThread();

        /// <summary>
        /// Static, so every instance reads the same clock; it is started by the first Start and
        /// never stopped or reset here.
        /// </summary>
        static System.Diagnostics.Stopwatch m_StopWatch = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Filled by GetCurrentThread, whose Win32 pseudo-handle stands for whichever thread makes
        /// the call, so the measured thread is the one calling Start and Update.
        /// </summary>
        IntPtr threadHandle = IntPtr.Zero;


        public ThreadPerfCPU()
        {
        }

        #region public properities

        /// <summary>
        /// Fraction from the last completed window, for example 0.25 for a quarter of one core; it
        /// stays 0 until Update has closed a first window.
        /// </summary>
        public double CPU { get { return m_CpuFraction; } }
     
        #endregion

        #region public methodes

        public void Start()
        {
            if (!m_StopWatch.IsRunning)
                m_StopWatch.Start();
            m_startTimeStamp = m_StopWatch.ElapsedMilliseconds;

            threadHandle = GetCurrentThread();

            // The returned delta is discarded; this call exists only to store the current kernel
            // and user times as the baseline for the first window.
            GetThreadTimes();
            isStarted = true;
        }

        /// <summary>
        /// The first call only starts measuring; afterwards a window closes once at least thresh
        /// milliseconds have passed, e.g. 1500 ms elapsed with 300 ms of thread time gives CPU =
        /// 300 / 1500 = 0.2.
        /// </summary>
        public void Update(long thresh=1000)
        {
            if (!isStarted)
            {
                Start();
                return;
            }

            long t = m_StopWatch.ElapsedMilliseconds;
            long tSinceLastTime = t - m_startTimeStamp;
            // Short windows are skipped without touching the baseline, so the time keeps
            // accumulating into the next window instead of being lost.
            if (tSinceLastTime < thresh)
                return;

            double msecUsed = GetThreadTimes();
            m_CpuFraction = msecUsed / tSinceLastTime;
            // The stopwatch is read again rather than reusing t, so the next window starts after
            // the GetThreadTimes call.
            m_startTimeStamp = m_StopWatch.ElapsedMilliseconds;
      }

      #endregion

        private double GetThreadTimes()
        {
            long creationTime, exitTime, kernelTime, userTime;
            // A failed native call throws rather than returning 0, so a bad handle shows up in the
            // caller instead of as a false idle reading.
            if (!GetThreadTimes(threadHandle,
                out creationTime, out exitTime,
                out kernelTime, out userTime))
                throw new Exception("Failed to GetThreadTimes()");

            long kDt = kernelTime - startKernelTime;
            startKernelTime = kernelTime;

            long uDt = userTime - startUserTime;
            startUserTime = userTime;

            // Converts ticks to milliseconds using 10,000 ticks per millisecond, e.g. 3,000,000
            // ticks of kernel plus user time becomes 300 ms.
            return (kDt + uDt) / (double)TimeSpan.TicksPerMillisecond;
        }
    }
    #endregion

    #region UpgradeManager class
    public class UpgradeManager
    {
        /// <summary>
        /// Delay before a postponed upgrade is retried: 10 minutes, i.e. 600,000 ms.
        /// </summary>
        protected int m_DelayTimerInterval = (int)(new TimeSpan(0, 0, 10, 0).TotalMilliseconds);
        private System.Threading.Timer m_DelayTimer;
        private string m_UpgradeFolder;
        /// <summary>
        /// Records the write time of the last upgrade package already handled; it is kept inside
        /// UpgradeFolder, so deleting that folder also removes the record.
        /// </summary>
        private string m_UpgConfFileName = "upgconf.dat";
        /// <summary>
        /// Info file read from the extracted package for version and platform limits; the output
        /// file is read after an upgrade for the old and new version numbers.
        /// </summary>
        protected string InfoFileName = "info.dat";
        protected string UpgradeOutputFile = "UpgOutput.xml";

        #region upgrade data
        public enum UpgradePlatform
        {
            All,
            Bit64,
            Bit32
        }

        protected FileInfo m_UpgFileInfo;
        protected UpgradeManager()
        {
        }

        public static string[] Args
        {
            get;
            set;
        }

        public string UpdradeFileName
        {
            get;
            protected set;
        }

        public string UpgradeFileNameFullPath
        {
            get;
            protected set;
        }

        public string DownFloder
        {
            get;
            protected set;
        }

        public string UpgradeFolder
        {
            get
            {
                // Resolved lazily on first use from AceFile.Instance.RunDir plus "Upgrade", and
                // then cached for every later call.
                if (string.IsNullOrEmpty( m_UpgradeFolder))
                    m_UpgradeFolder = Path.Combine(AceFile.Instance.RunDir, "Upgrade");
                return m_UpgradeFolder;
            }
        }

        public string ProgramName
        {
            get;
            protected set;
        }

        /// <summary>
        /// Limits parsed from info.dat; a null MinVersion or MaxVersion means no bound on that
        /// side.
        /// </summary>
        private struct UpgradeData
        {
            public Version MinVersion;
            public Version MaxVersion;
            public UpgradePlatform Platform;
        }

        UpgradeData m_UpgradeData;

        protected void InitDelayTimer()
        {
            // Created without a due time, so it does not fire until StartDelayTimerCallback
            // schedules it.
            m_DelayTimer = new System.Threading.Timer(new TimerCallback(DelayTimerCallback));
        }
        #endregion

        #region methods

        /// <summary>
        /// Must run before DoUpgrade or StartDelayTimerCallback, since those use the timer created
        /// here; it also resets the upgrade flags and builds the package path from downFolder and
        /// upgFname.
        /// </summary>
        public virtual void Initialize(string progName, string downFolder, string upgFname)
        {
            this.ProgramName = progName;
            this.DownFloder = downFolder;
            UpdradeFileName = upgFname;

            UpgradeFileNameFullPath = Path.Combine(DownFloder, UpdradeFileName);
            IsOnUpgrade = false;
            NeedToDelay = false;
            InitDelayTimer();
        }

        protected virtual void StartDelayTimerCallback()
        {
            // Schedules the retry 10 minutes out with a matching period; DelayTimerCallback stops
            // the timer on its first tick, so in practice it fires once.
            m_DelayTimer.Change(this.m_DelayTimerInterval, this.m_DelayTimerInterval);
        }

        protected void DelayTimerCallback(object state)
        {
            // Runs on a thread-pool thread; stopping the timer first keeps the periodic schedule
            // from starting another DoUpgrade while this one runs.
            m_DelayTimer.Change(Timeout.Infinite, Timeout.Infinite);
            DoUpgrade();
        }

        /// <summary>
        /// Stops and disposes the delay timer; does nothing if Initialize never created one.
        /// </summary>
        public void Cleanup()
        {
            if (m_DelayTimer == null)
                return;

            m_DelayTimer.Change(Timeout.Infinite, Timeout.Infinite);
            m_DelayTimer.Dispose();
        }

        /// <summary>
        /// Right after an upgrade it only logs the new version and does not look for another
        /// package; otherwise it checks for and runs a new one.
        /// </summary>
        public void HandleUpgrade()
        {
            if (IsAfterUpgrade)
            {
                Logger.WriteInfo("{0} upgrade Ok to {1} version", ProgramName, this.NewVersion);
                return;
            }
            CheckForNewUpgrade();
        }

        protected void CheckForNewUpgrade()
        {
            if (!NeedUpgrade())
                return;
            DoUpgrade();
        }

        // if we have new upgrade, verify the timetstamp of the previous upgrade
        //		if its the same do nothing
        //		if its bigger than the current one, or not found
        //			we copy the upgrade this is a new upgrade
        public bool NeedUpgrade()
        {
            // Never reports a pending upgrade right after an upgrade, so the package that was just
            // applied is not processed again in the same run.
            if (IsAfterUpgrade)
                return false;

            string upgconf = Path.Combine(UpgradeFolder, m_UpgConfFileName);
            return NeedUpgrade(upgconf, UpgradeFileNameFullPath);
        }

        /// <summary>
        /// A package counts as new when it exists and either no saved time is found or it was
        /// written at least one minute after the saved time, e.g. 30 seconds later gives 0.5 and is
        /// skipped, 90 seconds later gives 1.5 and is processed.
        /// </summary>
        public static bool NeedUpgrade(string upgconf, string upgFullPath)
        {

            if (!File.Exists(upgFullPath))
                return false;

            DateTime last = GetLastUpgTime( upgconf);
            // No readable record, so any existing package is treated as new.
            if (last == DateTime.MinValue)
                return true;

            try
            {
                FileInfo fileInfo = new FileInfo(upgFullPath);
                DateTime upgTimeStamp = fileInfo.LastWriteTime;
                // The saved time is written with DateTime.ToString, which drops fractions of a
                // second; the one-minute margin keeps that rounding from making the same package
                // look newer. A package older than the saved time gives a negative value and is
                // skipped.
                bool needToProcess = (upgTimeStamp - last).TotalMinutes >= 1; // 1 Min pondering

                Logger.WriteInfo("upgrade file {2} ({0} - need to process = {1}", upgTimeStamp, needToProcess, upgFullPath);
                return needToProcess;
            }
            catch
            {
                Logger.WriteError("check need upgrade for {0} faild", upgFullPath);
                return false;
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue when the file is missing, unreadable or not a parsable date;
        /// callers treat that value as no record.
        /// </summary>
        public static DateTime GetLastUpgTime(string upgconf)
        {
            if (!File.Exists(upgconf))
                return DateTime.MinValue;

            try
            {
                using (StreamReader sr = new StreamReader(upgconf))
                {
                    DateTime tm;
                    if (!DateTime.TryParse(sr.ReadToEnd(), out tm))
                        return DateTime.MinValue;
                    return tm;
                }
            }
            catch
            {
                Logger.WriteError("Unable to read upg conf file {0}", upgconf);
                return DateTime.MinValue;
            }
        }

        protected void SaveLastUpgTime(DateTime dt)
        {
            string upgconf = Path.Combine(UpgradeFolder, m_UpgConfFileName);
            SaveLastUpgTime(dt, upgconf);
        }

        /// <summary>
        /// The old record is deleted first, so passing DateTime.MinValue clears the record without
        /// writing a new one; any I/O error is logged and swallowed.
        /// </summary>
        public static void SaveLastUpgTime(DateTime dt, string upgconf)
        {
            try
            {
                if (File.Exists(upgconf))
                    File.Delete(upgconf);
                if (dt == DateTime.MinValue)
                    return;

                using (StreamWriter st = new StreamWriter(upgconf))
                {
                    // Written in the current culture's default format, which DateTime.TryParse in
                    // GetLastUpgTime reads back under the same culture.
                    st.Write(dt.ToString());
                    Logger.WriteInfo("Save upgrade conf file {0}", upgconf);
                }
            }
            catch
            {
                Logger.WriteError("Unable to write upg conf file {0}", upgconf);
            }
        }

        public virtual bool IsOnUpgrade
        {
            get;
            protected set;
        }

        protected bool NeedToDelay
        {
            get;
            set;
        }

        /// <summary>
        /// Runs the upgrade pipeline: read the package, copy and extract it, read info.dat, check
        /// the limits, then call the hooks. Each failure path clears IsOnUpgrade; the path that
        /// reaches OnBeforePerformUpgrade leaves it true whatever the hook returns.
        /// </summary>
        protected virtual void DoUpgrade()
        {
            // A requested delay, or an upgrade already in progress, postpones this attempt by the
            // timer interval instead of running it. NeedToDelay is cleared, so a delay request
            // only postpones once, while a true IsOnUpgrade keeps postponing on each retry.
            if (NeedToDelay || IsOnUpgrade)
            {
                NeedToDelay = false;
                StartDelayTimerCallback();
                return;
            }

            IsOnUpgrade = true;
            Logger.WriteInfo("Start Uprade...");

            m_UpgFileInfo = null;
            try
            {
                // FileInfo does not need the file to exist; only an invalid path makes it throw,
                // which leaves m_UpgFileInfo null and ends the attempt.
                m_UpgFileInfo = new FileInfo(UpgradeFileNameFullPath);
            }
            catch
            {
                m_UpgFileInfo = null;
            }
            if (m_UpgFileInfo == null)
            {
                OnShowErrorMesg("בעיה בקריאת קובץ העידכון");
                Logger.WriteError("Upgrade Fail: unable to read upgrade file");
                IsOnUpgrade = false;
                return;
            }

            // Fills UpgradeFolder with the extracted package, so the info.dat read next comes from
            // this package.
            if (!PrepareForUpgrdae(m_UpgFileInfo))
            {
                OnShowErrorMesg("נכשל בהכנה לעידכון");
                IsOnUpgrade = false;
                return;
            }

            ReadUpgradeInfoFile();
            if (!IsThisStationUpgrade())
            {
                // Saving the package time marks this package as handled, so NeedUpgrade will not
                // pick it up again on this station.
                SaveLastUpgTime(m_UpgFileInfo.LastWriteTime);
                Logger.WriteInfo("Upgrade file {0} is ignored - not this {1} station upgrade", m_UpgFileInfo.LastWriteTime, this.ProgramName);
                IsOnUpgrade = false;
                return;
            }

            // Subclasses may veto or take over through OnBeforePerformUpgrade; the base versions
            // of both hooks do nothing beyond returning true.
            if (OnBeforePerformUpgrade())
            {
                PerformUpgrade();
            }
        }

        public virtual bool OnBeforePerformUpgrade()
        {
            return true;
        }

        public virtual void PerformUpgrade()
        {
        }

        // extract upg file to %ACE%\upgrade directory
        protected bool PrepareForUpgrdae(FileInfo upgfi)
        {
            if (upgfi == null)
                return false;

            try
            {
                // Copy of the package inside UpgradeFolder; its write time and length are compared
                // with the download to tell whether this package was already extracted.
                string s = Path.Combine(UpgradeFolder, this.UpdradeFileName);
                if (Directory.Exists(UpgradeFolder))
                {
                    FileInfo fi = null;
                    if (File.Exists(s))
                        fi = new FileInfo(s);
                    // Same write time and same length means the folder already holds this
                    // package's extraction, so it is reused without copying or extracting again.
                    if (fi != null && fi.LastWriteTime == upgfi.LastWriteTime && fi.Length == upgfi.Length)
                        return true;

                    // Any other content, including an older package and upgconf.dat, is removed so
                    // the extraction starts from an empty folder.
                    Directory.Delete(UpgradeFolder, true);
                }

                if (!TryCreateDirectory(5, UpgradeFolder))
                {
                    Logger.WriteError("could not create upgrade directory {0}", UpgradeFolder);
                    return false;
                }

                // copy upgrade file from temporary location to current dir. this saves "notused" problems
                string sTmp = Path.Combine(UpgradeFolder, "aceupg.tmp");
                // Copies under a temporary name and then renames, so the package name appears only
                // after the copy has finished; the move cannot collide because the folder was just
                // recreated.
                File.Copy(upgfi.FullName, sTmp, true);
                File.Move(sTmp, s);
                // Gives the copy the download's write time, which the reuse check above depends on
                // next time.
                File.SetLastWriteTime(s, upgfi.LastWriteTime);

                // prepare for extraction
                ExtractZip(s, UpgradeFolder);
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteError("Fail on prepare the upgrade folder: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Tries up to tries times; an attempt that reports no existing directory waits 20 ms,
        /// while an exception retries at once, so five tries wait at most 100 ms in total.
        /// </summary>
        private bool TryCreateDirectory(int tries, string dir)
        {
            DirectoryInfo di = null;
            for (int i = 0; i < tries; i++)
            {
                try
                {
                    di = Directory.CreateDirectory(dir);
                    if (di == null || !di.Exists)
                    {
                        Thread.Sleep(20);
                        continue;
                    }
                    return true;
                }
                catch
                {
                    continue;
                }
            }
            return false;
        }

        private bool IsThisStationUpgrade()
        {
            if (!IsSupportedPlatform() || !IsSupportedVersion())
                return false;
            return true;
        }

        /// <summary>
        /// Starts from no version bounds and Platform All, so a missing info.dat, missing elements
        /// or a parse error leave those defaults or whatever was parsed before the failure.
        /// </summary>
        protected void ReadUpgradeInfoFile()
        {
            m_UpgradeData = new UpgradeData();
            m_UpgradeData.Platform = UpgradePlatform.All;

            string fInfo = Path.Combine(UpgradeFolder, InfoFileName);
            if (!File.Exists(fInfo))
            {
                Logger.WriteInfo("no upgrade Info file ({0})", InfoFileName);
                return;
            }

            Logger.WriteInfo("reading upgrade Info file ({0})", InfoFileName);

            try
            {
                XmlDocument xmld = new XmlDocument();
                // A null resolver stops XmlDocument from fetching external DTDs or entities while
                // loading.
                xmld.XmlResolver = null;
                xmld.Load(fInfo);

                // Expects a version child of the root element, with attribute names compared
                // case-insensitively, e.g. <version MinimumVersion="v2.0" MaximumVersion="3.1"/>;
                // an unparsable value is logged and leaves that bound null.
                XmlNode versNode = xmld.DocumentElement.SelectSingleNode("version");
                for (int i = 0; versNode != null && i < versNode.Attributes.Count; i++)
                {
                    XmlAttribute xa = versNode.Attributes[i];
                    if (String.Compare(xa.Name, "MinimumVersion", true) == 0)
                    {
                        if (!TryParseVersion(xa.Value, out m_UpgradeData.MinVersion))
                            Logger.WriteError("UpgradeInfoFile: Invalid {0}={1}", xa.Name, xa.Value);
                    }
                    if (String.Compare(xa.Name, "MaximumVersion", true) == 0)
                    {
                        if (!TryParseVersion(xa.Value, out m_UpgradeData.MaxVersion))
                            Logger.WriteError("UpgradeInfoFile: Invalid {0}={1}", xa.Name, xa.Value);
                    }
                }

                XmlNode platformNode = xmld.DocumentElement.SelectSingleNode("platform");
                if (platformNode != null)
                {
                    for (int i = 0; i < platformNode.Attributes.Count; i++)
                    {
                        XmlAttribute xa = platformNode.Attributes[i];
                        if (string.Compare(xa.Name, "Value", true) == 0)
                        {
                            // Only the exact values "64" and "32" restrict the platform; any other
                            // Value leaves it All.
                            if (xa.Value == "64")
                                m_UpgradeData.Platform = UpgradePlatform.Bit64;
                            else if (xa.Value == "32")
                                m_UpgradeData.Platform = UpgradePlatform.Bit32;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, String.Format("could not read upgrade file {0}", InfoFileName));
            }
        }

        /// <summary>
        /// Parse versions in formats "1.0" or "v1.0". trims "v" char from prefix when necessary.
        /// </summary>
        /// <param name="ver">format is "1.0" or "v1.0"</param>
        /// <param name="v">result</param>
        /// <returns>false if invalid version</returns>
        private bool TryParseVersion(string ver, out Version v)
        {
            try
            {
                // Trim removes every leading and trailing 'v', so "v1.2" becomes "1.2". Version
                // needs at least two parts, so "1" fails, and any exception, including one from a
                // null string, returns false.
                if (ver.StartsWith("v"))
                    ver = ver.Trim("v".ToCharArray());
                v = new Version(ver);
                return true;
            }
            catch
            {
                v = null;
                return false;
            }
        }

        protected bool IsSupportedVersion()
        {
            // Only the major and minor parts of the entry assembly's version are compared.
            Version execAssemblyVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
            Version exeVersion = new Version(execAssemblyVersion.Major, execAssemblyVersion.Minor);
            if ((m_UpgradeData.MinVersion != null && exeVersion < m_UpgradeData.MinVersion) ||
                (m_UpgradeData.MaxVersion != null && exeVersion >= m_UpgradeData.MaxVersion))
            {
                return false;
            }
            return true;
        }

        protected virtual bool IsSupportedPlatform()
        {
            if (m_UpgradeData.Platform == UpgradePlatform.All)
                return true;

            bool p64 = m_UpgradeData.Platform == UpgradePlatform.Bit64;
            // Compares with the bitness of the running process rather than the operating system,
            // so a 32-bit process on a 64-bit OS matches only Bit32.
            return p64 == Environment.Is64BitProcess;
        }

        /// <summary>
        /// Set by ReadUpgradeOutputFile when an upgrade output file is present and parses; it is
        /// not reset when the file is absent.
        /// </summary>
        public bool IsAfterUpgrade
        {
            get;
            protected set;
        }

        public string NewVersion
        {
            get;
            protected set;
        }

        public string OldVersion
        {
            get;
            protected set;
        }

        /// <summary>
        /// Resets both versions to "none", then reads the version attributes from UpgOutput.xml if
        /// it exists. The file is deleted after reading, whether or not parsing worked, so only the
        /// first call after an upgrade sees it.
        /// </summary>
        public void ReadUpgradeOutputFile()
        {
            NewVersion = OldVersion = "none";

            string fOutput = Path.Combine(UpgradeFolder, UpgradeOutputFile);
            if (!File.Exists(fOutput))
                return;

            IsAfterUpgrade = true;
            Logger.WriteInfo("reading upgrade output file ({0})", UpgradeOutputFile);

            try
            {
                XmlDocument xmld = new XmlDocument();
                xmld.XmlResolver = null;
                xmld.Load(fOutput);

                XmlNode versNode = xmld.DocumentElement.SelectSingleNode("version");
                // A missing version element throws here, and the catch below then treats the file
                // as unreadable.
                for (int i = 0; i < versNode.Attributes.Count; i++)
                {
                    XmlAttribute xa = versNode.Attributes[i];
                    if (String.Compare(xa.Name, "OldVersion", true) == 0)
                        OldVersion = xa.Value;
                    if (String.Compare(xa.Name, "NewVersion", true) == 0)
                        NewVersion = xa.Value;
                }
            }
            catch (Exception ex)
            {
                // Parse failure withdraws IsAfterUpgrade, so HandleUpgrade goes on to check for
                // packages as usual.
                IsAfterUpgrade = false;
                Logger.WriteException(ex, String.Format("could not read upgrade file {0}", UpgradeOutputFile));
            }

            try
            {
                File.Delete(fOutput);
                Logger.WriteInfo("Upgrade output file({0}) is deleted", UpgradeOutputFile);
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, String.Format("could not delete upgrade file {0}", UpgradeOutputFile));
            }
        }

        public void UpdateAceOptions()
        {
            try
            {
                // Records the current package's write time as handled; any failure is swallowed
                // and leaves the record unchanged.
                SaveLastUpgTime(new FileInfo(UpgradeFileNameFullPath).LastWriteTime);
            }
            catch
            {
            }
        }

        public virtual void OnShowErrorMesg(string errMsg)
        {

        }

        public static void ExtractZip(string zipFile, string targetDir)
        {
            FastZip fz = new FastZip();
            // A null file filter passes no name filter to FastZip, so the whole archive is
            // extracted into targetDir.
            fz.ExtractZip(zipFile, targetDir, null);
            Logger.WriteInfo("Extract {0} to {1}.", zipFile, targetDir);
        }
        #endregion

        /// <summary>
        /// Wraps each argument in double quotes and joins them with single spaces, e.g. {"a", "b
        /// c"} becomes "a" "b c"; an empty array gives an empty string.
        /// </summary>
        public static string ArgsToString(string[] args)
        {
            string argsString = "";
            for (int i = 0; i < args.Length; i++)
            {
                string argsi = string.Format("\"{0}\"", args[i]);
                if (i == 0)
                    argsString = argsi;
                else
                    argsString += " " + argsi;
            }
            return argsString;
        }

    }
    #endregion
}
