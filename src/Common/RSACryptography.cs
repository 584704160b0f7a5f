using System.Security.Cryptography;
using System.Text;
using System;
namespace QuaneVo.Api.Common {
    /// <summary>
    /// Wraps one RSA key pair held in a named machine-level key container, so every instance on the
    /// same machine works with the same keys.
    /// </summary>
    public class RSACryptography
    {
        #region Private Members

        private const int PROVIDER_RSA_FULL = 1;
        private const string CONTAINER_NAME = "SpiderContainer";

        private RSACryptoServiceProvider rsa;

        private string publicKey, privateKey;

        #endregion

        #region Constructor

        public RSACryptography()
        {
            CspParameters cspParams = new CspParameters(PROVIDER_RSA_FULL);

            cspParams.KeyContainerName = CONTAINER_NAME;
            // Machine key store rather than the user profile, so the container is shared by all
            // accounts on the machine.
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
            cspParams.ProviderName = "Microsoft Strong Cryptographic Provider";

            rsa = new RSACryptoServiceProvider(cspParams);

            // Both exports are taken here, so these properties give the container's own keys.
            publicKey = rsa.ToXmlString(false);
            privateKey = rsa.ToXmlString(true);
        }
        #endregion

        #region Encryption
        /// <summary>
        /// Encrypt some text and return it as a Base64 string.
        /// </summary>
        public string EncryptData(string dataToEncrypt, string publicKey)
        {
            // The key goes into a provider of its own, so the container's key is left as it is.
            var keyRsa = new RSACryptoServiceProvider();
            keyRsa.FromXmlString(publicKey);

            var encodedText = Encoding.UTF8.GetBytes(dataToEncrypt);
            // False selects PKCS#1 v1.5 padding; DecryptData must use the same padding. Input
            // length is limited by the key size, so long text throws here.
            var encryptedText = keyRsa.Encrypt(encodedText, false);

            return Convert.ToBase64String(encryptedText);
        }

        /// <summary>
        /// Decrypt a Base64 string produced by EncryptData.
        /// </summary>
        public string DecryptData(string dataToDecrypt, string privateKey)
        {
            var encryptedText = Convert.FromBase64String(dataToDecrypt);

            // Needs a key with private parameters; a public-only key XML makes Decrypt throw.
            var keyRsa = new RSACryptoServiceProvider();
            keyRsa.FromXmlString(privateKey);

            var finalText = keyRsa.Decrypt(encryptedText, false);

            return Encoding.UTF8.GetString(finalText);
        }
        #endregion

        public string PublicKey
        {
            get { return publicKey; }
        }
        public string PrivateKey
        {
            get { return privateKey; }
        }
    }
}
