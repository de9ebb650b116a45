/*
 * Licensor manages license records stored as objects in an Amazon S3 bucket and checks
 * connectivity before using them. Every static operation builds a fresh MyAwsClient, whose
 * constructor reads a CSV trace file beside the executing assembly. The constructor turns
 * amplitudes from fixed line ranges of that file into the bytes of the access key ID, the secret
 * access key and the bucket name. The operations ping a host, fetch a check object, list keys
 * under a folder prefix, create, inspect and delete objects, and look for active or deactivated
 * license keys. The amplitude arrays and the associated key and serial fields are static, so every
 * client construction and every GetObject call overwrites them for the whole process; AmazonStats
 * counters are bumped after each S3 request.
 */
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using MsBox.Avalonia;
using Avalonia.Controls;
using Avalonia.Common;

namespace Avalonia.Common
{
    /// <summary>
    /// Holds only static operations apart from CreateClient, and shares state through static
    /// fields, so concurrent calls for different accounts overwrite each other's arrays.
    /// </summary>
    public class Licensor
    {
        // Declare an array to sture the samples 
        private static byte[] aucAmplitudes1 = new byte[20]; // This is the length of the trace array (20)
        /// <summary>
        /// Receives 40 amplitude bytes, matching the 40 counted lines GetAmplitudes reads for its
        /// second range; it is reused across constructions, so a slot that gets no value keeps the
        /// byte from an earlier read.
        /// </summary>
        private static byte[] aucAmplitudes2 = new byte[40];
        /// <summary>
        /// Stays null until a MyAwsClient constructor allocates it, with 25 bytes for PRODUCTION or
        /// 24 for REMOTEFX, so its length depends on the last account constructed.
        /// </summary>
        private static byte[] aucAmplitudes3 = null;

        /// <summary>
        /// Set by GetObject from the key names it finds, and overwritten by each matching name in
        /// list order, so after a call it reflects the last name that had three or more tokens.
        /// </summary>
        public static string AssociatedSerialNumber = "";
        /// <summary>
        /// Set by GetObject from the second token of each key name it parses; it is not cleared
        /// when no object matches, so it can keep a value from an earlier call.
        /// </summary>
        public static string AssociatedLicenseKey = "";
        /// <summary>
        /// Host that CanConnectToInternet pings; being a public static field, callers can point the
        /// check at another host before calling it.
        /// </summary>
        public static string InternetCheckHostNameOrAddress = "8.8.8.8";        // This is the Google DNS IP Address

        // ================================================================
        // CreateClient
        // ================================================================
        public MyAwsClient CreateClient(WhichAWSAccount eWhichAccount)
        {
            // Gives the same result as constructing MyAwsClient directly, which is what all the
            // static operations below do.
            MyAwsClient myAwsClient = new(eWhichAccount);
            return myAwsClient;
        }

        /// <summary>
        /// Bundles an S3 client, a transfer utility and a bucket name, all built from the same
        /// three values that the constructor derives from the trace file.
        /// </summary>
        public class MyAwsClient
        {
            /// <summary>
            /// Left null when the constructor returns early for an unrecognised account, in which
            /// case any request made through it throws before reaching S3.
            /// </summary>
            public AmazonS3Client awsS3Client;
            public string awsS3BucketName;
            public Amazon.S3.Transfer.TransferUtility awsS3Transfer;

            /// <summary>
            /// Picks a trace file and a third-array length by account, fills the static arrays
            /// through GetAmplitudes, decodes them to strings, and only then creates the client;
            /// the decode must follow GetAmplitudes because it reads the arrays that call fills.
            /// </summary>
            public MyAwsClient(WhichAWSAccount eWhichAccount)
            {
                // These are just junk values
                string strAccessKeyID = "YOUR_ACCESS_KEY_ID";
                // Placeholder values remain in use only when the trace file is not found, and
                // regEP then stays null.
                string strAWSSecretAccessKey = "YOUR_SECRET_ACCESS_KEY";
                // Used as the bucket name only if the trace file is missing; otherwise it is
                // replaced by the decoded third range.
                string strBucketName = "license_keys";
                Amazon.RegionEndpoint regEP = null;

                // The chosen file name decides which trace is read, and the paired array length
                // must match the number of lines GetAmplitudes copies for that account.
                string strSpectrumTraceFile = "";
                if (WhichAWSAccount.PRODUCTION == eWhichAccount)
                {
                    strSpectrumTraceFile = "trace-ias-470-600-10KHz.csv";
                    aucAmplitudes3 = new byte[25];
                }
                else if (WhichAWSAccount.REMOTEFX == eWhichAccount)
                {
                    strSpectrumTraceFile = "trace-ias-470-600-10KHz-2.csv";
                    aucAmplitudes3 = new byte[24];
                }
                else
                    return;

                // Get the Path of the Execuatble file
                string strAppPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // GetDirectoryName yields null for a root path, and the constructor then returns
                // with all three fields unset.
                if (strAppPath == null)
                    return;

                // The trace file is looked up in the same folder as the running assembly, not in
                // the current working directory.
                string strSpectrumTraceFilePath = Path.Combine(strAppPath, strSpectrumTraceFile);
                if (File.Exists(strSpectrumTraceFilePath))
                {
                    // Runs synchronously and swallows its own exceptions, so a malformed file
                    // still lets construction continue with whatever bytes were stored before the
                    // failure.
                    GetAmplitudes(eWhichAccount, strSpectrumTraceFilePath);

                    // Each amplitude byte below 128 decodes to one character, so 20 such bytes
                    // give a 20-character access key ID.
                    string strPhase1 = Encoding.UTF8.GetString(aucAmplitudes1);   // extract First phase from SpectrumTrace
                    string strPhase2 = Encoding.UTF8.GetString(aucAmplitudes2);   // extract Second phase from SpectrumTrace
                    string strPhase3 = Encoding.UTF8.GetString(aucAmplitudes3);   // extract Third phase from SpectrumTrace

                    // The decoded strings replace the placeholders only in this branch; the region
                    // is fixed to US East 1 for both accounts.
                    strAccessKeyID = strPhase1;
                    strAWSSecretAccessKey = strPhase2;
                    strBucketName = strPhase3;
                    regEP = Amazon.RegionEndpoint.USEast1;
                }
                // This ALGORITHM/CREDENTIALS   will only work IF you are the owner of the FILE "trace-ias-470-600-10KHz.csv"....
                // for ALL otherslicenvalidation will FAIL because you dont have this file and it wont be able to create the proper ALGORITHM to find the AWS credentials
                awsS3Client = new AmazonS3Client(strAccessKeyID, strAWSSecretAccessKey, regEP);
                // The S3 client and the transfer utility get the same key pair and region, so both
                // reach the same account and bucket.
                awsS3BucketName = strBucketName;
                // Built here but not used by any operation in this class.
                awsS3Transfer = new Amazon.S3.Transfer.TransferUtility(strAccessKeyID, strAWSSecretAccessKey, regEP);
            }
        }

        // https://docs.aws.amazon.com/AmazonS3/latest/dev/ListingKeysUsingDotNetAPI.html
        public class BucketList
        {
            /// <summary>
            /// Collects full object keys, folder prefix included, in the order the listing pages
            /// return them.
            /// </summary>
            public List<string> contents = new();
        }

        /// <summary>
        /// Selects which trace file and third-range length the client uses; UNKNOWN, like any other
        /// value, makes the MyAwsClient constructor return before creating a client.
        /// </summary>
        public enum WhichAWSAccount
        {
            /// <summary>
            /// The numeric values are only compared for equality in this class.
            /// </summary>
            PRODUCTION = 101,
            REMOTEFX = 102,
            /// <summary>
            /// Passing this makes every S3 operation fail, because the client field is left null.
            /// </summary>
            UNKNOWN = 999
        };


        // ================================================================
        // CanConnectToInternet
        // ================================================================
        public static bool CanConnectToInternet()
        {
            // Any exception from Ping, such as a host name that cannot be resolved or ICMP not
            // being permitted, is turned into false instead of being thrown.
            try
            {
                // Ping is disposable but is not disposed here; a new instance is made on every
                // call.
                Ping pingSender = new();
                // Read once per call, so a change to the static field takes effect on the next
                // check.
                string strHostNameOrAddress = InternetCheckHostNameOrAddress;

                // Create a buffer of 32 bytes of data to be transmitted.
                byte[] buffer = new byte[32];

                // Wait 1.0 seconds for a reply.
                int timeout = 1000;

                // Set options for transmission.
                PingOptions options = new();

                // Sends a 32-byte zero buffer with default options and blocks the caller for up to
                // the 1000 ms timeout.
                PingReply reply = pingSender.Send(strHostNameOrAddress, timeout, buffer, options);

                // Only Success counts; TimedOut, DestinationHostUnreachable or any other status
                // returns false.
                if (IPStatus.Success == reply.Status)
                {
                    return true;
                }
                // else, IPStatus.TimedOut
                return false;
            }
            catch (Exception )
            {
                // The exception is discarded, so a caller cannot tell a failed ping from a ping
                // that threw.
                return false;
            }
        }

        // ================================================================
        // CanAccessAmazonS3
        // ================================================================
        public static async Task<bool> CanAccessAmazonS3(WhichAWSAccount eWhichAccount)
        {
            // Checks reachability in two stages, first a ping and then a GET of a known object,
            // and every failure path returns false rather than throwing.
            try
            {
                // Skipping S3 when the ping fails avoids waiting on SDK timeouts, but a network
                // that blocks ICMP will report no access even when S3 could be reached.
                if (!CanConnectToInternet())
                    return false;

                // Constructing the client reads the trace file again on each call.
                MyAwsClient myAwsClient = new(eWhichAccount);

                // The format call returns its argument unchanged, so the key is always the fixed
                // name amazon-s3-check-file at the bucket root.
                string strKeyName = string.Format("{0}", "amazon-s3-check-file");
                // The object's body is not read; only the response status is checked.
                GetObjectRequest request = new()
                {
                    BucketName = myAwsClient.awsS3BucketName,
                    Key = strKeyName
                };

                using GetObjectResponse response = await myAwsClient.awsS3Client.GetObjectAsync(request);
                {
                    // Counted only when GetObjectAsync returns; a missing object makes the SDK
                    // throw AmazonS3Exception, which lands in the catch below and returns false.
                    AmazonStats.Count_Gets++;
                    // Any status other than 200 falls through to false, though the SDK throws for
                    // most error statuses before this point.
                    if (response.HttpStatusCode == HttpStatusCode.OK)
                        return true;
                }

                // The using declaration disposes the response when the method exits, after this
                // return.
                return false;
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                string strMyError = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                    S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                // Socket failures such as DNS or connection refusal end here as false.
                return false;
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                string strMyError = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                    S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                return false;
            }
            catch (AmazonS3Exception ex)
            {
                string strMyError = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                    S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                // Covers S3 error responses such as a missing check object, access denied or an
                // invalid key pair.
                return false;
            }
            catch (Exception ex)
            {
                string strMyError = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                                   S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                // Catches anything else, including the NullReferenceException raised when the
                // client was never created for an unrecognised account.
                return false;
            }
        }

        // ================================================================
        // ListBucketContentsAsync
        // ================================================================
        public static async Task<BucketList> ListBucketContentsAsync(WhichAWSAccount eWhichAccount, string strLicenseFolder, string strLicenseKey)
        {
            // Returns every key that begins with folder + '/' + key, paging through results, or
            // null if S3 reports an error.
            try
            {
                // Only AmazonS3Exception is caught below, so a client left null for an
                // unrecognised account makes this method throw instead of returning null.
                MyAwsClient myAwsClient = new(eWhichAccount);

                // Prefix matching is by string start, so a license key ABC123 also matches objects
                // named ABC1234 or ABC123.SERIAL under the same folder.
                ListObjectsV2Request request = new()
                {
                    BucketName = myAwsClient.awsS3BucketName,
                    Prefix = strLicenseFolder + '/' + strLicenseKey,
                    MaxKeys = 10
                };

                // A new BucketList always starts empty, so the Clear call has no effect on its
                // contents.
                BucketList bucketList = new();
                bucketList.contents.Clear();

                // MaxKeys limits each page to 10 keys, not the total; the loop below keeps
                // fetching pages until the listing is complete.
                ListObjectsV2Response response;
                do
                {
                    // Each page is one request, so listing 25 matching keys costs three requests
                    // and adds 3 to Count_List.
                    response = await myAwsClient.awsS3Client.ListObjectsV2Async(request);
                    AmazonStats.Count_List++;

                    foreach (S3Object obj in response.S3Objects)
                    {
                        bucketList.contents.Add(obj.Key);
                    }

                    // Passing the returned token makes the next request resume after the last key
                    // of this page; on the final page the token is null and the loop ends.
                    request.ContinuationToken = response.NextContinuationToken;

                } while (response.IsTruncated == true);

                // An empty list, not null, means the request succeeded and nothing matched.
                return bucketList;

            }
            catch (AmazonS3Exception ex)
            {
                string strMyError = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                    S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                // Null signals an S3 error, and callers such as GetObject and IsDeactivated check
                // for it before reading contents.
                return null;
            }
        }
 

        // ================================================================
        // CreateObject
        // ================================================================
        public static async Task<bool> CreateObject(WhichAWSAccount eWhichAccount, string strLicenseFolder, string strLicenseKey)
        {
            // Writes an empty object whose key is the folder and license key joined by a slash;
            // any exception gives false.
            try
            {
                // A fresh client per call re-reads the trace file, so creating many objects
                // repeats that file read each time.
                MyAwsClient myAwsClient = new(eWhichAccount);

                // This only works if the bucket policy is public
                // http://docs.aws.amazon.com/AmazonS3/latest/dev/example-bucket-policies.html

                string strKeyName = String.Format("{0}/{1}", strLicenseFolder, strLicenseKey);
                // Collapses a doubled slash, e.g. folder keys/ with key X gives keys//X, which
                // becomes keys/X; only the first pass of Replace runs, so keys///X becomes
                // keys//X.
                strKeyName = strKeyName.Replace("//", "/");

                PutObjectRequest request = null;
                // The empty MemoryStream gives an object of zero bytes; only the key name carries
                // the license data that GetObject later parses.
                request = new()
                {
                    BucketName = myAwsClient.awsS3BucketName,
                    Key = strKeyName,
                    StorageClass = S3StorageClass.ReducedRedundancy,
                    ContentType = "text/csv",
                    CannedACL = S3CannedACL.PublicReadWrite,
                    InputStream = new MemoryStream()
                };

                // S3 overwrites an existing object with the same key, so creating a duplicate
                // still returns true.
                await myAwsClient.awsS3Client.PutObjectAsync(request);
                // Counted only after a successful put.
                AmazonStats.Count_Puts++;
                return true;
            }
            catch (Exception ex)
            {
                string strMyError = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                        S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
            }
            // Reached only after an exception, since the try block returns true on success.
            return false;
        }

        // ================================================================
        // GetMetaData
        // ================================================================
        public static async Task<bool> GetMetaData(WhichAWSAccount eWhichAccount, string strRegistrationFolder, string strLicenseDataKey)
        {
            // Succeeds when the object exists and its metadata can be read; the method returns
            // true whenever the HEAD request returns without throwing.
            try
            {
                // Client construction reads the trace file on every call, like the other
                // operations.
                MyAwsClient myAwsClient = new(eWhichAccount);

                string strKeyName = string.Format("{0}/{1}", strRegistrationFolder, strLicenseDataKey);
                // Same double-slash collapse as CreateObject, so both build identical keys from
                // identical inputs.
                strKeyName = strKeyName.Replace("//", "/");

                GetObjectMetadataRequest request = null;
                request = new()
                {
                    BucketName = myAwsClient.awsS3BucketName,
                    Key = strKeyName
                };

                // A missing object raises AmazonS3Exception, which the general catch below turns
                // into false.
                GetObjectMetadataResponse response = await myAwsClient.awsS3Client.GetObjectMetadataAsync(request);
                // Counted as a get even though this is a metadata-only request.
                AmazonStats.Count_Gets++;
                DateTime dtLastModified = response.LastModified;
                DateTime dtSystemTime = DateTime.Today;
                long lFileLength = response.ContentLength;

                // The date and length read above do not affect the returned value.
                return true;
            }
            catch (Exception ex)
            {
                string strMyError = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                        S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
            }
            // Reached only after an exception, whatever its type.
            return false;
        }

        // ================================================================
        // DeleteObject
        // ================================================================
        public static async Task<bool> DeleteObject(WhichAWSAccount eWhichAccount, string strLicenseFolder, string strLicenseKey)
        {
            // Removes the object at folder/key and returns true once the request completes.
            try
            {
                // Only AmazonS3Exception is caught below, so errors of other types, including a
                // null client, propagate to the caller.
                MyAwsClient myAwsClient = new(eWhichAccount);

                string strKeyName = string.Format("{0}/{1}", strLicenseFolder, strLicenseKey);
                // Uses the same key form as CreateObject so that an object it creates can be
                // deleted by passing the same folder and key.
                strKeyName = strKeyName.Replace("//", "/");

                DeleteObjectRequest request = new()
                {
                    BucketName = myAwsClient.awsS3BucketName,
                    Key = strKeyName
                };

                // S3 reports success for deleting a key that does not exist, so this returns true
                // in that case as well.
                await myAwsClient.awsS3Client.DeleteObjectAsync(request);
                AmazonStats.Count_Delete++;
                return true;
            }
            catch (AmazonS3Exception ex)
            {
                string strMyError = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                       S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
            }
            return false;
        }

        // ================================================================
        // GetObject
        //
        // Returns True if an object already exists.
        // ================================================================
        public static async Task<bool> GetObject(WhichAWSAccount eWhichAccount, string strLicenseFolder, string strLicenseKey)
        {
            // Returns true when one to four objects match the folder and key prefix and every
            // parsed key and serial is at least 6 characters; it also fills AssociatedLicenseKey
            // and AssociatedSerialNumber from those names.
            try
            {
                // ListBucketContents must be done for each bucket as we do not know
                // exactly what the key name is because it is created from a form field.
                BucketList bucketList = await ListBucketContentsAsync(eWhichAccount, strLicenseFolder, strLicenseKey);
                // Adds one on top of the per-page counts already added inside
                // ListBucketContentsAsync, so a one-page listing raises Count_List by 2.
                AmazonStats.Count_List++;
                // Null means the listing failed with an S3 error, which is reported here as no
                // license found.
                if (bucketList == null)
                    return false;

                // Zero matches, or more than four, skip the block below and fall through to false.
                int iElementsInArray = bucketList.contents.Count;

                if ((1 == iElementsInArray) || (2 == iElementsInArray) || (3 == iElementsInArray) || (4 == iElementsInArray))
                {
                    // Every matching key is validated, and the first one with a too-short field
                    // stops the loop and returns false.
                    for (int i = 0; i < iElementsInArray; i++)
                    {
                        // 1. Single: License Key
                        // 2. Double: deactivated_keys, License Key
                        // 3. Double: License Key, Serial Number
                        // 4. Splitting license file as {strLicenseFolder}\{AssociatedLicenseKey}.{AssociatedSerialNumber}
                        string[] strToken = bucketList.contents[i].Split(new char[] { '/', '.' });
                        // Splitting on both '/' and '.' means licenses/ABC123 gives 2 tokens,
                        // licenses/ABC123.SN0001 gives 3, and each extra dot adds one; token 0 is
                        // the folder.
                        int iArrayLength = strToken.Length;

                        // 1. Single: License Key
                        // 2. Double: deactivated_keys, License Key
                        if (2 == iArrayLength)
                        {
                            // With two tokens only the license key is taken, and
                            // AssociatedSerialNumber keeps its previous value.
                            AssociatedLicenseKey = strToken[1];
                            // Keys of five characters or fewer are rejected, e.g. licenses/AB12
                            // yields AB12 of length 4 and fails.
                            if (AssociatedLicenseKey.Length < 6)
                            {
                                string strMyBoxMessage = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                                            S3Utils.__FILE__(), S3Utils.__LINE__(), "Poorly formatted or invalid license key.");
                
                                // The dialog is modal to the user but awaited here, so the false
                                // result is returned only after the box is closed.
                                var mbox = MessageBoxManager.GetMessageBoxStandard(
                                   title: "LICENSING ERROR",
                                   text: strMyBoxMessage,
                                   @enum: MsBox.Avalonia.Enums.ButtonEnum.Ok,
                                   icon: MsBox.Avalonia.Enums.Icon.None,
                                   windowStartupLocation: WindowStartupLocation.CenterScreen);
                
               await mbox.ShowWindowAsync();

                                return false;
                            }
                        }
                        // 3. Double: License Key, Serial Number
                        else if (3 == iArrayLength)
                        {
                            // For licenses/ABC123.SN0001 the key becomes ABC123 and the serial
                            // below becomes SN0001, both long enough to pass.
                            AssociatedLicenseKey = strToken[1];
                            if (AssociatedLicenseKey.Length < 6)
                            {
                                string strMyBoxMessage = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                                            S3Utils.__FILE__(), S3Utils.__LINE__(), "Poorly formatted or invalid license key.");
                                
                                var mbox = MessageBoxManager.GetMessageBoxStandard(
                                   title: "LICENSING ERROR",
                                   text: strMyBoxMessage,
                                   @enum: MsBox.Avalonia.Enums.ButtonEnum.Ok,
                                   icon: MsBox.Avalonia.Enums.Icon.None,
                                   windowStartupLocation: WindowStartupLocation.CenterScreen);
                
               await mbox.ShowWindowAsync();

                                return false;
                            }

                            // The license key is written to the static field before the serial is
                            // checked, so a failed serial leaves a new key paired with the old
                            // serial.
                            AssociatedSerialNumber = strToken[2];
                            if (AssociatedSerialNumber.Length < 6)
                            {
                                string strMyBoxMessage = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                                            S3Utils.__FILE__(), S3Utils.__LINE__(), "Poorly formatted or invalid serial number.");
                                
                                var mbox = MessageBoxManager.GetMessageBoxStandard(
                                   title: "LICENSING ERROR",
                                   text: strMyBoxMessage,
                                   @enum: MsBox.Avalonia.Enums.ButtonEnum.Ok,
                                   icon: MsBox.Avalonia.Enums.Icon.None,
                                   windowStartupLocation: WindowStartupLocation.CenterScreen);
                
               await mbox.ShowWindowAsync();

                                return false;
                            }
                        }
                        else if (4 == iArrayLength)
                        {
                            // Four tokens come from a name with two dots after the folder; tokens
                            // 1 and 2 are read exactly as in the three-token case.
                            AssociatedLicenseKey = strToken[1];
                            if (AssociatedLicenseKey.Length < 6)
                            {
                                string strMyBoxMessage = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                                            S3Utils.__FILE__(), S3Utils.__LINE__(), "Poorly formatted or invalid license key.");
                                
                                var mbox = MessageBoxManager.GetMessageBoxStandard(
                                   title: "LICENSING ERROR",
                                   text: strMyBoxMessage,
                                   @enum: MsBox.Avalonia.Enums.ButtonEnum.Ok,
                                   icon: MsBox.Avalonia.Enums.Icon.None,
                                   windowStartupLocation: WindowStartupLocation.CenterScreen);
                
               await mbox.ShowWindowAsync();

                                return false;
                            }
                            // Checked to the same 6-character minimum as the license key.
                            AssociatedSerialNumber = strToken[2];
                            if (AssociatedSerialNumber.Length < 6)
                            {
                                string strMyBoxMessage = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                                            S3Utils.__FILE__(), S3Utils.__LINE__(), "Poorly formatted or invalid serial number.");
                                
                                var mbox = MessageBoxManager.GetMessageBoxStandard(
                                   title: "LICENSING ERROR",
                                   text: strMyBoxMessage,
                                   @enum: MsBox.Avalonia.Enums.ButtonEnum.Ok,
                                   icon: MsBox.Avalonia.Enums.Icon.None,
                                   windowStartupLocation: WindowStartupLocation.CenterScreen);
                
               await mbox.ShowWindowAsync();

                                return false;
                            }
                            // Answers can be anything for now, this code could be expanded to search for answers 
                            string strFactoryMessage4 = strToken[3];
                        }
                        else if (6 == iArrayLength)
                        {
                            // Six tokens need four dots after the folder; counts of 1 or 5 match
                            // none of these branches and the name is passed over without changing
                            // any field.
                            AssociatedLicenseKey = strToken[1];
                            if (AssociatedLicenseKey.Length < 6)
                            {
                                string strMyBoxMessage = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                                            S3Utils.__FILE__(), S3Utils.__LINE__(), "Poorly formatted or invalid license key.");
                                
                                var mbox = MessageBoxManager.GetMessageBoxStandard(
                                   title: "LICENSING ERROR",
                                   text: strMyBoxMessage,
                                   @enum: MsBox.Avalonia.Enums.ButtonEnum.Ok,
                                   icon: MsBox.Avalonia.Enums.Icon.None,
                                   windowStartupLocation: WindowStartupLocation.CenterScreen);
                
               await mbox.ShowWindowAsync();

                                return false;
                            }

                            // The serial is token 2 here as well, so only the first two
                            // dot-separated parts after the folder are checked.
                            AssociatedSerialNumber = strToken[2];
                            if (AssociatedSerialNumber.Length < 6)
                            {
                                string strMyBoxMessage = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                                            S3Utils.__FILE__(), S3Utils.__LINE__(), "Poorly formatted or invalid serial number.");
                                
                                var mbox = MessageBoxManager.GetMessageBoxStandard(
                                   title: "LICENSING ERROR",
                                   text: strMyBoxMessage,
                                   @enum: MsBox.Avalonia.Enums.ButtonEnum.Ok,
                                   icon: MsBox.Avalonia.Enums.Icon.None,
                                   windowStartupLocation: WindowStartupLocation.CenterScreen);
                
               await mbox.ShowWindowAsync();

                                return false;
                            }

                            string mAssociatedSerialNumber = strToken[3];
                        }
                    }

                    // Reached after all matching names pass, including names whose token count no
                    // branch handles.
                    return true;
                }
            }
            catch (AmazonS3Exception ex)
            {
                string strMyError = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                                    S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
                // S3 errors raised while listing are already caught inside
                // ListBucketContentsAsync, which returns null instead.
                return false;
            }
            // Reached when the match count is zero or greater than four.
            return false;
        }

        // ================================================================
        // IsDeactivated
        // ================================================================
        public static async Task<bool> IsDeactivated(WhichAWSAccount eWhichAccount, string strLicenseKey)
        {
            // Looks for the license key under the deactivated-keys folder and reports true if any
            // object there matches the prefix.
            try
            {
                // Return False if the license Key is not in the deactivated bucket.
                // ListBucketContents must be done for each bucket as we do not know
                //  exactly what the key name is because it is created from a form field.

                BucketList bucketList = await ListBucketContentsAsync(eWhichAccount, @"deactivated-keys", strLicenseKey);
                // Like GetObject, adds one to Count_List beyond the per-page counts.
                AmazonStats.Count_List++;
                // A failed listing is reported as not deactivated, so an S3 error lets a key pass
                // this check.
                if (bucketList == null)
                    return false;
                // Because matching is by prefix, a deactivated key ABC1234 also makes ABC123 count
                // as deactivated.
                int iElementsInArray = bucketList.contents.Count;

                // 1. License Key is deactivated...
                if (iElementsInArray > 0)
                    return true;

                // 2. License Key is not deactivated...
                return false;

            }
            catch (AmazonS3Exception ex)
            {
                string strMyError = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                                    S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);

            }
            // Reached only after an AmazonS3Exception; other exception types propagate to the
            // caller.
            return false;
        }





        /// <summary>
        ///  This function reads the trace file, and extract amplitude data from it
        ///  The values returned are assigned to Three blank arrays.That array is used to create
        ///  Access Key,Secreat Key and the buket name
        /// 
        /// </summary>
        /// <param name="strSpectrumTraceFilePath">File path of File to read</param>
        private static void GetAmplitudes(WhichAWSAccount eWhichAccount, string strSpectrumTraceFilePath)
        {
            // Any exception, such as a parse error or an index beyond an array's end, is caught
            // below, leaving the arrays filled only up to the failing line.
            try
            {
                // This method is called by the MyAwsClient constructor.
                // It sets three globalvalues:
                // aucAmplitudes1, aucAmplitudes2, aucAmplitudes3

                // There are certain ranges (in the SpectrumTrace file)
                // that must be read and stored into variables
                // RANGE 1 : LINE 193 through 212 --> 20 - Amplitudes (in aucAmplitudes1[])
                // RANGE 2 : LINE 294 through 333 --> 40 - Amplitudes (in aucAmplitudes2[])
                // RANGE 3 : LINE 393 through 417 --> 25 - Amplitudes (in aucAmplitudes3[])


                // This following will increment through the file
                // counting each line of the file being read in sequently

                // Using below method to get each section and CONSTRUCT the 
                // individual ASCII Strings 

                using (StreamReader sr = new(strSpectrumTraceFilePath))
                {
                    // Each line is read once in order, and its position is judged by the counter,
                    // not by its content.
                    string line = "";
                    // Counts only lines that are non-empty and contain no ';', so header or
                    // comment lines with a semicolon do not shift the ranges.
                    int iLineCounter = 0;    // Keep track of lines
                    // Three separate pointers let each range fill its own array from index 0
                    // regardless of where the range starts.
                    int iArrayPtr1 = 0;
                    int iArrayPtr2 = 0;
                    int iArrayPtr3 = 0;

                    // Loop through all lines until the End of File.
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Do not count lines that contain ';', and the line must be at least 1 long 
                        if ((!line.Contains(';')) && line.Length >= 1)
                        {
                            // Incremented before the range tests, so the first counted line is 1
                            // and the first range begins on the 193rd counted line.
                            iLineCounter++;

                            // parse line, ex: 470.000001,-106.3042
                            //                 "," is delimiter,
                            //                 >> strToken[0]  is X (Frequence)
                            //                 >> strToken[1]  is Y (Amplitude)
                            string[] strToken = line.Split(',');
                            // Only lines with exactly two comma-separated fields are used; any
                            // other count inside a range skips that line and leaves its slot
                            // unchanged.
                            int iTokenCount = strToken.Count();

                            // starting at 193, get 20 Amplitudes 
                            if (iLineCounter >= 193 && iLineCounter < 213)
                            {
                                if (2 == iTokenCount)
                                {
                                    // The frequency is parsed but not used; a bad frequency still
                                    // raises FormatException and stops the read.
                                    double dFrequency = double.Parse(strToken[0], CultureInfo.InvariantCulture);
                                    double dAmplitude = double.Parse(strToken[1], CultureInfo.InvariantCulture);
                                    // Negates and truncates toward zero, e.g. -106.3042 becomes
                                    // 106.3042 and then the byte 106.
                                    aucAmplitudes1[iArrayPtr1] = (byte)(dAmplitude * -1);
                                    // The 20-line window matches the 20-byte array, so the pointer
                                    // never passes index 19 while every line in range has two
                                    // fields.
                                    iArrayPtr1++;
                                }
                            }
                            // range 2
                            else if (iLineCounter >= 294 && iLineCounter < 334)
                            {
                                if (2 == iTokenCount)
                                {
                                    double dFrequency = double.Parse(strToken[0], CultureInfo.InvariantCulture);
                                    double dAmplitude = double.Parse(strToken[1], CultureInfo.InvariantCulture);
                                    // Same conversion as the first range; the file's layout
                                    // decides the resulting byte values.
                                    aucAmplitudes2[iArrayPtr2] = (byte)(dAmplitude * -1);
                                    iArrayPtr2++;
                                }
                            }
                            // ========================================================
                            // PRODUCTION at 393, parse line 393 through 417  (25 - Amplitudes)
                            // REMOTEFX   at 393, parse line 393 through 416  (24 - Amplitudes)
                            else if (aucAmplitudes3 != null && WhichAWSAccount.PRODUCTION == eWhichAccount && iLineCounter >= 393 && iLineCounter < 418)
                            {
                                // The null test keeps this branch from writing when the array was
                                // never allocated; PRODUCTION takes 25 lines to fill its 25 bytes.
                                if (2 == iTokenCount)
                                {
                                    double dFrequency = double.Parse(strToken[0], CultureInfo.InvariantCulture);
                                    double dAmplitude = double.Parse(strToken[1], CultureInfo.InvariantCulture);
                                    // The fixed 25-line window relies on the constructor having
                                    // sized the array to 25 for PRODUCTION.
                                    aucAmplitudes3[iArrayPtr3] = (byte)(dAmplitude * -1);
                                    iArrayPtr3++;
                                }
                            }
                            // ========================================================
                            else if (aucAmplitudes3 != null && WhichAWSAccount.REMOTEFX ==  eWhichAccount && iLineCounter >= 393 && iLineCounter < 417)
                            {
                                // REMOTEFX stops one line earlier, taking 24 lines to match its
                                // 24-byte array.
                                if (2 == iTokenCount)
                                {
                                    double dFrequency = double.Parse(strToken[0], CultureInfo.InvariantCulture);
                                    double dAmplitude = double.Parse(strToken[1], CultureInfo.InvariantCulture);
                                    // The same pointer as the PRODUCTION branch; only one of the
                                    // two branches can run in a single read, since the account is
                                    // fixed per call.
                                    aucAmplitudes3[iArrayPtr3] = (byte)(dAmplitude * -1);
                                    iArrayPtr3++;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The message is built but the exception does not reach the constructor, which
                // goes on to decode the arrays as they stand.
                string strMyError = string.Format("ERROR: File:{0}, Line{1}, Message: {2}",
                                                    S3Utils.__FILE__(), S3Utils.__LINE__(), ex.Message);
            }
        }


    }
}
