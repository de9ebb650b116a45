/*
 * Runs the scanning half of a two-thread loop: while connected, it checks once a second whether
 * IsReady_AcquireNewScanData asks for a scan, clears that flag and runs rtl_power with
 * CmdLine_RtlScanner into a freshly named scan file. ThreadProc_ParseScanData finds the newest
 * scan file, parses it and sets the flag again, so scans and parses alternate. An exception ends
 * the loop, is logged and raises IsError_RtlPower.
 */
using System;
using System.IO;
using System.Threading;
using System.Net.Http;
using System.Security.Cryptography;

namespace Avalonia.Common
{
	public partial class MyRtlSdr
	{
		//===============================================================================
		public static void ThreadProc_RtlPower()
		{
			DateTime dt1 = DateTime.Now;

			try
			{
				while (IsConnected)
				{
					Thread.Sleep(1000);

					TimeSpan ts = DateTime.Now - dt1;

					if (!IsReady_AcquireNewScanData)
					{
						string strMessage = string.Format("SLEEP: ThreadProc_RtlPower: Elapsed Time: {0} seconds", (int)ts.TotalSeconds);
						continue;

					}
					else
					{
						IsReady_AcquireNewScanData = false;

						string strFilename = GenerateScanFilename(true);		// jigger seconds (i.e. seconds +1) so that scan filenames are unique...

						IsScanning = true;

						if (RunRtlPower(CmdLine_RtlScanner, strFilename) && File.Exists(strFilename))
						{
							string strMessage = string.Format("SUCCESS: MyRtlSdr::ThreadProc_RtlPower: ScanFile:{0} created...", strFilename);
						}
						else					
						{
							string strMessage = string.Format("*** FAILED: MyRtlSdr::ThreadProc_RtlPower: ScanFile:{0} NOT created...", strFilename);
						}
					}
				}
			}
			catch (Exception e)
			{
				string strMessage = string.Format("*** ERROR: MyRtlSdr::ThreadProc_RtlPower: File:{0}, Line{1}: {2}",
															__FILE__(), __LINE__(), e.Message.ToString());
				Logger.Append(strMessage);
				IsError_RtlPower = true;
				return;
			}

			return;
		}
	}
}
