/*
 * Hands out base codes from a shared list kept as one object in S3, using a download, split,
 * rewrite and upload cycle. DownloadBaseCodesFile fetches the object named by WhichBaseCodesFile
 * into a local work folder. GetNextBaseCode or GetNextBaseCode_BatchVersion then reads that local
 * copy, takes the first usable lines and writes the remainder back to the same path.
 * UploadBaseCodesFile sends that file back under the same key, and the local copy is then deleted.
 * Results are left in static fields rather than returned, and every failure is reported only as
 * false.
 */
using System.Collections;
using System.Threading.Tasks;
using Amazon.S3;
using System;
using System.IO;
using Amazon.S3.Transfer;
using Avalonia.Common;

namespace Avalonia.Common
{
    public class S3Utils
    {
        /// <summary>
        /// Set by both transfer helpers to the work folder plus WhichBaseCodesFile. The get methods
        /// open and rewrite the file at this path, so a download must set it first. The download
        /// clears it before anything else, so it stays empty if the work folder can't be made.
        /// </summary>
        public static string LocalFullPathnameBasecodes { get; set; } = "";
        private static string s_strWhichBaseCodesFile = "base-codes-short.txt";

        /// <summary>
        /// The same name is used as the object key in the bucket and as the local file name, so
        /// changing it switches both the list that is read and the object that is overwritten.
        /// </summary>
        public static string WhichBaseCodesFile
        {
            get
            {
                return s_strWhichBaseCodesFile;
            }
            set
            {
                s_strWhichBaseCodesFile = value;
            }
        }

        /// <summary>
        /// Cleared at the start of every batch call, so it holds only the codes taken by the latest
        /// call.
        /// </summary>
        public static ArrayList ListNextBaseCodes = new ArrayList();
        /// <summary>
        /// Lines of five characters or fewer are never counted.
        /// </summary>
        public static int Count_RemainingBaseCodes = 0;
        public static bool IsPermittedToGenerate = true;
        public static string NextBaseCode = "";
        /// <summary>
        /// When no argument is given, C# fills in the line number of the call, so a bare call
        /// returns the line where it is written; the error texts below use it.
        /// </summary>
        public static int __LINE__([System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
        {
            return lineNumber;
        }

        /// <summary>
        /// Returns the source file path of the caller in the same way.
        /// </summary>
        public static string __FILE__([System.Runtime.CompilerServices.CallerFilePath] string fileName = "")
        {
            return fileName;
        }
        
        /// <summary>
        /// Returns false when the folder is missing after creation, the transfer helper reports
        /// failure or S3 throws; other exceptions, such as a failing File.Delete, reach the caller.
        /// </summary>
        static async Task<bool> DownloadBaseCodesFile(Licensor.WhichAWSAccount eWhichAccount)
        {
            LocalFullPathnameBasecodes = "";
            // Built with backslash separators under CommonApplicationData.
            string strLocalWorkFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\LicenseTracker";
            if (Directory.Exists(strLocalWorkFolder) == false)
                Directory.CreateDirectory(strLocalWorkFolder);
            // Checked again after creating it, so a folder that still does not exist ends the
            // download with false.
            if (Directory.Exists(strLocalWorkFolder) == false)
            {
                string.Format("ERROR: Could not create local work folder: {0}, File:{1}, Line{2}", strLocalWorkFolder, S3Utils.__FILE__(), S3Utils.__LINE__());
                return false;
            }

            LocalFullPathnameBasecodes = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\LicenseTracker\\" + S3Utils.WhichBaseCodesFile;
            string strLocalDownloadFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\LicenseTracker";

            try
            {
                // if local file exists - delete it
                if (File.Exists(LocalFullPathnameBasecodes))
                    File.Delete(LocalFullPathnameBasecodes);

                var myAwsClient = new Licensor.MyAwsClient(eWhichAccount);
                bool bResult = false;
                bResult = await TransferMethods.DownloadSingleFileAsync(myAwsClient.awsS3Transfer, myAwsClient.awsS3BucketName, S3Utils.WhichBaseCodesFile, strLocalDownloadFolder);
                if (!bResult)
                {
                    string.Format("ERROR: Failed to download base codes file: File:{0}, Line{1}", S3Utils.__FILE__(), S3Utils.__LINE__());
                    return false;
                }
                else // download was successful
                {
                    return true;
                }
            }
            catch (AmazonS3Exception ex)
            {
                // invalid key name
                string.Format("ERROR: File:{0}, Line{1}, Message: {2}", S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Recomputes the local path rather than trusting the field, then uploads the file at that
        /// path under the key WhichBaseCodesFile. Returns false if the local file is missing, the
        /// helper fails or S3 throws.
        /// </summary>
        static async Task<bool> UploadBaseCodesFile(Licensor.WhichAWSAccount eWhichAccount)
        {
            LocalFullPathnameBasecodes = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\LicenseTracker\\" + S3Utils.WhichBaseCodesFile;
            string strLocalUploadFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\LicenseTracker";

            // if local file does not exist
            if (File.Exists(LocalFullPathnameBasecodes) == false)
            {
                string.Format("ERROR: The local file does not exist: {0}, File:{1}, Line{2}", LocalFullPathnameBasecodes, S3Utils.__FILE__(), S3Utils.__LINE__());
                return false;
            }

            try
            {
                bool bResult = false;
                var myAwsClient = new Licensor.MyAwsClient(eWhichAccount);
                bResult = await TransferMethods.UploadSingleFileAsync(myAwsClient.awsS3Transfer, myAwsClient.awsS3BucketName, S3Utils.WhichBaseCodesFile, strLocalUploadFolder);
                if (!bResult)
                {
                    string.Format("ERROR: Failed to upload base codes file: File:{0}, Line{1}", S3Utils.__FILE__(), S3Utils.__LINE__());
                    return false;
                }
                else // upload was successful
                {
                    return true;
                }
            }
            catch (AmazonS3Exception ex)
            {
                // invalid key name
                string.Format("ERROR: File:{0}, Line{1}, Message: {2}", S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                return false;
            }
        }



        /// <summary>
        /// Takes the first iCount_LicenseKeys usable lines into ListNextBaseCodes and writes every
        /// later usable line back to storage. Example: a file with 10 lines longer than five
        /// characters and iCount_LicenseKeys 3 gives three codes in ListNextBaseCodes, seven lines
        /// in the uploaded file, and Count_RemainingBaseCodes 10 − 3 = 7.
        /// </summary>
        public static async Task<bool> GetNextBaseCode_BatchVersion(Licensor.WhichAWSAccount eWhichAccount, int iCount_LicenseKeys)
        {
            ArrayList aoBaseCodes = new ArrayList();
            aoBaseCodes.Clear();

            // Reset before any work so that a failed call leaves no codes or count from an earlier
            // call.
            ListNextBaseCodes.Clear();
            Count_RemainingBaseCodes = 0;
            try
            {
                bool bResult = false;
                bResult = await DownloadBaseCodesFile(eWhichAccount);
                if (bResult == false)
                {
                    string.Format("ERROR: Could not download \" + WhichBaseCodesFile + \" from Amazon S3: File:{0}, Line{1}", S3Utils.__FILE__(), S3Utils.__LINE__());
                    return false;
                }

                // Get the next valid Base
                int iCounter = 0;
                string strNextLine;

                // Open the base codes file
                System.IO.StreamReader file = new System.IO.StreamReader(S3Utils.LocalFullPathnameBasecodes);

                // Loop through each line
                aoBaseCodes.Clear();
                while ((strNextLine = file.ReadLine()) != null)
                {
                    // Lines of five characters or fewer match neither branch, so they are dropped
                    // from both the taken codes and the rewritten file.
                    if ((iCounter < iCount_LicenseKeys) && (strNextLine.Length > 5))
                    {
                        ListNextBaseCodes.Add(strNextLine);
                        iCounter++;
                    }
                    else if ((strNextLine.Length > 5))
                    {
                        aoBaseCodes.Add(strNextLine);
                        iCounter++;
                    }
                }                 
                // while // loop through each line
                file.Close();

                // Fewer usable lines than requested: nothing is taken and the shared list stays as it is.
                if (ListNextBaseCodes.Count < iCount_LicenseKeys)
                {
                    ListNextBaseCodes.Clear();
                    return false;
                }

                // iCounter counts taken and kept lines together, so subtracting the request leaves
                // the number of kept lines.
                Count_RemainingBaseCodes = iCounter - iCount_LicenseKeys;

                //Delete old file - replace with new file
                File.Delete(S3Utils.LocalFullPathnameBasecodes);

                // Write new file
                using (System.IO.StreamWriter arrayWriter = new System.IO.StreamWriter(S3Utils.LocalFullPathnameBasecodes))
                {
                    foreach (string strLine in aoBaseCodes)
                    {
                        arrayWriter.WriteLine(strLine);
                    }
                    arrayWriter.Close();
                }
                 
                // The taken codes leave the shared list only when this upload succeeds. On failure
                // the method returns false while ListNextBaseCodes still holds the codes and the
                // local file stays on disk.
                bResult = await UploadBaseCodesFile(eWhichAccount);
                if (bResult == false)
                {
                    string.Format("ERROR: Could not upload \" + WhichBaseCodesFile + \" to Amazon S3: File:{0}, Line{1}", S3Utils.__FILE__(), S3Utils.__LINE__());
                    return false;
                }

                //Delete the file
                File.Delete(S3Utils.LocalFullPathnameBasecodes);
            }
            catch (Exception ex)
            {
                string.Format("ERROR: File:{0}, Line{1}, Message: {2}", S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                return false;
            }

             
            return true;
        }




        /// <summary>
        /// Single-code form of the same cycle: the first usable line goes into NextBaseCode and the
        /// remaining usable lines are written back.
        /// </summary>
        public static async Task<bool> GetNextBaseCode(Licensor.WhichAWSAccount eWhichAccount)
        {

            ArrayList aoBaseCodes = new ArrayList();
            aoBaseCodes.Clear();
            try
            {
                bool bResult = false;
                bResult = await DownloadBaseCodesFile(eWhichAccount);
                if (bResult == false)
                {
                    string.Format("ERROR: Could not download \" + WhichBaseCodesFile + \" from Amazon S3: File:{0}, Line{1}", S3Utils.__FILE__(), S3Utils.__LINE__());
                    return false;
                }

                // Get the next valid Base
                int iCounter = 0;
                string strNextLine;
                
                // Open the base codes file
                System.IO.StreamReader file = new System.IO.StreamReader(S3Utils.LocalFullPathnameBasecodes);

                // Loop through each line
                aoBaseCodes.Clear();
                // Cleared first, so a list with no line longer than five characters leaves it
                // empty.
                S3Utils.NextBaseCode = "";
                while ((strNextLine = file.ReadLine()) != null)
                {
                    // iCounter is zero only until the first usable line is seen, so exactly one
                    // code is taken.
                    if ((iCounter == 0) && (strNextLine.Length > 5))
                    {
                        S3Utils.NextBaseCode = strNextLine; // store the results in memory variable
                        iCounter++;
                    }
                    else if ((strNextLine.Length > 5))
                    {
                        aoBaseCodes.Add(strNextLine);
                        iCounter++;
                    }
                } // while // loop through each line
                file.Close();
                // No usable line: no code is taken and the shared list stays as it is.
                if (iCounter == 0)
                    return false;
                // Example: four usable lines put the first into NextBaseCode and leave iCounter at
                // 4, which gives 3 remaining.
                Count_RemainingBaseCodes = iCounter - 1; // excludes the countable value


                //Delete old file - replace with new file
                File.Delete(S3Utils.LocalFullPathnameBasecodes);
                
                // The rewritten file must be in place before the upload, which sends whatever file
                // sits at this path.
                using (System.IO.StreamWriter arrayWriter = new System.IO.StreamWriter(S3Utils.LocalFullPathnameBasecodes))
                {
                    foreach (string strLine in aoBaseCodes)
                    {
                        arrayWriter.WriteLine(strLine);
                    }
                    arrayWriter.Close();
                }
                
                
                // If this fails, NextBaseCode is already set but the list in storage still
                // contains that code, and the method returns false.
                bResult = await UploadBaseCodesFile(eWhichAccount);
                if (bResult == false)
                {
                    string.Format("ERROR: Could not upload \" + WhichBaseCodesFile + \" to Amazon S: File:{0}, Line{1}", S3Utils.__FILE__(), S3Utils.__LINE__());
                    return false;
                }

                //Delete the file
                File.Delete(S3Utils.LocalFullPathnameBasecodes);
            }
            catch (Exception ex)
            {
                string.Format("ERROR: File:{0}, Line{1}, Message: {2}", S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                return false;
            }
            return true;
        }
    }


}
