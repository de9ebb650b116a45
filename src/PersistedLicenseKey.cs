/*
 * Builds per-platform paths for licence files and scan-data files, and stores or checks a licence
 * by writing the cleaned, encrypted serial number to a .LIC file and the licence key to a .INFO
 * file. The public static fields are shared state that the _I wrappers fill through ref arguments.
 * CreateAndStore, IsValid and Delete each recompose the licence paths before touching the files.
 * Validity is an exact comparison between freshly encrypted serial text and the stored .LIC
 * contents. Failures inside those three methods are caught, shown in a message box and returned as
 * false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Avalonia;
using Avalonia.Platform;


namespace Avalonia.Common
    {
    // The operating systems that the licence and scan-data paths are composed for
    public enum OperatingSystemType
        {
        /// <summary>
        /// WinNT is chosen only on Windows, while OSX is chosen on both macOS and Linux, because
        /// both use '/' separators and the same base folders.
        /// </summary>
        WinNT,
        OSX
        }

    public class PersistedLicenseKey
        {
        /// <summary>
        /// These fields stay empty until a _I wrapper runs. Both wrappers write LicenseKeyFolder,
        /// but they compute it the same way, so for one app name it holds a single folder.
        /// </summary>
        public static string LicenseKeyFolder = "";
        public static string Filename_LIC = "";
        public static string Filename_INFO = "";
        public static string Filename_DEBUG = "";

        public static string Filename_Data = "";
        public static string Filename_Settings = "";
        public static string Filename_Stats = "";
        
        /// <summary>
        /// The folder is the base folder plus the app name, and it is created if missing. Each file
        /// inside it is named after the app. For example, app "ABC" on Windows gives
        /// base\ABC\ABC.LIC, base\ABC\ABC.INFO and base\ABC\ABC.DEBUG.
        /// </summary>
        public static void ComposePersistedLicenseKeyFolderAndFiles(
            string strWhichApp,
            ref string strLicenseKeyFolder,
            ref string strFilename_LIC,
            ref string strFilename_INFO,
            ref string strFilename_DEBUG)
            {
            OperatingSystemType? OSType = GetOperatingSystemType();
            if (OSType == OperatingSystemType.WinNT)
                {
                var strBasedir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                strLicenseKeyFolder = strBasedir + @"\" + strWhichApp;
                if (!Directory.Exists(strLicenseKeyFolder))
                    {
                    Directory.CreateDirectory(strLicenseKeyFolder);
                    }
                strFilename_LIC = strLicenseKeyFolder + @"\" + strWhichApp + ".LIC";
                strFilename_INFO = strLicenseKeyFolder + @"\" + strWhichApp + ".INFO";
                strFilename_DEBUG = strLicenseKeyFolder + @"\" + strWhichApp + ".DEBUG";
                }
            else if (OSType == OperatingSystemType.OSX)
                {
                var strBasedir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // A null base path, one shorter than five characters, or one that does not exist
                // falls back to the MyDocuments path with "/Documents" appended.
                if (strBasedir == null || strBasedir.Length < 5 || !Directory.Exists(strBasedir))
                    {
                    strBasedir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"/Documents";
                    }
                

                strLicenseKeyFolder = strBasedir + @"/" + strWhichApp;
                if (!Directory.Exists(strLicenseKeyFolder))
                    {
                    Directory.CreateDirectory(strLicenseKeyFolder);
                    }
                strFilename_LIC = strLicenseKeyFolder + @"/" + strWhichApp + ".LIC";
                strFilename_INFO = strLicenseKeyFolder + @"/" + strWhichApp + ".INFO";
                strFilename_DEBUG = strLicenseKeyFolder + @"/" + strWhichApp + ".DEBUG";
                }
            }


        /// <summary>
        /// This uses the same folder rule as the licence paths. The data file name, however, is
        /// built from Licensor.AssociatedLicenseKey and Licensor.AssociatedSerialNumber, so those
        /// must be set before this runs. For example, key K and serial S give "K.S.DATA.csv".
        /// </summary>
        public static void ComposeScanDataFolderAndFiles(
            string strWhichApp,
            ref string strLicenseKeyFolder,
            ref string strFilename_Data,
            ref string strFilename_SETTINGS,
            ref string strFilename_STATS)
            {
            OperatingSystemType? OSType = GetOperatingSystemType();
            if (OSType == OperatingSystemType.WinNT)
                {
                var strBasedir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                strLicenseKeyFolder = strBasedir + @"\" + strWhichApp;
                if (!Directory.Exists(strLicenseKeyFolder))
                    {
                    Directory.CreateDirectory(strLicenseKeyFolder);
                    }
                strFilename_Data = strLicenseKeyFolder + @"\" + string.Format("{0}.{1}.DATA.csv", Licensor.AssociatedLicenseKey, Licensor.AssociatedSerialNumber);
                strFilename_SETTINGS = strLicenseKeyFolder + @"\" + "__REMOTE.SETTINGS.txt";
                strFilename_STATS = strLicenseKeyFolder + @"\" + "AMAZON_STATS.txt";
                }
            else if (OSType == OperatingSystemType.OSX)
                {
                var strBasedir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (strBasedir == null || strBasedir.Length < 5 || !Directory.Exists(strBasedir))
                    {
                    strBasedir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"/Documents";
                    }


                strLicenseKeyFolder = strBasedir + @"/" + strWhichApp;
                if (!Directory.Exists(strLicenseKeyFolder))
                    {
                    Directory.CreateDirectory(strLicenseKeyFolder);
                    }
                strFilename_Data = strLicenseKeyFolder + @"/" + string.Format("{0}.{1}.DATA.csv", Licensor.AssociatedLicenseKey, Licensor.AssociatedSerialNumber);
                strFilename_SETTINGS = strLicenseKeyFolder + @"/" + "__REMOTE.SETTINGS.txt";
                strFilename_STATS = strLicenseKeyFolder + @"/" + "AMAZON_STATS.txt";
                }
            }

        public static void ComposePersistedLicenseKeyFolderAndFiles_I(string strWhichApp)
            {
            ComposePersistedLicenseKeyFolderAndFiles(strWhichApp, ref LicenseKeyFolder, ref Filename_LIC, ref Filename_INFO, ref Filename_DEBUG);
            }

        public static void ComposeScanDataFolderAndFiles_I(string strWhichApp)
            {
            ComposeScanDataFolderAndFiles(strWhichApp, ref LicenseKeyFolder, ref Filename_Data, ref Filename_Settings, ref Filename_Stats);
            }


        private static OperatingSystemType? GetOperatingSystemType()
            {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                return OperatingSystemType.WinNT;
                }
            // Linux takes the macOS branch: both use '/' and LocalApplicationData
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                return OperatingSystemType.OSX;
                }
            else
                {
                // On any other platform both compose methods skip every branch, which leaves their
                // ref arguments, and so the static fields, at their previous values.
                return null;
                }
            }

        /// <summary>
        /// This overwrites any existing licence for the app. The .LIC file receives the encrypted
        /// serial number and the .INFO file receives the licence key as given. The method returns
        /// false if the product code is too short or if any step throws.
        /// </summary>
        public static bool CreateAndStore(
            string strWhichApp,
            string strLicenseKey,
            string strSerialNumber)
            {
            bool bRetVal = true;
            string strEncryptedLicenseKeyString = "";

            try
                {
                Encryptor.ProductCode = strWhichApp;
                // The length is read back from Encryptor.ProductCode after the assignment, so the
                // code that reaches the cipher is what gets checked.
                if (Encryptor.ProductCode.Length < 3)
                    {
                    return false;
                    }
                CRijndael rij = new CRijndael(Encryptor.PassPhrase, Encryptor.SaltValue);
                strSerialNumber = rij.RemoveExtraneousCharacters(strSerialNumber);
                string strEncryptedData = rij.EncryptString(strSerialNumber);
                // Surrounding whitespace and line breaks are trimmed so that the stored text
                // matches what IsValid produces from the same serial number.
                strEncryptedLicenseKeyString = strEncryptedData.Trim(new char[] { '\r', '\n', '\t', ' ' });

                ComposePersistedLicenseKeyFolderAndFiles_I(strWhichApp);
                if (!Directory.Exists(LicenseKeyFolder))
                    {
                    Directory.CreateDirectory(LicenseKeyFolder);
                    }

                // EXPLICIT DELETE (if any)
                if (File.Exists(Filename_LIC))
                    {
                    File.Delete(Filename_LIC);
                    }
                if (File.Exists(Filename_INFO))
                    {
                    File.Delete(Filename_INFO);
                    }

                // WriteLine adds a line terminator after the encrypted text, which is why IsValid
                // trims trailing '\r' and '\n' before comparing.
                using (StreamWriter writer = new StreamWriter(Filename_LIC, false))
                    {
                    writer.WriteLine(strEncryptedLicenseKeyString.ToString());
                    }
                using (StreamWriter writer2 = new StreamWriter(Filename_INFO, false))
                    {
                    writer2.WriteLine(strLicenseKey);
                    }

                // These decryptions of the new string and of the file contents run after both
                // files are written. If either one throws, the catch returns false even though the
                // files remain on disk.
                string s0 = rij.DecryptString(strEncryptedLicenseKeyString);



                using (StreamReader reader = new StreamReader(Filename_LIC))
                    {
                    string strValidKey_ACTUAL = reader.ReadToEnd();
                    strValidKey_ACTUAL = strValidKey_ACTUAL.TrimEnd('\r', '\n');
                    string Q0 = rij.DecryptString(strValidKey_ACTUAL);
                    }

                bRetVal = true;
                }
            catch (Exception E)
                {
                string strMsg;

                strMsg = string.Format("ERROR: File:{0}, Line{1}, Message: {2}", S3Utils.__FILE__(@"C:\svn_09JUL09\Nuts.Avalonia\Avalonia.Common\Local\PersistedLicenseKey.cs"), S3Utils.__LINE__(188), E.Message);

                // ShowWindowAsync is not awaited, so the method returns false while the box may
                // still be open.
                MsBox.Avalonia.MessageBoxManager
                    .GetMessageBoxStandard("PERSIST ERROR", strMsg, ButtonEnum.Ok, Icon.None, windowStartupLocation: Avalonia.Controls.WindowStartupLocation.CenterScreen)
                    .ShowWindowAsync();

                bRetVal = false;
                }

            return bRetVal;
            }


        /// <summary>
        /// The check re-derives the encrypted serial exactly as CreateAndStore does and compares it
        /// with the .LIC contents. It therefore depends on EncryptString producing the same text
        /// for the same cleaned serial. The .INFO file is not read.
        /// </summary>
        public static bool IsValid(
            string strWhichApp,
            string strSerialNumber)
            {
            bool bRetVal = true;
            string strEncryptedLicenseKeyString = "";

            try
                {
                Encryptor.ProductCode = strWhichApp;
                if (Encryptor.ProductCode.Length < 3)
                    {
                    return false;
                    }
                CRijndael rij = new CRijndael(Encryptor.PassPhrase, Encryptor.SaltValue);
                strSerialNumber = rij.RemoveExtraneousCharacters(strSerialNumber);
                string strEncryptedData = rij.EncryptString(strSerialNumber);
                strEncryptedLicenseKeyString = strEncryptedData.Trim(new char[] { '\r', '\n', '\t', ' ' });


                // Composing the paths also creates the folder on supported platforms, so a missing
                // folder is reported as not valid rather than raising an error.
                ComposePersistedLicenseKeyFolderAndFiles_I(strWhichApp);
                if (!Directory.Exists(LicenseKeyFolder))
                    {
                    return false;
                    }

                if (!File.Exists(Filename_LIC))
                    {
                    return false;
                    }

                string strLIC_CONTENTS = "";
                using (StreamReader reader = new StreamReader(Filename_LIC))
                    {
                    strLIC_CONTENTS = reader.ReadToEnd();
                    strLIC_CONTENTS = strLIC_CONTENTS.TrimEnd('\r', '\n');
                    }
                // The comparison is exact and case-sensitive. Only trailing line breaks were
                // removed from the file text, so any other change to the file makes the licence
                // invalid.
                if (!strLIC_CONTENTS.Equals(strEncryptedLicenseKeyString.ToString()))
                    {
                    return false;
                    }

                bRetVal = true;
                }
            catch (Exception E)
                {
                string strMsg;

                strMsg = string.Format("ERROR: File:{0}, Line{1}, Message: {2}", S3Utils.__FILE__(@"C:\svn_09JUL09\Nuts.Avalonia\Avalonia.Common\Local\PersistedLicenseKey.cs"), S3Utils.__LINE__(252), E.Message);

                MsBox.Avalonia.MessageBoxManager
                    .GetMessageBoxStandard("PERSIST ERROR", strMsg, ButtonEnum.Ok, Icon.None, windowStartupLocation: Avalonia.Controls.WindowStartupLocation.CenterScreen)
                    .ShowWindowAsync();

                bRetVal = false;
                }

            return bRetVal;
            }


        /// <summary>
        /// This removes the .LIC and .INFO files but keeps the folder. Files that are already
        /// missing are not treated as an error, so the method returns true.
        /// </summary>
        public static bool Delete(
            string strWhichApp)
            {
            bool bRetVal = true;

            try
                {
                ComposePersistedLicenseKeyFolderAndFiles_I(strWhichApp);

                if (File.Exists(Filename_LIC))
                    {
                    File.Delete(Filename_LIC);
                    }
                if (File.Exists(Filename_INFO))
                    {
                    File.Delete(Filename_INFO);
                    }

                bRetVal = true;
                }
            catch (Exception E)
                {
                string strMsg = string.Format("ERROR: File:{0}, Line{1}, Message: {2}", S3Utils.__FILE__(@"C:\svn_09JUL09\Nuts.Avalonia\Avalonia.Common\Local\PersistedLicenseKey.cs"), S3Utils.__LINE__(292), E.Message);

                MsBox.Avalonia.MessageBoxManager
                    .GetMessageBoxStandard("PERSIST ERROR", strMsg, ButtonEnum.Ok, Icon.None, windowStartupLocation: Avalonia.Controls.WindowStartupLocation.CenterScreen)
                    .ShowWindowAsync();

                bRetVal = false;
                }

            return bRetVal;
            }
        }
    }
