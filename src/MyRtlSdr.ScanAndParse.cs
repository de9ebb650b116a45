/*
 * Scans and parses on one thread: while connected, each second it checks
 * IsReady_AcquireNewScanData, runs rtl_power into a new scan file, parses it into the shared trace
 * lists, deletes the file and sets IsReady_NewParsedData. It does not clear the acquire flag, so
 * scans repeat every second while the flag stays set. A failed scan, or a parse with too few
 * points, raises the matching error flag and ends the thread.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Net.Http;

namespace Avalonia.Common
{
	public partial class MyRtlSdr
	{
		//===============================================================================
		public static void ThreadProc_ScanAndParse()
		{
			DateTime dt1 = DateTime.Now;
			string strScanFile = "";

			try
			{
				while (IsConnected)
				{
					Thread.Sleep(1000);

					TimeSpan ts = DateTime.Now - dt1;

					if (!IsReady_AcquireNewScanData)
					{
						string strMessage = string.Format("SLEEP: ThreadProc_ScanAndParse: Elapsed Time: {0} seconds", (int)ts.TotalSeconds);
						continue;
					}

					strScanFile = GenerateScanFilename();
					if (RunRtlPower(CmdLine_RtlScanner, strScanFile) && File.Exists(strScanFile))
					{
						string strMessage = string.Format("SUCCESS: MyRtlSdr::ThreadProc_ScanAndParse: ScanFile:{0} created...", strScanFile);
					}
					else
					{
						string strMessage = string.Format("*** FAILED: MyRtlSdr::ThreadProc_ScanAndParse: ScanFile:{0} NOT created...", strScanFile);

						// Raising the flag and returning ends the thread on the first failed scan.
						IsError_RtlPower = true;
						return;
					}

					//---
					bool bResult = ParseRtlPowerOutputAsync(strScanFile);
					//---
					int nFreqs = TraceFrequenciesMHz.Count;
					int nAmps = TraceAmplitudesDBM.Count;
					if (bResult && nFreqs > 100 && nAmps > 100)
					{
						string strMessage = string.Format("PARSE:SUCCESS: ThreadProc_ParseScanData: Elapsed Time: {0} seconds, ScanFile: {1}", (int)ts.TotalSeconds, strScanFile);
					}
					else
					{
						string strMessage = string.Format("PARSE:FAILED: ThreadProc_ParseScanData: Elapsed Time: {0} seconds, ScanFile: {1}", (int)ts.TotalSeconds, strScanFile);

						// The scan file is left on disk here, since the return skips the deletion
						// below.
						IsError_ParseScanData = true;
						return;
					}

					// Delete Scan File when done...
					if (File.Exists(strScanFile))
					{
						File.Delete(strScanFile);
					}

					IsReady_NewParsedData = true;
				}
			}
			catch (Exception e)
			{
				// An exception is logged and ends the thread without setting either error flag.
				string strMessage = string.Format("*** ERROR: MyRtlSdr::ThreadProc_ScanAndParse: File:{0}, Line{1}: {2}",
															__FILE__(), __LINE__(), e.Message.ToString());
				Logger.Append(strMessage);
				return;
			}

			return;
		}
		//============================================================================================
		public static bool ParseRtlPowerOutputAsync(string strScanFilename)
		{
			try
			{
				// A missing file returns false and leaves the trace lists as they were.
				if (File.Exists(strScanFilename))
				{
					_FrequenciesHz.Clear();
					_AmplitudesDB.Clear();
					// The trace lists are cleared under _traceLock, the working lists are not;
					// between this block and the fill below the trace lists stay empty to readers.
					lock (_traceLock)
					{
						TraceFrequenciesMHz.Clear();
						TraceAmplitudesDBM.Clear();
					}

					string line;

					using (StreamReader file = new StreamReader(strScanFilename))
					{
						int iSubscan = 0;
						while ((line = file.ReadLine()) != null)
						{
							// Parse each line...
							string[] tokens = line.Split(',');
							int ntokens = tokens.Length;

							// A line with fewer than six fields throws here, and the catch below
							// turns that into false with the trace lists empty.
							string strDate = tokens[0];
							string strTime = tokens[1];
							string strMinHz = tokens[2];
							string strMaxHz = tokens[3];
							string strStepHz = tokens[4];
							string strNSamples = tokens[5];

							double MinHz = 0.0;
							double MaxHz = 0.0;
							double StepHz = 0.0;
							double NSamples = 0.0;

							// Invariant culture reads the point as the decimal separator under any
							// host locale; the spaces after each comma are allowed by the default
							// number style.
							bool bMinHz = Double.TryParse(strMinHz, CultureInfo.InvariantCulture, out MinHz);
							bool bMaxHz = Double.TryParse(strMaxHz, CultureInfo.InvariantCulture, out MaxHz);
							bool bStepHz = Double.TryParse(strStepHz, CultureInfo.InvariantCulture, out StepHz);
							bool bNSamples = Double.TryParse(strNSamples, CultureInfo.InvariantCulture, out NSamples);

							// Save Amplitudes (dB)
							//
							// INFORMATION INTEGRITY POLICY: 
							//
							// We assert that every line has what we expect *and* every possible field that can be missing, is there.
							// This is a pretty strict way of doing things. It's a deliberate choice. 
							// There is a tradeoff between performance and information integrity. 
							// In our project, we are making a deliberate choice to have especially valid data (the done thing) at the expense of reduced performance.
							//
							int idx = 0;
							// Fields from the seventh on are amplitudes; the header checks run
							// inside this loop, so a line with no amplitudes adds nothing and is
							// not checked.
							for (int i = 6; i < ntokens; i++)
							{
								// A bin's frequency is MinHz plus its index times StepHz, e.g.
								// MinHz 1000000 and StepHz 2 give 1000000, 1000002, 1000004; MaxHz
								// and NSamples are only validated.
								double Hz = MinHz + (idx * StepHz);
								double Amp = -999.0;
								bool bAmp = Double.TryParse(tokens[i], CultureInfo.InvariantCulture, out Amp);

								if (!bMinHz)
									throw new System.Exception("ParseRtlPowerOutputAsync: invalid MinHz");
								if (!bMaxHz)
									throw new System.Exception("ParseRtlPowerOutputAsync: invalid MaxHz");
								if (!bStepHz)
									throw new System.Exception("ParseRtlPowerOutputAsync: invalid StepHz");
								if (!bNSamples)
									throw new System.Exception("ParseRtlPowerOutputAsync: invalid NSamples");
								if (!bAmp)
									throw new System.Exception("ParseRtlPowerOutputAsync: invalid AmpDB");

								_FrequenciesHz.Add(Hz);
								_AmplitudesDB.Add(Amp);

								idx++;
							}

							iSubscan++;
						}
					}

					// Normalize (unit agnostic)
					//
					int ncount = _FrequenciesHz.Count;

					// Any amplitude below 999 replaces the start value, so minAmp ends as the
					// lowest amplitude, e.g. -12.5 for -10.5, -12.5, -11.0, -12.0.
					double minAmp = 999.0;
					foreach (double d in _AmplitudesDB)
					{
						if (d < minAmp)
							minAmp = d;
					}

					lock (_traceLock)
					{
						foreach (double d in _AmplitudesDB)
						{
							double diff = d - minAmp;
							// Each amplitude becomes MIN_DB plus its height above the minimum,
							// e.g. -10.5 becomes MIN_DB + 2; a NaN compares false and lands at
							// MIN_DB.
							if (diff >= 0.0)
								TraceAmplitudesDBM.Add(MIN_DB + diff);
							else
								TraceAmplitudesDBM.Add(MIN_DB);
						}

						// Set .net trace frequency ranges...
						foreach (double d in _FrequenciesHz)
						{
							// Hz become MHz, e.g. 1000002 Hz gives 1.000002.
							TraceFrequenciesMHz.Add(d / 1000000.0);
						}
					}
				}
				else
				{
					return false;
				}
			}
			catch (Exception e)
			{
				string strMessage = string.Format("*** ERROR: MyRtlSdr::ParseRtlPowerOutputAsync: File:{0}, Line{1}: {2}",
																											__FILE__(), __LINE__(), e.Message.ToString());
				return false;
			}

			return true;
		}
	}
}
