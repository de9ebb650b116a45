/*
 * Reads and writes per-licence objects in S3: usage data, a data-count value, empty count markers
 * and a shared settings file. Each method builds a fresh client for the chosen account. Most
 * object names are formed from Licensor.AssociatedLicenseKey and AssociatedSerialNumber, so those
 * must be set before any call. UploadFile and GetObject_TraceData use the same key, so an upload
 * replaces what the reader returns. Failures come back as false, -1 or an empty string rather than
 * as exceptions from S3.
 */
using System.Threading.Tasks;
using Amazon.S3;
using System;
using System.IO;
using System.Net;
using Amazon.S3.Transfer;
using Avalonia.Common;

namespace Avalonia.Common
{
    public class RemoteS3
    {
        public static string bucketName = "";
        public static string keyName = "";

        // upload a local path file to Amazon S3
        public static async Task<bool> UploadFile(Licensor.WhichAWSAccount eWhichAccount, string strLicenseFolder, string strPathLocalFile)
        {
            try
            {

                // The key is the folder, a slash and "{licence key}.{serial}.DATA.csv", which is
                // the same name that GetObject_TraceData reads.
                string strFilename_DATA = string.Format("{0}.{1}.DATA.csv", Licensor.AssociatedLicenseKey, Licensor.AssociatedSerialNumber);

                var myAwsClient = new Licensor.MyAwsClient(eWhichAccount);

                Amazon.S3.Model.PutObjectRequest putObjectRequest = new Amazon.S3.Model.PutObjectRequest()
                {
                    BucketName = myAwsClient.awsS3BucketName,
                    Key = strLicenseFolder + "/" + strFilename_DATA,
                    FilePath = strPathLocalFile,
                    ContentType = "text/plain" // send it as text
                };

                // Only HTTP 200 counts as success; any other status returns false without an
                // exception.
                var response = await myAwsClient.awsS3Client.PutObjectAsync(putObjectRequest);
                if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                    return true;

                // else it failed to get what we are looking for, however have not thrown an exception
                return false;
            }
            catch (AmazonS3Exception ex)
            {
                // invalid key name
                string.Format("ERROR: File:{0}, Line{1}, Message: {2}", S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                string.Format("ERROR: File:{0}, Line{1}, Message: {2}", S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                return false;
            }
        }

        public static async Task<bool> DownloadSettings(Licensor.WhichAWSAccount eWhichAccount, string strLocalFolder, string strFilename_SETTINGS)
        {
            string responseBody = "";
            try
            {
                // if local file exists - delete it
                if (System.IO.File.Exists(strFilename_SETTINGS))
                    System.IO.File.Delete(strFilename_SETTINGS);

                string strFilename_SETTINGS_REMOTE = "__REMOTE.SETTINGS.txt";
                var myAwsClient = new Licensor.MyAwsClient(eWhichAccount);
                Amazon.S3.Model.GetObjectRequest request = new Amazon.S3.Model.GetObjectRequest()
                {
                    BucketName = myAwsClient.awsS3BucketName,
                    Key = "remote-keys-v3/" + strFilename_SETTINGS_REMOTE,
                };

                using (Amazon.S3.Model.GetObjectResponse response = await myAwsClient.awsS3Client.GetObjectAsync(request))
                using (System.IO.StreamReader reader = new System.IO.StreamReader(response.ResponseStream))
                {
                    if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                    {
                        responseBody = reader.ReadToEnd();

                        // Write the content to Filename_SETTINGS
                        System.IO.File.WriteAllText(strFilename_SETTINGS, responseBody);
                    }
                } // using

                if (System.IO.File.Exists(strFilename_SETTINGS))
                {
                    return true;
                }
            }
            catch (AmazonS3Exception ex)
            {
                // could not find the file - so it likely does not exist yet
                string.Format("ERROR: File:{0}, Line{1}, Message: {2}", S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                return false;
            }
            
            return false;
        }

        /// <summary>
        /// Returns the integer after '=' on lines that contain "DataCount", with the last matching
        /// line winning. It returns 0 when no line matches and -1 when S3 throws, including for a
        /// missing object. Example: "DataCount=12" splits into "DataCount" and "12", giving 12,
        /// while "DataCount=1=2" splits into three parts and is skipped. This object ends in
        /// ".DATA.COUNT.txt"; the markers made by CreateDataCountObject end in the count itself.
        /// </summary>
        public static async Task<int> GetDataCountObject(Licensor.WhichAWSAccount eWhichAccount, string strLicenseFolder)
        {
            int iDataCount = 0;
            try
            {
                var myAwsClient = new Licensor.MyAwsClient(eWhichAccount);
                
                string strFilename_DataCount = string.Format("{0}.{1}.DATA.COUNT.txt", Licensor.AssociatedLicenseKey, Licensor.AssociatedSerialNumber);

                Amazon.S3.Model.GetObjectRequest request = new Amazon.S3.Model.GetObjectRequest()
                {
                    BucketName = myAwsClient.awsS3BucketName,
                    Key = strLicenseFolder + "/" + strFilename_DataCount
                };

                using (Amazon.S3.Model.GetObjectResponse response = await myAwsClient.awsS3Client.GetObjectAsync(request))
                {
                    if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // The reader is opened only on HTTP 200, so any other status returns 0.
                        using (System.IO.StreamReader reader = new System.IO.StreamReader(response.ResponseStream))
                        {
                            int iCounter_LineId = 0;
                            string strData;

                            // loop through each line (command and its parameters)
                            while ((strData = await reader.ReadLineAsync()) != null)
                            {
                                if (strData.Contains("DataCount"))
                                {
                                    string[] oSubStrings = strData.Split('=');
                                    if (oSubStrings.Length == 2)
                                    {
                                        string strSubval = oSubStrings[1];
                                        iDataCount = int.Parse(strSubval);
                                    }
                                }
                                iCounter_LineId++;
                            } // WHILE -- Loops through all lines
                        } // using (System.IO.StreamReader reader
                    } // if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                } // using (Amazon.S3.Model.GetObjectResponse response
            } // try
            catch (AmazonS3Exception ex)
            {
                string.Format("ERROR: File:{0}, Line{1}, Message: {2}", S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                return -1;
            }
            return iDataCount;
        }

        /// <summary>
        /// strFilename_DATA is a local output path, not the remote key, because the key is always
        /// built from the licence key and serial. When the path is non-empty, the downloaded text
        /// is also written there.
        /// </summary>
        public static async Task<string> GetObject_TraceData(Licensor.WhichAWSAccount eWhichAccount, string strLicenseFolder, string strFilename_DATA = "")
        {
            // strFilename_DATA e.g. "ABCDE-SN01.v3.data.csv"
            string contents = "";
            try
            {
                string strRemoteFilename_Data = string.Format("{0}.{1}.DATA.csv", Licensor.AssociatedLicenseKey, Licensor.AssociatedSerialNumber);
                var myAwsClient = new Licensor.MyAwsClient(eWhichAccount);
                Amazon.S3.Model.GetObjectRequest request = new Amazon.S3.Model.GetObjectRequest()
                {
                    BucketName = myAwsClient.awsS3BucketName,
                    Key = strLicenseFolder + "/" + strRemoteFilename_Data
                };

                using (Amazon.S3.Model.GetObjectResponse response = await myAwsClient.awsS3Client.GetObjectAsync(request))
                {
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(response.ResponseStream))
                    {
                        // A non-200 status, or an S3 exception, leaves contents as the empty
                        // string that is returned.
                        if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                        {
                            contents = reader.ReadToEnd();

                            if (strFilename_DATA.Length > 0)
                            {
                                // if local file exists - delete it
                                if (System.IO.File.Exists(strFilename_DATA))
                                    System.IO.File.Delete(strFilename_DATA);

                                // Write the content to an output file
                                System.IO.File.WriteAllText(strFilename_DATA, contents);
                            }
                        }
                    } // using
                } // using
            }
            catch (AmazonS3Exception ex)
            {
                // could not find the file - so it likely does not exist yet
                string.Format("ERROR: File:{0}, Line{1}, Message: {2}", S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                return contents;
            }
            return contents;
        }


        /// <summary>
        /// Removes the marker named "{licence key}.{serial}.DATA.COUNT.{iDataCount}". The folder is
        /// joined to the bucket name rather than to the key, and a doubled slash is collapsed.
        /// Example: bucket "b" and folder "/reg" form "b//reg", which becomes "b/reg".
        /// </summary>
        public static async Task<bool> DeleteDataCountObject(Licensor.WhichAWSAccount eWhichAccount, string strRegistrationFolder, int iDataCount)
        {
            try
            {
                var myAwsClient = new Licensor.MyAwsClient(eWhichAccount);

                string strFilename_DataCount = string.Format("{0}.{1}.DATA.COUNT.{2}", Licensor.AssociatedLicenseKey, Licensor.AssociatedSerialNumber, iDataCount);
                string strResult = string.Format("{0}/{1}", myAwsClient.awsS3BucketName, strRegistrationFolder);
                strResult = strResult.Replace("//", "/"); // remove duplicate forward slash if exists

                Amazon.S3.Model.DeleteObjectRequest deleteObjReq = new Amazon.S3.Model.DeleteObjectRequest
                {
                    BucketName = strResult,
                    Key = strFilename_DataCount,
                };

                await myAwsClient.awsS3Client.DeleteObjectAsync(deleteObjReq);

                // Incremented only when the delete call returns without throwing; the response
                // itself is not checked.
                AmazonStats.Count_Delete++;
                return true;
            }
            catch (AmazonS3Exception ex)
            {
                // invalid key name
                string.Format("ERROR: File:{0}, Line{1}, Message: {2}", S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates the marker that DeleteDataCountObject removes, using the same name and bucket
        /// path. The marker's value is carried entirely by its name.
        /// </summary>
        public static async Task<bool> CreateDataCountObject(Licensor.WhichAWSAccount eWhichAccount, string strRegistrationFolder, int iDataCount)
        {
            try
            {
                var myAwsClient = new Licensor.MyAwsClient(eWhichAccount);

                string strFilename_DataCount = string.Format("{0}.{1}.DATA.COUNT.{2}", Licensor.AssociatedLicenseKey, Licensor.AssociatedSerialNumber, iDataCount);
                string strResult = string.Format("{0}/{1}", myAwsClient.awsS3BucketName, strRegistrationFolder);
                strResult = strResult.Replace("//", "/"); // remove duplicate forward slash if exists

                Amazon.S3.Model.PutObjectRequest putObjectRequest = null;

                putObjectRequest = new Amazon.S3.Model.PutObjectRequest
                {
                    BucketName = strResult,
                    Key = strFilename_DataCount,

                    StorageClass = Amazon.S3.S3StorageClass.ReducedRedundancy, // cheaper storage
                    ContentType = "text/csv",
                    InputStream = new MemoryStream()
                };

                await myAwsClient.awsS3Client.PutObjectAsync(putObjectRequest);

                // Incremented only when the put returns without throwing. Unlike the delete, every
                // exception type is caught here and turned into false.
                AmazonStats.Count_Puts++;
                return true;
            }
            catch (Exception ex)
            {
                // invalid key name
                string.Format("ERROR: File:{0}, Line{1}, Message: {2}", S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                return false;
            }
        }
    }


}
