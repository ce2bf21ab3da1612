using System.Xml.Serialization;
using System.Security;
using System;
using System.Collections.Generic;

namespace Ellenex.Iolinkanalyzer.Licensing
{
    

    [XmlRoot("Feature")]
    /// <summary>
    /// Serializable copy of SoftwareFeature class
    /// </summary>
    class SoftwareLicenseFeature
    {
        [XmlAttribute("Id")]
        public SoftwareFeatureId FeatureId { get; set; }
      
        [XmlElement("Exp")]
        public FeatureExpirationDate ExpirationDate { get; set; } = new FeatureExpirationDate();



        /// <summary>
        /// empty constructor for serializing
        /// </summary>
        public SoftwareLicenseFeature() { }
        public SoftwareLicenseFeature(SoftwareFeatureId featureId)
        {
            this.FeatureId = featureId;
        }
        public SoftwareLicenseFeature(SoftwareFeatureId featureId, DateTime expirationDate)
        {
            this.FeatureId = featureId;
            this.ExpirationDate = new FeatureExpirationDate(expirationDate);
        }
        public SoftwareLicenseFeature(SoftwareFeatureId featureId, int year, int month, int day)
        {
            this.FeatureId = featureId;
            this.ExpirationDate = new FeatureExpirationDate(year,month,day);
        }


        /// <summary>
        /// provides the license as a byte array
        /// </summary>
        /// <returns>license as byte[] </returns>
        public byte[] GetBytes()
        {
            List<byte> returnBytes = new List<byte>();
            // The id is written as two bytes, so ids above 65535 lose their high bits.
            returnBytes.AddRange(BitConverter.GetBytes((ushort)FeatureId));
            returnBytes.AddRange(ExpirationDate.GetBytes());
           
            return returnBytes.ToArray();
        }

        /// <summary>
        /// provides a string that lists the features with name and expiration date, also points out expired featured licenses
        /// </summary>
        /// <returns>string formatted license details</returns>
        public override string ToString()
        {
           // Shows the numeric id padded to two digits, the name left-aligned in 18 characters,
           // then the date text.
           return string.Format("[{0:00}] {1,-18}\tExpiration: {2}",(int)FeatureId,FeatureId,ExpirationDate);
        }
    }
}
