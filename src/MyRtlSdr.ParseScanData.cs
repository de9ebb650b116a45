//===============================================================================
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Http;

//===============================================================================
namespace Avalonia.Common
{
	public partial class MyRtlSdr
	{
		//==============================================================================
		public static void ThreadProc_ParseScanData()
		{
			// Start time of the thread; elapsed seconds only go into the status messages.
			DateTime dt1 = DateTime.Now;

			try
			{
				// Clearing IsConnected from another thread ends the loop after the current
				// one-second sleep.
				while (IsConnected)
				{
					// Check to see if a new "SCAN" file has been found...
					string strScanFile = GetMostRecentScanFile();
					TimeSpan ts = DateTime.Now - dt1;
					// A file is parsed only when the last parsed data has been taken
					// (IsReady_NewParsedData false) and a scan file exists; an empty name means
					// none was found.
					if (!IsReady_NewParsedData && strScanFile.Length > 0)
					{
						MostRecentlyParsedDataFile = strScanFile;

						// Parse RtlScanner.exe data
						bool bResult = ParseRtlPowerOutputAsync(strScanFile);
						//---
						int nFreqs = TraceFrequenciesMHz.Count;
						int nAmps = TraceAmplitudesDBM.Count;
						// Fewer than 101 points in either list counts as a failed parse; the
						// thread sleeps and retries the newest file on the next pass without
						// asking for a new scan.
						if (bResult && nFreqs > 100 && nAmps > 100)
						{
							string strMessage = string.Format("PARSE:SUCCESS: ThreadProc_ParseScanData: Elapsed Time: {0} seconds, ScanFile: {1}", (int)ts.TotalSeconds, strScanFile);
						}
						else
						{
							string strMessage = string.Format("PARSE:FAILED: ThreadProc_ParseScanData: Elapsed Time: {0} seconds, ScanFile: {1}", (int)ts.TotalSeconds, strScanFile);
							
							Thread.Sleep(1000);
							continue;
						}

						// Post data ready flag...
						IsReady_NewParsedData = true;
						// Together with the flag above this hands control back: consumers see new
						// data and ThreadProc_RtlPower starts the next scan.
						IsReady_AcquireNewScanData = true;
					}
					else
					{
						string strMessage = string.Format("SLEEP: ThreadProc_ParseScanData: Elapsed Time: {0} seconds", (int)ts.TotalSeconds);
						Logger.Append(strMessage);
					}

					Thread.Sleep(1000);
				}
			}
			catch (Exception e)
			{
				// Any exception ends the thread after logging it and raising
				// IsError_ParseScanData.
				string strMessage = string.Format("*** ERROR: MyRtlSdr::ThreadProc_ParseScanData: File:{0}, Line{1}: {2}",
															__FILE__(), __LINE__(), e.Message.ToString());
				Logger.Append(strMessage);
				IsError_ParseScanData = true;
				return;
			}

			return;
		}

		//---------------------------------------------------------------------------
		public static string GetMostRecentScanFile()
		{
			string strScanFileName = "";
			string strCurrentPath = AppDomain.CurrentDomain.BaseDirectory;

			bool bIsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
			// Both macOS and Linux take the second branch, which searches the current directory
			// rather than the program folder.
			bool bIsMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
			try
			{
				string strPattern = string.Format("scan-{0}-{1}-*.csv", CurrentStartFreqMHz, CurrentStopFreqMHz);
				if (bIsWindows)
				{
					// On Windows the last entry of the listing is taken and returned as a full
					// path.
					string[] files = Directory.GetFiles(strCurrentPath, strPattern);
					if (files.Length >= 1)
						strScanFileName = files[files.Length - 1];
				}
				if (bIsMac)
				{
					DirectoryInfo dirInfo = new DirectoryInfo($"./");
					var fileInfoList = dirInfo.GetFileSystemInfos();
					string strStartsWith = string.Format("scan-{0}-{1}-", CurrentStartFreqMHz, CurrentStopFreqMHz);

					// Loop over files and grab the ones that start with "scan-"
					List<FileSystemInfo> list = fileInfoList.Where(f => f.Name.StartsWith(strStartsWith))
																		.OrderBy(f => f.CreationTime)
																		.ToList();
					if (list.Count >= 1)
						strScanFileName = list[list.Count - 1].Name;

				}
			}
			catch (Exception e)
			{
				string strMessage = string.Format("*** ERROR: MyRtlSdr::GetMostRecentScanFile: File:{0}, Line{1}: {2}",
															__FILE__(), __LINE__(), e.Message.ToString());
			}

			// An empty string means no matching file or an exception while searching.
			return strScanFileName;
		}
	}
	//===============================================================================
}
