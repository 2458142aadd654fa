/*
 * Signs and verifies text with RSA over a SHA-256 digest, and also gives a Base64 SHA-256 hash of
 * text. Text is always hashed as its UTF-8 bytes and signatures travel as Base64 strings, so
 * signer and verifier must agree on both. SignContent and VerifySignature each load their key
 * through GetRSAProviderFromPem. That method parses the PEM with BouncyCastle and imports it into
 * a new RSACryptoServiceProvider, which the callers dispose when done.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers
{
    public class CryptographyHelper
    {
        /// <summary>
        /// Signs with PKCS#1 v1.5 padding over the SHA-256 digest of the content, so the PEM must
        /// hold a private key.
        /// </summary>
        public static string SignContent(string content, string PrivateKeyPem)
        {
            var signature = new byte[0];
            using (var hasher = SHA256.Create())
            {
                using (var rsa = GetRSAProviderFromPem(PrivateKeyPem))
                {
                    var signatureFormatter = new RSAPKCS1SignatureFormatter(rsa);
                    signatureFormatter.SetHashAlgorithm("SHA256");
                    signature = signatureFormatter.CreateSignature(hasher.ComputeHash(Encoding.UTF8.GetBytes(content)));
                }
            }
            return Convert.ToBase64String(signature);
        }


        /// <summary>
        /// Returns false when the signature does not match the content, but a signature string that
        /// is not valid Base64 makes Convert.FromBase64String throw instead.
        /// </summary>
        public static bool VerifySignature(string signature, string content, string PublicKeyPem)
        {
            bool result;
            using (var hasher = SHA256.Create())
            {
                using (var rsa = GetRSAProviderFromPem(PublicKeyPem))
                {
                    result = rsa.VerifyHash(hasher.ComputeHash(Encoding.UTF8.GetBytes(content)), "SHA256", Convert.FromBase64String(signature));
                }
            }
            return result;
        }


        public static string SHA256Hash(string content)
        {
            using (var hasher = SHA256.Create())
            {
                return Convert.ToBase64String(hasher.ComputeHash(Encoding.UTF8.GetBytes(content)));
            }
        }


        /// <summary>
        /// Takes a PEM block that BouncyCastle parses as bare RSA private parameters, a key pair or
        /// a public key, and returns a provider holding that key.
        /// </summary>
        public static RSACryptoServiceProvider GetRSAProviderFromPem(string pemstr)
        {
            // An ephemeral key means the provider does not persist a key container for the
            // imported key.
            var cspParams = new CspParameters
            {
                Flags = CspProviderFlags.CreateEphemeralKey
            };

            var rsaKey = new RSACryptoServiceProvider(cspParams);

            Func<RSACryptoServiceProvider, RsaKeyParameters, RSACryptoServiceProvider> getpublickey = (rcsp, rkp) =>
            {
                RSAParameters rsaparams = DotNetUtilities.ToRSAParameters(rkp);
                rcsp.ImportParameters(rsaparams);
                return rsaKey;
            };

            Func<RSACryptoServiceProvider, RsaPrivateCrtKeyParameters, RSACryptoServiceProvider> getprivatekey = (rcsp, rkp) =>
            {
                RSAParameters rsaparams = DotNetUtilities.ToRSAParameters(rkp);
                rcsp.ImportParameters(rsaparams);
                return rsaKey;
            };

            var keypair = new PemReader(new StringReader(pemstr)).ReadObject();

            if (keypair is RsaPrivateCrtKeyParameters)
            {
                return getprivatekey(rsaKey, (RsaPrivateCrtKeyParameters)keypair);
            }

            // Bare private parameters were handled above, so reflection tells the rest apart: a
            // key pair exposes a Private property and a public key does not.
            if (keypair.GetType().GetProperty("Private") == null)
            {
                var publickey = (RsaKeyParameters)keypair;
                return getpublickey(rsaKey, publickey);
            }
            else
            {
                var privatekey = (RsaPrivateCrtKeyParameters)((AsymmetricCipherKeyPair)keypair).Private;
                return getprivatekey(rsaKey, privatekey);
            }
        }
    }

}
