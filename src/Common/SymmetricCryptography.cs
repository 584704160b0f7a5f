/*
 * Encrypts and decrypts strings and byte arrays with AES in CBC mode, using a 128-bit key and
 * block and ISO10126 padding. String input is converted to UTF-8 and the ciphertext to Base64,
 * which can also be URL-encoded. The static methods each create a new instance and pass a fixed
 * Base64 key and IV to the instance methods. Each instance method loads that key and IV into the
 * shared cipher through PrepareCipher before it creates a transform, so the key and IV made in the
 * constructor are replaced.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace QuaneVo.Api.Common
{
    public class SymmetricCryptography
    {
        /// <summary>
        /// Each call to PrepareCipher changes this cipher's Key and IV, so a transform uses the
        /// pair set by the most recent call.
        /// </summary>
        private AesCryptoServiceProvider cipher;
        private string key;
        private string initializationVector;

        public SymmetricCryptography()
        {
            cipher = new AesCryptoServiceProvider();
            cipher.KeySize = 128;
            cipher.BlockSize = 128;
            // Padding always fills the last block, so the ciphertext length is the next multiple
            // of 16: 5 bytes become 16, and 16 bytes become 32, which is 44 Base64 characters.
            cipher.Padding = PaddingMode.ISO10126;
            cipher.Mode = CipherMode.CBC;
            cipher.GenerateKey();
            cipher.GenerateIV();
            key = Convert.ToBase64String(cipher.Key);
            initializationVector = Convert.ToBase64String(cipher.IV);
        }

        public string EncryptData(string dataToEncrypt,string key,string initializationVector,bool urlEncode=false)
        {
            PrepareCipher(key, initializationVector);

            ICryptoTransform encryptionTransform = cipher.CreateEncryptor();
            byte[] plaintext = Encoding.UTF8.GetBytes(dataToEncrypt);
            string encryptedText= Convert.ToBase64String(encryptionTransform.TransformFinalBlock(plaintext, 0, plaintext.Length));
            // Base64 can contain '+', '/' and '=', which URL encoding escapes; DecryptData with
            // urlDecode set reverses this.
            if (!urlEncode)
            {
                return encryptedText;
            }
            else
            {
                return HttpUtility.UrlEncode(encryptedText);
            }
        }

        private string DecryptData(string dataToDecrypt, string key, string initializationVector, bool urlDecode)
        {
            // Empty or whitespace input throws before the cipher is touched.
            if (string.IsNullOrWhiteSpace(dataToDecrypt))
            {
                throw new Exception("Error decrypting data");
            }
            PrepareCipher(key, initializationVector);

            ICryptoTransform decryptionTransform = cipher.CreateDecryptor();
            byte[] encrpytedData = Convert.FromBase64String(urlDecode?HttpUtility.UrlDecode(dataToDecrypt):dataToDecrypt);
            // If the key, IV or data don't match, this can throw CryptographicException when the
            // padding is invalid.
            byte[] plainText = decryptionTransform.TransformFinalBlock(encrpytedData, 0, encrpytedData.Length);
            return Encoding.UTF8.GetString(plainText);
        }

        private byte[] EncryptData(byte[] dataToEncrypt, string key, string initializationVector)
        {
            PrepareCipher(key, initializationVector);
            ICryptoTransform encryptionTransform = cipher.CreateEncryptor();
            return encryptionTransform.TransformFinalBlock(dataToEncrypt, 0, dataToEncrypt.Length);
        }

        private byte[] DecryptData(byte[] dataToDecrypt, string key, string initializationVector)
        {
            PrepareCipher(key, initializationVector);
            ICryptoTransform decryptionTransform = cipher.CreateDecryptor();
            return decryptionTransform.TransformFinalBlock(dataToDecrypt, 0, dataToDecrypt.Length);
        }

        private void PrepareCipher(string key, string initializationVector)
        {
            // The IV must decode to 16 bytes, the block size, or the assignment throws.
            cipher.Key = Convert.FromBase64String(key);
            cipher.IV = Convert.FromBase64String(initializationVector);
        }



        /// <summary>
        /// A new instance per call means no cipher state is shared between calls.
        /// </summary>
        public static string EncryptData(string data,bool urlEncode=false)
        {
            SymmetricCryptography obj = new SymmetricCryptography();
            return obj.EncryptData(data, "n3cwrpkdGfva9G5Z7Ecxsg==", "SxrOSv0LxG73Y2n1CtRy6g==", urlEncode);
        }
        public static string DecryptData(string data, bool urlDecode=false)
        {
            SymmetricCryptography obj = new SymmetricCryptography();
            return obj.DecryptData(data, "n3cwrpkdGfva9G5Z7Ecxsg==", "SxrOSv0LxG73Y2n1CtRy6g==", urlDecode);
        }
        /// <summary>
        /// These overloads skip UTF-8 and Base64 conversion and return the raw ciphertext.
        /// </summary>
        public static byte[] EncryptData(byte[] data)
        {
            SymmetricCryptography obj = new SymmetricCryptography();
            return obj.EncryptData(data, "n3cwrpkdGfva9G5Z7Ecxsg==", "SxrOSv0LxG73Y2n1CtRy6g==");
        }
        public static byte[] DecryptData(byte[] data)
        {
            SymmetricCryptography obj = new SymmetricCryptography();
            return obj.DecryptData(data, "n3cwrpkdGfva9G5Z7Ecxsg==", "SxrOSv0LxG73Y2n1CtRy6g==");
        }
    }
}
