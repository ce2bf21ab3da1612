using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Ellenex.Iodd.Utils;
using Ellenex.XMLObjectFile;

namespace Ellenex.Iodd
{
    /// <summary>
    /// Class to read IODD and interpret contents
    /// </summary>
    public class IoddInterpreter
    {
        /// <summary>
        /// Two embedded definition sets. Every lookup below falls back to them when the loaded
        /// device file has no match, so they are needed even before LoadIodd is called.
        /// </summary>
        private readonly IODDStandardDefinitionsT _stdDefinitions;
        private readonly IODDStandardDefinitionsT _additionalStdDefinitions;
        
        internal IODevice Iodd { get; private set; }

        /// <summary>
        /// List of Standard Definitions
        /// Used to find Datatypes or Variables that are refernced by Ref, ignores vendor defined secific
        /// datatypes/variables.
        /// </summary>
        private readonly List<IODDStandardDefinitionsT> _stdDefinitionsList = new List<IODDStandardDefinitionsT>();

        public IoddInterpreter()
        {
            // Read system standard IODDs. Required for correctly interpreting parameters
            string stdDefinitionsString = getResourceTextFile("IODD-StandardDefinitions1.1.xml");
            // The second embedded file supplies additional standard definitions. Lookups search it
            // before the IO-Link standard set.
            string additionalStdDefinitionsString = getResourceTextFile("Ellenex-StandardDefinitions1.1.xml");
            _stdDefinitions = XMLObjectFileFactory.ReadXmlString<IODDStandardDefinitionsT>(stdDefinitionsString);
            _additionalStdDefinitions = XMLObjectFileFactory.ReadXmlString<IODDStandardDefinitionsT>(additionalStdDefinitionsString);

            // Standard defintions have to be in reverse priority. Definitions from Ellenex can be defined in IO-Link standard. Otherwise this could lead to issues
            _stdDefinitionsList.Add(_additionalStdDefinitions); 
            // The additional set goes first and the standard set second. This is the same order
            // the lookup methods below search in, so an entry in the additional set wins over one
            // with the same id in the standard set.
            _stdDefinitionsList.Add(_stdDefinitions);
        }

        /// <summary>
        /// Load the IODD File and read all members into object
        /// </summary>
        /// <param name="file">Filename of IODD File</param>
        public void LoadIodd(string file)
        {
            // Replaces any previously loaded device. Later lookups search the new file first.
            Iodd = ParseIodd(file);
        }

        /// <summary>
        /// Parse IODD and deserilaize all objects
        /// </summary>
        /// <param name="file">Filename of IODD File</param>
        /// <returns>Deserialized IODD file object.</returns>
        public IODevice ParseIodd(string file)
        {
            // Only deserializes; unlike LoadIodd, the result is not stored, so lookups are
            // unaffected.
            return XMLObjectFileFactory.ReadXml<IODevice>(file);
        }

        /// <summary>
        /// Get the M-Sequence Capabilities of the sensor from the IODD
        /// </summary>
        /// <returns>Byte with the M-Sequence Capabilities</returns>
        public byte GetMsequenceCapability()
        {
            // Requires a loaded IODD whose profile is an IO-Link one. A null Iodd throws
            // NullReferenceException, and another profile type throws InvalidCastException.
            return ((IOLinkCommNetworkProfileT)Iodd.CommNetworkProfile).TransportLayers.PhysicalLayer.mSequenceCapability;
        }

        /// <summary>
        /// Get a Variable dereferenced by index
        /// </summary>
        /// <param name="index">Index of the Variable to find</param>
        /// <returns>Variable Object of the Variable or null if no variable with given index was found.</returns>
        public VariableT GetIndex(int index)
        {
            // Returns null when no set contains the index.
            VariableT retval = null;
            List<VariableT[]> defintionsList = new List<VariableT[]>();

            // Search order is device file, then additional standard definitions, then IO-Link
            // standard definitions. The first match wins, so a device can override a standard
            // index. The device collection may be absent; the two standard collections are assumed
            // present.
            if (Iodd?.ProfileBody?.DeviceFunction?.VariableCollection?.Variable != null)
            {
                defintionsList.Add(Iodd.ProfileBody.DeviceFunction.VariableCollection.Variable);
            }

            defintionsList.Add(_additionalStdDefinitions.VariableCollection.Variable);
            defintionsList.Add(_stdDefinitions.VariableCollection.Variable);

            foreach (var defintions in defintionsList)
            {
                // If one set lists an index twice, the first entry is used.
                var tmp = defintions.FirstOrDefault(x => x.index == index); // Find a variable with matching index
                if (tmp != null)
                {
                    retval = tmp;
                    break; // Found match
                }
            }

            return retval;
        }

        /// <summary>
        /// Gets the Datatype of a given subindex on a Variable
        /// If the variable is not a record the Datatype of the Variable is returned regardless of the sub index given
        /// If the variable is a record the subindex is needed to select the correct field of the record
        /// </summary>
        /// <param name="variable">Variable Object of the Variable to select</param>
        /// <param name="subindex">Subindex to select</param>
        /// <returns></returns>
        public DatatypeT GetSubindexType(VariableT variable, int subindex)
        {
            DatatypeT type = null;
            // Variable must not be null. A type reference that cannot be resolved yields null here
            // and falls through to the non-record branch.
            DatatypeT variableType = ResolveDataType(variable);

            if (variableType is RecordT)
            {
                // A subindex the record does not define leaves type null, so the method returns
                // null instead of throwing.
                var recordItemType = Array.Find(((RecordT)variableType).RecordItem, x => x.subindex == subindex);

                if(recordItemType != null)
                {
                    if (recordItemType.Item is DatatypeT)
                    {
                        type = (DatatypeT)recordItemType.Item;
                    }
                    else if (recordItemType.Item is DatatypeRefT)
                    {
                        type = ResolveDataTypeRef((DatatypeRefT)recordItemType.Item);
                    }
                    else
                    {
                        throw new InvalidDataException("Unknown record item type " + recordItemType.GetType().Name);
                    }
                }
            }
            else
            {
                // For non-record types the subindex is ignored, so any subindex returns the
                // variable's own type.
                type = variableType;
            }

            return type;
        }

        /// <summary>
        /// Returns the Index name of a Variable with a given index
        /// </summary>
        /// <param name="index">Index of machting Variable. If no variable is found an empty string is returned</param>
        /// <param name="subindex">Subindex of matching variable</param>
        /// <returns>Index name or empty string</returns>
        public string GetSubindexName(int index, int subindex)
        {
            // An unknown index gives an empty string, never null.
            string retval = "";

            var variable = GetIndex(index);
            if(variable != null)
            {
                retval = GetSubindexName(variable, subindex);
            }

            return retval;
        }

        /// <summary>
        /// Returns the Index name of a Variable
        /// </summary>
        /// <param name="variable">Variable to retreive subindex name for</param>
        /// <param name="subindex">Subindex of matching variable</param>
        /// <returns>Index Name of a variable or Subindex Name of a record Variable</returns>
        public string GetSubindexName(VariableT variable, int subindex)
        {
            string retval;

            // Index 0, subindex 1 is always named "Master Command", whatever the IODD defines. It
            // is checked before type resolution.
            if (variable.index == 0 && subindex == 1)
            {
                retval = "Master Command";
            }
            else if (ResolveDataType(variable) is RecordT record)
            {
                // A subindex missing from the record gives an empty string. A known subindex can
                // still give null when its text id is found in no text collection.
                var recordItem = record.RecordItem.FirstOrDefault(x => x.subindex == subindex);

                if(recordItem != null)
                {
                    retval = GetTextFromRef(recordItem.Name);
                }
                else
                {
                    retval = "";
                }
            }
            else
            {
                retval = GetTextFromRef(variable.Name);
            }

            return retval;
        }

        /// <summary>
        /// Gets the process data definition of the device
        /// </summary>
        /// <returns>ProcessDataT object contianing the process data definition or null if nothign is defined in the IODD</returns>
        public ProcessDataT GetProcessData()
        {
            ProcessDataT retval = null;
            if(Iodd?.ProfileBody?.DeviceFunction?.ProcessDataCollection?.ProcessData != null)
            {
                if (Iodd.ProfileBody.DeviceFunction.ProcessDataCollection.ProcessData.Length > 0)
                {
                    // Only the first process data entry is returned; any further entries are
                    // ignored.
                    retval = Iodd.ProfileBody.DeviceFunction.ProcessDataCollection.ProcessData[0];
                }
            }

            return retval;
        }

        /// <summary>
        /// Resolves the datatype of a given IO-Link Data Item
        /// </summary>
        /// <param name="item">DataItemT Object of the item to resolve the Datatype of</param>
        /// <returns>DatatypeT</returns>
        public DatatypeT ResolveDataType(DataItemT item)
        {
            DatatypeT retval;
            // Returns null when the reference cannot be resolved.
            if (item.Item is DatatypeRefT)
            {
                retval = ResolveDataTypeRef((DatatypeRefT)item.Item);
            }
            else
            {
                // A non-reference item is cast directly, so any Item that is not a DatatypeT
                // throws InvalidCastException.
                retval = (DatatypeT)item.Item;
            }

            return retval;
        }

        /// <summary>
        /// Tolerant counterpart of ResolveDataType: an object that is neither a datatype nor a
        /// reference gives null instead of throwing.
        /// </summary>
        public DatatypeT ResolveDatatypeObject(object obj)
        {
            DatatypeT retval;

            if (obj is DatatypeRefT)
            {
                retval = ResolveDataTypeRef(obj as DatatypeRefT);
            }else if(obj is DatatypeT)
            {
                retval = obj as DatatypeT;
            }
            else { 
                retval = null; 
            }

            return retval;
        }

        /// <summary>
        /// Resolves the datatype of a given RecordItem
        /// </summary>
        /// <param name="recordItem">RecordItemT object of the RecordItem to resolve the datatype of</param>
        /// <returns>SimpleDatatypeT object</returns>
        public SimpleDatatypeT ResolveRecordItemType(RecordItemT recordItem)
        {
            SimpleDatatypeT dataType;

            if (recordItem.Item is SimpleDatatypeT)
            {
                dataType = recordItem.Item as SimpleDatatypeT;
            }
            else if (recordItem.Item is DatatypeRefT)
            {
                // The hard cast throws if the reference resolves to a non-simple type such as a
                // record. An unresolved reference passes through as null.
                dataType = (SimpleDatatypeT)ResolveDataTypeRef((DatatypeRefT)recordItem.Item);
            }
            else
            {
                dataType = null;
            }

            return dataType;
        }

        /// <summary>
        /// Resolve the word/string width of a specific array datatype
        /// </summary>
        /// <param name="array">ArrayT object of the datatype to resolve</param>
        /// <returns>SimpleDatatypeT containing only the word/string width but not the array size</returns>
        public SimpleDatatypeT ResolveArrayFieldType(ArrayT array)
        {
            SimpleDatatypeT dataType;
            if (array.Item is DatatypeRefT)
            {
                // Here a non-simple target yields null through "as" rather than throwing, unlike
                // ResolveRecordItemType.
                dataType = ResolveDataTypeRef((DatatypeRefT)array.Item) as SimpleDatatypeT;
            }
            else
            {
                dataType = array.Item as SimpleDatatypeT;
            }

            return dataType;
        }

        public ErrorTypeT ResolveStdErrorTypeRef(StdErrorTypeRefT r)
        {
            // Only the IO-Link standard set is searched here, not the additional set. Both code
            // and additionalCode must match.
            return _stdDefinitions.ErrorTypeCollection.ErrorType
                .FirstOrDefault(x => x.code == r.code && x.additionalCode == r.additionalCode);
        }

        /// <summary>
        /// Get a standard variable refeneced by StdVariableRefT
        /// </summary>
        /// <param name="r">StdVariableRefT Object</param>
        /// <returns>Referenced IODDStandardVariableT</returns>
        public IODDStandardVariableT ResolveStdVariableRef(StdVariableRefT r)
        {
            // Returns the first IO-Link standard variable with a matching id, or null when none
            // matches. The additional set is not consulted.
            var referencedVariables = _stdDefinitions.VariableCollection.Variable.Where(x => x.id == r.id);
            if (referencedVariables != null)
                return referencedVariables.FirstOrDefault();

            return null;
        }

        /// <summary>
        /// Find a datatype with matching id in definitions. 
        /// May return null if there is no matching Datatype found
        /// </summary>
        /// <param name="r">DatatypeRefT object</param>
        /// <returns>Matching DatatypeT obejct or null</returns>
        public DatatypeT ResolveDataTypeRef(DatatypeRefT r)
        {
            // Same search order and first-match rule as GetIndex: device file, additional standard
            // set, then IO-Link standard set.
            DatatypeT retval = null;

            List<DatatypeT[]> defintionsList = new List<DatatypeT[]>();

            if(Iodd?.ProfileBody?.DeviceFunction?.DatatypeCollection?.Datatype != null)
            {
                defintionsList.Add(Iodd.ProfileBody.DeviceFunction.DatatypeCollection.Datatype);
            }

            defintionsList.Add(_additionalStdDefinitions.DatatypeCollection.Datatype);
            defintionsList.Add(_stdDefinitions.DatatypeCollection.Datatype);

            foreach (var defintions in defintionsList)
            {
                var tmp = defintions.FirstOrDefault(x => x.id == r.datatypeId); // Find a datatype with matching id
                if (tmp != null)
                {
                    retval = tmp;
                    break; // Found match
                }
            }

            return retval;
        }

        /// <summary>
        /// Gets the Bytes from a Record Subindex from a Record Byte array with given subindex
        /// </summary>
        /// <param name="record">RecordT Object with Datadefintion</param>
        /// <param name="subindex">Subindex to extract bytes from record data</param>
        /// <param name="recordBytes">Byte array of data which contain multiple subindexes</param>
        /// <returns>Bytes with Data and byte alignment. Big endian, Last byte may have some padding bits</returns>
        public byte[] GetRecordItemBytes(RecordT record, int subindex, byte[] recordBytes)
        {
            // An unknown subindex leaves recordItem null, and the calls below then throw
            // NullReferenceException.
            RecordItemT recordItem = record.RecordItem.FirstOrDefault(x => x.subindex == subindex);
            SimpleDatatypeT datatype = ResolveRecordItemType(recordItem);


            // Types without a known bit length give 0, which yields an empty array.
            int recordItemBitLength = GetSimpleDatatypeBitLength(datatype);

            // bitOffset counts from the least significant bit of the last byte of recordBytes,
            // which is the convention CopyBits expects.
            return CopyBits(recordBytes, recordItem.bitOffset, recordItemBitLength);
        }

        /// <summary>
        /// For Array datatypes extract the bytes of values with an array index from a data byte array
        /// In this case an array index is an individual value within the array. For string arrays it is an individual
        /// strings and for integer arrays it is an integer.
        /// </summary>
        /// <param name="array">ArrayT containing datatype definition</param>
        /// <param name="arrayIndex">Index within the Array</param>
        /// <param name="bytes">Byte Array with data</param>
        /// <returns></returns>
        public byte[] GetArrayFieldBytes(ArrayT array, int arrayIndex, byte[] bytes)
        {
            SimpleDatatypeT datatype = ResolveArrayFieldType(array);
            int recordItemBitLength = GetSimpleDatatypeBitLength(datatype);
            // Element 0 sits at the highest offset. With count 4 and 8-bit elements, index 0
            // starts at bit 24 and index 3 at bit 0. arrayIndex must lie within 0..count-1.
            int bitOffset = (array.count - arrayIndex - 1) * recordItemBitLength;
            return CopyBits(bytes, bitOffset, recordItemBitLength);
        }

        /// <summary>
        /// Searches for an error in IODD and std IODD and returns the name and description. May return null
        /// </summary>
        /// <param name="code">Error Code of Error</param>
        /// <param name="additinalCode">Additional Error Code of Error</param>
        /// <returns>ErrorTypeT Object with nanem and description or null</returns>
        public ErrorTypeT GetError(int code, int additinalCode)
        {
            ErrorTypeT retval =null;
            // Search order is device-defined errors, then device references to standard errors,
            // then the additional standard set, then the IO-Link standard set. Code and
            // additionalCode must both match.
            if (Iodd?.ProfileBody?.DeviceFunction?.ErrorTypeCollection?.ErrorType != null)
            {
                retval = Iodd?.ProfileBody?.DeviceFunction?.ErrorTypeCollection?.ErrorType.FirstOrDefault(x => x.code == code && x.additionalCode == additinalCode);
            }

            if(retval == null)
            {
                if (Iodd?.ProfileBody?.DeviceFunction?.ErrorTypeCollection?.StdErrorTypeRef != null)
                {
                    var stdErrorRef = Iodd?.ProfileBody?.DeviceFunction?.ErrorTypeCollection?.StdErrorTypeRef.FirstOrDefault(x => x.code == code && x.additionalCode == additinalCode);
                    if (stdErrorRef != null)
                    {
                        // A device reference resolves only against the IO-Link standard set. An
                        // unresolved reference leaves retval null and the search continues.
                        retval = ResolveStdErrorTypeRef(stdErrorRef);
                    }
                }
            }

            if(retval == null)
            {
                if(_additionalStdDefinitions?.ErrorTypeCollection?.ErrorType != null)
                {
                    retval = _additionalStdDefinitions.ErrorTypeCollection.ErrorType.FirstOrDefault(x => x.code == code && x.additionalCode == additinalCode);
                }
            }

            if (retval == null)
            {
                if(_stdDefinitions?.ErrorTypeCollection?.ErrorType != null)
                {
                    retval = _stdDefinitions.ErrorTypeCollection.ErrorType.FirstOrDefault(x => x.code == code && x.additionalCode == additinalCode);
                }
            }

            return retval;
        }

        /// <summary>
        /// Searches for a event in IODD and std IODD and returns the name and description. May return null
        /// </summary>
        /// <param name="code">Event Code of Event</param>
        /// <returns>EventDescT Object with nanem and description or null</returns>
        public EventDescT GetEvent(int code)
        {
            EventDescT retval = null;
            // Same order as GetError, without a reference step: device events, then the additional
            // set, then the IO-Link standard set.
            if (Iodd?.ProfileBody?.DeviceFunction?.EventCollection?.Event != null)
            {
                retval = Iodd?.ProfileBody?.DeviceFunction?.EventCollection?.Event.FirstOrDefault(x => x.code == code);
            }

            if (retval == null)
            {
                if (_additionalStdDefinitions?.EventCollection?.Event != null)
                {
                    retval = _additionalStdDefinitions.EventCollection.Event.FirstOrDefault(x => x.code == code);
                }
            }

            if (retval == null)
            {
                if (_stdDefinitions?.EventCollection?.Event != null)
                {
                    retval = _stdDefinitions.EventCollection.Event.FirstOrDefault(x => x.code == code);
                }
            }

            return retval;
        }

        /// <summary>
        /// Resolves a text textReference and fetches the text from IODD
        /// </summary>
        /// <param name="textRef">TextRef with text id</param>
        /// <returns>Text or Null</returns>
        public string GetTextFromRef(TextRefT textRef)
        {
            TextDefinitionT item = null;
            // With no IODD loaded, only the standard sets are searched. A loaded IODD must have an
            // ExternalTextCollection, and textRef must not be null.
            if (Iodd != null)
            {
                item = Array.Find(Iodd.ExternalTextCollection.PrimaryLanguage.Items, x => x.id == textRef.textId);
            }

            if (item == null)
            {
                item = Array.Find(_additionalStdDefinitions.ExternalTextCollection.PrimaryLanguage.Items, x => x.id == textRef.textId);
            }

            if (item == null)
            {
                item = Array.Find(_stdDefinitions.ExternalTextCollection.PrimaryLanguage.Items, x => x.id == textRef.textId);
            }

            // Null when the text id is found in none of the three collections.
            return item?.value;
        }

        /// <summary>
        /// Loads a Embedded Resource as Text file
        /// </summary>
        /// <param name="filename">Filename of the Embedded Resource</param>
        /// <returns>File Contents or an empty String</returns>
        static string getResourceTextFile(string filename)
        {
            string result = string.Empty;
            // Matching by suffix ignores the namespace prefix of the resource name, and the first
            // match wins. If nothing matches, res is null and GetManifestResourceStream throws
            // ArgumentNullException.
            string res = Array.Find(Assembly.GetExecutingAssembly().GetManifestResourceNames(), x => x.EndsWith(filename));
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
            using (StreamReader sr = new StreamReader(stream))
            {
                result = sr.ReadToEnd();
            }
            return result;
        }

        /// <summary>
        /// Returns the length of a simple datatype in bits
        /// </summary>
        /// <param name="t">SimpleDatatypeT object to evaluate bit length of</param>
        /// <returns>Bit Length of simple Datatype</returns>
        public int GetSimpleDatatypeBitLength(SimpleDatatypeT t)
        {
            int recordItemBitLength;
            if (t is BooleanT)
            {
                // A boolean occupies exactly one bit.
                recordItemBitLength = 1;
            }
            else if (t is UIntegerT)
            {
                recordItemBitLength = (t as UIntegerT).bitLength;
            }
            else if (t is StringT)
            {
                recordItemBitLength = (t as StringT).fixedLength * 8; // One char in string is 8 bits
            }
            else if (t is OctetStringT)
            {
                recordItemBitLength = (t as OctetStringT).fixedLength * 8; // One char in string is 8 bits
            }
            else
            {
                // Any other simple type gives 0, so callers extract no bits for it.
                recordItemBitLength = 0;
            }

            return recordItemBitLength;
        }

        /// <summary>
        /// Copys a number of bits from a byte array with a given bit offset into a byte array
        /// MSB is last bit till LSB is first bit.
        /// </summary>
        /// <param name="src">Source Byte Array</param>
        /// <param name="bitOffset">Bit Offset to start copying at</param>
        /// <param name="bitLength">Number of bits to copy</param>
        /// <returns>Byte Array with copied bits, one byte has 8 bits copied unless bitlength is not evenly divided by 8, then the last byte has padded 0 bits.</returns>
        public static byte[] CopyBits(byte[] src, int bitOffset, int bitLength)
        {
            // Copy Bits into Byte Array with big endieness
            int byteCountDst = (int)Math.Ceiling((double)bitLength / 8);
            // Rounded up to whole bytes. For example, 12 bits give 2 bytes, and the top 4 bits of
            // the first byte stay zero.
            byte[] recordItem = new byte[byteCountDst];

            // Source Bit Index
            // LSB == Highest bit Index, MSB == Lowest bit index
            int srcByteIdx = bitOffset % 8;

            // Source Byte Array index
            int srcIdx = src.Length - 1 - (bitOffset / 8); // src.Length -1 == MSB, till 0 == LSB.

            // Destination Bit Index
            // LSB == Highest Bit ID, 0 = LSB
            int dstByteIdx = 0;

            // Destination Byte Array Index
            int dstIdx = byteCountDst - 1;

            // Walks from the least significant source bit upward. Example: src {0xAB, 0xCD},
            // bitOffset 4, bitLength 8 takes the high nibble of 0xCD into the low nibble and the
            // low nibble of 0xAB into the high nibble, giving {0xBC}.
            for (int bitCount = 0; bitCount < bitLength; bitCount++)
            {
                // If bitOffset + bitLength exceeds src.Length * 8, srcIdx goes negative and the
                // loop throws IndexOutOfRangeException.
                byte srcBit = (byte)(1 << srcByteIdx);
                byte copyByte = (byte)((src[srcIdx] & srcBit) != 0 ? 1 << dstByteIdx : 0);
                // ORs into a zero-initialised array, so bits not copied remain zero as padding.
                recordItem[dstIdx] = (byte)(recordItem[dstIdx] | copyByte);
                if (srcByteIdx == 7) // Next byte only when we are at ffirst bit
                    srcIdx -= 1;
                srcByteIdx = srcByteIdx == 7 ? 0 : srcByteIdx + 1;

                if (dstByteIdx == 7) // Next byte only when we are at ffirst bit
                    dstIdx -= 1;
                dstByteIdx = dstByteIdx == 7 ? 0 : dstByteIdx + 1;
            }

            return recordItem;
        }
    }
}
