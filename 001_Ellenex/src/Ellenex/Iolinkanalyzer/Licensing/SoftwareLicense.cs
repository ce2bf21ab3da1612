/*
 * A license that round-trips through XML under the root element "Lic". It carries organization
 * fields, the feature list inherited from License, and a Base64 RSA signature. GetBytes builds the
 * signed payload from the fields and each feature's bytes, and Sign and VerifySignature compute or
 * check the signature over that payload through Licensing. Signature is excluded from the payload,
 * so a license signed and then written with GetXml verifies after LoadXml. IsFeatureValid looks up
 * a feature by id and checks its expiration.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace Ellenex.Iolinkanalyzer.Licensing
{
    [XmlRootAttribute("Lic")]
    class SoftwareLicense : License
    {
        /// <summary>
        /// Empty defaults keep GetBytes from receiving null for fields that were never set.
        /// </summary>
        public string Company { get; set; } = "";
        public string Department { get; set; } = "";
        public string CompanyAddress { get; set; } = "";
        public string Signature { get; set; } = "";

        /// <summary>
        /// Field order and each feature's GetBytes output must stay the same between signing and
        /// verifying, or a correctly signed license fails verification.
        /// </summary>
        public byte[] GetBytes()
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(Encoding.UTF8.GetBytes(Company));
            bytes.AddRange(Encoding.UTF8.GetBytes(Department));
            bytes.AddRange(Encoding.UTF8.GetBytes(CompanyAddress));

            foreach (var feature in Features)
            {
                bytes.AddRange(feature.GetBytes());
            }

            return bytes.ToArray();
        }

        public string GetXml()
        {
            return WriteXmlToString(this);
        }

        public static SoftwareLicense LoadXml(string xml)
        {
            return readXmlString<SoftwareLicense>(xml);
        }

        /// <summary>
        /// Overwrites Signature; any later change to the fields or features makes it fail
        /// verification.
        /// </summary>
        public override void Sign(RSACryptoServiceProvider privateKey)
        {
            Signature = Licensing.CalcBase64Signature(GetBytes(), privateKey);
        }

        /// <summary>
        /// With throwOnInvalid set, a bad signature throws instead of returning false.
        /// </summary>
        public override bool VerifySignature(RSACryptoServiceProvider publicKey, bool throwOnInvalid = true)
        {
            bool valid = Licensing.VerifySignatureBase64(GetBytes(), Signature, publicKey);

            if (!valid & throwOnInvalid)
            {
                throw new Exception("License signature invalid!");
            }

            return valid;
        }

        /// <summary>
        /// Uses the first feature with a matching id. Throws "License missing!" or "License
        /// Expired!" when throwOnInvalid is set and otherwise returns false; the signature is not
        /// checked here.
        /// </summary>
        public bool IsFeatureValid(SoftwareFeatureId featureId, bool throwOnInvalid = true)
        {
            bool isValid;
            if (Features.Exists(x => x.FeatureId == featureId))
            {
                if (Features.Find(x => x.FeatureId == featureId).ExpirationDate.IsExpired)
                {
                    isValid = false;
                    if (throwOnInvalid)
                    {
                        throw new Exception("License Expired!");
                    }
                }
                else
                {
                    isValid = true;
                }
            }
            else
            {
                isValid = false;
                if (throwOnInvalid)
                {
                    throw new Exception("License missing!");
                }
            }

            return isValid;
        }

        #region XML Serialization

        /// <summary>
        /// Read an XML file and return the object
        /// </summary>
        /// <typeparam name="T">Type of Object Root</typeparam>
        /// <param name="text">Xml text</param>
        /// <returns>XML Object Root</returns>
        private static T readXmlString<T>(string text)
        {
            T retval;
            XmlSerializer xmlSer = new XmlSerializer(typeof(T));

            using (TextReader reader = new StringReader(text))
            {
                retval = (T)xmlSer.Deserialize(reader);
            }

            return retval;
        }

        private static string WriteXmlToString<T>(T t, XmlSerializerNamespaces namespaces, bool omitXmlDeclaration)
        {
            var xmlStream = new MemoryStream();
            WriteXml(xmlStream, t, namespaces, omitXmlDeclaration);
            // Serializing leaves the stream position at the end, so it is rewound before reading
            // the text back.
            xmlStream.Seek(0, SeekOrigin.Begin);
            return new StreamReader(xmlStream).ReadToEnd();
        }

        private static string WriteXmlToString<T>(T t)
        {
            // Mapping the empty prefix to the empty namespace keeps the xsi and xsd namespace
            // attributes off the root element, and with the declaration omitted the output begins
            // at the Lic element.
            var ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            return WriteXmlToString(t, ns, true);
        }

        private static void WriteXml<T>(Stream stream, T t, XmlSerializerNamespaces namespaces, bool omitXmlDeclaration)
        {
            XmlSerializer xmlSer = new XmlSerializer(typeof(T));
            var settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = omitXmlDeclaration;
            settings.Indent = true;
            XmlWriter xmlwriter = XmlWriter.Create(stream, settings);
            xmlSer.Serialize(xmlwriter, t, namespaces);
        }

        #endregion
    }
}
