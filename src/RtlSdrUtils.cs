/*
 * Static helpers that launch and watch the external rtl_power and RtlScanner programs and hold
 * scan state shared across the app. RtlScannerCreateSettingsFile writes a command line to the
 * settings file, RtlScannerReadSettingsFile reads it back, and ForceRtlScannerToExit overwrites it
 * with EXIT. CheckForDevice, RunRtlScanner and RunRtlPower start child processes under one shared
 * lock. GenerateScanFilename builds its name from CurrentStartFreqMHz and CurrentStopFreqMHz, so
 * set those first; RunRtlPower then writes a CSV under that name. Each helper that touches files
 * or processes catches exceptions, logs them through Logger.Append and returns a default value
 * instead of throwing.
 */
using System;
using System.Net.Http;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;

namespace Avalonia.Common
{
	public partial class MyRtlSdr
	{
		//==================================================================================
		public static string CmdLine_RtlScanner = "";
		//==================================================================================

		public static double CurrentStartFreqMHz = 0.0;
		public static double CurrentStopFreqMHz = 0.0;
		/// <summary>
		/// Relative path, so it resolves against the current working directory, while
		/// DeleteAllScanFiles searches the application base directory.
		/// </summary>
		public static string Filename_RtlScannerSettings = "RtlScanner-Settings.txt";
		public static bool IsLaunchedByParentProcess = false;
		public static string Output = "";
		public static string StdErr = "";

		/// <summary>
		/// Serializes process launches in CheckForDevice, RunRtlScanner and RunRtlPower.
		/// CheckForDevice and RunRtlPower hold it until their child exits, so a long rtl_power run
		/// delays any other launch in this process.
		/// </summary>
		private static readonly object _processLock = new object();
		static public readonly object _traceLock = new object();

		public static string MostRecentlyParsedDataFile = "";
		public static int NSubscans = 0;
		public static double IntervalMHz = 0.0;
		public static int CONDENSED_SIZE_LORES = 112;

		public static double MIN_DB = -100.0;
		public static List<double> _FrequenciesHz = new List<double>();
		public static List<double> _AmplitudesDB = new List<double>();
		public static List<double> TraceFrequenciesMHz = new List<double>();
		public static List<double> TraceAmplitudesDBM = new List<double>();

		public static bool IsScanning { get; set; }

		public static bool IsReady_NewParsedData = false;
		public static bool IsReady_AcquireNewScanData = false;
		public static bool IsError_RtlPower = false;
		public static bool IsError_ParseScanData = false;

		//===========================================================================
		// Used For Logging...
		public static int __LINE__([CallerLineNumber] int lineNumber = 0) => lineNumber;
		public static string __FILE__([CallerFilePath] string fileName = "") => fileName;
		//---------------------------------------------------------------------------

		public static string RtlScannerReadSettingsFile()
		{
			string strCmdLine = "";

			try
			{
				using (StreamReader reader = new StreamReader(Filename_RtlScannerSettings))
				{
					strCmdLine = reader.ReadToEnd();
					// Strips the line ending that WriteLine adds in RtlScannerCreateSettingsFile,
					// so a stored command line reads back unchanged; for example, "-f 88M:108M"
					// written as "-f 88M:108M\r\n" returns "-f 88M:108M".
					strCmdLine = strCmdLine.TrimEnd(new char[] { '\r', '\n' });
				}
			}
			catch (Exception e)
			{
				Logger.Append(string.Format("*** ERROR: RtlScannerReadSettingsFile: File:{0}, Line{1}: {2}",
															__FILE__(), __LINE__(), e.Message.ToString()));
				// If opening the file fails, for example because it does not exist yet, this
				// returns the empty string.
				return strCmdLine;
			}

			return strCmdLine;
		}
		//---------------------------------------------------------------------------
		public static string RtlScannerCreateSettingsFile(string strCmdLine)
		{
			try
			{
				// Passing false overwrites any earlier content rather than appending, so the file
				// always holds one command line.
				using (StreamWriter sw = new StreamWriter(Filename_RtlScannerSettings, false))
				{
					sw.WriteLine(strCmdLine);
				}
			}
			catch (Exception e)
			{
				Logger.Append(string.Format("*** ERROR: RtlScannerCreateSettingsFile: File:{0}, Line{1}: {2}",
															__FILE__(), __LINE__(), e.Message.ToString()));
				// Returns the input whether or not the write succeeded, so callers cannot detect a
				// failed write from the return value.
				return strCmdLine;
			}

			return strCmdLine;
		}
		//--------------------------------------------------------------------------------
		public static bool IsParentRunning()
		{
			bool bIsParentRunning = false;

			try
			{
				foreach (Process process in Process.GetProcesses())
				{
					// This is a substring match on the process name, and the loop keeps scanning
					// after a match; any process whose name contains either text counts.
					if (process.ProcessName.Contains("AirSleuth") ||
							process.ProcessName.Contains("IntermodAnalyzer"))
					{
						bIsParentRunning = true;
					}
				}
			}
			catch (Exception e)
			{
				Logger.Append(string.Format("*** ERROR: MyRtlSdr::IsParentStillRunning: File:{0}, Line{1}: {2}",
															__FILE__(), __LINE__(), e.Message.ToString()));
				// An exception reports false, the same as "no parent found".
				return false;
			}

			return bIsParentRunning;
		}
		//---------------------------------------------------------------------------
		public static bool IsRtlPowerRunning()
		{
			try
			{
				foreach (Process process in Process.GetProcesses())
				{
					// Substring match, so any process whose name contains rtl_power counts,
					// including ones not started by this code.
					if (process.ProcessName.Contains("rtl_power"))
						return true;
				}
			}
			catch (Exception e)
			{
				Logger.Append(string.Format("*** ERROR: MyRtlSdr::IsRtlPowerRunning: File:{0}, Line{1}: {2}",
															__FILE__(), __LINE__(), e.Message.ToString()));
				return false;
			}

			return false;
		}
		//---------------------------------------------------------------------------
		public static bool IsRtlScannerRunning()
		{
			try
			{
				foreach (Process process in Process.GetProcesses())
				{
					if (process.ProcessName.Contains("RtlScanner"))
						return true;
				}
			}
			catch (Exception e)
			{
				Logger.Append(string.Format("*** ERROR: MyRtlSdr::IsRtlScannerRunning: File:{0}, Line{1}: {2}",
															__FILE__(), __LINE__(), e.Message.ToString()));
				return false;
			}

			return false;
		}
		//---------------------------------------------------------------------------
		public static void ForceRtlScannerToExit()
		{
			try
			{
				using (StreamWriter sw = new StreamWriter(Filename_RtlScannerSettings, false))
				{
					// Replaces whatever command line the settings file held with the single line
					// EXIT, so a later RtlScannerReadSettingsFile returns "EXIT".
					sw.WriteLine("EXIT");
				}
			}
			catch (Exception e)
			{
				Logger.Append(string.Format("*** ERROR: MyRtlSdr::ForceRtlScannerToExit: File:{0}, Line{1}: {2}",
															__FILE__(), __LINE__(), e.Message.ToString()));
				return;
			}

			return;
		}
		//---------------------------------------------------------------------------
		public static void DeleteAllScanFiles()
		{
			try
			{
				// Only files matching scan-*.csv in the base directory are removed. An exception
				// partway through stops the loop, leaving the remaining files.
				string[] files = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "scan-*.csv");
				foreach (string file in files)
				{
					if (File.Exists(file))
					{
						File.Delete(file);
					}
				}
			}
			catch (Exception e)
			{
				Logger.Append(string.Format("*** ERROR: MyRtlSdr::DeleteAllScanFiles: File:{0}, Line{1}: {2}",
															__FILE__(), __LINE__(), e.Message.ToString()));
				return;
			}

			return;
		}
		//===============================================================================
		// Runs rtl_power long enough to see if an RTL2832U hardware device is connected...
		public static bool CheckForDevice()
		{
			bool bResult = false;

			bool bIsMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

			// No directory is given, so the operating system's executable search locates the tool;
			// on macOS the name has no .exe suffix.
			string strAppName = "rtl_power.exe";
			if (bIsMac)
				strAppName = "rtl_power";

			try
			{
				lock (_processLock)
				{
					// Fixed arguments ask rtl_power for one short single-shot sweep. No output
					// file is named, so results go to stdout, which is read only to empty the
					// pipe.
					ProcessStartInfo startInfo = new ProcessStartInfo
					{
						FileName = strAppName,
						Arguments = "-f 400M:403M:25K -g 36.4 -c 50% -p 92 -d 1 -1 -i 1s",
						UseShellExecute = false,
						RedirectStandardOutput = true,
						RedirectStandardError = true,
						CreateNoWindow = true,
						WindowStyle = ProcessWindowStyle.Hidden
					};
					using Process p = Process.Start(startInfo);
					if (p != null)
					{
						// Both streams are read to the end before WaitForExit; only stderr is
						// examined and stdout is discarded.
						string stderr = p.StandardError.ReadToEnd();
						string stdout = p.StandardOutput.ReadToEnd();
						p.WaitForExit();

						// If an RTL2832U device is installed then stderr starts with a line that contains:
						// RTL2832U
						if (stderr.Contains("RTL2832U"))
						{
							bResult = true;
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Append(string.Format("*** ERROR: MyRtlSdr::CheckForDevice: File:{0}, Line{1}: {2}",
															__FILE__(), __LINE__(), e.Message.ToString()));
				return false;
			}

			return bResult;
		}
		//===============================================================================
		public static bool RunRtlScanner(string strCmdLine)
		{
			bool bResult = false;

			Logger.Append("Executing: RtlScanner " + strCmdLine);
			
			try
			{
				bool bIsMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

				string strAppName = "RtlScanner.exe";
				if (bIsMac)
					strAppName = "RtlScanner";

				lock (_processLock)
				{
					ProcessStartInfo startInfo = new ProcessStartInfo
					{
						FileName = strAppName,
						Arguments = strCmdLine,
						UseShellExecute = false,
						RedirectStandardOutput = true,
						RedirectStandardError = true,
						CreateNoWindow = true,
						WindowStyle = ProcessWindowStyle.Hidden
					};
					// The call does not wait for the scanner to exit, and the Process object is
					// neither kept nor disposed; the app keeps no handle to the running scanner.
					Process p = Process.Start(startInfo);
					// Drain the redirected output, so the scanner never blocks on a full pipe.
					p.BeginOutputReadLine();
					p.BeginErrorReadLine();
				}

				// True means the process was started, not that scanning worked; failures inside
				// the scanner are not seen here.
				bResult = true;
			}
			catch (Exception e)
			{
				Logger.Append(string.Format("*** ERROR: MyRtlSdr::RunRtlScanner: File:{0}, Line{1}: {2}",
															__FILE__(), __LINE__(), e.Message.ToString()));
				return false;
			}

			return bResult;
		}
		//===============================================================================
		public static string GenerateScanFilename(bool bJiggerUnixTimeSeconds = false)
		{
			string scanFilename = "";

			try
			{
				// Repeats until the name is not already in use in the working directory, sleeping
				// one second so the Unix-seconds part changes. With start 88 and stop 108.5 the
				// name is "scan-88-108.5-T.csv", where T is the current Unix time in seconds; the
				// doubles use current-culture formatting.
				while (true)
				{
					long unixTimeSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
					// Adds one second to the timestamp, giving a name one second ahead of now.
					if (bJiggerUnixTimeSeconds)
						++unixTimeSeconds;

					scanFilename = string.Format("scan-{0}-{1}-{2}.csv", CurrentStartFreqMHz, CurrentStopFreqMHz, unixTimeSeconds);

					if (!File.Exists(scanFilename))
						break;

					Thread.Sleep(1000);
				}
			}
			catch (Exception e)
			{
				Logger.Append(string.Format("*** ERROR: MyRtlSdr::GenerateScanFilename: File:{0}, Line{1}: {2}",
															__FILE__(), __LINE__(), e.Message.ToString()));
				return scanFilename;
			}

			return scanFilename;
		}
		//===============================================================================
		public static bool RunRtlPower(string strCmdLine, string strOutputCsvFilename)
		{
			bool bResult = false;

			// Start time for the elapsed-time log line, covering the launch, the wait and the
			// pause below.
			DateTime dt1 = DateTime.Now;

			Logger.Append("Executing: rtl_power " + strCmdLine + " " + strOutputCsvFilename );

			try
			{
				bool bIsMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

				string strAppName = "rtl_power.exe";
				if (bIsMac)
					strAppName = "rtl_power";

				lock (_processLock)
				{
					ProcessStartInfo startInfo = new ProcessStartInfo
					{
						FileName = strAppName,
						Arguments = strCmdLine + " " + strOutputCsvFilename,
						UseShellExecute = false,
						RedirectStandardError = true,
						CreateNoWindow = true,
						WindowStyle = ProcessWindowStyle.Hidden
					};

					using Process process = Process.Start(startInfo);
					if (process != null)
					{
						// Only stderr is redirected. Reading it to the end before WaitForExit
						// keeps the child from blocking on a full pipe; the text itself is not
						// used.
						string stderr = process.StandardError.ReadToEnd();

						process.WaitForExit();

						// The one-second pause happens while the process lock is still held.
						// Success is then judged only by the CSV file existing, not by its content
						// or rtl_power's exit code.
						Thread.Sleep(1000);
						if (File.Exists(strOutputCsvFilename))
						{
							bResult = true;

							TimeSpan ts = DateTime.Now - dt1;
							// Elapsed time is truncated to whole seconds by the int cast.
							Logger.Append(string.Format("Elapsed Time: {0} seconds", (int)ts.TotalSeconds));
						}
						else
						{
							Logger.Append(string.Format("*** FAILED: MyRtlSdr::RunRtlPower: OutputCsvFile:{0} NOT created...", strOutputCsvFilename));
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Append(string.Format("*** ERROR: MyRtlSdr::RunRtlPower: File:{0}, Line{1}: {2}",
															__FILE__(), __LINE__(), e.Message.ToString()));
				return false;
			}

			return bResult;
		}
		//===============================================================================
		public static bool IsConnected { get; set; }
		//===============================================================================
	}
	//--------------------------------------------------------------------------------
	public struct Sweep : IDisposable
	{
		private bool _disposed;
		/// <summary>
		/// Index of a subscan within a sweep; it starts at 0 and nothing in this file changes it.
		/// </summary>
		public int _idxWhichSubscan;

		public Sweep()
		{
			_idxWhichSubscan = 0;
			_disposed = false;
		}

		/// <summary>
		/// Dispose only sets the flag, because the struct owns no resources. As Sweep is a value
		/// type, each copy has its own _disposed flag, so disposing one copy leaves the others
		/// unmarked.
		/// </summary>
		public void Dispose()
		{
			if (!_disposed)
			{
				_disposed = true;
			}
		}
	}
	//================================================================================
}
