using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Avalonia.Common
{
    /// <summary>
    ///  CRijndael encrypts and decrypts text with Rijndael (AES).
    ///     The key and the IV are derived from the pass phrase and the salt value,
    ///     so the same text always gives the same cipher text (Base64).
    /// </summary>
 public class CRijndael : Encryptor
 {
  private static int s_iKeyIterations = 1000;
  private byte[] m_aucKey;
  private byte[] m_aucIV;

  /// <summary>
  /// Constructor
  /// </summary>
  /// <param name="strPassPhrase"></param>
  /// <param name="strSaltValue"></param>
  public CRijndael(string strPassPhrase, string strSaltValue) : base(strPassPhrase, strSaltValue)
  {
   byte[] aucDerived = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(m_strPassPhrase), Encoding.UTF8.GetBytes(m_strSaltValue),
                                                 s_iKeyIterations, HashAlgorithmName.SHA256, 48);
   m_aucKey = aucDerived.Take(32).ToArray();
   m_aucIV  = aucDerived.Skip(32).ToArray();
  }

  /// <summary>
  /// Encrypt UTF-8 text, the result is Base64.
  /// </summary>
  public string EncryptString(string strPlainText)
  {
   using (Aes aes = Aes.Create())
   {
    aes.Key = m_aucKey;
    return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(strPlainText), m_aucIV));
   }
  }

  /// <summary>
  /// Decrypt Base64 text made by EncryptString.
  /// </summary>
  public string DecryptString(string strCipherText)
  {
   using (Aes aes = Aes.Create())
   {
    aes.Key = m_aucKey;
    return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(strCipherText), m_aucIV));
   }
  }

  public override void abstractMethod()
  {
  }
 }
}
