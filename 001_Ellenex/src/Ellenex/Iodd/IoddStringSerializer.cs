/*
 * Turns raw IO-Link payloads for indices, subindices and process data, and event and error codes,
 * into readable text. Index and subindex requests first go through serializeSpecialIndex, which
 * decodes a fixed set of standard indices by hand: direct parameters, data storage, profile
 * characteristic, switching-signal and measurement descriptor records, and a few others. When it
 * returns an empty string, the IODD interpreter supplies the variable, its datatype and its text
 * names instead. serializeValue then expands records and arrays into their items, and
 * serializeSimpleValue formats each item. Short payloads in the special decoders mostly print
 * '??', but several direct-parameter branches read the first byte unchecked and throw on empty
 * data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Ellenex.Util;
using Ellenex.Iodd.Utils;
using Ellenex.IolinkAnalyzer;
using System.Buffers.Binary;

namespace Ellenex.Iodd
{
    /// <summary>
    /// Every IODD lookup goes through the interpreter passed to the constructor. The three tables
    /// are instance fields used only by the hand-written decoders for master commands, profile
    /// numbers and unit codes.
    /// </summary>
    class IoddStringSerializer
    {
        IoddInterpreter _interp;
        private IoddObjectSerializer _objSerializer;
        /// <summary>
        /// Used only for direct-parameter subindex 1, where the payload's first byte is the key.
        /// Bytes missing from the table print 'Reserved'.
        /// </summary>
        public Dictionary<byte, string> MasterCommandTexts = new Dictionary<byte, string>()
        {
            {(byte)MasterCommand.FALLBACK, "Fallback"},
            {(byte)MasterCommand.MASTER_IDENT, "MasterIdent"},
            {(byte)MasterCommand.DEVICE_IDENT, "DeviceIdent"},
            {(byte)MasterCommand.DEVICE_STARTUP, "DeviceStartup"},
            {(byte)MasterCommand.PROCESS_DATA_OUTPUT_OPERATE, " ProcessDataOutputOperate"},
            {(byte)MasterCommand.DEVICE_OPERATE, " DeviceOperate"},
            {(byte)MasterCommand.DEVICE_PREOPERATE, " DevicePreoperate"},
        };

        /// <summary>
        /// Key= Profile number
        /// Value= Profile name
        /// </summary>
        public Dictionary<int, string> ProfileNames = new Dictionary<int, string>()
        {
            {1 , "Generic Profiled Sensor"},
            {2 , "Fixed Switching Sensor"},
            {3 , "Fixed Switching Sensor, disable function"},
            {4 , "Adjustable Switching Sensor, single value teach"},
            {5 , "Adjustable Switching Sensor, two value teach"},
            {6 , "Adjustable Switching Sensor, dynamic teach"},
            {7 , "Adjustable Switching Sensor, single value teach, disable function"},
            {8 , "Adjustable Switchlng Sensor, two value teach, disable function"},
            {9 , "Adjustable Switchlng Sensor, dynamic teach , disable function"},
            {10 , "Measuring Sensor"},
            {11 , "Measuring Sensor, high resolution"},
            {12 , "Measuring Sensor, disable function"},
            {13 , "Measuring Sensor, resolution, disable function"},
            {14 , "Adjustable Switching Sensor, 2 channel"},
            {16 , "Measuring and Switching Sensor, 1 channel"},
            {17 , "Measuring and Switching Sensor, 2 channel"},
            {18 , "Measuring and Switching Sensor, 3 channel"},
            {19 , "Measuring and Switching Sensor, 4 channel"},
            {20 , "Measuring and Switching Sensor, high resolution, 1 channel"},
            {21 , "Measuring and Switching Sensor, high resolution, 2 channel"},
            {22 , "Measuring and Switching Sensor, high resolution, 3 channel"},
            {23 , "Measuring  and Switching Sensor, resolution, 4 channel"},
            {24 , "Measuring and Switching Sensor, floating point, 1 channel"},
            {25 , "Measuring and Switching Sensor, floating point, 2 channel"},
            {26 , "Measuring and Switching Sensor, floating point, 3 channel"},
            {27 , "Measuring and Switching Sensor, floating point, 4 channel"},
            {48 , "BLOB transfer"},
            {49 , "Firmware Update"},
            {16384 , "Identification & Diagnosis"},
            {16385 , "IO-Link Safety — FS-Device"},
            {16386 , "IO-Link Wireless — W-Device"},
            {32768 , "Device Identification"},
            {32769 , "Multi-channel, two setpoint switching sensor"},
            {32770 , "Process Data Variable"},
            {32771 , "Device Diagnosis"},
            {32772 , "Teach Channel"},
            {32773 , "Fixed Switching Signal Channel"},
            {32774 , "Adjustable Switching Signal Channel"},
            {32775 , "Teach single value"},
            {32776 , "Teach two value"},
            {32777 , "Teach dynamic"},
            {32778 , "Measurement Data Channel, (standard resolution)"},
            {32779 , "Measurement Data Channel, (high resolution)"},
            {32780 , "Sensor Control"},
            {32781 , "Multiple Adjustable Switching Signal Channel"},
            {32782 , "Measurement Data Channel, (floating point)"},
            {32783 , "Sensor Control Wide"},
            {32784 , "Multi Teach Single Value"},
            {0 , "Name long"},
            {32785 , "Multi Teach Two Value Extension"},
            {32786 , "Multi Teach Dynamic Extension"},
            {32787 , "Object detection"},
            {32788 , "Quantity detection"},
            {32800 , "Reserved for Safety"},
            {32816 , "IO-Link Wireless Bridge"},
            {33024 , "Extended Identification"},
            {33025 , "Locator"},
            {33026 , "ProductURl"},
            {36608 , "BlobTransfer"},
        };

        /// <summary>
        /// Key= Unit code, Value= Human readable unit name/ SI unit symbol
        /// </summary>
        internal Dictionary<int, string> UnitCodes = new Dictionary<int, string>()
        {
            {1001 , "°C"},
            {1005 , "°"},
            {1010 , "m"},
            {1034 , "m3"},
            {1061 , "m/s"},
            {1076 , "m/s2"},
            {1077 , "HZ"},
            {1085 , "rpm"},
            {1088 , "kg"},
            {1120 , "N"},
            {1126 , "N•m"},
            {1130 , "Pa"},
            {1164 , "cSt"},
            {1186 , "W"},
            {1209 , "A"},
            {1240 , "V"},
            {1299 , "S/m"},
            {1322 , "kg/s"},
            {1342 , "%"},
            {1349 , "m3/h"},
            {1383 , "dB"},
            {1422 , "pH"},
            {1423 , "ppm"},
            {1675 , "B/s"},
            {1684 , "bit/s"},
            {1689 , "dBm"},
            {1691 , "°/s"},
            {1692 , "°/s2"},
            {1694 , "bit"},
            {1997 , "none"},
        };


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="interp">Interpreter object to use</param>
        public IoddStringSerializer(IoddInterpreter interp)
        {
            _interp = interp;
            // Built from the same interpreter as _interp, so both work on one set of IODD
            // definitions.
            _objSerializer = new IoddObjectSerializer(interp);
        }

        /// <summary>
        /// Serializes a data block of an index into a string in human readable format
        /// </summary>
        /// <param name="data">Data block</param>
        /// <param name="index">Index number/ address</param>
        /// <returns>Human readable string</returns>
        public string GetIndexHumanReadable(byte[] data, int index)
        {
            string ret = "";

            // Special decoding runs first with no subindex. IsNullOrEmpty treats any non-empty
            // result as handled, even a bare label, so the IODD description below is used only
            // when the special decoder returns exactly "".
            ret = serializeSpecialIndex(index, null, data);

            if (String.IsNullOrEmpty(ret))
            {
                // A null variable leaves the result empty, so an index that has neither special
                // handling nor an IODD entry yields "".
                VariableT vt = _interp.GetIndex(index);

                if (vt != null)
                {
                    // Produces 'Name=[value]', or only the name when data is null.
                    ret += serializeVariable(vt, data);
                }
            }

            return ret;
        }

        /// <summary>
        /// Serializes a data block of a subindex into a string in human readable format
        /// </summary>
        /// <param name="data">Data block</param>
        /// <param name="index">Index number/ address</param>
        /// <param name="subindex">Subindex of the index</param>
        /// <returns>Human readable string</returns>
        public string GetSubIndexHumanReadable(byte[] data, int index, int subindex)
        {
            string varName = "";
            string values = "";
            string ret = "";

            // The name comes from the interpreter even when the value is decoded specially. A
            // special result is then prefixed by the IODD subindex name whenever one exists.
            varName += _interp.GetSubindexName(index, subindex);

            // Special handling wins here as well: for example, index 0x3C subindex 1 yields 'SSC1
            // Parameter[SP1=...]' without consulting the IODD record.
            values = serializeSpecialIndex(index, subindex, data);

            if (String.IsNullOrEmpty(values))
            {
                VariableT vt = _interp.GetIndex(index);
                if (vt != null)
                {
                    values += serializeSubindex(vt, subindex, data);
                }
            }

            // Joining rules: name and value give 'Temperature=25'; name only gives 'Temperature';
            // value only gives the bare value. A whitespace-only value is appended directly after
            // the name with no '='.
            if (!String.IsNullOrEmpty(varName))
            {
                ret = varName;

                //If there are values, add an '=' between name and value
                if (!String.IsNullOrWhiteSpace(values))
                {
                    ret += "=";
                }

            }

            if (!String.IsNullOrEmpty(values))
            {
                ret += values;
            }

            return ret;
        }

        /// <summary>
        /// Serializes a subindex variable content. E.g. a record item, an array field or a simple variable
        /// </summary>
        /// <param name="index">Variable object</param>
        /// <param name="subindex">Subindex</param>
        /// <param name="data">Data value</param>
        /// <returns></returns>
        private string serializeSubindex(VariableT index, int subindex, byte[] data)
        {
            string ret;
            // The branch taken depends on the type the interpreter reports for this subindex.
            // Anything other than a record, array or simple type returns "", which the caller
            // leaves as an empty value.
            DatatypeT subindexDataType = _interp.GetSubindexType(index, subindex);

            // If the return type is a record, get record item bytes value
            if (subindexDataType is RecordT)
            {
                // For a record, the interpreter cuts the item's bytes out of the payload by
                // subindex. The item's own simple type is found by matching the same subindex in
                // the record's item list.
                byte[] subindexBytes = _interp.GetRecordItemBytes((RecordT)subindexDataType, subindex, data);
                SimpleDatatypeT recordItemDt = _interp.ResolveRecordItemType(Array.Find(((RecordT)subindexDataType).RecordItem, x => x.subindex == subindex));
                ret = serializeValue(recordItemDt, subindexBytes);
            }
            // IF the return type is an array, get array field
            else if (subindexDataType is ArrayT)
            {
                // For an array, the subindex picks the field, and every field shares the one
                // resolved field type.
                byte[] subindexBytes = _interp.GetArrayFieldBytes((ArrayT)subindexDataType, subindex, data);
                SimpleDatatypeT arrayFieldDt = _interp.ResolveArrayFieldType((ArrayT)subindexDataType);
                ret = serializeValue(arrayFieldDt, subindexBytes);
            }
            // If the ret value is a simple variable type, return the simple variable
            else if (subindexDataType is SimpleDatatypeT)
            {
                // For a simple type, the whole payload is the value.
                ret = serializeValue((SimpleDatatypeT)subindexDataType, data);
            }
            // else return an empty string
            else
            {
                ret = "";
            }

            return ret;
        }

        /// <summary>
        /// Serializes a variable into a string with its name and its value
        /// </summary>
        /// <param name="variable">Variable object</param>
        /// <param name="bytes">Data to parse</param>
        /// <returns>Human readable string</returns>
        private string serializeVariable(VariableT variable, byte[] bytes)
        {
            string ret = "";

            // Begins with the variable's text name; the value part is appended only when bytes is
            // non-null.
            ret = _interp.GetTextFromRef(variable.Name);

            if (bytes != null)
            {
                ret += "=[";
                string values;
                DatatypeT dt = _interp.ResolveDataType(variable);
                values = serializeValue(dt, bytes);

                // Fall back to the raw bytes if the value could not be interpreted
                if (String.IsNullOrEmpty(values))
                {
                    // serializeValue returns "" only for datatypes that are not record, simple or
                    // array. An unsupported simple type returns '?' instead, which is kept rather
                    // than replaced by hex.
                    values = ByteArrayConverter.ByteArrayToHexString(bytes);
                }

                ret += values + "]";
            }

            return ret;
        }

        /// <summary>
        /// Serializes a single data type into a string. E.g. "[Reserved = 0x00, FunctionTagSupported = False, BLOB Transfer Supported = False]"
        /// </summary>
        /// <param name="dt">Type of the Data</param>
        /// <param name="bytes">Data to parse</param>
        /// <returns></returns>
        private string serializeValue(DatatypeT dt, byte[] bytes)
        {
            string ret = "";
            if (dt is RecordT)
            {
                // Record items are joined with ', ' as 'ItemName=value', and firstTime suppresses
                // the separator before the first item. For example, two items give '[A=1,
                // B=True]', and a record with no items gives '[]'.
                bool firstTime = true;
                ret += "[";
                foreach (RecordItemT rt in (dt as RecordT).RecordItem)
                {
                    // Every item is extracted from the same full payload by its subindex, so item
                    // order follows RecordItem order, not byte order.
                    byte[] itemBytes = _interp.GetRecordItemBytes((RecordT)dt, rt.subindex, bytes);
                    SimpleDatatypeT itemType = _interp.ResolveRecordItemType(rt);
                    if (!firstTime)
                    {
                        ret += ", ";
                    }
                    else
                    {
                        firstTime = false;
                    }

                    ret += _interp.GetTextFromRef(rt.Name);
                    ret += "=";
                    ret += serializeSimpleValue(itemType, itemBytes);
                }
                ret += "]";
            }
            else if (dt is SimpleDatatypeT)
            {
                ret += serializeSimpleValue((SimpleDatatypeT)dt, bytes);
            }
            else if (dt is ArrayT)
            {
                // Array fields print values only, without names. Fields 0 to count-1 are read in
                // turn, so a count of 3 gives '[a, b, c]' and a count of 0 gives '[]'.
                SimpleDatatypeT fieldType = _interp.ResolveArrayFieldType((ArrayT)dt);
                bool firstTime = true;
                ret += "[";
                for (int i = 0; i < ((ArrayT)dt).count; i++)
                {
                    if (!firstTime)
                    {
                        ret += ", ";
                    }
                    else
                    {
                        firstTime = false;
                    }

                    byte[] fieldBytes = _interp.GetArrayFieldBytes((ArrayT)dt, i, bytes);
                    ret += serializeSimpleValue(fieldType, fieldBytes);
                }
                ret += "]";
            }
            // Datatypes of none of the three kinds fall through and return "".
            return ret;
        }

        /// <summary>
        /// Serialize a simple data type into a string
        /// </summary>
        /// <param name="dt">Simple data type</param>
        /// <param name="bytes">Bytes inside the type</param>
        /// <returns></returns>
        private string serializeSimpleValue(SimpleDatatypeT dt, byte[] bytes)
        {
            string ret;
            if (dt is StringT)
            {
                // ASCIIEncoding.Default is the inherited static Encoding.Default, so this decodes
                // with the platform's default encoding, not strictly ASCII.
                ret = ASCIIEncoding.Default.GetString(bytes);
            }
            else if (dt is OctetStringT)
            {
                // Octet strings are decoded as UTF-8 text, not shown as hex bytes.
                ret = UTF8Encoding.UTF8.GetString(bytes);
            }
            else if (dt is UIntegerT)
            {
                UIntegerT udt = (dt as UIntegerT);
                // Reads a big-endian value of up to 32 bits. ParseUInteger throws
                // NotSupportedException above 32 bits, and the exception propagates out of this
                // method.
                uint uintValue = IoddDataParseUtils.ParseUInteger(dt as UIntegerT, bytes);
                if (udt.Items != null)
                {
                    // A single-value entry equal to the parsed number replaces the number with its
                    // text. For example, with an entry of value 1, the byte 0x01 prints that
                    // entry's name, while 0x02 prints '2'.
                    UIntegerValueT value = (UIntegerValueT)Array.Find(udt.Items, x => x is UIntegerValueT && (x as UIntegerValueT).value == uintValue);
                    if (value != null)
                    {
                        ret = _interp.GetTextFromRef(value.Name);
                    }
                    else
                    {
                        ret = String.Format("{0}", uintValue);
                    }
                }
                else
                {
                    ret = String.Format("{0}", uintValue);
                }

            }
            else if (dt is BooleanT)
            {
                // Only the first byte is inspected: any non-zero value is True, and an empty array
                // throws IndexOutOfRangeException.
                if (bytes[0] != 0)
                {
                    ret = "True";
                }
                else
                {
                    ret = "False";
                }
                    
            }
            else
            {
                // Every other simple type prints a literal '?'.
                ret = "?";
            }

            return ret;
        }

        public string GetEventName(int eventCode)
        {
            // Looks up the event in the loaded IODD by its numeric code.
            EventDescT eventDesc = _interp.GetEvent(eventCode);

            string ret;
            if (eventDesc != null)
            {
                ret = _interp.GetTextFromRef(eventDesc.Name);
            }else
            {
                // Returns null, not "", when the IODD has no such event; TransferInterpreter
                // checks the result with IsNullOrEmpty.
                return null;
            }

            return ret;
        }

        public string GetErrorName(int errorCode)
        {
            string ret;
            // The high byte is the error group and the low byte the code within it. For example,
            // 0x8011 splits into group 0x80 and code 0x11; bits above 16 are discarded.
            int errorGroup = (errorCode & 0xFF00) >> 8;
            int errorCodeNumber = (errorCode & 0x00FF);

            ErrorTypeT errorType = _interp.GetError(errorGroup, errorCodeNumber);
            if (errorType != null)
            {
                ret = _interp.GetTextFromRef(errorType.Name);
            }
            else
            {
                // Unknown group/code pairs return null.
                ret = null;
            }

            return ret;
        }
        
        public string GetProcessDataHumanReadable(byte[] data, bool isPdOut)
        {
            ProcessDataT pdt = _interp.GetProcessData();

            DatatypeT dt;
            // isPdOut selects which process-data description resolves the datatype. The payload is
            // then formatted like any variable value, so a record prints as '[Name=value, ...]'.
            if (isPdOut)
            {
                dt = _interp.ResolveDatatypeObject(pdt.ProcessDataOut.Item);
            }
            else
            {
                dt = _interp.ResolveDatatypeObject(pdt.ProcessDataIn.Item);
            }

            return serializeValue(dt, data);

        }

        private string serializeProcessDataLength(byte b,bool isProcesDataIn)
        {
            string ret = "";
            
            // Bit 7 marks a byte length, bit 6 SIO support, and bits 0–4 the length itself.
            ProcessDataParameter pdp = IoddDataParseUtils.ParseProcessDataParameter(b);

            if (pdp.IsInBytes)
            {
                // Byte lengths are stored minus one, so 0x83 prints '4 Bytes'. Bit lengths are
                // taken as is, so 0x48 prints '8 Bits'.
                ret += (pdp.Length + 1).ToString() + " Bytes";
            }
            else
            {
                ret += (pdp.Length).ToString() + " Bits";
            }

            // SIO support is appended only for the process-data-in case, which
            // serializeSpecialIndex selects for direct-parameter subindex 6.
            if (isProcesDataIn)
            {
                ret += ", SIO Supported: " + pdp.IsSioSupported.ToString();
            }

            return ret;
        }

        private string serializeSSCxConfigLogic(byte[] bytes, int offset)
        {
            string ret = "";
            // A payload with no byte at offset prints '??'. Values from 128 to 255 reach the final
            // VendorSpecific branch.
            if (bytes.Length >= offset + 1)
            {
                byte value = bytes[offset];
                if (value == 0)
                {
                    ret += "HighActive";
                } else if (value == 1)
                {
                    ret += "LowActive";
                }
                else if ((value >= 2) && (value <= 127))
                {
                    ret += "Reserved";
                }
                else
                {
                    ret += "VendorSpecific";
                }
            }
            else
            {
                ret += "??";
            }

            return ret;
        }

        private string serializeSSCxConfigMode(byte[] bytes, int offset)
        {
            string ret = "";
            
                // Same length guard as the logic decoder. Here 4 to 127 are Reserved and 128 to
                // 255 VendorSpecific.
                if (bytes.Length >= offset + 1)
                {
                    byte value = bytes[offset];
                   
                    if (value == 0)
                    {
                        ret += "Deactivated";
                    }
                    else if (value == 1)
                    {
                        ret += "SinglePoint";
                    }
                    else if (value == 2)
                    {
                        ret += "Window";
                    }
                    else if (value == 3)
                    {
                        ret += "TwoPoint";
                    }
                    else if ((value >= 4) && (value <= 127))
                    {
                        ret += "Reserved";
                    }
                    else
                    {
                        ret += "VendorSpecific";
                    }
                }
                else
                {
                    ret += "??";
                }
           

            return ret;
        }

       

        private string serializeSSCParamValue(byte[] bytes, int offset)
        {
            
            string ret = "";
            // Needs four bytes from offset, else '??'. The same big-endian bytes are shown as both
            // a signed integer and a float, e.g. 3F 80 00 00 gives '[I32:1065353216 / F32:1]'.
            if (bytes.Length >= offset + 4)
            {
                Int32 intValue = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan<byte>(offset));
                float floatValue = IoddDataParseUtils.ParseSingleBigEndian(bytes, offset);

                ret += String.Format("[I32:{0} / F32:{1}]", intValue, floatValue);
            }
            else
            {
                ret = "??";
            }

            return ret;
        }

        private string serializeUnitCode(byte[] bytes, int offset)
        {
            string ret = "";

            if (bytes.Length >= offset + 2)
            {
                // Two big-endian bytes are read as a signed value; e.g. 03 E9 is 1001 and prints
                // '°C'. Codes of 0x8000 and above come out negative and always print 'unknown'.
                Int16 value = BinaryPrimitives.ReadInt16BigEndian(bytes.AsSpan<byte>(offset,2));

                if (UnitCodes.ContainsKey(value))
                {
                    ret += UnitCodes[value];
                }
                else
                {
                    ret += "unknown";
                }
            }
            else
            {
                ret = "??";
            }

            return ret;
        }

        /// <summary>
        /// Serialize special cases of the SSC indices
        /// </summary>
        /// <param name="subindex">Subindex to cover</param>
        /// <param name="data">Input data</param>
        /// <returns>Human readable (and special interpreted) string</returns>
        private string serializeSSCxParamIndex(int? subindex, byte[] data)
        {
            string ret = "";
            // Null data prints '??' whatever the subindex.
            if (data != null)
            {
                // A whole-index read is split by exact length: 4 bytes show SP1 and leave SP2 as
                // '??', 8 bytes show both, and any other length shows neither.
                if (subindex == null)
                {

                    //First 4 bytes is SP1 parameter
                    if (data.Length == 4)
                    {
                        ret += "SP1=" + serializeSSCParamValue(data, 0);
                        ret += " SP2=??";
                    }
                    //8 Bytes = SP1 and SP2
                    else if (data.Length == 8)
                    {
                        ret += "SP1=" + serializeSSCParamValue(data, 0);
                        ret += " SP2=" + serializeSSCParamValue(data, 4);
                    }
                    else
                    {
                        ret += "SP1=?? SP2=??";
                    }
                }
                //If subindex 1 => SP1 = First 4 bytes
                else if (subindex == 1)
                {
                    // A subindex payload holds only its own setpoint, so it is read from offset 0.
                    // Bytes beyond the first four are ignored, unlike the exact-length rule for
                    // whole-index reads.
                    if (data.Length >= 4)
                    {
                        ret += "SP1=" + serializeSSCParamValue(data, 0);
                    }
                    else
                    {
                        ret += "SP1=??";
                    }
                }
                //If subindex 2 => SP2 = First 4 bytes
                else if (subindex == 2)
                {
                    if (data.Length >= 4)
                    {
                        ret += "SP2=" + serializeSSCParamValue(data, 0);
                    }
                    else
                    {
                        ret += "SP2=??";
                    }
                }
                else
                {
                    ret += "??";
                }
            }
            else
            {
                ret += "??";
            }

            return ret;
        }

        /// <summary>
        /// Serialize special cases of the SSC indices
        /// </summary>
        /// <param name="subindex">Subindex to cover</param>
        /// <param name="data">Input data</param>
        /// <returns>Human readable (and special interpreted) string</returns>
        private string serializeSSCxConfigIndex(int? subindex, byte[] data)
        {
            string ret = "";
            if (data != null)
            {
                if (subindex == null)
                {
                    // Whole-record layout: byte 0 is the logic, byte 1 the mode, bytes 2–5 the
                    // hysteresis. Each field prints '??' on its own when the payload ends early,
                    // so a 2-byte payload gives 'Logic=… Mode=… Hyst=??'.
                    ret += "Logic=" + serializeSSCxConfigLogic(data, 0);
                    ret += " Mode=" + serializeSSCxConfigMode(data, 1);
                    ret += " Hyst=" + serializeSSCParamValue(data, 2);
                }
                else if (subindex == 1)
                {
                    // Each subindex payload carries just that one item, so every case reads from
                    // offset 0.
                    ret += "Logic=" + serializeSSCxConfigLogic(data, 0);
                }
                else if (subindex == 2)
                {
                    ret += "Mode=" + serializeSSCxConfigMode(data, 0);
                }
                else if (subindex == 3)
                {
                    ret += "Hyst=" + serializeSSCParamValue(data, 0);
                }
                else
                {
                    ret += "??";
                }
            }
            else
            {
                ret += "??";
            }

            return ret;
        }

        /// <summary>
        /// Serialize special cases of the MDC descriptor indices
        /// </summary>
        /// <param name="subindex">Subindex to cover</param>
        /// <param name="data">Input data</param>
        /// <returns>Human readable (and special interpreted) string</returns>
        private string serializeMdcDescriptorIndex(int? subindex, byte[] data)
        {
            string ret = "";
            if (data != null)
            {
                if (subindex == null)
                {
                    // Fields are appended only as far as the payload reaches: bytes 0–3 lower
                    // value, 4–7 upper value, 8–9 unit code, 10 scale. An 8-byte payload shows
                    // only the two values, and a payload under 4 bytes leaves the brackets empty.
                    if (data.Length >= 4)
                    {
                        ret += "LowerValue=";
                        ret += serializeSSCParamValue(data, 0);
                    }
                    if (data.Length >= 8)
                    {
                        ret += " UpperValue=";
                        ret += serializeSSCParamValue(data, 4);
                    }
                    if (data.Length >= 10)
                    {
                        ret += " UnitCode=";
                        ret += serializeUnitCode(data, 8);
                    }
                    if (data.Length >= 11)
                    {
                        ret += " Scale=";
                        // The scale byte is a signed 8-bit exponent, e.g. 0xFE gives -2.
                        ret += String.Format("{0}", (sbyte)data[10]);
                    }
                }
                else if (subindex == 1)
                {
                    // Subindex cases always print the label, but a too-short payload leaves the
                    // value blank rather than printing '??'.
                    ret += "LowerValue=";
                    if (data.Length >= 4)
                    {
                        ret += serializeSSCParamValue(data, 0);
                    }
                }
                else if (subindex == 2)
                {
                    ret += "UpperValue=";
                    if (data.Length >= 4)
                    {
                        ret += serializeSSCParamValue(data, 0);
                    }
                }
                else if (subindex == 3)
                {
                    ret += "UnitCode=";
                    if (data.Length >= 2)
                    {
                        ret += serializeUnitCode(data, 0);
                    }
                }
                else if (subindex == 4)
                {
                    ret += "Scale=";
                    if (data.Length >= 1)
                    {
                        ret += String.Format("{0}", (sbyte)data[0]);
                    }
                }
                else
                {
                    ret += "??";
                }
            }
            else
            {
                ret += "??";
            }

            return ret;
        }

        /// <summary>
        /// Serialize special cases of the special indices
        /// </summary>
        /// <param name="index">Index address to cover</param>
        /// <param name="subindex">Subindex to cover</param>
        /// <param name="data">Input data</param>
        /// <returns>Human readable (and special interpreted) string</returns>
        private string serializeSpecialIndex(int index, int? subindex, byte[] data)
        {
            // An empty return tells both public callers the index is not handled, and they then
            // decode via the IODD. Branches that always write a label therefore block that
            // fallback even when the data is missing or malformed.
            string ret = "";

            // DirectParams
            if (index == 0x00)
            {
                // Index 0 is decoded only per subindex. A whole-index read, or subindexes outside
                // 1–7, return "" and fall back to the IODD.
                if(subindex != null)
                {
                    if (subindex == 1)
                    {
                        // The direct-parameter branches read data[0] without a length check, so
                        // null or empty data throws to the caller.
                        if (MasterCommandTexts.ContainsKey(data[0]))
                        {
                            ret += MasterCommandTexts[data[0]];
                        }
                        else
                        {
                            ret += "Reserved";
                        }
                    }
                    //Cycle times
                    else if (subindex == 2 || subindex == 3)
                    {
                        // Both cycle-time subindexes share the same byte encoding; e.g. 0x80
                        // prints '32ms'.
                        ret = IoddCalculations.CalcCycleTime(data[0]).ToString() + "ms";
                    }
                    else if (subindex == 4)
                    {
                        // Bit 0 is the ISDU flag, bits 1–3 the operate M-sequence and bits 4–5 the
                        // preoperate M-sequence. For example, 0x1B prints '[Isdu=True, MseqOp=5,
                        // MseqPreOp=1]'.
                        bool isdu = ((data[0] & 0x01) != 0);
                        int mseqMode = (data[0] & 0x0E) >> 1;
                        int mseqPreoperateMode = (data[0] & 0x30) >> 4;
                        ret +=  $"[Isdu={isdu}, MseqOp={mseqMode}, MseqPreOp={mseqPreoperateMode}]";
                    }
                    else if (subindex == 5)
                    {
                        // The high nibble is the major number and the low nibble the minor, so
                        // 0x11 prints '1.1'.
                        int Major = (data[0] & 0xF0) >> 4;
                        int Minor = (data[0] & 0x0F);
                        ret += Major.ToString() + "." + Minor.ToString();
                    }
                    else if (subindex == 6)
                    {
                        ret += "[";
                        ret += serializeProcessDataLength(data[0], true);
                        ret += "]";
                    }
                    else if (subindex == 7)
                    {
                        ret += "[";
                        ret += serializeProcessDataLength(data[0], false);
                        ret += "]";
                    }
                }
            }
            else if (index == 0x03)
            {
                if (subindex != null)
                {
                    if(subindex == 2)
                    {
                        // Bits 1–2 hold the state and bit 7 the upload request flag. Only state 0
                        // is named, so other states leave 'State=' blank. For example, 0x80 prints
                        // '[State=Inactive, Upload Request Pending]'.
                        byte Local = (byte)((data[0] & 0x06)>>1);
                        bool urPending = ((data[0] & 0x80) != 0);
                        ret += "[";

                        ret += "State=";
                        if (Local == 0)
                        {
                            ret += "Inactive";
                        }

                        if (urPending)
                        {
                            ret += ", Upload Request Pending";
                        }
                        ret += "]";
                    }
                    else if (subindex == 5)
                    {
                        ret += "DS Index List=[";
                        // Entries are 3 bytes each: a big-endian index and then a version byte.
                        // Each prints as 'index.version,' in decimal with a trailing comma, so 00
                        // 3C 01 gives '60.1,'.
                        Tuple<int, int>[] dsIndexList = IoddDataParseUtils.ParseDSIndexList(data);
                        foreach(Tuple<int,int> dsI in dsIndexList)
                        {
                            ret += String.Format("{0}.{1},",dsI.Item1,dsI.Item2);
                        }
                        ret += "]";
                    }
                }else
                {
                    // A whole-index read always returns this label, so index 3 without a subindex
                    // never uses the IODD. Subindexes other than 2 and 5 return "" and do fall
                    // back.
                    ret = "Datastorage";
                }
            }
            //ProfileChar
            else if (index == 0x0D)
            {
                // The label is written even without data, so index 0x0D never falls back to the
                // IODD.
                ret += "Profile Characteristic";

                if (data != null)
                {
                    ret += "=[";
                    // Data is read as big-endian 16-bit profile numbers, and a trailing odd byte
                    // is dropped. For example, 00 01 80 00 gives "=[0x0001: 'Generic Profiled
                    // Sensor' ; 0x8000: 'Device Identification' ; ]".
                    int[] profileNumbers = IoddDataParseUtils.ParseUintegerT16Array(data);
                    foreach(int profileNumber in profileNumbers)
                    {
                        ret += String.Format("0x{0:X04}: '", profileNumber);
                        if (ProfileNames.ContainsKey(profileNumber))
                        {

                            ret += ProfileNames[profileNumber] + "' ";
                        }
                        else
                        {
                            ret += "unknown' ";
                        }
                        ret += "; ";
                    }
                    ret += "]";
                }
            }
            //Firmware_Blob_ID
            else if (index == 0x31)
            {

                if (data != null) {
                    if (data.Length == 2)
                    {
                        // The bytes are swapped so that BitConverter on a little-endian host reads
                        // them big-endian; 01 02 gives 'Blob ID=258'. The value is signed, so
                        // 0x8000 and above print negative. Any length other than 2 leaves the
                        // result empty, and the IODD is used instead.
                        Int16 blobId = BitConverter.ToInt16(new byte[] { data[1], data[0] }, 0);

                        ret += String.Format("Blob ID={0}", blobId);
                    }
                }
            }
            //BLOB Channel Index (0x0032)
            else if(index == 0x32)
            {
                // Parsing and formatting are left to BlobChannelIndex, and its ToString text is
                // returned unchanged.
                BlobChannelIndex bci = BlobChannelIndex.ParseBytes(data);

                ret += bci.ToString();
            }
            // SSC1 Parameter
            else if (index == 0x3C)
            {
                // Every SSC and MDC branch writes its label and brackets unconditionally, so these
                // indices never fall back to the IODD. The helpers are shared across channels;
                // only the label differs.
                ret += "SSC1 Parameter[";
                ret += serializeSSCxParamIndex(subindex, data);
                ret += "]";
            }
            // SSC1 Config
            else if(index == 0x3D)
            {
                ret += "SSC1 Config[";
                ret += serializeSSCxConfigIndex(subindex, data);
                ret += "]";
            }
            // SSC2 Parameter
            else if(index == 0x3E)
            {
                ret += "SSC2 Parameter[";
                ret += serializeSSCxParamIndex(subindex, data);
                ret += "]";
            }
            // SSC2 Config
            else if(index == 0x3F)
            {
                ret += "SSC2 Config[";
                ret += serializeSSCxConfigIndex(subindex, data);
                ret += "]";
            }
            // SSC2.1 Parameter
            else if(index == 0x400C)
            {
                ret += "SSC2.1 Parameter[";
                ret += serializeSSCxParamIndex(subindex, data);
                ret += "]";
            }
            // SSC2.1 Config
            else if(index == 0x400D)
            {
                ret += "SSC2.1 Config[";
                ret += serializeSSCxConfigIndex(subindex, data);
                ret += "]";
            }
            // SSC2.2 Parameter
            else if(index == 0x400E)
            {
                ret += "SSC2.2 Parameter[";
                ret += serializeSSCxParamIndex(subindex, data);
                ret += "]";
            }
            // SSC2.2 Config
            else if(index == 0x400F)
            {
                ret += "SSC2.2 Config[";
                ret += serializeSSCxConfigIndex(subindex, data);
                ret += "]";
            }
            // SSC3.1 Parameter
            else if(index == 0x401C)
            {
                ret += "SSC3.1 Parameter[";
                ret += serializeSSCxParamIndex(subindex, data);
                ret += "]";
            }
            // SSC3.1 Config
            else if(index == 0x401D)
            {
                ret += "SSC3.1 Config[";
                ret += serializeSSCxConfigIndex(subindex, data);
                ret += "]";
            }
            // SSC3.2 Parameter
            else if(index == 0x401E)
            {
                ret += "SSC3.2 Parameter[";
                ret += serializeSSCxParamIndex(subindex, data);
                ret += "]";
            }
            // SSC3.2 Config
            else if(index == 0x401F)
            {
                ret += "SSC3.2 Config[";
                ret += serializeSSCxConfigIndex(subindex, data);
                ret += "]";
            }
            // SSC4.1 Parameter
            else if(index == 0x402C)
            {
                ret += "SSC4.1 Parameter[";
                ret += serializeSSCxParamIndex(subindex, data);
                ret += "]";
            }
            // SSC4.1 Config
            else if(index == 0x402D)
            {
                ret += "SSC4.1 Config[";
                ret += serializeSSCxConfigIndex(subindex, data);
                ret += "]";
            }
            // SSC4.2 Parameter
            else if(index == 0x402E)
            {
                ret += "SSC4.2 Parameter[";
                ret += serializeSSCxParamIndex(subindex, data);
                ret += "]";
            }
            // SSC4.2 Config
            else if(index == 0x402F)
            {
                ret += "SSC4.2 Config[";
                ret += serializeSSCxConfigIndex(subindex, data);
                ret += "]";
            }
            // MDC1 Descriptor
            else if(index == 0x4080)
            {
                ret += "MDC1Descr[";
                ret += serializeMdcDescriptorIndex(subindex, data);
                ret += "]";
            }
            // MDC2 Descriptor
            else if(index == 0x4081)
            {
                ret += "MDC2Descr[";
                ret += serializeMdcDescriptorIndex(subindex, data);
                ret += "]";
            }
            // MDC3 Descriptor
            else if(index == 0x4082)
            {
                ret += "MDC3Descr[";
                ret += serializeMdcDescriptorIndex(subindex, data);
                ret += "]";
            }
            // MDC4 Descriptor
            else if(index == 0x4083)
            {
                ret += "MDC4Descr[";
                ret += serializeMdcDescriptorIndex(subindex, data);
                ret += "]";
            }
            //FSP_CMD
            else if (index == 0x4200)
            {

            }
            //FSP_RESP
            else if (index == 0x4201)
            {

            }
            //FSP_VerifyRecord
            else if (index == 0x4202)
            {
                ret += "FSP_VerifyRecord=[";
                // Requires exactly 23 bytes, i.e. the sum of the big-endian fields read below; any
                // other length is reported in the text, and a transfer without data shows only the
                // label.
                if (data?.Length == 23)
                {
                    // The fields sit back to back at offsets 0, 4, 8, 9, 11, 12, 13, 15, 17 and
                    // 21.
                    ret += String.Format("Authenticity1=0x{0:X08}, ", BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan<byte>(0)));
                    ret += String.Format("Authenticity2=0x{0:X08}, ", BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan<byte>(4)));
                    ret += String.Format("Port={0}, ", data[8]);
                    ret += String.Format("AuthentCRC=0x{0:X04}, ", BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan<byte>(9)));
                    ret += String.Format("ProtVersion={0}, ", data[11]);
                    ret += String.Format("ProtMode={0}, ", data[12]);
                    ret += String.Format("WatchdogTime={0}ms, ", BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan<byte>(13)));
                    ret += String.Format("IO_StructCRC=0x{0:X04}, ", BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan<byte>(15)));
                    ret += String.Format("TechParCRC=0x{0:X08}, ", BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan<byte>(17)));
                    ret += String.Format("IO_ProtParCRC=0x{0:X04}", BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan<byte>(21)));
                }
                else if (data != null)
                {
                    ret += "PARSING ERROR (length != 23)";
                }

                ret += "]";

            }
            // Firmware password
            else if(index == 0x43C5)
            {
                // After the label, the payload is shown verbatim as UTF-8 text, here and for the
                // HW ID Key. Null or empty data shows only the label.
                ret += "Firmware Password";
                if (data != null && data.Length != 0)
                {
                    ret += "=" + UTF8Encoding.UTF8.GetString(data);
                }
            }
            // HW ID Key
            else if (index == 0x43C6)
            {
                ret += "HW ID Key";
                if (data != null && data.Length != 0)
                {
                    ret += "=" + UTF8Encoding.UTF8.GetString(data);
                }
            }
            // BootmodeStatus
            else if (index == 0x44BF)
            {
                ret += "BootmodeStatus";
                if (data != null && data.Length != 0)
                {
                    // Only the first byte is interpreted; any value other than 0 or 1 prints
                    // 'reserved'.
                    switch (data[0])
                    {
                        case 0: ret += "='Bootloader inactive'"; break;
                        case 1: ret += "='Bootloader active'"; break;
                        default: ret += "='reserved'"; break;
                    }
                }
            }

            // Indices matched by no branch return "", which hands decoding to the IODD.
            return ret;
        }

    }
}
