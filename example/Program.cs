// Example host: does only the host program's part. It starts an Avalonia app with the Fluent theme, so
// that the library's message boxes can show, runs one pass through the library's main uses with the
// values from its command line, prints each result and exits.
// Usage: Avalonia.Common.Example PRODUCT LICENCE_KEY SERIAL START_MHZ STOP_MHZ
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Common;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

/// <summary>
/// Adding the Fluent theme when the app initialises gives the library's message boxes their styles;
/// Main's SetupWithoutStarting call is what runs Initialize.
/// </summary>
class App : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());
}

static class Program
{
    const Licensor.WhichAWSAccount Account = Licensor.WhichAWSAccount.PRODUCTION;
    const string LicenseFolder = "license-keys";
    const string DataFolder = "remote-keys-v3";

    static int Main(string[] args)
    {
        // Any other count of arguments prints the usage and returns 2 before Avalonia is set up.
        if (args.Length != 5)
        {
            Console.WriteLine("usage: Avalonia.Common.Example PRODUCT LICENCE_KEY SERIAL START_MHZ STOP_MHZ");
            return 2;
        }
        AppBuilder.Configure<App>().UsePlatformDetect().SetupWithoutStarting();
        CancellationTokenSource cts = new();
        // Posting queues RunOnce on the UI thread, where it runs once MainLoop starts; the finally
        // cancels the token even when parsing an argument or a call throws, and that ends the
        // loop.
        Dispatcher.UIThread.Post(async () =>
        {
            try { await RunOnce(args[0], args[1], args[2], double.Parse(args[3]), double.Parse(args[4])); }
            finally { cts.Cancel(); }
        });
        // MainLoop blocks until the token is cancelled, so Main returns 0 after RunOnce, whatever
        // its results.
        Dispatcher.UIThread.MainLoop(cts.Token);
        return 0;
    }

    static async Task RunOnce(string strProduct, string strKey, string strSerial, double dStartMHz, double dStopMHz)
    {
        // An unset or empty variable leaves the library's check address as it is.
        string strAddress = Environment.GetEnvironmentVariable("INTERNET_CHECK_ADDRESS");
        if (!string.IsNullOrEmpty(strAddress))
            Licensor.InternetCheckHostNameOrAddress = strAddress;

        // The log goes to the temp folder under the product name, e.g. product Scanner gives
        // Scanner.log there.
        Logger.LogFilename = Path.Combine(Path.GetTempPath(), strProduct + ".log");
        Logger.Append("Example started");
        Console.WriteLine($"log file: {Logger.LogFilename}");

        bool bStored = PersistedLicenseKey.CreateAndStore(strProduct, strKey, strSerial);
        Console.WriteLine($"licence stored locally: {bStored} ({PersistedLicenseKey.Filename_LIC}, {PersistedLicenseKey.Filename_INFO})");

        Console.WriteLine($"can access Amazon S3: {await Licensor.CanAccessAmazonS3(Account)}");
        Console.WriteLine($"licence key accepted by the S3 store: {await Licensor.GetObject(Account, LicenseFolder, strKey)}");

        // From here on the host works as it does behind the licence check, for this key and serial.
        Licensor.AssociatedLicenseKey = strKey;
        Licensor.AssociatedSerialNumber = strSerial;
        // The scan-data file name is built from the associated key and serial, so those two are
        // set first, e.g. key KEYABCDEF and serial SERIAL01 give KEYABCDEF.SERIAL01.DATA.csv in
        // the product folder.
        PersistedLicenseKey.ComposeScanDataFolderAndFiles_I(strProduct);
        Console.WriteLine($"scan-data file: {PersistedLicenseKey.Filename_Data}");
        File.WriteAllText(PersistedLicenseKey.Filename_Data, $"{strProduct},{strKey},{strSerial},{DateTime.Now:s}\n");
        // Reading the object back and comparing it with the local text shows whether the upload
        // round-trips unchanged.
        bool bUploaded = await RemoteS3.UploadFile(Account, DataFolder, PersistedLicenseKey.Filename_Data);
        string strReadBack = await RemoteS3.GetObject_TraceData(Account, DataFolder);
        Console.WriteLine($"data file uploaded: {bUploaded}, read back the same: {strReadBack == File.ReadAllText(PersistedLicenseKey.Filename_Data)}");

        // The scan file name carries both frequencies, e.g. 400 and 403 give
        // scan-400-403-<digits>.csv, so they are set before GenerateScanFilename.
        MyRtlSdr.CurrentStartFreqMHz = dStartMHz;
        MyRtlSdr.CurrentStopFreqMHz = dStopMHz;
        string strScanFile = MyRtlSdr.GenerateScanFilename();
        bool bScanned = MyRtlSdr.RunRtlPower($"-f {dStartMHz}M:{dStopMHz}M:25K -1", strScanFile);
        bool bParsed = MyRtlSdr.ParseRtlPowerOutputAsync(strScanFile);
        // DefaultIfEmpty lets Min and Max print 0 instead of throwing when the parse yielded no
        // points.
        Console.WriteLine($"rtl_power scan {strScanFile}: {bScanned}, parsed: {bParsed}, points: {MyRtlSdr.TraceFrequenciesMHz.Count}, " +
                          $"amplitudes {MyRtlSdr.TraceAmplitudesDBM.DefaultIfEmpty().Min():F1} to {MyRtlSdr.TraceAmplitudesDBM.DefaultIfEmpty().Max():F1} dB");
        File.Delete(strScanFile);
    }
}
