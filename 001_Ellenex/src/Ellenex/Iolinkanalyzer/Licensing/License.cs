using System.Xml.Serialization;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;

namespace Ellenex.Iolinkanalyzer.Licensing
{
    abstract class License
    {
        /// <summary>
        /// container for the signature of the license
        /// </summary>
        private byte[] _signature;
        /// <summary>
        /// container for the flag of the signature validity
        /// </summary>
        private bool _isSignatureValid;

        /// <summary>
        /// container for the list of features in the license
        /// </summary>
        [XmlArray("Features")]
        [XmlArrayItem("Feature")]
        public List<SoftwareLicenseFeature> Features = new List<SoftwareLicenseFeature>();

        /// <summary>
        /// property for the signature byte array
        /// </summary>
        public byte[] Signature
        {
            get { return _signature; }
            protected set { _signature = value; }
        }
        /// <summary>
        /// property for the flag of the signature validity
        /// </summary>
        public bool IsSignatureValid
        {
            get { return _isSignatureValid; }
            protected set { _isSignatureValid = value; }
        }

        /// <summary>
        /// creates a signature from the license content using the private key read from a file
        /// </summary>
        /// <param name="keyFile">path to the rsa private key file</param>
        public void Sign(string keyFile)
        {
            RSACryptoServiceProvider RSAalg = Licensing.LoadKeyPair(keyFile);
            Sign(RSAalg);
        }
        
        /// <summary>
        /// verifies signature using public key from file
        /// </summary>
        /// <param name="publicKeyFile">the path to the public key file</param>
        public bool VerifySignature(string publicKeyFile, bool throwOnInvalid = true)
        {
            RSACryptoServiceProvider RSAalg = Licensing.LoadKeyPair(publicKeyFile);
            
            return VerifySignature(RSAalg, throwOnInvalid);

            
        }

        /// <summary>
        /// verifies signature using public key from supplied content
        /// </summary>
        /// <param name="publicKeyString">rsa key content in string format</param>
        public bool VerifySignatureFromString(string publicKeyString, bool throwOnInvalid = true)
        {
            RSACryptoServiceProvider RSAalg = Licensing.LoadKeyFromXmlString(publicKeyString);



            return VerifySignature(RSAalg, throwOnInvalid);
            
        }

        /// <summary>
        /// signs the license using a supplied private key
        /// </summary>
        public abstract void Sign(RSACryptoServiceProvider privateKey);
        /// <summary>
        /// verifies the signature supplying the public key
        /// </summary>
        public abstract bool VerifySignature(RSACryptoServiceProvider publicKey, bool throwOnInvalid = true);



        /// <summary>
        /// empty constructor for serialize
        /// </summary>
        protected License() { }

        /// <summary>
        /// checks if a feature is licensed
        /// </summary>
        /// <returns>true when feature is marked as licensed</returns>
        public bool HasFeature(SoftwareFeatureId feature)
        {
            return Features.Exists(x => x.FeatureId == feature);
        }

        /// <summary>
        /// checks if  a feature is licensed, has valid signature, and the license did not expire
        /// </summary>
        /// <returns>true when the feature is licensed, valid, and not expired</returns>
        public bool IsFeatureValid(SoftwareFeatureId feature)
        {
            bool featureIsValid = false;

            // An unverified or failed signature makes every feature invalid, whatever its dates.
            if (IsSignatureValid)
            {
                List<SoftwareLicenseFeature> foundFeatures = Features.FindAll(x => x.FeatureId == feature);
                // Duplicate entries for one id are allowed; one unexpired entry is enough.
                foreach (var f in foundFeatures)
                {
                    if (!f.ExpirationDate.IsExpired)
                    {
                        featureIsValid = true;
                        break;
                    }
                }
            }
            else
                featureIsValid = false;


            return featureIsValid;
        }

    }
}
