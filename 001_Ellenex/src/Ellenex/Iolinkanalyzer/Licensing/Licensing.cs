/*
 * RSA signing helpers for licenses. Key pairs are generated and written as XML, loaded back from
 * XML text or a file, and used to sign or verify byte arrays with a SHA-1 hash. The Base64
 * wrappers let a signature be stored as text. GetEmbeddedPubkey reads the public key shipped as a
 * resource inside the assembly so it can be passed to LoadKeyFromXmlString for verification.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Ellenex.Iolinkanalyzer.Licensing
{
    class Licensing
    {

        public const int FIRST_FW_WITH_LICENSE = 0x10EF0;
        public const string FIRST_FW_WITH_LICENSE_STRING = "1.15.0";

        /// <summary>
        /// Writes prefix + "_public.xml" and prefix + "_private.xml" into directory, overwriting
        /// existing files; only the private file holds the private parameters, because of
        /// ToXmlString(true).
        /// </summary>
        public static void CreateKeyPairs(string directory, string filePrefix="")
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024);

            string privkey = rsa.ToXmlString(true);
            string pubkey = rsa.ToXmlString(false);

            File.WriteAllText(
                System.IO.Path.Combine(directory, filePrefix + "_public.xml"),
                pubkey);

            File.WriteAllText(
                System.IO.Path.Combine(directory, filePrefix + "_private.xml"),
                privkey);
        }

        public static RSACryptoServiceProvider LoadKeyFromXmlString(string key)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(key);
            return rsa;
        }

        /// <summary>
        /// Same as LoadKeyFromXmlString but reads the XML from a file; the key can sign only if
        /// that XML includes the private parameters.
        /// </summary>
        public static RSACryptoServiceProvider LoadKeyPair(string file)
        {
            string content = File.ReadAllText(file);
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(content);
            return rsa;
        }

        /// <summary>
        /// privateKey must contain private parameters, otherwise SignData throws a
        /// CryptographicException.
        /// </summary>
        public static byte[] CalcSignature(byte[] input, RSACryptoServiceProvider privateKey)
        {
            return privateKey.SignData(input, new SHA1CryptoServiceProvider());

        }

        /// <summary>
        /// A mismatch returns false rather than throwing.
        /// </summary>
        public static bool VerifySignature(byte[] input, byte[] signature, RSACryptoServiceProvider publicKey)
        {
            return publicKey.VerifyData(input, new SHA1CryptoServiceProvider(), signature);
        }

        // Helper functions
        public static string CalcBase64Signature(byte[] input, RSACryptoServiceProvider privateKey)
        {
            return Convert.ToBase64String(CalcSignature(input, privateKey));
        }

        public static bool VerifySignatureBase64(byte[] input, string signature, RSACryptoServiceProvider publicKey)
        {
            // Convert.FromBase64String throws FormatException on malformed text, so such a
            // signature surfaces as an exception rather than as false.
            byte[] decSignature = Convert.FromBase64String(signature);
            return VerifySignature(input, decSignature, publicKey);
        }

        /// <summary>
        /// Returns the first resource whose name contains the public key file name, decoded as
        /// UTF-8, or an empty string when no resource matches.
        /// </summary>
        public static string GetEmbeddedPubkey()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            var ressourceName = assembly.GetManifestResourceNames();
            for (int i = 0; i < ressourceName.Length; i++)
            {
                if (ressourceName[i].Contains("ellenex_public.xml"))
                {
                    Stream stream = assembly.GetManifestResourceStream(ressourceName[i]);
                    byte[] fileContent = new byte[stream.Length];
                    stream.Read(fileContent, 0, fileContent.Length);

                    return Encoding.UTF8.GetString(fileContent);
                }
            }

            return "";
        }



    }
}
