/*
 * Moves one object between an S3 bucket and a local file through the AWS SDK's TransferUtility.
 * Both methods build the local path from the folder, a backslash and the key, e.g. folder C:\data
 * and key a.csv give C:\data\a.csv, and turn any exception into false. A download counts as done
 * only if the file exists afterwards; an upload counts as done once UploadAsync completes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Amazon.S3.Transfer;

namespace Avalonia.Common
{
    // Single-file transfers between a bucket and a local folder. The local file is the folder,
    // a backslash and the key, which is the path that S3Utils opens.
    public class TransferMethods
    {
        // ================================================================
        // DownloadSingleFileAsync
        // ================================================================
        public static async Task<bool> DownloadSingleFileAsync(TransferUtility transferUtility, string strBucketName, string strKeyName, string strLocalFolder)
        {
            try
            {
                string strLocalFile = strLocalFolder + "\\" + strKeyName;
                await transferUtility.DownloadAsync(strLocalFile, strBucketName, strKeyName);
                // The existence check makes a download that completes without leaving the file
                // report false.
                return File.Exists(strLocalFile);
            }
            catch (Exception ex)
            {
                string.Format("ERROR: File:{0}, Line{1}, Message: {2}", S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                return false;
            }
        }

        // ================================================================
        // UploadSingleFileAsync
        // ================================================================
        public static async Task<bool> UploadSingleFileAsync(TransferUtility transferUtility, string strBucketName, string strKeyName, string strLocalFolder)
        {
            try
            {
                await transferUtility.UploadAsync(strLocalFolder + "\\" + strKeyName, strBucketName, strKeyName);
                return true;
            }
            catch (Exception ex)
            {
                string.Format("ERROR: File:{0}, Line{1}, Message: {2}", S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                return false;
            }
        }
    }
}
