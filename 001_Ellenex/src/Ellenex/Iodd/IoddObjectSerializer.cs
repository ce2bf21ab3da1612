/*
 * Turns raw parameter bytes into a tree of IoddValue objects, using the datatype definitions
 * resolved by an IoddInterpreter. GetIndex looks the variable up by index, resolves its datatype
 * and hands it to the simple or record path. For records, each item's bytes are cut from the full
 * data with GetRecordItemBytes and passed back through SerializeDatatype. Among simple types only
 * unsigned integers produce a value.
 */
using System;
using Ellenex.Iodd.Utils;

namespace Ellenex.Iodd
{
    public class IoddObjectSerializer
    {
        /// <summary>
        /// Shared by every call, so the IODD loaded into it decides which variable and datatype
        /// each index maps to.
        /// </summary>
        private readonly IoddInterpreter _interp;

        public IoddObjectSerializer(IoddInterpreter interp)
        {
            this._interp = interp;
        }

        /// <summary>
        /// The variable is searched in the loaded IODD first, then in the standard definitions; a
        /// datatype that is neither simple nor a record, such as an array, leaves Value null.
        /// </summary>
        public IoddVariable GetIndex(int indexNr, byte[] data)
        {
            IoddVariable retval = new IoddVariable();
            retval.Index = indexNr;
            var variable = _interp.GetIndex(indexNr);
            var datatype = _interp.ResolveDataType(variable);
            if (datatype is SimpleDatatypeT)
            {
                retval.Value = SerializeSimpleDatatype(datatype as SimpleDatatypeT, data);
            }
            else if (datatype is RecordT)
            {
                retval.Value = SerializeRecord(datatype as RecordT, data);
            }

            return retval;
        }

        /// <summary>
        /// Used for record items; any datatype other than simple or record yields null, which ends
        /// up as a null entry in the record's Items.
        /// </summary>
        public IoddValue SerializeDatatype(DatatypeT dataType, byte[] data)
        {
            IoddValue retval;
            if (dataType is SimpleDatatypeT)
            {
                retval = SerializeSimpleDatatype(dataType as SimpleDatatypeT, data);
            }else if(dataType is RecordT)
            {
                retval = SerializeRecord(dataType as RecordT, data);
            }
            else
            {
                retval = null;
            }
            return retval;
        }

        /// <summary>
        /// Only UIntegerT is decoded, into a UInt32 through IoddDataParseUtils.ParseUInteger;
        /// booleans, strings and other simple types return null.
        /// </summary>
        public IoddValue SerializeSimpleDatatype(SimpleDatatypeT dataType, byte[] data)
        {
            IoddValue retval = null;
            if (dataType is UIntegerT)
            {
                retval = new IoddSingleValue<UInt32>
                {
                    Value = IoddDataParseUtils.ParseUInteger(dataType as UIntegerT, data)
                };
            }
            return retval;
        }

        public IoddValue SerializeRecord(RecordT record, byte[] data)
        {
            IoddRecord retval = new IoddRecord();
            // Items follow the order of RecordItem in the definition rather than subindex order,
            // and each one is sliced from the same complete data array by its own bitOffset and
            // bit length.
            foreach (var recordItem in record.RecordItem)
            {
                var recordItemType = _interp.ResolveRecordItemType(recordItem);
                retval.Items.Add(SerializeDatatype(recordItemType, _interp.GetRecordItemBytes(record, recordItem.subindex, data)));
            }

            return retval;
        }
    }
}
