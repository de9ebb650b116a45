using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Avalonia.Common
{
    /// <summary>
    ///  Encryptor is an absract base class, and contains some common functions
    ///     This class cannot be instantiated.
    /// </summary>
 public abstract class Encryptor
 {
  //
  // Security Secret keys
  //
  // EDIT THESE VALUES BEFORE COMPILING
  // 0000-9999
  private static int s_iSelsavoLandavoPassPhrase = 9394;
  private static int s_iSelsavoLandavoSaltValue  = 9493;

  private static string s_strProductCode = "My Favorite App";

  public static string ProductCode
  {
   set { s_strProductCode = value; }
   get { return s_strProductCode; }
  }

  // This PassPhrase member allows you to view the string that is being sent as the PassPhrase
  public static string      PassPhrase  { get { return "_"+ProductCode + s_iSelsavoLandavoPassPhrase + ProductCode+"_" ; } }

  // this VALUE allows you to view the string that is being sent as the VALUE
  public static string      SaltValue   { get { return ProductCode+"_"+s_iSelsavoLandavoSaltValue + "_" +ProductCode; } }
  public string             m_strPassPhrase;
  public string             m_strSaltValue;
  private MD5CryptoServiceProvider     m_hashmd5;                            // md5 Byte Array...
  private byte[]            m_pwdhash;
  public TripleDESCryptoServiceProvider m_des;

  /// <summary>
  /// Constructor
  /// </summary>
  /// <param name="strPassPhrase"></param>
  /// <param name="strSaltValue"></param>
  public Encryptor(string strPassPhrase, string strSaltValue)
  {
   m_strPassPhrase = strPassPhrase;
   m_strSaltValue = strSaltValue;
   m_hashmd5 = new MD5CryptoServiceProvider();                                // Byte Arrays...
   m_pwdhash = m_hashmd5.ComputeHash(Encoding.ASCII.GetBytes(m_strPassPhrase));  // ComputeHash - returns byte array  
   m_hashmd5.Dispose();
   m_hashmd5 = null;
   m_des     = new TripleDESCryptoServiceProvider();
   m_des.Key = m_pwdhash;
   m_des.Mode= CipherMode.ECB;
  }

  /// <summary>
  /// Convert ASCII text to Hexadecimal representation.
  /// </summary>
  /// <param name="Data">Data represented in ASCII Text.</param>
  /// <returns>Returns a string representing
  /// the Hexadecimal representation of the input
  /// string.
  /// </returns>
  public string AsciiToHexadecimal(string Data)
  {
   char[] values       = Data.ToCharArray();
   string MyBinarystr  = "";
   string Hexadecimal  = "";
   string strSpace     = " ";

   

   foreach (char letter in values)
   { // Get the integral value of the character.
    string strInt  = Convert.ToString(Convert.ToInt32(letter),2);
    string strHexa = Convert.ToString(Convert.ToInt32(letter),16).PadLeft(2, '0');

    MyBinarystr  = MyBinarystr + strInt+strSpace;
    Hexadecimal  = Hexadecimal + strHexa+strSpace;
   }

   
   return Hexadecimal;
  }

  /// <summary>
  /// Convert Hexadecimal text to ASCII representation.
  /// </summary>
  /// <param name="Data">Data represented in Hexadecimal Text.</param>
  /// <returns>Returns a string representing
  /// the ASCII representation of the input
  /// string.
  /// </returns>
  public string HexadecimalToAscii(string Data)
  {
   string strModifiedData = Data;

   // remove spaces from the String
   strModifiedData = strModifiedData.Replace(" ", "");

   // Plaintext that is asciii based.
   string AscciBased = "";

   // Take by groups of 2 characters.
   for (; strModifiedData.Length > 0; strModifiedData = strModifiedData.Substring(2, strModifiedData.Length - 2))
   {
    AscciBased += Convert.ToChar(Convert.ToUInt32(strModifiedData.Substring(0, 2), 16)).ToString();
   }

   return AscciBased;
  }

  /// <summary>
  ///  Get rid of extraneous characters in a string
  ///   Note:
  ///      The License Key will be something like this:
  ///         A219 D1A6 4ECF 98EC F08C
  ///      and we should get rid of spaces and hypens and make all characters upper case.
  /// </summary>
  /// <param name="strMyString"></param>
  /// <returns></returns>
  public string RemoveExtraneousCharacters(string strMyString)
  {
   strMyString = strMyString.ToUpper();
   strMyString = strMyString.Replace(" ", "");
   strMyString = strMyString.Replace("-", "");
   strMyString = strMyString.Replace("/", "");
   strMyString = strMyString.Replace("\\", "");
   strMyString = strMyString.Replace("@", "");
   strMyString = strMyString.Replace("#", "");
   strMyString = strMyString.Replace("$", "");
   strMyString = strMyString.Replace("%", "");
   strMyString = strMyString.Replace("&", "");
   strMyString = strMyString.Replace("*", "");
   strMyString = strMyString.Replace("(", "");
   strMyString = strMyString.Replace(")", "");
   strMyString = strMyString.Replace("+", "");
   strMyString = strMyString.Replace("[", "");
   strMyString = strMyString.Replace("]", "");
   strMyString = strMyString.Replace("|", "");
   strMyString = strMyString.Replace(":", "");
   strMyString = strMyString.Replace(";", "");
   strMyString = strMyString.Replace(".", "");
   strMyString = strMyString.Replace(",", "");
   strMyString = strMyString.Replace("<", "");
   strMyString = strMyString.Replace(">", "");
   strMyString = strMyString.Replace("?", "");
   return strMyString;
  }
  
  
  abstract public void abstractMethod();		   
 }
}
