/*
 * Appends timestamped lines to one log file whose path is held in a static property. Setting
 * LogFilename deletes any existing file at that path and records the platform, so it must be set
 * before Append writes anything. Until then the path is empty and both Append overloads return at
 * once. Each call opens, writes and closes the file, and any exception is caught and passed to
 * Trace.
 */
using System;
using System.IO;
using System.Diagnostics;


namespace Avalonia.Common
    {
    public class Logger
        {
        private static DateTime m_StartTime = DateTime.Now;
        private static bool isWindows = false;
        private static bool isMacOS = false;

        private static string _logFilename = "";
        public static string LogFilename
            {
            get { return _logFilename; }
            // Assigning a path deletes the file already there, so setting the same name again in
            // mid-run discards the entries written so far.
            set
                {
                _logFilename = value;
                Delete();
                isWindows = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);
                isMacOS = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX);
                }
            }

        public static void Delete()
            {
            if (File.Exists(LogFilename))
                {
                File.Delete(LogFilename);
                }
            }

        public static void Append(string strMessage)
            {
            try
                {
                // A name shorter than five characters counts as unset and nothing is written; a
                // five-character name such as "a.log" passes.
                if (LogFilename.Length < 5)
                    {
                    return;
                    }
                using (StreamWriter LogWriter = File.AppendText(LogFilename))
                    {
                    LogWriter.WriteLine("[" + DateTime.Now.ToString() + "]\t" + strMessage);
                    // The console echo happens only after LogFilename has been set on macOS,
                    // because isMacOS is assigned only by that setter.
                    if (isMacOS)
                        {
                        System.Console.WriteLine("[" + DateTime.Now.ToString() + "]\t" + strMessage);
                        }
                    }
                }
            catch (Exception ex)
                {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                }
            }


        public static void Append(string strFile, int iLine, string strMessage)
            {
            try
                {
                if (LogFilename.Length < 5)
                    {
                    return;
                    }
                // The embedded newlines spread one entry over three lines of the file. Unlike the
                // other overload, this one writes nothing to the console.
                string strStupidityError = string.Format("File: {0}, \nLine: {1}, \nError: {2}", strFile, iLine, strMessage);
                using (StreamWriter LogWriter = File.AppendText(LogFilename))
                    {
                    LogWriter.WriteLine("[" + DateTime.Now.ToString() + "]\t" + strStupidityError);
                    }
                }
            catch (Exception ex)
                {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                }
            }
        }
    }
