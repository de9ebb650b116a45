/*
 * Exercises the S3 helpers of Licensor, RemoteS3 and S3Utils against one bucket, reached through
 * the client that Licensor.CreateClient builds for an account. Before each test the constructor
 * sets the static Licensor values that the helpers read. The private Put and Read methods go
 * straight to the S3 client. Tests use them to seed objects and to check what the helpers wrote.
 * The tests share static state and remote objects, so TestApp's assembly attribute turns off
 * parallel runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon.S3.Model;
using Avalonia.Headless.XUnit;
using Xunit;
using static Avalonia.Common.Licensor.WhichAWSAccount;

namespace Avalonia.Common.Tests
{
    // Runs against the S3 stand-in that stubs/run-with-stand-ins starts (AWS_ENDPOINT_URL_S3).
    public class S3Tests
    {
        public S3Tests()
        {
            Licensor.InternetCheckHostNameOrAddress = "127.0.0.1";
            Licensor.AssociatedLicenseKey = "DATAKEY01";
            Licensor.AssociatedSerialNumber = "SERIAL01";
        }

        private static async Task Put(string strKey, string strBody)
        {
            Licensor.MyAwsClient myAwsClient = new Licensor().CreateClient(PRODUCTION);
            await myAwsClient.awsS3Client.PutObjectAsync(new PutObjectRequest { BucketName = myAwsClient.awsS3BucketName, Key = strKey, ContentBody = strBody });
        }

        private static async Task<string> Read(string strKey)
        {
            Licensor.MyAwsClient myAwsClient = new Licensor().CreateClient(PRODUCTION);
            using GetObjectResponse response = await myAwsClient.awsS3Client.GetObjectAsync(myAwsClient.awsS3BucketName, strKey);
            return await new StreamReader(response.ResponseStream).ReadToEndAsync();
        }

        [Fact]
        public async Task CanConnectToInternet_And_CanAccessAmazonS3()
        {
            Assert.True(Licensor.CanConnectToInternet());
            Assert.True(await Licensor.CanAccessAmazonS3(PRODUCTION));

            // With an empty host, both checks are expected to report false, including the S3 check
            // that passed a moment earlier.
            Licensor.InternetCheckHostNameOrAddress = "";
            Assert.False(Licensor.CanConnectToInternet());
            Assert.False(await Licensor.CanAccessAmazonS3(PRODUCTION));
        }

        [Fact]
        public async Task CreateListMetaDataDelete()
        {
            Assert.True(await Licensor.CreateObject(PRODUCTION, "objects-test", "ABCDEF1234"));
            // Listing takes a folder and a key prefix and returns full "folder/key" names; a
            // prefix that matches nothing gives an empty list.
            Assert.Equal(new[] { "objects-test/ABCDEF1234" }, (await Licensor.ListBucketContentsAsync(PRODUCTION, "objects-test", "ABCDEF")).contents);
            Assert.Empty((await Licensor.ListBucketContentsAsync(PRODUCTION, "objects-test", "XYZ")).contents);
            Assert.True(await Licensor.GetMetaData(PRODUCTION, "objects-test", "ABCDEF1234"));

            Assert.True(await Licensor.DeleteObject(PRODUCTION, "objects-test", "ABCDEF1234"));
            // After the delete, GetMetaData reports false, so it tells whether the object exists.
            Assert.False(await Licensor.GetMetaData(PRODUCTION, "objects-test", "ABCDEF1234"));
            Assert.Empty((await Licensor.ListBucketContentsAsync(PRODUCTION, "objects-test", "ABCDEF")).contents);
        }

        /// <summary>
        /// AvaloniaFact runs on the headless UI thread, where the library's message boxes can open;
        /// TestApp records each box and closes it.
        /// </summary>
        [AvaloniaFact]
        public async Task GetObject_Refuses_NothingListed_And_ShortKeyOrSerial_WithBox()
        {
            Assert.False(await Licensor.GetObject(PRODUCTION, "licence-test", "NOSUCHKEY1"));

            // Titles are cleared here, so only boxes from the short-key and short-serial cases are
            // counted.
            TestApp.OpenedTitles.Clear();
            await Licensor.CreateObject(PRODUCTION, "licence-test", "ABC");
            // A listed key of only three characters is refused with one box titled "LICENSING
            // ERROR".
            Assert.False(await Licensor.GetObject(PRODUCTION, "licence-test", "ABC"));
            Assert.Equal(new[] { "LICENSING ERROR" }, TestApp.OpenedTitles);

            await Licensor.CreateObject(PRODUCTION, "licence-test", "LONGKEY123.SN1");
            Assert.False(await Licensor.GetObject(PRODUCTION, "licence-test", "LONGKEY123"));
            // The lookup stores the requested key even though it is refused for the short serial
            // "SN1", and a second box opens.
            Assert.Equal("LONGKEY123", Licensor.AssociatedLicenseKey);
            Assert.Equal(2, TestApp.OpenedTitles.Count);
        }

        [Fact]
        public async Task IsDeactivated_WhenListedUnderDeactivatedKeys()
        {
            Assert.True(await Licensor.CreateObject(PRODUCTION, "deactivated-keys", "DEADKEY123"));
            Assert.True(await Licensor.IsDeactivated(PRODUCTION, "DEADKEY123"));
            Assert.False(await Licensor.IsDeactivated(PRODUCTION, "LIVEKEY999"));
        }

        [Fact]
        public async Task CreateClient_ServesBothAccounts_AndNoneForUnknown()
        {
            // Both accounts are expected to name the same bucket, and each must list
            // "amazon-s3-check-file" under the "amazon-s3" prefix.
            foreach (Licensor.WhichAWSAccount eAccount in new[] { PRODUCTION, REMOTEFX })
            {
                Licensor.MyAwsClient myAwsClient = new Licensor().CreateClient(eAccount);
                Assert.Equal("license_keys", myAwsClient.awsS3BucketName);
                ListObjectsV2Response response = await myAwsClient.awsS3Client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = myAwsClient.awsS3BucketName, Prefix = "amazon-s3" });
                Assert.Equal("amazon-s3-check-file", response.S3Objects.Single().Key);
                Assert.NotNull(myAwsClient.awsS3Transfer);
            }
            // An unknown account yields a client object whose S3 client is null.
            Assert.Null(new Licensor().CreateClient(UNKNOWN).awsS3Client);
        }

        [Fact]
        public async Task UploadFile_Then_GetObject_TraceData_ReturnsAndWritesTheText()
        {
            string strLocal = Path.GetTempFileName();
            File.WriteAllText(strLocal, "400.0,-30.5\n400.1,-31.0\n");
            // Before any upload, reading trace data gives an empty string, not an error.
            Assert.Equal("", await RemoteS3.GetObject_TraceData(PRODUCTION, "trace-test"));

            Assert.True(await RemoteS3.UploadFile(PRODUCTION, "trace-test", strLocal));
            string strOut = strLocal + ".out";
            // The optional path gets a copy of the text, and the same text is returned.
            Assert.Equal("400.0,-30.5\n400.1,-31.0\n", await RemoteS3.GetObject_TraceData(PRODUCTION, "trace-test", strOut));
            Assert.Equal("400.0,-30.5\n400.1,-31.0\n", File.ReadAllText(strOut));
            Assert.Equal("400.0,-30.5\n400.1,-31.0\n", await Read("trace-test/DATAKEY01.SERIAL01.DATA.csv"));
            File.Delete(strLocal);
            File.Delete(strOut);
        }

        [Fact]
        public async Task DownloadSettings_WritesTheFile_FalseWhenAbsent()
        {
            string strLocal = Path.Combine(Path.GetTempPath(), "avcommon-settings.txt");
            File.WriteAllText(strLocal, "stale");
            // When the remote settings file is absent, the result is false and the old local file
            // is deleted.
            Assert.False(await RemoteS3.DownloadSettings(PRODUCTION, Path.GetTempPath(), strLocal));
            Assert.False(File.Exists(strLocal));

            await Put("remote-keys-v3/__REMOTE.SETTINGS.txt", "Interval=5\n");
            Assert.True(await RemoteS3.DownloadSettings(PRODUCTION, Path.GetTempPath(), strLocal));
            Assert.Equal("Interval=5\n", File.ReadAllText(strLocal));
            File.Delete(strLocal);
        }

        [Fact]
        public async Task GetDataCountObject_LastDataCountLine_ZeroWithoutOne_MinusOneWhenMissing()
        {
            Assert.Equal(-1, await RemoteS3.GetDataCountObject(PRODUCTION, "count-test"));
            // The result is 7, so the last "DataCount=" line with a plain number wins, and
            // "DataCount=9=1" is not taken.
            await Put("count-test/DATAKEY01.SERIAL01.DATA.COUNT.txt", "Name=x\nDataCount=3\nDataCount=9=1\nDataCount=7\nOther=2\n");
            Assert.Equal(7, await RemoteS3.GetDataCountObject(PRODUCTION, "count-test"));
            await Put("count-test/DATAKEY01.SERIAL01.DATA.COUNT.txt", "Name=x\n");
            Assert.Equal(0, await RemoteS3.GetDataCountObject(PRODUCTION, "count-test"));
        }

        [Fact]
        public async Task CreateAndDeleteDataCountObject_MarkerUnderTheFolder()
        {
            // The count becomes part of a marker object's name, "KEY.SERIAL.DATA.COUNT.5", and the
            // file is empty.
            Assert.True(await RemoteS3.CreateDataCountObject(PRODUCTION, "marker-test", 5));
            Assert.Equal(new[] { "marker-test/DATAKEY01.SERIAL01.DATA.COUNT.5" }, (await Licensor.ListBucketContentsAsync(PRODUCTION, "marker-test", "DATAKEY01")).contents);
            Assert.True(await RemoteS3.DeleteDataCountObject(PRODUCTION, "marker-test", 5));
            Assert.Empty((await Licensor.ListBucketContentsAsync(PRODUCTION, "marker-test", "DATAKEY01")).contents);
        }

        [Fact]
        public async Task GetNextBaseCode_And_BatchVersion_TakeCodes_WriteTheRestBack()
        {
            // The codes file name is a static setting, and it stays set for the later calls.
            S3Utils.WhichBaseCodesFile = "base-codes-test.txt";
            Assert.False(await S3Utils.GetNextBaseCode(PRODUCTION));

            // "abc" and the blank line are not codes. The first code is taken, and the file is
            // written back holding only the four codes that remain.
            await Put("base-codes-test.txt", "abc\nCODE000001\nCODE000002\n\nCODE000003\nCODE000004\nCODE000005\n");
            Assert.True(await S3Utils.GetNextBaseCode(PRODUCTION));
            Assert.Equal("CODE000001", S3Utils.NextBaseCode);
            Assert.Equal(4, S3Utils.Count_RemainingBaseCodes);
            Assert.Equal("CODE000002\nCODE000003\nCODE000004\nCODE000005\n", await Read("base-codes-test.txt"));

            // A batch takes the next three codes in order and leaves one.
            Assert.True(await S3Utils.GetNextBaseCode_BatchVersion(PRODUCTION, 3));
            Assert.Equal(new[] { "CODE000002", "CODE000003", "CODE000004" }, S3Utils.ListNextBaseCodes.Cast<string>());
            Assert.Equal(1, S3Utils.Count_RemainingBaseCodes);
            Assert.Equal("CODE000005\n", await Read("base-codes-test.txt"));
            // The local working copy of the codes file is gone once the batch is done.
            Assert.False(File.Exists(S3Utils.LocalFullPathnameBasecodes));

            // Fewer usable lines than asked for, then none: nothing is taken.
            Assert.False(await S3Utils.GetNextBaseCode_BatchVersion(PRODUCTION, 2));
            // Asking for two codes when one is left fails: the list is cleared and the file is
            // unchanged.
            Assert.Empty(S3Utils.ListNextBaseCodes);
            Assert.Equal("CODE000005\n", await Read("base-codes-test.txt"));
            await Put("base-codes-test.txt", "abc\n\n");
            // A file with no usable code is refused and left as it was.
            Assert.False(await S3Utils.GetNextBaseCode(PRODUCTION));
            Assert.Equal("abc\n\n", await Read("base-codes-test.txt"));
        }
    }
}
