using System.Security.Cryptography;
using System.Collections.Generic;
using System;
using System.Linq;
using System.IO;

namespace Ellenex.Iolinkanalyzer.Licensing
{
    class HardLicense : License
    {
        private UInt64 _deviceSerialNumber;

        public HardLicense(UInt64 deviceSerialNumber)
        {
            this._deviceSerialNumber = deviceSerialNumber;

        }
        public HardLicense(string deviceSerialNumber)
        {
            // The string is parsed as hexadecimal; invalid digits or values above 64 bits throw.
            this._deviceSerialNumber = Convert.ToUInt64(deviceSerialNumber,16);
        }

        /// <summary>
        /// serializes a license file containing features and expiration dates and rsa signature 
        /// </summary>
        public byte[] Serialize()
        {
            List<byte> finalBytes = new List<byte>();

            finalBytes.Add((byte)1); //version is 1


            finalBytes.AddRange(serializeContent());

            // A signature of any other length would make the file fail the exact length check in
            // ParseFromBytes, so it is rejected here instead of being written.
            if (this.Signature.Length == 128)
                finalBytes.AddRange(this.Signature);
            else
                throw new InvalidDataException("signature has unexpected length");

            return finalBytes.ToArray();
        }

        /// <summary>
        /// signs the license using the supplied private key
        /// </summary>
        /// <param name="privateKey">private key object</param>
        public override void Sign(RSACryptoServiceProvider privateKey)
        {
            List<byte> data = new List<byte>();
            data.AddRange(this.serializeContent());
            // The device serial number is signed but never stored in the file, so a licence only
            // verifies when built for the same device number.
            data.AddRange(BitConverter.GetBytes(this._deviceSerialNumber));
            Signature = Licensing.CalcSignature(data.ToArray(), privateKey);
            IsSignatureValid = true;
        }
        /// <summary>
        /// verifies the signature of the license using the public key
        /// </summary>
        /// <param name="publicKey">public key object used for signature verification</param>
        /// <param name="throwOnInvalid">throws Exception when signature invalid</param>
        /// <returns>true when signature is valid</returns>
        /// <exception cref="Exception">license not signed or signature invalid</exception>
        public override bool VerifySignature(RSACryptoServiceProvider publicKey, bool throwOnInvalid = true)
        {
            bool signatureIsValid = false;
            if(this.Signature!=null)
            {
                List<byte> data = serializeContent();
                // Verification rebuilds the same byte sequence as Sign, so content order and
                // encoding must stay identical in both methods and in serializeContent.
                data.AddRange(BitConverter.GetBytes(this._deviceSerialNumber));

                signatureIsValid = Licensing.VerifySignature(data.ToArray(), this.Signature, publicKey);
                // The flag is overwritten on every verification, so a failed check after a
                // successful Sign clears it.
                this.IsSignatureValid = signatureIsValid;

                if (!signatureIsValid && throwOnInvalid)
                    throw new Exception("License signature invalid!");
            } else
            {
                if(throwOnInvalid)
                    throw new Exception("License not signed!");

                // Without a signature the flag is cleared even when the call throws first only if
                // throwOnInvalid is false.
                this.IsSignatureValid = false;
            }

            return signatureIsValid;
        }

        /// <summary>
        /// deserializes a license file with the features and signature from a supplied byte array
        /// </summary>
        public void ParseFromBytes(byte[] bytes)
        {
            int currentPos = 0;

            List<SoftwareLicenseFeature> loadedFeatures = new List<SoftwareLicenseFeature>();

            // Malformed input never throws here; it leaves an empty feature list and an empty
            // signature, which VerifySignature then reports as invalid.
            if (bytes.Length < 2)
            {
                Features = new List<SoftwareLicenseFeature>();
                Signature = new byte[] { };
                return;
            }



            byte version = bytes[currentPos++];
            if (version != 1)
            {
                Features = new List<SoftwareLicenseFeature>();
                Signature = new byte[] { };
                return;
            }

            // The count is a single byte, so at most 255 features can be read; serializeContent
            // truncates a larger count to its low byte.
            int noOfFeatures = bytes[currentPos++];
            //sig length is 128 bytes +
            //1 byte Number or Features +
            //n * (2 bytes unit16 for feature ID + 2 byte uint16 for exp year + 1 byte month + 1 byte day + 1 byte padding)
            if (bytes.Length != 2 + noOfFeatures * 7 + 128)
            {
                Features = new List<SoftwareLicenseFeature>();
                Signature = new byte[] { };
                return;
            }

            for (int i = 0; i < noOfFeatures; i++)
            {
                ushort id = BitConverter.ToUInt16(bytes, currentPos);
                currentPos += 2;

                int expYear = BitConverter.ToUInt16(bytes, currentPos);
                currentPos += 2;

                int expMonth = (byte)bytes[currentPos++];
                int expDay = (byte)bytes[currentPos++];

                currentPos++; //padding

                var feature = new SoftwareLicenseFeature((SoftwareFeatureId)id, expYear, expMonth, expDay);

                loadedFeatures.Add(feature);

            }

            // The remaining 128 bytes are the signature, guaranteed by the length check above.
            var sigBytesEnum = bytes.Skip(currentPos);

            this.Features = loadedFeatures;
            this.Signature = sigBytesEnum.ToArray();
        }

        /// <summary>
        /// uses a serializable subclass to serialize specific parts of the license file for signing and signature verification
        /// </summary>
        /// <returns>byte representation of the license file</returns>
        private List<byte> serializeContent()
        {
            //This excludes the signature part

            List<byte> dataBytes = new List<byte>();

            // Layout per feature is 7 bytes: id (2), year (2), month (1), day (1), one zero
            // padding byte; multi-byte values use the machine byte order of BitConverter.
            dataBytes.Add((byte)Features.Count); //number of features


            foreach (SoftwareLicenseFeature feature in this.Features)
            {
                dataBytes.AddRange(BitConverter.GetBytes((ushort)feature.FeatureId));
                dataBytes.AddRange(BitConverter.GetBytes((ushort)feature.ExpirationDate.Year));
                dataBytes.Add((byte)feature.ExpirationDate.Month);
                dataBytes.Add((byte)feature.ExpirationDate.Day);
                dataBytes.Add(0); //padding
            }

            return dataBytes;
        }

        /// <summary>
        /// generates a string based on the device serial number and the features in this license
        /// </summary>
        /// <returns>file name of the license file</returns>
        public string BuildLicenseFilename()
        {
            //SN of device is available and used for license file name
            string fileNameBase = this._deviceSerialNumber.ToString("X16");
            // The first four hex digits of the 16-digit serial are dropped, so two serials
            // differing only there produce the same file name.
            string fileName = fileNameBase.Substring(4, 4) + "-" + fileNameBase.Substring(8, 4) + "-" + fileNameBase.Substring(12);
            string fileExtension = "";

            //features
            foreach (var f in this.Features)
            {
                // Example: features 1 and 12 add "-01-12" before ".lic".
                fileExtension += string.Format("-{0:00}", (int)f.FeatureId);
            }

            fileExtension += ".lic";

            return fileName + fileExtension;
        }
    }
}
