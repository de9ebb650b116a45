/*
 * xUnit tests for the MyRtlSdr scan pipeline. The constructor puts the shared static state back to
 * a 400 to 403 MHz scan with no flags raised, and Dispose removes scan files, because every test
 * reads and writes the same statics and folder. WaitFor polls a condition for up to about 30
 * seconds, and StartNamedSleep starts a copy of /bin/sleep under a chosen name so process-name
 * checks can see it; both, with SetUnixFileMode, tie the tests to Unix.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Avalonia.Common.Tests
{
    // Runs with stubs/ on PATH (rtl_power.exe, RtlScanner.exe), in the program's folder as a host does.
    public class RtlSdrTests : IDisposable
    {
        public RtlSdrTests()
        {
            // On macOS and Linux scan files are searched in the current directory, so it has to be
            // the program folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            MyRtlSdr.CurrentStartFreqMHz = 400;
            MyRtlSdr.CurrentStopFreqMHz = 403;
            // 3 MHz in 25 kHz bins gives the 120 points the scan tests expect, from 400.000 to
            // 402.975 MHz.
            MyRtlSdr.CmdLine_RtlScanner = "-f 400M:403M:25K -1";
            MyRtlSdr.IsReady_NewParsedData = false;
            MyRtlSdr.IsError_RtlPower = false;
            MyRtlSdr.IsError_ParseScanData = false;
        }

        public void Dispose()
        {
            MyRtlSdr.DeleteAllScanFiles();
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Up to 300 checks 100 ms apart, about 30 seconds, then one last check gives the
            // result.
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        private static Process StartNamedSleep(string strName)
        {
            // Each copy gets its own temporary folder, so any name can be used without clashing.
            string strCopy = Path.Combine(Directory.CreateTempSubdirectory().FullName, strName);
            File.Copy("/bin/sleep", strCopy);
            File.SetUnixFileMode(strCopy, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            return Process.Start(strCopy, "30");
        }

        [Fact]
        public void SettingsFile_CreateRead_ForceExitWritesExit()
        {
            // Creating the settings file returns the text written; ForceRtlScannerToExit replaces
            // it with EXIT, and a missing file reads as an empty string.
            Assert.Equal("-f 88M:108M:100K", MyRtlSdr.RtlScannerCreateSettingsFile("-f 88M:108M:100K"));
            Assert.Equal("-f 88M:108M:100K", MyRtlSdr.RtlScannerReadSettingsFile());
            MyRtlSdr.ForceRtlScannerToExit();
            Assert.Equal("EXIT", MyRtlSdr.RtlScannerReadSettingsFile());
            File.Delete(MyRtlSdr.Filename_RtlScannerSettings);
            Assert.Equal("", MyRtlSdr.RtlScannerReadSettingsFile());
        }

        [Fact]
        public void CheckForDevice_TrueWithRtlPower_FalseWithout()
        {
            Assert.True(MyRtlSdr.CheckForDevice());
            string strPath = Environment.GetEnvironmentVariable("PATH");
            // This PATH hides rtl_power; the finally restores PATH so later tests still find it.
            Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
            try
            {
                Assert.False(MyRtlSdr.CheckForDevice());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", strPath);
            }
        }

        [Fact]
        public void RunRtlPower_WritesTheScanFile_ThatParsesToMHzAndNormalisedDb()
        {
            string strFile = MyRtlSdr.GenerateScanFilename();
            Assert.Matches(@"^scan-400-403-\d+\.csv$", strFile);
            Assert.True(MyRtlSdr.RunRtlPower(MyRtlSdr.CmdLine_RtlScanner, strFile));
            Assert.True(MyRtlSdr.ParseRtlPowerOutputAsync(strFile));
            Assert.Equal(120, MyRtlSdr.TraceFrequenciesMHz.Count);
            Assert.Equal(400.0, MyRtlSdr.TraceFrequenciesMHz[0], 6);
            // Index 119 is 400 + 119 × 0.025 = 402.975 MHz.
            Assert.Equal(402.975, MyRtlSdr.TraceFrequenciesMHz[119], 6);
            Assert.Equal(MyRtlSdr.MIN_DB, MyRtlSdr.TraceAmplitudesDBM.Min());

            // With -g 10 and no -f range the run reports false.
            Assert.False(MyRtlSdr.RunRtlPower("-g 10", MyRtlSdr.GenerateScanFilename(true)));
        }

        [Fact]
        public void ParseRtlPowerOutputAsync_Normalises_AndRefusesMissingFileOrBadField()
        {
            string strFile = Path.GetTempFileName();
            // The second line starts at 1000004 Hz, the first line's last bin, so 1.000004 MHz
            // appears twice; the lowest amplitude is -12.5, so -10.5 lies 2 above it and comes out
            // as -98.
            File.WriteAllText(strFile, "2026-12-18, 10:00:00, 1000000, 1000004, 2, 8, -10.5, -12.5, -11.0\n2026-12-18, 10:00:00, 1000004, 1000006, 2, 8, -12.0\n");
            Assert.True(MyRtlSdr.ParseRtlPowerOutputAsync(strFile));
            Assert.Equal(new[] { 1.0, 1.000002, 1.000004, 1.000004 }, MyRtlSdr.TraceFrequenciesMHz.Select(d => Math.Round(d, 6)));
            Assert.Equal(new[] { -98.0, -100.0, -98.5, -99.5 }, MyRtlSdr.TraceAmplitudesDBM);

            // A host under a comma-decimal locale reads rtl_power's points the same.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.True(MyRtlSdr.ParseRtlPowerOutputAsync(strFile));
            // The culture is reset before the assert so later tests run under the invariant
            // culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal(new[] { -98.0, -100.0, -98.5, -99.5 }, MyRtlSdr.TraceAmplitudesDBM);

            // A reader holding the trace lock sees the old traces until it lets go.
            Thread parse = new(() => MyRtlSdr.ParseRtlPowerOutputAsync(strFile));
            // Holding the lock stalls the parse thread at its first lock, so the four old points
            // stay until the lock is released; Join then waits for it to finish.
            lock (MyRtlSdr._traceLock)
            {
                parse.Start();
                Thread.Sleep(500);
                Assert.Equal(4, MyRtlSdr.TraceFrequenciesMHz.Count);
            }
            Assert.True(parse.Join(30000));
            Assert.Equal(4, MyRtlSdr.TraceAmplitudesDBM.Count);

            // A non-numeric amplitude, a non-numeric MinHz and a missing file each make the parse
            // return false.
            File.WriteAllText(strFile, "2026-12-18, 10:00:00, 1000000, 1000004, 2, 8, -10.5, noise\n");
            Assert.False(MyRtlSdr.ParseRtlPowerOutputAsync(strFile));
            File.WriteAllText(strFile, "2026-12-18, 10:00:00, 1MHz, 1000004, 2, 8, -10.5\n");
            Assert.False(MyRtlSdr.ParseRtlPowerOutputAsync(strFile));
            File.Delete(strFile);
            Assert.False(MyRtlSdr.ParseRtlPowerOutputAsync(strFile));
        }

        [Fact]
        public void ThreadProc_ScanAndParse_RaisesNewParsedData_DeletesTheScan_StopsWhenDisconnected()
        {
            MyRtlSdr.IsConnected = true;
            MyRtlSdr.IsReady_AcquireNewScanData = true;
            Thread thread = new(MyRtlSdr.ThreadProc_ScanAndParse);
            thread.Start();
            Assert.True(WaitFor(() => MyRtlSdr.IsReady_NewParsedData));
            // Clearing IsConnected ends the loop within about a second, by which time the parsed
            // scan file has been deleted.
            MyRtlSdr.IsConnected = false;
            Assert.True(thread.Join(30000));
            Assert.Equal(120, MyRtlSdr.TraceFrequenciesMHz.Count);
            Assert.Empty(Directory.GetFiles(".", "scan-*.csv"));
            Assert.False(MyRtlSdr.IsError_RtlPower || MyRtlSdr.IsError_ParseScanData);
        }

        [Fact]
        public void ThreadProc_ScanAndParse_FlagsRtlPowerAndParseErrors()
        {
            MyRtlSdr.IsConnected = true;
            MyRtlSdr.IsReady_AcquireNewScanData = true;
            // The call runs on the test thread, since a failed scan returns at once; -g 10 makes
            // the run fail and raises IsError_RtlPower.
            MyRtlSdr.CmdLine_RtlScanner = "-g 10";
            MyRtlSdr.ThreadProc_ScanAndParse();
            Assert.True(MyRtlSdr.IsError_RtlPower);

            // 1 MHz in 100 kHz bins gives about ten points, below the 101 the parser needs, so
            // IsError_ParseScanData is raised and no new data is posted.
            MyRtlSdr.CmdLine_RtlScanner = "-f 400M:401M:100K -1";
            MyRtlSdr.ThreadProc_ScanAndParse();
            Assert.True(MyRtlSdr.IsError_ParseScanData);
            Assert.False(MyRtlSdr.IsReady_NewParsedData);
        }

        [Fact]
        public void ThreadProc_RtlPower_And_ThreadProc_ParseScanData_ParseTheNewestScan()
        {
            MyRtlSdr.IsConnected = true;
            MyRtlSdr.IsReady_AcquireNewScanData = true;
            // The two threads hand off through the acquire and new-data flags; the parser leaves
            // its file on disk, so it can be checked after both stop.
            Thread scanner = new(MyRtlSdr.ThreadProc_RtlPower);
            Thread parser = new(MyRtlSdr.ThreadProc_ParseScanData);
            scanner.Start();
            parser.Start();
            Assert.True(WaitFor(() => MyRtlSdr.IsReady_NewParsedData));
            MyRtlSdr.IsConnected = false;
            Assert.True(scanner.Join(30000) && parser.Join(30000));
            Assert.Matches(@"^scan-400-403-\d+\.csv$", MyRtlSdr.MostRecentlyParsedDataFile);
            Assert.True(File.Exists(MyRtlSdr.MostRecentlyParsedDataFile));
            // The file GetMostRecentScanFile picks is expected to be the greatest scan name in the
            // folder.
            Assert.Equal(Directory.GetFiles(".", "scan-400-403-*.csv").Select(Path.GetFileName).Max(), MyRtlSdr.GetMostRecentScanFile());
            Assert.Equal(120, MyRtlSdr.TraceAmplitudesDBM.Count);
        }

        // The first name IsParentRunning looks for, read from its source so the name stands in src/ alone.
        private static string ParentProcessName([CallerFilePath] string strTestFile = "")
        {
            // CallerFilePath gives this test file's path at compile time, so the source is found
            // two folders up under src; the regex takes the first quoted Contains argument after
            // the method's signature.
            string strSource = File.ReadAllText(Path.Combine(Path.GetDirectoryName(strTestFile)!, "..", "..", "src", "RtlSdrUtils.cs"));
            string strMethod = strSource.Substring(strSource.IndexOf("bool IsParentRunning()"));
            return Regex.Match(strMethod, @"Contains\(""([^""]+)""\)").Groups[1].Value;
        }

        [Fact]
        public void ProcessChecks_And_RunRtlScanner()
        {
            // Neither name is running before the copies start.
            Assert.False(MyRtlSdr.IsParentRunning());
            Assert.False(MyRtlSdr.IsRtlPowerRunning());
            using (Process parent = StartNamedSleep(ParentProcessName()), rtlPower = StartNamedSleep("rtl_power"))
            {
                Assert.True(MyRtlSdr.IsParentRunning());
                Assert.True(MyRtlSdr.IsRtlPowerRunning());
                parent.Kill();
                rtlPower.Kill();
            }

            // A scanner that writes more than a pipe holds still runs on to its end.
            string strFolder = Directory.CreateTempSubdirectory().FullName;
            string strDone = Path.Combine(strFolder, "done");
            // The script writes 300000 bytes to standard output and to standard error, more than a
            // usual pipe buffer holds, then creates the file named by its first argument.
            File.WriteAllText(Path.Combine(strFolder, "RtlScanner.exe"), "#!/bin/sh\nyes | head -c 300000\nyes | head -c 300000 >&2\ntouch \"$1\"\n");
            File.SetUnixFileMode(Path.Combine(strFolder, "RtlScanner.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            string strPath = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", strFolder + ":" + strPath);
            try
            {
                // RunRtlScanner passes strDone as that argument; WaitFor below shows the script
                // ran to its end.
                Assert.True(MyRtlSdr.RunRtlScanner(strDone));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", strPath);
            }
            Assert.True(WaitFor(() => File.Exists(strDone)));

            MyRtlSdr.RtlScannerCreateSettingsFile("-f 400M:403M:25K");
            // The scanner started here is seen running until ForceRtlScannerToExit, then seen
            // stopped; the settings file is removed afterwards.
            Assert.True(MyRtlSdr.RunRtlScanner("-f 400M:403M:25K"));
            Assert.True(WaitFor(MyRtlSdr.IsRtlScannerRunning));
            MyRtlSdr.ForceRtlScannerToExit();
            Assert.True(WaitFor(() => !MyRtlSdr.IsRtlScannerRunning()));
            File.Delete(MyRtlSdr.Filename_RtlScannerSettings);
        }

        [Fact]
        public void DeleteAllScanFiles_RemovesOnlyScanCsvBesideTheProgram()
        {
            string strScan = Path.Combine(AppContext.BaseDirectory, "scan-1-2-3.csv");
            string strOther = Path.Combine(AppContext.BaseDirectory, "keep-scan-1.csv");
            // Only names that start with scan- and end in .csv are removed; keep-scan-1.csv stays.
            File.WriteAllText(strScan, "x");
            File.WriteAllText(strOther, "x");
            MyRtlSdr.DeleteAllScanFiles();
            Assert.False(File.Exists(strScan));
            Assert.True(File.Exists(strOther));
            File.Delete(strOther);
        }
    }
}
