namespace UsabilityStudio.Classes
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Encrypts the bug report's payload with the scheme DiagnosticsHelper.Decrypt reverses:
    /// Triple DES in ECB mode with PKCS7 padding, keyed by the MD5 of the same key phrase, as Base64.
    /// </summary>
    public static class CryptoHelper
    {
        public static string Encrypt(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            using (MD5 md5 = MD5.Create())
            using (TripleDES tripleDes = TripleDES.Create())
            {
                tripleDes.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(DiagnosticsHelper.KeyPhrase));
                tripleDes.Mode = CipherMode.ECB;
                tripleDes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform encryptor = tripleDes.CreateEncryptor())
                {
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
                }
            }
        }
    }
}
