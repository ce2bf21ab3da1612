/*
 * Holds an expiration date as separate year, month and day XML attributes, with all three zero
 * meaning perpetual. IsExpired checks non-perpetual dates against the local clock, ToString joins
 * the date text with that check, and GetBytes packs the parts into six bytes.
 */
using System.Xml.Serialization;
using System;
using System.Collections.Generic;

namespace Ellenex.Iolinkanalyzer.Licensing
{
    class FeatureExpirationDate
    {
        /// <summary>
        /// Year of expiration
        /// </summary>
        [XmlAttribute]
        public int Year { get; set; }
        /// <summary>
        /// Month of expiration
        /// </summary>
        [XmlAttribute]
        public int Month { get; set; }
        /// <summary>
        /// day of expiration
        /// </summary>
        [XmlAttribute]
        public int Day { get; set; }

        /// <summary>
        /// Converts the contents of the class into a byte array
        /// </summary>
        /// <returns>returns the byte array containing the expiration date information</returns>
        public byte[] GetBytes()
        {
            List<byte> returnBytes = new List<byte>();
            // Year takes two bytes in the machine's byte order; month and day below are each cut
            // to one byte, then widened to two bytes, so the array is always six bytes long.
            returnBytes.AddRange(BitConverter.GetBytes((UInt16)Year));
            returnBytes.AddRange(BitConverter.GetBytes((Int16)(byte)Month));
            returnBytes.AddRange(BitConverter.GetBytes((Int16)(byte)Day));

            return returnBytes.ToArray();
        }

        public FeatureExpirationDate() { }
        public FeatureExpirationDate(int year, int month, int day)
        {
            this.Year = year;
            this.Month = month;
            this.Day = day;
        }
        public FeatureExpirationDate(DateTime expDate)
        {
            this.Year = expDate.Year;
            this.Month = expDate.Month;
            this.Day = expDate.Day;
        }

        public bool IsExpired
        {
            get
            {
                if (IsPerpetual)
                    return false;

                // The date falls at midnight, so on the expiry day itself any moment after 00:00
                // local time already counts as expired; parts that make no real date cause the
                // DateTime constructor to throw.
                DateTime expirationDate = new DateTime(this.Year, this.Month, this.Day);
                //if expiration is earlier than now: expired
                return (expirationDate < DateTime.Now);
            }
        }

        public bool IsPerpetual
        {
            get
            {
                return (this.Year == 0 &&
                    this.Month == 0 &&
                    this.Day == 0);
            }
        }

        public override string ToString()
        {
            string ret = "";
            if (this.Year == 0 &&
                this.Month == 0 &&
                this.Day == 0)
            {
                ret = "perpetual";
            }
            else
            {
                ret = string.Format("{0}-{1:00}-{2:00}", Year, Month, Day);
            }
            // A perpetual date gets no suffix, because IsPerpetual keeps IsExpired false.
            if (IsExpired)
                ret += " EXPIRED!";
            else if (!IsPerpetual)
                ret += " VALID";

            return ret;
        }
    }
}
