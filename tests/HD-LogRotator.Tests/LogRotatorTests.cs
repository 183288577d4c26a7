using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BrilaLix.hyperDroid.Common;
using Xunit;

namespace BrilaLix.hyperDroid.Tests
{
    public class LogRotatorTests
    {
        /// <summary>
        /// Random folder name, so runs never see each other's logs or registry values.
        /// </summary>
        private readonly string mDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        // Writes a Mono registry tree and a log folder under a temporary folder, runs the program
        // (through the core service stand-in when one is named) and returns what it printed.
        private string Run(int maximumSize, int backlogCount, string[] rules, string service = null)
        {
            // LogDir is stored in the parent key's values.xml, and the rotation settings in the
            // logrotator key's own.
            string aKeyDir = Path.Combine(mDir, "registry", "LocalMachine", "software", "brilalix", "logrotator");
            Directory.CreateDirectory(aKeyDir);
            File.WriteAllText(Path.Combine(aKeyDir, "..", "values.xml"),
                "<values><value name=\"LogDir\" type=\"string\">" + mDir + "/logs/</value></values>");
            File.WriteAllText(Path.Combine(aKeyDir, "values.xml"),
                "<values><value name=\"MaximumSize\" type=\"int\">" + maximumSize + "</value>" +
                "<value name=\"BacklogCount\" type=\"int\">" + backlogCount + "</value>" +
                "<value name=\"Rules\" type=\"string-array\"><string>" + string.Join("</string><string>", rules) +
                "</string></value></values>");

            string aExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HD-LogRotator.exe");
            ProcessStartInfo aInfo = new ProcessStartInfo("mono", service == null ? aExe : service + " " + aExe);
            aInfo.UseShellExecute = false;
            aInfo.RedirectStandardOutput = true;
            // Points Mono's registry at this tree instead of the machine's own.
            aInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(mDir, "registry");
            using (Process aProcess = Process.Start(aInfo))
            {
                // Output is read to the end before WaitForExit, so the child cannot block on a
                // full pipe.
                string aOutput = aProcess.StandardOutput.ReadToEnd();
                aProcess.WaitForExit();
                return aOutput;
            }
        }

        private string Log(string name, int size = 0, string text = "")
        {
            string aPath = Path.Combine(mDir, "logs", name);
            Directory.CreateDirectory(Path.GetDirectoryName(aPath));
            // PadRight fills with spaces up to size, so a shorter text gives a file of exactly
            // size bytes; with size 0 the file holds just text.
            File.WriteAllText(aPath, text.PadRight(size));
            return aPath;
        }

        [Fact]
        public void RotatesOnlyLogsAtTheSizeAndSkipsBadRules()
        {
            string aLog = Log("a.log", 2048, "current");
            Log("a.log.0", 0, "copy0");
            Log("a.log.1", 0, "copy1");
            Log("a.log.2", 0, "copy2");
            string aOther = Log("b.log", 1024);
            string aSmall = Log("small.log", 1023);

            // Rules are fields split by '|'; "bad|rule" has only two fields and is reported as
            // malformed.
            string aOutput = Run(1, 3, new[] { "bad|rule", "a.log|a.log.%NUM%|NONE", "missing.log|missing.log.%NUM%|NONE",
                "small.log|small.log.%NUM%|NONE", "b.log|b.log.%NUM%|OTHER" });

            Assert.Contains("MaximumSize  -> 1", aOutput);
            Assert.Contains("BacklogCount -> 3", aOutput);
            Assert.Contains("Ignoring malformed rule: bad|rule", aOutput);
            // With BacklogCount 3, a.log becomes .0, .0 becomes .1 and .1 becomes .2, while the
            // old .2 (copy2) is dropped and no .3 appears.
            Assert.False(File.Exists(aLog));
            Assert.StartsWith("current", File.ReadAllText(aLog + ".0"));
            Assert.Equal("copy0", File.ReadAllText(aLog + ".1"));
            Assert.Equal("copy1", File.ReadAllText(aLog + ".2"));
            Assert.False(File.Exists(aLog + ".3"));
            Assert.Contains("No notification required", aOutput);
            Assert.Contains("does not exist", aOutput);
            // MaximumSize 1 acts as 1024 bytes here: b.log at 1024 bytes rotates, small.log at
            // 1023 does not.
            Assert.Contains("Not rotating", aOutput);
            Assert.True(File.Exists(aSmall));
            Assert.True(File.Exists(aOther + ".0"));
            Assert.Contains("Unknown notify method 'OTHER'", aOutput);
        }

        [Fact]
        public void LargeMaximumSizeDoesNotOverflow()
        {
            string aSmall = Log("small.log", 10);

            // 2097152 * 1024 is 2147483648, one past int.MaxValue, yet a 10-byte log must still be
            // left alone.
            string aOutput = Run(2097152, 3, new[] { "small.log|small.log.%NUM%|NONE" });

            Assert.Contains("Not rotating", aOutput);
            Assert.True(File.Exists(aSmall));
        }

        [Fact]
        public void HypervisorRuleCallsTheNativeLibrary()
        {
            Log("h.log", 1024);

            string aOutput = Run(1, 3, new[] { "h.log|h.log.%NUM%|HYPERVISOR" });

            // The native call's message must come on the very next line.
            Assert.Contains("Reopening hypervisor log file" + Environment.NewLine + "Hypervisor asked to reopen its log", aOutput);
            Assert.DoesNotContain("Cannot rotate", aOutput);
        }

        [Fact]
        public void EventRuleSignalsTheCoreService()
        {
            string aLog = Log("s.log", 1024);
            string aService = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CoreService.exe");

            string aOutput = Run(1, 3, new[] { @"s.log|s.log.%NUM%|EVENT:Global\BrilaLix_Core_Service_LogRotate_Event" }, aService);

            Assert.True(File.Exists(aLog + ".0"));
            Assert.Contains("Signaling log rotation event", aOutput);
            Assert.Contains("log rotation signalled, reopening its log", aOutput);
        }

        [Fact]
        public void SecondInstanceFindsTheLockHeld()
        {
            Mutex aFirst, aSecond;

            // Both calls run in one process; aFirst keeps the new mutex, so the second call finds
            // the name already taken.
            Assert.False(Utils.IsAlreadyRunning(Strings.LogRotateLockName, out aFirst));
            Assert.True(Utils.IsAlreadyRunning(Strings.LogRotateLockName, out aSecond));
        }
    }
}
