/*
 * xUnit tests for the licence side of the library: CRijndael cipher text per product code, its
 * text helpers, the .LIC and .INFO files written by PersistedLicenseKey, the scan-data file names
 * and the Logger. The licence tests share one folder under the user's local application data named
 * after App, and Dispose deletes it after each test, so every test starts without stored files.
 * Encryptor.ProductCode and Licensor's associated key and serial are static, so each test sets
 * what it reads.
 */
using System;
using System.IO;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Avalonia.Common.Tests
{
    public class EncryptorLicenceLoggerTests : IDisposable
    {
        private const string App = "AvCommonTestApp";
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), App);

        public void Dispose()
        {
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }

        [Fact]
        public void CRijndael_RoundTripsDeterministically_PerProductCode()
        {
            // Changing ProductCode changes PassPhrase and SaltValue and so the key; the last
            // assert relies on that.
            Encryptor.ProductCode = App;
            CRijndael rij = new(Encryptor.PassPhrase, Encryptor.SaltValue);
            string strCipher = rij.EncryptString("SN12345678");
            Assert.Equal("SN12345678", rij.DecryptString(strCipher));
            // A second instance derives the same key and IV, so the cipher text repeats exactly.
            Assert.Equal(strCipher, new CRijndael(Encryptor.PassPhrase, Encryptor.SaltValue).EncryptString("SN12345678"));

            Encryptor.ProductCode = "Another App";
            Assert.NotEqual(strCipher, new CRijndael(Encryptor.PassPhrase, Encryptor.SaltValue).EncryptString("SN12345678"));
        }

        [Fact]
        public void TextHelpers()
        {
            CRijndael rij = new(Encryptor.PassPhrase, Encryptor.SaltValue);
            // Each character becomes two lower-case hex digits and a space, e.g. A is 41 and ? is
            // 3f.
            Assert.Equal("41 62 3f ", rij.AsciiToHexadecimal("Ab?"));
            Assert.Equal("Ab?", rij.HexadecimalToAscii("41 62 3f "));
            Assert.Equal("A\tb", rij.HexadecimalToAscii(rij.AsciiToHexadecimal("A\tb")));
            // Spaces and dashes are dropped and letters are upper-cased.
            Assert.Equal("A219D1A64ECF", rij.RemoveExtraneousCharacters("A219 d1a6-4ECF"));
        }

        [Fact]
        public void CreateAndStore_WritesLicAndInfo_IsValidRefusesOtherSerial_DeleteRemovesBoth()
        {
            // The serial sn 1234-5678 is stored cleaned and encrypted as SN12345678 in the .LIC
            // file, the key as plain text in .INFO.
            Assert.True(PersistedLicenseKey.CreateAndStore(App, "KEY-ABCDEF", "sn 1234-5678"));
            string strLic = Path.Combine(Folder, App + ".LIC");
            string strInfo = Path.Combine(Folder, App + ".INFO");
            Assert.Equal(strLic, PersistedLicenseKey.Filename_LIC);
            Assert.Equal("KEY-ABCDEF", File.ReadAllText(strInfo).TrimEnd());
            Encryptor.ProductCode = App;
            Assert.Equal("SN12345678", new CRijndael(Encryptor.PassPhrase, Encryptor.SaltValue).DecryptString(File.ReadAllText(strLic).TrimEnd()));

            Assert.False(PersistedLicenseKey.IsValid(App, "SN-OTHER-99"));

            Assert.True(PersistedLicenseKey.Delete(App));
            Assert.False(File.Exists(strLic));
            Assert.False(File.Exists(strInfo));
            Assert.False(PersistedLicenseKey.IsValid(App, "sn 1234-5678"));
        }

        [Fact]
        public void IsValid_And_CreateAndStore_Refuse_ShortProductCode_Or_NoLic()
        {
            Assert.False(PersistedLicenseKey.CreateAndStore("ab", "KEY-ABCDEF", "SN12345678"));
            Assert.False(PersistedLicenseKey.IsValid("ab", "SN12345678"));
            // App has no .LIC at this point, so a valid product code alone is not enough.
            Assert.False(PersistedLicenseKey.IsValid(App, "SN12345678"));
        }

        [AvaloniaFact]
        public void CreateAndStore_ShowsPersistErrorBox_WhenTheLicCannotBeWritten()
        {
            // A directory at the .LIC path makes the write fail; AvaloniaFact runs this on a
            // headless dispatcher where the error box can open and have its title recorded.
            Directory.CreateDirectory(Path.Combine(Folder, App + ".LIC"));
            TestApp.OpenedTitles.Clear();
            Assert.False(PersistedLicenseKey.CreateAndStore(App, "KEY-ABCDEF", "SN12345678"));
            Assert.Contains("PERSIST ERROR", TestApp.OpenedTitles);
        }

        [Fact]
        public void ComposeScanDataFolderAndFiles_UsesKeyAndSerial()
        {
            Licensor.AssociatedLicenseKey = "KEYABCDEF";
            Licensor.AssociatedSerialNumber = "SERIAL01";
            PersistedLicenseKey.ComposeScanDataFolderAndFiles_I(App);
            // These paths are joined with a forward slash, not Path.Combine.
            Assert.Equal(Folder + "/KEYABCDEF.SERIAL01.DATA.csv", PersistedLicenseKey.Filename_Data);
            Assert.Equal(Folder + "/__REMOTE.SETTINGS.txt", PersistedLicenseKey.Filename_Settings);
            Assert.Equal(Folder + "/AMAZON_STATS.txt", PersistedLicenseKey.Filename_Stats);
        }

        [Fact]
        public void Logger_DeletesOldLog_AppendsBothForms_IgnoresShortName()
        {
            string strLog = Path.Combine(Path.GetTempPath(), "avcommon-test.log");
            File.WriteAllText(strLog, "old\n");
            // Setting the name deletes an existing log of that name.
            Logger.LogFilename = strLog;
            Assert.False(File.Exists(strLog));

            Logger.Append("hello");
            Logger.Append("file.cs", 42, "broken");
            string[] astrLines = File.ReadAllLines(strLog);
            Assert.Matches(@"^\[.+\]\thello$", astrLines[0]);
            // The three-argument form writes three lines, only the first with the time stamp and
            // tab.
            Assert.Matches(@"^\[.+\]\tFile: file.cs, $", astrLines[1]);
            Assert.Equal(new[] { "Line: 42, ", "Error: broken" }, astrLines[2..]);

            // A name this short is ignored, so Append creates no file.
            Logger.LogFilename = "a.lg";
            Logger.Append("nothing");
            Assert.False(File.Exists("a.lg"));
            File.Delete(strLog);
        }
    }
}
