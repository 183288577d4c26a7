/*
 * Rotates log files by rules kept in the registry. Main exits with code 1 when Utils reports the
 * rotation lock as already held. Otherwise it reads the log directory and the size and backlog
 * settings into static fields, then runs RotateLogs. Each rule names a log, a template for its
 * numbered copies and a way to notify the log's writer. RotateSingleLog shifts the numbered copies
 * up and moves the live log into copy 0. When it returns true, NotifyLogger tells the writer to
 * reopen the log through a native call or a named event.
 */
using System;
using System.Security.AccessControl;
using System.Threading;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using BrilaLix.hyperDroid.Common;

namespace BrilaLix.hyperDroid
{
    public class LogRotator
    {
        /// <summary>
        /// This native export is called only for the "HYPERVISOR" notify method, and its bool
        /// result is not checked.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("HD-LogRotator-Native.dll")]
        static private extern bool HypervisorReopenLog();

        private const string ROOT_PATH = @"Software\BrilaLix";
        private const string OUR_PATH = @"Software\BrilaLix\LogRotator";

        /// <summary>
        /// Paths are built by plain concatenation with this value, so the stored LogDir must end
        /// with a separator for files to land inside the directory.
        /// </summary>
        private static string sLogDir;
        /// <summary>
        /// The lock is kept in a static field so it stays referenced for the whole run.
        /// </summary>
        private static Mutex sRotateLock;
        private static int sMaximumSize;
        private static int sBacklogCount;

        /// <summary>
        /// The order matters: RotateLogs, RotateSingleLog and MakeFileName read the static fields
        /// that the earlier steps fill in.
        /// </summary>
        public static void Main(string[] args)
        {
            string aProcessName = Process.GetCurrentProcess().ProcessName;

            if (Utils.IsAlreadyRunning(Strings.LogRotateLockName, out sRotateLock))
            {
                Console.WriteLine("{0} is already running", aProcessName);
                Environment.Exit(1);
            }

            sLogDir = GetLogDir();

            Console.WriteLine("Using log directory '{0}'", sLogDir);
            GetParameters(out sMaximumSize, out sBacklogCount);
            Console.WriteLine("MaximumSize  -> {0}", sMaximumSize);
            Console.WriteLine("BacklogCount -> {0}", sBacklogCount);

            RotateLogs();
        }

        private static void RotateLogs()
        {
            string[] aRules;

            using (RegistryKey aKey = Registry.LocalMachine.OpenSubKey(OUR_PATH))
            {
                // Rules is read as a multi-string value, one rule per string.
                aRules = (string[])aKey.GetValue("Rules");
            }

            foreach (string aRule in aRules)
            {
                // A rule such as "hv.log|hv.%NUM%.log|HYPERVISOR" splits into the live file name,
                // the template for its copies and the notify method.
                string[] aParts = aRule.Split('|');

                if (aParts.Length != 3)
                {
                    Console.WriteLine("Ignoring malformed rule: {0}", aRule);
                    continue;
                }

                // An exception thrown while handling one rule is printed, and the loop goes on
                // with the next rule.
                try
                {
                    // The writer is told to reopen only when a rotation went ahead; a missing file
                    // or one under the size limit needs no notice.
                    if (RotateSingleLog(aParts[0], aParts[1]))
                    {
                        NotifyLogger(aParts[2]);
                    }
                }
                catch (System.Exception ex)
                {
                    Console.WriteLine("Cannot rotate log file {0}", aParts[0]);
                    Console.WriteLine(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Returns false when the file is missing, is under the limit or a copy could not be
        /// shifted. Otherwise it returns true, even when the final move of the live log fails.
        /// </summary>
        private static bool RotateSingleLog(string logFileName, string template)
        {
            string aCurFilePath = sLogDir + logFileName;

            FileInfo file = new FileInfo(aCurFilePath);

            if (file.Exists == false)
            {
                Console.WriteLine("Log file '{0}' does not exist", aCurFilePath);
                return false;
            }

            // MaximumSize is in KiB: with 512 the log rotates once it reaches 524288 bytes. The
            // product is long arithmetic, so a large value does not overflow.
            if (file.Length < (sMaximumSize * 1024L))
            {
                Console.WriteLine("Not rotating '{0}'", aCurFilePath);
                return false;
            }

            Console.WriteLine("Rotate:");
            Console.WriteLine("    logFileName  -> {0}", logFileName);
            Console.WriteLine("    template     -> {0}", template);

            string aPreviousPath, aNewPath;

            // iterate backwards deleting and moving file names around to make room
            for (int ndx = sBacklogCount - 1; ndx >= 0; ndx--)
            {
                // With BacklogCount 3, ndx 2 deletes copy 2, ndx 1 moves copy 1 to 2 and ndx 0
                // moves copy 0 to 1, so copies 0 to BacklogCount-1 are kept.
                aPreviousPath = MakeFileName(template, ndx);
                aNewPath = MakeFileName(template, ndx + 1);

                if (File.Exists(aPreviousPath))
                {
                    // The highest kept slot has no slot above it, so its file is deleted instead
                    // of moved.
                    if (ndx + 1 == sBacklogCount)
                    {
                        Console.WriteLine("Delete {0}", aPreviousPath);
                        try
                        {
                            File.Delete(aPreviousPath);
                        }
                        catch (System.Exception ex)
                        {
                            Console.WriteLine("Cannot delete '{0}'", aPreviousPath);
                            Console.WriteLine(ex.ToString());
                        }
                    }
                    else
                    {
                        Console.WriteLine("{0} -> {1}", aPreviousPath, aNewPath);
                        try
                        {
                            // File.Move throws when the destination exists, so a leftover target
                            // is removed first. This happens only after the delete of the oldest
                            // copy failed.
                            if (File.Exists(aNewPath))
                            {
                                File.Delete(aNewPath);
                            }
                            File.Move(aPreviousPath, aNewPath);
                        }
                        catch (System.Exception ex)
                        {
                            Console.WriteLine("Cannot move '{0}' to '{1}'", aPreviousPath, aNewPath);
                            Console.WriteLine(ex.ToString());
                            // A failed move ends the shift, so no kept copy is deleted or
                            // overwritten; the log stays in place and its writer is not told.
                            return false;
                        }
                    }
                }
            }

            // Slot 0 is free here, as a failed shift returns above. With BacklogCount 0 or less the
            // loop never runs, and an existing copy 0 is overwritten here.
            aNewPath = MakeFileName(template, 0);

            Console.WriteLine("{0} -> {1}", aCurFilePath, aNewPath);
            try
            {
                if (File.Exists(aNewPath))
                {
                    File.Delete(aNewPath);
                }
                File.Move(aCurFilePath, aNewPath);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Cannot move '{0}' to '{1}'", aCurFilePath, aNewPath);
                Console.WriteLine(ex.ToString());
            }


            return true;
        }

        /// <summary>
        /// The method is the third field of a rule. "HYPERVISOR" and "NONE" must match exactly and
        /// case-sensitively, while "EVENT:" is matched as a prefix.
        /// </summary>
        private static void NotifyLogger(string method)
        {
            if (method == "HYPERVISOR")
            {
                Console.WriteLine("Reopening hypervisor log file");
                HypervisorReopenLog();
            }
            else if (method.StartsWith("EVENT:"))
            {
                try
                {
                    Console.WriteLine("Signaling log rotation event");
                    // The text after the "EVENT:" prefix is the name of the event to set.
                    EventSignal(method.Substring(6));
                }
                catch (System.Exception ex)
                {
                    // The exception message is appended with no space between it and the text
                    // before it.
                    Console.WriteLine("Cannot tell service to reopen log" + ex.Message);
                }
            }
            else if (method == "NONE")
            {
                Console.WriteLine("No notification required");
            }
            else
            {
                Console.WriteLine("Unknown notify method '{0}'", method);   
            }

        }

        private static void EventSignal(string name)
        {
            // Modify rights are enough to call Set. OpenExisting throws when no event of that name
            // exists, and NotifyLogger catches it.
            EventWaitHandle e = EventWaitHandle.OpenExisting(name, EventWaitHandleRights.Modify);
            e.Set();
        }


        private static string MakeFileName(string template, int ndx)
        {
            // With the template "hv.%NUM%.log" and ndx 2 this gives sLogDir + "hv.2.log". Every
            // "%NUM%" is replaced, and a template without one maps every slot to the same file.
            return sLogDir + template.Replace("%NUM%", ndx.ToString());
        }

        private static string GetLogDir()
        {
            // LogDir comes from the root key, not from the LogRotator key that holds the other
            // settings.
            string retVal;
            using (RegistryKey aKey = Registry.LocalMachine.OpenSubKey(ROOT_PATH))
            {
                retVal = (string)aKey.GetValue("LogDir");
            }

            return retVal;
        }

        private static void GetParameters(out int maximumSize, out int backlogCount)
        {
            using (RegistryKey aKey = Registry.LocalMachine.OpenSubKey(OUR_PATH))
            {
                // Both values are unboxed straight to int, so they must be stored as DWORDs. A
                // missing value or one of another type makes this throw before any rotation
                // starts.
                maximumSize = (int)aKey.GetValue("MaximumSize");
                backlogCount = (int)aKey.GetValue("BacklogCount");
            }

        }
    }
}
