/*
 * Runs a background thread that periodically deletes matching files from the run directory and the
 * user application-data directory once they are too old, too many or too large in total.
 * Initialize stores the patterns and limits in static fields, which the thread reads on every
 * cycle, and then starts the thread. Each successful call starts another thread over the same
 * fields. Each cycle gathers the files, sorts them oldest first, marks files by every enabled
 * rule, deletes the marked ones and then sleeps.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;

namespace Lanralin
{
    public static class AceFileCleaner
    {
        private static List<string> Files = null;
        private static bool IncludeSubDirectories = false;
        private static TimeSpan MaxTime = TimeSpan.MinValue;
        private static int MaxCount  = 0;
        private static long MaxSize = 0;

        /// <summary>
        /// Initialize FileCleaner with specified:
        ///		MaxTime
        ///		MaxCount and MaxSize
        ///		files semicolon separated list of file patterns to cleanup (default is "*.log")
        ///	to enable one or more of these conditions groups. MaxTime >= 1 hour or MaxCount > 0 or Maxsize > 0
        /// Start a thread that checks the conditions periodically and deletes old files.
        /// If none of the conditions are set, Initialization fails and no thread is started.
        /// </summary>
        public static bool Initialize(string files, bool subdir, TimeSpan timespan, int count, long size)
        {
            if (files == null)
                files = "*.log";

            // Patterns are split on semicolons, so "*.log;*.txt" gives two patterns, each searched
            // in both directories.
            Files = new List<string>(files.Split(new char[] { ';' }));
            IncludeSubDirectories = subdir;
            MaxTime = timespan;
            MaxCount = count;
            MaxSize = size;
            // The fields are already overwritten when this check fails, so a rejected call still
            // replaces the settings that any earlier thread is using.
            if (MaxTime.TotalHours < 1 && MaxCount <= 0 && MaxSize <= 0)
            {
                return false;
            }

            Thread thread = new Thread(new ThreadStart(CleanupThread));
            thread.Name = "FileCleanup";
            // Background so the endless loop does not keep the process alive.
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        private static void CleanupThread()
        {
            while (true)
            {
                // Any exception in a cycle is logged and followed by a one-hour sleep, so the loop
                // never ends.
                try
                {
                    List<FileInfo> files = new List<FileInfo>();

                    // collect all files
                    foreach (string pattern in Files)
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(AceFile.Instance.RunDir);
                        files.AddRange(dirInfo.GetFiles(pattern, IncludeSubDirectories ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly));

                        DirectoryInfo dirInfoApp = new DirectoryInfo(AceFile.Instance.UserAppData);
                        files.AddRange(dirInfoApp.GetFiles(pattern, IncludeSubDirectories ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly));
                    }

                    // sort files by last write time (oldest first)
                    
                    files.Sort(
                        delegate(FileInfo x, FileInfo y)
                        {
                            return x.LastWriteTime.CompareTo(y.LastWriteTime);
                        });

                    // select the files to remove
                    {
                        // Keyed by full path, so a file that several rules mark, or that was
                        // collected twice, is deleted once.
                        Dictionary<string, FileInfo> toRemove = new Dictionary<string, FileInfo>();

                        // all files out of MaxTime
                        if (MaxTime.TotalHours >= 1)
                        {
                            foreach (FileInfo file in files)
                            {
                                if ((file.LastWriteTime + MaxTime) < DateTime.Now)
                                    toRemove[file.FullName] = file;
                            }
                        }

                        if (MaxCount > 0 && MaxCount < files.Count)
                        {
                            // Marks the oldest surplus: with 12 files and MaxCount 10, indexes 0
                            // and 1 are marked.
                            for (int iFile = 0; iFile < files.Count - MaxCount; iFile++)
                            {
                                toRemove[files[iFile].FullName] = files[iFile];
                            }
                        }

                        // all files beyond >MaxSize
                        if (MaxSize > 0)
                        {
                            long total = 0;
                            // Walks from newest to oldest, summing sizes; once the total passes
                            // MaxSize, that file and every older one are marked. With MaxSize 100
                            // and newest sizes 40, 50, 30, 20, the totals 40, 90, 120, 140 mark
                            // the last two.
                            for (int iFile = files.Count - 1; iFile >= 0; iFile--)
                            {
                                total += files[iFile].Length;
                                if (total > MaxSize)
                                {
                                    toRemove[files[iFile].FullName] = files[iFile];
                                }
                            }
                        }

                        Logger.WriteInfo("AceFileCleanup: about to delete {0} files out of {1}", toRemove.Count, files.Count);

                        // remove the files
                        foreach (FileInfo fileToRemove in toRemove.Values)
                        {
                            // Files accessed in the last 30 seconds are left for a later cycle.
                            if (fileToRemove.LastAccessTime.AddSeconds(30) < DateTime.Now)
                            {
                                // A failed delete is logged and skipped, so one locked file does
                                // not stop the rest.
                                try { fileToRemove.Delete(); }
                                catch (Exception ex) { Logger.WriteException(ex, "AceFileCleanup: could not delete file " + fileToRemove.FullName); continue; }
                                Logger.WriteVerbose("AceFileCleanup: deleted file {0} (time={1})", fileToRemove.FullName, fileToRemove.LastWriteTime);
                            }
                        }
                    }

                    // wait for next cleanup cycle
                    {
                        TimeSpan cleanupInterval = MaxTime;
                        // Hours is only the hour part of the span, not the total. A MaxTime of 30
                        // hours (1 day 6 hours) sleeps 30 hours, while exactly 48 hours, or a span
                        // under an hour, sleeps one hour.
                        if(cleanupInterval.Hours<1)
                            cleanupInterval=new TimeSpan(1,0,0);
                        System.Threading.Thread.Sleep(cleanupInterval);
                    }
                }
                catch (Exception ex) { Logger.WriteException(ex, "Exception in File Cleanup thread"); System.Threading.Thread.Sleep(new TimeSpan(1, 0, 0)); }
            }
        }
    }
}
