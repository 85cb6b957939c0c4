/*
 * Decrypts a Base64 string with AES under a fixed key and returns the plaintext as UTF-8 text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SelreTo
{
    public class AesEncrypt
    {
        //与页面端约定的密钥(AES-128-CBC, PKCS7, 向量同密钥)
        private const string Key = "SelreToIndiDocX!";

        //解密服务器信息 "server,port,dir,user,password,sid"
        public static string Decrypt(string str)
        {
            // Invalid Base64 throws FormatException here, and a wrong key or altered data
            // typically fails the padding check with CryptographicException; neither is caught.
            byte[] cipher = Convert.FromBase64String(str);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(Key);
                aes.IV = Encoding.UTF8.GetBytes(Key);
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // The whole cipher text is processed in one call, so its length must be a
                    // multiple of 16 bytes.
                    byte[] plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
